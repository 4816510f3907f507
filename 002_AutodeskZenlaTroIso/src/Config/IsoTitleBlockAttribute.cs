using System;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Config;

using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
    /// This class define keys and default value of each key to fill attributes (setting, site, process area and user defined) in titleblock.
    /// </summary>
    [Serializable]
    [XmlRoot("Attribute")]
    public class IsoTitleBlockAttribute {
        #region fields
        /// <summary>
        /// Key naming the value source; written as an XML attribute.
        /// </summary>
        [XmlAttribute]
        public string Key {
            get;
            set;
        }

        /// <summary>
        /// Block attribute tag that receives the value.
        /// </summary>
        [XmlAttribute]
        public string Tag {
            get;
            set;
        }
        #endregion

        public IsoTitleBlockAttribute() {}
    }
}
