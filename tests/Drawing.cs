using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The active document and standard input are shared, as in the host, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RvtSheetsToDWG.Tests
{
    /// <summary>Writes drawings in the stand-in's file format, in a folder of the test's own.</summary>
    public abstract class Drawing : IDisposable
    {
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>Layer "0" (4), model space (10) with its layout, and Layout1's paper space (12).</summary>
        private const string Base = "{$type:'LayerTableRecord',Handle:4,Name:'0'},{$type:'BlockTableRecord',Handle:10,Name:'*Model_Space'}," +
            "{$type:'Layout',Handle:11,LayoutName:'Model',BlockTableRecordId:10},{$type:'BlockTableRecord',Handle:12,Name:'*Paper_Space'}," +
            "{$type:'Layout',Handle:13,LayoutName:'Layout1',BlockTableRecordId:12}";

        /// <summary>Opens the named drawing as the active document: Base plus the objects given, else a new drawing.</summary>
        protected Document Open(string name, params string[] objects)
        {
            var path = Path.Combine(Folder, name);
            if (objects.Length > 0)
                File.WriteAllText(path, $"{{Clayer:4,TileMode:true,CurrentLayout:'Model',Objects:[{Base},{string.Join(",", objects)}]}}");
            return Application.DocumentManager.Open(path);
        }

        protected static void Input(params string[] lines) => Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));

        protected static T Get<T>(ObjectId id) where T : DBObject => (T)id.Open(OpenMode.ForRead);

        /// <summary>Appends the entity to the space of the named layout.</summary>
        protected static T Add<T>(string layout, T entity) where T : Entity
        {
            var layoutId = LayoutManager.Current.GetLayoutId(layout);
            Get<BlockTableRecord>(Get<Layout>(layoutId).BlockTableRecordId).AppendEntity(entity);
            return entity;
        }

        /// <summary>The live objects of type T in every block table record.</summary>
        protected static T[] All<T>(Database db) where T : DBObject =>
            Get<BlockTable>(db.BlockTableId).SelectMany(Get<BlockTableRecord>).Select(Get<DBObject>).OfType<T>().ToArray();

        protected static string[] LayerNames(Database db) =>
            Get<LayerTable>(db.LayerTableId).Select(id => Get<LayerTableRecord>(id).Name).OrderBy(n => n).ToArray();

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
