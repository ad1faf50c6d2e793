using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace QuateVik
{
    public class Audit
    {
        /// <summary>
        /// Audits the active drawing and fixes the errors found.
        /// </summary>
        public void AuditProject()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                doc.Editor.Command("_.AUDIT", "_Y");
            }
        }
    }
}
