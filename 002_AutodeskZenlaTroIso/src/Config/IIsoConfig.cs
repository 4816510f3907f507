using Autodesk.ZenlaTro.Iso.Core;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config
{
	/// <summary>
	/// Base interface for all configuration classes that require name identification
	/// </summary>
	public interface IIsoConfig : 
		IComposable<IIsoConfig>,
		IFilterDefinition
	{
		/// <summary>
		/// Gets the name of the settings
		/// </summary>
		[XmlAttribute]
		string Name { set; get; }

		/// <summary>
		/// Gets if this item is enabled or not.
		/// </summary>
		[XmlAttribute]
		bool Enabled { set; get; }
		/// <summary>
		/// Follows the XmlSerializer Specified naming pattern: false means Enabled is treated as
		/// absent from the XML.
		/// </summary>
		[XmlIgnore]
		bool EnabledSpecified { set; get; }

		/// <summary>
		/// Gets if this item is visible in reporting dialogs.
		/// </summary>
		[XmlAttribute]
		bool Reporting { set; get; }
		/// <summary>
		/// Same pattern for Reporting.
		/// </summary>
		[XmlIgnore]
		bool ReportingSpecified { set; get; }

		IsoDimensionConfig Dimensions { set; get; }

		IsoAnnotationConfig Annotations { set; get; }

		IsoBendElbowConfig BendElbow { set; get; }

		IsoSymbolConfig Symbols { set; get; }

		IsoInsulationConifg Insulation { set; get; }

		/// <summary>
		/// Returns the IsoConfig class rather than this interface.
		/// </summary>
		IsoConfig Clone();
	}
}
