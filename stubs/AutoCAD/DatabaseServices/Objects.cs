// Stand-in for the CAD host API (DatabaseServices): database objects, symbol tables and records,
// dictionaries, styles, extended data and object collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode { ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001 }

    public abstract class DBObject : RXObject
    {
        List<TypedValue> _xdata;
        internal bool Write;
        internal DBObject Owner;
        internal string DictKey;

        public ObjectId ObjectId { get; internal set; }
        public ObjectId Id { get { return ObjectId; } }
        public Database Database { get; internal set; }
        public bool IsErased { get; internal set; }
        public bool IsReadEnabled { get { return true; } }
        // Objects that are not in a database are open for write, as after creation.
        public bool IsWriteEnabled { get { return Database == null || Write; } }

        // Setting replaces only the groups of the applications named in the new data.
        public ResultBuffer XData
        {
            get { return _xdata == null || _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray()); }
            // This setter accepts any application name. The host first requires each application
            // to be registered in the RegAppTable, and throws eRegAppIdNotFound if it is not.
            set
            {
                var groups = Groups(_xdata);
                foreach (var g in Groups(value == null ? null : value.Values)) groups[g.Key] = g.Value;
                _xdata = groups.SelectMany(g => g.Value).ToList();
            }
        }

        static Dictionary<string, List<TypedValue>> Groups(IEnumerable<TypedValue> values)
        {
            var d = new Dictionary<string, List<TypedValue>>();
            List<TypedValue> cur = null;
            foreach (var v in values ?? Enumerable.Empty<TypedValue>())
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName) d[(string)v.Value] = cur = new List<TypedValue>();
                if (cur != null) cur.Add(v);
            }
            return d;
        }

        /// <summary>
        /// On the host, Erase is a public method of every object. In this stub it is internal, so
        /// outside code cannot call it.
        /// </summary>
        internal void Erase()
        {
            IsErased = true;
            if (Owner != null) Owner.Forget(this);
        }
        internal virtual void Forget(DBObject child) { }

        internal DBObject Snapshot() { return (DBObject)MemberwiseClone(); }
        internal void Restore(DBObject snapshot) { Fields.Copy(snapshot, this); }

        // A copy that belongs to no database.
        internal virtual DBObject CopyDetached()
        {
            var c = (DBObject)MemberwiseClone();
            c.Database = null; c.ObjectId = ObjectId.Null; c.Owner = null; c.Write = false;
            c._xdata = _xdata == null ? null : new List<TypedValue>(_xdata);
            return c;
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();
        SymbolTableRecord Get(string key) { return _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase)); }
        public bool Has(string key) { return key != null && Get(key) != null; }
        public ObjectId this[string key]
        {
            get
            {
                var r = Get(key);
                // A missing or erased name throws KeyNotFoundException here. The host instead
                // throws its own runtime exception with the key-not-found error status.
                if (r == null) throw new KeyNotFoundException("eKeyNotFound: " + key);
                return r.ObjectId;
            }
        }
        public ObjectId Add(SymbolTableRecord value)
        {
            // These failures throw ArgumentException and InvalidOperationException here. The host
            // raises its runtime exception carrying an error status instead.
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name)) throw new ArgumentException("eDuplicateRecordName");
            if (Database == null) throw new InvalidOperationException("eNoDatabase");
            _records.Add(value);
            value.Owner = this;
            return Database.Add(value);
        }
        internal override void Forget(DBObject child) { _records.Remove((SymbolTableRecord)child); }
        public IEnumerator GetEnumerator() { return _records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator(); }
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    // TextSize is the style's fixed text height; 0 leaves the height to each text.
    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        public int Dimlunit { get; set; } = 2;
        public int Dimdec { get; set; } = 4;
        public string Dimpost { get; set; } = "";
        public double Dimlfac { get; set; } = 1;
        public int Dimfrac { get; set; }
        public char Dimdsep { get; set; } = '.';
        /// <summary>
        /// The host exposes these dimension variables as public read-write properties. Here they
        /// are internal fields that outside code cannot set.
        /// </summary>
        internal double Dimtxt = 0.18, Dimasz = 0.18, Dimexe = 0.18, Dimexo = 0.0625, Dimgap = 0.09, Dimscale = 1;
    }

    // A block definition: its entities in block coordinates, a base point, and the named
    // distance parameters that make a block dynamic (read from the stand-in file form).
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public static readonly string ModelSpace = "*Model_Space";
        public static readonly string PaperSpace = "*Paper_Space";
        internal List<Entity> Entities = new List<Entity>();
        internal List<KeyValuePair<string, double>> Parameters = new List<KeyValuePair<string, double>>();
        internal Point3d Origin;
        public bool HasAttributeDefinitions { get { return Entities.Any(e => e is AttributeDefinition && !e.IsErased); } }
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");
            if (entity.Owner != null) throw new InvalidOperationException("eAlreadyInDb");
            Entities.Add(entity);
            entity.Owner = this;
            return Database == null ? ObjectId.Null : Database.Add(entity);
        }
        internal override void Forget(DBObject child) { Entities.Remove((Entity)child); }
        public IEnumerator GetEnumerator() { return Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator(); }
        internal override DBObject CopyDetached()
        {
            var c = (BlockTableRecord)base.CopyDetached();
            c.Entities = new List<Entity>();
            foreach (var e in Entities.Where(x => !x.IsErased)) c.AppendEntity((Entity)e.CopyDetached());
            c.Parameters = new List<KeyValuePair<string, double>>(Parameters);
            return c;
        }
    }

    public class DBDictionary : DBObject
    {
        readonly Dictionary<string, DBObject> _entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string entryName) { return entryName != null && _entries.ContainsKey(entryName); }
        public ObjectId GetAt(string entryName)
        {
            DBObject o;
            if (entryName == null || !_entries.TryGetValue(entryName, out o)) throw new KeyNotFoundException("eKeyNotFound: " + entryName);
            return o.ObjectId;
        }
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            DBObject old;
            if (_entries.TryGetValue(searchKey, out old) && old != newValue) old.Erase();
            _entries[searchKey] = newValue;
            newValue.Owner = this;
            newValue.DictKey = searchKey;
            return Database == null ? ObjectId.Null : Database.Add(newValue);
        }
        internal override void Forget(DBObject child) { if (child.DictKey != null) _entries.Remove(child.DictKey); }
        internal override DBObject CopyDetached() { throw new InvalidOperationException("eNotApplicable"); }
    }

    public class MLeaderStyle : DBObject
    {
        public double ArrowSize { get; set; } = 0.18;
        public double Scale { get; set; } = 1;
    }

    public class TableStyle : DBObject { }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        internal readonly List<TypedValue> Values;
        public ResultBuffer(params TypedValue[] values) { Values = new List<TypedValue>(values ?? new TypedValue[0]); }
        public ResultBufferEnumerator GetEnumerator() { return new ResultBufferEnumerator(Values); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ResultBufferEnumerator : IEnumerator
    {
        readonly List<TypedValue> _v;
        int _i = -1;
        internal ResultBufferEnumerator(List<TypedValue> v) { _v = v; }
        public TypedValue Current { get { return _v[_i]; } }
        object IEnumerator.Current { get { return Current; } }
        public bool MoveNext() { return ++_i < _v.Count; }
        public void Reset() { _i = -1; }
    }

    public class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        readonly List<DBObject> _items = new List<DBObject>();
        public int Add(DBObject value) { _items.Add(value); return _items.Count - 1; }
        public int Count { get { return _items.Count; } }
        public DBObject this[int index] { get { return _items[index]; } }
        public IEnumerator GetEnumerator() { return _items.ToList().GetEnumerator(); }
    }
}
