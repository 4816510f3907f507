using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Autodesk.ZenlaTro.Iso.Data {
    /// <summary>
    /// Builds a new workbook and saves it to the file name given to the constructor. InitExcel must
    /// run first.
    /// </summary>
    public class ExcelExport : Excel
        {
        #region Constructor
        public ExcelExport(string filename, string sheetname)
            : base(filename, sheetname)
        {
        }

        public ExcelExport(string filename)
            : base(filename)
        {
        }
        #endregion

        /// <summary>
        /// Get a blank workbook
        /// </summary>
        /// <param name="wbkdst"></param>
        /// <param name="wsafter"></param>
        public void PrepareForExport(out Object wbkdst, out Object wsafter)
        {
            wbkdst = null;
            wsafter = null;
            try
            {
                //Create a new workbook 
                wbkdst = InvokeMethod(_workBooks, "Add", null);

                //Get rid off all the other sheets
                Object wslist = GetProperty(wbkdst, "Worksheets", new object[] { });
                // Sheets are deleted from the front until only one is left. That sheet is returned
                // as wsafter.
                while (true)
                {
                    var _count = (int)GetProperty(wslist, "Count", new object[] { });
                    if (_count == 1) break;
                    Object ws1 = GetProperty(wslist, "Item", 1);
                    InvokeMethod(ws1, "Delete", null);
                }

                //Get the first sheet as reference 
                //all other sheets will be copied from this as its first sheet
                wsafter = GetProperty(wslist, "Item", 1);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Saves changes to the workbook
        /// </summary>
        /// <param name="wbkdst"></param>
        /// <param name="ws"></param>
        public void CompleteExport(Object wbkdst, Object ws)
        {
            try
            {
                FileInfo fi = new FileInfo(_fileName);

                Object oexcelversion = GetProperty(_excelApp, "Version", new object[] { });
                string excelversion = (string)oexcelversion;
                double excelversionnumber;
                bool isExcel12OrLater = double.TryParse(excelversion, NumberStyles.Float, CultureInfo.InvariantCulture, out excelversionnumber) && excelversionnumber >= 12.0;
                //default save as xlsx file
                object ofileextension = Missing.Value;
                // Version 12.0 or later selects format 56 for .xls; exactly "12.0" selects 51 for .xlsx. A
                // .csv target uses format 6 and a .txt target uses -4158. Every other case leaves
                // the format missing, so the application picks its default.
                if (isExcel12OrLater && string.Compare(fi.Extension, ".xls", true) == 0)
                    ofileextension = 56;
                else if (excelversion == "12.0" && string.Compare(fi.Extension, ".xlsx", true) == 0)
                    ofileextension = 51;
                else if (string.Compare(fi.Extension, ".csv", true) == 0)
                    ofileextension = 6;
                else if (string.Compare(fi.Extension, ".txt", true) == 0)
                    ofileextension = -4158;
                // The seventh SaveAs argument is AccessMode, which is given the value 1.
                object[] parms = new object[] { _fileName, ofileextension, Missing.Value, Missing.Value, Missing.Value, Missing.Value, 1, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value };

                InvokeMethod(wbkdst, "SaveAs", parms);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
