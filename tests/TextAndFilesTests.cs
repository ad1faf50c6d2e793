/*
 * Tests the MText clean-up commands, the file browse prompt and the natural-order string comparer
 * against drawings opened per test. Text adds an MText of height 2.5 to a named layout and returns
 * it, so a test can check that same object after a command changes it.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RvtSheetsToDWG.Commands;
using RvtSheetsToDWG.Lib;
using Xunit;

namespace RvtSheetsToDWG.Tests
{
    public class TextAndFilesTests : Drawing
    {
        private static MText Text(string layout, double x, double y, string contents, double width, bool fill = false) =>
            Add(layout, new MText { Location = new Point3d(x, y, 0), Contents = contents, Width = width, TextHeight = 2.5, BackgroundFill = fill });

        [Fact]
        public void GetMTextObjMergesStackedFragmentsTopToBottom()
        {
            var doc = Open("text.dwg");
            // The fragments are 4 units apart and added out of order, so the merged contents show
            // that the order comes from Y, highest first, not from insertion.
            Text("Model", 0, 92, "third line", 20);
            Text("Model", 0, 100, "First line", 20);
            Text("Model", 0, 96, "second line", 20);
            // Far to the right, it is not stacked with the others and keeps its own contents.
            Text("Model", 500, 0, "far away", 20);

            GetAllMText.GetMTextObj();

            var texts = All<MText>(doc.Database).Select(t => t.Contents).OrderBy(c => c).ToArray();
            Assert.Equal(new[] { "far away", "First line second line third line" }, texts);
        }

        [Fact]
        public void WidthGrowsOnlyForWrappedUnfilledModelTextAndPaperTextLosesItsFill()
        {
            Open("text.dwg");
            var wrapped = Text("Model", 0, 0, "one two three four", 10);
            var oneLine = Text("Model", 0, 50, "short", 50);
            var filled = Text("Model", 0, 100, "one two three four", 10, true);
            var paper = Text("Layout1", 0, 0, "one two three four", 10, true);

            GetAllMText.ChangeTxtWidth();
            GetAllMText.RemoveMtextBackgroundLayout();

            // Only the narrow, unfilled model-space text that wraps grows, from 10 to 10.5; the
            // checks below show that fill or paper space each keep the width.
            Assert.Equal(10.5, wrapped.Width, 6);
            Assert.Equal(50, oneLine.Width);
            Assert.Equal(10, filled.Width);
            Assert.Equal(10, paper.Width);
            Assert.True(filled.BackgroundFill);
            // Fill is cleared only on layout text; the model-space text keeps it.
            Assert.False(paper.BackgroundFill);
        }

        [Fact]
        public void TextCleanUpLeavesADrawingWithoutMTextAlone()
        {
            var doc = Open("lines.dwg");
            var line = Add("Layout1", new Line { EndPoint = new Point3d(5, 5, 0) });

            GetAllMText.ChangeTxtWidth();
            GetAllMText.RemoveMtextBackgroundLayout();
            GetAllMText.GetMTextObj();

            Assert.Equal(new[] { line }, All<Entity>(doc.Database));
        }

        [Fact]
        public void BrowseOpenDwgReturnsThePickedFilesAndThrowsOnCancel()
        {
            // The empty answer ends the list of picked files; an empty first answer cancels the
            // prompt instead.
            Input("A-101.dwg", "A-102.dwg", "");
            Assert.Equal(new[] { "A-101.dwg", "A-102.dwg" }, new BrowseFiles().BrowseOpenDwg());

            Input("");
            Assert.Throws<OperationCanceledException>(() => new BrowseFiles().BrowseOpenDwg());
        }

        [Fact]
        public void OrdinalStringComparerSortsNumbersNaturallyIgnoringCase()
        {
            var sorted = new[] { "file10", "File9", "file1" }.OrderBy(s => s, new OrdinalStringComparer()).ToArray();

            Assert.Equal(new[] { "file1", "File9", "file10" }, sorted);
            // Both case and the space are ignored, so the two names compare as equal.
            Assert.Equal(0, new OrdinalStringComparer().Compare("Sheet A", "sheeta"));
            // A name that is a prefix of a longer one sorts first.
            Assert.True(new OrdinalStringComparer().Compare("file", "file1") < 0);
        }
    }
}
