using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config {
	/// <summary>
	/// This class implements north arrow.
	/// </summary>
	public class IsoNorthArrowConfig {
		/// <summary>
		/// Gets or Sets the name of the north arrow symbol.
		/// </summary>
		[XmlAttribute]
		public string Symbol {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets the attribute name of the north arrow symbol.
		/// </summary>
		[XmlAttribute]
		public string SymbolParameter {
			get;
			set;
		}

		/// <summary>
		/// Default Constructor.
		/// </summary>
		public IsoNorthArrowConfig() {
			Symbol = "NorthArrow";
			SymbolParameter = "NorthArrowDirection";
		}
	}
}
