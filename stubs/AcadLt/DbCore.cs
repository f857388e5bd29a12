// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): the drawing database, ids, transactions, tables and layouts.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    /// <summary>INSUNITS codes as stored in a drawing.</summary>
    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        /// <summary>
        /// This stub stops at code 14. AutoCAD's UnitsValue also names higher INSUNITS codes, such
        /// as decameters and parsecs, so a cast from one of those values yields no named member
        /// here.
        /// </summary>
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14
    }

    /// <summary>A drawing held in memory. Objects are reached through ObjectIds (handles into this database).</summary>
    public class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 0x20;
        private string _currentLayout = "Model";
        private string _lastPaperLayout;

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Register(new BlockTable(), ObjectId.Null);
            LayerTableId = Register(new LayerTable(), ObjectId.Null);
            LayoutDictionaryId = Register(new DBDictionary(), ObjectId.Null);
            TextStyleTableId = Register(new TextStyleTable(), ObjectId.Null);
            AddLayer("0");
            AddTextStyle("Standard");
            var model = AddBlock(BlockTableRecord.ModelSpace);
            var layout = new Layout { LayoutName = "Model", TabOrder = 0 };
            layout.ModelType = true;
            AttachLayout(layout, model);
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId TextStyleTableId { get; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        /// <summary>Full path of the file this drawing was loaded from (empty for a new drawing).</summary>
        public string Filename { get; internal set; } = string.Empty;

        /// <summary>Model space when the Model layout is current, else the current layout's paper space.</summary>
        public ObjectId CurrentSpaceId
        {
            get
            {
                var layout = FindLayout(_currentLayout);
                return layout == null ? ModelSpaceId : layout.BlockTableRecordId;
            }
        }

        // ---- host-side API (not part of the Autodesk surface) ----

        public ObjectId ModelSpaceId => BlockTable[BlockTableRecord.ModelSpace];
        public BlockTableRecord ModelSpace => (BlockTableRecord)GetObjectById(ModelSpaceId);
        public BlockTable BlockTable => (BlockTable)GetObjectById(BlockTableId);
        public LayerTable LayerTable => (LayerTable)GetObjectById(LayerTableId);
        public DBDictionary LayoutDictionary => (DBDictionary)GetObjectById(LayoutDictionaryId);
        public Layout ModelLayout => FindLayout("Model");

        /// <summary>All layouts, Model first, then by TabOrder.</summary>
        public List<Layout> Layouts
        {
            get
            {
                var list = new List<Layout>();
                foreach (DBDictionaryEntry e in LayoutDictionary)
                    if (GetObjectById(e.Value) is Layout l && !l.IsErased) list.Add(l);
                list.Sort((a, b) => a.ModelType != b.ModelType ? (a.ModelType ? -1 : 1) : a.TabOrder.CompareTo(b.TabOrder));
                return list;
            }
        }

        /// <summary>Raised after the current layout changes (host code keeps TILEMODE in step).</summary>
        public event EventHandler CurrentLayoutChanged;

        /// <summary>Name of the current layout ("Model" or a paper layout name); setting an unknown name throws.</summary>
        public string CurrentLayoutName
        {
            get { return _currentLayout; }
            set
            {
                var layout = FindLayout(value);
                if (layout == null) throw new ArgumentException("No layout named " + value);
                if (layout.LayoutName == _currentLayout) return;
                _currentLayout = layout.LayoutName;
                if (!layout.ModelType) _lastPaperLayout = layout.LayoutName;
                CurrentLayoutChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>TILEMODE as the drawing sees it: true when the Model layout is current. Setting false
        /// switches to the last used (else the first) paper layout.</summary>
        public bool TileMode
        {
            get { return FindLayout(_currentLayout)?.ModelType ?? true; }
            set
            {
                if (value) { CurrentLayoutName = "Model"; return; }
                if (!TileMode) return;
                var target = _lastPaperLayout == null ? null : FindLayout(_lastPaperLayout);
                if (target == null) target = Layouts.Find(l => !l.ModelType);
                if (target != null) CurrentLayoutName = target.LayoutName;
            }
        }

        public Layout FindLayout(string name)
        {
            if (name == null) return null;
            foreach (var l in Layouts)
                if (string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase)) return l;
            return null;
        }

        /// <summary>Adds a paper layout with its own paper space block.</summary>
        public Layout AddLayout(string name)
        {
            if (FindLayout(name) != null) throw new ArgumentException("Layout exists: " + name);
            int paper = Layouts.Count - 1;
            var space = AddBlock(paper == 0 ? BlockTableRecord.PaperSpace : BlockTableRecord.PaperSpace + (paper - 1));
            var layout = new Layout { LayoutName = name, TabOrder = paper + 1 };
            AttachLayout(layout, space);
            return layout;
        }

        private void AttachLayout(Layout layout, BlockTableRecord space)
        {
            layout.BlockTableRecordId = space.ObjectId;
            LayoutDictionary.Set(layout.LayoutName, layout);
            space.LayoutId = layout.ObjectId;
        }

        public BlockTableRecord AddBlock(string name)
        {
            var btr = new BlockTableRecord { Name = name };
            BlockTable.AddRecord(btr);
            return btr;
        }

        /// <summary>Returns the layer, creating it when missing.</summary>
        public LayerTableRecord AddLayer(string name)
        {
            var existing = GetLayer(name);
            if (existing != null) return existing;
            var layer = new LayerTableRecord { Name = name };
            LayerTable.AddRecord(layer);
            return layer;
        }

        /// <summary>Returns the text style, creating it (with no font file) when missing.</summary>
        public TextStyleTableRecord AddTextStyle(string name)
        {
            var table = (TextStyleTable)GetObjectById(TextStyleTableId);
            var id = table.Find(name);
            if (!id.IsNull) return (TextStyleTableRecord)GetObjectById(id);
            var style = new TextStyleTableRecord { Name = name };
            table.AddRecord(style);
            return style;
        }

        public LayerTableRecord GetLayer(string name)
        {
            var id = LayerTable.Find(name);
            return id.IsNull ? null : (LayerTableRecord)GetObjectById(id);
        }

        /// <summary>The object behind an id, without a transaction (null when unknown).</summary>
        public DBObject GetObjectById(ObjectId id)
        {
            DBObject obj;
            return _objects.TryGetValue(id.Handle, out obj) ? obj : null;
        }

        /// <summary>Live entities of a block table record, in drawing order.</summary>
        public List<Entity> EntitiesOf(ObjectId spaceId)
        {
            var list = new List<Entity>();
            if (GetObjectById(spaceId) is BlockTableRecord btr)
                foreach (ObjectId id in btr)
                    if (GetObjectById(id) is Entity e) list.Add(e);
            return list;
        }

        /// <summary>Drawable pieces of a space in its coordinates: only visible entities on layers that are
        /// on and thawed (and plottable when forPlot). Viewports show the model entities lying in their view.</summary>
        public List<AcadLt.DrawItem> Draw(ObjectId spaceId, bool forPlot)
        {
            var sink = new AcadLt.DrawSink(this, true, forPlot);
            foreach (var e in EntitiesOf(spaceId)) e.DrawInto(sink, Matrix3d.Identity);
            return sink.Items;
        }

        /// <summary>The top-most shown entity of the space passing within tolerance of the point (lines), or
        /// containing it (text boxes); null when none.</summary>
        public Entity PickEntity(ObjectId spaceId, Point3d point, double tolerance)
        {
            var list = EntitiesOf(spaceId);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var sink = new AcadLt.DrawSink(this, true, false);
                list[i].DrawInto(sink, Matrix3d.Identity);
                foreach (var item in sink.Items)
                    if (item.Hits(point.X, point.Y, tolerance)) return list[i];
            }
            return null;
        }

        /// <summary>Extents of everything in the space (all entities, whatever their layer); null when empty.</summary>
        public Extents3d? SpaceExtents(ObjectId spaceId)
        {
            var sink = new AcadLt.DrawSink(this, false, false);
            foreach (var e in EntitiesOf(spaceId)) e.DrawInto(sink, Matrix3d.Identity);
            return sink.Extents();
        }

        internal ObjectId Register(DBObject obj, ObjectId owner)
        {
            if (obj.Database != null) throw new InvalidOperationException("eAlreadyInDb");
            long handle = _nextHandle++;
            var id = new ObjectId(this, handle);
            _objects[handle] = obj;
            obj.Attach(this, id, owner);
            TransactionManager.TopTransaction?.OnUndo(() => { _objects.Remove(handle); obj.Detach(); });
            obj.OnRegistered();
            return id;
        }
    }

    public class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _stack = new List<Transaction>();

        internal TransactionManager(Database db)
        {
            _db = db;
        }

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            _stack.Add(tr);
            return tr;
        }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        internal void End(Transaction tr)
        {
            _stack.Remove(tr);
        }
    }

    /// <summary>Opens objects by id. Objects added or erased inside it are put back when it ends without Commit.</summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly List<DBObject> _opened = new List<DBObject>();
        private readonly List<Action> _undo = new List<Action>();
        private bool _ended;

        internal Transaction(TransactionManager manager)
        {
            _manager = manager;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (_ended) throw new InvalidOperationException("eNoActiveTransactions");
            if (id.IsNull) throw new ArgumentException("eNullObjectId");
            var obj = id.Database.GetObjectById(id);
            if (obj == null) throw new InvalidOperationException("eUnknownHandle");
            if (obj.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite) obj.WriteOpen = true;
            _opened.Add(obj);
            return obj;
        }

        /// <summary>Takes part of a new object added to the database inside this transaction.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (obj.Database == null) throw new InvalidOperationException("eNotInDatabase");
            if (add) _opened.Add(obj);
            else obj.Erase(true);
        }

        public void Commit()
        {
            End();
        }

        public void Abort()
        {
            if (_ended) return;
            // Only what was recorded through OnUndo is rolled back: objects registered and Erase
            // calls. Property changes made to opened objects stay. AutoCAD's Abort undoes every
            // change made inside the transaction.
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            End();
        }

        public void Dispose()
        {
            Abort();
        }

        internal void OnUndo(Action undo)
        {
            _undo.Add(undo);
        }

        private void End()
        {
            if (_ended) return;
            _ended = true;
            foreach (var o in _opened) o.WriteOpen = false;
            _manager.End(this);
        }
    }

    /// <summary>Handle of an object in a Database; value equality.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database db, long handle)
        {
            Database = db;
            Handle = handle;
        }

        public static ObjectId Null => default(ObjectId);
        public Database Database { get; }
        /// <summary>
        /// The handle is a plain long in this stub. AutoCAD's ObjectId.Handle returns a Handle
        /// structure.
        /// </summary>
        public long Handle { get; }
        public bool IsNull => Handle == 0 || Database == null;
        public bool IsErased => !IsNull && (Database.GetObjectById(this)?.IsErased ?? true);

        public bool Equals(ObjectId other) => Handle == other.Handle && ReferenceEquals(Database, other.Database);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        /// <summary>
        /// This prints the handle. AutoCAD's ObjectId.ToString prints the id's internal number
        /// instead, so the text differs between the two.
        /// </summary>
        public override string ToString() => "(" + Handle + ")";
    }

    public class RXClass
    {
        internal RXClass(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class DBObject : IDisposable
    {
        private bool _erased;

        /// <summary>Nothing to release: the stand-in's objects hold no native memory.</summary>
        public void Dispose()
        {
        }

        public ObjectId ObjectId { get; private set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database { get; private set; }
        public bool IsErased => _erased;
        /// <summary>True for a new (not yet added) object or one opened ForWrite / upgraded.</summary>
        public bool IsWriteEnabled => Database == null || WriteOpen;
        internal bool WriteOpen { get; set; }

        public void UpgradeOpen()
        {
            WriteOpen = true;
        }

        public void Erase()
        {
            Erase(true);
        }

        public void Erase(bool erasing)
        {
            if (Database == null) throw new InvalidOperationException("eNotInDatabase");
            AssertWrite();
            if (_erased == erasing) return;
            _erased = erasing;
            Database.TransactionManager.TopTransaction?.OnUndo(() => _erased = !erasing);
        }

        internal void AssertWrite()
        {
            if (!IsWriteEnabled) throw new InvalidOperationException("eNotOpenForWrite");
        }

        internal void Attach(Database db, ObjectId id, ObjectId owner)
        {
            Database = db;
            ObjectId = id;
            OwnerId = owner;
        }

        internal void Detach()
        {
            _erased = true;
        }

        /// <summary>Called once the object has its id (sub-objects register here).</summary>
        internal virtual void OnRegistered()
        {
        }

        internal virtual string ClassName => "AcDb" + GetType().Name;
        public RXClass GetRXClass() => new RXClass(ClassName);
    }

    /// <summary>Base of BlockTable and LayerTable: an ordered set of named records.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        public bool Has(string name) => !Find(name).IsNull;

        public ObjectId this[string name]
        {
            get
            {
                var id = Find(name);
                // A missing name throws System.Collections.Generic.KeyNotFoundException here.
                // AutoCAD throws its own Runtime.Exception with eKeyNotFound, so catch blocks
                // written for one type miss the other.
                if (id.IsNull) throw new KeyNotFoundException("eKeyNotFound: " + name);
                return id;
            }
        }

        internal ObjectId Find(string name)
        {
            foreach (var id in this)
                if (Database.GetObjectById(id) is SymbolTableRecord r && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                    return id;
            return ObjectId.Null;
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            AssertWrite();
            return AddRecord(record);
        }

        internal ObjectId AddRecord(SymbolTableRecord record)
        {
            if (string.IsNullOrEmpty(record.Name)) throw new ArgumentException("eInvalidInput: record needs a name");
            if (Has(record.Name)) throw new ArgumentException("eDuplicateRecordName: " + record.Name);
            var id = Database.Register(record, ObjectId);
            _records.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var id in _records.ToArray())
                if (!id.IsErased) yield return id;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTable : SymbolTable
    {
        internal override string ClassName => "AcDbBlockTable";
    }

    public class LayerTable : SymbolTable
    {
        internal override string ClassName => "AcDbLayerTable";
    }

    public class TextStyleTable : SymbolTable
    {
        internal override string ClassName => "AcDbTextStyleTable";
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>Font file (.shx or .ttf); empty = the host's default font.</summary>
        public string FileName { get; set; } = string.Empty;
        public string BigFontFileName { get; set; } = string.Empty;
        internal override string ClassName => "AcDbTextStyleTableRecord";
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsPlottable { get; set; } = true;
        /// <summary>ACI colour 1..255 (7 = white/black).</summary>
        public short Color { get; set; } = 7;
        internal override string ClassName => "AcDbLayerTableRecord";
    }

    /// <summary>A block definition, model space or a paper space; enumerates the ids of its live entities.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public Point3d Origin { get; set; }
        /// <summary>Path of the referenced drawing for an xref block.</summary>
        public string PathName { get; set; } = string.Empty;
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        public bool IsLayout => !LayoutId.IsNull;
        public ObjectId LayoutId { get; internal set; }
        internal override string ClassName => "AcDbBlockTableRecord";

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            return Append(entity);
        }

        internal ObjectId Append(Entity entity)
        {
            if (Database == null) throw new InvalidOperationException("eNotInDatabase");
            var id = Database.Register(entity, ObjectId);
            _entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var id in _entities.ToArray())
                if (!id.IsErased) yield return id;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Named object ids in insertion order.</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        public int Count => _entries.Count;

        public bool Contains(string key) => _entries.Exists(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public ObjectId GetAt(string key)
        {
            var hit = _entries.Find(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            // As with the symbol table indexer, a missing key throws KeyNotFoundException here,
            // not AutoCAD's Runtime.Exception with eKeyNotFound.
            if (hit.Key == null) throw new KeyNotFoundException("eKeyNotFound: " + key);
            return hit.Value;
        }

        public ObjectId SetAt(string key, DBObject value)
        {
            AssertWrite();
            return Set(key, value);
        }

        internal ObjectId Set(string key, DBObject value)
        {
            // An existing key (compared ignoring case) throws here. AutoCAD's DBDictionary.SetAt
            // replaces the entry stored under that key instead.
            if (Contains(key)) throw new ArgumentException("eDuplicateKey: " + key);
            var id = value.Database == null ? Database.Register(value, ObjectId) : value.ObjectId;
            _entries.Add(new DBDictionaryEntry(key, id));
            return id;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            foreach (var e in _entries.ToArray())
                if (!e.Value.IsErased) yield return e;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A layout (Model or a paper sheet); its page setup state is the PlotSettings part.</summary>
    public class Layout : PlotSettings
    {
        public Layout() : base(false)
        {
        }

        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        internal override string ClassName => "AcDbLayout";
    }

    /// <summary>Layouts of the active document's drawing.</summary>
    public class LayoutManager
    {
        private readonly Database _db;

        private LayoutManager(Database db)
        {
            _db = db;
        }

        public static LayoutManager Current
        {
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                return doc == null || doc.Database == null ? null : new LayoutManager(doc.Database);
            }
        }

        /// <summary>Manager over any database (host code and tests).</summary>
        public static LayoutManager For(Database db) => new LayoutManager(db);

        public string CurrentLayout
        {
            get { return _db.CurrentLayoutName; }
            set { _db.CurrentLayoutName = value; }
        }

        public int LayoutCount => _db.Layouts.Count;
        public bool LayoutExists(string name) => _db.FindLayout(name) != null;

        public ObjectId GetLayoutId(string name)
        {
            var layout = _db.FindLayout(name);
            return layout == null ? ObjectId.Null : layout.ObjectId;
        }
    }

    /// <summary>A view: the region shown in the drawing window.</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 297;
        public double Width { get; set; } = 420;
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d Target { get; set; }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d other)
        {
            AddPoint(other.MinPoint);
            AddPoint(other.MaxPoint);
        }

        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY)
        {
            MinPoint = new Point2d(minX, minY);
            MaxPoint = new Point2d(maxX, maxY);
        }

        public Extents2d(Point2d min, Point2d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }
}
