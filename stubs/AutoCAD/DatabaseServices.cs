// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices), written from the project's callers:
// an in-memory drawing database whose objects are reached by ObjectId and Handle through transactions. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum DxfCode
    {
        Start = 0,
        LayerName = 8,
        Real = 40,
        Int32 = 90,
        Int64 = 160,
        ExtendedDataAsciiString = 1000
    }

    public enum Intersect
    {
        OnBothOperands
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer
    {
        private readonly List<TypedValue> values;
        public ResultBuffer(params TypedValue[] values) { this.values = values.ToList(); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
    }

    /// <summary>Names one object of a database; the default value is ObjectId.Null.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Object;
        internal ObjectId(DBObject o) { Object = o; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Object == null;
        public bool IsValid => Object != null;
        public bool IsErased => Object != null && Object.IsErased;
        public Database Database => Object?.Database;

        /// <summary>Opens the object through its database's innermost open transaction.</summary>
        public DBObject GetObject(OpenMode mode)
            => (Database?.TransactionManager.TopTransaction ?? throw new InvalidOperationException("No open transaction")).GetObject(this, mode);

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        /// <summary>The HKEY_CURRENT_USER path of the host's settings (its profiles live under it).</summary>
        public string UserRegistryProductRootKey { get; } = @"Software\Autodesk\AutoCAD\StandIn";
    }

    /// <summary>A drawing: objects by handle, a layer table with layer "0", a block table with model space and a table style.</summary>
    public class Database
    {
        private readonly Dictionary<long, DBObject> byHandle = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database()
        {
            TransactionManager = new TransactionManager();
            var layers = new LayerTable();
            LayerTableId = Add(layers);
            layers.Add(new LayerTableRecord { Name = "0" });
            var blocks = new BlockTable();
            BlockTableId = Add(blocks);
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            Tablestyle = Add(new TableStyle());
        }

        public string Filename { get; internal set; } = "";
        public ObjectId LayerTableId { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId Tablestyle { get; }
        public TransactionManager TransactionManager { get; }
        public event ObjectEventHandler ObjectModified;

        /// <summary>
        /// The stand-in never creates ids: an unknown handle throws. An erased object's id is returned (IsErased is
        /// true), as AutoCAD does until the drawing is saved.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (byHandle.TryGetValue(objHandle.Value, out var o)) return o.Id;
            throw new ArgumentException("Unknown handle " + objHandle.Value.ToString("X"));
        }

        internal ObjectId Add(DBObject o)
        {
            if (o.Database != null) throw new InvalidOperationException("The object is already in a database");
            o.Database = this;
            o.Handle = new Handle(nextHandle++);
            byHandle.Add(o.Handle.Value, o);
            return o.Id;
        }

        internal BlockTableRecord ModelSpace => (BlockTableRecord)((BlockTable)BlockTableId.Object)[BlockTableRecord.ModelSpace].Object;

        internal void RaiseObjectModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
    }

    public class TransactionManager
    {
        internal readonly Stack<Transaction> Open = new Stack<Transaction>();
        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            Open.Push(t);
            return t;
        }
        public Transaction TopTransaction => Open.Count > 0 ? Open.Peek() : null;
        /// <summary>The stand-in draws nothing, so there is no graphics queue to flush.</summary>
        public void QueueForGraphicsFlush() { }
    }

    /// <summary>
    /// Opened objects are the database's own instances, so an object opened twice is the same object. Ending without
    /// Commit undoes what the transaction added and erased (objects added with AddNewlyCreatedDBObject are erased,
    /// erased ones come back); other property edits stay, as the stand-in keeps no copies. When the outermost
    /// transaction commits, ObjectModified is raised for every object it opened for write that it did not create.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly List<Action> undo = new List<Action>();
        private readonly HashSet<DBObject> written = new HashSet<DBObject>();
        private readonly HashSet<DBObject> created = new HashSet<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull) throw new ArgumentNullException(nameof(id));
            if (id.IsErased) throw new InvalidOperationException("The object was erased");
            if (mode == OpenMode.ForWrite) written.Add(id.Object);
            return id.Object;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) return;
            created.Add(obj);
            undo.Add(() => obj.Erased = true);
        }

        internal void OpenedForWrite(DBObject o) => written.Add(o);
        internal void NoteErased(DBObject o) => undo.Add(() => o.Erased = false);

        public void Commit()
        {
            End();
            var outer = manager.TopTransaction;
            if (outer != null)
            {
                outer.undo.AddRange(undo);
                outer.written.UnionWith(written);
                outer.created.UnionWith(created);
                return;
            }
            foreach (var o in written.Where(o => !created.Contains(o)).ToList()) o.Database?.RaiseObjectModified(o);
        }

        public void Dispose()
        {
            if (ended) return;
            End();
            for (var i = undo.Count - 1; i >= 0; i--) undo[i]();
        }

        private void End()
        {
            if (manager.TopTransaction != this) throw new InvalidOperationException("Transactions end innermost first");
            manager.Open.Pop();
            ended = true;
        }
    }

    public abstract class DBObject : IDisposable
    {
        internal bool Erased;
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId Id => Database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId ObjectId => Id;
        public ObjectId ExtensionDictionary { get; private set; }
        public bool IsErased => Erased;
        public bool IsDisposed { get; private set; }
        /// <summary>The stand-in has no undo, so no object is ever being undone.</summary>
        public bool IsUndoing => false;

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull) ExtensionDictionary = Database.Add(new DBDictionary());
        }

        public void Erase()
        {
            Erased = true;
            Database?.TransactionManager.TopTransaction?.NoteErased(this);
        }

        public void UpgradeOpen() => Database?.TransactionManager.TopTransaction?.OpenedForWrite(this);

        /// <summary>An object in a database belongs to it, so only an object outside any database is disposed.</summary>
        public void Dispose()
        {
            if (Database == null) IsDisposed = true;
        }

        /// <summary>A copy outside any database, without extension dictionary.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Database = null;
            c.Handle = default(Handle);
            c.ExtensionDictionary = ObjectId.Null;
            c.Erased = false;
            return c;
        }
    }

    /// <summary>Keys compare case-insensitively.</summary>
    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) => entries.ContainsKey(entryName);
        public ObjectId GetAt(string entryName) => entries[entryName];

        /// <summary>Adds value to this dictionary's database; an entry replaced under the same key is erased, as nothing else owns it.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (entries.TryGetValue(searchKey, out var old) && old.Object != newValue) old.Object.Erase();
            if (newValue.Database == null) Database.Add(newValue);
            return entries[searchKey] = newValue.Id;
        }

        public ObjectId Remove(string key)
        {
            var id = entries[key];
            entries.Remove(key);
            return id;
        }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] data = new TypedValue[0];
        public ResultBuffer Data
        {
            get => new ResultBuffer(data);
            set => data = value?.AsArray() ?? new TypedValue[0];
        }
    }

    /// <summary>The stand-in keeps no style settings.</summary>
    internal sealed class TableStyle : DBObject
    {
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
    }

    public class BlockTableRecord : SymbolTableRecord
    {
        public const string ModelSpace = "*Model_Space";
        internal readonly List<Entity> Entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Add(entity);
            Entities.Add(entity);
            return entity.Id;
        }
    }

    /// <summary>Records by name, case-insensitively; enumerating gives every record's id, erased ones included.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        private SymbolTableRecord Find(string key)
            => records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

        public bool Has(string key) => Find(key) != null;
        public ObjectId this[string key] => Find(key)?.Id ?? throw new KeyNotFoundException(key);

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new ArgumentException("Duplicate record name " + value.Name);
            records.Add(value);
            return value.Database == null ? Database.Add(value) : value.Id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.Select(r => r.Id).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : SymbolTable
    {
    }

    public class BlockTable : SymbolTable
    {
    }
}
