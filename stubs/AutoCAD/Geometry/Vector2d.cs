// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public double Length => Math.Sqrt(X * X + Y * Y);

        // Angle from the X axis, in [0, 2pi).
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }

        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : this / l; }
        public double GetAngleTo(Vector2d v) => Math.Atan2(Math.Abs(X * v.Y - Y * v.X), DotProduct(v));
        public Vector2d RotateBy(double angle) { double c = Math.Cos(angle), s = Math.Sin(angle); return new Vector2d(X * c - Y * s, X * s + Y * c); }
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsParallelTo(Vector2d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector2d v, Tolerance tol)
        {
            if (Length <= tol.EqualVector || v.Length <= tol.EqualVector) return false;
            Vector2d a = GetNormal(), b = v.GetNormal();
            return (a - b).Length <= tol.EqualVector || (a + b).Length <= tol.EqualVector;
        }

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public bool Equals(Vector2d v) => X.Equals(v.X) && Y.Equals(v.Y);
        public override bool Equals(object o) => o is Vector2d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();
        public override string ToString() => "(" + X + "," + Y + ")";
    }
}
