using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RvtSheetsToDWG.Lib;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RvtSheetsToDWG.Services {
    public class CopyLayoutService {
        /// <summary>
        /// Creates a layout named fileName with importLayout's plot settings and clones its paper
        /// space into it. Each viewport's view moves by move, so it shows the model content that
        /// CopyModelSpaceService moved; with an empty model space nothing moved and the views stay.
        /// </summary>
        public void Copy(Layout importLayout, string fileName, Vector3d move, bool isEmptyModelSpace) {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            var cd = doc.Database;

            using (var docTr = doc.TransactionManager.StartTransaction()) {
                var layout = LayoutManager.Current.CreateLayout(fileName).GetObjectAs<Layout>(true);
                layout.CopyFrom(importLayout);

                using (var ps = importLayout.BlockTableRecordId.OpenAs<BlockTableRecord>()) {
                    var importIds = ps.OfType<ObjectId>().Where(id => id.IsFullyValid()).ToArray();
                    var map = new IdMapping();
                    cd.WblockCloneObjects(new ObjectIdCollection(importIds), layout.BlockTableRecordId, map,
                        DuplicateRecordCloning.MangleName, false);

                    if (!isEmptyModelSpace) {
                        foreach (var importId in importIds) {
                            var viewport = map[importId].Value.TryGetObjectAs<Viewport>(true, false);
                            if (viewport != null) {
                                viewport.ViewCenter += new Vector2d(move.X, move.Y);
                            }
                        }
                    }
                }
                docTr.Commit();
            }
        }
    }
}
