/*
 * Holds the tunable settings for annotation placement optimization, read and written through
 * XmlSerializer. Most values are XML attributes; the severity and factor properties have no
 * attribute marker, so they are written as child elements instead. Many values live in backing
 * fields with built-in defaults, and each setter also raises a companion Specified flag, so code
 * can tell a value that was assigned, whether by code or while reading XML, from one still at its
 * default. The constructor sets the remaining defaults directly, and ScaleFactor starts at -1.
 */
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Has no explicit constructor parameters, so XmlSerializer can create it and then assign each
    /// property found in the XML.
    /// </summary>
    [System.Serializable]
    public class IsoAnnotationOptimizationConfig
    {
        #region store the default value for split/optimizer only
        [XmlAttribute()]
        public bool Enabled { get; set; }

        /// <summary>
        /// Backing field default of 25. Reading the property never changes
        /// TargetPercentageSpecified, so an untouched instance reports 25 with the flag still
        /// false.
        /// </summary>
        private int m_targetPercentage = 25;
        [XmlAttribute()]
        public int TargetPercentage
        {
            get
            {
                return m_targetPercentage;
            }
            set
            {
                m_targetPercentage = value;
                // Deserialization goes through this setter, so an attribute present in the XML
                // both stores the value and marks it as specified.
                TargetPercentageSpecified = true;
            }
        }
        /// <summary>
        /// Follows XmlSerializer's Specified naming convention for TargetPercentage, while
        /// XmlIgnore keeps the flag itself out of the XML. It starts false and only the setter
        /// raises it.
        /// </summary>
        [XmlIgnore]
        public bool TargetPercentageSpecified{ get; set; }

        //Optimiser Default depth is 2
        private int m_depth = 2;
        /// <summary>
        /// Same pattern as TargetPercentage, with a default of 2 and DepthSpecified as its
        /// companion flag.
        /// </summary>
        [XmlAttribute()]
        public int Depth
        {
            get
            {
                return m_depth;
            }
            set
            {
                m_depth = value;
                DepthSpecified = true;
            }
        }
        [XmlIgnore]
        public bool DepthSpecified { get; set; }
        /// <summary>
        /// DesiredSeverity, TimeLimit, ScaleFactor and the other plain auto-properties have no
        /// Specified flag; their defaults come from the constructor instead.
        /// </summary>
        [XmlAttribute()]
        public int DesiredSeverity { get; set; }
        [XmlAttribute()]
        public int TimeLimit { get; set; }
        [XmlAttribute()]
        public double ScaleFactor { get; set; }
        /// <summary>
        /// Fixed constant of 30 with no setter, and XmlIgnore keeps it out of the XML.
        /// </summary>
        [XmlIgnore]
        public double DEFAULT_IMP_SCALEFACTOR
        {
            get
            {
                return 30;
            }
        }
        [XmlIgnore]
        public double DEFAULT_METRIC_SCALEFACTOR
        {
            get
            {
                return 1;
            }
        }
        /// <summary>
        /// Returns -1, the sentinel the constructor gives ScaleFactor.
        /// </summary>
        [XmlIgnore]
        public double DEFAULT_SCALEFACTOR
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// Compares against 1.0 rather than the -1 sentinel, so any value below 1 counts as not
        /// supplied. For example, 30 or 1 gives true, while -1, 0 or 0.5 gives false.
        /// </summary>
        [XmlIgnore]
        public bool IsScaleFactorSpecifiedInConfigFile
        {
            get
            {
                return ScaleFactor >= 1.0;
            }
        }

        [XmlAttribute()]
        public int LogDetails { get; set; }
        [XmlAttribute()]
        public int Iterations { get; set; }
        [XmlAttribute()]
        public int InitialTemperature { get; set; }
        [XmlAttribute()]
        public double Lambda { get; set; }

        /// <summary>
        /// Enabled together with StopEarlyThreshold, which defaults to 100 in the constructor.
        /// </summary>
        [XmlAttribute()]
        public bool StopEarlyEnabled { get; set; }
        [XmlAttribute()]
        public int StopEarlyThreshold { get; set; }

        private int m_DimExtensionLineSeverity = 1;
        /// <summary>
        /// Without XmlAttribute, this and the following severity and factor properties serialize as
        /// elements. Each one still uses the same backing-field-plus-Specified setter pattern.
        /// </summary>
        public int DimExtensionLineSeverity
        {
            get
            {
                return m_DimExtensionLineSeverity ;
            }
            set
            {
                m_DimExtensionLineSeverity = value;
                DimExtensionLineSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool DimExtensionLineSeveritySpecified { get; set; }
        private int m_DimMainLineSeverity = 20;
        public int DimMainLineSeverity
        {
            get
            {
                return m_DimMainLineSeverity;
            }
            set
            {
                m_DimMainLineSeverity = value;
                DimMainLineSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool DimMainLineSeveritySpecified { get; set; }

        private int m_LeaderSeverity = 20;
        public int LeaderSeverity
        {
            get
            {
                return m_LeaderSeverity;
            }
            set
            {
                m_LeaderSeverity = value;
                LeaderSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool LeaderSeveritySpecified { get; set; }

        private int m_AnnotationSeverity = 40;
        public int AnnotationSeverity
        {
            get
            {
                return m_AnnotationSeverity;
            }
            set
            {
                m_AnnotationSeverity = value;
                AnnotationSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool AnnotationSeveritySpecified { get; set; }

        private int m_ComponentSeverity = 200;
        public int ComponentSeverity
        {
            get
            {
                return m_ComponentSeverity;
            }
            set
            {
                m_ComponentSeverity = value;
                ComponentSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool ComponentSeveritySpecified { get; set; }

        /// <summary>
        /// Default of 5000, far above the other severity defaults of 1, 5, 20, 40 and 200.
        /// </summary>
        private int m_NotPlacedSeverity = 5000;
        public int NotPlacedSeverity
        {
            get
            {
                return m_NotPlacedSeverity;
            }
            set
            {
                m_NotPlacedSeverity = value;
                NotPlacedSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool NotPlacedSeveritySpecified { get; set; }

        private int m_BumpCheckSeverity = 5;
        public int BumpCheckSeverity
        {
            get
            {
                return m_BumpCheckSeverity;
            }
            set
            {
                m_BumpCheckSeverity = value;
                BumpCheckSeveritySpecified = true;
            }
        }
        [XmlIgnore]
        public bool BumpCheckSeveritySpecified { get; set; }
        /// <summary>
        /// The factor group starts here, with defaults of 3, 10, 20, 5, 5, 3 and 1 held in the
        /// backing fields.
        /// </summary>
        private int m_DistanceFactor = 3;
        public int DistanceFactor
        {
            get
            {
                return m_DistanceFactor;
            }
            set
            {
                m_DistanceFactor = value;
                DistanceFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool DistanceFactorSpecified { get; set; }

        private int m_ComponentFactor = 10;
        public int ComponentFactor
        {
            get
            {
                return m_ComponentFactor;
            }
            set
            {
                m_ComponentFactor = value;
                ComponentFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool ComponentFactorSpecified { get; set; }
        private int m_AnnotationFactor = 20;
        public int AnnotationFactor
        {
            get
            {
                return m_AnnotationFactor;
            }
            set
            {
                m_AnnotationFactor = value;
                AnnotationFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool AnnotationFactorSpecified { get; set; }

        private int m_DimMainLineFactor = 5;
        public int DimMainLineFactor
        {
            get
            {
                return m_DimMainLineFactor;
            }
            set
            {
                m_DimMainLineFactor = value;
                DimMainLineFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool DimMainLineFactorSpecified { get; set; }

        private int m_LeaderLineFactor = 5;
        public int LeaderLineFactor
        {
            get
            {
                return m_LeaderLineFactor;
            }
            set
            {
                m_LeaderLineFactor = value;
                LeaderLineFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool LeaderLineFactorSpecified { get; set; }

        private int m_DimExtensionLineFactor = 3;
        public int DimExtensionLineFactor
        {
            get
            {
                return m_DimExtensionLineFactor;
            }
            set
            {
                m_DimExtensionLineFactor = value;
                DimExtensionLineFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool DimExtensionLineFactorSpecified { get; set; }

        private int m_BumperSpaceFactor = 1;
        public int BumperSpaceFactor
        {
            get
            {
                return m_BumperSpaceFactor;
            }
            set
            {
                m_BumperSpaceFactor = value;
                BumperSpaceFactorSpecified = true;
            }
        }
        [XmlIgnore]
        public bool BumperSpaceFactorSpecified { get; set; }
        #endregion

        /// <summary>
        /// Assigns only the auto-properties. The backing-field defaults are left untouched, so
        /// every Specified flag stays false after construction.
        /// </summary>
        public IsoAnnotationOptimizationConfig()
        {
            //Default value
            Enabled = true;
            DesiredSeverity = 5;
            TimeLimit = -1;
            // Starts at -1 through DEFAULT_SCALEFACTOR, so IsScaleFactorSpecifiedInConfigFile is
            // false until a value of at least 1 is assigned.
            ScaleFactor = DEFAULT_SCALEFACTOR;
            LogDetails = 0;
            Iterations = 5000;
            InitialTemperature = 50000;
            Lambda = 0.015;
            StopEarlyEnabled = true;
            StopEarlyThreshold = 100;
        }
    }


}
