namespace Autodesk.ZenlaTro.Iso.Config
{
    using Autodesk.ZenlaTro.Iso.Data;
    using System;
    using System.Collections.ObjectModel;
    using System.Xml.Serialization;

    /// <summary>
    /// Annotation Data format for line numbering annotation
    /// </summary>
    [Serializable]
    [XmlRoot("LineNumberScheme")]
    public class IsoLineAnnoScheme : IsoAnnoScheme
    {
        /// <summary>
        /// Component fields collection to be displayed
        /// </summary>
        private Collection<string> _cfields;

        /// <summary>
        /// Line fields collection to be displayed
        /// </summary>
        private Collection<string> _lfields;

        /// <summary>
        /// Component fields collection to be displayed
        /// </summary>
        [XmlAttribute]
        public Collection<string> ComponentFields => _cfields;

        /// <summary>
        /// Line component fields collection to be displayed
        /// </summary>
        [XmlAttribute]
        public Collection<string> LineFields => _lfields;

        /// <summary>
        /// Format for component fields display
        /// </summary>
        [XmlAttribute]
        public string ComponentFormat { get; set; }

        /// <summary>
        /// Format for fields display
        /// </summary>
        [XmlAttribute]
        public string LineFormat { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public IsoLineAnnoScheme() : base()
        {
            // Both field collections have only getters, so they are created here and filled in
            // place.
            _cfields = new Collection<string>();
            _lfields = new Collection<string>();
            ComponentFormat = "{0}";
            LineFormat = "{0}";
            // This runs after base(), so Above replaces whatever default the base constructor set
            // for line-number labels.
            Positioning = Positioning.Above;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="obj">Obj instance to copy data from</param>
        public IsoLineAnnoScheme(IsoLineAnnoScheme obj) : base(obj)
        {
            // base(obj) has already run with obj by the time this check is reached.
            if (obj == null)
            {
                throw new ArgumentNullException();
            }
            // New collections keep later edits on the copy away from the source. Field names are
            // strings, so copying the references is enough.
            _cfields = new Collection<string>();
            foreach (string fname in obj.ComponentFields)
            {
                _cfields.Add(fname);
            }
            _lfields = new Collection<string>();
            foreach (string fname in obj.LineFields)
            {
                _lfields.Add(fname);
            }
            ComponentFormat = obj.ComponentFormat;
            LineFormat = obj.LineFormat;
        }

        /// <summary>
        /// Creates deep copy of current instance
        /// </summary>
        /// <returns>An instance having data same as current instance</returns>
        public override IsoAnnoScheme Clone()
        {
            // The declared return type is IsoAnnoScheme to match the override, but the object is
            // always an IsoLineAnnoScheme, so callers can cast back.
            return new IsoLineAnnoScheme(this);
        }

    }
}
