// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);

        public Point2d Add(Vector2d v) => this + v;
        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public Vector2d GetVectorTo(Point2d p) => p - this;
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance tol) => GetDistanceTo(p) <= tol.EqualPoint;
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public Point3d Convert3d(PlanarEntity plane) => plane.FromPlane(this);

        // Reflection across the (unbounded) line.
        public Point2d Mirror(Line2d line)
        {
            Point2d f = line.GetClosestPointTo(this).Point;
            return f + (f - this);
        }

        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(Point2d p, double s) => new Point2d(p.X * s, p.Y * s);
        public static Point2d operator /(Point2d p, double s) => new Point2d(p.X / s, p.Y / s);
        public bool Equals(Point2d p) => X.Equals(p.X) && Y.Equals(p.Y);
        public override bool Equals(object o) => o is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();
        public override string ToString() => "(" + X + "," + Y + ")";
    }
}
