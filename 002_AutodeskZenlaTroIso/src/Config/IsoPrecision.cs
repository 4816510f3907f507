using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// Number of decimals numeric values of the named column are written with.
    /// </summary>
    public class IsoPrecision
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int Precision { get; set; }
    }
}
