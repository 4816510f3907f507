/*
 * Names a rule that pairs a Filter string with the LayerName to use, switched by Enabled. Because
 * the constructor sets Enabled to true, a scheme read without that attribute counts as on. Clone
 * copies all four properties through the copy constructor, which throws on null.
 */
using System;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
	public class IsoSymbolLayerScheme : IFilterDefinition, INamedItem
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public bool Enabled { get; set; }

		[XmlAttribute]
		public string Filter { get; set; }

		[XmlAttribute]
		public string LayerName { get; set; }

		public IsoSymbolLayerScheme()
		{
			Enabled = true;
		}

		public IsoSymbolLayerScheme(IsoSymbolLayerScheme obj)
		{
			if (obj == null)
			{
				throw new ArgumentNullException();
			}
			Name = obj.Name;
			Enabled = obj.Enabled;
			Filter = obj.Filter;
			LayerName = obj.LayerName;
		}

		public IsoSymbolLayerScheme Clone()
		{
			return new IsoSymbolLayerScheme(this);
		}
	}
}
