using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// XML configuration to compose the name(like spool name, file name etc) from multiple component.
    /// e.g. To compose spool name from PREFIX(line ref, sheet number) to DELIMITER(-) etc
    /// </summary>
    [Serializable]
    public class IsoNameFormatConfig
    {
        #region Attributes

        /// <summary>
        /// This has no setter, so XmlSerializer fills the collection created in the constructor
        /// instead of replacing it.
        /// </summary>
        private Collection<IsoModelPropertyInName> m_prefixmodelproperties;
        /// <summary>
        /// When constucting the name using multiple component, model property comes first
        /// For e.g. PipelineReferenceToSheetNumberConfig, Line ref would be prepended with spool name. Something like 4"-40-P04-418474564
        /// </summary>
        [XmlArray("PrefixModelProperties")]
        [XmlArrayItem("ModelProperty", typeof(IsoModelPropertyInName))]
        public Collection<IsoModelPropertyInName> PrefixModelProperties
        {
            get
            {
                return m_prefixmodelproperties;
            }
        }

        /// <summary>
        /// Sheet Number config
        /// </summary>
        public IsoAutoNumberingConfig SheetNumber { get; set; }


        /// <summary>
        /// This is read-only like the prefix list. Deserialized items are added to the instance the
        /// constructor creates.
        /// </summary>
        private Collection<IsoModelPropertyInName> m_suffixmodelproperties;
        /// <summary>
        /// When constucting the name using multipl component, finally model property is appended at the end
        /// e.g. PipelineReferenceToSheetNumberConfig. Append pipeline ref after sheet number.
        /// </summary>
        [XmlArray("SuffixModelProperties")]
        [XmlArrayItem("ModelProperty", typeof(IsoModelPropertyInName))]
        public Collection<IsoModelPropertyInName> SuffixModelProperties
        {
            get
            {
                return m_suffixmodelproperties;
            }
        }

        #endregion

        #region constructor
        /// <summary>
        /// Initializes a new instance of the IsoNameFormatConfig class
        /// </summary>
        public IsoNameFormatConfig()
        {
            // Both lists and SheetNumber must exist before deserialization, because the read-only
            // collections cannot be assigned later.
            m_prefixmodelproperties = new Collection<IsoModelPropertyInName>();
            this.SheetNumber = new IsoAutoNumberingConfig();
            m_suffixmodelproperties = new Collection<IsoModelPropertyInName>();
        }
        #endregion
    }

    /// <summary>
    /// One model property used in a composed name, with the delimiter that goes with it.
    /// </summary>
    [XmlRoot("ModelProperty")]
    public class IsoModelPropertyInName
    {
        #region Attributes
        /// <summary>
        /// Change in order of attribute is going to break the UI integration.
        /// </summary>
        [XmlAttribute()]
        public string Name { get; set; }

        [XmlAttribute()]
        public string Delimiter { get; set; }
        #endregion

        public IsoModelPropertyInName()
        {
            // With these defaults, a bare ModelProperty element means the pipeline reference
            // followed by "-".
            Name = "PIPELINE-REFERENCE";
            Delimiter = "-";
        }
    }
}
