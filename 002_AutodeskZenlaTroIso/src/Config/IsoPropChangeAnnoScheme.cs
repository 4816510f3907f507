using System;

using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// Property change annotation schema.
    /// </summary>
    [Serializable]
    [XmlRoot("PropertyChangeScheme")]
    public class IsoPropChangeAnnoScheme : IsoAnnoScheme, IFilterDefinition {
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
        /// Decides placement rules.
        /// </summary>
        [XmlAttribute]
        public Placement Placement { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IsoPropChangeAnnoScheme() : base() {
            // Placement defaults to Along. Filter and Field start as null.
            this.Placement = Placement.Along;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public IsoPropChangeAnnoScheme(IsoPropChangeAnnoScheme obj) : base(obj) {
            if (obj == null) { throw new ArgumentNullException(); }
            Filter = obj.Filter;
            Field = obj.Field;
            Placement = obj.Placement;
        }

        /// <summary>
        /// Deep copy through the copy constructor, typed as the base scheme.
        /// </summary>
        public override IsoAnnoScheme Clone() {
            return new IsoPropChangeAnnoScheme(this);
        }
    }
}
