using System;
using System.Xml.Serialization;

using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Autodesk.ZenlaTro.Iso.Properties;


namespace Autodesk.ZenlaTro.Iso.Config {
    /// <summary>
	/// Column definitions.
    /// </summary>
    [Serializable]
    public class IsoTableColumn {
        #region properties
        /// <summary>
		/// Value 
        /// </summary>
        [XmlAttribute]
        public double RelativeWidth {
            // Fraction of the table width this column takes; the values are not normalised here.
            get;
            set;
        }

        /// <summary>
        /// Label 
        /// </summary>
        [XmlAttribute]
        public String Label {
            get;
            set;
        }

        /// <summary>
        /// HeaderDisplayName
		/// </summary>
        [XmlAttribute]
		public String HeaderDisplayName {
            get;
            set;
        }

        /// <summary>
        /// Align
        /// </summary>
        [XmlAttribute]
        public String Alignment {
            get;
            set;
        }

        /// <summary>
        /// XmlSerializer pairs this flag with Alignment. When false, Alignment is not written out.
        /// After loading it is set to true when the attribute was present.
        /// </summary>
        [XmlIgnore]
		public bool AlignmentSpecified {
            get;
            set;
        }

        /// <summary>
        /// Style
        /// </summary>
        [XmlAttribute]
        public String StyleName {
            get;
            set;
        }

        /// <summary>
        /// Serializer flag for StyleName. When false, StyleName is omitted from the XML.
        /// </summary>
        [XmlIgnore]
		public bool StyleNameSpecified {
            get;
            set;
        }

        /// <summary>
        /// Title
        /// </summary>
        [XmlAttribute]
        public Boolean Title {
            get;
            set;
        }

        /// <summary>
        /// Serializer flag for Title. When false, Title is omitted even though it always holds a
        /// value.
        /// </summary>
        [XmlIgnore]
		public bool TitleSpecified {
            get;
            set;
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
		public IsoTableColumn() {
            Alignment = Enum.GetName(typeof(CellAlignment), CellAlignment.MiddleCenter);
            Title = false;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        public IsoTableColumn(IsoTableColumn column) {
            if (column == null) { throw new ArgumentNullException(); }

            this.Alignment = column.Alignment;
            this.AlignmentSpecified = column.AlignmentSpecified;
            this.HeaderDisplayName = column.HeaderDisplayName;
            this.Label = column.Label;
            this.RelativeWidth = column.RelativeWidth;
            this.StyleName = column.StyleName;
            this.StyleNameSpecified = column.StyleNameSpecified;
            this.Title = column.Title;
            this.TitleSpecified = column.TitleSpecified;
        }
        #endregion

        public IsoTableColumn Clone() {
            return new IsoTableColumn(this);
        }
    }

    /// <summary>
    /// Blank-row layout for grouped table rows. The defaults are zero blank rows and RowType.Blank.
    /// </summary>
    [Serializable]
    public class IsoTableGrouping {
        #region properties
        /// <summary>
        /// The number of blank rows before first group data
        /// </summary>
        [XmlAttribute]
        public int BlankRowsBeforeFirstGroup {
            get;
            set;
        }

        /// <summary>
        /// The number of blank rows between subsequent groups
        /// </summary>
        [XmlAttribute]
        public int BlankRowsBetweenGroups {
            get;
            set;
        }

        /// <summary>
        /// The action type of group process
        /// </summary>
        [XmlAttribute]
        public RowType RowType {
            get;
            set;
        }
        #endregion

        #region constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public IsoTableGrouping() {
            RowType = RowType.Blank;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="tg">Source data to be cloned into new instance.</param>
        public IsoTableGrouping(IsoTableGrouping tg) {
            this.BlankRowsBeforeFirstGroup = tg.BlankRowsBeforeFirstGroup;
            this.BlankRowsBetweenGroups = tg.BlankRowsBetweenGroups;
            this.RowType = tg.RowType;
        }
        #endregion

        public IsoTableGrouping Clone() {
            return new IsoTableGrouping(this);
        }
    }

}
