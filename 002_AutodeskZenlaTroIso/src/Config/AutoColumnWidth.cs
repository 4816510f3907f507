using System;
using System.Xml;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Config {
	/// <summary>
	/// This class defines the column width property.
	/// </summary>
	[Serializable]
	public class AutoColumnWidth {
		/// <summary>
		/// Gets or sets the property use auto column width.
		/// </summary>
		[XmlAttribute]
		public Boolean Use {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the total length of the columns.
		/// </summary>
		/// <remarks>Default value is 195</remarks>
		[XmlAttribute]
		public Double TotalColumnsWidths {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the max column width.
		/// </summary> 
		///<remarks> Default value is 95</remarks> 
		[XmlAttribute]
		public Double MaxColumnWidth { 
			get; 
			set; 
		}

		public AutoColumnWidth() {
			// For example, with a total of 195 and a cap of 95, a single column takes at most 95.
			TotalColumnsWidths = 195;
			MaxColumnWidth = 95;
		}

		/// <summary>
		/// Copies all three values, unlike the default constructor, which leaves Use false.
		/// </summary>
		public AutoColumnWidth(AutoColumnWidth acw) {
			TotalColumnsWidths = acw.TotalColumnsWidths;
			MaxColumnWidth = acw.MaxColumnWidth;
			Use = acw.Use;
		}

		public AutoColumnWidth Clone() {
			return new AutoColumnWidth(this);
		}
	}
}
