using Autodesk.AutoCAD.DatabaseServices;
using RvtSheetsToDWG.Lib;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace QuateVik
{
    public class ChangeEntityColor
    {
        /// <summary>
        /// Every entity of the active drawing, in model space, the layouts and block definitions,
        /// takes its colour from its layer.
        /// </summary>
        public void ChangeEntityColorToLayerColor()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var transaction = db.TransactionManager.StartTransaction())
            {
                foreach (var btrId in db.BlockTableId.GetObjectAs<BlockTable>())
                {
                    foreach (var entityId in btrId.GetObjectAs<BlockTableRecord>())
                    {
                        // 256 is ByLayer.
                        entityId.GetObjectAs<Entity>(true).ColorIndex = 256;
                    }
                }
                transaction.Commit();
            }
        }
    }
}
