// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d : IEquatable<Point3d>, IFormattable
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public Point3d Add(Vector3d v) => this + v;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => center + (this - center).RotateBy(angle, axis);
        public Point3d ScaleBy(double s, Point3d center) => center + (this - center) * s;
        public Point2d Convert2d(PlanarEntity plane) => plane.ToPlane(this);
        public Point3d OrthoProject(Plane plane) => plane.ClosestPointTo(this);

        // Projection onto the plane along the given direction (the point itself if the direction lies in the plane).
        public Point3d Project(Plane plane, Vector3d dir)
        {
            double d = dir.DotProduct(plane.Normal);
            if (Math.Abs(d) <= Tolerance.Global.EqualVector * dir.Length) return this;
            return this + dir * ((plane.PointOnPlane - this).DotProduct(plane.Normal) / d);
        }

        public double[] ToArray() => new[] { X, Y, Z };

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator *(double s, Point3d p) => p * s;
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.X / s, p.Y / s, p.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d p) => X.Equals(p.X) && Y.Equals(p.Y) && Z.Equals(p.Z);
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        public override string ToString() => ToString(null, null);
        public string ToString(IFormatProvider provider) => ToString(null, provider);
        // Round-trip text "(x,y,z)" unless a format is given.
        public string ToString(string format, IFormatProvider provider)
        {
            format = format ?? "R";
            return "(" + X.ToString(format, provider) + "," + Y.ToString(format, provider) + "," + Z.ToString(format, provider) + ")";
        }
    }
}
