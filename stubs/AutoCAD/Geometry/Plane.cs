// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // A plane with an origin and an orthonormal frame (UAxis, VAxis, Normal) for 2D coordinates.
    public abstract class PlanarEntity : Entity3d
    {
        protected Point3d O;
        protected Vector3d U, V, N;

        // Axes from a normal alone: U is the world Y axis (near-Z normals) or Z axis crossed with the normal.
        protected void SetFrame(Point3d origin, Vector3d normal)
        {
            N = normal.GetNormal();
            Vector3d a = Math.Abs(N.X) < 1.0 / 64 && Math.Abs(N.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis;
            SetFrame(origin, a.CrossProduct(N), N);
        }

        protected void SetFrame(Point3d origin, Vector3d uAxis, Vector3d normal)
        {
            O = origin; N = normal.GetNormal(); U = uAxis.GetNormal(); V = N.CrossProduct(U);
        }

        public Vector3d Normal => N;
        internal Point3d PointOnPlane => O;
        internal Vector3d UAxis => U;
        internal Vector3d VAxis => V;

        public Point3d ClosestPointTo(Point3d p) => p - N * (p - O).DotProduct(N);
        public double DistanceTo(Point3d p) => Math.Abs((p - O).DotProduct(N));

        internal Point2d ToPlane(Point3d p) { Vector3d d = p - O; return new Point2d(d.DotProduct(U), d.DotProduct(V)); }
        internal Vector2d ToPlane(Vector3d v) => new Vector2d(v.DotProduct(U), v.DotProduct(V));
        internal Point3d FromPlane(Point2d p) => O + U * p.X + V * p.Y;

        public override bool IsOn(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;
        public override bool IsEqualTo(Entity3d other, Tolerance tol)
            => other is PlanarEntity o && N.IsParallelTo(o.N, tol) && IsOn(o.O, tol) && o.IsOn(O, tol);

        public override Entity3d TransformBy(Matrix3d m)
        {
            Vector3d u = U.TransformBy(m), v = V.TransformBy(m);
            SetFrame(O.TransformBy(m), u, u.CrossProduct(v));
            return this;
        }
    }

    public class Plane : PlanarEntity
    {
        public Plane(Point3d origin, Vector3d normal) { SetFrame(origin, normal); }
        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis) { SetFrame(origin, uAxis, uAxis.CrossProduct(vAxis)); }
    }

    public class BoundedPlane : PlanarEntity
    {
        public BoundedPlane(Point3d origin, Vector3d uAxis, Vector3d vAxis) { SetFrame(origin, uAxis, uAxis.CrossProduct(vAxis)); }
        public BoundedPlane(Point3d origin, Point3d p1, Point3d p2) : this(origin, p1 - origin, p2 - origin) { }
    }
}
