// Stand-in for the CAD host API (geometry): written from the callers in this repo.
// 3x3 row-major affine matrix; the translation is the last column.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Matrix2d : IEquatable<Matrix2d>
    {
        private readonly double[] _m; // null means identity (default struct value)
        private Matrix2d(double[] m) { _m = m; }
        private double[] M => _m ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(new double[] { 1, 0, v.X, 0, 1, v.Y, 0, 0, 1 });

        // Rotation by the angle (counter-clockwise) about the center.
        public static Matrix2d Rotation(double angle, Point2d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix2d(new double[] { c, -s, center.X - c * center.X + s * center.Y, s, c, center.Y - s * center.X - c * center.Y, 0, 0, 1 });
        }

        internal Point2d Apply(Point2d p) { double[] m = M; return new Point2d(m[0] * p.X + m[1] * p.Y + m[2], m[3] * p.X + m[4] * p.Y + m[5]); }

        public bool Equals(Matrix2d o)
        {
            double[] a = M, b = o.M;
            for (int i = 0; i < 9; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }
        public override bool Equals(object o) => o is Matrix2d m && Equals(m);
        public override int GetHashCode()
        {
            int h = 17;
            foreach (double d in M) h = h * 31 + d.GetHashCode();
            return h;
        }
    }
}
