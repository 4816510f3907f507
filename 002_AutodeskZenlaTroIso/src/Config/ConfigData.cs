using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// XmlSerializer can only read or write the derived schemes through this abstract base if each
    /// derived type is listed here. A derived type left out of this list fails to serialize when it
    /// is handled as an IsoAnnoScheme.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("AnnoScheme")]
    [XmlInclude(typeof(IsoElevationAnnoScheme))]
    [XmlInclude(typeof(IsoPropChangeAnnoScheme))]
    [XmlInclude(typeof(IsoPropLimitScheme))]
    [XmlInclude(typeof(IsoCompAnnoScheme))]
    [XmlInclude(typeof(IsoGroupAnnoScheme))]
    [Serializable]
    public abstract class IsoAnnoScheme
    {
        #region Properties

        [XmlAttribute]
        public string Name
        { get; set; }

        [XmlAttribute]
        public string AnnotationStyle
        { get; set; }

        /// <summary>
        /// Format string
        /// </summary>
        [XmlAttribute]
        public string Format
        { get; set; }

        /// <summary>
        /// XmlSerializer pairs a bool named &lt;Property&gt;Specified with that property. It writes
        /// the attribute only when the flag is true, and sets the flag to true when it reads the
        /// attribute. XmlIgnore keeps the flag itself out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool FormatSpecified
        { get; set; }

        /// <summary>
        /// Defines whether to annotate (Default = true)
        /// </summary>
        [XmlAttribute]
        public bool Enabled
        { get; set; }

        [XmlIgnore]
        public bool EnabledSpecified
        { get; set; }

        /// <summary>
        /// Gets or sets the grouping order.
        /// Used to weight reports of property changes based on control of 
        /// Grouping property
        /// </summary>
        /// <value>
        /// The grouping order.
        /// </value>
        [XmlAttribute]
        public Int32 GroupingOrder
        { get; set; }

        [XmlIgnore]
        public bool GroupingOrderSpecified
        { get; set; }

        [XmlAttribute]
        public bool Grouping
        { get; set; }

        [XmlIgnore]
        public bool GroupingSpecified
        { get; set; }

        [XmlAttribute]
        public string Tag
        { get; set; }

        [XmlAttribute]
        public Alignment Alignment
        { get; set; }

        [XmlIgnore]
        public bool AlignmentSpecified
        { get; set; }

        [XmlAttribute]
        public Positioning Positioning
        { get; set; }

        [XmlIgnore]
        public bool PositioningSpecified
        { get; set; }

        [XmlAttribute]
        public string LeaderStyle
        { get; set; }

        /// <summary>
        /// Determines if this is an overriding configuration - the default is false.  
        /// If the xml attribute is set to true, then this property will be set to true.
        /// When set to true, items configured with this set to true, will override
        /// any settings configured at the component level.
        /// </summary>
        /// <value>
        /// <c>true</c> if [defaults override]; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute]
        public bool DefaultsOverride
        { get; set; }

        [XmlIgnore]
        public bool DefaultsOverrideSpecified
        { get; set; }

        [XmlAttribute]
        public bool Global
        { get; set; }

        [XmlIgnore]
        public bool GlobalSpecified
        { get; set; }

        [XmlIgnore]
        public bool AnnoateSubComponentSpecified
        { get; set; }

        #endregion

        #region Clone

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public abstract IsoAnnoScheme Clone();
        #endregion

        /// <summary>
        /// The Default Constructor initializes the 'Enabled' property to true.
        /// </summary>
        protected IsoAnnoScheme()
        {
            // XmlSerializer calls this constructor first, so any attribute missing from the XML
            // keeps these values. "{0}" is a composite format that gives back the first argument
            // unchanged.
            Format = "{0}";
            Enabled = true;
            Alignment = Alignment.FlatHorizontal;
            Positioning = Positioning.Anywhere;
            Grouping = false;
            GroupingOrder = 0;
            DefaultsOverride = false;
            Global = false;
        }

        /// <summary>
        /// The copy constructor.
        /// </summary>
        /// <param name="obj">
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        protected IsoAnnoScheme(IsoAnnoScheme obj)
        {
            // A null source throws, so the copy never starts from a null scheme.
            if (null == obj)
                throw new ArgumentNullException();

            //Copy all members at ones
            Name = obj.Name;
            AnnotationStyle = obj.AnnotationStyle;
            Format = obj.Format;
            FormatSpecified = obj.FormatSpecified;
            Enabled = obj.Enabled;
            EnabledSpecified = obj.EnabledSpecified;
            Tag = obj.Tag;
            Alignment = obj.Alignment;
            AlignmentSpecified = obj.AlignmentSpecified;
            Positioning = obj.Positioning;
            PositioningSpecified = obj.PositioningSpecified;
            LeaderStyle = obj.LeaderStyle;
            Grouping = obj.Grouping;
            GroupingSpecified = obj.GroupingSpecified;
            GroupingOrder = obj.GroupingOrder;
            GroupingOrderSpecified = obj.GroupingOrderSpecified;
            DefaultsOverride = obj.DefaultsOverride;
            DefaultsOverrideSpecified = obj.DefaultsOverrideSpecified;
            Global = obj.Global;
            GlobalSpecified = obj.GlobalSpecified;
        }
    }


    /// <summary>
    /// One annotation field: a tag, a format, and the names of the fields the format draws on.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("Field")]
    public class IsoAnnotationField
    {
        public IsoAnnotationField()
        {
            // The list starts empty rather than null, so a new field can be copied and enumerated
            // at once.
            _fields = new Collection<string>();
            Format = "{0}";
        }

        [XmlAttribute]
        public string Tag
        { get; set; }

        private Collection<string> _fields;

        [XmlAttribute]
        public Collection<string> Fields
        {
            get { return _fields; }
            // A null list can be assigned here. Copying such a field then fails, because the copy
            // constructor enumerates Fields.
            set { _fields = value; }
        }

        [XmlAttribute]
        public string Format
        { get; set; }

        [XmlIgnore]
        public bool FormatSpecified
        { get; set; }


        public IsoAnnotationField(IsoAnnotationField obj)
        {
            if (null == obj)
                throw new ArgumentNullException();

            //Copy all members at ones
            this.Format = obj.Format;
            this.FormatSpecified = obj.FormatSpecified;
            this.Tag = obj.Tag;
            // The copy gets its own list, so adding to or removing from one field's names leaves
            // the other's unchanged.
            _fields = new Collection<string>();
            foreach (string s in obj.Fields)
                _fields.Add(s);
        }

        public IsoAnnotationField Clone()
        {
            return new IsoAnnotationField(this);
        }
    }

    // ////////////////////////////////////////////////////////////////////////
    // Need to allow ResultData end points to be set via XML.
    // Defining this class, so, EndPoint from ResultData is usable in
    // IsoAnnoSchemes' derived classes
    // ////////////////////////////////////////////////////////////////////////
    [Serializable]
    public struct EndPoint
    {
        /// <summary>
        /// Serialized as an XML attribute of the enclosing element.
        /// </summary>
        [XmlAttribute]
        public EndPointType EndPointType;

        public EndPoint(EndPointType t)
        {
            EndPointType = t;
        }
    }
    
}
