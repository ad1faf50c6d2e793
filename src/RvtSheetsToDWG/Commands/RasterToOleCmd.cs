/*
 * Registers MsBindRaster, which shows a modeless loading window, starts the raster-to-OLE
 * conversion and then closes the window.
 */
using Autodesk.AutoCAD.Runtime;
using RvtSheetsToDWG.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;

namespace RvtSheetsToDWG.Commands
{
    public class RasterToOleCmd: ICadCommand
    {
       [CommandMethod("MsBindRaster")]
        public override void Execute()
       {
           var loadingWpf = new LoadingWpf();
           loadingWpf.GuideText.Text = $"Convert raster images to OLE";
           Application.ShowModelessWindow(Application.MainWindow.Handle, loadingWpf);
           new RasterToOLE().BindRaster();


           // BindRaster returns at its first awaited paste, so the window closes at that point
           // rather than when the conversion ends.
           loadingWpf.Close();
       }
    }
}
