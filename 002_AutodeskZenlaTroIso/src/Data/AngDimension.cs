using System;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Serialization ;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// Represents a angular dimension graph component.
    /// </summary>
    [Serializable] 
    public class AngDimension : Component
    {
        #region Public Properties

		/// <summary>
        /// The position of angle
        /// </summary>
		[XmlIgnore]
        public Point3d PtAngle { get; set; }

		/// <summary>
        /// The start position of angle
        /// </summary>
        [XmlIgnore ]
        public Point3d PtLine1 { get; set; }

        /// <summary>
        /// The end position of angle
        /// </summary>
        [XmlIgnore]
        public Point3d PtLine2 { get; set; }

        /// <summary>
        /// The arc position of angle
        /// </summary>
        [XmlIgnore]
        public Point3d PtArc { get; set; }

        /// <summary>
        /// if line 1 has suppressed the dim arrow
        /// </summary>
        [XmlIgnore]
        public bool Dimse1 { get; set; }

        /// <summary>
        /// if led 2 suppressed
        /// </summary>
        [XmlIgnore]
        public bool Dimse2 { get; set; }

        /// <summary>
        /// true means dimension text is horizontal
        /// </summary>
        [XmlIgnore]
        public bool Dimtih { get; set; }

        /// <summary>
        /// the vertical alignment of text
        /// </summary>
        [XmlIgnore]
        public int Dimtad { get; set; }

        /// <summary>
        /// true means supress arc, but radial acutally
        /// </summary>
        [XmlIgnore]
        public bool SupressArc { get; set; }

		/// <summary>
        /// The controls the placement the text
        /// </summary>
        [XmlIgnore]
        public int Dimtmove { get; set; }
        /// <summary>
        /// Gets or sets the Style name.
        /// </summary>
        [XmlAttribute]
        public string StyleName { get; set; }

		/// <summary>
        /// Whether use text's position to orvride normal position
        /// </summary>
        [XmlAttribute]
        public bool TextPositionOverride { get; set; }

		/// <summary>
        /// Text position
        /// </summary>
        [XmlIgnore]
        public Point3d TextPosition { get; set; }

		/// <summary>
        /// okay for dimension to be for skew
        /// </summary>
        [XmlIgnore]
        public bool IsForSkew { get; set; }

		/// <summary>
        /// Dimension text, if it's null or empty, mean using default length
        /// </summary>
        [XmlAttribute]
        public string DimText { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// IsForSkew starts as true, so an angle dimension may be used for a skew unless cleared.
        /// </summary>
        public AngDimension()
        {
			SupressArc = false;
			Dimtih = false;
			Dimse1 = false;
			Dimse2 = false;
			IsForSkew = true;
			Dimtmove = 0;
        }
		/// <summary>
        /// Constructor for angle dimension.
        /// </summary>
        /// <param name="ptAngle"> The position of angle</param>
        /// <param name="ptLine1">The start position of angle</param>
        /// <param name="ptLine2">The end position of angle</param>
        /// <param name="ptArc">The arc position of angle</param>
        /// <param name="stylename">Do dimension style do angle dimension</param>
        public AngDimension(Point3d ptAngle,
            Point3d ptLine1, Point3d ptLine2, Point3d ptArc, string stylename)
        {
            PtAngle = ptAngle;
            PtLine1 = ptLine1;
            PtLine2 = ptLine2;
            PtArc = ptArc;
			SupressArc = false;
			Dimtih = false;
			Dimse1 = false;
			Dimse2 = false;
            // An empty or null style name falls back to "Standard".
            StyleName = string.IsNullOrEmpty(stylename) ? "Standard" : stylename;
			IsForSkew = true;
			Dimtmove = 0;
        }

        /// <summary>
        /// Points and flags are copied from obj, but Dimtmove is reset to 0 instead of being
        /// copied.
        /// </summary>
        public AngDimension(AngDimension obj)
            : base(obj)
        {
            PtAngle = obj.PtAngle;
            PtLine1 = obj.PtLine1;
            PtLine2 = obj.PtLine2;
            PtArc = obj.PtArc;
            StyleName = obj.StyleName;
            TextPositionOverride = obj.TextPositionOverride;
            TextPosition = obj.TextPosition;
			Dimse1 = obj.Dimse1;
			Dimse2 = obj.Dimse2;
			Dimtih = obj.Dimtih;
			DimText = obj.DimText;
			// All point values and dimension flags are XmlIgnore. Only StyleName,
			// TextPositionOverride and DimText go into XML.
			Dimtad = obj.Dimtad;
			SupressArc = obj.SupressArc;
			IsForSkew = obj.IsForSkew;
			Dimtmove = 0;
        }

        #endregion

        #region Public methods

        public override Component Clone()
        {
            return new AngDimension(this);
        }
        #endregion

    }
}
