/*
 * Imports one DWG sheet into the active drawing: it reads the file into a side database, copies
 * its model space, then copies its first paper-space layout under the file's name using the offset
 * from the model copy. maxP is passed by reference so repeated calls place sheets one after
 * another.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RvtSheetsToDWG.Lib;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RvtSheetsToDWG.Services {
    public class SheetsImportService {
        private readonly CopyModelSpaceService _copyModelSpaceService;

        private readonly CopyLayoutService _copyLayoutService;

        public SheetsImportService() {
            _copyModelSpaceService = new CopyModelSpaceService();
            _copyLayoutService = new CopyLayoutService();
        }


        public void ImportSheets(string dwgFile, ref Point2d maxP) {
            // Creates an empty database with no document, which ReadDwgFile then fills. It is
            // disposed when the sheet has been copied.
            using var db = new Database(false, true);
            db.ReadDwgFile(dwgFile, FileShare.ReadWrite, true, string.Empty);
            // Loads all data into memory so the file on disk is no longer held while the copies
            // run.
            db.CloseInput(true);

            _copyModelSpaceService.Copy(db, ref maxP, out var move, out var isEmptyModelSpace);

            using (var layouts = db.LayoutDictionaryId.OpenAs<DBDictionary>()) {
                foreach (DBDictionaryEntry layoutEntry in layouts) {
                    using (var importLayout = layoutEntry.Value.OpenAs<Layout>()) {
                        if (!importLayout.ModelType) {
                            var fileName = Path.GetFileNameWithoutExtension(dwgFile);
                            _copyLayoutService.Copy(importLayout, fileName, move, isEmptyModelSpace);
                            // Stops after the first non-model layout, so any further layouts in
                            // the file are not copied.
                            break;
                        }
                    }
                }
            }
        }
    }
}
