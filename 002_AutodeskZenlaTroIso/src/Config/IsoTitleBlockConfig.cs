/*
 * Maps a title block's XML: a Symbol attribute and an Attributes list of Attribute elements. No
 * constructor creates the list, so it is null unless it is set or deserialized.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	[System.Serializable]
	public class IsoTitleBlockConfig
	{
		[XmlArray("Attributes")]
		[XmlArrayItem("Attribute", typeof(IsoTitleBlockAttribute))]
		public Collection<IsoTitleBlockAttribute> Attributes { get; set; }
		
		[XmlAttribute]
		public string Symbol { get; set; }
	}
}
