using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ZenlaTro.Iso.Config;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents an Annotation
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(AnnotationText))]
    [XmlInclude(typeof(AnnotationBlock))]
    public abstract class Annotation : Component
    {
        #region Public Properties

        public bool LandingEnabled { get; set; }

        public double LandingDistance { get; set; }

        /// <summary>
        /// A collection of coordinates describing the series of line segment making up the leader line
        /// </summary>
        public Collection<IsoPoint3d> Vertices { get; set; }

        /// <summary>
        /// Markup Placement Point
        /// </summary>
        public IsoPoint3d Position;

        /// <summary>
        /// Rotation Angle (radians) of baseline
        /// </summary>
        [XmlAttribute]
        public double Rotation { get; set; }

        /// <summary>
        /// Rotation Direction Used for Mtext
        /// </summary>
        [XmlAttribute]
        public double[] Direction;

        /// <summary>
        /// If the annotation is fixed or dynamic
        /// </summary>
        [XmlAttribute]
        public bool Fixed { get; set; }

        /// <summary>
        /// Fixed value is true to draw an arrow, or Fixed value is false to draw a line only
        /// </summary>
        public bool LeaderArrow { get; set; }

        /// <summary>
        /// Gets or sets the normal direction of a text direction
        /// </summary>
        [XmlIgnore]
        public Vector3d DirectionVector
        {
            get
            {
                // An unset Direction reads as a zero vector, which makes Transform fall back to
                // world axes.
                if (this.Direction == null)
                    return new Vector3d();
                return new Vector3d(this.Direction);
            }
            set
            {
                // Stored as an array because Vector3d is not written as an XML attribute; this
                // field is what gets serialized.
                this.Direction = value.ToArray();
            }
        }

        public bool SpecialDrawOrder { get; set; }

        /// <summary>
        /// Gets or sets Location Relative to the connection between Vertices[0] and Vertices[1]
        /// </summary>
        [XmlAttribute]
        public Placement Placement { get; set; }

        [XmlIgnore]
        public Vector3d LeaderTailDirection { get; set; }

        /// <summary>
        /// Contains the style to be used for drawing the leader line
        /// </summary>
        [XmlAttribute]
        public string LeaderStyle { get; set; }

        /// <summary>
        /// Gets or sets Scale
        /// </summary>
        public double Scale { get; set; }

        /// <summary>
        /// Gets the transform to be used for the anno
        /// </summary>
        public Matrix3d Transform
        {
            get
            {
                Matrix3d result = Matrix3d.Identity;
                // Identity is only a fallback; when the normal or direction is zero length, the
                // else branch still aligns to world axes at Position, so the origin moves either
                // way.
                if (!this.NormalVector.IsZeroLength() && !this.DirectionVector.IsZeroLength())
                {
                    Vector3d z = this.NormalVector.GetNormal();
                    Vector3d y = this.DirectionVector.GetNormal();
                    // A direction that is parallel to the normal normalizes to a vector not
                    // perpendicular to it, so it is replaced with a perpendicular one before
                    // building the frame; otherwise the axes would not be orthogonal.
                    if (y.IsZeroLength() || !y.IsPerpendicularTo(z))
                    {
                        y = Util.GetPerpendicularVector(z, y).GetNormal();
                    }
                    // Local X maps to the text direction, local Z to the normal, and local Y is Z
                    // cross X, giving a right-handed frame placed at Position.
                    result = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, (Point3d)this.Position, y, z.CrossProduct(y).GetNormal(), z);
                }
                else
                {
                    result = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, (Point3d)this.Position, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
                }
                // Scaling is about Position and is applied after the alignment, so the anchor
                // point stays fixed; a Scale of 0 collapses everything onto Position.
                return result.PreMultiplyBy(Matrix3d.Scaling(this.Scale, (Point3d)this.Position));
            }
        }

        /// <summary>
        /// Gets or sets Scheme
        /// </summary>
        [XmlIgnore]
        public IsoAnnoScheme Scheme { get; set; }
        #endregion

        #region Constructor

        public Annotation()
            : base()
        {
            // Vertices must never be null; TransformBy and the copy constructor iterate it without
            // a check.
            this.Vertices = new Collection<IsoPoint3d>();
            this.Rotation = 0.0;
            this.Fixed = false;
            this.Placement = Placement.Center;
            this.LeaderArrow = true;
            // Scale defaults to 1 because Transform multiplies by it and 0 would collapse the
            // annotation.
            this.Scale = 1.0;
            this.LandingEnabled = false;
            this.LandingDistance = 0.0;
            this.LeaderTailDirection = Vector3d.XAxis;
            this.Scheme = null;
            this.SpecialDrawOrder = false;
        }

        public Annotation(Annotation anno)
            : base(anno)
        {
            // base(anno) runs before this check, so a null argument fails in the base constructor
            // first if that dereferences it.
            if (anno == null)
                throw new ArgumentNullException();

            this.LeaderStyle = anno.LeaderStyle;

            // Clone anno vertices
            this.Vertices = new Collection<IsoPoint3d>();
            // IsoPoint3d values are added one by one so the copy owns its own list; changing
            // either annotation's vertex list leaves the other untouched.
            foreach (IsoPoint3d p in anno.Vertices)
            {
                this.Vertices.Add(p);
            }

            this.Position = anno.Position;
            this.Rotation = anno.Rotation;
            this.Fixed = anno.Fixed;
            this.Placement = anno.Placement;
            // Copied through the property, so a null source Direction becomes a zero-length array
            // rather than null.
            this.DirectionVector = anno.DirectionVector;
            this.LeaderArrow = anno.LeaderArrow;
            this.Scale = anno.Scale;
            this.LandingDistance = anno.LandingDistance;
            this.LandingEnabled = anno.LandingEnabled;
            this.LeaderTailDirection = anno.LeaderTailDirection;
            this.Scheme = anno.Scheme;
            this.SpecialDrawOrder = anno.SpecialDrawOrder;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Clone a new instance
        /// </summary>
        public abstract override Component Clone();

        /// <summary>
        /// Transform Annotation
        /// </summary>
        public override void TransformBy(Matrix3d matrix)
        {
            // Transform the vertices
            for (int i = 0; i < this.Vertices.Count; i++)
                this.Vertices[i] = this.Vertices[i].TransformBy(matrix);

            this.Position = this.Position.TransformBy(matrix);

            if (this.Direction != null)
                this.Direction = this.DirectionVector.TransformBy(matrix).ToArray();

            // Only a normal that was actually set is transformed; a missing normal stays null so
            // SetDefaults can still fill it from the view.
            if (this.Normal != null)
                this.Normal = this.NormalVector.TransformBy(matrix).ToArray();
        }

        /// <summary>
        /// Set defaults for values that need non-zero values for performance reasons.
        /// </summary>
        public override void SetDefaults(IsoConfigDefinition settings)
        {
            // If we are missing a value for the normal, assume the normal is 
            // similar to the default normal
            if (this.Normal == null && settings != null && settings.View != null)
                this.NormalVector = settings.View.Direction;
        }

        #endregion
    }

    /// <summary>
    /// Represents a drawing Block Used for an Annotation
    /// </summary>
    [Serializable()]
    public class AnnotationBlock : Annotation
    {
        #region Constructors
        
        public AnnotationBlock()
            : base()
        {
            // A fresh map per instance; AttributeMap is never left null by these constructors.
            this.AttributeMap = new AttributeDictionary();
            this.ResizeBlock = ResizeBlock.None;
            this.Orientable = true;
        }

        /// <summary>
        /// Instance of object started with specific Attributes
        /// </summary>
        public AnnotationBlock(IDictionary<string, string> attrmap)
            : base()
        {
            if (attrmap == null)
                throw new ArgumentNullException();

            this.AttributeMap = new AttributeDictionary();
            foreach (KeyValuePair<string, string> kvp in attrmap)
            {
                // Add throws on a duplicate tag if AttributeDictionary behaves like a standard
                // dictionary, so input keys should be unique.
                this.AttributeMap.Add(kvp.Key, kvp.Value);
            }

            this.ResizeBlock = ResizeBlock.None;
            this.Orientable = true;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public AnnotationBlock(AnnotationBlock block)
            : base(block)
        {
            if (block == null)
                throw new ArgumentNullException();

            this.BlockName = block.BlockName;
            this.ResizeBlock = block.ResizeBlock;
            this.AttributeMap = new AttributeDictionary();
            // SetMap copies the entries, so the clone and the source do not share one map.
            this.SetMap(block.AttributeMap);
        }
        #endregion

        [XmlAttribute]
        public string BlockName { get; set; }
        
        [XmlAttribute]
        public ResizeBlock ResizeBlock { get; set; }

        /// <summary>
        /// Attribute Tag/Value pairs
        /// </summary>
        public AttributeDictionary AttributeMap { get; set; }
        #region Methods

        public override Component Clone()
        {
            return new AnnotationBlock(this);
        }
        
        /// <summary>
        /// Sets the Attribute map
        /// </summary>
        public void SetMap(AttributeDictionary attrmap)
        {
            if (attrmap == null)
                throw new ArgumentNullException();

            // Copy the dictionary values into the local dictionary
            this.AttributeMap.Clear();
            // Clear then Add replaces the contents; passing this instance's own map would empty it
            // before copying.
            this.AttributeMap.Add(attrmap);
        }
        
        /// <summary>
        /// Check if the block is a valid instance
        /// </summary>
        /// <remarks>
        /// Controls two aspects; searches for the taglist of the block and 
        /// takes note of the tags (that are non-constant) and compares the 
        /// taglist for the attributes in the current dictionary. 
        /// </remarks>
        public bool ValidBlock(Database db, ObjectId blockId)
        {
            if (blockId.IsNull || db == null)
                throw new ArgumentNullException();

            // Check that we have attribute values defined in the attribute map
            string[] mapTags = this.AttributeMap.AllKeys;
            // An empty map would trivially match any block, so it is rejected as an argument error
            // instead of returning true.
            if (mapTags.Length == 0)
                throw new ArgumentException();
            
            // count the number of attributes found on the block and
            // that appear on the Attribute Map
            int tagCount = 0;
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                using (BlockTableRecord btr = tx.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord)
                {
                    if (btr != null && btr.HasAttributeDefinitions)
                    {
                        // Iterate each entity in the block
                        foreach (ObjectId id in btr)
                        {
                            // Skip if not an attribute
                            if (id.ObjectClass != RXObject.GetClass(typeof(AttributeDefinition)))
                                continue;

                            using (AttributeDefinition attdef = tx.GetObject(id, OpenMode.ForRead) as AttributeDefinition)
                            {
                                // Skip constant attributes
                                if (attdef != null && !attdef.Constant)
                                {
                                    // Count the number that are found in 
                                    // our map
                                    if (mapTags.Contains(attdef.Tag, StringComparer.OrdinalIgnoreCase))
                                        tagCount++;
                                }
                            }
                        }
                    }
                }
                // we are not modifying so abandon transaction
                tx.Abort();
            }
            // only valid if the number of matching attributes is the same
            // as the number in the attribute map.
            if (tagCount != this.AttributeMap.Count)
                return false;
            else
                return true;
        }

        public override string ToString()
        {
            return this.BlockName;
        }
        #endregion
       
    }

    /// <summary>Represents a Leader Text Annotaton</summary>
    [Serializable()]
    public class AnnotationText : Annotation
    {
        public AnnotationText()
            : base()
        {
            this.Align = AttachmentPoint.BottomLeft;
        }

        public AnnotationText(string content)
            : base()
        {
            if (content == null)
                throw new ArgumentNullException();

            this.Content = content;
            // -1 marks no width limit; the parameterless constructor leaves MaxWidth at 0 instead.
            this.MaxWidth = -1;
            this.Align = AttachmentPoint.BottomLeft;
        }

        public AnnotationText(AnnotationText text)
            : base(text)
        {
            if (text == null)
                throw new ArgumentNullException();

            this.TextStyle = text.TextStyle;
            this.Content = text.Content;
            this.MaxWidth = text.MaxWidth;
            // Align is always reset to BottomLeft rather than copied, and it is not serialized
            // either.
            this.Align = AttachmentPoint.BottomLeft;
        }

        /// <summary>Gets the text style to use for the text annotation</summary>
        [XmlAttribute]
        public string TextStyle { get; set; }

        /// <summary>Gets or sets string content</summary>
        public string Content { get; set; }

        /// <summary>Gets or sets Attachment Point</summary>
        [XmlIgnore]
        public AttachmentPoint Align { get; set; }

        [XmlAttribute]
        public double MaxWidth { get; set; }

        /// <summary>Clone a new instance</summary>
        public override Component Clone()
        {
            return new AnnotationText(this);
        }

        public override string ToString()
        {
            return this.Content;
        }
    }
}
