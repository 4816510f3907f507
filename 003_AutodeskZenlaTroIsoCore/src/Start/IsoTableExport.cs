using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;
using Autodesk.ZenlaTro.Iso.Data;
using DbTable = Autodesk.AutoCAD.DatabaseServices.Table;
using IsoTable = Autodesk.ZenlaTro.Iso.Data.Table;

namespace Autodesk.ZenlaTro.Iso.IO
{
    /// <summary>
    /// Writes the aggregated lists of one drawing model (IsoModel.AggregatedLists) to files. For every
    /// enabled table type whose scheme sets ExportToFile.Export, the linked list goes into a table
    /// entity of a drawing database (a header row with the column names, then one row per list row in
    /// the list's order) and Data.Table.ExportTable writes it as the scheme's file type, named by
    /// Data.Table.GetExportFileName after the drawing. A list without rows gives no table entity, so
    /// its file is written (empty) only with ForceExportOnEmptyData.
    /// </summary>
    internal static class IsoTableExport
    {
        /// <returns>The files written.</returns>
        public static IEnumerable<string> Write(IsoModel model, string folder, string drawingName, ILogger log)
        {
            IsoConfigDefinition config = model.Controller.Config.Settings;
            List<string> files = new List<string>();
            foreach (IsoTableType type in config.Table.TableTypes.Where(t => t.Enabled).OrderBy(t => t.Order))
            {
                TableScheme scheme = config.Table.TableSchemes.FirstOrDefault(s => String.Compare(s.Name, type.SchemeName, true) == 0);
                if (scheme == null || scheme.ExportToFile == null || !scheme.ExportToFile.Export) continue;
                IsoDataListConfig listConfig = Util.OnTableTypeFindDataListConfig(config, type.Name);
                System.Data.DataTable list;
                if (listConfig == null || !model.AggregatedLists.TryGetValue(listConfig, out list)) continue;

                string file = IsoTable.GetExportFileName(scheme, folder, drawingName);
                using (Database db = new Database(true, true))
                {
                    List<ObjectId> ids = new List<ObjectId>();
                    if (list.Rows.Count != 0) ids.Add(AddTable(db, list, Columns(listConfig, list)));
                    if (IsoTable.ExportTable(db, ids, scheme.ExportToFile.ExportFileType, file, scheme.ExportToFile.ForceExportOnEmptyData, log)
                        && File.Exists(file))
                        files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// The list's index column (when it has one), the columns its tables group by, then Quantity;
        /// each once and only where the list has it.
        /// </summary>
        private static string[] Columns(IsoDataListConfig config, System.Data.DataTable list)
        {
            IEnumerable<string> names = config.Tables.SelectMany(t => t.Columns.Select(c => c.Name));
            if (config.Index != null && !String.IsNullOrEmpty(config.Index.Name)) names = new[] { config.Index.Name }.Concat(names);
            return names.Concat(new[] { DataService.Quantity }).Where(list.Columns.Contains).Distinct().ToArray();
        }

        private static ObjectId AddTable(Database db, System.Data.DataTable list, string[] columns)
        {
            DbTable table = new DbTable();
            table.SetSize(list.Rows.Count + 1, columns.Length);
            for (int col = 0; col < columns.Length; col++)
            {
                table.Cells[0, col].Value = columns[col];
                for (int row = 0; row < list.Rows.Count; row++)
                {
                    object value = list.Rows[row][columns[col]];
                    if (value != DBNull.Value) table.Cells[row + 1, col].Value = value;
                }
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                ObjectId id = space.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();
                return id;
            }
        }
    }
}
