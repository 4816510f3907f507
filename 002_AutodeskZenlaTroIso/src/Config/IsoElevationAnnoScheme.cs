using System;

using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Properties;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// Elevation annotation schema.
    /// </summary>
    [Serializable]
    [XmlRoot("ElevationScheme")]
    public class IsoElevationAnnoScheme : IsoAnnoScheme, IFilterDefinition {
        /// <summary>
        /// Pipe attribute filter condition
        /// </summary>
        [XmlAttribute]
        public string Filter { get; set; }

        /// <summary>
        /// Use extended leader 
        /// </summary>
        [XmlAttribute]
        public bool ExtendedLeader { get; set; }

        /// <summary>
        /// Default style of skew aligned annotation text.
        /// </summary>
        [XmlAttribute]
        public string SkewAlignDefaultStyle { get; set; }

        /// <summary>
        /// Default tag of skew aligned annotation text.
        /// </summary>
        [XmlAttribute]
        public string SkewAlignDefaultTag { get; set; }

        /// <summary>
        /// Default annotation leader style of skew aligned useage.
        /// </summary>
        [XmlAttribute]
        public string SkewAlignDefaultLeaderStyle { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IsoElevationAnnoScheme() : base() {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public IsoElevationAnnoScheme(IsoElevationAnnoScheme obj)
            : base(obj) {
            if (obj == null) { throw new ArgumentNullException(); }
            // Copies all five local properties; base properties are handled by base(obj).
            ExtendedLeader = obj.ExtendedLeader;
            SkewAlignDefaultStyle = obj.SkewAlignDefaultStyle;
            SkewAlignDefaultTag = obj.SkewAlignDefaultTag;
            SkewAlignDefaultLeaderStyle = obj.SkewAlignDefaultLeaderStyle;
            Filter = obj.Filter;
        }

        /// <summary>
        /// Returns the base type so callers can clone any scheme without knowing its kind.
        /// </summary>
        public override IsoAnnoScheme Clone() {
            return new IsoElevationAnnoScheme(this);
        }
    }
}
