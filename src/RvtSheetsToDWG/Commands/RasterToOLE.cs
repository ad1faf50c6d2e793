/*
 * Replaces raster images with embedded OLE frames on every layout. For each layout it makes that
 * layout current, finds raster entities in its block, and puts each image file on the clipboard.
 * It then pastes the image with PASTECLIP at the image's upper-left corner and sizes and moves the
 * new frame to match the raster. Rasters that produced a frame, and their definitions, are erased
 * only after all layouts are done, and the transaction is committed once.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RvtSheetsToDWG.Lib;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Image = System.Drawing.Image;

namespace RvtSheetsToDWG.Commands
{
    public class RasterToOLE
    {
        /// <summary>
        /// Sizes of every raster found, cleared at the start of each BindRaster run.
        /// </summary>
        private List<double> _imageWidths = new List<double>();
        private List<double> _imageHeights = new List<double>();

        /// <summary>
        /// Being async void, it returns to its caller at the first awaited paste, and the caller
        /// cannot wait for the rest of the conversion.
        /// </summary>
        public async void BindRaster()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var ed = doc.Editor;
                var lm = LayoutManager.Current;
                // Compared with each entity's runtime class name to pick out raster images.
                var imagetype = "AcDbRasterImage";
                var objectIds = new List<ObjectId>();
                var rasterImages = new List<RasterImage>();
                var rasterImageDefs = new List<RasterImageDef>();

                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var btr =
                        (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
                            OpenMode.ForWrite);
                    var layObjects = trans.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                    _imageWidths=new List<double>();
                    _imageHeights=new List<double>();
                    foreach (DBDictionaryEntry layObject in layObjects)
                    {
                        // Making the layout current lets the paste command place its frame in that
                        // layout.
                        lm.CurrentLayout = layObject.Key;
                        var layout = trans.GetObject(lm.GetLayoutId(layObject.Key), OpenMode.ForRead) as Layout;
                        var blktbl = trans.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite) as BlockTableRecord;
                        // Each entity has its own try, so one failing image shows a message and
                        // the loop moves on to the next entity.
                        foreach (var imageId in blktbl)
                            try
                            {
                                if (imageId.ObjectClass.Name == imagetype)
                                {
                                    var raster = trans.GetObject(imageId, OpenMode.ForWrite) as RasterImage;
                                    _imageWidths.Add(raster.Width);
                                    _imageHeights.Add(raster.Height);
                                    // Get the image definition
                                    var rasterDef =
                                        trans.GetObject(raster.ImageDefId, OpenMode.ForWrite) as RasterImageDef;

                                    // The paste point is the image's upper-left corner, where the
                                    // OLE frame's location sits.
                                    var position = new Point3d(raster.Position.X,
                                        raster.Position.Y + raster.Height, 0);
                                    // Loads the bitmap from the raster's file path so it can be
                                    // placed on the clipboard for PASTECLIP.
                                    var image = Image.FromFile(raster.Path);
                                    Clipboard.SetImage(image);

                                    // The insertion point is passed as an "x,y" string answering
                                    // the paste command's point prompt.
                                    await ed.CommandAsync("._pasteclip", position.X+","+ position.Y);
                                    // The pasted copy no longer needs the bitmap or its file.
                                    image.Dispose();
                                    // The newest entity after the paste is taken as the frame; if
                                    // there is none, the raster is neither recorded nor erased.
                                    var ole = Utils.EntLast();
                                    if (ole != ObjectId.Null)
                                    {
                                        objectIds.Add(ole);
                                        //Change OLE attributes
                                        var ole2Frame = trans.GetObject(ole, OpenMode.ForWrite) as Ole2Frame;
                                        // Gives the frame the raster's world size, then moves it
                                        // by the vector from its current Location to the target
                                        // corner.
                                        ole2Frame.WcsHeight = raster.Height;
                                        ole2Frame.WcsWidth = raster.Width;
                                        var vector3d = ole2Frame.Location.GetVectorTo(position);
                                        ole2Frame.TransformBy(Matrix3d.Displacement(vector3d));
                                        rasterImages.Add(raster);
                                        rasterImageDefs.Add(rasterDef);
                                    }
                                }
                            }
                            catch (System.Exception e)
                            {
                                MessageBox.Show(e.ToString());
                            }
                    }

                    // Images and definitions are erased once each, after every layout has been
                    // processed.
                    foreach (var rasterImage in rasterImages) rasterImage.Erase();
                    // When two images share one definition, the list holds it twice; Distinct
                    // reduces it to one.
                    foreach (var rasterImageDef in rasterImageDefs.Distinct())
                    {
                        rasterImageDef.Erase();
                    }

                    trans.Commit();
                    // The count includes only pastes that produced a new entity.
                    new BIMTools.Lib.AutoClosingMessageBox($"There are {objectIds.Count} images embedded as OLE", "", 2000);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void PasteImage(Document acDoc, RasterImage raster, double x, double y)
        {
        }

        private static Image ResizeImage(Image imgToResize, Size size)
        {
            return new Bitmap(imgToResize, size);
        }
    }
}
