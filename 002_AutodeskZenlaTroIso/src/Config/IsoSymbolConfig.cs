/*
 * Holds symbol settings: layer and alignment schemes, a placeholder and a scale. Each is paired
 * with an XmlIgnore'd Specified flag that XmlSerializer sets when the value appears in the XML.
 * The copy constructor clones each scheme, so a copy's lists can change without touching the
 * source. Merge lays another config over this one: the placeholder when it is non-null, the scale
 * when it is positive, and the scheme lists only when the overlay marks them specified.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.Config
{
	public class IsoSymbolConfig : IComposable<IsoSymbolConfig>
	{
		[XmlArrayItem("LayerScheme")]
		public Collection<IsoSymbolLayerScheme> LayerSchemes { get; set; }
		[XmlIgnore]
		public bool LayerSchemesSpecified { get; set; }

		[XmlArrayItem("AlignmentScheme")]
		public Collection<IsoSymbolAlignScheme> AlignmentSchemes { get; set; }
		[XmlIgnore]
		public bool AlignmentSchemesSpecified { get; set; }

		[XmlAttribute]
		public string Placeholder { get; set; }
		[XmlIgnore]
		public bool PlaceholderSpecified { get; set; }

		[XmlAttribute]
		public double Scale { get; set; }
		[XmlIgnore]
		public bool ScaleSpecified { get; set; }

		public IsoSymbolConfig()
		{
			Placeholder = string.Empty;
		}

		public IsoSymbolConfig(IsoSymbolConfig obj)
		{
			Placeholder = obj.Placeholder;
			PlaceholderSpecified = obj.PlaceholderSpecified;
			Scale = obj.Scale;
			ScaleSpecified = obj.ScaleSpecified;

			// A null source list stays null in the copy instead of becoming an empty one.
			if (obj.LayerSchemes != null)
			{
				LayerSchemes = new Collection<IsoSymbolLayerScheme>();
				foreach (var ls in obj.LayerSchemes)
				{
					LayerSchemes.Add(ls.Clone());
				}
			}
			if (obj.AlignmentSchemes != null)
			{
				AlignmentSchemes = new Collection<IsoSymbolAlignScheme>();
				foreach (var ls in obj.AlignmentSchemes)
				{
					AlignmentSchemes.Add(ls.Clone());
				}
			}

			LayerSchemesSpecified = obj.LayerSchemesSpecified;
			AlignmentSchemesSpecified = obj.AlignmentSchemesSpecified;
		}

		public IsoSymbolConfig Clone()
		{
			return new IsoSymbolConfig(this);
		}

		public void Merge(IsoSymbolConfig overlay)
		{
			if (overlay == null)
			{
				throw new ArgumentNullException();
			}
			if (overlay.Placeholder != null)
			{
				Placeholder = overlay.Placeholder;
			}
			// An overlay scale of zero or below leaves the current scale as it is; zero is what an
			// omitted Scale attribute deserializes to.
			if (overlay.Scale > 0)
			{
				Scale = overlay.Scale;
			}
			if (overlay.LayerSchemesSpecified && overlay.LayerSchemes != null)
			{
				// Only enabled layer schemes from the overlay are passed on, and disabled ones are
				// dropped. Alignment schemes below get no such filter.
				Util.OverlayNamedItems(LayerSchemes,
					overlay.LayerSchemes.Where(s => s.Enabled));
			}
			if (overlay.AlignmentSchemesSpecified && overlay.AlignmentSchemes != null)
			{
				Util.OverlayNamedItems(AlignmentSchemes, overlay.AlignmentSchemes);
			}
		}
	}
}
