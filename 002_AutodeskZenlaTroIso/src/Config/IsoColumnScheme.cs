namespace Autodesk.ZenlaTro.Iso.Config
{
    using Autodesk.ZenlaTro.Iso.Data;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Table Column layouting data
    /// </summary>
    [Serializable]
    public class IsoColumnScheme
    {
        /// <summary>
        /// Column groups
        /// </summary>
        private Collection<IsoColumnGroup> _groups;

        /// <summary>
        /// Column defaults
        /// </summary>
        private Collection<IsoTableColumn> _columns;

        /// <summary>
        /// Is it default scheme
        /// </summary>
        [XmlAttribute]
        public bool Default { get; set; }

        /// <summary>
        /// Column groups
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Group")]
        public Collection<IsoColumnGroup> Groups => _groups;

        /// <summary>
        /// Column defaults
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Column")]
        public Collection<IsoTableColumn> Columns => _columns;

        /// <summary>
        /// Constructor
        /// </summary>
        public IsoColumnScheme()
        {
            // A newly built scheme counts as the default until Default is set to false.
            Default = true;
            _groups = new Collection<IsoColumnGroup>();
            _columns = new Collection<IsoTableColumn>();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="cs">Instance to make deep copy of</param>
        public IsoColumnScheme(IsoColumnScheme cs)
        {
            // A null cs fails here with NullReferenceException, not ArgumentNullException.
            Default = cs.Default;
            // Every group is cloned in order, so the copy shares no group objects with cs. ToList
            // builds a separate list because Collection<T> wraps the list it is given without
            // copying it.
            _groups = new Collection<IsoColumnGroup>(cs.Groups.Select(g => g.Clone()).ToList());
            _columns = new Collection<IsoTableColumn>(cs.Columns.Select(c => c.Clone()).ToList());
        }

        /// <summary>
        /// Creates a deep copy of current instance
        /// </summary>
        /// <returns>Instance having same data as current instance</returns>
        public IsoColumnScheme Clone()
        {
            // Delegates to the copy constructor, so columns and groups are cloned too.
            return new IsoColumnScheme(this);
        }
    }
}
