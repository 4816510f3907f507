// Stand-in for the CAD host API (DatabaseServices): entities with their own geometry. Extents,
// explode, intersection and transformation are computed from that geometry; curved edges are
// taken as chords (72 per full turn) where intersections and closest points are sought.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands, ExtendThis, ExtendArgument, ExtendBoth }
    public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }

    public abstract class Entity : DBObject
    {
        public void TransformBy(Matrix3d transform) { Xf(transform); }
        internal abstract void Xf(Matrix3d m);
        // Points whose box is the extents; empty means the entity has no extents.
        internal abstract IEnumerable<Point3d> Pts();
        // The outline as point chains, used for intersections.
        internal virtual IEnumerable<Point3d[]> Chains() { return Enumerable.Empty<Point3d[]>(); }
        internal virtual bool Extendable { get { return false; } }
        internal virtual void Expl(DBObjectCollection c) { throw new InvalidOperationException("eNotApplicable"); }

        internal static Extents3d Box(IEnumerable<Point3d> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) throw new InvalidOperationException("eInvalidExtents");
            var e = new Extents3d(l[0], l[0]);
            foreach (var p in l) e.AddPoint(p);
            return e;
        }
        const double Eps = 1e-9;
        // Crossing of two segments in space; ext1/ext2 let either one run on as an infinite line.
        static Point3d? Cross(Point3d a0, Point3d a1, Point3d b0, Point3d b1, bool ext1, bool ext2)
        {
            Vector3d u = a1 - a0, v = b1 - b0, w = a0 - b0;
            double aa = u.DotProduct(u), bb = u.DotProduct(v), cc = v.DotProduct(v), d = u.DotProduct(w), e = v.DotProduct(w);
            double den = aa * cc - bb * bb;
            if (aa < Eps * Eps || cc < Eps * Eps || den <= 1e-12 * aa * cc) return null;
            double s = (bb * e - cc * d) / den, t = (aa * e - bb * d) / den;
            double ts = 1e-9 + 1e-9 / Math.Sqrt(aa), tt = 1e-9 + 1e-9 / Math.Sqrt(cc);
            if (!ext1 && (s < -ts || s > 1 + ts)) return null;
            if (!ext2 && (t < -tt || t > 1 + tt)) return null;
            Point3d p = a0 + u * s, q = b0 + v * t;
            double scale = Math.Max(1, Math.Max(u.Length, v.Length));
            return p.DistanceTo(q) <= 1e-8 * scale ? p : (Point3d?)null;
        }

        public Extents3d GeometricExtents { get { return Box(Pts()); } }
        public void Explode(DBObjectCollection entitySet) { Expl(entitySet); }
        /// <summary>
        /// Ignores db in this stub. AutoCAD gives the entity the database's current layer, color,
        /// linetype and other default properties.
        /// </summary>
        public void SetDatabaseDefaults(Database db) { }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            bool e1 = Extendable && (intersectType == Intersect.ExtendBoth || intersectType == Intersect.ExtendThis);
            bool e2 = entityPointer.Extendable && (intersectType == Intersect.ExtendBoth || intersectType == Intersect.ExtendArgument);
            var found = new List<Point3d>();
            foreach (var c1 in Chains())
                foreach (var c2 in entityPointer.Chains())
                    for (int i = 0; i + 1 < c1.Length; i++)
                        for (int j = 0; j + 1 < c2.Length; j++)
                        {
                            var p = Cross(c1[i], c1[i + 1], c2[j], c2[j + 1], e1, e2);
                            if (p != null && !found.Any(q => q.DistanceTo(p.Value) < 1e-8)) found.Add(p.Value);
                        }
            foreach (var p in found) points.Add(p);
        }
    }

    public abstract class Curve : Entity
    {
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double value);
        public virtual bool Closed { get { return false; } set { } }
        public virtual Point3d StartPoint { get { return GetPointAtParameter(StartParam); } set { throw new InvalidOperationException("eNotApplicable"); } }
        public virtual Point3d EndPoint { get { return GetPointAtParameter(EndParam); } set { throw new InvalidOperationException("eNotApplicable"); } }
        internal virtual int Steps { get { return 1; } }
        internal override IEnumerable<Point3d[]> Chains()
        {
            int n = Math.Max(1, Steps);
            double a = StartParam, b = EndParam;
            yield return Enumerable.Range(0, n + 1).Select(i => GetPointAtParameter(a + (b - a) * i / n)).ToArray();
        }
        internal override IEnumerable<Point3d> Pts() { return Chains().SelectMany(c => c); }

        // The point of the curve that lies closest to givenPoint when both are seen along direction.
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            Vector3d d = direction.GetNormal();
            Func<Vector3d, Vector3d> flat = v => v + d * -v.DotProduct(d);
            Point3d best = StartPoint;
            double bestDist = double.MaxValue;
            foreach (var c in Chains())
                for (int i = 0; i + 1 < c.Length; i++)
                {
                    Vector3d s = flat(c[i + 1] - c[i]), w = flat(givenPoint - c[i]);
                    double ss = s.DotProduct(s), t = ss < 1e-24 ? 0 : w.DotProduct(s) / ss;
                    if (!(extend && Extendable)) t = Math.Max(0, Math.Min(1, t));
                    double dist = (w + s * -t).Length;
                    if (dist < bestDist) { bestDist = dist; best = c[i] + (c[i + 1] - c[i]) * t; }
                }
            return best;
        }
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        Point3d _s, _e;
        public override Point3d StartPoint { get { return _s; } set { _s = value; } }
        public override Point3d EndPoint { get { return _e; } set { _e = value; } }
        public double Length { get { return _s.DistanceTo(_e); } }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return Length; } }
        public override Point3d GetPointAtParameter(double value) { double l = Length; return l == 0 ? _s : _s + (_e - _s) * (value / l); }
        internal override bool Extendable { get { return true; } }
        internal override void Xf(Matrix3d m) { _s = _s.TransformBy(m); _e = _e.TransformBy(m); }
    }

    // Circle and arc: a centre plus two in-plane half axes (of length radius), so any transform
    // keeps the shape exact. Parameters are angles.
    public class Circle : Curve
    {
        internal Point3d C;
        internal Vector3d Ax = Vector3d.XAxis, Ay = Vector3d.YAxis;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Set(center, normal, radius); }
        internal void Set(Point3d center, Vector3d normal, double radius)
        {
            var p = new Plane(center, normal);
            C = center; Ax = p.UAxis * radius; Ay = p.VAxis * radius;
        }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return 2 * Math.PI; } }
        public override bool Closed { get { return true; } set { } }
        public override Point3d GetPointAtParameter(double value) { return C + Ax * Math.Cos(value) + Ay * Math.Sin(value); }
        internal override int Steps { get { return (int)Math.Ceiling(Math.Abs(EndParam - StartParam) / (Math.PI / 36)); } }
        internal override void Xf(Matrix3d m) { C = C.TransformBy(m); Ax = Ax.TransformBy(m); Ay = Ay.TransformBy(m); }
    }

    public class Arc : Circle
    {
        double _a0, _a1;
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Set(center, normal, radius); _a0 = startAngle; _a1 = endAngle;
        }
        public override double StartParam { get { return _a0; } }
        public override double EndParam { get { return _a1 < _a0 ? _a1 + 2 * Math.PI : _a1; } }
        public override bool Closed { get { return false; } set { } }
    }

    // Straight-edged polylines; parameter i is vertex i.
    public abstract class PolyBase : Curve
    {
        internal List<Point3d> V = new List<Point3d>();
        bool _closed;
        public override bool Closed { get { return _closed; } set { _closed = value; } }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return Math.Max(0, V.Count - (_closed ? 0 : 1)); } }
        internal override int Steps { get { return (int)EndParam; } }
        public override Point3d GetPointAtParameter(double value)
        {
            if (V.Count == 0) throw new InvalidOperationException("eDegenerateGeometry");
            int i = Math.Max(0, Math.Min((int)Math.Floor(value), V.Count - 1));
            if (i == (int)EndParam && i > 0) i--;
            return V[i % V.Count] + (V[(i + 1) % V.Count] - V[i % V.Count]) * (value - i);
        }
        internal override void Xf(Matrix3d m) { V = V.Select(p => p.TransformBy(m)).ToList(); }
        internal override void Expl(DBObjectCollection c)
        {
            for (int i = 0; i < (int)EndParam; i++) c.Add(new Line(V[i], V[(i + 1) % V.Count]));
        }
        internal override DBObject CopyDetached() { var c = (PolyBase)base.CopyDetached(); c.V = new List<Point3d>(V); return c; }
    }

    public class Polyline : PolyBase { }

    public class Polyline3d : PolyBase
    {
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            foreach (Point3d p in vertices) V.Add(p);
            Closed = closed;
        }
    }

    // A filled quadrilateral; its outline runs through corners 0, 1, 3, 2 (a triangle repeats a corner).
    public class Solid : Entity
    {
        Point3d[] _p;
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _p = new[] { pointer1, pointer2, pointer3, pointer4 }; }
        internal override IEnumerable<Point3d> Pts() { return _p; }
        internal override IEnumerable<Point3d[]> Chains() { yield return new[] { _p[0], _p[1], _p[3], _p[2], _p[0] }; }
        internal override void Xf(Matrix3d m) { _p = _p.Select(p => p.TransformBy(m)).ToArray(); }
    }

    // Host types the callers only test for (and read a hatch's normal of); the stand-in never makes them.
    public abstract class Hatch : Entity { public abstract Vector3d Normal { get; } }
    public abstract class Ellipse : Curve { }
    public abstract class Leader : Curve { }
    public abstract class Ray : Curve { }
    public abstract class Xline : Curve { }
    public abstract class Face : Entity { }
    public abstract class DBPoint : Entity { }
    public abstract class PolygonMesh : Entity { }
    public abstract class Shape : Entity { }
    public abstract class Trace : Entity { }
    public abstract class Wipeout : Entity { }

    public enum DynamicBlockReferencePropertyUnitsType { NoUnits, Angular, Distance, Area }

    public class DynamicBlockReferenceProperty
    {
        internal DynamicBlockReferenceProperty(string name, double value) { PropertyName = name; Value = value; }
        public string PropertyName { get; private set; }
        /// <summary>
        /// Always Distance in this stub, whatever the parameter. AutoCAD reports the property's own
        /// units, such as Angular for a rotation parameter.
        /// </summary>
        public DynamicBlockReferencePropertyUnitsType UnitsType { get { return DynamicBlockReferencePropertyUnitsType.Distance; } }
        public object Value { get; private set; }
    }

    public class DynamicBlockReferencePropertyCollection : IDisposable
    {
        readonly List<DynamicBlockReferenceProperty> _items;
        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> items) { _items = items; }
        public int Count { get { return _items.Count; } }
        public DynamicBlockReferenceProperty this[int index] { get { return _items[index]; } }
        public void Dispose() { }
    }

    // Shows a block definition through BlockTransform (block coordinates, from the block's base
    // point, to world). Attribute definitions of the block are not shown.
    public class BlockReference : Entity
    {
        ObjectId _block;
        Matrix3d _m;
        List<DynamicBlockReferenceProperty> _props;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _block = blockTableRecord;
            var b = Def;
            Point3d o = b == null ? Point3d.Origin : b.Origin;
            _m = Matrix3d.Displacement(position - o);
            _props = b == null ? new List<DynamicBlockReferenceProperty>() : b.Parameters.Select(p => new DynamicBlockReferenceProperty(p.Key, p.Value)).ToList();
        }

        BlockTableRecord Def { get { return _block.Resolve() as BlockTableRecord; } }
        public ObjectId BlockTableRecord { get { return _block; } }
        public string Name { get { return Def?.Name ?? ""; } }
        public Matrix3d BlockTransform { get { return _m; } set { _m = value; } }
        public Point3d Position { get { return (Def == null ? Point3d.Origin : Def.Origin).TransformBy(_m); } }
        public bool IsDynamicBlock { get { return _props.Count > 0; } }
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get { return new DynamicBlockReferencePropertyCollection(_props); } }

        internal IEnumerable<Entity> Shown(Matrix3d m)
        {
            var b = Def;
            if (b == null) yield break;
            foreach (var e in b.Entities.Where(x => !x.IsErased && !(x is AttributeDefinition)))
            {
                var c = (Entity)e.CopyDetached();
                c.Xf(m);
                yield return c;
            }
        }

        internal override void Xf(Matrix3d m) { _m = m * _m; }
        internal override IEnumerable<Point3d> Pts() { return Shown(_m).SelectMany(e => e.Pts()); }
        internal override IEnumerable<Point3d[]> Chains() { return Shown(_m).SelectMany(e => e.Chains()); }
        internal override void Expl(DBObjectCollection c) { foreach (var e in Shown(_m)) c.Add(e); }

        // Extents in the block's own axes: the block's entities measured from its base point.
        public Extents3d GeometryExtentsBestFit()
        {
            var b = Def;
            Point3d o = b == null ? Point3d.Origin : b.Origin;
            return Box(Shown(Matrix3d.Displacement(Point3d.Origin - o)).SelectMany(e => e.Pts()));
        }

        internal override DBObject CopyDetached()
        {
            var c = (BlockReference)base.CopyDetached();
            c._props = _props.Select(p => new DynamicBlockReferenceProperty(p.PropertyName, (double)p.Value)).ToList();
            return c;
        }
    }
}
