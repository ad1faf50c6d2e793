using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QuateVik;
using RvtSheetsToDWG.Services;
using Xunit;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace RvtSheetsToDWG.Tests
{
    public class MergeTests : Drawing
    {
        /// <summary>
        /// No Z is written, so points read with Z 0; colour 256 is ByLayer.
        /// </summary>
        private static string Line(int handle, int owner, int layer, double x1, double y1, double x2, double y2, int color = 256) =>
            $"{{$type:'Line',Handle:{handle},OwnerId:{owner},LayerId:{layer},ColorIndex:{color},StartPoint:{{X:{x1},Y:{y1}}},EndPoint:{{X:{x2},Y:{y2}}}}}";

        private static string Layer(int handle, string name) => $"{{$type:'LayerTableRecord',Handle:{handle},Name:'{name}'}}";

        /// <summary>
        /// Every viewport sits on Layout1's paper space and layer 0, 200 by 150 at (150,100); only
        /// the model point it shows varies.
        /// </summary>
        private static string Viewport(int handle, double viewX, double viewY) =>
            $"{{$type:'Viewport',Handle:{handle},OwnerId:12,LayerId:4,CenterPoint:{{X:150,Y:100}},Width:200,Height:150,ViewCenter:{{X:{viewX},Y:{viewY}}},ViewHeight:60}}";

        [Fact]
        public void ImportSheetsPlacesEachFileAndItsLayoutSideBySide()
        {
            // S1's content spans (100,200)-(200,240), S2's (-50,-30)-(30,0); both have A-WALL.
            Open("S1.dwg", Layer(5, "A-WALL"), Layer(6, "S1-TEXT"), Line(20, 10, 5, 100, 200, 150, 240),
                Line(21, 10, 6, 120, 210, 200, 230), Viewport(22, 150, 220));
            Open("S2.dwg", Layer(5, "A-WALL"), Layer(6, "S2-DIM"), Line(20, 10, 5, -50, -30, 10, 0),
                Line(21, 10, 6, 0, -20, 30, -10), Viewport(22, -10, -15));
            var doc = Open("merged.dwg");
            var start = new Point2d(0, 0);

            var importer = new SheetsImportService();
            importer.ImportSheets(Path.Combine(Folder, "S1.dwg"), ref start);
            importer.ImportSheets(Path.Combine(Folder, "S2.dwg"), ref start);

            var lines = All<Line>(doc.Database);
            // Each sheet's minimum comes from its first line's start: (100,200) for S1 and
            // (-50,-30) for S2.
            Point3d Min(params string[] layers) => new Point3d(
                lines.Where(l => layers.Contains(l.Layer)).Min(l => l.StartPoint.X), lines.Where(l => layers.Contains(l.Layer)).Min(l => l.StartPoint.Y), 0);
            // S1 moves by (-100,-200) to start (0,0), so it then spans x 0 to 100.
            Assert.Equal(new Point3d(0, 0, 0), Min("A-WALL", "S1-TEXT"));
            // S2 is expected 30 past that edge, a move of (180,30); its clashing A-WALL arrives as
            // $0$A-WALL.
            Assert.Equal(new Point3d(130, 0, 0), Min("$0$A-WALL", "S2-DIM"));
            Assert.Equal(new[] { "$0$A-WALL", "0", "A-WALL", "S1-TEXT", "S2-DIM" }, LayerNames(doc.Database));

            Point2d View(string layout) => Get<Viewport>(Get<Layout>(LayoutManager.Current.GetLayoutId(layout)).GetViewports().OfType<ObjectId>().Single()).ViewCenter;
            // View centres move with their sheets: (150,220) + (-100,-200) = (50,20), and
            // (-10,-15) + (180,30) = (170,15).
            Assert.Equal(new Point2d(50, 20), View("S1"));
            Assert.Equal(new Point2d(170, 15), View("S2"));
            // The sheet files are released once imported.
            File.Open(Path.Combine(Folder, "S1.dwg"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void LayerInfoTakesTheNameAfterTheSecondDollar()
        {
            string Uniq(string name) => new LayerInfo(new LayerTableRecord { Name = name }).UniqLayerName;

            // The expected names fit splitting at each $ and joining the pieces after the second:
            // $0$0$Walls gives 0 and Walls, and a name without $ gives an empty string.
            Assert.Equal("A-WALL", Uniq("$0$A-WALL"));
            Assert.Equal("Walls", Uniq("$$Walls"));
            Assert.Equal("0Walls", Uniq("$0$0$Walls"));
            Assert.Equal("", Uniq("Walls"));
        }

        [Fact]
        public void SetPaperSizePicksTheDevicesMediaOfThatSizeEitherWayRound()
        {
            Open("paper.dwg");
            var layout = Get<Layout>(LayoutManager.Current.GetLayoutId("Layout1"));
            var psv = PlotSettingsValidator.Current;

            // 420 by 594 is asked for and the media named 594 x 420 is expected, so either
            // orientation must match.
            new SetLayoutPaper().SetPaperSize(psv, "DWG To PDF.pc3", layout, 420, 594, false);

            Assert.Equal("DWG To PDF.pc3", layout.PlotConfigurationName);
            Assert.Equal("A2 (594 x 420 mm)", layout.CanonicalMediaName);
            // An unknown device and a size expected to match no media must both raise AutoCAD's
            // Runtime.Exception.
            Assert.Throws<Exception>(() => new SetLayoutPaper().SetPaperSize(psv, "No such printer", layout, 420, 594, false));
            Assert.Throws<Exception>(() => new SetLayoutPaper().SetPaperSize(psv, "DWG To PDF.pc3", layout, 100, 100, false));
        }

        [Fact]
        public void ChangeEntityColorToLayerColorSetsEveryEntityByLayer()
        {
            // Colours 1, 3 and 5 sit in model space, Layout1's paper space and the DOOR block,
            // covering every block table record.
            var doc = Open("colors.dwg", "{$type:'BlockTableRecord',Handle:14,Name:'DOOR'}",
                Line(20, 10, 4, 0, 0, 1, 1, 1), Line(21, 12, 4, 0, 0, 1, 1, 3), Line(22, 14, 4, 0, 0, 1, 1, 5));

            new ChangeEntityColor().ChangeEntityColorToLayerColor();

            Assert.All(All<Entity>(doc.Database), e => Assert.Equal(256, e.ColorIndex));
            Assert.Equal(3, All<Entity>(doc.Database).Length);
        }

        [Fact]
        public void AuditProjectMovesEntitiesOffErasedLayersAndReportsThem()
        {
            var doc = Open("audit.dwg", Layer(5, "GONE"), Line(20, 10, 5, 0, 0, 1, 1), Line(21, 10, 4, 0, 0, 1, 1));
            // Erasing the first line's layer record leaves one line on an erased layer.
            var line = Get<Line>(All<Line>(doc.Database)[0].ObjectId);
            Get<LayerTableRecord>(line.LayerId).Erase();
            var output = new StringWriter();
            System.Console.SetOut(output);

            new Audit().AuditProject();

            Assert.All(All<Line>(doc.Database), l => Assert.Equal("0", l.Layer));
            // The captured output is expected to report one problem found and one fixed.
            Assert.Contains("found 1 fixed 1", output.ToString());
        }
    }
}
