/*
 * Declares fitting-to-fitting settings on IIsoConfig: three filter elements and one flag, marked
 * for XML serialization.
 */
using Autodesk.ZenlaTro.Iso.Core;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    public interface IIsoFittingToFittingConfig : IIsoConfig
    {
        [XmlElement]
        FilterAttribute StartsWith { get; set; }
        [XmlElement]
        FilterAttribute EndsWith { get; set; }
        [XmlElement]
        FilterAttribute ContainsOnly { get; set; }

        /// <summary>
        /// Serialized as an XML attribute rather than as a child element.
        /// </summary>
        [XmlAttribute]
        bool ElbowTeeMakeupDimensionEnabled { get; set; }
    }
}
