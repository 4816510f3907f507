using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Table settings: the table schemes, the table types drawn from them and the links from table
    /// types to the aggregated data lists that fill them.
    /// </summary>
    public class IsoTableConfig
    {
        private Collection<TableScheme> _tableSchemes;
        private Collection<IsoTableType> _tableTypes;
        private Collection<IsoTableDataLink> _dataLinks;

        [XmlArrayItem("TableScheme")]
        public Collection<TableScheme> TableSchemes
        {
            get { return _tableSchemes; }
        }

        [XmlArrayItem("TableType")]
        public Collection<IsoTableType> TableTypes
        {
            get { return _tableTypes; }
        }

        [XmlArrayItem("DataLink")]
        public Collection<IsoTableDataLink> DataLinks
        {
            get { return _dataLinks; }
        }

        public IsoTableConfig()
        {
            // No setters, so XmlSerializer adds loaded items to these instances.
            _tableSchemes = new Collection<TableScheme>();
            _tableTypes = new Collection<IsoTableType>();
            _dataLinks = new Collection<IsoTableDataLink>();
        }
    }

    /// <summary>
    /// A table to draw: its name (the key of the data links), the table scheme it uses and its
    /// place in the drawing order.
    /// </summary>
    public class IsoTableType
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string SchemeName { get; set; }

        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public int Order { get; set; }
    }

    /// <summary>
    /// Fills the table named TableName from the data list named DataListName.
    /// </summary>
    public class IsoTableDataLink
    {
        [XmlAttribute]
        public string TableName { get; set; }

        [XmlAttribute]
        public string DataListName { get; set; }
    }
}
