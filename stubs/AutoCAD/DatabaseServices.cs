// Stand-in for AutoCAD's managed API (the host program is not rebuilt): the in-memory drawing database.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    /// <summary>Identifies an object of one database. Null (default) identifies nothing.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = handle;
        }

        public static ObjectId Null => default(ObjectId);
        public Database Database { get; }
        internal long Handle { get; }
        public bool IsNull => Handle == 0;

        /// <summary>Opens the object (works with or without a transaction); the top transaction closes it when it ends.</summary>
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);

        /// <summary>As AutoCAD, refuses an entity on a locked layer for write unless the open is forced.</summary>
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (IsNull) throw new InvalidOperationException("null ObjectId");
            DBObject obj = Database.Get(this);
            obj.Open(mode == OpenMode.ForWrite, forceOpenOnLockedLayer);
            // With no transaction open, the object is still returned here and is never marked
            // closed. AutoCAD's ObjectId.GetObject throws when no transaction is active.
            Database.TransactionManager.TopTransaction?.Opened.Add(obj);
            return obj;
        }

        public bool Equals(ObjectId other) => Handle == other.Handle && ReferenceEquals(Database, other.Database);
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    /// <summary>A drawing. A new one holds layer "0" and an empty model space.</summary>
    public class Database
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database()
        {
            TransactionManager = new TransactionManager();
            LayerTable layers = new LayerTable();
            LayerTableId = Add(layers);
            BlockTable blocks = new BlockTable();
            BlockTableId = Add(blocks);
            layers.Add(new LayerTableRecord { Name = "0" });
            // A new database here holds only layer "0" and model space. AutoCAD's default drawing
            // also holds paper-space blocks and other standard table records.
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }

        internal ObjectId Add(DBObject obj)
        {
            if (!obj.ObjectId.IsNull) return obj.ObjectId;
            ObjectId id = new ObjectId(this, nextHandle++);
            objects.Add(id.Handle, obj);
            obj.ObjectId = id;
            obj.Database = this;
            if (obj is Entity entity) entity.Layer = entity.Layer; // resolves LayerId
            return id;
        }

        internal DBObject Get(ObjectId id)
        {
            if (id.Database != this || !objects.TryGetValue(id.Handle, out DBObject obj))
                throw new InvalidOperationException("unknown ObjectId " + id);
            return obj;
        }

        internal ObjectId FindLayer(string name)
        {
            LayerTable layers = (LayerTable)Get(LayerTableId);
            return layers.Has(name) ? layers[name] : ObjectId.Null;
        }
    }

    /// <summary>Keeps the stack of open transactions.</summary>
    public class TransactionManager
    {
        private readonly List<Transaction> open = new List<Transaction>();

        internal TransactionManager() { }

        public Transaction StartTransaction()
        {
            Transaction tr = new Transaction(this);
            open.Add(tr);
            return tr;
        }

        /// <summary>The innermost open transaction, or null.</summary>
        public Transaction TopTransaction => open.Count == 0 ? null : open[open.Count - 1];
        public int NumberOfActiveTransactions => open.Count;

        internal void End(Transaction tr) => open.Remove(tr);
    }

    /// <summary>Opens objects and closes them when it ends. Changes are kept whether or not it commits (no rollback).</summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        internal readonly List<DBObject> Opened = new List<DBObject>();

        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        /// <summary>
        /// The openErased argument is dropped and nothing in this stub can be erased, while AutoCAD
        /// refuses to open an erased object unless openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.GetObject(mode, openErased, forceOpenOnLockedLayer);

        /// <summary>Nothing to do: AppendEntity and SymbolTable.Add already stored the object.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() => End();
        public void Abort() => End();
        /// <summary>
        /// Disposing without an earlier Commit keeps every change in this stub. AutoCAD treats that
        /// as an abort and rolls the changes back, as it does for Abort.
        /// </summary>
        public void Dispose() => End();

        private void End()
        {
            manager.End(this);
            foreach (DBObject obj in Opened) obj.IsClosed = true;
            Opened.Clear();
        }
    }

    public abstract class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
        public Database Database { get; internal set; }

        /// <summary>Only a flag: set by opening for write and UpgradeOpen, nothing checks it.</summary>
        public bool IsWriteEnabled { get; internal set; } = true;
        internal bool IsClosed;
        private bool forced;

        internal void Open(bool write, bool forceOpenOnLockedLayer)
        {
            IsClosed = false;
            forced = forceOpenOnLockedLayer;
            IsWriteEnabled = false;
            if (write) UpgradeOpen();
        }

        /// <summary>Refused for an entity on a locked layer, unless the object was opened forced.</summary>
        public void UpgradeOpen()
        {
            if (!forced && this is Entity e && !e.LayerId.IsNull && ((LayerTableRecord)Database.Get(e.LayerId)).IsLocked)
                throw new InvalidOperationException("eOnLockedLayer");
            IsWriteEnabled = true;
        }
        public void DowngradeOpen() => IsWriteEnabled = false;
    }

    public abstract class Entity : DBObject
    {
        private string layer = "0";

        /// <summary>Layer name; setting it also sets LayerId (Null for a name the drawing lacks).</summary>
        public string Layer
        {
            get => layer;
            set
            {
                layer = value;
                // A layer name the drawing lacks gives a Null LayerId here and is accepted, while
                // AutoCAD throws when an entity's Layer is set to an unknown name.
                LayerId = Database == null ? ObjectId.Null : Database.FindLayer(value);
            }
        }

        public ObjectId LayerId { get; private set; }
        /// <summary>
        /// These setters work even when the entity was opened only for read, while AutoCAD throws
        /// eNotOpenForWrite for a change to an object that is not open for write.
        /// </summary>
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1.0;
        public bool Visible { get; set; } = true;
    }

    public class DBText : Entity
    {
        private string textString = "";

        /// <summary>Refused once the transaction the text was got through has ended (it is closed).</summary>
        public string TextString { get => IsClosed ? throw new InvalidOperationException("eNotOpenForRead") : textString; set => textString = value; }
        /// <summary>
        /// Only TextString checks whether the object is closed. Height and the other properties
        /// here still read and write after the transaction ends, while AutoCAD refuses such access.
        /// </summary>
        public double Height { get; set; } = 0.2;
        public double WidthFactor { get; set; } = 1.0;
        public double Rotation { get; set; }
    }

    public class Polyline : Entity
    {
        public double ConstantWidth { get; set; }
    }

    public class Polyline2d : Entity { }

    public class Line : Entity { }

    public class Circle : Entity
    {
        public double Radius { get; set; } = 1.0;
    }

    public enum HatchStyle { Normal, Outer, Ignore }

    public enum HatchPatternType { UserDefined, PreDefined, CustomDefined }

    public class Hatch : Entity
    {
        public HatchStyle HatchStyle { get; set; } = HatchStyle.Normal;
        public double PatternScale { get; set; } = 1.0;
        public bool PatternDouble { get; set; }
        public double PatternAngle { get; set; }
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public string PatternName { get; private set; } = "";

        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            PatternType = patternType;
            PatternName = patternName;
        }
    }

    public abstract class Dimension : Entity
    {
        /// <summary>The dimension style's name (an ObjectId in AutoCAD).</summary>
        public string DimensionStyle { get; set; } = "Standard";

        /// <summary>Text override; "" shows the measurement.</summary>
        public string DimensionText { get; set; } = "";
    }

    public class RotatedDimension : Dimension { }

    public class AlignedDimension : Dimension { }

    /// <summary>Named records, looked up case-insensitively, enumerated in the order added.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new ArgumentException("duplicate record name: " + record.Name);
            ObjectId id = Database.Add(record);
            ids.Add(id);
            return id;
        }

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] => Find(name) ?? throw new KeyNotFoundException(name);

        private ObjectId? Find(string name)
        {
            foreach (ObjectId id in ids)
                if (string.Equals(((SymbolTableRecord)Database.Get(id)).Name, name, StringComparison.OrdinalIgnoreCase))
                    return id;
            return null;
        }

        public IEnumerator<ObjectId> GetEnumerator() => ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : SymbolTable { }

    public class BlockTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }
    }

    /// <summary>A block (model space is one); enumerates its entities in the order appended.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<ObjectId> entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.Add(entity);
            entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
