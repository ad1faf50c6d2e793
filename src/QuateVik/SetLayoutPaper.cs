using System;
using Autodesk.AutoCAD.DatabaseServices;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace QuateVik
{
    public class SetLayoutPaper
    {
        /// <summary>
        /// Sets the layout's plot device to printerName and picks the device's media whose paper is
        /// width x height, either way round. An unknown printer, or no such media, throws.
        /// </summary>
        public void SetPaperSize(PlotSettingsValidator psv, string printerName, Layout layout, double width, double height,
            bool rotate)
        {
            psv.SetPlotConfigurationName(layout, printerName, null);
            psv.RefreshLists(layout);
            foreach (string mediaName in psv.GetCanonicalMediaNameList(layout))
            {
                psv.SetCanonicalMediaName(layout, mediaName);
                var paper = layout.PlotPaperSize;
                if (Same(paper.X, width) && Same(paper.Y, height) || Same(paper.X, height) && Same(paper.Y, width))
                {
                    psv.SetPlotRotation(layout, rotate ? PlotRotation.Degrees090 : PlotRotation.Degrees000);
                    return;
                }
            }
            throw new Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput,
                $"{printerName} has no paper of {width} x {height}");
        }

        private static bool Same(double a, double b) => Math.Abs(a - b) < 0.5;
    }
}
