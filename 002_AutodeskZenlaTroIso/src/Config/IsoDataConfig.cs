/*
 * Holds XML-serialized data settings: a size delimiter defaulting to "X", a
 * pipe-connection-to-condition map, and a get-only collection of aggregated lists, each written as
 * an AggregatedList element.
 */
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config
{
	public class IsoDataConfig
	{
		private Collection<IsoDataListConfig> _lists;

		[XmlAttribute]
		public string SizeDelimiter
		{
			get;
			set;
		}

		public AttributeDictionary PipeConnectionToConditionMap
		{
			get;
			set;
		}

		[XmlArrayItem("AggregatedList")]
		public Collection<IsoDataListConfig> AggregatedLists
		{
			// With no setter, XmlSerializer fills the collection created in the constructor by
			// adding items to it rather than replacing it.
			get { return _lists; }
		}

		public IsoDataConfig()
		{
			SizeDelimiter = "X";
			PipeConnectionToConditionMap = new AttributeDictionary();
			_lists = new Collection<IsoDataListConfig>();
		}
	}
}
