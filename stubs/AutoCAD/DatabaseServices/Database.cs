// Stand-in for the CAD host API (DatabaseServices): a plain in-memory drawing database with ids,
// symbol tables, the named objects dictionary, transactions and record cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum FileOpenMode { OpenForReadAndAllShare }
    public enum DuplicateRecordCloning { Ignore }

    public partial class Database : DisposableWrapper
    {
        long _next;
        readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();

        /// <summary>
        /// noDocument is ignored here, and model space, paper space, the ACAD reg app and the two
        /// style dictionaries are built even when buildDefaultDrawing is false, whereas AutoCAD
        /// with false gives an empty database meant to be filled by ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Add(new BlockTable());
            TextStyleTableId = Add(new TextStyleTable());
            DimStyleTableId = Add(new DimStyleTable());
            RegAppTableId = Add(new RegAppTable());
            NamedObjectsDictionaryId = Add(new DBDictionary());
            var bt = (BlockTable)BlockTableId.Resolve();
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            ((RegAppTable)RegAppTableId.Resolve()).Add(new RegAppTableRecord { Name = "ACAD" });
            var nod = (DBDictionary)NamedObjectsDictionaryId.Resolve();
            nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            nod.SetAt("ACAD_MLEADERSTYLE", new DBDictionary());
            if (buildDefaultDrawing)
            {
                ((TextStyleTable)TextStyleTableId.Resolve()).Add(new TextStyleTableRecord { Name = "Standard" });
                ((DimStyleTable)DimStyleTableId.Resolve()).Add(new DimStyleTableRecord { Name = "Standard" });
            }
        }

        public TransactionManager TransactionManager { get; private set; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }

        internal DBObject Find(long handle)
        {
            DBObject o;
            return _objects.TryGetValue(handle, out o) ? o : null;
        }

        // Gives the object (and the entities of a block record) ids in this database.
        internal ObjectId Add(DBObject o)
        {
            if (o.Database == this) return o.ObjectId;
            if (o.Database != null) throw new InvalidOperationException("eAlreadyInDb");
            o.Database = this;
            o.ObjectId = new ObjectId(this, ++_next);
            _objects[_next] = o;
            var btr = o as BlockTableRecord;
            if (btr != null) foreach (var e in btr.Entities) Add(e);
            return o.ObjectId;
        }

        // Copies the source objects into the owner (a symbol table or a dictionary) of this
        // database. An existing record of the same name is kept and mapped to (Ignore).
        // References between cloned objects are not translated.
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            DBObject owner = id.Resolve();
            if (owner == null || identifiers == null) throw new ArgumentException("eInvalidOwnerObject");
            foreach (ObjectId src in identifiers)
            {
                DBObject so = src.Resolve();
                if (so == null) continue;
                string name = (so as SymbolTableRecord)?.Name ?? so.DictKey;
                var table = owner as SymbolTable;
                var dict = owner as DBDictionary;
                ObjectId existing = ObjectId.Null;
                if (table != null && table.Has(name)) existing = table[name];
                if (dict != null && name != null && dict.Contains(name)) existing = dict.GetAt(name);
                if (!existing.IsNull) { mapping.Set(src, existing); continue; }
                DBObject copy = so.CopyDetached();
                if (table != null) mapping.Set(src, table.Add((SymbolTableRecord)copy));
                else if (dict != null) mapping.Set(src, dict.SetAt(name ?? ("*" + src.Handle), copy));
                else throw new ArgumentException("eInvalidOwnerObject");
            }
        }

        public override void Dispose()
        {
            foreach (var o in _objects.Values.ToList()) o.Database = null;
            _objects.Clear();
            if (HostApplicationServices.WorkingDatabase == this) HostApplicationServices.WorkingDatabase = null;
            base.Dispose();
        }
    }

    public struct ObjectId
    {
        readonly Database _db;
        readonly long _h;
        internal ObjectId(Database db, long handle) { _db = db; _h = handle; }
        // Wraps a pointer value coming from native code; such an id belongs to no stand-in database.
        public ObjectId(IntPtr value) { _db = null; _h = value.ToInt64(); }
        public static ObjectId Null { get { return new ObjectId(); } }
        public bool IsNull { get { return _h == 0; } }
        public bool IsValid { get { return Resolve() != null; } }
        public bool IsErased { get { var o = Resolve(); return o == null ? !IsNull && _db != null : o.IsErased; } }
        public Database Database { get { return _db; } }
        public RXClass ObjectClass { get { var o = Resolve(); return o == null ? null : RXClass.GetClass(o.GetType()); } }
        internal long Handle { get { return _h; } }
        internal DBObject Resolve() { return (_h == 0 || _db == null) ? null : _db.Find(_h); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a._h == b._h && a._db == b._db; }
        public static bool operator !=(ObjectId a, ObjectId b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is ObjectId && (ObjectId)obj == this; }
        public override int GetHashCode() { return _h.GetHashCode(); }
    }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public int Count => _ids.Count;
        public ObjectId this[int index] => _ids[index];
        public IEnumerator GetEnumerator() { return _ids.GetEnumerator(); }
    }

    public class IdPair
    {
        internal IdPair(ObjectId value) { Value = value; }
        public ObjectId Value { get; private set; }
    }

    public class IdMapping : DisposableWrapper
    {
        readonly Dictionary<ObjectId, IdPair> _map = new Dictionary<ObjectId, IdPair>();
        internal void Set(ObjectId key, ObjectId value) { _map[key] = new IdPair(value); }
        public IdPair Lookup(ObjectId key)
        {
            IdPair p;
            if (!_map.TryGetValue(key, out p)) throw new KeyNotFoundException("eKeyNotFound");
            return p;
        }
        public IdPair this[ObjectId key] { get { return Lookup(key); } }
    }

    public class TransactionManager
    {
        readonly Database _db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction()
        {
            var t = new Transaction(_db, Stack.LastOrDefault());
            Stack.Add(t);
            return t;
        }
        public OpenCloseTransaction StartOpenCloseTransaction() { return new OpenCloseTransaction(_db); }
    }

    // Objects are live: changes show at once. Abort (or Dispose without Commit) erases the
    // objects this transaction added and restores the fields of the objects it opened for
    // write. A nested transaction that commits hands both lists to its outer transaction.
    public class Transaction : DisposableWrapper
    {
        internal readonly Database Db;
        readonly Transaction _outer;
        bool _done;
        readonly List<DBObject> _added = new List<DBObject>();
        readonly Dictionary<DBObject, DBObject> _saved = new Dictionary<DBObject, DBObject>();
        readonly List<DBObject> _opened = new List<DBObject>();

        internal Transaction(Database db, Transaction outer) { Db = db; _outer = outer; }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false); }
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject o = id.Resolve();
            if (o == null) throw new InvalidOperationException(id.IsNull ? "eNullObjectId" : "eWasErased");
            if (o.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite)
            {
                if (!o.Write) { o.Write = true; _opened.Add(o); }
                if (!Saved(o)) _saved[o] = o.Snapshot();
            }
            return o;
        }

        bool Saved(DBObject o) { return _saved.ContainsKey(o) || (_outer != null && _outer.Saved(o)); }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            if (add) _added.Add(obj);
        }

        public virtual void Commit()
        {
            // Only a second Commit throws in this stub; committing an outer transaction while an
            // inner one is still open goes through here, whereas AutoCAD requires transactions to
            // end innermost first and throws eNotTopTransaction.
            if (_done) throw new InvalidOperationException("eNotTopTransaction");
            if (_outer != null)
            {
                _outer._added.AddRange(_added);
                foreach (var kv in _saved) if (!_outer.Saved(kv.Key)) _outer._saved[kv.Key] = kv.Value;
            }
            End();
        }

        public virtual void Abort()
        {
            if (_done) return;
            foreach (var kv in _saved) kv.Key.Restore(kv.Value);
            foreach (var o in _added) o.Erase();
            End();
        }

        void End()
        {
            _done = true;
            foreach (var o in _opened) o.Write = false;
            Db.TransactionManager.Stack.Remove(this);
        }

        public override void Dispose()
        {
            if (!_done) Abort();
            base.Dispose();
        }
    }

    // Opens objects directly; there is no nesting and nothing is rolled back.
    public class OpenCloseTransaction : Transaction
    {
        readonly List<DBObject> _opened = new List<DBObject>();
        internal OpenCloseTransaction(Database db) : base(db, null) { }
        public override DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject o = id.Resolve();
            if (o == null || (o.IsErased && !openErased)) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite && !o.Write) { o.Write = true; _opened.Add(o); }
            return o;
        }
        public override void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public override void Commit() { Close(); }
        public override void Abort() { Close(); }
        void Close() { foreach (var o in _opened) o.Write = false; _opened.Clear(); }
        public override void Dispose() { Close(); }
    }

    // Current stays null until a start installs a host (then code loads template and library).
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; }
        public static Database WorkingDatabase { get; set; }
    }

    public static class AssocManager
    {
        // The stand-in keeps no associative networks, so there is nothing to evaluate.
        public static bool EvaluateTopLevelNetwork(Database database, object callback, int callbackOrder) { return true; }
    }

    internal static class Fields
    {
        internal static void Copy(object from, object to)
        {
            for (Type t = to.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, f.GetValue(from));
        }
    }
}
