// Stand-in for the CAD host API (DatabaseServices): single-line text, attribute definitions and
// multiline text. Every character is taken as Height * WidthFactor wide (Height for multiline
// text); multiline rows are 5/3 of the text height apart and are not word-wrapped. A multiline
// text given a text style with a fixed height takes that height.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight
    }

    // Insertion point, unit baseline direction and normal of a text.
    internal struct TextFrame
    {
        internal Point3d P;
        internal Vector3d X, N;
        internal static TextFrame World { get { return new TextFrame { P = Point3d.Origin, X = Vector3d.XAxis, N = Vector3d.ZAxis }; } }
        internal Vector3d Y { get { return N.CrossProduct(X); } }
        internal double Rotation
        {
            get { return X.Convert2d(new Plane(Point3d.Origin, N)).Angle; }
            set { X = new Vector3d(Math.Cos(value), Math.Sin(value), 0).TransformBy(Matrix3d.PlaneToWorld(N)); }
        }
        internal Vector3d Normal { get { return N; } set { double r = Rotation; N = value.GetNormal(); Rotation = r; } }
        internal Point3d At(double x, double y) { return P + X * x + Y * y; }
        internal void Xf(Matrix3d m, out double sx, out double sy)
        {
            Vector3d x = X.TransformBy(m), y = Y.TransformBy(m);
            sx = x.Length; sy = y.Length;
            P = P.TransformBy(m); X = x.GetNormal(); N = x.CrossProduct(y).GetNormal();
        }
        internal Point3d[] Ring(double x0, double y0, double x1, double y1)
        {
            return new[] { At(x0, y0), At(x1, y0), At(x1, y1), At(x0, y1), At(x0, y0) };
        }
    }

    public class DBText : Entity
    {
        internal TextFrame F = TextFrame.World;
        public DBText() { }
        public Point3d Position { get { return F.P; } set { F.P = value; } }
        public double Height { get; set; } = 0.2;
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Rotation { get { return F.Rotation; } set { F.Rotation = value; } }
        public string TextString { get; set; } = "";
        /// <summary>
        /// The box ignores Oblique, so slanted text gets the same upright rectangle. The host's
        /// extents follow the slanted glyphs.
        /// </summary>
        Point3d[] Box() { return F.Ring(0, 0, (TextString ?? "").Length * Height * WidthFactor, Height); }
        internal override IEnumerable<Point3d> Pts() { return Box().Take(4); }
        internal override IEnumerable<Point3d[]> Chains() { yield return Box(); }
        internal override void Xf(Matrix3d m)
        {
            double sx, sy;
            F.Xf(m, out sx, out sy);
            WidthFactor *= sy == 0 ? 1 : sx / sy;
            Height *= sy;
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Constant { get; set; }
    }

    public class MText : Entity
    {
        TextFrame _f = TextFrame.World;
        public MText() { }
        public Point3d Location { get { return _f.P; } set { _f.P = value; } }
        public double Rotation { get { return _f.Rotation; } set { _f.Rotation = value; } }
        public Vector3d Normal { get { return _f.Normal; } set { _f.Normal = value; } }
        public double TextHeight { get; set; } = 0.2;
        ObjectId _style;
        public ObjectId TextStyleId
        {
            get { return _style; }
            set { _style = value; var r = value.Resolve() as TextStyleTableRecord; if (r != null && r.TextSize > 0) TextHeight = r.TextSize; }
        }
        public double Width { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public string Contents { get; set; } = "";
        public string Text { get { return Plain(Contents); } }

        string[] Rows { get { var t = Text; return t.Length == 0 ? new string[0] : t.Replace("\r\n", "\n").Split('\n'); } }
        public double ActualWidth { get { var r = Rows; return r.Length == 0 ? 0 : r.Max(l => l.Length) * TextHeight; } }
        public double ActualHeight { get { int n = Rows.Length; return n == 0 ? 0 : TextHeight * (1 + (n - 1) * 5.0 / 3); } }

        int Col { get { return ((int)Attachment - 1) % 3; } }
        double ColumnWidth { get { return Width > 0 ? Width : ActualWidth; } }
        double Left { get { return -Col * ColumnWidth / 2 + Col * (ColumnWidth - ActualWidth) / 2; } }
        double Top { get { return ((int)Attachment - 1) / 3 * ActualHeight / 2; } }

        // Upper-left, upper-right, lower-left, lower-right.
        public Point3dCollection GetBoundingPoints()
        {
            double l = Left, t = Top, r = l + ActualWidth, b = t - ActualHeight;
            var c = new Point3dCollection();
            foreach (var p in new[] { _f.At(l, t), _f.At(r, t), _f.At(l, b), _f.At(r, b) }) c.Add(p);
            return c;
        }
        internal override IEnumerable<Point3d> Pts() { return _f.Ring(Left, Top, Left + ActualWidth, Top - ActualHeight).Take(4); }
        internal override IEnumerable<Point3d[]> Chains() { yield return _f.Ring(Left, Top, Left + ActualWidth, Top - ActualHeight); }
        internal override void Xf(Matrix3d m)
        {
            double sx, sy;
            _f.Xf(m, out sx, out sy);
            Width *= sx;
            TextHeight *= sy;
        }
        // One single-line text per row, placed on the row's baseline.
        internal override void Expl(DBObjectCollection c)
        {
            var rows = Rows;
            double h = TextHeight, cw = ColumnWidth, x0 = -Col * cw / 2;
            for (int i = 0; i < rows.Length; i++)
            {
                var t = new DBText { Height = h, TextString = rows[i] };
                t.F = _f;
                t.F.P = _f.At(x0 + Col * (cw - rows[i].Length * h) / 2, Top - h - i * h * 5 / 3);
                c.Add(t);
            }
        }

        // Drops formatting codes: \P is a new row, \S stacks are written a/b, codes such as
        // \H..; \f..; \C..; are removed, braces group only.
        static string Plain(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char k = s[++i];
                int e = s.IndexOf(';', i);
                switch (k)
                {
                    case 'P': sb.Append("\r\n"); break;
                    case '~': sb.Append(' '); break;
                    case '\\': case '{': case '}': sb.Append(k); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'S':
                        sb.Append((e < 0 ? s.Substring(i + 1) : s.Substring(i + 1, e - i - 1)).Replace('#', '/').Replace('^', '/'));
                        i = e < 0 ? s.Length : e;
                        break;
                    default: i = e < 0 ? s.Length : e; break;
                }
            }
            return sb.ToString();
        }
    }
}
