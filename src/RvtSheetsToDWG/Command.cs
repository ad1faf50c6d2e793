/*
 * Merges several DWG sheet files into the active drawing and then prepares the resulting layouts
 * for plotting. SheetsMergingCommand drives the run. It reads run settings from a JSON file in the
 * user's Documents folder, then gets a start point and a file list, either from those settings
 * when an auto-run flag is set or by prompting the user. It imports the files one after another
 * with SheetsImportService and, unless speed export is on, merges '$'-prefixed layers that share a
 * name. OverrideNewLayouts then sets plot settings on each paper-space layout, explodes its block
 * references, optionally freezes viewport layers, and runs the MText, colour, audit and purge
 * steps. ReadExportSheets must fill the fields before anything else runs, and WriteExportSheets
 * resets the file at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QuateVik;
using RvtSheetsToDWG.Commands;
using RvtSheetsToDWG.Lib;
using RvtSheetsToDWG.Services;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Newtonsoft.Json;

namespace RvtSheetsToDWG
{
    public sealed class Command
    {
        /// <summary>
        /// Only its count is read: a layout gets a paper size only when this list has as many
        /// entries as _sheetFiles.
        /// </summary>
        private List<string> _orientationList;
        /// <summary>
        /// Widths and heights are read at the same index as the layout's file in _sheetFiles.
        /// </summary>
        private List<double> _paperWidthList;
        private List<double> _paperHeightList;
        private string _printerName;
        /// <summary>
        /// Setting either this flag or _runAcadSilent makes AutoRunCmd true, which skips all
        /// prompts. This flag also queues a save at the end of OverrideNewLayouts.
        /// </summary>
        private bool _runAcadVisible;
        private bool _runAcadSilent;
        private bool _changeColorEntity;
        private bool _hiddenViewport;
        private bool _rasterToOle;
        /// <summary>
        /// When set, layer merging, per-layout paper sizing, audit and purge are all skipped.
        /// </summary>
        private bool _speedExport;
        /// <summary>
        /// Auto-run file list. A layout gets its paper size only if its name equals one of these
        /// file names without the extension.
        /// </summary>
        private List<string> _sheetFiles;

        #region **PROGRESS BAR**

        private string _progressText = "QuateVik";
        private readonly List<string> _layoutNames = new List<string>();
        private readonly List<string> TotalError = new List<string>();

        /// <summary>
        /// Created, if absent, when a Command is constructed; the settings file named by jsonFile
        /// lives in this folder.
        /// </summary>
        readonly DirectoryInfo directory = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QuateVikRevit", "MergeSheets"));

        private readonly string jsonFile = "AutoAcadCmd.json";

        /// <summary>
        /// Silent mode shows the window as a bare red, topmost label at the screen's top-left
        /// corner. Otherwise it opens as a modeless window owned by AutoCAD's main window, so the
        /// command keeps running while it is open.
        /// </summary>
        private void ShowProgressBar(ProgressWindow progressWindow)
        {
            if (_runAcadSilent)
            {
                progressWindow.Topmost = true;
                progressWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                progressWindow.TbProgress.FontSize = 12;
                progressWindow.TbProgress.FontWeight = FontWeight.FromOpenTypeWeight(500);
                progressWindow.TbProgress.Foreground = new SolidColorBrush(Colors.Red);
                progressWindow.SizeToContent = SizeToContent.WidthAndHeight;
                progressWindow.GridProgress.Background = new SolidColorBrush(Colors.Transparent);
                progressWindow.ProgressBar.Visibility = Visibility.Collapsed;
                // Set before Show, because WPF refuses to change AllowsTransparency once a window
                // has been shown.
                progressWindow.AllowsTransparency = true;
                progressWindow.Top = 0;
                progressWindow.Left = 0;
                progressWindow.Show();
            }
            else
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .ShowModelessWindow(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle,
                        progressWindow);
            }
        }

        #endregion
        #region **Combine DWG**


        /// <summary>
        /// Runs in a fixed order: settings, then point, then files, then imports and the layer
        /// merge under one document lock, then layout processing, then the settings reset.
        /// </summary>
        public void SheetsMergingCommand()
        {
            var progressWindow = new ProgressWindow();
            try
            {
                // Must come first, because GetPoint, SelectMergingFiles and all later steps read
                // the fields this call fills.
                ReadExportSheets();

                var startPoint = GetPoint();
                var files = SelectMergingFiles();
                var importer = new SheetsImportService();

                // Shown only after the prompts, so a cancelled file dialog never displays the
                // window.
                ShowProgressBar(progressWindow);

                progressWindow.ProgressBar.Maximum = files.Count;

                var documentAcad = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                using (documentAcad.LockDocument())
                {
                    var index = 0;
                    var failed = -1;
                    // index counts imported files. A failed import lowers index and breaks the
                    // foreach. The next pass skips files before index, so that file is tried
                    // again once; if it fails again it is skipped. With three files and a
                    // failure on the second, index goes 1, 2, back to 1, and the next pass
                    // starts at the second file.
                    while (index < files.Count)
                    {
                        foreach (var file in files)
                        {
                            if (files.IndexOf(file) < index) continue;
                            index++;

                            _progressText = System.IO.Path.GetFileNameWithoutExtension(file);
                            _layoutNames.Add(_progressText);

                            progressWindow.ProgressBar.Dispatcher.Invoke(() => progressWindow.ProgressBar.Value = index,
                                System.Windows.Threading.DispatcherPriority.Background);
                            progressWindow.TbProgress.Text = $@"{_progressText} -> {index}/{files.Count}";

                            try
                            {
                                // The same startPoint variable is passed by ref for every file, so
                                // any change the importer makes to it carries over to the next
                                // import.
                                importer.ImportSheets(file, ref startPoint);
                            }
                            catch (Exception ex1)
                            {
                                // Only AutoCAD runtime exceptions reach this catch, because
                                // Exception is aliased to Autodesk.AutoCAD.Runtime.Exception.
                                documentAcad.Editor.WriteMessage($"Reload layout -> \"{System.IO.Path.GetFileName(file)}\" Drawing\n\n{ex1.Message}");
                                if (failed == index) continue;
                                failed = index--;
                                break;
                            }
                        }
                    }

                    if (!_speedExport)
                    {
                        MergeLayers(progressWindow);
                    }
                }

                // Runs after the lock above has been released; OverrideNewLayouts takes its own
                // lock.
                OverrideNewLayouts(progressWindow);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A cancelled file dialog ends the command quietly. AutoCAD runtime errors are
                // shown and recorded, and other exception types pass through uncaught.
                System.Windows.Forms.MessageBox.Show(ex.Message);
                TotalError.Add(ex.ToString());
            }
            finally
            {
                // Closes the window even when it was never shown.
                progressWindow.Close();
            }

            // Reached after a cancel or a caught error, but not after an uncaught exception.
            WriteExportSheets();
        }

        /// <summary>
        /// In auto-run the origin is returned without a prompt. Pressing ESC also gives the origin,
        /// as the prompt text says.
        /// </summary>
        private Point2d GetPoint()
        {
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            {
                if (AutoRunCmd())
                {
                    return new Point2d(0, 0);
                }
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var editor = document.Editor;
                var getPoint = new Autodesk.AutoCAD.EditorInput.PromptPointOptions(string.Empty)
                {
                    Message = "PICK A START POINT\nPress ESC = (0, 0, 0)"
                };
                var promptPoint = editor.GetPoint(getPoint);
                if (promptPoint.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel) return new Point2d(0, 0);
                var res = promptPoint.Value;
                return new Point2d(res.X, res.Y);
            }
        }

        /// <summary>
        /// Auto-run returns a copy of _sheetFiles in its stored order. Otherwise a multi-select DWG
        /// dialog is shown, and closing it without a selection throws OperationCanceledException.
        /// </summary>
        private List<string> SelectMergingFiles()
        {
            if (AutoRunCmd())
            {
                return _sheetFiles.ToList();
            }
            var openFileDialog = new Autodesk.AutoCAD.Windows.OpenFileDialog("Select DWG files", string.Empty,
                "dwg", string.Empty, Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.AllowMultiple);

            var dialogResult = openFileDialog.ShowModal();
            if (dialogResult != true)
            {
                throw new OperationCanceledException();
            }

            // The sorted order sets both the import sequence and the progress count.
            var selectedFiles = openFileDialog.GetFilenames()
                .OrderBy(i => i, new Lib.OrdinalStringComparer())
                .ToList();

            return selectedFiles;
        }

        private string GetCommonNamePart(IEnumerable<string> fileNames)
        {
            var names = fileNames.Select(System.IO.Path.GetFileNameWithoutExtension).ToList();

            var commonPart = names.Select(str => str.TakeWhile((c, index) => names.All(s => s[index] == c)))
                .FirstOrDefault();

            return new string(commonPart?.ToArray());
        }

        #endregion

        #region **MERGE LAYERS**

        /// <summary>
        /// Groups candidate layers by LayerInfo.UniqLayerName and merges each group into one layer.
        /// For example, "$0$Walls" and "$1$Walls" both give "Walls". Entities on the layer sorted
        /// second move to the one sorted first, the second layer is erased, and the first is
        /// renamed "Walls".
        /// </summary>
        void MergeLayers(ProgressWindow progressWindow)
        {
            var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var sameLayers = new List<LayerInfo>();
            var othersLayers = new List<LayerInfo>();

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                using (var blockTable = database.BlockTableId.GetObjectAs<BlockTable>())
                using (var layerTable = database.LayerTableId.OpenAs<LayerTable>())
                {
                    foreach (ObjectId layerId in layerTable)
                    {
                        var layerTableRecord = layerId.GetObjectAs<LayerTableRecord>(true);
                        var layerTableRecordName = layerTableRecord.Name;
                        // Layer 0 can be neither renamed nor erased.
                        if (layerTableRecordName == "0") continue;
                        // Candidates must be unlocked, must not be the current layer, must start
                        // with '$' and must hold at least two '$'. Every other layer goes to
                        // othersLayers, where it can still receive a group's entities.
                        if (!layerTableRecord.IsLocked && //FIND LAYER LIKE $0$0$ANYTHING OR $$ANYTHING
                            database.Clayer != layerTableRecord.Id &&
                            layerTableRecordName.StartsWith("$") &&
                            layerTableRecordName.Count(c => c == '$') >= 2)
                        {
                            sameLayers.Add(new LayerInfo(layerTableRecord));
                        }
                        else
                        {
                            othersLayers.Add(new LayerInfo(layerTableRecord));
                        }
                    }

                    try
                    {
                        // FIND SAME LAYER ENTITIES

                        foreach (var sameName in sameLayers.GroupBy(l => l.UniqLayerName))
                        {
                            var sameNameSortedLayers = sameName.OrderBy(l => l.FullName).ToList();
                            // The layer whose full name sorts first is the one kept for the group.
                            var mainLayer = sameNameSortedLayers[0];
                            _progressText = "MERGE LAYER..." + mainLayer.UniqLayerName;
                            progressWindow.Dispatcher.Invoke(
                                () => progressWindow.TbProgress.Text = _progressText,
                                System.Windows.Threading.DispatcherPriority.Background);
                            var unionLayers = sameNameSortedLayers.Skip(1).Select(l => l.FullName).ToList();
                            // An ordinary layer that already has the group's name takes the
                            // group's entities, and the kept layer is then erased.
                            var otherLayer = othersLayers.FirstOrDefault(info =>
                                string.Equals(info.FullName, mainLayer.UniqLayerName, StringComparison.OrdinalIgnoreCase));
                            // Scans every block table record, so entities in model space, in
                            // layouts and inside block definitions are all moved.
                            foreach (var btrId in blockTable)
                            {
                                foreach (var entity in GetEntities(btrId.GetObjectAs<BlockTableRecord>()))
                                {
                                    if (otherLayer != null && (entity.Layer == mainLayer.FullName || unionLayers.Contains(entity.Layer)))
                                    {
                                        entity.SetLayerId(otherLayer.Layer.Id, false);
                                    }
                                    else
                                    {
                                        if (unionLayers.Contains(entity.Layer))
                                        {
                                            entity.SetLayerId(mainLayer.Layer.Id, false);
                                        }
                                    }
                                }
                            }

                            // Erased only after the scan above has moved every entity off these
                            // layers.
                            foreach (var layerInfo in sameNameSortedLayers.Skip(1))
                            {
                                layerInfo.Layer.Erase(true);
                            }

                            if (otherLayer == null)
                            {
                                // Safe to rename here because the other group members are already
                                // erased and no ordinary layer holds this name.
                                mainLayer.Layer.Name = mainLayer.UniqLayerName;
                            }
                            else
                            {
                                mainLayer.Layer.Erase(true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An error stops the remaining groups, but the commit below still keeps
                        // the groups already merged.
                        System.Windows.Forms.MessageBox.Show(e.Message);
                    }
                }

                transaction.Commit();
            }
        }

        #endregion

        #region **REGEN LAYOUT
        /// <summary>
        /// Walks the layout dictionary inside one transaction. Each paper-space layout gets its
        /// plot settings, block explosion and viewport freezing, and every remaining layout is made
        /// current and zoomed, so the last one processed stays current. After the commit, the
        /// drawing-wide MText, colour, raster, audit and purge steps run, and in visible mode a
        /// save is queued.
        /// </summary>
        public void OverrideNewLayouts(ProgressWindow progressWindow)
        {
            var documentAcad = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var database = documentAcad.Database;
            var editor = documentAcad.Editor;
            try
            {
                using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                using (var transaction = documentAcad.TransactionManager.StartTransaction())
                {
                    var dictLayouts = transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                    var countLayout = dictLayouts.Count;

                    foreach (DBDictionaryEntry layout in dictLayouts)
                    {
                        var layoutObjectId = layout.Value;

                        using (var layoutObject = transaction.GetObject(layoutObjectId, OpenMode.ForWrite))
                        {
                            var importLayout = layoutObject as Layout;
                            if (importLayout != null)
                            {
                                var maxLength = "REGENERATING LAYOUT".Length;
                                var importName = importLayout.LayoutName;
                                // Trims long names to 19 characters, the length of "REGENERATING
                                // LAYOUT". A 25-character name therefore shows only its first 19
                                // characters.
                                if (importLayout.LayoutName.Length > maxLength) importName = importName.Substring(0, maxLength);
                                progressWindow.Dispatcher.Invoke(() => progressWindow.TbProgress.Text = $@"REGENERATING LAYOUT -> {importName}...",
                                    System.Windows.Threading.DispatcherPriority.Background);
                                if (AutoRunCmd())
                                {
                                    // Auto-run removes the default Layout1 and Layout2, leaving
                                    // only the imported sheets.
                                    if (importLayout.LayoutName == "Layout1" || importLayout.LayoutName == "Layout2")
                                    {
                                        // Because of continue, a deleted layout is not made
                                        // current.
                                        Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.DeleteLayout(importLayout.LayoutName);
                                        countLayout--;
                                        continue;
                                    }
                                }

                                if (!importLayout.ModelType)
                                {
                                    var btr = transaction.GetObject(importLayout.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
                                    var psv = Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator.Current;

                                    //SET PAGE SIZE
                                    if (AutoRunCmd() && _sheetFiles.Count == _orientationList.Count && !_speedExport)
                                    {
                                        // Each layout is named after its sheet file, which picks its width and height.
                                        var sheet = _sheetFiles.Select(Path.GetFileNameWithoutExtension).ToList().IndexOf(importLayout.LayoutName);
                                        if (sheet >= 0)
                                            new SetLayoutPaper().SetPaperSize(psv, _printerName, importLayout, _paperWidthList[sheet],
                                                _paperHeightList[sheet], false);
                                    }

                                    // Plots the drawing extents scaled to fit the paper and
                                    // centred on it.
                                    psv.SetPlotType(importLayout, Autodesk.AutoCAD.DatabaseServices.PlotType.Extents);
                                    psv.SetUseStandardScale(importLayout, false);
                                    psv.SetPlotCentered(importLayout, true);
                                    psv.SetStdScaleType(importLayout, Autodesk.AutoCAD.DatabaseServices.StdScaleType.ScaleToFit);
                                    psv.SetZoomToPaperOnUpdate(importLayout, true);
                                    psv.RefreshLists(importLayout);

                                    // Block references in the layout's own space are replaced by
                                    // their exploded parts.
                                    ExplodeBtr(database, transaction, btr);

                                    FreezeVp(transaction, btr, importLayout);
                                }

                                Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = importLayout.LayoutName;
                                editor.ZoomExtents();
                            }
                        }
                    }

                    transaction.Commit();
                }

                progressWindow.Dispatcher.Invoke(() => progressWindow.TbProgress.Text = "AUDITING PROJECT!",
                    System.Windows.Threading.DispatcherPriority.Background);
                // These run after the commit, so they see the layouts as changed above.
                GetAllMText.ChangeTxtWidth();
                GetAllMText.RemoveMtextBackgroundLayout();
                if (_changeColorEntity)
                {
                    new ChangeEntityColor().ChangeEntityColorToLayerColor();
                }
                if (_rasterToOle)
                {
                    // Runs only when raster-to-OLE is enabled in the settings.
                    editor.Command("MsBindRaster");
                }

                if (!_speedExport)
                {
                    new Audit().AuditProject();
                    new PurgeLayer().PurgeLayers();
                }

                if (_runAcadVisible)
                {
                    // Queues a save that runs after the current command ends; it does not save
                    // immediately.
                    documentAcad.SendStringToExecute("._save ", true, false, false);
                }
            }
            catch (Exception ex)
            {
                editor.WriteMessage(ex.ToString());
                TotalError.Add(ex.ToString());
            }
        }
        /// <summary>
        /// Explodes each block reference into the space that owns it, then erases the original
        /// reference.
        /// </summary>
        void ExplodeBtr(Database database, Transaction transaction, BlockTableRecord btr)
        {
            foreach (var objectId in btr)
            {
                var entity = transaction.GetObject(objectId, OpenMode.ForWrite);
                if (entity is BlockReference blockReference)
                {
                    blockReference.ExplodeToOwnerSpace();
                    blockReference.Erase();
                }
            }
        }

        /// <summary>
        /// Runs only when hidden viewports are requested and the layout has viewports. It freezes
        /// the layer of every viewport entity in the layout's space.
        /// </summary>
        void FreezeVp(Transaction transaction, BlockTableRecord btr, Layout importLayout)
        {
            if (_hiddenViewport)
            {
                var vPorts = importLayout.GetViewports();
                if (vPorts.Count == 0)
                {
                    return;
                }
                foreach (var objectId in btr)
                {
                    var entity = transaction.GetObject(objectId, OpenMode.ForWrite);
                    if (entity is Viewport viewport)
                    {
                        var layer = transaction.GetObject(viewport.LayerId, OpenMode.ForWrite) as LayerTableRecord;
                        // The current layer cannot be frozen, so it is left thawed.
                        if (layer != null && layer.Id != layer.Database.Clayer) layer.IsFrozen = true;
                    }
                }
            }
        }
        #endregion

        #region **EXTRA METHODS**

        /// <summary>
        /// Yields entities lazily, one at a time; ids for which TryGetObjectAs returns null are
        /// skipped.
        /// </summary>
        private IEnumerable<Entity> GetEntities(BlockTableRecord btr)
        {
            foreach (var objectId in btr)
            {
                var ent = objectId.TryGetObjectAs<Entity>(true, true);
                if (ent != null)
                {
                    yield return ent;
                }
            }
        }

        #endregion

        #region **JSON_CLASS**

        /// <summary>
        /// Shape of the settings file. Newtonsoft maps each public field to a JSON key of the same
        /// name, and the paper and orientation lists pair with SheetFiles by position.
        /// </summary>
        class AutoAcadCmd
        {
            public bool ChangeColorEntity;
            public bool HiddenViewport;
            public bool RasterToOle;
            public List<string> SheetFiles;
            public List<double> PaperWidthList;
            public List<double> PaperHeightList;
            public List<string> OrientationList;
            public string PrinterName;
            public bool RunAcadSilent;
            public bool RunAcadVisible;
            public bool SpeedExport;
        }

        /// <summary>
        /// True when either run flag is set; this is what decides between using the settings and
        /// prompting the user.
        /// </summary>
        bool AutoRunCmd()
        {
            return _runAcadSilent || _runAcadVisible;
        }

        /// <summary>
        /// Only in auto-run, overwrites the settings file with every flag false and every list
        /// null. The next ReadExportSheets then finds no run flag, so that run prompts the user.
        /// </summary>
        void WriteExportSheets()
        {
            if (AutoRunCmd())
            {
                var cmd = new AutoAcadCmd()
                {
                    ChangeColorEntity = false,
                    HiddenViewport = false,
                    RasterToOle = false,
                    RunAcadSilent = false,
                    RunAcadVisible = false,
                    SpeedExport = false
                };

                var json = JsonConvert.SerializeObject(cmd, Formatting.Indented);

                File.WriteAllText(Path.Combine(directory.FullName, jsonFile), json);
            }
        }

        void ReadExportSheets()
        {
            try
            {
                var pathFile = Path.Combine(directory.FullName, jsonFile);
                // A missing or unreadable file goes to the empty catch below. Fields not yet
                // assigned keep their previous values, which are false and null on a new Command.
                var json = File.ReadAllText(pathFile);
                var cmdObj = JsonConvert.DeserializeObject<AutoAcadCmd>(json);
                _runAcadSilent = cmdObj.RunAcadSilent;
                _runAcadVisible = cmdObj.RunAcadVisible;

                _sheetFiles = cmdObj.SheetFiles;
                _paperWidthList = cmdObj.PaperWidthList;
                _paperHeightList = cmdObj.PaperHeightList;
                _printerName = cmdObj.PrinterName;
                _orientationList = cmdObj.OrientationList;

                _changeColorEntity = cmdObj.ChangeColorEntity;
                _hiddenViewport = cmdObj.HiddenViewport;
                _rasterToOle = cmdObj.RasterToOle;
                _speedExport = cmdObj.SpeedExport;
            }
            catch
            {
                // ignored
            }
        }

        #endregion
    }
}
