using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Column a data list groups its rows by.
    /// </summary>
    public class IsoDataColumn
    {
        [XmlAttribute]
        public string Name { get; set; }
    }
}
