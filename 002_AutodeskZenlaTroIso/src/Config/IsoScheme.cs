using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    /// <summary>
    /// A named view direction, e.g. "SEIsometric" looking along (1, -1, 1).
    /// </summary>
    public class IsoScheme
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// X, Y and Z of the view direction.
        /// </summary>
        [XmlAttribute]
        public double[] Direction { get; set; }
    }
}
