// Stand-in for the CAD host API (DatabaseServices): dimensions (geometry, explode, measurement
// formatting from their style data) and tables of text cells.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    // Explodes to extension lines, a dimension line (or arc) that stops at the base of each
    // closed arrowhead (a Solid whose tip sits on the extension line), and an MText. Without a
    // set TextPosition the text sits centred above the middle of the dimension line.
    public abstract class Dimension : Entity
    {
        internal DimStyleTableRecord St = new DimStyleTableRecord();
        Point3d? _tp;
        ObjectId _style;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public string Prefix { get; set; } = "";
        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle
        {
            get { return _style; }
            set { _style = value; var r = value.Resolve() as DimStyleTableRecord; if (r != null) SetDimstyleData(r); }
        }
        public void SetDimstyleData(DimStyleTableRecord source) { St = (DimStyleTableRecord)source.CopyDetached(); }
        public Point3d TextPosition { get { return _tp ?? DefaultText().Item1; } set { _tp = value; } }
        /// <summary>
        /// Does nothing in this stub. AutoCAD rebuilds the dimension's block of lines, arrowheads
        /// and text here, whereas this stub builds those parts afresh from All() each time extents
        /// or an explode are asked for.
        /// </summary>
        public void GenerateLayout() { }
        public double Dimtxt { get { return St.Dimtxt; } }
        // Direction at an angle in the plane of the normal, and the angle of a direction (the plane's axes).
        internal Vector3d InPlane(double angle) { return new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(Matrix3d.PlaneToWorld(Normal)); }
        internal double AngleInPlane(Vector3d d) { return d.Convert2d(new Plane(Point3d.Origin, Normal)).Angle; }

        internal abstract double Measured { get; }
        internal virtual bool Angular { get { return false; } }
        // Dimension line parts and arrowheads; returns the text's default place and direction.
        internal abstract Tuple<Point3d, Vector3d> Parts(List<Entity> o);
        Tuple<Point3d, Vector3d> DefaultText() { return Parts(new List<Entity>()); }

        double K { get { return St.Dimscale == 0 ? 1 : St.Dimscale; } }
        internal double Asz { get { return St.Dimasz * K; } }
        double TextHeight { get { return St.Dimtxt * K; } }

        internal List<Entity> All()
        {
            var o = new List<Entity>();
            var t = Parts(o);
            var m = new MText { Contents = FormatMeasurement(Measured, DimensionText), TextHeight = TextHeight, Attachment = AttachmentPoint.MiddleCenter, Normal = Normal };
            Vector3d d = t.Item2;
            if (d.DotProduct(InPlane(0)) < -1e-9) d = d * -1;
            m.Rotation = AngleInPlane(d);
            m.Location = TextPosition;
            o.Add(m);
            return o;
        }
        // Point where the text goes by default: offset from the line by the gap and half the text height.
        internal Point3d Above(Point3d mid, Vector3d dir)
        {
            Vector3d up = Normal.CrossProduct(dir).GetNormal();
            if (dir.DotProduct(InPlane(0)) < -1e-9) up = up * -1;
            return mid + up * (St.Dimgap * K + TextHeight / 2);
        }
        internal void ExtLine(List<Entity> o, Point3d x, Point3d d)
        {
            var e = d - x;
            double l = e.Length;
            if (l < 1e-9) return;
            e = e * (1 / l);
            o.Add(new Line(x + e * (St.Dimexo * K), d + e * (St.Dimexe * K)));
        }
        internal void Arrow(List<Entity> o, Point3d tip, Point3d baseMid)
        {
            Vector3d w = baseMid - tip;
            Vector3d p = Normal.CrossProduct(w).GetNormal() * (w.Length / 6);
            o.Add(new Solid(tip, baseMid + p, baseMid + p * -1));
        }

        internal override IEnumerable<Point3d> Pts() { return All().SelectMany(e => e.Pts()); }
        internal override void Expl(DBObjectCollection c) { foreach (var e in All()) c.Add(e); }
        internal override void Xf(Matrix3d m)
        {
            if (_tp != null) _tp = _tp.Value.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            XfPoints(m);
        }
        internal abstract void XfPoints(Matrix3d m);

        // Lengths follow Dimlunit (1 scientific, 2 decimal, 3 engineering, 4 architectural,
        // 5 fractional, 6 decimal) with Dimdec, Dimlfac and Dimdsep; angles are degrees. The
        // value is put into Dimpost and Prefix where they hold "<>" (else they are added), then
        // into dimensionText when that is given.
        public string FormatMeasurement(double measurement, string dimensionText)
        {
            // Dimaunit is not read, so an angle is always written in decimal degrees with Dimdec
            // places. In AutoCAD, DIMAUNIT and DIMADEC choose the angle format, and this stub also
            // applies no DIMZIN zero suppression or DIMRND rounding, which AutoCAD does.
            string num = Angular ? Fmt(Math.Abs(measurement) * 180 / Math.PI, St.Dimdec) + "\u00B0" : Length(Math.Abs(measurement) * (St.Dimlfac == 0 ? 1 : St.Dimlfac));
            string post = St.Dimpost ?? "";
            string body = post.Contains("<>") ? post.Replace("<>", num) : num + post;
            if (!string.IsNullOrEmpty(Prefix)) body = Prefix.Contains("<>") ? Prefix.Replace("<>", body) : Prefix + body;
            return string.IsNullOrEmpty(dimensionText) ? body : dimensionText.Replace("<>", body);
        }

        string Fmt(double v, int dec) { return v.ToString("F" + Math.Max(0, dec), CultureInfo.InvariantCulture).Replace('.', St.Dimdsep); }

        string Length(double v)
        {
            int dec = Math.Max(0, St.Dimdec);
            switch (St.Dimlunit)
            {
                case 1: return v.ToString("0." + new string('0', dec) + "E+00", CultureInfo.InvariantCulture).Replace('.', St.Dimdsep);
                case 3:
                    {
                        double ft = Math.Floor(v / 12), inch = Math.Round(v - 12 * ft, dec);
                        if (inch >= 12) { ft++; inch -= 12; }
                        return ft + "'-" + Fmt(inch, dec) + "\"";
                    }
                case 4:
                case 5:
                    {
                        long den = 1L << Math.Min(dec, 8), total = (long)Math.Round(v * den);
                        long ft = St.Dimlunit == 4 ? total / (12 * den) : 0, rest = total - ft * 12 * den;
                        long whole = rest / den, num = rest % den, d = den;
                        while (num > 0 && num % 2 == 0) { num /= 2; d /= 2; }
                        string frac = num == 0 ? "" : St.Dimfrac == 2 ? " " + num + "/" + d : "\\S" + num + (St.Dimfrac == 1 ? "#" : "/") + d + ";";
                        string w = whole == 0 && num > 0 ? frac.TrimStart() : whole + frac;
                        return St.Dimlunit == 4 ? ft + "'-" + w + "\"" : w;
                    }
                default: return Fmt(v, dec);
            }
        }

        internal override DBObject CopyDetached()
        {
            var c = (Dimension)base.CopyDetached();
            c.St = (DimStyleTableRecord)St.CopyDetached();
            return c;
        }
    }

    public abstract class LinearDimensionBase : Dimension
    {
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        internal abstract Vector3d Dir { get; }
        internal override double Measured { get { return Math.Abs((XLine2Point - XLine1Point).DotProduct(Dir)); } }
        internal override Tuple<Point3d, Vector3d> Parts(List<Entity> o)
        {
            Vector3d u = Dir;
            Point3d d1 = DimLinePoint + u * (XLine1Point - DimLinePoint).DotProduct(u);
            Point3d d2 = DimLinePoint + u * (XLine2Point - DimLinePoint).DotProduct(u);
            ExtLine(o, XLine1Point, d1);
            ExtLine(o, XLine2Point, d2);
            double len = d1.DistanceTo(d2), a = Math.Min(Asz, len / 2);
            Vector3d w = len < 1e-12 ? u : (d2 - d1) * (1 / len);
            Point3d b1 = d1 + w * a, b2 = d2 + w * -a;
            if (b1.DistanceTo(b2) > 1e-12) o.Add(new Line(b1, b2));
            if (a > 0) { Arrow(o, d1, b1); Arrow(o, d2, b2); }
            return Tuple.Create(Above(d1 + (d2 - d1) * 0.5, w), w);
        }
        internal override void XfPoints(Matrix3d m)
        {
            XLine1Point = XLine1Point.TransformBy(m);
            XLine2Point = XLine2Point.TransformBy(m);
            DimLinePoint = DimLinePoint.TransformBy(m);
        }
    }

    public class AlignedDimension : LinearDimensionBase
    {
        public AlignedDimension() { }
        internal override Vector3d Dir
        {
            get { var d = XLine2Point - XLine1Point; return d.Length < 1e-12 ? InPlane(0) : d.GetNormal(); }
        }
    }

    public class RotatedDimension : LinearDimensionBase
    {
        Vector3d _dir = Vector3d.XAxis;
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimensionLinePoint;
            DimensionText = dimensionText; DimensionStyle = dimensionStyle;
        }
        public double Rotation { get { return AngleInPlane(_dir); } set { _dir = InPlane(value); } }
        internal override Vector3d Dir { get { return _dir; } }
        internal override void XfPoints(Matrix3d m) { base.XfPoints(m); _dir = _dir.TransformBy(m).GetNormal(); }
    }

    public class Point3AngularDimension : Dimension
    {
        public Point3AngularDimension() { }
        public Point3d CenterPoint { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d ArcPoint { get; set; }
        internal override bool Angular { get { return true; } }

        static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        // Start angle and sweep of the measured angle: the side holding ArcPoint.
        Tuple<double, double> Span()
        {
            double a1 = AngleInPlane(XLine1Point - CenterPoint), a2 = AngleInPlane(XLine2Point - CenterPoint);
            double sweep = Norm(a2 - a1);
            if (Norm(AngleInPlane(ArcPoint - CenterPoint) - a1) > sweep) return Tuple.Create(a2, 2 * Math.PI - sweep);
            return Tuple.Create(a1, sweep);
        }
        internal override double Measured { get { return Span().Item2; } }
        internal override Tuple<Point3d, Vector3d> Parts(List<Entity> o)
        {
            var s = Span();
            double r = ArcPoint.DistanceTo(CenterPoint), a0 = s.Item1, a1 = s.Item1 + s.Item2;
            Func<double, Point3d> at = a => CenterPoint + InPlane(a) * r;
            Point3d p1 = at(a0), p2 = at(a1);
            ExtLine(o, XLine1Point, XLine1Point.DistanceTo(CenterPoint) > 0 ? at(AngleInPlane(XLine1Point - CenterPoint)) : p1);
            ExtLine(o, XLine2Point, XLine2Point.DistanceTo(CenterPoint) > 0 ? at(AngleInPlane(XLine2Point - CenterPoint)) : p2);
            double da = r > 0 ? Math.Min(Asz / r, s.Item2 / 2) : 0;
            if (r > 0) o.Add(new Arc(CenterPoint, Normal, r, a0 + da, a1 - da));
            if (da > 0) { Arrow(o, p1, at(a0 + da)); Arrow(o, p2, at(a1 - da)); }
            double mid = a0 + s.Item2 / 2;
            return Tuple.Create(Above(at(mid), InPlane(mid + Math.PI / 2)), InPlane(mid + Math.PI / 2));
        }
        internal override void XfPoints(Matrix3d m)
        {
            CenterPoint = CenterPoint.TransformBy(m);
            XLine1Point = XLine1Point.TransformBy(m);
            XLine2Point = XLine2Point.TransformBy(m);
            ArcPoint = ArcPoint.TransformBy(m);
        }
    }

    // A grid of cells; a cell with a value has one content item holding it.
    public class Table : BlockReference
    {
        internal object[,] Values = new object[0, 0];
        public Table() : base(Point3d.Origin, ObjectId.Null) { }
        public void SetSize(int rows, int columns) { Values = new object[rows, columns]; }
        public CellRange Cells { get { return new CellRange(this); } }
        /// <summary>
        /// A table in this stub has no extents and explodes to nothing. In AutoCAD, a table has the
        /// extents of its grid and explodes into lines and text.
        /// </summary>
        internal override IEnumerable<Point3d> Pts() { return Enumerable.Empty<Point3d>(); }
        internal override void Expl(DBObjectCollection c) { }
    }

    public class CellRange
    {
        readonly Table _t;
        internal CellRange(Table t) { _t = t; }
        public int TopRow { get { return 0; } }
        public int LeftColumn { get { return 0; } }
        public int BottomRow { get { return _t.Values.GetLength(0) - 1; } }
        public int RightColumn { get { return _t.Values.GetLength(1) - 1; } }
        public Cell this[int row, int column] { get { return new Cell(_t, row, column); } }
    }

    public class Cell
    {
        readonly Table _t;
        readonly int _r, _c;
        internal Cell(Table t, int r, int c) { _t = t; _r = r; _c = c; }
        public object Value { get { return _t.Values[_r, _c]; } set { _t.Values[_r, _c] = value; } }
        public CellContentsCollection Contents { get { return new CellContentsCollection(Value); } }
    }

    public class CellContentsCollection
    {
        readonly object _v;
        internal CellContentsCollection(object v) { _v = v; }
        public int Count { get { return _v == null ? 0 : 1; } }
        public CellContent this[int index] { get { if (index != 0 || _v == null) throw new ArgumentOutOfRangeException("index"); return new CellContent(_v); } }
    }

    public class CellContent
    {
        internal CellContent(object v) { Value = v; }
        public object Value { get; private set; }
    }
}
