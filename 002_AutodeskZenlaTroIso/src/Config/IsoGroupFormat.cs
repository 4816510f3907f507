namespace Autodesk.ZenlaTro.Iso.Config
{
    using System;
    using System.Collections.ObjectModel;
    using System.Xml.Serialization;

    /// <summary>
    /// Format for dimension tagset group
    /// </summary>
    [Serializable]
    [XmlRoot("GroupFormat")]
    public class IsoGroupFormat
    {

        /// <summary>
        /// Tags collection
        /// </summary>
        private Collection<string> _tags;

        /// <summary>
        /// Constructor
        /// </summary>
        public IsoGroupFormat()
        {
            // The default format inserts the single value as it is, so a group shows its value
            // unchanged until a format is configured.
            Format = "{0}";
            // Tags has only a getter, so the collection must exist from construction and is filled
            // in place.
            _tags = new Collection<string>();
        }

        /// <summary>
        /// Repetition Count
        /// </summary>
        [XmlAttribute]
        public int Count { get; set; }

        /// <summary>
        /// Format for dimension group
        /// </summary>
        [XmlAttribute]
        public string Format { get; set; }

        /// <summary>
        /// Annotation Style for dimension group
        /// </summary>
        [XmlAttribute]
        public string AnnotationStyle { get; set; }

        /// <summary>
        /// Component/line tags for dimension group
        /// </summary>
        [XmlAttribute]
        public Collection<string> Tags => _tags;

        /// <summary>
        /// Does data has component/line tags
        /// </summary>
        [XmlIgnore]
        public bool TagsSpecified { get; set; }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">Instance to copy data from</param>
        public IsoGroupFormat(IsoGroupFormat obj)
        {
            // This check comes before any field of obj is read.
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            Format = obj.Format;
            Count = obj.Count;
            AnnotationStyle = obj.AnnotationStyle;
            TagsSpecified = obj.TagsSpecified;
            // A fresh collection keeps later tag edits on the copy away from the source. Copying
            // the string references is enough because strings are immutable.
            _tags = new Collection<string>();
            foreach (var tag in obj.Tags)
            {
                _tags.Add(tag);
            }
        }

        /// <summary>
        /// Creates a deep copy of current instance
        /// </summary>
        /// <returns>Instance having same data as current instance</returns>
        public IsoGroupFormat Clone()
        {
            // Delegates to the copy constructor so both routes copy the same fields.
            return new IsoGroupFormat(this);
        }

    }
}
