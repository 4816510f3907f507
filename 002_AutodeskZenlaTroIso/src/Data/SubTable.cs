/*
 * Describes one section of a table: group and type names, whether the title and header are
 * visible, row and column counts, a flat list of cell data, and per-column headers, widths,
 * alignments and styles. The copy constructor and Clone build copies whose lists are new, with
 * each style cloned. The Set methods refill the existing lists in place, and a null argument sets
 * a list to null. The row queries take a row range within NumRows, where row 0 is the title when
 * it is shown and the header comes next. From that range they report whether the title and header
 * rows fall inside it and which data rows it covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class SubTable
    {
        #region Fields

        private List<string> _data;
        private List<string> _columnHeaders;
        private List<double> _columnWidths;
        private List<TableRowStyle> _columnStyles;
        private List<string> _columnAlignments;

        #endregion Fields

        #region Constructors

        public SubTable()
        {
            NoData = false;
            _data = new List<string>();
            _columnHeaders = new List<string>();
            _columnWidths = new List<double>();
            _columnAlignments = new List<string>();
            _columnStyles = new List<TableRowStyle>();
            // -1 means the table has no blank rows, and HasBlankRows tests for exactly this value.
            BlankRowStartIndex = -1;
        }

        public SubTable(SubTable obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException();
            }
            GroupName = obj.GroupName;
            GroupDispName = obj.GroupDispName;
            TableTypeName = obj.TableTypeName;
            NoData = obj.NoData;
            Title = obj.Title;
            TitleVisible = obj.TitleVisible;
            HeaderVisible = obj.HeaderVisible;
            NumRows = obj.NumRows;
            NumColumns = obj.NumColumns;
            NumDataColumns = obj.NumDataColumns;
            BlankRowStartIndex = obj.BlankRowStartIndex;
            // Each list is copied into a new list so that later edits to the copy do not reach the
            // source, and a null list stays null.
            if (obj.ColumnWidths == null)
            {
                _columnWidths = null;
            }
            else
            {
                _columnWidths = new List<double>();
                _columnWidths.AddRange(obj.ColumnWidths);
            }
            if (obj.ColumnHeaders == null)
            {
                _columnHeaders = null;
            }
            else
            {
                _columnHeaders = new List<string>();
                _columnHeaders.AddRange(obj.ColumnHeaders);
            }
            if (obj.ColumnAlignments == null)
            {
                _columnAlignments = null;
            }
            else
            {
                _columnAlignments = new List<string>();
                _columnAlignments.AddRange(obj.ColumnAlignments);
            }
            // Styles are cloned one by one, so the copy owns its own style objects rather than
            // sharing them with the source.
            if (obj.ColumnStyles != null)
            {
                _columnStyles = new List<TableRowStyle>();
                _columnStyles.AddRange(obj.ColumnStyles.Select(s => s.Clone()));
            }
            // Data is copied last, so the early return on null data skips nothing else.
            if (obj.Data == null)
            {
                _data = null;
                return;
            }
            _data = new List<string>();
            _data.AddRange(obj.Data);
        }

        #endregion Constructors

        #region Public Properties

        [XmlAttribute]
        public string GroupName { get; set; }

        [XmlAttribute]
        public string GroupDispName { get; set; }

        [XmlAttribute]
        public string TableTypeName { get; set; }

        /// <summary>
        /// Excluded from XML, so a deserialized instance keeps the false set by the parameterless
        /// constructor.
        /// </summary>
        [XmlIgnore]
        public bool NoData { get; set; }

        [XmlAttribute]
        public string Title { get; set; }

        [XmlAttribute]
        public bool TitleVisible { get; set; }

        [XmlAttribute]
        public bool HeaderVisible { get; set; }

        [XmlAttribute]
        public int NumRows { get; set; }

        [XmlAttribute]
        public int NumColumns { get; set; }

        [XmlAttribute]
        public int NumDataColumns { get; set; }

        /// <summary>
        /// The row where blank rows begin, or -1 when there are none.
        /// </summary>
        [XmlAttribute]
        public int BlankRowStartIndex { get; set; }

        /// <summary>
        /// Returns the internal list itself rather than a copy, so it reflects later SetData calls
        /// and is null after SetData(null).
        /// </summary>
        public IEnumerable<string> Data
        {
            get
            {
                return _data;
            }
        }

        public IEnumerable<string> ColumnHeaders
        {
            get
            {
                return _columnHeaders;
            }
        }

        public IEnumerable<double> ColumnWidths
        {
            get
            {
                return _columnWidths;
            }
        }

        public IEnumerable<string> ColumnAlignments
        {
            get
            {
                return _columnAlignments;
            }
        }

        public IEnumerable<TableRowStyle> ColumnStyles
        {
            get
            {
                return _columnStyles;
            }
        }

        #endregion Public Properties

        #region Setters
        /// <summary>
        /// Refills the existing list in place, so any reference obtained earlier through Data sees
        /// the new contents; a null argument replaces the list with null instead.
        /// </summary>
        public void SetData(IEnumerable<string> data)
        {
            if (data == null)
            {
                _data = null;
                return;
            }
            _data.Clear();
            _data.AddRange(data);
        }

        public void SetColumnHeaders(IEnumerable<string> columnHeaders)
        {
            if (columnHeaders == null)
            {
                _columnHeaders = null;
                return;
            }
            _columnHeaders.Clear();
            _columnHeaders.AddRange(columnHeaders);
        }

        public void SetColumnWidths(IEnumerable<double> columnWidths)
        {
            if (columnWidths == null)
            {
                _columnWidths = null;
                return;
            }
            _columnWidths.Clear();
            _columnWidths.AddRange(columnWidths);
        }

        public void SetColumnAlignments(IEnumerable<string> columnAlignments)
        {
            if (columnAlignments == null)
            {
                _columnAlignments = null;
                return;
            }
            _columnAlignments.Clear();
            _columnAlignments.AddRange(columnAlignments);
        }

        /// <summary>
        /// Unlike the other setters, this one rejects null, and it adds the given style objects as
        /// they are instead of cloning them.
        /// </summary>
        public void SetColumnStyles(IEnumerable<TableRowStyle> columnStyles)
        {
            if (columnStyles == null)
            {
                throw new ArgumentNullException();
            }
            _columnStyles.Clear();
            _columnStyles.AddRange(columnStyles);
        }

        #endregion Setters

        #region IsTitleRowShown
        /// <summary>
        /// Throws when either index lies outside 0 to NumRows-1, then puts the two in order.
        /// Because both are passed by ref, the caller gets the swapped values; for example, (5, 2)
        /// comes back as (2, 5).
        /// </summary>
        private void VerifyRowIndices(ref int startRow, ref int endRow)
        {
            if (startRow < 0 || startRow >= NumRows || endRow < 0 || endRow >= NumRows)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (startRow > endRow)
            {
                Util.Swap<int>(ref startRow, ref endRow);
            }
        }

        public bool IsTitleRowShown(int startRow, int endRow)
        {
            VerifyRowIndices(ref startRow, ref endRow);
            // The title can only be row 0, so it counts only when the range starts there.
            return TitleVisible && startRow == 0;
        }

        /// <summary>
        /// The header sits at row 1 when a title is shown and at row 0 otherwise, and it counts
        /// only if headers exist and the range covers that row. For example, with the title on,
        /// rows 1–4 give true and rows 2–4 give false.
        /// </summary>
        public bool IsHeaderRowShown(int startRow, int endRow)
        {
            VerifyRowIndices(ref startRow, ref endRow);
            return HeaderVisible && _columnHeaders != null && ((TitleVisible && startRow <= 1 && endRow >= 1)
                || (!TitleVisible && startRow == 0));
        }

        /// <summary>
        /// Turns table row numbers into data row indices by subtracting one for a visible title and
        /// one for a visible header, then clamps only the first index at 0; no range check is done
        /// here. For example, with both on, rows 0–5 become data rows 0–3, since the first index of
        /// -2 is clamped. Rows 0–0 give a first index of 0 and a last index of -2.
        /// </summary>
        public void GetDataRowIndex(int startRow, int endRow, ref int firstDataRow, ref int lastDataRow)
        {
            if (TitleVisible)
            {
                startRow--;
                endRow--;
            }
            if (HeaderVisible)
            {
                startRow--;
                endRow--;
            }
            firstDataRow = startRow;
            lastDataRow = endRow;
            if (firstDataRow < 0)
            {
                firstDataRow = 0;
            }
        }
        #endregion IsTitleRowShown

        #region HasBlankRows
        public bool HasBlankRows()
        {
            return (BlankRowStartIndex != -1);
        }
        #endregion HasBlankRows

        #region Clone
        /// <summary>
        /// Deep copy through the copy constructor.
        /// </summary>
        public SubTable Clone()
        {
            return new SubTable(this);
        }

        #endregion Clone
    }
}
