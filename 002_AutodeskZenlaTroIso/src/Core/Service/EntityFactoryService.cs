using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;
using Dimension = Autodesk.ZenlaTro.Iso.Data.Dimension;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// Turns a model component into model-space drawing entities: a dimension into a host
    /// dimension, a text annotation into a multiline text, a block annotation or a fitting with a
    /// library symbol into a reference to that block, anything else into lines along its linear
    /// representation. The 3D factory leaves the entities in world coordinates; the flattening (2D)
    /// one maps them into the drawing plane of the configured view. Blocks and styles are copied
    /// from the symbol service into Database when one is set, else the library's own are used.
    /// </summary>
    public class EntityFactoryService : ControlledService, IEntityFactoryService
    {
        public EntityFactoryService(Controller controller, bool flatten) : base(controller)
        {
            Flatten = flatten;
        }

        public bool Flatten { get; private set; }

        public Database Database { get; set; }

        public IEnumerable<DrawingEntity> AsEntities(Component component)
        {
            if (component == null) return null;
            List<Entity> ents = CreateEntities(component);
            if (Flatten)
            {
                Matrix3d view = Matrix3d.WorldToPlane(Controller.Config.Settings.View.Direction);
                foreach (Entity e in ents) e.TransformBy(view);
            }
            return ents.Select(e => (DrawingEntity)new ModelEntity(component, e)).ToList();
        }

        /// <summary>
        /// Sets the layer the component names and the dimension style its dimension names (copied
        /// from the drawing template) on entities already added to Database.
        /// </summary>
        public void ApplyEntitySettings(Component component, IEnumerable<DrawingEntity> entities)
        {
            if (component == null || entities == null) return;
            string style = component is Dimension ? ((Dimension)component).StyleName : component is AngDimension ? ((AngDimension)component).StyleName : null;
            ObjectId styleId = StyleId(style);
            foreach (DrawingEntity de in entities)
            {
                if (!string.IsNullOrEmpty(component.LayerName)) de.LayerName = component.LayerName;
                if (styleId.IsNull || de.ObjectId.IsNull || Database == null) continue;
                using (Transaction tr = Database.TransactionManager.StartTransaction())
                {
                    var dim = tr.GetObject(de.ObjectId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Dimension;
                    if (dim != null) dim.DimensionStyle = styleId;
                    tr.Commit();
                }
            }
        }

        ObjectId StyleId(string style)
        {
            if (string.IsNullOrEmpty(style)) return ObjectId.Null;
            return Database != null ? Controller.Symbol.CloneDimStyle(style, Database) : Controller.Symbol.FindDimStyle(style);
        }

        /// <summary>
        /// The template's text style of that name, copied into Database when one is set.
        /// </summary>
        ObjectId TextStyleId(string style)
        {
            if (string.IsNullOrEmpty(style)) return ObjectId.Null;
            return Database != null ? Controller.Symbol.CloneTextStyle(style, Database) : Controller.Symbol.FindTextStyle(style);
        }

        List<Entity> CreateEntities(Component component)
        {
            var ents = new List<Entity>();
            var dim = component as Dimension;
            var angDim = component as AngDimension;
            var text = component as AnnotationText;
            var block = component as AnnotationBlock;
            var fitting = component as Fitting;
            if (dim != null)
            {
                ents.Add(CreateDimension(dim));
            }
            else if (angDim != null)
            {
                Vector3d n = (angDim.PtLine1 - angDim.PtAngle).CrossProduct(angDim.PtLine2 - angDim.PtAngle);
                ents.Add(new Point3AngularDimension
                {
                    Normal = n.IsZeroLength() ? Vector3d.ZAxis : n.GetNormal(),
                    CenterPoint = angDim.PtAngle, XLine1Point = angDim.PtLine1, XLine2Point = angDim.PtLine2, ArcPoint = angDim.PtArc,
                    DimensionText = angDim.DimText ?? "", DimensionStyle = StyleId(angDim.StyleName)
                });
            }
            else if (text != null)
            {
                var mtext = new MText { Contents = text.Content ?? "", Attachment = text.Align, Width = text.MaxWidth > 0 ? text.MaxWidth : 0, TextStyleId = TextStyleId(text.TextStyle) };
                mtext.TransformBy(text.Transform);
                ents.Add(mtext);
            }
            else if (block != null)
            {
                ObjectId id = Block(block.BlockName);
                if (!id.IsNull)
                {
                    var bref = new BlockReference(Point3d.Origin, id);
                    bref.TransformBy(block.Transform);
                    ents.Add(bref);
                }
            }
            else if (fitting != null && !string.IsNullOrEmpty(fitting.SymbolName) && Controller.Symbol.Library != null)
            {
                ObjectId id = Block(fitting.SymbolName);
                if (id.IsNull)
                {
                    _log.MessageFormat(LogLevel.Warn, Resources.SymbolNotFound.Replace("%s", "{0}"), fitting.SymbolName);
                    id = Block(Controller.Symbol.PlaceholderSymbolName);
                    if (id.IsNull) _log.Message(LogLevel.Warn, Resources.PlaceholderSymbolNotFound);
                }
                if (!id.IsNull)
                {
                    var norm = Vector3d.YAxis.TransformBy(Matrix3d.PlaneToWorld(Controller.Config.Settings.View.Direction));
                    CoordinateSystem3d cs = Util.GetCoordinateSystem(fitting, norm, _log);
                    var bref = new BlockReference(Point3d.Origin, id);
                    bref.TransformBy(Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis)
                        * Matrix3d.Scaling(fitting.Scale, Point3d.Origin));
                    ents.Add(bref);
                }
            }
            if (ents.Count == 0 && !(component is Annotation))
            {
                foreach (LinearEntity3d seg in component.GetLinearRepresentation())
                {
                    ents.Add(new Line(seg.StartPoint, seg.EndPoint));
                    seg.Dispose();
                }
            }
            return ents;
        }

        /// <summary>
        /// The library block of that name, copied into Database when one is set.
        /// </summary>
        ObjectId Block(string name)
        {
            if (Controller.Symbol.FindBlock(name).IsNull) return ObjectId.Null;
            return Database != null ? Controller.Symbol.CloneBlock(name, Database) : Controller.Symbol.FindBlock(name);
        }

        /// <summary>
        /// A rotated dimension along the dimension line, built in the plane of the line and the
        /// extension lines (or the dimension's normal when it lies on the measured points).
        /// </summary>
        Entity CreateDimension(Dimension dim)
        {
            Point3d p1, p2;
            using (LineSegment3d line = dim.DimensionLine)
            {
                p1 = line.StartPoint;
                p2 = line.EndPoint;
            }
            Vector3d x = p1.GetVectorTo(p2);
            if (x.IsZeroLength()) x = Vector3d.XAxis;
            x = x.GetNormal();
            Vector3d z = x.CrossProduct(((Point3d)dim.Start).GetVectorTo(p1));
            if (z.IsZeroLength()) z = x.CrossProduct(dim.NormalVector).CrossProduct(x);
            if (z.IsZeroLength()) z = x.GetPerpendicularVector();
            z = z.GetNormal();
            Matrix3d frame = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, p1, x, z.CrossProduct(x), z);
            Matrix3d toLocal = frame.Inverse();
            var rd = new RotatedDimension(0, ((Point3d)dim.Start).TransformBy(toLocal), ((Point3d)dim.End).TransformBy(toLocal),
                Point3d.Origin, dim.FormattedValue ?? "", StyleId(dim.StyleName));
            rd.TransformBy(frame);
            return rd;
        }
    }
}
