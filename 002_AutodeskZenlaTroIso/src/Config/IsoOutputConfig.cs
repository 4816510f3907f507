using System;
using System.Xml.Serialization;

using Autodesk.ZenlaTro.Iso.Data;

namespace Autodesk.ZenlaTro.Iso.Config {
	/// <summary>
	/// This class defines property of output.
	/// </summary>
	[Serializable]
	public class IsoOutputConfig {
		/// <summary>
		/// Gets or Sets flatten.
		/// </summary>
		[XmlAttribute]
		public bool Flatten {
			get;
			set;
		}

		/// <summary>
		/// Serializer flag for Flatten. When false, Flatten is omitted from the XML even though its
		/// default is true.
		/// </summary>
		[XmlIgnore]
		public bool FlattenSpecified {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets place all entities in Model Space.
		/// </summary>
		[XmlAttribute]
		public bool AllInModelSpace {
			get;
			set;
		}

		/// <summary>
		/// Serializer flag for AllInModelSpace, which works the same way as FlattenSpecified.
		/// </summary>
		[XmlIgnore]
		public bool AllInModelSpaceSpecified {
			get;
			set;
		}

		/// <summary>
		/// Overwrite files if same file name exist
		/// </summary>
		[XmlAttribute]
		public bool Overwrite {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets whether to set string data to upper case or not
		/// </summary>
		[XmlAttribute]
		public bool ForceUpcase {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets whether to set FLP length in BOM report 
		/// </summary>
		[XmlAttribute]
		public bool BOMReportFLPLength {
			get;
			set;
		}

		/// <summary>
		/// Gets or Sets whether to enable PCF output creation per drawing.  If 
		/// this is false, a PCF is produced per project.
		/// </summary>
		[XmlAttribute]
		public bool EnablePCFPerDrawing {
			// Not set by the constructor, so it is false by default, which gives one PCF per
			// project.
			get;
			set;
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public IsoOutputConfig() {
			// Flatten, model space and overwrite are on by default; upcasing and FLP length are
			// off.
			Flatten = true;
			AllInModelSpace = true;
			Overwrite = true;
			ForceUpcase = false;
			BOMReportFLPLength = false;
		}
	}
}
