/*
 * Declares vent-and-drain settings on IIsoConfig: two integer limits as XML attributes and four
 * filters as XML child elements.
 */
using Autodesk.ZenlaTro.Iso.Core;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
    public interface IIsoVentAndDrainConfig : IIsoConfig
    {
        [XmlAttribute]
        int MaxComponentCount { get; set; }
        [XmlAttribute]
        int MaxPipeCount { get; set; }
        /// <summary>
        /// These filters use the same FilterAttribute type and element form as the
        /// fitting-to-fitting settings.
        /// </summary>
        [XmlElement]
        FilterAttribute StartsWith { get; set; }
        [XmlElement]
        FilterAttribute EndsWith { get; set; }
        [XmlElement]
        FilterAttribute DoesNotContain { get; set; }
        [XmlElement]
        FilterAttribute Contains { get; set; }
    }
}
