using System;
using Autodesk.ZenlaTro.Iso.Data;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// XML configuration for automodel number like sheet number, spool number etc
    /// For Pipeline based spool number scheme, it can have additional configuration to include the line ref as prefix to sheet number
    /// </summary>
    [Serializable]
    public class IsoSpoolNumberConfig : IsoAutoNumberingConfig
    {
        #region Attributes

        /// <summary>
        /// Spool number attribute name.
        /// By default its SpoolNumber but can be changed to something else via config.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// XmlIgnore keeps Offset out of the file, so it is always 0 after loading.
        /// </summary>
        [XmlIgnore]
        public int Offset { get; set; }


        /// <summary>
        /// If this is set then spool number will come from model property.
        /// </summary>        
        [XmlAttribute]
        public bool UseModelPropertyAsSpoolNumber { get; set; }
        /// <summary>
        /// Read only when UseModelPropertyAsSpoolNumber is true. It defaults to "SPOOL-IDENTIFIER".
        /// </summary>
        [XmlAttribute]
        public string ModelPropertyForSpoolNumber { get; set; }
        #endregion

        #region ctors

        /// <summary>
        /// Initializes a new instance of the SpoolNumberConfig class
        /// </summary>
        public IsoSpoolNumberConfig()
        {
            // These defaults apply on top of the base numbering defaults, which are numbers, one
            // digit and a start of "1".
            Name = "SpoolNumber";
            ModelPropertyForSpoolNumber = "SPOOL-IDENTIFIER";
            Offset = 0;
        }

      
        #endregion
    }
}
