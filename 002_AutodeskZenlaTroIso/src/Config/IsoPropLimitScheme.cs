using System;

using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Properties;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// Property limit annotation schema.
    /// </summary>
    [Serializable]
    [XmlRoot("PropertyLimitScheme")]
    public class IsoPropLimitScheme : IsoAnnoScheme, IFilterDefinition {
        /// <summary>
        /// Pipe attribute filter condition
        /// </summary>
        [XmlAttribute]
        public string Filter { get; set; }

        /// <summary>
        /// Decides a check point of attribute change.
        /// </summary>
        [XmlAttribute]
        public string Field { get; set; }

        /// <summary>
        /// Start formatting string.
        /// </summary>
        [XmlAttribute]
        public string StartFormat { get; set; }

        /// <summary>
        /// End formatting string.
        /// </summary>
        [XmlAttribute]
        public string EndFormat { get; set; }

        /// <summary>
        /// Use to decide what value it will be matched in.
        /// </summary>
        [XmlAttribute]
        public string Value { get; set; }
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public IsoPropLimitScheme() : base() {
            // "{0}" is a composite format placeholder that passes the value through unchanged.
            this.StartFormat = "{0}";
            this.EndFormat = "{0}";
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public IsoPropLimitScheme(IsoPropLimitScheme obj) : base(obj) {
            if (obj == null) { throw new ArgumentNullException(); }
            StartFormat = obj.StartFormat;
            EndFormat = obj.EndFormat;
            Filter = obj.Filter;
            Field = obj.Field;
            Value = obj.Value;
        }

        /// <summary>
        /// Clone goes through the copy constructor, so it carries exactly the properties copied
        /// there.
        /// </summary>
        public override IsoAnnoScheme Clone() {
            return new IsoPropLimitScheme(this);
        }
    }
}
