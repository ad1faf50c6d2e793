/*
 * Tests that BindRaster replaces raster images with OLE frames and erases the image definitions it
 * used, and that it leaves a drawing without rasters untouched. Raster builds each image as a pair
 * of object strings for Open, backed by a small PNG in the test folder. A timer closes the dialogs
 * the command raises, so the call can return.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
            // The definition takes the next handle, so Raster(20, …) gives image 20 with
            // definition 21, which image 26 below reuses.
            return $"{{$type:'RasterImageDef',Handle:{handle + 1},SourceFileName:'image{handle}',ActiveFileName:'{png}'}}," +
                   $"{{$type:'RasterImage',Handle:{handle},OwnerId:{owner},LayerId:4,Position:{{X:{x},Y:{y}}},Width:{width},Height:{height},ImageDefId:{handle + 1}}}";
        }

        [Fact]
        public void BindRasterReplacesEveryRasterWithAnOleObjectOfItsSize()
        {
            // Image 26 shares image 20's file; image 28's file is missing.
            var doc = Open("raster.dwg", Raster(20, 12, 100, 100, 40, 30), Raster(22, 12, 10, 10, 20, 10), Raster(24, 10, 5, 5, 50, 25),
                "{$type:'RasterImage',Handle:26,OwnerId:10,LayerId:4,Position:{X:0,Y:200},Width:8,Height:6,ImageDefId:21}",
                "{$type:'RasterImageDef',Handle:29,SourceFileName:'gone',ActiveFileName:'gone.png'}",
                "{$type:'RasterImage',Handle:28,OwnerId:10,LayerId:4,Position:{X:0,Y:0},Width:1,Height:1,ImageDefId:29}");

            // Gathered before the command runs, because the replaced images are gone afterwards;
            // definition 21 appears twice, for images 20 and 26.
            var definitions = All<RasterImage>(doc.Database).Where(r => r.Path != "gone.png").Select(r => r.ImageDefId).ToArray();

            // Closes the message boxes, the missing file's error among them.
            using (var timer = new Timer { Interval = 500, Enabled = true })
            {
                timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
                new RasterToOLE().BindRaster();
            }

            // Sorting the tuples makes the check independent of the order the frames are stored
            // in.
            var frames = All<Ole2Frame>(doc.Database).Select(o => (o.Location.X, o.Location.Y, o.WcsWidth, o.WcsHeight)).OrderBy(f => f).ToArray();
            // Each frame's location is the image's top-left corner: image 20 at (100, 100) with
            // height 30 gives (100, 130).
            Assert.Equal(new[] { (0.0, 206.0, 8.0, 6.0), (5.0, 30.0, 50.0, 25.0), (10.0, 20.0, 20.0, 10.0), (100.0, 130.0, 40.0, 30.0) }, frames);
            Assert.Equal("gone.png", All<RasterImage>(doc.Database).Single().Path);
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
