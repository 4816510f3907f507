// Stand-in for the plant host's data objects library (Autodesk.ZenlaTro.DataObjects): a database of
// named tables of rows, with parameterised select filters; written from the callers in this repo.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Autodesk.ZenlaTro.DataObjects
{
    public class PnPDatabase
    {
        public PnPTableCollection Tables { get; } = new PnPTableCollection();

        /// <summary>The row with this id in any table, or null.</summary>
        public PnPDataRow GetRow(int rowId)
        {
            foreach (PnPTable t in Tables)
                foreach (PnPDataRow r in t.Rows)
                    if (r.RowId == rowId) return r;
            return null;
        }
    }

    public class PnPTableCollection : List<PnPTable>
    {
        public bool Contains(string name) { return this[name] != null; }
        public PnPTable this[string name] { get { return Find(t => t.Name == name); } }
    }

    public class PnPTable
    {
        public PnPTable(string name) { Name = name; }
        public string Name { get; }
        public List<PnPDataRow> Rows { get; } = new List<PnPDataRow>();

        public PnPDataRow AddRow(int rowId)
        {
            PnPDataRow r = new PnPDataRow(rowId);
            Rows.Add(r);
            return r;
        }

        /// <summary>A filter for a condition "Column=:Parameter" (conditions may be joined by " AND ").</summary>
        public PnPSelectFilter PrepareFilter(string where) { return new PnPSelectFilter(this, where); }
    }

    /// <summary>A row of column values; a column the row lacks reads as DBNull.</summary>
    public class PnPRow
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public object this[string column]
        {
            get { object v; return m_values.TryGetValue(column, out v) ? v : DBNull.Value; }
            set { m_values[column] = value; }
        }
    }

    public class PnPDataRow : PnPRow
    {
        public PnPDataRow(int rowId) { RowId = rowId; }
        public int RowId { get; }
    }

    public class PnPRowIdArray : List<int> { }

    public class PnPFilterParameter
    {
        public Type ParamType { get; set; }
        public object Value { get; set; }
    }

    public class PnPSelectFilter
    {
        readonly PnPTable m_table;
        readonly List<KeyValuePair<string, string>> m_conditions = new List<KeyValuePair<string, string>>();

        internal PnPSelectFilter(PnPTable table, string where)
        {
            m_table = table;
            foreach (string c in where.Split(new[] { " AND " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] cv = c.Split(new[] { "=:" }, StringSplitOptions.None);
                m_conditions.Add(new KeyValuePair<string, string>(cv[0].Trim(), cv[1].Trim()));
                Parameters[cv[1].Trim()] = new PnPFilterParameter();
            }
        }

        public Dictionary<string, PnPFilterParameter> Parameters { get; } = new Dictionary<string, PnPFilterParameter>();

        /// <summary>The rows (of ids, or of all rows when ids is null) whose columns equal the parameters,
        /// compared as values of each parameter's type. forUpdate takes no locks in this stand-in.</summary>
        public PnPRow[] Execute(PnPRowIdArray ids, bool forUpdate)
        {
            List<PnPRow> rows = new List<PnPRow>();
            foreach (PnPDataRow r in m_table.Rows)
            {
                if (ids != null && !ids.Contains(r.RowId)) continue;
                bool match = true;
                foreach (KeyValuePair<string, string> c in m_conditions)
                {
                    PnPFilterParameter p = Parameters[c.Value];
                    object v = r[c.Key];
                    if (p.ParamType != null && v is string)
                        v = TypeDescriptor.GetConverter(p.ParamType).ConvertFromInvariantString((string)v);
                    match &= Equals(v, p.Value);
                }
                if (match) rows.Add(r);
            }
            return rows.ToArray();
        }
    }
}
