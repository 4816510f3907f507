// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d : IEquatable<Vector3d>, IFormattable
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSqrd => X * X + Y * Y + Z * Z;

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d MultiplyBy(double s) => new Vector3d(X * s, Y * s, Z * s);
        public Vector3d DivideBy(double s) => new Vector3d(X / s, Y / s, Z / s);
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : DivideBy(l); }

        // Some unit vector perpendicular to this one (the world axis least aligned with it, crossed with it).
        public Vector3d GetPerpendicularVector()
        {
            double ax = Math.Abs(X), ay = Math.Abs(Y), az = Math.Abs(Z);
            Vector3d a = ax <= ay && ax <= az ? XAxis : (ay <= az ? YAxis : ZAxis);
            return a.CrossProduct(this).GetNormal();
        }

        public double GetAngleTo(Vector3d v) => Math.Atan2(CrossProduct(v).Length, DotProduct(v));

        // Angle from this to v, counter-clockwise about the reference axis, in [0, 2pi).
        public double GetAngleTo(Vector3d v, Vector3d referenceVector)
        {
            double a = GetAngleTo(v);
            if (CrossProduct(v).DotProduct(referenceVector) < 0) a = 2 * Math.PI - a;
            return a >= 2 * Math.PI ? 0.0 : a;
        }

        public Vector3d RotateBy(double angle, Vector3d axis)
        {
            Vector3d k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return this * c + k.CrossProduct(this) * s + k * (k.DotProduct(this) * (1 - c));
        }

        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public Vector3d OrthoProjectTo(Vector3d planeNormal) { Vector3d n = planeNormal.GetNormal(); return this - n * DotProduct(n); }
        public Vector2d Convert2d(PlanarEntity plane) => plane.ToPlane(this);

        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tol) => Length <= tol.EqualVector;
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance tol) => (this - v).Length <= tol.EqualVector;
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector3d v, Tolerance tol)
        {
            if (IsZeroLength(tol) || v.IsZeroLength(tol)) return false;
            Vector3d a = GetNormal(), b = v.GetNormal();
            return (a - b).Length <= tol.EqualVector || (a + b).Length <= tol.EqualVector;
        }
        public bool IsCodirectionalTo(Vector3d v) => IsCodirectionalTo(v, Tolerance.Global);
        public bool IsCodirectionalTo(Vector3d v, Tolerance tol)
            => !IsZeroLength(tol) && !v.IsZeroLength(tol) && (GetNormal() - v.GetNormal()).Length <= tol.EqualVector;
        public bool IsPerpendicularTo(Vector3d v) => IsPerpendicularTo(v, Tolerance.Global);
        public bool IsPerpendicularTo(Vector3d v, Tolerance tol)
            => !IsZeroLength(tol) && !v.IsZeroLength(tol) && Math.Abs(GetNormal().DotProduct(v.GetNormal())) <= tol.EqualVector;

        public double[] ToArray() => new[] { X, Y, Z };

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double s) => a.MultiplyBy(s);
        public static Vector3d operator *(double s, Vector3d a) => a.MultiplyBy(s);
        public static Vector3d operator /(Vector3d a, double s) => a.DivideBy(s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public bool Equals(Vector3d v) => X.Equals(v.X) && Y.Equals(v.Y) && Z.Equals(v.Z);
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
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
