// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Entity2d : IDisposable
    {
        /// <summary>
        /// Dispose does nothing here. The host geometry entity is a disposable wrapper around
        /// native geometry.
        /// </summary>
        public void Dispose() { }
        public bool IsOn(Point2d point) => IsOn(point, Tolerance.Global);
        public abstract bool IsOn(Point2d point, Tolerance tol);
    }

    public class PointOnCurve2d : Entity2d
    {
        internal PointOnCurve2d(Curve2d curve, double parameter) { Parameter = parameter; Point = curve.EvaluatePoint(parameter); }
        public double Parameter { get; }
        public Point2d Point { get; }
        public override bool IsOn(Point2d p, Tolerance tol) => Point.IsEqualTo(p, tol);
    }

    public abstract class Curve2d : Entity2d
    {
        public abstract Point2d EvaluatePoint(double parameter);
        public abstract double GetParameterOf(Point2d point);
        public abstract PointOnCurve2d GetClosestPointTo(Point2d point);
        public double GetDistanceTo(Point2d point) => GetClosestPointTo(point).Point.GetDistanceTo(point);
        public override bool IsOn(Point2d point, Tolerance tol) => GetDistanceTo(point) <= tol.EqualPoint;
    }

    // A line or segment: base point P, vector D; the point at parameter t is P + t*D.
    // Segments run over t in [0, 1] (D = end - start); lines are unbounded.
    public abstract class LinearEntity2d : Curve2d
    {
        protected Point2d P;
        protected Vector2d D;
        internal abstract bool Bounded { get; }
        private double Clamp(double t) => Bounded ? Math.Max(0.0, Math.Min(1.0, t)) : t;

        public Vector2d Direction => D.GetNormal();
        public override Point2d EvaluatePoint(double t) => P + D * t;
        public override double GetParameterOf(Point2d point) { double l = D.DotProduct(D); return l == 0 ? 0 : (point - P).DotProduct(D) / l; }
        public override PointOnCurve2d GetClosestPointTo(Point2d point) => new PointOnCurve2d(this, Clamp(GetParameterOf(point)));

        public Point2d[] IntersectWith(LinearEntity2d other) => IntersectWith(other, Tolerance.Global);
        public Point2d[] IntersectWith(LinearEntity2d other, Tolerance tol)
        {
            Vector2d d2 = other.D, r = other.P - P;
            double den = D.X * d2.Y - D.Y * d2.X;
            // When the entities do not meet, this returns an empty array. The host's IntersectWith
            // returns null in that case, so callers written for either may need to check for both.
            if (D.Length <= tol.EqualVector || d2.Length <= tol.EqualVector || D.IsParallelTo(d2, tol)) return new Point2d[0];
            double s = (r.X * d2.Y - r.Y * d2.X) / den, t = (r.X * D.Y - r.Y * D.X) / den;
            Point2d p = EvaluatePoint(s);
            if (!IsOn(p, tol) || !other.IsOn(other.EvaluatePoint(t), tol)) return new Point2d[0];
            return new[] { EvaluatePoint(Clamp(s)) };
        }
    }

    public class Line2d : LinearEntity2d
    {
        public Line2d(Point2d p1, Point2d p2) { P = p1; D = p2 - p1; }
        public Line2d(Point2d point, Vector2d direction) { P = point; D = direction; }
        internal override bool Bounded => false;
    }

    public class LineSegment2d : LinearEntity2d
    {
        public LineSegment2d(Point2d start, Point2d end) { P = start; D = end - start; }
        public LineSegment2d(Point2d start, Vector2d vector) { P = start; D = vector; }
        public Point2d StartPoint => P;
        public Point2d EndPoint => P + D;
        public double Length => D.Length;
        public Line2d GetLine() => new Line2d(P, D);
        internal override bool Bounded => true;
    }
}
