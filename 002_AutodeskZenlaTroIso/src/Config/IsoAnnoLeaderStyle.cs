using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Class describing each IsoAnnotationStyle
    /// Each style corresponds to a unique "Leader Type"
    /// defined in the isoStyle
    /// </summary>
    [Serializable]
    public class IsoAnnoLeaderStyle : Core.INamedItem
    {
        #region Public Properties

        /// <summary>
        /// Name of Iso Annotation Style
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Name of the iso annotation style
        /// </summary>
        [XmlAttribute]
        public string MLeaderStyle { get; set; }

        /// <summary>
        /// Leader Usage type
        /// </summary>
        [XmlAttribute]
        public Autodesk.ZenlaTro.Iso.Data.LeaderUsage LeaderUsage { get; set; }

        /// <summary>
        /// Does this leader type use arrow in model?
        /// </summary>
        [XmlAttribute]
        public bool UseArrow { get; set; }

        /// <summary>
        /// Connection point
        /// </summary>
        [XmlAttribute]
        public Autodesk.ZenlaTro.Iso.Data.LeaderConnectionPoint LeaderConnectionPoint { get; set; }

        /// <summary>
        /// LeaderConnectsTo location
        /// </summary>
        [XmlAttribute]
        public Autodesk.ZenlaTro.Iso.Data.LeaderConnectsTo LeaderConnectsTo { get; set; }

        /// <summary>
        /// Offset distance
        /// </summary>
        [XmlAttribute]
        public double Offset { get; set; }

        /// <summary>
        /// Is angle used for this annotation style
        /// </summary>
        [XmlAttribute]
        public bool UseAngle { get; set; }

        /// <summary>
        /// Is UseAngle specified
        /// </summary>
        [XmlIgnore]
        public bool UseAngleSpecified { get; set; }

        /// <summary>
        /// Angle for this annotation style
        /// </summary>
        [XmlAttribute]
        public double Angle { get; set; }

        /// <summary>
        /// Is Angle specified
        /// </summary>
        [XmlIgnore]
        public bool AngleSpecified { get; set; }

        /// <summary>
        /// Indicates whether the landing is enabled on a leader
        /// </summary>
        [XmlAttribute]
        public bool LandingEnabled { get; set; }

        /// <summary>
        /// Leader landing distance
        /// </summary>
        [XmlAttribute]
        public double LandingDistance { get; set; }

        /// <summary>
        /// Is LandingDistance specified
        /// </summary>
        [XmlIgnore]
        public bool LandingDistanceSpecified { get; set; }

        #endregion
        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public IsoAnnoLeaderStyle()
        {
            // These defaults are what a style read from XML keeps for any attribute the XML omits,
            // since the serializer runs this constructor before it assigns attributes.
            this.LeaderUsage = Data.LeaderUsage.AsNeeded;
            this.LeaderConnectionPoint = Data.LeaderConnectionPoint.AnnotationCorner;
            this.LeaderConnectsTo = Data.LeaderConnectsTo.ComponentMiddle;
            this.Offset = 0.0;
            // MLeaderStyle starts as an empty string rather than null, while Name is left null
            // until the XML or the caller sets it.
            this.MLeaderStyle = string.Empty;
            this.UseAngle = false;
            this.Angle = 0.0;
            // Arrows are on by default, so a style turns them off only by setting UseArrow to
            // false explicitly.
            this.UseArrow = true;
            this.LandingEnabled = false;
            this.LandingDistance = 0.0;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">Object to copy</param>
        public IsoAnnoLeaderStyle(IsoAnnoLeaderStyle obj)
        {
            // A null source throws at once instead of failing partway through the copy with a
            // NullReferenceException.
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            this.Name = obj.Name;
            this.LeaderUsage = obj.LeaderUsage;
            this.LeaderConnectionPoint = obj.LeaderConnectionPoint;
            this.LeaderConnectsTo = obj.LeaderConnectsTo;
            this.Offset = obj.Offset;
            this.MLeaderStyle = obj.MLeaderStyle;
            this.UseAngle = obj.UseAngle;
            this.UseAngleSpecified = obj.UseAngleSpecified;
            this.Angle = obj.Angle;
            this.AngleSpecified = obj.AngleSpecified;
            this.UseArrow = obj.UseArrow;
            this.LandingEnabled = obj.LandingEnabled;
            this.LandingDistance = obj.LandingDistance;
            this.LandingDistanceSpecified = obj.LandingDistanceSpecified;
        }

        /// <summary>
        /// Does a deep copy
        /// </summary>
        /// <returns>IsoAnnotationStyle the clone</returns>
        public virtual IsoAnnoLeaderStyle Clone()
        {
            // Every member copied is a string, enum, bool or double, so this copy shares no
            // mutable state with the source.
            return new IsoAnnoLeaderStyle(this);
        }
        #endregion
    }
}
