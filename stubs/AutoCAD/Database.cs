// Stand-in for AutoCAD's drawing database: an in-memory table of objects by handle. Its drawing files
// are plain JSON of its own (see the README), though they keep the .dwg name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DuplicateRecordCloning { Ignore, Replace, MangleName }

    public sealed class Database : IDisposable
    {
        // Handles 1 to 3 are the block table, the layer table and the layout dictionary.
        internal readonly SortedDictionary<long, DBObject> Objects = new SortedDictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            Add(new BlockTable());
            Add(new LayerTable());
            Add(new DBDictionary());
            TransactionManager = new TransactionManager();
            if (!buildDefaultDrawing) return;
            Clayer = Add(new LayerTableRecord { Name = "0", ColorIndex = 7 });
            foreach (var (block, layout) in new[] { ("*Model_Space", "Model"), ("*Paper_Space", "Layout1"), ("*Paper_Space0", "Layout2") })
                Add(new Layout { LayoutName = layout, BlockTableRecordId = Add(new BlockTableRecord { Name = block }) });
            CurrentLayout = "Model";
            TileMode = true;
        }

        public ObjectId BlockTableId => new ObjectId(this, 1);
        public ObjectId LayerTableId => new ObjectId(this, 2);
        public ObjectId LayoutDictionaryId => new ObjectId(this, 3);
        public TransactionManager TransactionManager { get; }
        public ObjectId Clayer { get; set; }
        public bool TileMode { get; set; }
        internal string CurrentLayout { get; set; }

        /// <summary>
        /// Extents are worked out from the corners of model space entities on each read, so with no
        /// entities Min or Max of an empty sequence throws, whereas AutoCAD keeps them as stored
        /// header values that exist even for an empty drawing.
        /// </summary>
        public Point3d Extmin => Extent(Enumerable.Min);
        public Point3d Extmax => Extent(Enumerable.Max);

        private Point3d Extent(Func<IEnumerable<double>, double> pick)
        {
            var corners = ModelSpace.Entities.SelectMany(e => e.Corners).ToList();
            return new Point3d(pick(corners.Select(p => p.X)), pick(corners.Select(p => p.Y)), pick(corners.Select(p => p.Z)));
        }

        internal BlockTableRecord ModelSpace => Get<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(this));
        internal IEnumerable<T> All<T>() where T : DBObject => Objects.Values.OfType<T>().Where(o => !o.IsErased).ToList();
        internal T Get<T>(ObjectId id) where T : DBObject => id.Database == this && Objects.TryGetValue(id.Handle, out var o) ? o as T : null;

        internal ObjectId Add(DBObject obj)
        {
            if (obj.Handle == 0) obj.Handle = _nextHandle;
            _nextHandle = Math.Max(_nextHandle, obj.Handle + 1);
            obj.Database = this;
            Objects[obj.Handle] = obj;
            return obj.ObjectId;
        }

        // As in AutoCAD, a read drawing file stays open until CloseInput(true) or Dispose.
        private FileStream _input;

        public void CloseInput(bool closeFile)
        {
            if (closeFile) Dispose();
        }

        /// <summary>
        /// Only the input file is closed here and every object stays usable, whereas disposing an
        /// AutoCAD Database frees the whole drawing.
        /// </summary>
        public void Dispose()
        {
            _input?.Dispose();
            _input = null;
        }

        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            DrawingFile file;
            try
            {
                _input = new FileStream(fileName, FileMode.Open, FileAccess.Read, fileSharing);
                var text = new StreamReader(_input).ReadToEnd();
                file = JsonConvert.DeserializeObject<DrawingFile>(text, Settings(this));
            }
            catch (System.Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                throw new Exception(ErrorStatus.FilerError, $"Cannot read {fileName}: {e.Message}");
            }
            foreach (var obj in file.Objects) Add(obj);
            Clayer = file.Clayer;
            TileMode = file.TileMode;
            CurrentLayout = file.CurrentLayout;
        }

        /// <summary>Writes the drawing, erased objects left out.</summary>
        public void SaveAs(string fileName)
        {
            var file = new DrawingFile
            {
                Clayer = Clayer, TileMode = TileMode, CurrentLayout = CurrentLayout,
                Objects = Objects.Values.Where(o => o.Handle > 3 && !o.IsErased).ToList()
            };
            File.WriteAllText(fileName, JsonConvert.SerializeObject(file, Formatting.Indented, Settings(this)));
        }

        private static JsonSerializerSettings Settings(Database db) => new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
            SerializationBinder = new ShortTypeNames(),
            Converters = { new ObjectIdConverter() },
            Context = new StreamingContext(StreamingContextStates.All, db)
        };

        private sealed class DrawingFile
        {
            public ObjectId Clayer;
            public bool TileMode;
            public string CurrentLayout;
            public List<DBObject> Objects = new List<DBObject>();
        }

        /// <summary>"$type" holds the bare class name, such as "Line".</summary>
        private sealed class ShortTypeNames : Newtonsoft.Json.Serialization.ISerializationBinder
        {
            public Type BindToType(string assemblyName, string typeName) =>
                typeof(DBObject).Assembly.GetType(typeof(DBObject).Namespace + "." + typeName, true);

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.Name;
            }
        }

        /// <summary>An ObjectId is written as its handle and read back into the database being read.</summary>
        private sealed class ObjectIdConverter : JsonConverter<ObjectId>
        {
            public override void WriteJson(JsonWriter writer, ObjectId value, JsonSerializer serializer) =>
                writer.WriteValue(value.Handle);

            public override ObjectId ReadJson(JsonReader reader, Type objectType, ObjectId existingValue, bool hasExistingValue,
                JsonSerializer serializer) =>
                new ObjectId((Database)serializer.Context.Context, Convert.ToInt64(reader.Value));
        }

        /// <summary>
        /// Takes out of ids every layer or block that is still referenced: by an entity of any block
        /// table record, as layer "0" or as the current layer.
        /// </summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId> { Clayer, Get<LayerTable>(LayerTableId)["0"] };
            foreach (var entity in All<Entity>().Where(e => Get<BlockTableRecord>(e.OwnerId)?.IsErased == false))
            {
                used.Add(entity.LayerId);
                if (entity is BlockReference reference) used.Add(reference.BlockTableRecord);
            }
            foreach (var id in used) ids.Remove(id);
        }

        /// <summary>
        /// Copies the objects of another database into the block table record ownerId of this one,
        /// with the layers, blocks and image definitions that they use. A layer or block whose name
        /// is taken here arrives, under MangleName, as "$0$NAME" ("$1$NAME" and on when that is
        /// taken); layer "0" maps onto this drawing's "0".
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping,
            DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // The cloning and deferTranslation arguments are ignored in this stub, so a taken name
            // is always mangled, whereas AutoCAD keeps this drawing's record under Ignore and
            // overwrites it under Replace.
            foreach (ObjectId source in identifiers) CloneEntity(source, id, mapping);
        }

        private ObjectId CloneEntity(ObjectId source, ObjectId owner, IdMapping mapping)
        {
            var clone = source.Target.Clone();
            clone.OwnerId = owner;
            Add(clone);
            mapping.Add(source, clone.ObjectId);
            ((Entity)clone).Remap(id => CloneReference(id, mapping));
            return clone.ObjectId;
        }

        private ObjectId CloneReference(ObjectId source, IdMapping mapping)
        {
            if (source.IsNull || source.Database == this) return source;
            if (mapping.TryGetValue(source, out var mapped)) return mapped;
            var original = source.Target;
            var layers = Get<LayerTable>(LayerTableId);
            if (original is LayerTableRecord layer && layer.Name == "0")
            {
                mapping.Add(source, layers["0"]);
                return layers["0"];
            }
            var clone = original.Clone();
            if (clone is SymbolTableRecord record)
            {
                var table = record is LayerTableRecord ? (SymbolTable)layers : Get<BlockTable>(BlockTableId);
                for (var n = 0; table.Has(record.Name); n++) record.Name = $"${n}${((SymbolTableRecord)original).Name}";
            }
            Add(clone);
            mapping.Add(source, clone.ObjectId);
            if (original is BlockTableRecord block)
                foreach (var entityId in block) CloneEntity(entityId, clone.ObjectId, mapping);
            return clone.ObjectId;
        }

        /// <summary>AUDIT: an entity whose layer is erased or missing goes to layer "0" when fixing.</summary>
        internal int Audit(bool fix)
        {
            var broken = All<Entity>().Where(e => Get<LayerTableRecord>(e.LayerId)?.IsErased != false).ToList();
            if (fix) foreach (var entity in broken) entity.LayerId = Get<LayerTable>(LayerTableId)["0"];
            return broken.Count;
        }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = handle == 0 ? null : database;
            Handle = handle;
        }

        public static readonly ObjectId Null = default;
        public Database Database { get; }
        internal long Handle { get; }
        internal DBObject Target => Database?.Get<DBObject>(this);
        public bool IsNull => Handle == 0;
        public bool IsValid => Target != null;
        public bool IsErased => Target?.IsErased == true;
        /// <summary>
        /// The name is "AcDb" plus the stub's class name, which matches AutoCAD for Line but not
        /// for DBDictionary, whose AutoCAD class is AcDbDictionary.
        /// </summary>
        public Runtime.RXClass ObjectClass => new Runtime.RXClass("AcDb" + Target.GetType().Name);

        /// <summary>Opens the object without a transaction; the stand-in hands out the live object.</summary>
        public DBObject Open(OpenMode mode, bool openErased = false)
        {
            // openErased is ignored, so an erased object opens all the same, whereas AutoCAD
            // throws unless openErased is true; ForWrite only sets a flag here and never fails on
            // an object that is already open.
            var target = Target ?? throw new Exception(ErrorStatus.NullObjectId);
            if (mode == OpenMode.ForWrite) target.IsWriteEnabled = true;
            return target;
        }

        public bool Equals(ObjectId other) => Database == other.Database && Handle == other.Handle;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => $"({Handle})";
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> _ids;
        public ObjectIdCollection() { _ids = new List<ObjectId>(); }
        public ObjectIdCollection(ObjectId[] ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void Remove(ObjectId id) => _ids.Remove(id);
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class IdMapping
    {
        private readonly Dictionary<ObjectId, ObjectId> _pairs = new Dictionary<ObjectId, ObjectId>();
        public IdPair this[ObjectId key] => new IdPair(key, _pairs[key]);
        internal void Add(ObjectId key, ObjectId value) => _pairs[key] = value;
        internal bool TryGetValue(ObjectId key, out ObjectId value) => _pairs.TryGetValue(key, out value);
    }

    public sealed class TransactionManager
    {
        private readonly Stack<Transaction> _open = new Stack<Transaction>();
        public Transaction TopTransaction => _open.Count > 0 ? _open.Peek() : null;

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(() => _open.Pop());
            _open.Push(transaction);
            return transaction;
        }
    }

    /// <summary>Hands out the live objects: a change holds at once, committed or not.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly Action _end;
        private readonly List<DBObject> _opened = new List<DBObject>();
        internal Transaction(Action end) { _end = end; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = id.Open(mode, openErased);
            _opened.Add(obj);
            return obj;
        }

        /// <summary>
        /// Does nothing in this stub; in AutoCAD it hands a new object to the transaction, so the
        /// object is closed with it and dropped if the transaction aborts.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }

        public void Dispose()
        {
            foreach (var obj in _opened) obj.Dispose();
            _end();
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.Get<BlockTable>(db.BlockTableId)["*Model_Space"];
    }
}
