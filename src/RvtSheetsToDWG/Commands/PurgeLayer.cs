/*
 * Registers MsPurgeLayers, which collects every layer ID, lets the database drop those still
 * referenced, and erases the rest in one transaction. Any exception becomes a single message, and
 * the layers are left unchanged.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RvtSheetsToDWG.Commands
{
    public class PurgeLayer
    {
        [CommandMethod("MsPurgeLayers")]
        public void PurgeLayers()
        {
            var acDoc = Application.DocumentManager.MdiActiveDocument;
            var Db = acDoc.Database;
            var Ed = acDoc.Editor;
            try
            {
                using (var Trx = Db.TransactionManager.StartTransaction())
                {
                    var lt = Trx.GetObject(Db.LayerTableId, OpenMode.ForRead) as LayerTable;
                    //All LayersId from Table
                    var layId = new ObjectIdCollection();
                    foreach (var i in lt)
                        layId.Add(i);
                    //Purging
                    Db.Purge(layId);
                    foreach (ObjectId objId in layId)
                    {
                        var entObj = Trx.GetObject(objId, OpenMode.ForWrite);
                        entObj.Erase();
                    }

                    Trx.Commit();
                }
            }
            catch {Ed.WriteMessage("Unable to purge the drawing\n"); }
        }
    }
}
