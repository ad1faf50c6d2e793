/*
 * Copies the model space of a separately read drawing into the active document's model space and
 * shifts the copies so each imported sheet lands to the right of the previous one. Raster image
 * paths are captured before cloning and restored on the copies, then Move advances the shared maxP
 * position. When the source model space holds no valid objects, nothing is cloned and the offset
 * is just maxP.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RvtSheetsToDWG.Lib;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RvtSheetsToDWG.Services {
    public class CopyModelSpaceService {
        /// <summary>
        /// maxP is both the insertion point for this drawing and, on return, the point for the
        /// next; move and isEmptyModelSpace tell the layout copy how far the model was shifted and
        /// whether it had content.
        /// </summary>
        public void Copy(Database importDb, ref Point2d maxP, out Vector3d move, out bool isEmptyModelSpace) {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            var cd = doc.Database;

            using (var docTr = doc.TransactionManager.StartTransaction()) {
                using (var ms = importDb.Ms()) {
                    var importIds = ms.OfType<ObjectId>().Where(id => id.IsFullyValid()).ToArray();
                    if (!importIds.Any()) {
                        move = new Vector3d(maxP.X, maxP.Y, 0);
                        isEmptyModelSpace = true;
                    }
                    else {
                        isEmptyModelSpace = false;

                        var importObjectIds = new ObjectIdCollection(importIds);

                        //Fix raster images
                        Dictionary<string, string> imageFileNames = new Dictionary<string, string>();
                        // Maps each source image name to its resolved active path in the import
                        // database; when several images share a source name, the first one seen is
                        // kept.
                        foreach (ObjectId importId in importObjectIds) {
                            using (var raster = importId.TryOpenAs<RasterImage>(false, true))
                                if (raster != null) {
                                    using (var rasterDef = raster.ImageDefId.TryOpenAs<RasterImageDef>(false, true))
                                        if (rasterDef != null && !imageFileNames.ContainsKey(rasterDef.SourceFileName))
                                            imageFileNames.Add(rasterDef.SourceFileName, rasterDef.ActiveFileName);
                                }
                        }

                        var cdMsId = cd.MsId();
                        var map = new IdMapping();
                        // MangleName renames clashing symbol records instead of replacing the
                        // current drawing's ones, and the mapping pairs each source id with its
                        // clone in importIds order.
                        cd.WblockCloneObjects(importObjectIds, cdMsId, map, DuplicateRecordCloning.MangleName, false);
                        var copyIds = importIds.Select(importId => map[importId].Value).ToArray();

                        FixImages(copyIds, imageFileNames);

                        Move(importDb, copyIds, ref maxP, out move);
                    }
                }
                docTr.Commit();
            }
        }


        private void Move(Database importDb, ObjectId[] copyIds, ref Point2d maxP, out Vector3d move) {
            if (!importDb.TileMode) {
                importDb.TileMode = true;
            }

            // Example: maxP (0,0), Extmin (10,5) and Extmax.X 110 give move (-10,-5,0) and width
            // 100, so the next maxP is (130,0), a gap of 30% of the width.
            move = new Vector3d(maxP.X, maxP.Y, 0) - importDb.Extmin.AsVector();
            var importWidth = importDb.Extmax.X - importDb.Extmin.X;
            maxP = new Point2d(maxP.X + importWidth + importWidth * 0.3, maxP.Y);

            var matrix = Matrix3d.Displacement(move);
            foreach (var copyId in copyIds) {
                var entity = copyId.GetObjectAs<Entity>(true);
                entity.TransformBy(matrix);
            }
        }

        private void FixImages(ObjectId[] copyIds, Dictionary<string, string> imageFileNames) {
            foreach (ObjectId copyId in copyIds) {
                var raster = copyId.TryGetObjectAs<RasterImage>(false, true);
                if (raster != null) {
                    var rasterDef = raster.ImageDefId.GetObjectAs<RasterImageDef>(true);
                    string activeFileName;
                    // Only an empty active path on the cloned definition is filled, using the path
                    // captured before the clone.
                    if (string.IsNullOrEmpty(rasterDef.ActiveFileName) && imageFileNames.TryGetValue(rasterDef.SourceFileName, out activeFileName)) {
                        rasterDef.ActiveFileName = activeFileName;
                    }
                }
            }
        }
    }
}
