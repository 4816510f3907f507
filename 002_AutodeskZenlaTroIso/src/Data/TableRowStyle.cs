/*
 * Names a table style for one row type, optionally limited to a single column, and writes all
 * three values as XML attributes. Clone goes through the copy constructor, so the copy does not
 * share state with the original.
 */
using System;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class TableRowStyle
    {
        #region Constructors

        public TableRowStyle()
        {
        }

        public TableRowStyle(RowType rowType, string styleName)
        {
            this.RowType = rowType;
            this.StyleName = styleName;
            // Without a column, the index is -1. The parameterless constructor instead leaves it
            // at 0.
            this.ColumnIndex = -1;
        }

        public TableRowStyle(RowType rowType, string styleName, int columnIndex)
        {
            RowType = rowType;
            StyleName = styleName;
            ColumnIndex = columnIndex;
        }

        public TableRowStyle(TableRowStyle obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException();
            }
            this.RowType = obj.RowType;
            this.StyleName = obj.StyleName;
            this.ColumnIndex = obj.ColumnIndex;
        }

        #endregion Constructors

        #region Properties

        [XmlAttribute]
        public RowType RowType { get; set; }

        [XmlAttribute]
        public string StyleName { get; set; }

        [XmlAttribute]
        public int ColumnIndex { get; set; }

        #endregion Properties

        #region Clone
        public TableRowStyle Clone()
        {
            return new TableRowStyle(this);
        }
        #endregion Clone
    }
}
