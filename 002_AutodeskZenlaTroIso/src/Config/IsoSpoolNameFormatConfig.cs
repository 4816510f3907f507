/*
 * Describes how a spool name is built for XML serialization: prefix text and a list of prefix
 * model properties, a spool-number setting, then suffix model properties and suffix text. The
 * constructor creates every part, so a new instance holds empty strings, empty lists and a default
 * number config rather than nulls.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	[System.Serializable]
	public class IsoSpoolNameFormatConfig
	{
		[XmlAttribute]
		public string Prefix { get; set; }

		[XmlAttribute]
		public string Suffix { get; set; }

		private Collection<IsoModelPropertyInName> m_prefixmodelproperties;
		private Collection<IsoModelPropertyInName> m_suffixmodelproperties;

		#region PrefixModelProperties elements
		[XmlArrayItem("ModelProperty", typeof(IsoModelPropertyInName))]
		[XmlArray("PrefixModelProperties")]		
		public Collection<IsoModelPropertyInName> PrefixModelProperties
		{
			get { return m_prefixmodelproperties; }
		}
		#endregion

		#region SpoolNumber elements
		
		public IsoSpoolNumberConfig SpoolNumber { get; set; }
		
		#endregion

		#region SuffixModelProperties elements
		
		[XmlArrayItem("ModelProperty", typeof(IsoModelPropertyInName))]
		[XmlArray("SuffixModelProperties")]
		public Collection<IsoModelPropertyInName> SuffixModelProperties
		{
			get { return m_suffixmodelproperties; }
		}
		#endregion
		
		public IsoSpoolNameFormatConfig()
		{
			Prefix = "";
			Suffix = "";
			m_prefixmodelproperties = new Collection<IsoModelPropertyInName>();
			SpoolNumber = new IsoSpoolNumberConfig();
			m_suffixmodelproperties = new Collection<IsoModelPropertyInName>();
		}
	}
}
