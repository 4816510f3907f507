/*
 * Holds the layout and export settings for one table: type, names, style, direction, sub-table
 * range, column-width limits, placement points, height, combination and spacing values, blank-row
 * type, template, and a list of row styles. Members marked XmlAttribute go to XML, while XmlIgnore
 * ones such as Order, the sub-table range, the points, the combination state and Bad exist only at
 * run time. The copy constructor, Clone and SetRowStyles all store clones of the row styles, so
 * each TableInfo owns its own style objects.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class TableInfo
    {
        #region Fields

        [XmlIgnore]
        private List<TableRowStyle> _rowStyles;

        #endregion Fields

        #region Constructors

        public TableInfo()
        {
            _rowStyles = new List<TableRowStyle>();
        }

        public TableInfo(TableInfo obj)
        {
            // Copies every property except the width limits, which are copied only when AutoWidth
            // is on. A copy of a table without AutoWidth therefore keeps 0 for TotalColumnWidths,
            // MinColumnWidth and MaxColumnWidth even if the source held other values.
            Type = obj.Type;
            Name = obj.Name;
            SchemeName = obj.SchemeName;
            Title = obj.Title;
            Order = obj.Order;
            MoreTables = obj.MoreTables;
            StyleName = obj.StyleName;
            Direction = obj.Direction;
            SingleTable = obj.SingleTable;
            FirstSubTable = obj.FirstSubTable;
            LastSubTable = obj.LastSubTable;
            AutoWidth = obj.AutoWidth;
            if (AutoWidth)
            {
                TotalColumnWidths = obj.TotalColumnWidths;
                MinColumnWidth = obj.MinColumnWidth;
                MaxColumnWidth = obj.MaxColumnWidth;
            }
            LayoutOption = obj.LayoutOption;
            StartPoint = obj.StartPoint;
            TableStartPoint = obj.TableStartPoint;
            MaxHeight = obj.MaxHeight;
            Combined = obj.Combined;
            CombinedHeight = obj.CombinedHeight;
            CombinationName = obj.CombinationName;
            InternalSpacing = obj.InternalSpacing;
            Spacing = obj.Spacing;
            BlankRowType = obj.BlankRowType;
            TemplateName = obj.TemplateName;
            Bad = obj.Bad;
            ExportFileType = obj.ExportFileType;
            ExportFileNamePrefix = obj.ExportFileNamePrefix;
            ExportFileNameSuffix = obj.ExportFileNameSuffix;
            // A new list filled with clones, so editing a style on one object never changes the
            // other.
            _rowStyles = new List<TableRowStyle>();
            _rowStyles.AddRange(obj.RowStyles.Select(style => style.Clone()));
        }
        #endregion Constructors

        #region Public Properties

        [XmlAttribute]
        public TableType Type { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string SchemeName { get; set; }

        [XmlAttribute]
        public string Title { get; set; }

        /// <summary>
        /// Order, MoreTables, SingleTable and the sub-table range are XmlIgnore, so they are set at
        /// run time and not read from XML.
        /// </summary>
        [XmlIgnore]
        public int Order { get; set; }

        [XmlIgnore]
        public bool MoreTables { get; set; }

        [XmlAttribute]
        public string StyleName { get; set; }

        [XmlAttribute]
        public TableDirection Direction { get; set; }

        [XmlIgnore]
        public bool SingleTable { get; set; }

        [XmlIgnore]
        public int FirstSubTable { get; set; }

        [XmlIgnore]
        public int LastSubTable { get; set; }

        /// <summary>
        /// AutoCAD points are XmlIgnore here, so placement is decided at run time and not stored.
        /// </summary>
        [XmlIgnore]
        public Point3d StartPoint { get; set; }

        [XmlIgnore]
        public Point3d TableStartPoint { get; set; }

        [XmlAttribute]
        public bool AutoWidth { get; set; }

        [XmlAttribute]
        public double TotalColumnWidths { get; set; }

        [XmlAttribute]
        public double MinColumnWidth { get; set; }

        [XmlAttribute]
        public double MaxColumnWidth { get; set; }

        [XmlIgnore]
        public LayoutOption LayoutOption { get; set; }

        [XmlAttribute]
        public double MaxHeight { get; set; }

        [XmlIgnore]
        public bool Combined { get; set; }

        [XmlIgnore]
        public double CombinedHeight { get; set; }

        [XmlAttribute]
        public string CombinationName { get; set; }

        [XmlAttribute]
        public double InternalSpacing { get; set; }

        [XmlAttribute]
        public double Spacing { get; set; }

        [XmlAttribute]
        public RowType BlankRowType { get; set; }

        [XmlAttribute]
        public string TemplateName { get; set; }

        [XmlIgnore]
        public bool Bad { get; set; }

        /// <summary>
        /// Returns the internal list itself, so its contents change whenever SetRowStyles is
        /// called.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("RowStyle")]
        public IEnumerable<TableRowStyle> RowStyles
        {
            get
            {
                return _rowStyles;
            }
        }

        [XmlAttribute]
        public ExportFileType ExportFileType { get; set; }

        [XmlAttribute]
        public string ExportFileNamePrefix { get; set; }

        [XmlAttribute]
        public string ExportFileNameSuffix { get; set; }

        #endregion Public Properties

        #region Methods
        public TableInfo Clone()
        {
            return new TableInfo(this);
        }

        /// <summary>
        /// Rejects null, then swaps in clones of the given styles while keeping the same list
        /// object.
        /// </summary>
        public void SetRowStyles(IEnumerable<TableRowStyle> rowStyles)
        {
            if (rowStyles == null)
            {
                throw new ArgumentNullException();
            }
            _rowStyles.Clear();
            _rowStyles.AddRange(rowStyles.Select(style => style.Clone()));
        }
        #endregion Methods
    }
}
