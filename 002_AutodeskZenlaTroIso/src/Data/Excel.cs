/*
 * Drives a late-bound Excel instance through COM reflection to open, inspect, save and close
 * workbooks. InitExcel must run first: it switches the thread culture to en-US, starts the
 * application, stores its Workbooks collection and reads the major version. OpenWorkbook then
 * replaces that collection reference with the opened workbook, which GetSheetNames, GetWorkSheet
 * and GetCurrentWorkSheet read from. The version decides how many positional arguments Open and
 * SaveAs receive, with unused slots set to Missing.Value. ExitExcel closes, quits, releases the
 * COM references and restores the saved culture, so each InitExcel needs a matching ExitExcel on
 * the same thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Autodesk.ZenlaTro.Iso.Data
{
    public class Excel
    {
        /// <summary>
        /// Length cap that NormalizeSheetName truncates sheet names to.
        /// </summary>
        private static int MAXSHEETNAMELENGTH = 31;
        /// <summary>
        /// Thread and culture captured by InitExcel so that ExitExcel can put the caller's culture
        /// back.
        /// </summary>
        protected Thread _thread;
        protected CultureInfo _culture;
        protected Object _excelApp;
        /// <summary>
        /// Holds the Workbooks collection after InitExcel and the opened workbook after
        /// OpenWorkbook; ExitExcel calls Close on whichever it holds.
        /// </summary>
        protected Object _workBooks;
        /// <summary>
        /// Worksheet selected by GetWorkSheet; SaveasCsv saves through it.
        /// </summary>
        protected Object _workSheet;
        /// <summary>
        /// Boxed integer major version set by InitExcel; readers unbox it with an int cast.
        /// </summary>
        protected Object _version;
        protected string _fileName;
        protected string _sheetName;
        #region Constructor
        public Excel(string fileName, string sheetName)
        {
            _fileName = fileName;
            _sheetName = sheetName;
        }

        public Excel(string fileName)
        {
            _fileName = fileName;
        }
        #endregion


        /// <summary>
        /// this function to initial the excel 
        /// </summary>
        public void InitExcel()
        {
            _thread = Thread.CurrentThread;
            _culture = _thread.CurrentCulture;
            // The Version text read below is parsed with the current culture, so setting en-US
            // first makes its dot read as a decimal point; ExitExcel restores the saved culture.
            _thread.CurrentCulture = new CultureInfo("en-US");
            //initial excel
            Type tExcel = Type.GetTypeFromProgID("Excel.Application");
            _excelApp = Activator.CreateInstance(tExcel);
            _workBooks = GetProperty(_excelApp, "Workbooks", new object[] { });
            // Turning alerts off keeps Excel from stopping on prompts such as overwrite
            // confirmations during SaveAs.
            SetProperty(_excelApp, "DisplayAlerts", new object[] { false });
            // Example: Version "12.0" parses to 12.0 and truncates to 12, which is stored boxed in
            // the object field.
            _version = (int)float.Parse((string)GetProperty(_excelApp, "Version", new object[] { }));
        }

        /// <summary>
        /// this function open the execl
        /// </summary>
        public void OpenWorkbook()
        {
            try
            {
                object[] input;
                // Version 9 gets 13 positional arguments for Open and every other version gets 15.
                switch ((int)_version)
                {
                    case 9://excel 2k
                        input = new object[13];
                        break;
                    case 10://excel xp
                    case 11://excel 2003
                    case 12://excel 2007
                        input = new object[15];
                        break;
                    default:
                        input = new object[15];
                        break;
                }
                input[0] = _fileName;
                // Slots after the path default to Missing.Value so Excel applies its own defaults;
                // slot 2 is then overwritten.
                for (int i = 1; i < input.Length; i++)
                    input[i] = Missing.Value;
                input[2] = false;//do not open the workbook readonly.

                //invoke the property of workbooks.
                _workBooks = InvokeMethod(_workBooks, "Open", input);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Lists sheet names in workbook order; OpenWorkbook must have run, because Worksheets is
        /// read from _workBooks.
        /// </summary>
        public StringCollection GetSheetNames()
        {
            Object _workSheets = null;
            // Keeps Excel hidden and out of user control while it is automated.
            SetProperty(_excelApp, "Visible", new Object[] { false });
            SetProperty(_excelApp, "UserControl", new Object[] { false });
            _workSheets = GetProperty(_workBooks, "Worksheets", new object[] { });
            var _totalSheets = (int)GetProperty(_workSheets, "Count", new object[] { });
            StringCollection col = new StringCollection();
            // Excel collections are 1-based, so the loop runs from 1 through Count inclusive.
            for (int i = 1; i <= _totalSheets; i++)
            {
                Object worsheet = GetProperty(_workSheets, "Item", new object[] { i });
                string name = (string)GetProperty(worsheet, "Name", new object[] { });
                col.Add(name);
            }
            return col;
        }
        /// <summary>
        /// finds the sheet by name and makes it the current work sheet.
        /// </summary>
        /// <returns></returns>
        protected bool GetWorkSheet(string sheetName)
        {
            _workSheet = null;
            Object _workSheets = null;
            // The search name is shortened and stripped the same way as in NormalizeSheetName, so
            // an overlong name or one with invalid file-name characters is compared in that form;
            // a null or empty name is compared unchanged.
            if (!string.IsNullOrEmpty(sheetName))
                sheetName = NormalizeSheetName(sheetName);
            SetProperty(_excelApp, "Visible", new Object[] { false });
            SetProperty(_excelApp, "UserControl", new Object[] { false });
            _workSheets = GetProperty(_workBooks, "Worksheets", new object[] { });
            var iSheets = (int)GetProperty(_workSheets, "Count", new object[] { });
            for (int i = 1; i <= iSheets; i++)
            {
                Object worsheet = GetProperty(_workSheets, "Item", new object[] { i });
                string name = (string)GetProperty(worsheet, "Name", new object[] { });
                // The comparison is ordinal and case-sensitive and the first match wins; with no
                // match _workSheet stays null and the method returns false.
                if (name == sheetName)
                {
                    _workSheet = worsheet;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// saves a excel sheet in csv format.
        /// </summary>
        /// <param name="tempFile"></param>
        protected void SaveasCsv(string tempFile)
        {
            SetProperty(_excelApp, "StatusBar", new object[] { "Ready" });
            object[] input = null;
            switch ((int)_version)
            {
                case 9://excel 2k
                    input = new Object[9];
                    break;
                case 10://excel xp
                case 11://excel 2003
                case 12://excel 2007
                    input = new Object[10];
                    break;
                default:
                    input = new Object[9];
                    break;
            }
            SetProperty(_excelApp, "UserControl", new Object[] { false });
            input[0] = tempFile;
            // File format code 6 is passed to SaveAs for the CSV export.
            input[1] = 6;
            for (int i = 2; i < input.Length; i++)
                input[i] = Missing.Value;
            // Saves _workSheet, so GetWorkSheet must have found a sheet first; version 9 passes 9
            // arguments and other versions pass 10.
            InvokeMethod(_workSheet, "SaveAs", input);
            SetProperty(_excelApp, "Visible", new Object[] { false });
        }

        /// <summary>
        /// This function saves the active workbook to the this excel file.
        /// </summary>
        /// <param name="strFilePathName"></param>
        public void SaveAsExcelFile(string strFilePathName)
        {
            string strExtension = Path.GetExtension(strFilePathName);

            // The check is case-insensitive; any other extension returns before Excel is started.
            if (string.Compare(strExtension, ".xlsx", true) != 0 && string.Compare(strExtension, ".xls", true) != 0)
                return;

            try
            {
                // Opens _fileName, not strFilePathName; the first worksheet of that workbook is
                // then saved under the new path.
                InitExcel();
                OpenWorkbook();
                object objWorkSheet = GetCurrentWorkSheet();
                object[] parms = InitParameters(strFilePathName, strExtension);
                InvokeMethod(objWorkSheet, "SaveAs", parms);
            }
            finally
            {
                // Runs even when opening or saving throws, so the Excel process is shut and the
                // thread culture restored.
                ExitExcel();
            }
        }

        protected object GetCurrentWorkSheet()
        {
            object objWorkSheets = GetProperty(_workBooks, "Worksheets", new object[] { });
            // Worksheets are 1-based, so index 1 is the first sheet.
            object objWorkSheet = GetProperty(objWorkSheets, "Item", new object[] { 1 });
            return objWorkSheet;
        }

        protected object[] InitParameters(string strFilePathName, string strExtension)
        {
            object[] parms = null;
            switch ((int)_version)
            {
                case 9://excel 2k
                    parms = new Object[9];
                    break;
                case 10://excel xp
                case 11://excel 2003
                case 12://excel 2007
                    parms = new Object[10];
                    break;
                default:
                    parms = new Object[9];
                    break;
            }
            parms[0] = strFilePathName;
            // Example: version 11 with ".xls" keeps 51, while version 12 with ".xls" switches to
            // 56; ".xlsx" always gets 51.
            parms[1] = 51;//this is the xlsx file extention
            if ((int)_version >= 12 && string.Compare(strExtension, ".xls", true) == 0)
                parms[1] = 56;//this is the xls file extension in excel2007
            for (int i = 2; i < parms.Length; i++)
                parms[i] = Missing.Value;
            return parms;
        }

        public void ExitExcel()
        {
            // Close runs before Quit so the workbook is shut while the application still exists;
            // the references are released only after both calls.
            if (_workBooks != null)
                InvokeMethod(_workBooks, "Close", null);
            if (_excelApp != null)
                InvokeMethod(_excelApp, "Quit", null);
            if (_workBooks != null)
            {
                ReleaseCOM(_workBooks);
                _workBooks = null;
            }
            if (_excelApp != null)
            {
                ReleaseCOM(_excelApp);
                _excelApp = null;
            }
            _thread.CurrentCulture = _culture;
        }

        #region Invoke and Property
        /// <summary>
        /// InvokeMember on the object's runtime type reaches Excel members by name without
        /// compile-time interop types; a null args array means no arguments.
        /// </summary>
        protected static void SetProperty(Object obj, string sProperty, params Object[] args)
        {
            obj.GetType().InvokeMember(sProperty, BindingFlags.SetProperty, null, obj, args);
        }

        protected static Object GetProperty(Object obj, string sProperty, params Object[] args)
        {
            return obj.GetType().InvokeMember(sProperty, BindingFlags.GetProperty, null, obj, args);
        }

        protected static Object InvokeMethod(Object obj, string sProperty, params Object[] args)
        {
            return obj.GetType().InvokeMember(sProperty, BindingFlags.InvokeMethod, null, obj, args);
        }
        #endregion

        #region GetExcelCellName
        /// <summary>
        /// Both inputs are zero-based: ExcelCellName(27, 4) gives column AB and row 5, so "AB5".
        /// </summary>
        protected static string ExcelCellName(int col, int row)
        {
            string cellname;
            cellname = ColHeaderName(col) + (row + 1).ToString();
            return cellname;
        }
        protected static string ColHeaderName(int colNumber)
        {
            string colname = string.Empty;
            // Columns 0 to 25 map to A to Z; above that, colNumber / 26 - 1 picks the first letter
            // and colNumber % 26 the second, so 26 is AA, 51 is AZ and 52 is BA.
            if (colNumber < 26)
                colname = ((char)(65 + colNumber)).ToString();
            else
                colname = ((char)(65 + (colNumber / 26 - 1))).ToString() + ((char)(65 + colNumber % 26)).ToString();
            return colname;
        }
        #endregion

        protected static void ReleaseCOM(object o)
        {
            try
            {
                // Any failure while releasing is ignored so cleanup continues.
                if (o != null)
                    Marshal.ReleaseComObject(o);
            }
            catch (Exception)
            { }
            finally
            {
                o = null;
            }
        }


        /// <summary>
        /// Excel has limitations on sheet names.
        /// This method checks the name for limitations and 
        /// and removes invalid characters.
        /// </summary>
        /// <param name="sname"></param>
        /// <returns></returns>
        public static string NormalizeSheetName(string sname)
        {
            // A null name throws here. Truncation happens before invalid characters are removed,
            // so the result can end up shorter than 31 characters.
            if (sname.Length > MAXSHEETNAMELENGTH)
                sname = sname.Substring(0, MAXSHEETNAMELENGTH);
            //Check if it has any invalid characters - :|;{}",/\
            int indexOfInvalidChar = -1;
            // Removes one character per pass until none from Path.GetInvalidFileNameChars remain;
            // for example "Line/01" becomes "Line01".
            while ((indexOfInvalidChar = sname.IndexOfAny(Path.GetInvalidFileNameChars())) >=0)
                sname = sname.Remove(indexOfInvalidChar, 1);

            return sname;
        }
    }
}
