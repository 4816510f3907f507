// Stand-in for the CAD host API (DatabaseServices): Database.ReadDwgFile. The stand-in reads its
// own plain XML file form, not real drawing files. The form (all lengths in drawing units,
// angles in radians, every attribute but names optional, numbers with a '.' decimal point):
//
// <drawing>
//   <textStyle name="Standard" height="0"/>            (height: fixed text height, 0 for none)
//   <dimStyle name="Standard" dimlunit="2" dimdec="2" dimlfac="1" dimpost="" dimfrac="0"
//             dimdsep="." dimtxt="0.18" dimasz="0.18" dimexe="0.18" dimexo="0.0625"
//             dimgap="0.09" dimscale="1"/>
//   <tableStyle name="Standard"/>                    (entry of dictionary ACAD_TABLESTYLE)
//   <mleaderStyle name="Standard" arrowSize="0.18" scale="1"/>   (entry of ACAD_MLEADERSTYLE)
//   <block name="Gasket" x="0" y="0" z="0">          (x,y,z: base point; name *Model_Space
//                                                     adds to model space)
//     <line x1="0" y1="0" z1="0" x2="1" y2="0" z2="0"/>
//     <circle x="0" y="0" z="0" r="0.5"/>
//     <arc x="0" y="0" z="0" r="0.5" start="0" end="1.5708"/>
//     <polyline points="0,0,0 1,0,0 1,1,0" closed="1"/>
//     <text x="0" y="0" z="0" height="0.2" rotation="0" widthFactor="1" value="A"/>
//     <mtext x="0" y="0" z="0" height="0.2" width="0" rotation="0" attach="TopLeft" value="A\PB"/>
//     <attdef tag="TAG" constant="0" x="0" y="0" z="0" height="0.2" rotation="0" value=""/>
//     <param name="TapPoint1 X" value="1.5"/>     (a dynamic distance parameter)
//     <insert block="Other" x="0" y="0" z="0"/>   (reference to a block defined earlier)
//   </block>
// </drawing>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("eFileNotFound", fileName);
            XElement root = XDocument.Load(fileName).Root;
            var bt = (BlockTable)BlockTableId.Resolve();
            var nod = (DBDictionary)NamedObjectsDictionaryId.Resolve();
            foreach (XElement x in root.Elements())
            {
                string name = S(x, "name");
                switch (x.Name.LocalName)
                {
                    case "textStyle":
                        Put((SymbolTable)TextStyleTableId.Resolve(), new TextStyleTableRecord { Name = name, TextSize = D(x, "height", 0) });
                        break;
                    case "dimStyle":
                        var ds = new DimStyleTableRecord { Name = name };
                        ds.Dimlunit = (int)D(x, "dimlunit", ds.Dimlunit); ds.Dimdec = (int)D(x, "dimdec", ds.Dimdec);
                        ds.Dimlfac = D(x, "dimlfac", ds.Dimlfac); ds.Dimpost = S(x, "dimpost") ?? ""; ds.Dimfrac = (int)D(x, "dimfrac", 0);
                        ds.Dimdsep = (S(x, "dimdsep") ?? ".")[0];
                        ds.Dimtxt = D(x, "dimtxt", ds.Dimtxt); ds.Dimasz = D(x, "dimasz", ds.Dimasz); ds.Dimexe = D(x, "dimexe", ds.Dimexe);
                        ds.Dimexo = D(x, "dimexo", ds.Dimexo); ds.Dimgap = D(x, "dimgap", ds.Dimgap); ds.Dimscale = D(x, "dimscale", ds.Dimscale);
                        Put((SymbolTable)DimStyleTableId.Resolve(), ds);
                        break;
                    case "tableStyle": ((DBDictionary)nod.GetAt("ACAD_TABLESTYLE").Resolve()).SetAt(name, new TableStyle()); break;
                    case "mleaderStyle":
                        ((DBDictionary)nod.GetAt("ACAD_MLEADERSTYLE").Resolve()).SetAt(name, new MLeaderStyle { ArrowSize = D(x, "arrowSize", 0.18), Scale = D(x, "scale", 1) });
                        break;
                    case "block":
                        BlockTableRecord b;
                        if (bt.Has(name)) b = (BlockTableRecord)bt[name].Resolve();
                        else bt.Add(b = new BlockTableRecord { Name = name });
                        b.Origin = P(x, "");
                        foreach (XElement e in x.Elements())
                        {
                            if (e.Name.LocalName == "param") b.Parameters.Add(new System.Collections.Generic.KeyValuePair<string, double>(S(e, "name"), D(e, "value", 0)));
                            else b.AppendEntity(Read(e, bt));
                        }
                        break;
                    default: throw new InvalidDataException("Unknown drawing element <" + x.Name.LocalName + ">");
                }
            }
        }

        static void Put(SymbolTable t, SymbolTableRecord r) { if (!t.Has(r.Name)) t.Add(r); }

        static Entity Read(XElement e, BlockTable bt)
        {
            switch (e.Name.LocalName)
            {
                case "line": return new Line(P(e, "1"), P(e, "2"));
                case "circle": return new Circle(P(e, ""), Vector3d.ZAxis, D(e, "r", 1));
                case "arc": return new Arc(P(e, ""), D(e, "r", 1), D(e, "start", 0), D(e, "end", Math.PI));
                case "polyline":
                    var pts = new Point3dCollection();
                    foreach (var s in (S(e, "points") ?? "").Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var c = s.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        pts.Add(new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0));
                    }
                    return new Polyline3d(Poly3dType.SimplePoly, pts, D(e, "closed", 0) != 0);
                case "text":
                    return new DBText { Position = P(e, ""), Height = D(e, "height", 0.2), Rotation = D(e, "rotation", 0), WidthFactor = D(e, "widthFactor", 1), TextString = S(e, "value") ?? "" };
                case "mtext":
                    return new MText
                    {
                        Location = P(e, ""), TextHeight = D(e, "height", 0.2), Width = D(e, "width", 0), Rotation = D(e, "rotation", 0), Contents = S(e, "value") ?? "",
                        Attachment = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), S(e, "attach") ?? "TopLeft")
                    };
                case "attdef":
                    return new AttributeDefinition
                    {
                        Position = P(e, ""), Height = D(e, "height", 0.2), Rotation = D(e, "rotation", 0), TextString = S(e, "value") ?? "",
                        Tag = S(e, "tag") ?? "", Constant = D(e, "constant", 0) != 0
                    };
                case "insert": return new BlockReference(P(e, ""), bt[S(e, "block")]);
                default: throw new InvalidDataException("Unknown entity <" + e.Name.LocalName + ">");
            }
        }

        static string S(XElement e, string n) { return (string)e.Attribute(n); }
        static double D(XElement e, string n, double dflt)
        {
            var s = S(e, n);
            return s == null ? dflt : double.Parse(s, CultureInfo.InvariantCulture);
        }
        static Point3d P(XElement e, string suffix) { return new Point3d(D(e, "x" + suffix, 0), D(e, "y" + suffix, 0), D(e, "z" + suffix, 0)); }
    }
}
