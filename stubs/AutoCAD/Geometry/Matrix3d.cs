// Stand-in for the CAD host API (geometry): written from the callers in this repo.
// 4x4 row-major affine matrix; the translation is the last column. Points transform as columns (M * p).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] _m; // null means identity (default struct value)
        private Matrix3d(double[] m) { _m = m; }
        private static double[] Id() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        private double[] M => _m ?? Id();

        public static Matrix3d Identity => new Matrix3d(Id());

        // Matrix whose columns are the three axes and whose translation is the origin.
        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z)
            => new Matrix3d(new[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1.0 });

        public static Matrix3d Displacement(Vector3d v) => FromAxes(new Point3d(v.X, v.Y, v.Z), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
            => FromAxes(Point3d.Origin, Vector3d.XAxis.RotateBy(angle, axis), Vector3d.YAxis.RotateBy(angle, axis), Vector3d.ZAxis.RotateBy(angle, axis))
               .AboutPoint(center);

        public static Matrix3d Scaling(double s, Point3d center)
            => FromAxes(Point3d.Origin, Vector3d.XAxis * s, Vector3d.YAxis * s, Vector3d.ZAxis * s).AboutPoint(center);

        // Reflection in the plane.
        public static Matrix3d Mirroring(Plane plane)
        {
            Vector3d n = plane.Normal;
            Func<Vector3d, Vector3d> r = v => v - n * (2 * v.DotProduct(n));
            return FromAxes(Point3d.Origin, r(Vector3d.XAxis), r(Vector3d.YAxis), r(Vector3d.ZAxis)).AboutPoint(plane.PointOnPlane);
        }

        private Matrix3d AboutPoint(Point3d c)
            => Displacement(c.GetAsVector()) * this * Displacement(-c.GetAsVector());

        public static Matrix3d PlaneToWorld(Plane plane) => FromAxes(plane.PointOnPlane, plane.UAxis, plane.VAxis, plane.Normal);
        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

        // Maps the "from" coordinate system onto the "to" coordinate system.
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
                                                     Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
            => FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                double[] m = M;
                return new CoordinateSystem3d(new Point3d(m[3], m[7], m[11]), new Vector3d(m[0], m[4], m[8]),
                                              new Vector3d(m[1], m[5], m[9]), new Vector3d(m[2], m[6], m[10]));
            }
        }

        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + x[i * 4 + 3] * y[12 + j];
            return new Matrix3d(r);
        }

        public Matrix3d Inverse()
        {
            // Gauss-Jordan elimination with partial pivoting.
            double[] a = (double[])M.Clone(), inv = Id();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (a[p * 4 + c] == 0) throw new InvalidOperationException("Matrix is singular.");
                if (p != c)
                    for (int k = 0; k < 4; k++)
                    {
                        double t = a[c * 4 + k]; a[c * 4 + k] = a[p * 4 + k]; a[p * 4 + k] = t;
                        t = inv[c * 4 + k]; inv[c * 4 + k] = inv[p * 4 + k]; inv[p * 4 + k] = t;
                    }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        // Largest scale along the three axes.
        public double GetScale()
        {
            CoordinateSystem3d cs = CoordinateSystem3d;
            return Math.Max(cs.Xaxis.Length, Math.Max(cs.Yaxis.Length, cs.Zaxis.Length));
        }

        // True when the three axes are mutually perpendicular and equally long (a rotation/reflection times a uniform scale).
        public bool IsUniscaledOrtho() => IsUniscaledOrtho(Tolerance.Global);
        public bool IsUniscaledOrtho(Tolerance tol)
        {
            CoordinateSystem3d cs = CoordinateSystem3d;
            Vector3d x = cs.Xaxis, y = cs.Yaxis, z = cs.Zaxis;
            double l = x.Length;
            if (l <= tol.EqualVector) return false;
            return Math.Abs(y.Length - l) <= tol.EqualVector * l && Math.Abs(z.Length - l) <= tol.EqualVector * l
                && x.IsPerpendicularTo(y, tol) && y.IsPerpendicularTo(z, tol) && x.IsPerpendicularTo(z, tol);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d Apply(Vector3d v)
        {
            double[] m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
                                m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        public bool Equals(Matrix3d o)
        {
            double[] a = M, b = o.M;
            for (int i = 0; i < 16; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }
        public override bool Equals(object o) => o is Matrix3d m && Equals(m);
        public override int GetHashCode()
        {
            int h = 17;
            foreach (double d in M) h = h * 31 + d.GetHashCode();
            return h;
        }
    }
}
