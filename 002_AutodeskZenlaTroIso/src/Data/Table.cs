/*
 * Holds a table component's maximum height, overflow sheet and overflow flag, plus private lists
 * of sub-tables and table infos that the copy constructor and the setters fill with item clones.
 * The static members export AutoCAD table entities. ExportTable calls
 * CreateTextFileWithTableEntities to write every cell into a UTF-8 temporary file, then copies
 * that file for CSV or TXT or hands it to Excel for XLS or XLSX, and deletes it afterwards.
 * GetExportFileName builds the destination path that callers pass in as filePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Data
{
    [Serializable]
    public class Table : Component
    {
        [XmlAttribute]
        public double MaxHeight { get; set; }

        public OverflowSheet OverflowSheet { get; set; }

        /// <summary>
        /// Exposed only as a read-only sequence; SetSubTables and AddSubTables store each item's
        /// Clone() result, never the caller's instance.
        /// </summary>
        private List<SubTable> _subTables;
        /// <summary>
        /// Has only a getter, so XmlSerializer skips it.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<SubTable> SubTables
        {
            get { return _subTables; }
        }

        private List<TableInfo> _tableInfos;
        [XmlIgnore]
        public IEnumerable<TableInfo> TableInfos
        {
            get { return _tableInfos; }
        }

        [XmlAttribute]
        public bool AllowOverflow { get; set; }

        public Table()
        { }

        /// <summary>
        /// Both end points start at the origin, and both lists start empty.
        /// </summary>
        public Table(Vector3d normal):base()
        {
            Start.Point = new Point3d(0,0,0);
            End.Point = new Point3d(0,0,0);
            NormalVector = normal;
            _subTables = new List<SubTable>();
            _tableInfos = new List<TableInfo>();
            OverflowSheet = null;
        }

        public Table(Table obj)
            : base(obj)
        {
            MaxHeight = obj.MaxHeight;
            NormalVector = obj.NormalVector;
            // Assigned directly, whereas sub-tables and table infos below are cloned item by item.
            OverflowSheet = obj.OverflowSheet;
            AllowOverflow = obj.AllowOverflow;

            _subTables = new List<SubTable>();
            // The ?? turns a source whose list was never created into an empty list.
            _subTables.AddRange((obj.SubTables ?? Enumerable.Empty<SubTable>()).Select((subTable) => subTable.Clone()));

            _tableInfos = new List<TableInfo>();
            _tableInfos.AddRange((obj.TableInfos ?? Enumerable.Empty<TableInfo>()).Select((tbl) => tbl.Clone()));
        }

        public override Component Clone()
        {
            return new Table(this);
        }

        public void SetSubTables(IEnumerable<SubTable> subTables)
        {
            if (subTables == null)
                throw new ArgumentNullException();

            // The null check runs before Clear, so a rejected call leaves the current contents in
            // place.
            _subTables.Clear();
            _subTables.AddRange(subTables.Select((subTable) => subTable.Clone()));
        }

        public void AddSubTables(IEnumerable<SubTable> subTables)
        {
            if (subTables == null)
                throw new ArgumentNullException();
            _subTables.AddRange(subTables.Select((subTable) => subTable.Clone()));
        }
        public void SetTableInfos(IEnumerable<TableInfo> tableInfos)
        {
            if (tableInfos == null)
                throw new ArgumentNullException();

            _tableInfos.Clear();
            _tableInfos.AddRange(tableInfos.Select((tbl) => tbl.Clone()));
        }

        public void AddTableInfo(TableInfo tableInfo)
        {
           // No null check here; a null argument fails on the Clone call.
           _tableInfos.Add(tableInfo.Clone());
        }

        /// <summary>
        /// Example: prefix "ISO_", lineNumber "100", suffix "_A" and type CSV give "ISO_100_A.csv",
        /// combined with outputFolder. Indexing GetNames by the enum's integer value assumes the
        /// values run 0, 1, 2 in declaration order.
        /// </summary>
        public static string GetExportFileName(TableScheme scheme, String outputFolder, string lineNumber)
        {
            if (scheme == null || scheme.ExportToFile == null ||scheme.ExportToFile.ExportFileNaming == null )
                throw new ArgumentNullException();

            ExportSettings exportSettings = scheme.ExportToFile;
            StringBuilder fileNameBuilder = new StringBuilder(exportSettings.ExportFileNaming.Prefix);
            fileNameBuilder.Append(lineNumber);
            fileNameBuilder.Append(exportSettings.ExportFileNaming.Suffix);
            fileNameBuilder.Append(".");
            string[] names = Enum.GetNames(typeof(ExportFileType));
            fileNameBuilder.Append(names[(int)exportSettings.ExportFileType].ToLower());
            return Path.Combine(outputFolder, fileNameBuilder.ToString());
        }

        /// <summary>
        /// CSV,TXT,XLS,XLSX
        /// </summary>
        public static bool ExportTable(Database database, IEnumerable<ObjectId> objIds, ExportFileType type,
            string filePath, bool forceExport, ILogger log)
        {
            // log is not null-checked and is only used on a failure path.
            if (database == null || objIds == null)
                throw new ArgumentNullException();

            string resultFile = CreateTextFileWithTableEntities(database, objIds,type);
            if (string.IsNullOrEmpty(resultFile))
            {
                log.MessageFormat(LogLevel.Error, Resources.FailedToExportTableError, type.ToString());
                return false;
            }

            // The copy overwrites any existing file at filePath.
            if (type == ExportFileType.CSV || type == ExportFileType.TXT)
            {
                var result = true;
                try
                {
                    var info = new FileInfo(resultFile);
                    // If the temporary file holds only the UTF-8 mark, no tables produced any text and nothing is
                    // copied unless forceExport is set. In that case the method still reports
                    // success.
                    if (forceExport || info.Length > Encoding.UTF8.GetPreamble().Length)
                        File.Copy(resultFile, filePath, true);
                }
                catch (Exception)
                {
                    log.MessageFormat(LogLevel.Error, Resources.FailedToExportTableError, type.ToString());
                    result = false;
                }
                finally
                {
                    DeleteFile(resultFile);
                }
                return result;
            }

            // Deleting the old destination first means an empty export without forceExport, or a
            // failed conversion, leaves no stale file behind.
            if (type == ExportFileType.XLS || type == ExportFileType.XLSX)
            {

                if (File.Exists(filePath))
                {
                    DeleteFile(filePath);
                }

                try
                {
                    var info = new FileInfo(resultFile);
                    if (forceExport || info.Length > Encoding.UTF8.GetPreamble().Length)
                    {
                        // The temporary file is read by Excel and saved in the format chosen by
                        // filePath's handling in that class.
                        Excel excelFile = new Excel(resultFile);
                        excelFile.SaveAsExcelFile(filePath);
                    }
                }
                catch
                {
                    log.MessageFormat(LogLevel.Error,
                        Resources.FailedToExportTableError, type.ToString());
                    return false;
                }
                finally
                {
                    DeleteFile(resultFile);
                }
            }

            // Also reached when an XLS or XLSX export wrote nothing because the temporary file
            // held only the byte-order mark.
            return true;
        }

        /// <summary>
        /// Only IOException is swallowed, so cleanup does not turn a successful export into a
        /// failure; other exceptions still propagate.
        /// </summary>
        private static void DeleteFile(string filepath)
        {
            try
            {
                File.Delete(filepath);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// An empty cell becomes a single space. Every "\A1;" sequence is removed. For non-TXT
        /// output, he said "hi" becomes "he said ""hi""", wrapped in quotes.
        /// </summary>
        private static string VerifyData(string data, bool txt)
        {
            if (string.IsNullOrEmpty(data))
            {
                return " ";
            }

            data = data.Replace("\\A1;", string.Empty);
            if (!txt)
            {
                data = data.Replace("\"", "\"\"");    // Rule for Excell if data contains " since text is surrounded with " character all " characters must be doubled
                data = string.Format("\"{0}\"", data);
            }
            return data;
        }

        /// <summary>
        /// CSV, TXT
        /// </summary>
        private static string CreateTextFileWithTableEntities(Database db, IEnumerable<ObjectId> objIds,ExportFileType type)
        {
            if (db == null || objIds == null)
                throw new ArgumentNullException();
            var resultFile = string.Empty;
            try
            {
                // TXT uses tab and Environment.NewLine. CSV uses the locale's list delimiter and a
                // bare "\n".
                var horDelimiter = (type == ExportFileType.TXT) ? "\t" : ExcelHelper.UserDefaultLocaleDelimiter();
                var vertDelimiter = (type == ExportFileType.TXT) ? Environment.NewLine : "\n";
                // GetTempFileName creates an empty file. Writing it through Encoding.UTF8 adds the
                // byte-order mark whose length ExportTable compares against.
                resultFile = Path.GetTempFileName();
                var sw = new StreamWriter(resultFile, false, Encoding.UTF8);

                var tableData = new StringBuilder();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objId in objIds)
                    {
                        // Erased ids are skipped rather than opened.
                        if (objId.IsErased)
                            continue;

                        // A direct cast throws for a non-table object. The catch below then makes
                        // the whole export return an empty string.
                        var table = (Autodesk.AutoCAD.DatabaseServices.Table)tr.GetObject(objId, OpenMode.ForRead);

                        if (table == null)
                            continue;

                        // Rows of all tables are appended back to back, with no separator between
                        // tables.
                        for (int row = table.Cells.TopRow; row <= table.Cells.BottomRow; row++)
                        {
                            for (int col = table.Cells.LeftColumn; col <= table.Cells.RightColumn; col++)
                            {
                                Cell cell = table.Cells[row, col];
                                // An empty cell still gets a separator, so the columns stay
                                // aligned.
                                if (cell.Contents == null || cell.Contents.Count == 0)
                                {
                                    // A separator goes after every cell except the last of its row.
                                    if (col != table.Cells.RightColumn)
                                        tableData.Append(horDelimiter);
                                    continue;
                                }

                                // Only the first content item of a cell is exported.
                                var cellData =cell.Contents[0].Value.ToString();
                                tableData.Append(VerifyData(cellData, (type == ExportFileType.TXT)));
                                if(col != table.Cells.RightColumn)
                                    tableData.Append(horDelimiter);
                            }
                            // The row terminator follows every row, including the last one.
                            tableData.Append(vertDelimiter);
                        }
                    }
                }

                sw.Write(tableData.ToString());
                sw.Close();
            }
            catch (Exception)
            {
                // ExportTable treats this empty string as failure and logs an error.
                return string.Empty;
            }

            return resultFile;
        }
    }
}
