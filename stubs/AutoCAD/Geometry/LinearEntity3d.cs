// Stand-in for the CAD host API (geometry): written from the callers in this repo.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // A line or segment: base point P, vector D; the point at parameter t is P + t*D.
    // Segments run over t in [0, 1] (D = end - start); lines are unbounded.
    public abstract class LinearEntity3d : Curve3d
    {
        protected Point3d P;
        protected Vector3d D;
        internal abstract bool Bounded { get; }
        internal abstract LinearEntity3d Make(Point3d a, Point3d b);
        private double Lo => Bounded ? 0.0 : double.NegativeInfinity;
        private double Hi => Bounded ? 1.0 : double.PositiveInfinity;
        private double Clamp(double t) => Math.Max(Lo, Math.Min(Hi, t));

        public Point3d StartPoint => P;
        public Point3d EndPoint => P + D;
        public Vector3d Direction => D.GetNormal();

        public override Point3d EvaluatePoint(double t) => P + D * t;
        // Parameter of the foot of the perpendicular from the point on the carrier line.
        public override double GetParameterOf(Point3d point) { double l = D.LengthSqrd; return l == 0 ? 0 : (point - P).DotProduct(D) / l; }
        public override PointOnCurve3d GetClosestPointTo(Point3d point) => new PointOnCurve3d(this, Clamp(GetParameterOf(point)));
        public PointOnCurve3d GetNormalPoint(Point3d point) => new PointOnCurve3d(this, GetParameterOf(point));

        public override PointOnCurve3d GetProjectedClosestPointTo(Point3d point, Vector3d direction)
        {
            // Closest as seen along the direction: work in the plane normal to it, then lift back to this entity.
            Vector3d n = direction.GetNormal();
            Vector3d d = D.OrthoProjectTo(n);
            double l = d.LengthSqrd;
            double t = l == 0 ? 0 : (point - P).OrthoProjectTo(n).DotProduct(d) / l;
            return new PointOnCurve3d(this, Clamp(t));
        }

        public override PointOnCurve3d[] GetClosestPointTo(Curve3d other)
        {
            // Any curve that is not a LinearEntity3d, such as an arc, makes this cast throw
            // InvalidCastException in this stub. AutoCAD's GetClosestPointTo takes any Curve3d and
            // returns the closest point on each of the two curves.
            LinearEntity3d o = (LinearEntity3d)other;
            ClosestParams(this, o, out double s, out double t);
            return new[] { new PointOnCurve3d(this, s), new PointOnCurve3d(o, t) };
        }

        // Parameters of the closest points of two linear entities (within their bounds).
        private static void ClosestParams(LinearEntity3d a, LinearEntity3d b, out double s, out double t)
        {
            Vector3d d1 = a.D, d2 = b.D, r = a.P - b.P;
            double aa = d1.LengthSqrd, e = d2.LengthSqrd, bb = d1.DotProduct(d2), c = d1.DotProduct(r), f = d2.DotProduct(r);
            if (aa == 0 && e == 0) { s = 0; t = 0; return; }
            if (aa == 0) { s = 0; t = b.Clamp(f / e); return; }
            if (e == 0) { t = 0; s = a.Clamp(-c / aa); return; }
            double denom = aa * e - bb * bb;
            s = denom > 1e-14 * aa * e ? a.Clamp((bb * f - c * e) / denom) : a.Clamp(0.0);
            t = (bb * s + f) / e;
            double tc = b.Clamp(t);
            if (tc != t) { t = tc; s = a.Clamp((t * bb - c) / aa); }
        }

        public Point3d[] IntersectWith(LinearEntity3d other) => IntersectWith(other, Tolerance.Global);
        public Point3d[] IntersectWith(LinearEntity3d other, Tolerance tol)
        {
            if (D.IsZeroLength(tol) || other.D.IsZeroLength(tol) || D.IsParallelTo(other.D, tol)) return new Point3d[0];
            ClosestParams(this, other, out double s, out double t);
            Point3d p = EvaluatePoint(s), q = other.EvaluatePoint(t);
            return p.IsEqualTo(q, tol) ? new[] { p } : new Point3d[0];
        }

        // Intersection of the two entities as seen along the direction: [0] on this entity, [1] on the other; null when none.
        public Point3d[] ProjectedIntersectWith(LinearEntity3d other, Vector3d projDir) => ProjectedIntersectWith(other, projDir, Tolerance.Global);
        public Point3d[] ProjectedIntersectWith(LinearEntity3d other, Vector3d projDir, Tolerance tol)
        {
            Vector3d n = projDir.GetNormal();
            Vector3d d1 = D.OrthoProjectTo(n), d2 = other.D.OrthoProjectTo(n), r = (other.P - P).OrthoProjectTo(n);
            Vector3d x = d1.CrossProduct(d2);
            double den = x.DotProduct(n);
            if (d1.IsZeroLength(tol) || d2.IsZeroLength(tol) || d1.IsParallelTo(d2, tol)) return null;
            double s = r.CrossProduct(d2).DotProduct(n) / den, t = r.CrossProduct(d1).DotProduct(n) / den;
            Point3d p = EvaluatePoint(s), q = other.EvaluatePoint(t);
            if (!IsOn(p, tol) || !other.IsOn(q, tol)) return null;
            if (Bounded) p = EvaluatePoint(Clamp(s));
            if (other.Bounded) q = other.EvaluatePoint(other.Clamp(t));
            return new[] { p, q };
        }

        public bool IsPerpendicularTo(LinearEntity3d other) => D.IsPerpendicularTo(other.D);
        public bool IsColinearTo(LinearEntity3d other) => IsColinearTo(other, Tolerance.Global);
        public bool IsColinearTo(LinearEntity3d other, Tolerance tol)
            => D.IsParallelTo(other.D, tol) && DistanceToCarrier(other.P) <= tol.EqualPoint && DistanceToCarrier(other.EndPoint) <= tol.EqualPoint;

        private double DistanceToCarrier(Point3d p) => EvaluatePoint(GetParameterOf(p)).DistanceTo(p);

        // Common part of two colinear entities; null when they are not colinear or share no length.
        public LinearEntity3d Overlap(LinearEntity3d other) => Overlap(other, Tolerance.Global);
        public LinearEntity3d Overlap(LinearEntity3d other, Tolerance tol)
        {
            if (!IsColinearTo(other, tol)) return null;
            if (!Bounded && !other.Bounded) return Make(P, P + D);
            double lo = Lo, hi = Hi;
            if (other.Bounded)
            {
                double a = GetParameterOf(other.P), b = GetParameterOf(other.EndPoint);
                lo = Math.Max(lo, Math.Min(a, b)); hi = Math.Min(hi, Math.Max(a, b));
            }
            if (hi <= lo || (hi - lo) * D.Length <= tol.EqualPoint) return null;
            return new LineSegment3d(EvaluatePoint(lo), EvaluatePoint(hi));
        }

        // Orthogonal projection onto the plane; null when the entity projects to a point.
        public Entity3d GetOrthoProjectEntity(Plane plane)
        {
            Point3d a = plane.ClosestPointTo(P), b = plane.ClosestPointTo(P + D);
            return a.IsEqualTo(b) ? null : Make(a, b);
        }

        public override bool IsEqualTo(Entity3d other, Tolerance tol)
        {
            if (!(other is LinearEntity3d o) || o.Bounded != Bounded) return false;
            return Bounded ? P.IsEqualTo(o.P, tol) && EndPoint.IsEqualTo(o.EndPoint, tol) : IsColinearTo(o, tol);
        }

        public override Entity3d TransformBy(Matrix3d m) { Point3d e = EndPoint.TransformBy(m); P = P.TransformBy(m); D = e - P; return this; }
    }

    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d p1, Point3d p2) { P = p1; D = p2 - p1; }
        public Line3d(Point3d point, Vector3d direction) { P = point; D = direction; }
        internal override bool Bounded => false;
        internal override LinearEntity3d Make(Point3d a, Point3d b) => new Line3d(a, b);
    }

    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d() { }
        public LineSegment3d(Point3d start, Point3d end) { Set(start, end); }
        public LineSegment3d(Point3d start, Vector3d vector) { Set(start, vector); }
        public LineSegment3d Set(Point3d start, Point3d end) { P = start; D = end - start; return this; }
        public LineSegment3d Set(Point3d start, Vector3d vector) { P = start; D = vector; return this; }
        public double Length => D.Length;
        public Point3d MidPoint => P + D * 0.5;
        internal override bool Bounded => true;
        internal override LinearEntity3d Make(Point3d a, Point3d b) => new LineSegment3d(a, b);
    }
}
