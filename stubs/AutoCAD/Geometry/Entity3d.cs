// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Entity3d : IDisposable
    {
        /// <summary>
        /// Dispose does nothing here. The host geometry entity is a disposable wrapper that frees
        /// its native object.
        /// </summary>
        public void Dispose() { }
        public bool IsOn(Point3d point) => IsOn(point, Tolerance.Global);
        public abstract bool IsOn(Point3d point, Tolerance tol);
        public bool IsEqualTo(Entity3d other) => IsEqualTo(other, Tolerance.Global);
        public abstract bool IsEqualTo(Entity3d other, Tolerance tol);
        // Transforms this entity in place and returns it.
        public abstract Entity3d TransformBy(Matrix3d m);
        public Entity3d RotateBy(double angle, Vector3d axis, Point3d center) => TransformBy(Matrix3d.Rotation(angle, axis, center));
        public Entity3d ScaleBy(double factor, Point3d center) => TransformBy(Matrix3d.Scaling(factor, center));
    }

    public class PointEntity3d : Entity3d
    {
        public Point3d Point { get; protected set; }
        public override bool IsOn(Point3d p, Tolerance tol) => Point.IsEqualTo(p, tol);
        public override bool IsEqualTo(Entity3d o, Tolerance tol) => o is PointEntity3d p && Point.IsEqualTo(p.Point, tol);
        public override Entity3d TransformBy(Matrix3d m) { Point = Point.TransformBy(m); return this; }
    }

    public class PointOnCurve3d : PointEntity3d
    {
        internal PointOnCurve3d(Curve3d curve, double parameter) { Point = curve.EvaluatePoint(parameter); }
    }

    public abstract class Curve3d : Entity3d
    {
        public abstract Point3d EvaluatePoint(double parameter);
        public abstract double GetParameterOf(Point3d point);
        public abstract PointOnCurve3d GetClosestPointTo(Point3d point);
        // Closest pair: [0] on this curve, [1] on the other.
        public abstract PointOnCurve3d[] GetClosestPointTo(Curve3d other);
        public abstract PointOnCurve3d GetProjectedClosestPointTo(Point3d point, Vector3d direction);
        public double GetDistanceTo(Point3d point) => GetClosestPointTo(point).Point.DistanceTo(point);
        public double GetDistanceTo(Curve3d other) { PointOnCurve3d[] p = GetClosestPointTo(other); return p[0].Point.DistanceTo(p[1].Point); }
        public override bool IsOn(Point3d point, Tolerance tol) => GetDistanceTo(point) <= tol.EqualPoint;
    }
}
