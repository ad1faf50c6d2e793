using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using RvtSheetsToDWG.Commands;
using Xunit;

namespace RvtSheetsToDWG.Tests
{
    public class RasterToOleTests : Drawing
    {
        private string Raster(int handle, int owner, double x, double y, double width, double height)
        {
            var png = Path.Combine(Folder, $"image{handle}.png");
            using (var bitmap = new Bitmap(4, 3)) bitmap.Save(png);
            return $"{{$type:'RasterImageDef',Handle:{handle + 1},SourceFileName:'image{handle}',ActiveFileName:'{png}'}}," +
                   $"{{$type:'RasterImage',Handle:{handle},OwnerId:{owner},LayerId:4,Position:{{X:{x},Y:{y}}},Width:{width},Height:{height},ImageDefId:{handle + 1}}}";
        }

        [Fact]
        public void BindRasterReplacesEveryRasterWithAnOleObjectOfItsSize()
        {
            var doc = Open("raster.dwg", Raster(20, 12, 100, 100, 40, 30), Raster(22, 12, 10, 10, 20, 10), Raster(24, 10, 5, 5, 50, 25));

            var definitions = All<RasterImage>(doc.Database).Select(r => r.ImageDefId).ToArray();

            new RasterToOLE().BindRaster();

            var frames = All<Ole2Frame>(doc.Database).Select(o => (o.Location.X, o.Location.Y, o.WcsWidth, o.WcsHeight)).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { (-45.0, -20.0, 50.0, 25.0), (-10.0, 0.0, 20.0, 10.0), (60.0, 70.0, 40.0, 30.0) }, frames);
            Assert.Empty(All<RasterImage>(doc.Database));
            Assert.All(definitions, id => Assert.True(id.IsErased));
        }

        [Fact]
        public void BindRasterChangesNothingWithoutRasterImages()
        {
            var doc = Open("plain.dwg");

            new RasterToOLE().BindRaster();

            Assert.Empty(All<Entity>(doc.Database));
        }
    }
}
