/*
 * Turns an IsoModel into ADO.NET DataTables for its bill-of-material style lists.
 * BuildComponentsTable writes one row per filtered component, with fixed standard columns, a
 * string column for each component or material attribute, and END1, END2… connection types; it
 * also copies row values back into component attributes. BuildAggregatedLists reads the
 * PipingComponents table of isomodel.Data (which uses the columns BuildComponentsTable creates)
 * for each enabled data list. It filters, groups and sums that table, may reorder cut-piece and
 * weld lists by walking the model's connectivity, and gives each row an Index and an optional
 * formatted index string. The static _dictTapConnectionInfo, keyed by line number, changes
 * reported pipe lengths. _tableLastIndices, updated only while UpdateLastIndex is true, carries
 * continuous numbering from one build to the next. SetPipeEndConditions, a separate step, sets the
 * connection type on each pipe end through a configured map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ZenlaTro.Iso.Config;
using Autodesk.ZenlaTro.Iso.Data;
using Autodesk.ZenlaTro.Iso.Properties;

namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// _log, Controller and VerifyInitialized used throughout are inherited from ControlledService;
    /// instance methods need them, while most helpers are static and take a logger or model
    /// explicitly.
    /// </summary>
    public class DataService : ControlledService
    {
        /// <summary>
        /// Tap data for one point. Lengths are worked out from _ptWeld, _ptEndUnchanged and
        /// _idSollevik.
        /// </summary>
        public struct TapConnectionInfo
        {
            /// <summary>
            /// Within this class only _idSollevik, _ptWeld and _ptEndUnchanged are read; the other
            /// fields are stored but not consulted here.
            /// </summary>
            public long _idMainPart;
            public int _idxDynamicPort;
            public long _idWeld;
            public long _idSollevik;
            public Point3d _ptEndUnchanged;
            public Point3d _ptIntersect;
            public Point3d _ptWeld;

            public TapConnectionInfo(long idMainPart, int idxDynamicPort, long idWeld, long idSollevik,
                Point3d ptEndUnchanged, Point3d ptIntersect, Point3d ptWeld)
            {
                _idMainPart = idMainPart;
                _idxDynamicPort = idxDynamicPort;
                _idWeld = idWeld;
                _idSollevik = idSollevik;
                _ptEndUnchanged = ptEndUnchanged;
                _ptIntersect = ptIntersect;
                _ptWeld = ptWeld;
            }
        }

        /// <summary>
        /// Every column name is the text of a DataColumns member, so it matches an entry in
        /// _systemColumns; note that some differ from the field name, e.g. Group is "GroupHeader",
        /// Exists is "Existing" and Scheme is "SchemeName".
        /// </summary>
        public static readonly string Id = DataColumns.Id.ToString();
        public static readonly string Length = DataColumns.Length.ToString();
        public static readonly string Count = DataColumns.Count.ToString();
        public static readonly string Quantity = DataColumns.Quantity.ToString();
        public static readonly string Group = DataColumns.GroupHeader.ToString();
        public static readonly string Index = DataColumns.Index.ToString();
        public static readonly string Code = DataColumns.Code.ToString();
        public static readonly string Type = DataColumns.Type.ToString();
        public static readonly string Size = DataColumns.Size.ToString();
        public static readonly string ConnectionSize = DataColumns.ConnectionSize.ToString();
        public static readonly string Exists = DataColumns.Existing.ToString();
        public static readonly string Offset = DataColumns.Offset.ToString();
        public static readonly string Scheme = DataColumns.SchemeName.ToString();
        public static readonly string MeasurementColumnNames = DataColumns.MeasurementColumnNames.ToString();

        public static readonly string HasInsulation = DataColumns.HasInsulation.ToString();

        public static readonly string SymbolName = DataColumns.SymbolName.ToString();
        public static readonly string NonReporting = DataColumns.NonReporting.ToString();
        public static readonly string Weight = DataColumns.Weight.ToString();

        /// <summary>
        /// Last index handed out per data list config when continuous indexing is on, so the next
        /// build of the same list continues numbering instead of restarting at 1.
        /// </summary>
        private Dictionary<IsoDataListConfig, long> _tableLastIndices;

        /// <summary>
        /// After this, the next continuous-index build of every list starts again from its normal
        /// seed, because GetIndexOffset returns 0 for configs it has not seen.
        /// </summary>
        public void ResetTableLastIndices()
        {
            this._tableLastIndices.Clear();
        }

        /// <summary>
        /// While false, BuildTable still applies stored offsets but does not advance them, so
        /// rebuilding the same list gives the same numbers.
        /// </summary>
        private bool bUpdateLastIndex;

        /// <summary>
        /// Each operand is wrapped in parentheses so that AND/OR inside a configured filter keeps
        /// its own precedence when combined.
        /// </summary>
        private const string EXPR1_AND_EXPR2 = "({0}) AND ({1})";
        private const string EXPR1_OR_EXPR2 = "({0}) OR ({1})";

        private const string REPORTING_EXPR = "NonReporting <> TRUE";
        /// <summary>
        /// DataView filter syntax needs square brackets because the column name contains hyphens.
        /// </summary>
        private const string PULLEDPIPE_EXPR = "[PULLEDPIPE-ID] IS NOT NULL";
        private const string PULLEDPIPE_ID = "PULLEDPIPE-ID";
        private const string PULLEDPIPE_START = "PULLEDPIPE-START";
        private const string PULLEDPIPE_END = "PULLEDPIPE-END";

        /// <summary>
        /// Names of all DataColumns members; AddColumns and AddMaterialsColumns skip attributes
        /// with these names so component data cannot replace the standard columns.
        /// </summary>
        private static readonly HashSet<string> _systemColumns;
        
        /// <summary>
        /// Static and public, so its contents are shared by every DataService and outlive any
        /// single build; lookups go first by isomodel.LineNumber and then scan the inner values,
        /// using an entry only when exactly one names the component as _idSollevik.
        /// </summary>
        public static Dictionary<string, Dictionary<Point3d, TapConnectionInfo>> _dictTapConnectionInfo =
            new Dictionary<string, Dictionary<Point3d, TapConnectionInfo>>();

        /// <summary>
        /// Filled once per AppDomain from the enum, before any instance can call AddColumns.
        /// </summary>
        static DataService()
        {
            _systemColumns = new HashSet<string>(Enum.GetNames(typeof(DataColumns)));
        }

        public DataService(Controller controller) : base(controller)
        {
            this._tableLastIndices = new Dictionary<IsoDataListConfig, long>();
        }

        /// <summary>
        /// Controls whether BuildTable records the new last index for continuous-index lists.
        /// </summary>
        public bool UpdateLastIndex
        {
            get { return bUpdateLastIndex; }
            set { bUpdateLastIndex = value; }
        }

        /// <summary>
        /// Picks the data lists linked to enabled table types, in ascending table-type Order. For
        /// example, if table types "B" (Order 1) and "A" (Order 2) link to lists "ListB" and
        /// "ListA", the result is ListB, ListA. A table type with no link, with an unknown list
        /// name, or disabled is dropped; a list linked from two enabled types appears twice.
        /// </summary>
        private static IEnumerable<IsoDataListConfig> GetEnabledDataLists(IsoTableConfig config, IEnumerable<IsoDataListConfig> lists)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (lists == null)
            {
                throw new ArgumentNullException("lists");
            }

            // An empty list set returns an empty array before the link dictionary is built.
            if (lists.Count() == 0)
            {
                return new IsoDataListConfig[0];
            }

            // StringDictionary keys are case-insensitive, so table names match links regardless of
            // case; if two links name the same table, the later one wins.
            StringDictionary tableDataLinks = new StringDictionary();

            foreach (IsoTableDataLink dataLink in config.DataLinks)
            {
                tableDataLinks[dataLink.TableName] = dataLink.DataListName;
            }

            List<IsoDataListConfig> result = new List<IsoDataListConfig>();

            foreach (IsoTableType tableType in config.TableTypes.OrderBy((t) => t.Order))
            {
                // The StringDictionary indexer returns null for a table type that has no link,
                // which the next check skips.
                string listName = tableDataLinks[tableType.Name];

                if (!string.IsNullOrEmpty(listName))
                {
                    // List names are matched case-insensitively, and the first match is taken if
                    // several configs share a name.
                    IsoDataListConfig listConfig = lists.FirstOrDefault((dl) => string.Compare(dl.Name, listName, StringComparison.OrdinalIgnoreCase) == 0);

                    if (listConfig != null && tableType.Enabled)
                    {
                        result.Add(listConfig);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 为给定模型的所有配置的聚合物料清单创建表。
        /// </summary>
        /// <param name="isomodel">分配到应被创建的相应表中的数据。</param>
        public IDictionary<IsoDataListConfig, DataTable> BuildAggregatedLists(IsoModel isomodel)
        {
            if (isomodel == null)
            {
                // A null model is an argument error, but a model without a DataSet is treated as
                // the caller using it too early.
                throw new ArgumentNullException();
            }

            if (isomodel.Data == null)
            {
                throw new InvalidOperationException();
            }

            // Shared by all lists in this call and keyed by index name, so lists with the same
            // index name number on from each other: if list A ends at Index 12, a later list B
            // with the same name starts at 13.
            Dictionary<string, long> lastUsedIndexDict = new Dictionary<string, long>();
            Dictionary<IsoDataListConfig, DataTable> result = new Dictionary<IsoDataListConfig, DataTable>();

            IsoConfigDefinition config = isomodel.Controller.Config.Settings;
            // Lists come back in table order, and that order decides which list gets the lower
            // numbers when lists share an index name.
            IEnumerable<IsoDataListConfig> listConfigs = GetEnabledDataLists(config.Table, config.Data.AggregatedLists);

            foreach (IsoDataListConfig listConfig in listConfigs)
            {
                // A list without a name is skipped with a warning rather than stopping the other
                // lists.
                if (string.IsNullOrEmpty(listConfig.Name))
                {
                    _log.Message(LogLevel.Warn, Resources.MissingConfigName);
                    continue;
                }
                DataTable table = BuildTable(isomodel, listConfig, lastUsedIndexDict);

                if (table != null)
                {
                    // The debug dump file name joins the DataSet name and table name, with
                    // characters not allowed in file names removed; any failure writing it is
                    // ignored so the lists are still returned.
                    if (Controller.EnableDebugOutput)
                    {
                        try
                        {
                            string file = string.Format("{0}.{1}.list.xml", isomodel.Data.DataSetName, table.TableName);
                            table.WriteXml(Util.RemoveInvalidFileNameChars(file));
                        }
                        catch
                        {
                            // Eat the error
                        }
                    }

                    // Lists that produced no table (no sub-tables, or no matching rows) are left
                    // out of the result.
                    result[listConfig] = table;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the stored last index for this config, or 0 when nothing has been recorded yet
        /// or after ResetTableLastIndices.
        /// </summary>
        private long GetIndexOffset(IsoDataListConfig config)
        {
            if (!_tableLastIndices.ContainsKey(config))
            {
                return 0;
            }
            else
            {
                return _tableLastIndices[config];
            }
        }

        /// <summary>
        /// Builds one list: creates an auto-increment Index column seeded from earlier lists and
        /// the continuous offset, merges one aggregated sub-table per component config, lets
        /// SortTable renumber cut-piece or weld lists, then records the highest Index and fills the
        /// index-name column.
        /// </summary>
        private DataTable BuildTable(IsoModel isomodel, IsoDataListConfig config, Dictionary<string, long> lastUsedIndexDict)
        {
            // A list with no component tables yields null, which BuildAggregatedLists drops.
            if ((config.Tables == null) || (config.Tables.Count() == 0))
            {
                return null;
            }

            DataTable result = new DataTable(config.Name);

            // An empty index name means no index-name column is added and nothing is recorded in
            // lastUsedIndexDict.
            string indexName = config.Index == null || String.IsNullOrEmpty(config.Index.Name) ? String.Empty : config.Index.Name;
            long seed = 1;

            // Find the last used index for the config's index name
            if (lastUsedIndexDict.ContainsKey(indexName))
            {
                // Example: an earlier list with the same index name reached 7, so this list's seed
                // becomes 8.
                seed = lastUsedIndexDict[indexName] + 1;
            }

            long indexOffset = 0;
            // The stored offset is used only when numbering comes from this code (not
            // ModelSpecified) and ContinuousIndexing is on.
            if (config.Index != null && !config.Index.ModelSpecified && config.Index.ContinuousIndexing)
            {
                indexOffset = GetIndexOffset(config);
            }

            // Example: seed 8 plus a stored offset of 20 makes the first row's Index 28.
            seed = seed + indexOffset;
            // The Index column is unique, non-null and counts up by 1 from the seed, so each row
            // added to the table takes the next number in turn.
            DataColumn indexColumn = new DataColumn(Index, typeof(long));
            indexColumn.Unique = true;
            indexColumn.AllowDBNull = false;
            indexColumn.AutoIncrement = true;
            indexColumn.AutoIncrementSeed = seed;
            indexColumn.AutoIncrementStep = 1;

            result.Columns.Add(indexColumn);

            /*******************************
            * Build the components with
            * reporting turned on.
            ********************************/
            string componentsFilter = null;

            // When themes are honoured, rows flagged NonReporting are excluded; a composite list
            // also ANDs its own row filter. With IgnoreThemes set, componentsFilter stays null and
            // each sub-table uses only its own filter.
            if (!config.IgnoreThemes)
            {
                componentsFilter = "NonReporting"+" <> TRUE";

                // 条件标签过滤器
                if (config is IsoCompositeDataListConfig)
                {
                    if ((config.RowFilter != null) && (!string.IsNullOrEmpty(config.RowFilter.Filter)))
                    {
                        componentsFilter = string.Format("({0}) AND ({1})", componentsFilter, config.RowFilter.Filter);
                    }
                }
            }

            /*******************************
            * Get the table containing the 
            * aggregated rows of items in 
            * the list.
            ********************************/

            /* 
             *  Process tables in the list
             */
            HashSet<long> processedIds = config.AllowDuplicates ? null : new HashSet<long>();

            // Unless AllowDuplicates is set, processedIds is shared by all sub-tables, so a
            // component taken by an earlier sub-table is left out of later ones; with null,
            // BuildSubTable uses a fresh set per sub-table.
            foreach (IsoGeneralDataListConfig componentConfig in config.Tables)
            {
                DataTable componentTable = BuildSubTable(isomodel, componentsFilter, componentConfig, processedIds, _log);

                if (componentTable != null)
                {
                    // MissingSchemaAction.Add adds to the result any column a sub-table has and
                    // the result lacks, so sub-tables with different attribute columns can be
                    // merged.
                    result.Merge(componentTable, false, MissingSchemaAction.Add);
                }
            }

            // 分类
            result = SortTable(isomodel, result, config, seed, componentsFilter, _log);

            // SortTable returns null only for a null model, table or config; otherwise it returns
            // a table even when sorting fails.
            if (result == null)
            {
                return null;
            }

            
            // 分配给定配置的索引名称的最后使用的索引。
            if (!(string.IsNullOrEmpty(indexName)))
            {
                // The highest Index, not the row count, is recorded, so the next list with this
                // index name starts after it even if SortTable renumbered the rows.
                if (result.Rows.Count != 0)
                {
                    lastUsedIndexDict[indexName] = result.AsEnumerable().Max((r) => r.Field<long>(Index));
                }

                // Before this point the index-name column exists only if merged component data
                // brought it; SortTable relies on that.
                if (!(result.Columns.Contains(indexName)))
                {
                    result.Columns.Add(indexName, typeof(string));
                }

                // With ModelSpecified, the index-name values already in the rows are kept and only
                // the numeric Index is generated here.
                if (!(config.Index.ModelSpecified))
                {
                    foreach (DataRow row in result.Rows)
                    {
                        // Each row's numeric Index is turned into display text by FormatIndex
                        // using this list's index settings.
                        row[indexName] = FormatIndex((long)row[Index], config.Index);
                    }
                }
            }

            if (config.Index != null && !config.Index.ModelSpecified && config.Index.ContinuousIndexing)
            {
                if (bUpdateLastIndex == true)
                {
                    // Example: offset 20 and 5 rows store 25, so the next build of this list
                    // starts at seed plus 25.
                    long lastIndex = indexOffset + result.Rows.Count;
                    UpdateTableLastIndex(config, lastIndex);
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts or replaces the stored last index for the config.
        /// </summary>
        private void UpdateTableLastIndex(IsoDataListConfig config, long newLastIndex)
        {
            if (_tableLastIndices.ContainsKey(config))
            {
                _tableLastIndices[config] = newLastIndex;
            }
            else
            {
                _tableLastIndices.Add(config, newLastIndex);
            }
        }

        /// <summary>
        /// Combines the theme filter with the sub-table's own filter; e.g. "NonReporting &lt;&gt;
        /// TRUE" and "Type = 'Pipe'" give "(NonReporting &lt;&gt; TRUE) AND (Type = 'Pipe')". With
        /// no theme filter the sub-table filter is used alone. config.RowFilter must not be null.
        /// </summary>
        private static string BuildRowFilter(IsoDataListConfig config, string componentsFilter)
        {
            if (!string.IsNullOrEmpty(componentsFilter))
            {
                return string.Format("({0}) AND ({1})", componentsFilter, config.RowFilter.Filter);
            }
            return config.RowFilter.Filter;
        }

        /// <summary>
        /// Filters the PipingComponents table for one sub-table config, groups rows on the config's
        /// columns, and writes one aggregate row per group (more for weld duplicates) with counts,
        /// summed lengths, quantities and weights, and delimited text values. Component ids used
        /// here are added to the processed set.
        /// </summary>
        private static DataTable BuildSubTable(IsoModel isomodel, string componentsFilter, IsoGeneralDataListConfig config, HashSet<long> processed, ILogger log)
        {
            // The source is always the PipingComponents table of the model's DataSet, not the flat
            // table passed around elsewhere.
            DataTable components = isomodel.Data.Tables[DataTables.PipingComponents.ToString()];

            // A failed or empty query gives null, which BuildTable treats as "nothing to merge".
            string compConfigFilter = BuildRowFilter(config, componentsFilter);
            DataTable table = ExecuteQuery(components, compConfigFilter, (string)config.Sort, log);

            if (table == null)
            {
                return null ;                   
            }

            bool hasPulledPipeColumn = false;
            // The Type comparison ignores case, so "pipe" and "PIPE" also count as pipe rows.
            bool hasPipeRow = table.AsEnumerable().Any((c) => String.Compare(c.Field<string>(DataService.Type), "Pipe", true) == 0);
            if (hasPipeRow)
            {
                // If any non-continuation component carries a PULLEDPIPE-ID attribute, the query
                // is widened with OR so that rows with a pulled-pipe id are included whatever the
                // rest of the filter says, and the query is run again.
                hasPulledPipeColumn = isomodel.Components.Any((c) => c.Model.Attributes.AllKeys.Contains(PULLEDPIPE_ID) && !(Util.IsContinuationComponent(c)));
                
                if (hasPulledPipeColumn)
                {
                    compConfigFilter = string.Format(EXPR1_OR_EXPR2, compConfigFilter, PULLEDPIPE_EXPR);
                    table = ExecuteQuery(components, compConfigFilter, (string)config.Sort, log);
                    if (table == null)
                    {
                        return null;
                    }
                }
            }

            // Without a shared set a local one is used, so the Id check below still works for this
            // sub-table alone.
            if (processed == null)
            {
                processed = new HashSet<long>();
            }

            /*******************************
                * Select the filtered subset of 
                * columns to use for grouping 
                * components into their 
                * aggregate rows.
                ********************************/
            IEnumerable<string> groupBy = config.Columns.Select((t) => t.Name).Where((column) => components.Columns.Contains(column));

            /*******************************
             * Group the row based on the columns 
             * specified. If no column groupings is 
             * specified, create an aggregate row for
             * every item in the table.
             ********************************/
            var rows = table.AsEnumerable().Where((r) => !(processed.Contains(r.Field<long>(DataService.Id))));
            // The group key is the list of text values of the group-by columns, compared element
            // by element; group-by columns missing from PipingComponents are ignored. With no
            // group-by columns, FieldSelector gives each row its own key. GroupBy reads all rows
            // before yielding the first group, so ids added to processed inside the loop below do
            // not drop rows from this sub-table's groups.
            var items = rows.GroupBy((row) => FieldSelector(row, groupBy), EnumerableComparer<string>.Default);
            // For cut-piece lists with pulled pipe, ordinary rows group on the configured columns
            // while rows with a PULLEDPIPE-ID group on that id alone, so all segments of one
            // pulled pipe make a single aggregate row; Union keeps the groups of both sets.
            if (config.Index.Name == "CutPieceNumber" && hasPulledPipeColumn == true)
            {
                items = rows.Where((row) => row.Field<string>(PULLEDPIPE_ID) == null).GroupBy((row) => FieldSelector(row, groupBy), EnumerableComparer<string>.Default);
                var items2 = rows.Where((row) => row.Field<string>(PULLEDPIPE_ID) != null).GroupBy((row) => new string[] { row.Field<string>(PULLEDPIPE_ID) }, EnumerableComparer<string>.Default);
                items = items.Union(items2);
            }
            // No groups means null, so the sub-table is not merged.
            if (items.Count() == 0)
            {
                return null;
            }

            /*******************************
             * Get the measurement system 
             * related services.
             ********************************/
            MeasurementSystems measurements = isomodel.Units;
            SymbolService symbols = isomodel.Controller.Symbol;
            IsoUnitsConfig unitsConfig = isomodel.Controller.Config.Settings.Units;

            // The aggregate table's schema is built once per sub-table, from the group-by columns
            // and every PipingComponents column.
            DataTable results = CreateAggregateTableSchema(config.Name, components, groupBy);

            foreach (IGrouping<IEnumerable<string>, DataRow> itemGroup in (items))
            {
                // Usually 1; weld lists can repeat a group's row, and each copy later gets its own
                // Index when merged.
                int needMoreRow = GetWeldNeedMoreRows(isomodel, config, itemGroup);
                for (int i = 0; i < needMoreRow; i++)
                {

                    DataRow row = results.NewRow();
                    // The Group column holds the sub-table config's name, not the list name.
                    row[DataService.Group] = config.Name;

                    // Order matters: numeric aggregation first sets Count, Length, Quantity,
                    // Weight and the group-by columns; string aggregation then fills only columns
                    // still DBNull, so it never replaces those values; precision rounding runs
                    // last over the finished row.
                    AggregateNumericValues(row, itemGroup, measurements, unitsConfig, config.UseAlternateUnitsStyle, symbols, groupBy, isomodel);
                    AggregateStringValues(row, itemGroup, config.Delimiter, processed);
                    UpdateValuesByPrecision(config.Precisions, row);

                    results.Rows.Add(row);
                }
            }

            return results;
        }

        /// <summary>
        /// Only for lists whose index name is "WeldNumber": reads the first non-null
        /// DuplicateNumber value in the group and returns it as the row count. For example, "2"
        /// gives two rows. Text that does not parse gives 1, and a parsed 0 gives no row for the
        /// group.
        /// </summary>
        private static int GetWeldNeedMoreRows(IsoModel isomodel, IsoGeneralDataListConfig config, IGrouping<IEnumerable<string>, DataRow> itemGroup)
        {
            int needMoreRow = 1;
            if (config.Index.Name == "WeldNumber")
            {
                var duplicateNumberStrings = from a in (from r in itemGroup select new { r, value = r[Connector.DuplicateNumber] }) where a.value != null && !(a.value is System.DBNull) select a.value.ToString();
                string duplicateNumberString = duplicateNumberStrings.FirstOrDefault();
                if (!String.IsNullOrEmpty(duplicateNumberString))
                {
                    try
                    {
                        needMoreRow = int.Parse(duplicateNumberString);
                    }
                    catch (Exception)
                    {
                        needMoreRow = 1;
                    }
                }
            }
            return needMoreRow;
        }

        /// <summary>
        /// Rewrites every value that parses as a double and has a precision entry with the same
        /// column name as fixed-point text; e.g. Length "12.3456" with precision 2 becomes "12.35".
        /// Parsing uses the current culture, and columns without an entry are left alone.
        /// </summary>
        private static void UpdateValuesByPrecision(Collection<IsoPrecision> precisions, DataRow row)
        {
            if (precisions.Count() == 0)
            {
                return;
            }

            foreach (DataColumn column in row.Table.Columns)
            {
                string colName = column.ColumnName;

                if (row[colName] == DBNull.Value)
                {
                    continue;
                }

                double tSValue = 0;
                if (Double.TryParse(row[colName].ToString(), out tSValue))
                {
                    IsoPrecision precision = precisions.Where((s) => s.Name == colName).FirstOrDefault();

                    if (precision != null)
                    {
                        row[colName] = tSValue.ToString(String.Format("F{0}", precision.Precision));
                    }
                }
            }
        }

        /// <summary>
        /// Column order and types: Group (string) and Id (long[] of the grouped component ids)
        /// first, then the group-by columns, Count (int), Length and Quantity (strings, since they
        /// hold formatted values), then every other PipingComponents column as string. A name
        /// already added keeps its first type, so Id stays long[] and Count stays int.
        /// </summary>
        private static DataTable CreateAggregateTableSchema(string name, DataTable components, IEnumerable<string> groupBy)
        {
            DataTable result = new DataTable(name);

            //BOM 表里面统计的表头显示
            result.Columns.Add(DataService.Group, typeof(string));
            result.Columns.Add(DataService.Id, typeof(long[]));

            var keyColumns = groupBy.Select((column) => new { Name = column, Type = typeof(string) });

            var valueColumns = new[] {
                new { Name = DataService.Count, Type = typeof(int) }, 
                new { Name = DataService.Length, Type = typeof(string) }, 
                new { Name = DataService.Quantity, Type = typeof(string) }
            };

            var commonColumns = components.Columns.Cast<DataColumn>().Select((column) => new { Name = column.ColumnName, Type = typeof(string) });

            var columns = keyColumns.Concat(valueColumns).Concat(commonColumns);

            foreach (var column in columns)
            {
                if (!result.Columns.Contains(column.Name))
                {
                    result.Columns.Add(column.Name, column.Type);
                }
            }

            return result;
        }

        /// <summary>
        /// 执行特定数据表的数据视图查询。
        /// </summary>
        private static DataTable ExecuteQuery(DataTable table, string filterExpr, string sortExpr, ILogger log)
        {
            // An empty source table gives null before any filter is evaluated.
            if (table.Rows.Count == 0)
            {
                return null;
            }

            DataView view = null;

            try
            {
                // DataViewRowState.CurrentRows takes rows as they currently stand (added and
                // modified rows, but not deleted ones), and a filter or sort error lands in the
                // catch blocks below.
                view = new DataView(table, filterExpr, sortExpr, DataViewRowState.CurrentRows);
            }
            catch (EvaluateException)
            {
                /*******************************
                 * Eat the exception here
                 * because we just want to log
                 * the debug information.
                 ********************************/
                if (log != null)
                {
                    log.MessageFormat(LogLevel.Debug, Resources.InvalidFilter, filterExpr);
                }
            }
            catch (Exception ex)
            {
                /*******************************
                 * Eat the exception here
                 * because there may be other
                 * lists configured for this
                 * table.  We don't want to stop
                 * all the other lists configured
                 * for this table from being built.
                 ********************************/
                if (log != null)
                {
                    log.MessageFormat(LogLevel.Warn, Resources.InvalidFilter, filterExpr);
                    log.Message(LogLevel.Debug, ex);
                }
            }

            // A bad filter and a filter matching nothing both give null, so callers treat them
            // alike; a match is copied out with ToTable so later steps work on their own table.
            if (view == null || view.Count == 0)
            {
                return null;
            }

            return view.ToTable();
        }

        /// <summary>
        /// Only the data lists configured for the cut-piece and weld tables are reordered, with
        /// Pipe or Connector components as the order source; other lists come back unchanged. Any
        /// exception while sorting is logged and the unsorted table is returned.
        /// </summary>
        private static DataTable SortTable(IsoModel model, DataTable table, IsoDataListConfig config, long startIndex, string componentsFilter, ILogger log)
        {
            if (model == null || table == null || config == null)
            {
                return null;
            }

                // The initial value is replaced by NeedToSort through its out parameter.
                TableType tt = TableType.CutPieceList;
                if (!NeedToSort(model, config, out tt))
                {
                    return table;
                }

                try
                {
                    if (tt == TableType.CutPieceList)
                    {
                        return SortDataTable<Pipe>(table, model, config, startIndex, componentsFilter, log);
                    }
                    else if (tt == TableType.WeldList)
                    {
                        return SortDataTable<Connector>(table, model, config, startIndex, componentsFilter, log);
                    }
                    else
                    {
                        return table;
                    }
                }
                catch (Exception e)
                {
                    log.MessageFormat(LogLevel.Debug, "Failed to Sort DataTable inside Data Service:\n {0}", e.Message);
                    return table;
                }
        }

        /// <summary>
        /// Renumbers Index so that rows follow the connectivity walk from
        /// GetOrderedComponentsOfType: a row whose Id is the component at walk position p gets
        /// startIndex + p. When the order can't be matched one row to one component, the table
        /// keeps sequential numbers and an error is logged. The result is then sorted by Index, or
        /// by the index-name column if one exists.
        /// </summary>
        private static DataTable SortDataTable<T>(DataTable table, IsoModel model, IsoDataListConfig config, long startIndex, string componentsFilter, ILogger log)
        {
            if (model == null || table == null)
            {
                return table;
            }

            if (model.Components == null || model.Components.Count() == 0)
            {
                return table;
            }

            if (table.Rows.Count == 0)
            {
                return table;
            }

            List<IsoComponent> compList = new List<IsoComponent>();
            // Sorting needs exactly one row per ordered component; with aggregated rows or a walk
            // that missed filtered components, the table is returned as built and an error is
            // logged.
            if (!GetOrderedComponentsOfType<T>(model, compList, config, componentsFilter) || table.Rows.Count != compList.Count)
            {
                if (log != null)
                {
                    log.MessageFormat(LogLevel.Error, Resources.DataTableSortError);
                }

                return table;
            }

                if (!table.Columns.Contains(Index))
                {
                    return table;
                }

                // Uniqueness is switched off while rows go through the interim value 0 and new
                // positions, which would otherwise collide, and is restored afterwards.
                bool unique = table.Columns[Index].Unique;
                table.Columns[Index].Unique = false;
                
                HashSet<long> indexSet = new HashSet<long>();
                bool bErrorOccured = false;
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    DataRow row = table.Rows[r];
                    if (row.IsNull(Id) || row.IsNull(Index))
                    {
                        continue;
                    } 
                    
                    // Rows whose Id array does not hold exactly one id keep 0 as their Index.
                    row[Index] = 0L;

                    IEnumerable<long> ids = row[Id] as IEnumerable<long>;
                    if (ids != null && ids.Count() == 1)
                    {
                        long id = ids.First();
                        long index = startIndex;

                        // Example: with startIndex 1, the component at walk position 3 (counting
                        // from 0) gives Index 4; if no component matches, index ends at
                        // compList.Count + startIndex.
                        foreach (IsoComponent compId in compList)
                        {
                            if (compId.Id == id)
                            {
                                row[Index] = index.ToString();
                                break;
                            }

                            index += 1;
                        }

                        // An id not found in the walk, or two rows landing on the same position,
                        // makes the whole table fall back to sequential numbering in its current
                        // row order, and the loop stops.
                        if ((index >= compList.Count + startIndex) || indexSet.Contains(index))
                        {
                            ResetIndices(table, startIndex);

                            if (log != null)
                            {
                                log.MessageFormat(LogLevel.Error, Resources.DataTableSortError);
                            }
                            break;
                        }

                        // bErrorOccured becomes true once some row takes startIndex, i.e. the
                        // walk's first component is present; if no row does, the table is
                        // renumbered sequentially below and an error is logged.
                        if (!bErrorOccured && index == startIndex)
                        {
                            bErrorOccured = true;
                        }

                        indexSet.Add(index);
                    }
                }

                if (!bErrorOccured)
                {
                    ResetIndices(table, startIndex);

                    if (log != null)
                    {
                        log.MessageFormat(LogLevel.Error, Resources.DataTableSortError);
                    }
                }
                    
                table.Columns[Index].Unique = unique;

            DataView view = table.DefaultView;
            string tempIndexName = config.Index == null || String.IsNullOrEmpty(config.Index.Name) ? String.Empty : config.Index.Name;

            // With no index-name column, rows are ordered by the numeric Index and a new table is
            // returned.
            if (String.IsNullOrEmpty(tempIndexName) || !table.Columns.Contains(tempIndexName))
            {
                view.Sort = string.Format("{0} ASC", Index);
                return view.ToTable();
            }

            // The index-name column is sorted as integers, with empty values treated as -1 so they
            // come first.
            return SortTableColumnHelper<int>(table, tempIndexName, o => Int32.Parse(o), str => String.IsNullOrEmpty(str), -1);
        }

        /// <summary>
        /// Sorts a copy through a typed helper column named "&lt;key&gt;SortHelper", which stays in
        /// the returned table. If any value neither converts nor passes the checker, it falls back
        /// to sorting the original table by the raw text column; as text, "10" sorts before "9".
        /// </summary>
        private static DataTable SortTableColumnHelper<T>(DataTable table, string sortingKey, Converter<string, T> converter, Func<string, bool> checker, T defaultValue)
        {
            using (DataTable copy = table.Copy())
            {
                string tempKey = string.Format("{0}SortHelper", sortingKey);
                copy.Columns.Add(tempKey, typeof(T));
                foreach (DataRow row in copy.Rows)
                {
                    string sortingItem = row[sortingKey].ToString();
                    try
                    {
                        T tempItem = converter(sortingItem);
                        row[tempKey] = tempItem;
                        continue;
                    }
                    catch
                    {
                        if (checker(sortingItem))
                        {
                            row[tempKey] = defaultValue;
                            continue;
                        }
                    }

                    DataView tempView = table.DefaultView;
                    tempView.Sort = string.Format("{0} ASC", sortingKey);
                    return tempView.ToTable();
                }

                DataView view = copy.DefaultView;
                view.Sort = string.Format("{0} ASC", tempKey);
                return view.ToTable();
            }
        }

        /// <summary>
        /// Numbers every row with a non-null Index sequentially from startIndex in current row
        /// order; e.g. three rows and startIndex 5 give 5, 6, 7.
        /// </summary>
        private static void ResetIndices(DataTable table, long startIndex)
        {
            for (int r = 0; r < table.Rows.Count; r++)
            {
                DataRow row = table.Rows[r];
                if (row.IsNull(Index))
                {
                    continue;
                }

                row[Index] = startIndex++;
            }
        }

        /// <summary>
        /// Fills compList with type-T components in connectivity order and keeps only those the
        /// list's combined row filter accepts. Returns true when that filtered set has exactly as
        /// many members as the ones kept, which SortDataTable requires before renumbering.
        /// </summary>
        private static bool GetOrderedComponentsOfType<T>(IsoModel model, List<IsoComponent> compList, IsoDataListConfig config, string componentsFilter)
        {
            if (model == null || model.Components.Count() == 0)
            {
                return false;
            }

            // The walk starts at an end connection if there is one, else at a component with
            // exactly one ConnectsTo neighbour (an open end of the run), else at the first
            // component.
            IsoComponent root = model.Components.FirstOrDefault((c) => c.Model is EndConnection);
            if (root == null)
            {
                root = model.Components.FirstOrDefault((c) => model.FindRelated(RelationType.ConnectsTo, c).Count() == 1);
            }

            if (root == null)
            {
                root = model.Components.First();
            }

            HashSet<Relation<IsoComponent>> processed = new HashSet<Relation<IsoComponent>>();
            GetOrderedComponentsOfType<T>(model, root, processed, compList);

            // 记录列表配置行过滤器字符串并转换列表中的组件以符合列表的行过滤。
            // The FilterComponents method uses the whole PipingComponent
            // table to create its row filter.

            string backup = config.RowFilter.Filter;
            // FilterComponents takes an IsoRowFilter, so the shared config's filter is swapped for
            // the theme-plus-list filter for this call and put back right after.
            config.RowFilter.Filter = BuildRowFilter(config, componentsFilter);

            IEnumerable<IsoComponent> filteredComps = model.FilterComponents(config.RowFilter);
            // compList keeps walk order; only components the filter rejects are removed.
            List<IsoComponent> check = compList.Where((c) => filteredComps.Contains(c)).ToList();

            // 恢复配置参数行过滤器字符串。
            config.RowFilter.Filter = backup;

            // 将过滤的组件替换为列表中的所有组件以进行数据行遍历。
            compList.Clear();
            compList.AddRange(check);          

            /*******************************
             * Return the result.
             ********************************/
            return filteredComps.Count() == compList.Count;
        }

        /// <summary>
        /// Depth-first walk over ConnectsTo relations. A component is kept only if it is of type T,
        /// is not an end connection, is not already listed, and is a non-continuation, non-existing
        /// PipeRunComponent. Each relation is recorded as processed so the walk does not go back
        /// along it.
        /// </summary>
        private static void GetOrderedComponentsOfType<T>(IsoModel model, IsoComponent isocomp, HashSet<Relation<IsoComponent>> processed, List<IsoComponent> compList)
        {
            if (isocomp.Model is T && !(Util.IsEndConnection(isocomp.Model)) && !compList.Contains(isocomp))
            {
                PipeRunComponent pipe = isocomp.Model as PipeRunComponent;
                if (pipe != null && (!pipe.Continuation && !pipe.Existing))
                {
                    compList.Add(isocomp);
                }
            }

            var rels = model.FindRelations(RelationType.ConnectsTo, isocomp).Except(processed);
            foreach (Relation<IsoComponent> rel in rels)
            {
                // Relations are undirected here; the neighbour is whichever end is not the current
                // component, compared by reference.
                var other = ((object)isocomp == (object)rel.Source ? rel.Target : rel.Source);
                processed.Add(rel);

                GetOrderedComponentsOfType<T>(model, other, processed, compList);
            }
        }

        /// <summary>
        /// Compares by reference against the data list configured for the cut-piece and weld
        /// tables; the object casts force reference comparison whatever equality IsoDataListConfig
        /// defines. For other lists tt is set but ignored because false is returned.
        /// </summary>
        private static bool NeedToSort(IsoModel model, IsoDataListConfig list, out TableType tt)
        {
            IsoConfigDefinition config = model.Controller.Config.Settings;

            if ((object)list == (object)(Util.OnTableTypeFindDataListConfig(config, TableType.CutPieceList)))
            {
                tt = TableType.CutPieceList;
                return true;
            }

            if ((object)list == (object)(Util.OnTableTypeFindDataListConfig(config, TableType.WeldList)))
            {
                tt = TableType.WeldList;
                return true;
            }

            tt = TableType.CutPieceList;
            return false;
        }

        /// <summary>
        /// Stores the group's distinct component ids as a long[] in Id, adds them to processed when
        /// a set is given, then fills each still-empty string (or object) column with the group's
        /// distinct non-null values joined by the delimiter; e.g. "A", "B", "A" with ", " gives "A,
        /// B".
        /// </summary>
        private static void AggregateStringValues(DataRow row, IGrouping<IEnumerable<string>, DataRow> itemGroup, string delimiter, HashSet<long> processed)
        {
            HashSet<long> ids = new HashSet<long>();

            foreach (DataRow item in itemGroup)
            {
                ids.Add(item.Field<long>(DataService.Id));
            }

            row[DataService.Id] = ids.ToArray();

            if (processed != null)
            {
                foreach (long id in ids)
                {
                    processed.Add(id);
                }
            }

            DataTable table = row.Table;

            foreach (DataColumn column in table.Columns)
            {
                string colName = column.ColumnName;

                if (row[colName] == DBNull.Value && table.Columns[colName].DataType.IsAssignableFrom(typeof(string)))
                {
                    var rowValues = from a in (from r in itemGroup select new { r, value = r[colName] }) where a.value != null && !(a.value is System.DBNull) select a.value.ToString();

                    if (rowValues.Count() != 0)
                    {
                        row[colName] = rowValues.Distinct().Aggregate((str, t) => str + delimiter + t);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the raw sum, the display text and a numeric value. If the column is listed as a
        /// measurement column, the text comes from Util.FormatMeasurement and the number from
        /// Util.FormatLengthMeasurement; otherwise both are the raw sum. For example, two bolt rows
        /// with Quantity 4 give 8, "8" and 8.
        /// </summary>
        private static Tuple<double, Tuple<string, double>> GenericCalcLen(IEnumerable<DataRow> itemGroup, IsoModel isoModel, IEnumerable<string> measurementColumns, MeasurementType type, MeasurementSystems measurements, IsoUnitsConfig unitsConfig, SymbolService symbols, string measurementColumn, Func<DataRow, IsoModel, double> sumFtr)
        {
            double sum = itemGroup.Sum((dr) => sumFtr.Invoke(dr, isoModel));
            string value = measurementColumns.Contains(measurementColumn) ? Util.FormatMeasurement(sum, type, unitsConfig, measurements, symbols) : sum.ToString();
            double quantityInMeter = measurementColumns.Contains(measurementColumn) ? Util.FormatLengthMeasurement(sum, type, unitsConfig, measurements, symbols, true) : sum;

            return new Tuple<double, Tuple<string, double>>(sum, new Tuple<string, double>(value, quantityInMeter));
        }

        /// <summary>
        /// Bends report their CutLength instead of the Length column; the component is found by
        /// scanning the model for the row's Id.
        /// </summary>
        private static double SumLength(DataRow dr, IsoModel isoModel)
        {
            IsoComponent isoComponentForPipe = isoModel.Components.FirstOrDefault((C) => C.Id == dr.Field<long>(DataService.Id));
            IBendComponent isoBend = isoComponentForPipe.Model as IBendComponent;
            if (isoBend == null)
            {
                return dr.Field<double>(DataService.Length);
            }
            else
            {
                return isoBend.CutLength;
            }
            
        }

        /// <summary>
        /// Only bends that belong to a pulled pipe use CutLength; every other row uses its Quantity
        /// column.
        /// </summary>
        private static double SumQuantity(DataRow dr, IsoModel isoModel)
        {
            IsoComponent isoComponentForPipe = isoModel.Components.FirstOrDefault((C) => C.Id == dr.Field<long>(DataService.Id));
            IBendComponent isoBend = isoComponentForPipe.Model as IBendComponent;
            if (isoBend != null && isoBend.PulledPipeId != null)
                return isoBend.CutLength;
            else
                return dr.Field<double>(DataService.Quantity);
        }

        private static void AggregateNumericValues(DataRow row, IGrouping<IEnumerable<string>, DataRow> itemGroup, MeasurementSystems measurements, IsoUnitsConfig unitsConfig, bool useAltUnitsStyle, SymbolService symbols, IEnumerable<string> groupBy, IsoModel isoModel)
        {
            // Measurement column names are combined across the group, so if any row lists
            // Quantity, the group's Quantity sum is formatted as a measurement.
            string[] itemMeasurements = itemGroup.SelectMany((r) => r.Field<string[]>(DataService.MeasurementColumnNames)).Distinct().ToArray();

            MeasurementType type = useAltUnitsStyle ? MeasurementType.PipeLengthAlt : MeasurementType.PipeLength;

            // Count is the number of component rows in the group, independent of any Quantity
            // values.
            row[DataService.Count] = itemGroup.Count();

            var length = GenericCalcLen(itemGroup, isoModel, itemMeasurements, type, measurements, unitsConfig, symbols, DataService.Length, SumLength);
            var sumLength = length.Item1;
            var value = length.Item2.Item1;
            row[DataService.Length] = value;
            var accLength = length.Item2.Item2;

            var quantity = GenericCalcLen(itemGroup, isoModel, itemMeasurements, type, measurements, unitsConfig, symbols, DataService.Quantity, SumQuantity);
            var sumQuantity = quantity.Item1;
            var quantityValue = quantity.Item2.Item1;
            row[DataService.Quantity] = quantityValue;
            var accQuantity = quantity.Item2.Item2;

            //CutPieceList need load cut length for table cutpice
            if (row.Table.Columns.Contains(DataService.PULLEDPIPE_ID) && row.Table.Columns.Contains("CutLength"))
            {
                row["CutLength"] = sumLength;
            }

            // Weight is left untouched when the table has no Weight column. A "Spools" table sums
            // per-row weights in HandleSpoolWeightInfo; other tables multiply a unit weight by
            // quantity or length in CalcWeightInfo.
            if (row.Table.Columns.Contains(DataService.Weight))
            {
                //This "if" is for Spools. Don't remove it
                if (!row.Table.TableName.Equals("Spools"))
                {
                    double totalWeight = 0;
                    // All rows of a group come from the same table, so this checks whether the
                    // query table has a PULLEDPIPE-ID column at all.
                    if (itemGroup.Any((dr) => dr.Table.Columns.Contains(DataService.PULLEDPIPE_ID)))
                    {
                        if (itemGroup.All((r) => r.Field<string>(DataService.PULLEDPIPE_ID) != null))
                        {
                            // When every row is pulled-pipe, each row gets its own length and
                            // quantity values using the next MeasurementType member, and its own
                            // unit weight; the results are summed, and type is set back afterwards
                            // for the spool branch.
                            type = type + 1;
                            foreach (DataRow dr in itemGroup)
                            {
                                DataRow[] rows = new[] { dr };
                                length = GenericCalcLen(rows, isoModel, itemMeasurements, type, measurements, unitsConfig, symbols, DataService.Length, SumLength);
                                var accLengthOne = length.Item2.Item2;

                                quantity = GenericCalcLen(rows, isoModel, itemMeasurements, type, measurements, unitsConfig, symbols, DataService.Quantity, SumQuantity);
                                var accQuantityOne = quantity.Item2.Item2;

                                var weight = CalcWeightInfo(dr, rows, accQuantityOne, accLengthOne, accQuantityOne, isoModel);
                                totalWeight += weight;
                            }
                            type = type - 1;
                        }
                        else
                        {
                            // A mixed or non-pulled group uses the group's first non-null unit
                            // weight with the group totals; the raw quantity sum is passed as the
                            // total quantity.
                            totalWeight = CalcWeightInfo(row, itemGroup, accQuantity, accLength, quantity.Item1, isoModel);
                        }
                    }
                    else
                    {
                        totalWeight = CalcWeightInfo(row, itemGroup, accQuantity, accLength, quantity.Item1, isoModel);
                    }

                    // A weight that Util.FuzzyZero treats as zero is shown as an empty cell rather
                    // than "0".
                    if (!Util.FuzzyZero(totalWeight))
                    {
                        row[DataService.Weight] = totalWeight.ToString();
                    }
                    else
                    {
                        row[DataService.Weight] = String.Empty;
                    }
                }
                else
                {
                    HandleSpoolWeightInfo(row, itemGroup, type, unitsConfig, measurements, symbols, isoModel);
                }
            }

            // String aggregation has not run yet, so the group-by columns are still null and get
            // the first row's value here; every row in the group has the same text for these
            // columns, and AggregateStringValues later skips them.
            DataRow singItemGroup = itemGroup.FirstOrDefault();
            foreach (string columnName in groupBy)
            {
                if (row[columnName] == DBNull.Value)
                {
                    row[columnName] = singItemGroup[columnName];
                }
            }
        }

        /// <summary>
        /// Unit weight is the first non-null Weight in the rows, parsed with the invariant culture.
        /// For a component row of a non-Pipe it is returned rounded to 2 decimals. Otherwise it is
        /// multiplied by a quantity chosen by table name, e.g. unit weight 2.5 in "Pipes" with
        /// length 4 gives 10. The result is 0 when the weight is missing, unparseable or fuzzily
        /// zero.
        /// </summary>
        private static double CalcWeightInfo(DataRow row, IEnumerable<DataRow> itemGroup, double quantityUnderUnit, double lengthUnderUnit, double totalQuantity, IsoModel isoModel)
        {
            var rowValues = from a in (from r in itemGroup select new { r, value = r[DataService.Weight] }) where a.value != null && !(a.value is System.DBNull) select a.value.ToString();
            string singleWeight = rowValues.FirstOrDefault();
            string weightValue = string.Empty;

            double ftWeight = 0;
            if (double.TryParse(singleWeight, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out ftWeight))
            {
                weightValue = Util.FuzzyZero(ftWeight) ? string.Empty : ftWeight.ToString();
            }

            // For aggregate rows Id is still DBNull here, because AggregateStringValues runs
            // later, so this branch only applies to component rows passed from the pulled-pipe
            // loop.
            if (row.Table.Columns.Contains(DataService.Id) && row[DataService.Id] != DBNull.Value)
            {
                long compId = row.Field<long>(DataService.Id);
                IsoComponent compForRow = isoModel.Components.Where(C => C.Id == compId).FirstOrDefault();
                if (compForRow != null && !(compForRow.Model is Pipe))
                {
                    double weight = Math.Round(ftWeight, 2);
                    return weight;
                }
            }

            double quantity = 0;
            string quantityString = String.Empty;
            // "PIPE" multiplies by the quantity value and "Pipes" by the length value, each only
            // if the row's matching text is non-empty; any other table uses the total quantity,
            // and "Dummy" just makes the text check pass.
            if (row.Table.TableName.Equals("PIPE"))
            {
                if (row.Table.Columns.Contains(DataService.Quantity))
                {
                    quantityString = row[DataService.Quantity].ToString().Trim();
                }
                quantity = quantityUnderUnit;
            }
            else if(row.Table.TableName.Equals("Pipes"))
            {
                if (row.Table.Columns.Contains(DataService.Length))
                {
                    quantityString = row[DataService.Length].ToString().Trim();
                }
                quantity = lengthUnderUnit;
            }
            else
            {
                quantityString = "Dummy";
                quantity = totalQuantity;
            }

            if (!String.IsNullOrEmpty(quantityString) && !String.IsNullOrEmpty(weightValue))
            {
                double weight = quantity * ftWeight;
                weight = Math.Round(weight, 2);
                return weight;
            }

            return 0;
        }

        /// <summary>
        /// For a Spools row: non-pipe rows add quantity × unit weight, each rounded to 2 decimals.
        /// Pipe rows first add up quantity per distinct unit weight, then convert each total with
        /// Util.FormatLengthMeasurement and multiply it by that weight. For example, pipe rows with
        /// weight 3.0 and quantities 1000 and 500 become one entry {3.0: 1500} before conversion.
        /// Rows without a weight or quantity add nothing.
        /// </summary>
        private static void HandleSpoolWeightInfo(DataRow row, IGrouping<IEnumerable<string>, DataRow> itemGroup, MeasurementType type, IsoUnitsConfig unitsConfig, MeasurementSystems measurements, SymbolService symbols, IsoModel isoModel)
        {
            double total = 0;
            Dictionary<double, double> weightDic = new Dictionary<double, double>();

            foreach (DataRow rowItem in itemGroup)
            {
                var rowValue = rowItem[DataService.Weight];
                if (rowValue == null || rowValue == System.DBNull.Value)
                {
                    continue;
                }

                double weightValue = 0;
                bool convertSuccess = false;
                try
                {
                    // Unboxing works only when the cell holds a double; otherwise the text is
                    // parsed with the invariant culture, unlike the quantity below, which falls
                    // back to the current culture.
                    weightValue = (double)rowValue;
                    convertSuccess = true;
                }
                catch
                {
                    string tWeightString = rowValue.ToString();
                    convertSuccess = double.TryParse(tWeightString, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out weightValue);
                }

                bool bComPipe = false;
                long compId = rowItem.Field<long>(DataService.Id);
                IsoComponent compForRow = isoModel.Components.Where(C => C.Id == compId).FirstOrDefault();
                if (compForRow != null && compForRow.Model is Pipe)
                {
                    bComPipe = true;
                }

                var compItemTemp = rowItem[DataService.Quantity];
                if (compItemTemp == null || compItemTemp == System.DBNull.Value)
                {
                    continue;
                }

                double quantityValue = 0;
                bool bSuccessed = false;
                try
                {
                    quantityValue = (double)compItemTemp;
                    bSuccessed = true;
                }
                catch
                {
                    String quantity = compItemTemp.ToString();
                    bSuccessed = Double.TryParse(quantity, System.Globalization.NumberStyles.Number, CultureInfo.CurrentCulture, out quantityValue);
                }

                // Rows whose quantity can't be read are skipped, as are rows whose weight didn't
                // parse (checked next).
                if (!bSuccessed)
                {
                    continue;
                }

                double rawQuantity = quantityValue;

                if (convertSuccess)
                {
                    if (bComPipe)
                    {
                        //For pipe, we do a little statistic for different weight per meter pipes
                        if (weightDic.ContainsKey(weightValue))
                        {
                            weightDic[weightValue] = weightDic[weightValue] + quantityValue;
                        }
                        else
                        {
                            weightDic.Add(weightValue, quantityValue);
                        }
                    }
                    else
                    {
                        double weightResult = rawQuantity * weightValue;
                        weightResult = Math.Round(weightResult, 2);
                        total = total + weightResult;
                    }
                }
            }

            double pipeWeightTotal = 0;
            foreach (var item in weightDic)
            {
                double tValueWeight = Util.FormatLengthMeasurement(item.Value, type, unitsConfig, measurements, symbols, true);

                double pipeWeightPerMeter = item.Key;

                double pipeWeight = pipeWeightPerMeter * tValueWeight;
                pipeWeight = Math.Round(pipeWeight, 2);
                pipeWeightTotal = pipeWeightTotal + pipeWeight;
            }

            total = total + pipeWeightTotal;

            string resultValue = Util.FuzzyZero(total) ? string.Empty : total.ToString();
            row[DataService.Weight] = resultValue;
        }

        /// <summary>
        /// Builds a row's group key. With no columns it returns the row's hash code, so each row
        /// becomes its own group. DBNull cells are not null and add their text (an empty string),
        /// so key lengths stay the same across rows.
        /// </summary>
        private static IEnumerable<string> FieldSelector(DataRow row, IEnumerable<string> columns)
        {
            if (columns == null || columns.Count() == 0)
            {
                return new[] { row.GetHashCode().ToString() };
            }

            DataColumnCollection cols = row.Table.Columns;
            List<string> result = new List<string>(columns.Count());

            foreach (string column in columns)
            {
                if (cols.Contains(column))
                {
                    object value = row[column];
                    if (value != null)
                    {
                        result.Add(value.ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 为管道零件列表的所有配置数据列表创建表。
        /// </summary>
        /// <param name="isomodel">分配到应被创建的相应表中的数据。</param>
        public DataTable BuildComponentsTable(IsoModel isomodel, string name, Func<IsoComponent, bool> filter)
        {
            // VerifyInitialized comes first, so an uninitialized service fails before arguments
            // are checked.
            VerifyInitialized();

            if (isomodel == null || string.IsNullOrEmpty(name) || filter == null)
            {
                throw new ArgumentNullException();
            }

            /*******************************
            * Setup the component table with
            * the standard columns.
            ********************************/
            DataTable table = new DataTable(name);

            // These standard columns have fixed types; NonReporting and Existing are bool, so the
            // "NonReporting <> TRUE" filter compares booleans, and Length and Quantity are double
            // so they can be summed later.
            table.Columns.Add(DataService.Id, typeof(long));
            table.Columns.Add(DataService.Code, typeof(string));
            table.Columns.Add(DataService.Type, typeof(string));
            table.Columns.Add(DataService.Size, typeof(string));
            table.Columns.Add(DataService.ConnectionSize, typeof(double));
            table.Columns.Add(DataService.Length, typeof(double));
            table.Columns.Add(DataService.Quantity, typeof(double));
            table.Columns.Add(DataService.MeasurementColumnNames, typeof(string[]));
            table.Columns.Add(DataService.Exists, typeof(bool));
            table.Columns.Add(DataService.Offset, typeof(string));
            table.Columns.Add(DataService.Scheme, typeof(string));
            table.Columns.Add(DataService.HasInsulation, typeof(string));
            table.Columns.Add(DataService.SymbolName, typeof(string));
            table.Columns.Add(DataService.NonReporting, typeof(bool));

            /*******************************
             * Some models have a single set 
             * of rules for determining what 
             * statuses to include in the table
             * while others are unique per 
             * table.
             ********************************/
            IEnumerable<IsoComponent> components = isomodel.Components.Where((c) => filter(c));

            /*******************************
            * Rounding of the length column
            * to two decimal places for 
            * more accurate calculations.
            ********************************/
            int decimalRound = (int)Math.Ceiling(Math.Abs(Math.Log10(Tolerance.Global.EqualPoint)));

            // One row per component the filter accepts; components without a model object are
            // skipped.
            foreach (IsoComponent idComp in components)
            {
                Component comp = idComp.Model;

                if (comp == null)
                {
                    continue;
                }

                PipeRunComponent pipe = comp as PipeRunComponent;

                DataRow row = table.NewRow();

                row[DataService.Id] = idComp.Id;
                // The type text is the component's ClassName, or its runtime type name when
                // ClassName is empty.
                row[DataService.Type] = string.IsNullOrEmpty(comp.ClassName) ? comp.GetType().Name : comp.ClassName;
                row[DataService.Scheme] = comp.Attributes[DataService.Scheme];

                Elbow elbow = comp as Elbow;
                if (elbow != null)
                {
                    // Writes the CutbackAngle attribute with its configured precision before
                    // AddColumns copies the attributes into the row.
                    UpdateCutbackAngleByPrecision(elbow, isomodel);
                }

                // Attribute names that are not system columns become string columns of the whole
                // table, so rows added earlier hold DBNull for attributes they lacked.
                AddColumns(row, comp.Attributes);
                row[DataService.Size] = GetSize(comp, isomodel);
                row[DataService.ConnectionSize] = GetConnectionSize(comp);
                double length = comp.Length;
                Bolt bolt = comp as Bolt;
                double boltLength;
                // A bolt whose BoltLength parses as a number reports that length instead of
                // Length.
                if (bolt != null && Double.TryParse(bolt.BoltLength, out boltLength))
                {
                    length = boltLength;
                }

                // decimalRound is the number of decimals in Tolerance.Global.EqualPoint; e.g.
                // 1e-10 gives Ceiling(10) = 10 decimals.
                row[DataService.Length] = Math.Round(length, decimalRound);

                // When this component is the _idSollevik of exactly one tap entry for the line,
                // the reported length is the distance from _ptWeld to _ptEndUnchanged. For
                // example, (0,0,0) to (0,0,250) gives 250. GetPipeQuantity applies the same rule.
                if (_dictTapConnectionInfo.ContainsKey(isomodel.LineNumber))
                {
                    Dictionary<Point3d, TapConnectionInfo> dic = _dictTapConnectionInfo[isomodel.LineNumber];

                    var tempConn = dic.Values.Where(p => p._idSollevik == idComp.Id);
                    if (tempConn.Count() == 1)
                    {
                        var temp = tempConn.ElementAt(0);
                        double disLength = temp._ptWeld.DistanceTo(temp._ptEndUnchanged);
                        row[DataService.Length] = Math.Round(disLength, decimalRound);
                    }
                }

                // Quantity is the adjusted length for pipes, the bolt count for bolts, and 1 for
                // everything else; see GetQuantity.
                row[DataService.Quantity] = GetQuantity(idComp, isomodel);
                row[DataService.MeasurementColumnNames] = GetMeasurementColumnNames(idComp, isomodel);
                // Only pipes can carry HasInsulation; every other row gets an empty string, so the
                // column never stays DBNull.
                if (pipe is Pipe && pipe.Attributes.AllKeys.Contains(DataService.HasInsulation))
                {
                    row[DataService.HasInsulation] = pipe.Attributes[DataService.HasInsulation];
                }
                else
                {
                    row[DataService.HasInsulation] = string.Empty;
                }

                // Adds END1, END2, … with each connection point's type, in connection-point order.
                AddColumns(row, GetEndConnectionAttributes(comp));

                /*******************************
                * Set the common properties
                * Exists, Code and Text.
                ********************************/
                row[DataService.Exists] = pipe != null ? pipe.Existing : false;

                if (pipe != null)
                {
                    row[DataService.Code] = pipe.Code;

                    // Material attributes for the pipe's code replace existing values, unlike
                    // AddColumns, which only fills empty ones.
                    if (!string.IsNullOrEmpty(pipe.Code) && isomodel.Materials.ContainsKey(pipe.Code))
                    {
                        AddMaterialsColumns(row, isomodel.Materials[pipe.Code]);
                    }

                    // Only eccentric reducers produce an offset; other pipe-run components leave
                    // Offset as DBNull.
                    string offset = GetEccReducerOffset(pipe, isomodel);
                    if (!string.IsNullOrEmpty(offset))
                    {
                        row[DataService.Offset] = offset;
                    }
                }

                Fitting fitting = pipe as Fitting;
                if (fitting != null)
                {
                    row[DataService.SymbolName] = fitting.SymbolName;
                }

                // Determine if the component should be reported in any view.

                row[DataService.NonReporting] = Util.IsSubComponent(comp) || (idComp.Config != null ? !idComp.Config.Reporting : false);

                // For a weld, the add-on Fittings connected to it are counted; DuplicateNumber is
                // written into both the geometric and the representation model, and set to the
                // count only when it is above 1. GetWeldNeedMoreRows uses this value to repeat
                // weld rows.
                if (Util.IsWeld(comp))
                {
                    int count = isomodel.FindRelated(RelationType.ConnectsTo, idComp).Select((c) => c.Representation).OfType<Fitting>().Where((c) => c != null && c.IsAddOn).Count();

                    idComp[ModelType.Geometric].Attributes.Add(Connector.DuplicateNumber, null);
                    idComp[ModelType.Representation].Attributes.Add(Connector.DuplicateNumber, null);
                    if (count > 1)
                    {
                        idComp[ModelType.Geometric].Attributes[Connector.DuplicateNumber] = count.ToString();
                        idComp[ModelType.Representation].Attributes[Connector.DuplicateNumber] = count.ToString();
                    }
                }
                
                /*******************************
                * Add the table columns and 
                * then add any custom data
                * from the component objects.
                ********************************/
                table.Rows.Add(row);
                // After the row is in the table, each non-null row value is copied back into empty
                // attributes of the model and its representation, so later steps can read Size,
                // Length and the rest from the components.
                AddRowDataToComponent(row, idComp.Model);
                AddRowDataToComponent(row, idComp.Representation);
            }

            return table;
        }

        /// <summary>
        /// Finds the precision for "CutbackAngle" on the FITTINGS table of the enabled "Materials"
        /// list and rewrites the elbow's CutbackAngle with "N" formatting. The existing
        /// CutbackAngle is used, or Angle when it is missing; e.g. Angle "45.1234" with precision 1
        /// gives "45.1" in the current culture. Any missing config or unparseable value leaves the
        /// elbow unchanged.
        /// </summary>
        private static void UpdateCutbackAngleByPrecision(Elbow elbow, IsoModel model)
        {
            if (elbow == null || model == null)
            {
                return;
            }

            IsoConfigDefinition config = model.Controller.Config.Settings;
            IEnumerable<IsoDataListConfig> listConfigs = DataService.GetEnabledDataLists(config.Table, config.Data.AggregatedLists);

            if (listConfigs == null || listConfigs.Count() == 0)
            {
                return;
            }

            IsoDataListConfig materialConfig = listConfigs.Where((c) => c.Name == "Materials").FirstOrDefault();
            if (materialConfig == null)
            {
                return;
            }

            IsoGeneralDataListConfig fittingConfig = materialConfig.Tables.Where((t) => t.Name == "FITTINGS").FirstOrDefault();
            if (fittingConfig == null)
            {
                return;
            }

            Collection<IsoPrecision> precisions = fittingConfig.Precisions;

            if (precisions.Count() == 0)
            {
                return;
            }

            string cutAnglePropName = "CutbackAngle";
            IsoPrecision cutAnglePrecision = precisions.Where((s) => s.Name == cutAnglePropName).FirstOrDefault();

            if (cutAnglePrecision != null)
            {
                bool contains = elbow.Attributes.AllKeys.Contains(cutAnglePropName);

                if (contains == false)
                {
                    double tValue;
                    if (Double.TryParse(elbow.Attributes["Angle"], out tValue))
                    {
                        string cutAngleValue = string.Format("{0:N" + cutAnglePrecision.Precision.ToString() + "}", tValue);

                        elbow.Attributes[cutAnglePropName] = cutAngleValue;
                    }
                }
                else
                {
                    double tValue;
                    if (Double.TryParse(elbow.Attributes[cutAnglePropName], out tValue))
                    {
                        string cutAngleValue = string.Format("{0:N" + cutAnglePrecision.Precision.ToString() + "}", tValue);

                        elbow.Attributes[cutAnglePropName] = cutAngleValue;
                    }
                }
            }
        }

        /// <summary>
        /// Existing non-empty attributes take priority over row values. String arrays such as
        /// MeasurementColumnNames are added as several values under one key; other values are
        /// stored as their text.
        /// </summary>
        private static void AddRowDataToComponent(DataRow row, Component component)
        {
            foreach (DataColumn column in row.Table.Columns)
            {
                string colName = column.ColumnName;

                if (row.IsNull(colName))
                {
                    continue;
                }

                if (!(String.IsNullOrEmpty(component.Attributes[colName])))
                {
                    continue;
                }

                var obj = row[colName];

                var iEnu = obj as IEnumerable<string>;
                if (iEnu != null)
                {
                    var objIEnu = (from str in iEnu
                                   select str);

                    foreach (var item in objIEnu)
                    {
                        component.Attributes.Add(colName, item);
                    }
                }
                else
                {
                    component.Attributes[colName] = row[colName].ToString();
                }
            }
        }

        /// <summary>
        /// Keys start at END1 and follow ConnectionPoints order; a null connection type is stored
        /// as such.
        /// </summary>
        private static NameValueCollection GetEndConnectionAttributes(Component component)
        {
            NameValueCollection result = new NameValueCollection();

            int index = 1;

            foreach (IsoPoint3d conn in component.ConnectionPoints)
            {
                string key = string.Format("END{0}", index++);
                result.Add(key, conn.ConnectionType);
            }

            return result;
        }

        /// <summary>
        /// Unlike AddColumns, every non-system material attribute is written, replacing any value
        /// the row already had.
        /// </summary>
        private void AddMaterialsColumns(DataRow row, NameValueCollection attributes)
        {
            VerifyInitialized();

            DataTable table = row.Table;

            foreach (string key in attributes.AllKeys)
            {
                if (!(_systemColumns.Contains(key)))
                {
                    if (!(table.Columns.Contains(key)))
                    {
                        table.Columns.Add(key, typeof(string));
                    }
                    row[key] = attributes[key];
                }
            }
        }

        /// <summary>
        /// Adds a string column for each new non-system attribute. Existing non-string columns are
        /// never touched. An existing string column is filled only when its current value is null
        /// or empty, so the first source to set a column wins; e.g. a row already holding "A1"
        /// keeps it.
        /// </summary>
        private void AddColumns(DataRow row, NameValueCollection attributes)
        {
            VerifyInitialized();

            DataTable table = row.Table;

            foreach (string key in attributes.AllKeys)
            {
                if (!_systemColumns.Contains(key))
                {
                    bool overwriteValue = false;

                    if (!(table.Columns.Contains(key)))
                    {
                        table.Columns.Add(key, typeof(string));
                    }
                    else
                    {
                        if (!(table.Columns[key].DataType == typeof(string)))
                        {
                            continue;
                        }

                        overwriteValue = true;
                    }

                    string attribute = null;

                    if (overwriteValue)
                    {
                        attribute = row[key] as string;
                    }

                    if (String.IsNullOrEmpty(attribute))
                    {
                        row[key] = attributes[key];
                    }
                }
            }
        }

        /// <summary>
        /// Names the columns GenericCalcLen formats as measurements. Pipes list Length and
        /// Quantity, except FixedPipe when BOMReportFLPLength is off, where Quantity is a piece
        /// count and only Length is listed; everything else lists Length only.
        /// </summary>
        private static string[] GetMeasurementColumnNames(IsoComponent isoc, IsoModel model)
        {
            if (isoc.Model is Pipe)
            {
                bool skipPQ = isoc.Model is FixedPipe ? !model.Controller.Config.Settings.Output.BOMReportFLPLength : false;

                if (skipPQ)
                {
                    return new string[] { DataService.Length };
                }
                else
                {
                    return new string[] { DataService.Length, DataService.Quantity };
                }
            }
            else
            {
                return new string[] { DataService.Length };
            }
        }

        private static double GetQuantity(IsoComponent isoc, IsoModel model)
        {
            Component c = isoc.Model;

            Bolt bolt = c as Bolt;

            if (c is Pipe)
            {
                return GetPipeQuantity(isoc, model);
            }
            else if (bolt != null)
            {
                return bolt.BoltQuantity;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Pipe quantity is its length, or the tap-adjusted length described in
        /// BuildComponentsTable, plus AdditionalLength from the connectors at each end. FixedPipe
        /// with BOMReportFLPLength off counts as 1 piece. Example: length 1000, start connector
        /// adding 2, end connector adding 3 → 1005.
        /// </summary>
        private static double GetPipeQuantity(IsoComponent isoPipe, IsoModel model)
        {
            Pipe pipe = isoPipe.Model as Pipe;

            if (pipe == null)
            {
                return 0;
            }

            if (pipe is FixedPipe && !model.Controller.Config.Settings.Output.BOMReportFLPLength)
            {
                return 1;
            }

            double adjLength = pipe.Length;
            if (_dictTapConnectionInfo.ContainsKey(model.LineNumber))
            {
                Dictionary<Point3d, TapConnectionInfo> dic = _dictTapConnectionInfo[model.LineNumber];

                var tempConn = dic.Values.Where(p => p._idSollevik == isoPipe.Id);
                if (tempConn.Count() == 1)
                {
                    var temp = tempConn.ElementAt(0);
                    double disLength = temp._ptWeld.DistanceTo(temp._ptEndUnchanged);
                    adjLength = disLength;
                }
            }

            var conns = model.FindConnections(isoPipe).Where((c) => c.Target.Model is Connector);
            var startConn = conns.FirstOrDefault((c) => c.SourcePointName == pipe.Start.Name);
            // The start connector found through the model's connections is used first;
            // SpoolSplitter.PipeConnectorStartDic is used only when none is found there.
            if (startConn != null)
            {
                Connector p = (Connector)startConn.Target.Model;

                adjLength += p.AdditionalLength;
            }
            else if(SpoolSplitter.PipeConnectorStartDic != null && SpoolSplitter.PipeConnectorStartDic.ContainsKey(isoPipe.Id))
            {
                Connector cn = SpoolSplitter.PipeConnectorStartDic[isoPipe.Id];
                if (cn != null)
                {
                    adjLength += (cn.AdditionalLength);
                }
            }

            var endConn = conns.FirstOrDefault((c) => c.SourcePointName == pipe.End.Name);
            bool bNeedExecuteSpecialOp = false;
            // An end connector with something beyond it adds its length only under the rule in the
            // comment below. If there is no end connector, or nothing beyond it, the length comes
            // from SpoolSplitter.PipeConnectorEndDic instead. If the component beyond fails that
            // rule, nothing is added.
            if (endConn != null)
            {
                Connector p = (Connector)endConn.Target.Model;
                var otherConn = model.FindConnections(endConn.Target).FirstOrDefault((c) => !(c.Target == isoPipe));

                if (otherConn != null)
                {
                    Component c = otherConn.Target.Model;

                    // 连接到一个组件，允许焊缝选项控制附加焊缝的报告：
                    // - 当焊缝不报告时，连接到组件。
                    // - 当焊缝报告时，该焊缝连接到同一组件和该连接共享连接。
                    if (!(c is Pipe) || c.DynamicConnectionPoints.Any((pnt3d) => pnt3d.Name == otherConn.TargetPointName))
                    {
                        adjLength += p.AdditionalLength;
                    }
                }
                else
                {
                    bNeedExecuteSpecialOp = true;
                }
            }
            else
            {
                bNeedExecuteSpecialOp = true;
            }

            if (bNeedExecuteSpecialOp && SpoolSplitter.PipeConnectorEndDic != null && SpoolSplitter.PipeConnectorEndDic.ContainsKey(isoPipe.Id))
            {
                Connector cn = SpoolSplitter.PipeConnectorEndDic[isoPipe.Id];
                if (cn != null)
                {
                    adjLength += cn.AdditionalLength;
                }
            }

            return adjLength;
        }

        private static double GetConnectionSize(Component component)
        {
            return component.ConnectionPoints.Max((p3d) => p3d.Diameter);
        }

        /// <summary>
        /// A Size attribute already set, e.g. by AddRowDataToComponent in an earlier build, is
        /// returned as is. Bolts give formatted diameter + delimiter + formatted length, with the
        /// delimiter kept even when one part is empty, and an empty string when both are missing.
        /// Other components list their positive non-dynamic port diameters, formatted and joined by
        /// the size delimiter.
        /// </summary>
        public static string GetSize(Component component, IsoModel model)
        {
            /*******************************
            * Check if we already created the
            * pipe size densions string.
            ********************************/
            string result = component.Attributes[DataService.Size];

            if (!(string.IsNullOrEmpty(result)))
            {
                return result;
            }

            /*******************************
            * Set up the services, parameters
            * and measurement system 
            * to use for the current operation.
            ********************************/
            MeasurementSystems system = model.Units;
            SymbolService symbol = model.Controller.Symbol;

            IsoConfigDefinition config = model.Controller.Config.Settings;
            string delimiter = config.Data.SizeDelimiter;
            IsoUnitsConfig units = config.Units;

            /*******************************
            * Build the screw dimensions with
            * the bolt diameter and bolt length.
            ********************************/
            Bolt bolt = component as Bolt;

            if (bolt != null)
            {
                bool diameterRequired = string.IsNullOrEmpty(bolt.BoltDiameter);
                bool lengthRequired = string.IsNullOrEmpty(bolt.BoltLength);

                if (diameterRequired && lengthRequired)
                {
                    return string.Empty;
                }

                string diameter = diameterRequired ? string.Empty : Util.FormatMeasurement(bolt.BoltDiameter, MeasurementType.BoltDiameter, units, system, symbol);
                string length = lengthRequired ? string.Empty : Util.FormatMeasurement(bolt.BoltLength, MeasurementType.BoltLength, units, system, symbol);

                result = diameter + delimiter + length;
            }
            else
            {
                /*******************************
                * Format the connection points
                * that are not static. Static points
                * are typically the longest dimension
                * and not what designer pick.
                ********************************/
                bool showAllPortSizes = model.Controller.Config.Settings.DefaultTheme.Annotations.ShowAllPortSizes;
                IEnumerable<double> portSizes = null;
                // A component with a MAIN-COMPONENT attribute takes its ports from every part of
                // the whole main/sub component; ShowAllPortSizes keeps repeated sizes, otherwise
                // duplicates are removed.
                if (component.Attributes["MAIN-COMPONENT"] != null)
                {
                    List<Component> componentList = Util.GetWholeComponentWithMainAndSub(model, component);
                    var dynamicPoints = from p in (from c in componentList
                                                   from p in c.ConnectionPoints.Except(c.DynamicConnectionPoints, IsoPoint3dNameComparer.Default)
                                                   select p)
                                        where p.Diameter > 0
                                        select p.Diameter;
                    if (showAllPortSizes)
                    {
                        portSizes = dynamicPoints;
                    }
                    else
                    {
                        portSizes = dynamicPoints.Distinct();
                    }
                }
                else
                {
                    var dynamicPoints = component.ConnectionPoints.Except(component.DynamicConnectionPoints, IsoPoint3dNameComparer.Default);
                    // For a three-port fitting with ShowAllPortSizes, sizes are listed in
                    // port-name order with repeats kept; otherwise they are distinct and largest
                    // first, e.g. ports 100, 50, 100 give 100 then 50.
                    if (showAllPortSizes && component is ThreePortFitting)
                    {
                        portSizes = dynamicPoints.Where((p) => p.Diameter > 0).OrderBy(p => p.Name).Select((p) => p.Diameter);
                    }
                    else
                    {
                        portSizes = from p in dynamicPoints
                                    where p.Diameter > 0
                                    orderby p.Diameter descending
                                    select p.Diameter;

                        portSizes = portSizes.Distinct();
                    }
                }

                var formattedSizes = portSizes.Select((c) => Util.FormatMeasurement(c, MeasurementType.Size, units, system, symbol));

                if (formattedSizes != null)
                {
                    result = string.Join(delimiter, formattedSizes);
                }
            }

            return result ?? String.Empty;
        }

        /// <summary>
        /// A null connection type is treated as empty; a type that is a key in the map becomes its
        /// mapped value, any other type is kept. The point is passed by ref so the component's own
        /// Start or End field is updated.
        /// </summary>
        private static void SetFixedPipeEndCondition(ref IsoPoint3d pipePoint, AttributeDictionary map)
        {
            string conn = pipePoint.ConnectionType;

            if (conn == null)
            {
                conn = string.Empty;
            }

            pipePoint.ConnectionType = (map.AllKeys.Contains(conn)) ? map[conn] : conn;
        }

        /// <summary>
        /// 根据连接到它们的管件类型设置模型中管件的端点条件。
        /// </summary>
        /// <param name="model"></param>
        public static void SetPipeEndConditions(IsoModel model)
        {
            IEnumerable<IsoComponent> components = model.Components.Where((c) => c.Model is Pipe);
            AttributeDictionary map = model.Controller.Config.Settings.Data.PipeConnectionToConditionMap;

            foreach (IsoComponent comp in components)
            {
                IEnumerable<Connection<IsoComponent>> connections = model.FindConnections(comp);

                /*******************************
                 * Wrap this function with a call
                 * to connect the connections to
                 * this component resolving any
                 * connections to continuation 
                 * components in the look up.
                 ********************************/
                foreach (ModelType type in Enum.GetValues(typeof(ModelType)))
                {
                    // The same component is handled once per ModelType, so each view gets its own
                    // end conditions.
                    Component pipe = comp[type];

                    FixedPipe fixedPipe = pipe as FixedPipe;
                    if (fixedPipe != null)
                    {
                        SetFixedPipeEndCondition(ref pipe.Start, map);
                        SetFixedPipeEndCondition(ref pipe.End, map);
                    }
                    else if (Util.IsPulledPipe(pipe))
                    {
                        IEnumerable<IsoComponent> wholePipe = Util.GetWholePulledPipe(pipe, model);

                        if (wholePipe != null)
                        {
                            foreach (Component c in wholePipe.Select((c) => c.Model))
                            {
                                SetStartEndForPulledPipe(PULLEDPIPE_START, c, model, type, map);
                                SetStartEndForPulledPipe(PULLEDPIPE_END, c, model, type, map);
                            }
                        }

                    }
                    else
                    {
                        IEnumerable<IsoComponent> startConns = connections.Where((conn) => conn.SourcePointName == pipe.Start.Name).Select((conn) => conn.Target);

                        SetPipeEndCondition(ref pipe.Start, type, map, ExpandToConnectedComponents(model, type, comp, IsValidConnectedComponent, startConns));

                        IEnumerable<IsoComponent> endConns = connections.Where((conn) => conn.SourcePointName == pipe.End.Name).Select((conn) => conn.Target);

                        SetPipeEndCondition(ref pipe.End, type, map, ExpandToConnectedComponents(model, type, comp, IsValidConnectedComponent, endConns));
                    }
                }
            }
        }

        /// <summary>
        /// The named attribute holds ';'-separated coordinates whose first three parse, with the
        /// invariant culture, as a point; e.g. "10;20;30" gives (10,20,30). Only the segment end
        /// lying exactly at that point has its condition set. Missing, short or unparseable values
        /// change nothing.
        /// </summary>
        private static void SetStartEndForPulledPipe(string name, Component comp, IsoModel model, ModelType type, AttributeDictionary map)
        {
            if (comp == null)
            {
                return;
            }
            string compPropertyVal = comp.Attributes[name];
            if (string.IsNullOrEmpty(compPropertyVal))
            {
                return;
            }
            string[] strArr = compPropertyVal.Split(new char[] { ';' });
            if (strArr.Length < 3)
            {
                return;
            }
            double[] arrDou = new double[3];
            for (int t = 0; t < arrDou.Length; t++)
            {
                double tempY;
                if (!Util.TryParseInvariant(strArr[t], out tempY))
                {
                    return;
                }
                arrDou[t] = tempY;
            }

            IsoComponent curPipeIsoComp = Util.GetIsoComponent(model, comp, ModelType.Geometric);
            Point3d ptTemp = new Point3d(arrDou);
            if (comp.Start.Point == ptTemp)
            {
                IEnumerable<Connection<IsoComponent>> connections = model.FindConnections(curPipeIsoComp);
                IEnumerable<IsoComponent> startConns = connections.Where((conn) => conn.SourcePointName == comp.Start.Name).Select((conn) => conn.Target);

                SetPipeEndCondition(ref comp.Start, type, map, ExpandToConnectedComponents(model, type, curPipeIsoComp, IsValidConnectedComponent, startConns));
            }
            else if (comp.End.Point == ptTemp)
            {
                IEnumerable<Connection<IsoComponent>> connections = model.FindConnections(curPipeIsoComp);
                IEnumerable<IsoComponent> endConns = connections.Where((conn) => conn.SourcePointName == comp.End.Name).Select((conn) => conn.Target);

                SetPipeEndCondition(ref comp.End, type, map, ExpandToConnectedComponents(model, type, curPipeIsoComp, IsValidConnectedComponent, endConns));
            }
        }

        /// <summary>
        /// Decides where ExpandToConnectedComponents stops. Bolts never stop it. Any non-connector
        /// does. A connector stops it only when its ClassName parses, case-sensitively, as
        /// FieldWeld, FieldFitWeld or ButtWeld, so other connectors are looked through to their
        /// neighbours.
        /// </summary>
        private static bool IsValidConnectedComponent(Component comp)
        {
            /*******************************
             * Pipe connections to component connections do not
             * need to be continued to the original pipe.  Due to
             * the structure of the Isometric returning a simple
             * true here works.  THIS MAY NOT BE TRUE FOR ALL MODELS!
             ********************************/
            Bolt bolt = comp as Bolt;
            if (bolt != null)
            {
                return false;
            }

            Connector connector = comp as Connector;
            if (connector == null)
            {
                return true;
            }

            ConnectorType ct;
            return (Enum.TryParse(connector.ClassName, out ct) && (ConnectorType.FieldWeld == ct || ConnectorType.FieldFitWeld == ct || ConnectorType.ButtWeld == ct));
        }

        /// <summary>
        /// Replaces each connected component the predicate rejects with its own neighbours,
        /// excluding the component it was reached from, and repeats the check on those neighbours.
        /// Example: pipe → gasket connector (rejected) → flange (accepted) gives the flange.
        /// </summary>
        private static IEnumerable<IsoComponent> ExpandToConnectedComponents(IsoModel model, ModelType type, IsoComponent source, Predicate<Component> componentPredicate, IEnumerable<IsoComponent> components)
        {
            List<IsoComponent> result = new List<IsoComponent>();

            foreach (IsoComponent c in components)
            {
                if (componentPredicate(c[type]))
                {
                    result.Add(c);
                }
                else
                {
                    var additionalComponents = model.FindRelated(RelationType.ConnectsTo, c).Except(new[] { source });
                    additionalComponents = ExpandToConnectedComponents(model, type, c, componentPredicate, additionalComponents);

                    result.AddRange(additionalComponents);
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the first connected component that has a connection point at the pipe's coordinate.
        /// An end connection gives an empty type; otherwise its point's type is used. When nothing
        /// matches, the type is null. The result is then translated through the map.
        /// </summary>
        private static void SetPipeEndCondition(ref IsoPoint3d pipePoint, ModelType type, AttributeDictionary map, IEnumerable<IsoComponent> connComponents)
        {
            Point3d pipeCoord = pipePoint.Point;
            string conn = null;

            foreach (Component c in connComponents.Select((c) => c[type]))
            {
                // When no point matches, FirstOrDefault gives a point with no name, which the next
                // check skips.
                IsoPoint3d connPoint = c.ConnectionPoints.FirstOrDefault((p) => pipeCoord.IsEqualTo(p.Point));

                if (!string.IsNullOrEmpty(connPoint.Name))
                {
                    if (Util.IsEndConnection(c))
                    {
                        conn = string.Empty;
                    }
                    else
                    {
                        conn = connPoint.ConnectionType;
                    }

                    break;
                }
            }

            pipePoint.ConnectionType = map.AllKeys.Contains(conn) ? map[conn] : conn;
        }

        /// <summary>
        /// Only eccentric reducers get a value: their Height formatted as a dimension in the
        /// configured units.
        /// </summary>
        private static string GetEccReducerOffset(Component component, IsoModel model)
        {
            if (!Util.IsEccentricReducer(component))
            {
                return string.Empty;
            }

            MeasurementSystems system = model.Units;
            SymbolService symbol = model.Controller.Symbol;

            IsoConfigDefinition config = model.Controller.Config.Settings;
            IsoUnitsConfig units = config.Units;

            return Util.FormatMeasurement(component.Height, MeasurementType.Dimensions, units, system, symbol);
        }

        /// <summary>
        /// Without an alphabet, the index is written as a number; e.g. Format "W{0}" and index 7
        /// give "W7". With more than one character in Characters, index − 1 (at least 0) is encoded
        /// in that alphabet before formatting. A FormatException is logged and the text built up to
        /// that point is returned.
        /// </summary>
        public string FormatIndex(long index, IsoIndexConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            string result = index.ToString();

            try
            {
                if (config.Characters != null && config.Characters.Length > 1)
                {
                    result = Util.BaseEncode(Math.Max(0, index - 1), config.Characters.ToCharArray());
                }

                /*******************************
                 * Attempt to format the string.
                 ********************************/
                if (!String.IsNullOrEmpty(config.Format))
                {
                    result = String.Format(config.Format, result);
                }
            }
            catch (FormatException fe)
            {
                /*******************************
                 * Eat the exception, since there
                 * is no good fall back condition
                 * beyond allowing the table to be
                 * created.
                 ********************************/
                _log.Message(LogLevel.Debug, "Format index string failed.", fe);
            }

            return result;
        }
    }
}
