using System;
using System.Globalization;
using System.Reflection;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class ExcelHelper : Excel
    {
        /// <summary>
        /// The two locale constants below are not referenced anywhere in this class.
        /// </summary>
        private const long LOCALE_USER_DEFAULT = 0x0400;
        private const long LOCALE_SLIST = 12; //  Locale's default list separator)
        private const string DEFAULT_DELIMIT = ",";

        #region Constructor
        public ExcelHelper(string FileName)
            : base(FileName)
        {
        }

        public ExcelHelper(string FileName, string SheetName)
            : base(FileName, SheetName)
        {
        }
        #endregion

        /// <summary>
        /// This will call the Excel related helper functions
        /// </summary>
        public void Prepare()
        {
            //Initialize the Excel objects
            InitExcel();

            //Open the workbook
            OpenWorkbook();
        }

        /// <summary>
        /// searches the sheet name in the current excel file.
        /// </summary>
        /// <param name="SheetName">to search the sheet in the current work sheet. </param>
        public bool Contains(string SheetName)
        {
            return GetWorkSheet(SheetName);
        }

        /// <summary>
        /// protects the cells in the active work sheet.
        /// </summary>
        /// <param name="bProtected">true to protect the cells</param>
        public void ProtectSheet(bool bProtected)
        {
            // The sheet is protected with no password. The flags that bProtected sets are
            // positional arguments of Worksheet.Protect.
            InvokeMethod(_workSheet, "Protect", new object[] { Missing.Value, false, Missing.Value, Missing.Value, Missing.Value,
														bProtected, bProtected, Missing.Value, bProtected, Missing.Value,
														Missing.Value, bProtected, Missing.Value, Missing.Value, Missing.Value, Missing.Value});
        }

        /// <summary>
        /// delete the row from the excel but not from the sheet.
        /// </summary>
        /// <param name="SheetName">sheet name</param>
        /// <param name="rowId">rowId to be deleted</param>
        /// <returns></returns>
        public bool DeleteRow(string SheetName, int rowId)
        {
            // Contains makes the named sheet the current _workSheet. Row deletion relies on that.
            if (!Contains(SheetName))
                return false;

            Object used = GetProperty(_workSheet, "UsedRange", new object[] { });
            Object columns = GetProperty(used, "Columns", new object[] { });
            var count = (int)GetProperty(columns, "Count", new object[] { });
            // rowId is zero-based, so 0 means spreadsheet row 1. The range spans the columns
            // counted from UsedRange, starting at column A.
            string start = ExcelCellName(0, rowId);
            string end = ExcelCellName(count - 1, rowId);
            used = GetProperty(_workSheet, "Range", new object[] { start, end });

            // Protection is removed before deleting and put back afterwards, because a protected
            // sheet rejects the deletion. The workbook is then saved straight away.
            InvokeMethod(_workSheet, "Unprotect", new object[] { Missing.Value });
            bool protect = (bool)GetProperty(used, "Locked", new object[] { });
            if (protect)
                SetProperty(used, "Locked", new object[] { false });
            InvokeMethod(used, "Delete", new object[] { });
            ProtectSheet(true);
            InvokeMethod(_workBooks, "Save", new object[] { });
            return true;
        }

        /// <summary>
        /// Closes the current excel file
        /// </summary>
        public void Close()
        {
            ExitExcel();
        }

        public static string UserDefaultLocaleDelimiter()
        {
            string listSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            // If the current culture has no list separator, a comma is used instead.
            if (string.IsNullOrEmpty(listSeparator))
                return DEFAULT_DELIMIT;
            return listSeparator;
        }
    }
}
