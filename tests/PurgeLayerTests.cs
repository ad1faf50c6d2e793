using System.IO;
using RvtSheetsToDWG.Commands;
using Xunit;

namespace RvtSheetsToDWG.Tests
{
    public class PurgeLayerTests : Drawing
    {
        [Fact]
        public void PurgeLayersErasesOnlyTheUnusedLayer()
        {
            // The README's example: A holds a line, B nothing, C a line in a block definition, D is
            // current and E holds a layout's viewport.
            File.Copy("purge.dwg", Path.Combine(Folder, "purge.dwg"));
            var doc = Open("purge.dwg");

            new PurgeLayer().PurgeLayers();

            Assert.Equal(new[] { "0", "A", "C", "D", "E" }, LayerNames(doc.Database));
        }
    }
}
