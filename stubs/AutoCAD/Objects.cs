// Stand-in for AutoCAD's database objects: symbol tables, layers, blocks, the layout dictionary,
// layouts and their plot settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class DBObject : IDisposable
    {
        [JsonProperty] internal long Handle { get; set; }
        [JsonProperty] public ObjectId OwnerId { get; internal set; }
        public Database Database { get; internal set; }
        public ObjectId ObjectId => new ObjectId(Database, Handle);
        public ObjectId Id => ObjectId;
        public bool IsErased { get; private set; }
        public void Erase() => Erase(true);
        /// <summary>
        /// Erasing needs no write open in this stub; AutoCAD throws for an object that is open only
        /// for read.
        /// </summary>
        public void Erase(bool erasing) => IsErased = erasing;
        /// <summary>Set by an open for write; reset when the object or its transaction is closed.</summary>
        public bool IsWriteEnabled { get; internal set; }

        public void UpgradeOpen()
        {
            if (IsWriteEnabled) throw new Exception(ErrorStatus.WasOpenForWrite);
            IsWriteEnabled = true;
        }

        /// <summary>Closes an object opened without a transaction.</summary>
        public void Dispose() => IsWriteEnabled = false;

        internal DBObject Clone()
        {
            var clone = (DBObject)MemberwiseClone();
            clone.Handle = 0;
            clone.Database = null;
            return clone;
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal abstract IEnumerable<SymbolTableRecord> Records { get; }

        /// <summary>
        /// A name not in the table gives ObjectId.Null in this stub, unlike AutoCAD, whose indexer
        /// throws.
        /// </summary>
        public ObjectId this[string key] =>
            Records.FirstOrDefault(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;

        public bool Has(string key) => !this[key].IsNull;
        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable
    {
        internal override IEnumerable<SymbolTableRecord> Records => Database.All<BlockTableRecord>();
    }

    public sealed class LayerTable : SymbolTable
    {
        internal override IEnumerable<SymbolTableRecord> Records => Database.All<LayerTableRecord>();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        [JsonProperty] public string Name { get; set; }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        [JsonProperty] public bool IsLocked { get; set; }
        [JsonProperty] public bool IsFrozen { get; set; }
        [JsonProperty] internal short ColorIndex { get; set; } = 7;
        public Color Color { get => new Color(ColorIndex); set => ColorIndex = value.ColorIndex; }
    }

    /// <summary>Model space, a layout's paper space or a block definition; it holds the entities it owns.</summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        internal IEnumerable<Entity> Entities => Database.All<Entity>().Where(e => e.OwnerId == ObjectId);

        /// <summary>
        /// This stub neither requires the record to be open for write nor rejects an entity already
        /// in a database; AutoCAD throws in both cases.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            entity.OwnerId = ObjectId;
            Database.Add(entity);
            entity.OnAppended();
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>The layout dictionary, in the order of its keys.</summary>
    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<DBDictionaryEntry> Entries => Database.All<Layout>()
            .OrderBy(l => l.LayoutName, StringComparer.OrdinalIgnoreCase)
            .Select(l => new DBDictionaryEntry(l.LayoutName, l.ObjectId)).ToList();

        public int Count => Entries.Count;
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum PlotType { Display, Extents, Limits, View, Window, Layout }
    public enum StdScaleType { ScaleToFit }
    public enum PlotRotation { Degrees000, Degrees090, Degrees180, Degrees270 }

    public abstract class PlotSettings : DBObject
    {
        [JsonProperty] public string PlotConfigurationName { get; internal set; }
        [JsonProperty] public string CanonicalMediaName { get; internal set; }
        [JsonProperty] public Point2d PlotPaperSize { get; internal set; }
        [JsonProperty] public PlotRotation PlotRotation { get; internal set; }
        [JsonProperty] public PlotType PlotType { get; internal set; }
        [JsonProperty] public bool UseStandardScale { get; internal set; }
        [JsonProperty] public bool PlotCentered { get; internal set; }
        [JsonProperty] public StdScaleType StdScaleType { get; internal set; }
        [JsonProperty] internal bool ZoomToPaperOnUpdate { get; set; }

        public void CopyFrom(PlotSettings other)
        {
            PlotConfigurationName = other.PlotConfigurationName;
            CanonicalMediaName = other.CanonicalMediaName;
            PlotPaperSize = other.PlotPaperSize;
            PlotRotation = other.PlotRotation;
            PlotType = other.PlotType;
            UseStandardScale = other.UseStandardScale;
            PlotCentered = other.PlotCentered;
            StdScaleType = other.StdScaleType;
            ZoomToPaperOnUpdate = other.ZoomToPaperOnUpdate;
        }
    }

    public sealed class Layout : PlotSettings
    {
        [JsonProperty] public string LayoutName { get; set; }
        [JsonProperty] public ObjectId BlockTableRecordId { get; internal set; }
        public bool ModelType => BlockTableRecordId == SymbolUtilityServices.GetBlockModelSpaceId(Database);

        public ObjectIdCollection GetViewports() => new ObjectIdCollection(Database.Get<BlockTableRecord>(BlockTableRecordId)
            .Entities.OfType<Viewport>().Select(v => v.ObjectId).ToArray());
    }

    /// <summary>Acts on the active document's drawing.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        private static Database Db => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

        public string CurrentLayout
        {
            get => Db.CurrentLayout;
            set
            {
                Db.CurrentLayout = value;
                Db.TileMode = GetLayoutId(value) == GetLayoutId("Model");
            }
        }

        public ObjectId GetLayoutId(string name) => Db.All<Layout>()
            .FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;

        /// <summary>
        /// A layout name already in use is accepted here; AutoCAD throws for it.
        /// </summary>
        public ObjectId CreateLayout(string newName)
        {
            var block = new BlockTableRecord();
            Db.Add(block);
            block.Name = "*Paper_Space" + block.Handle;
            return Db.Add(new Layout { LayoutName = newName, BlockTableRecordId = block.ObjectId });
        }

        /// <summary>
        /// Given Model, this stub erases model space and its layout; AutoCAD refuses to delete the
        /// Model layout.
        /// </summary>
        public void DeleteLayout(string name)
        {
            var layout = Db.Get<Layout>(GetLayoutId(name));
            var block = Db.Get<BlockTableRecord>(layout.BlockTableRecordId);
            foreach (var entity in block.Entities) entity.Erase();
            block.Erase();
            layout.Erase();
        }
    }

    /// <summary>Plot devices and their media, each with its paper size in mm, come from PlotDevices.json.</summary>
    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();
        private readonly Dictionary<string, Dictionary<string, double[]>> _devices;

        private PlotSettingsValidator()
        {
            using (var reader = new StreamReader(typeof(PlotSettingsValidator).Assembly.GetManifestResourceStream("PlotDevices.json")))
                _devices = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, double[]>>>(reader.ReadToEnd());
        }

        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            if (plotDeviceName == null || !_devices.ContainsKey(plotDeviceName))
                throw new Exception(ErrorStatus.InvalidPlotDevice, $"Unknown plot device \"{plotDeviceName}\"");
            plotSet.PlotConfigurationName = plotDeviceName;
            if (mediaName != null) SetCanonicalMediaName(plotSet, mediaName);
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
        {
            var names = new StringCollection();
            names.AddRange(_devices[plotSet.PlotConfigurationName].Keys.ToArray());
            return names;
        }

        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
        {
            // An unknown media name throws .NET's KeyNotFoundException here, not AutoCAD's
            // Runtime.Exception.
            var size = _devices[plotSet.PlotConfigurationName][mediaName];
            plotSet.CanonicalMediaName = mediaName;
            plotSet.PlotPaperSize = new Point2d(size[0], size[1]);
        }

        public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotation) => plotSet.PlotRotation = rotation;
        public void SetPlotType(PlotSettings plotSet, PlotType plotType) => plotSet.PlotType = plotType;
        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) => plotSet.UseStandardScale = useStandard;
        public void SetPlotCentered(PlotSettings plotSet, bool isCentered) => plotSet.PlotCentered = isCentered;
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) => plotSet.StdScaleType = scaleType;
        public void SetZoomToPaperOnUpdate(PlotSettings plotSet, bool doZoom) => plotSet.ZoomToPaperOnUpdate = doZoom;

        /// <summary>The lists are read from the data file each time, so there is nothing to refresh.</summary>
        public void RefreshLists(PlotSettings plotSet) { }
    }
}
