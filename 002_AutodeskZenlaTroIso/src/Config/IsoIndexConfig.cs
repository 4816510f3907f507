using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config {
	/// <summary>
	/// This class implements numbering.
	/// </summary>
	public class IsoIndexConfig {
		/// <summary>
		/// Gets or Sets the attribute name which contains sheet number.
		/// </summary>
		[XmlAttribute]
		public string Name {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets the number of digit.
		/// </summary>
		[XmlAttribute]
		public string Format {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets the characters before numbering. 
		/// </summary>
		[XmlAttribute]
		public string Characters {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets whether the number will be inserted into the model space or not.
		/// </summary>
		[XmlAttribute]
		public bool ModelSpecified {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets whether the indexing is continuous.
		/// </summary>
		[XmlAttribute]
		public bool ContinuousIndexing {
			get;
			set;
		}

		/// <summary>
		/// Default Constructor.
		/// </summary>
		public IsoIndexConfig() {
			Name = string.Empty;
			Format = string.Empty;
			Characters = string.Empty;
		}

		/// <summary>
		/// Parameterized Constructor.
		/// </summary>
		public IsoIndexConfig(string name, string format, string characters) {
			Name = name;
			Format = format;
			Characters = characters;
		}
	}
}
