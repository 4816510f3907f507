/*
 * Produces a one-sheet, empty workbook at the constructor's path by running the export steps with
 * nothing between preparing and completing them, then shutting Excel down.
 */
using System;
namespace Autodesk.ZenlaTro.Iso.Data {
    public class EmptyExcel : ExcelExport
        {
        #region Constructor
        public EmptyExcel(string filepath)
            : base(filepath)
        {
        }
        #endregion

        /// <summary>
        /// creates a blank excel sheet.
        /// </summary>
        public void Create()
        {
            InitExcel();
            Object wbkdst;
            Object wsafter;
            PrepareForExport(out wbkdst, out wsafter);
            CompleteExport(wbkdst, wsafter);
            ExitExcel();
        }
    }
}
