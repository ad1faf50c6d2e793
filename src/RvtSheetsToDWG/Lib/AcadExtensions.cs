using Autodesk.AutoCAD.DatabaseServices;

namespace RvtSheetsToDWG.Lib {
    public static class AcadExtensions {
        /// <summary>
        /// Opens the object through the top transaction of its database and casts it to T.
        /// </summary>
        public static T GetObjectAs<T>(this ObjectId id) where T : DBObject {
            return id.GetObjectAs<T>(false);
        }

        public static T GetObjectAs<T>(this ObjectId id, bool forWrite) where T : DBObject {
            return (T)id.Database.TransactionManager.TopTransaction.GetObject(id, forWrite ? OpenMode.ForWrite : OpenMode.ForRead);
        }

        /// <summary>
        /// Null when the object is no T.
        /// </summary>
        public static T TryGetObjectAs<T>(this ObjectId id, bool forWrite, bool openErased) where T : DBObject {
            return id.Database.TransactionManager.TopTransaction.GetObject(id, forWrite ? OpenMode.ForWrite : OpenMode.ForRead, openErased) as T;
        }

        /// <summary>
        /// Opens the object without a transaction; the caller closes it by Dispose.
        /// </summary>
        public static T OpenAs<T>(this ObjectId id) where T : DBObject {
            return (T)id.Open(OpenMode.ForRead);
        }

        public static T TryOpenAs<T>(this ObjectId id, bool forWrite, bool openErased) where T : DBObject {
            return id.Open(forWrite ? OpenMode.ForWrite : OpenMode.ForRead, openErased) as T;
        }

        public static bool IsFullyValid(this ObjectId id) {
            return !id.IsNull && id.IsValid && !id.IsErased;
        }

        /// <summary>
        /// Model space, open for read without a transaction.
        /// </summary>
        public static BlockTableRecord Ms(this Database db) {
            return db.MsId().OpenAs<BlockTableRecord>();
        }

        public static ObjectId MsId(this Database db) {
            return SymbolUtilityServices.GetBlockModelSpaceId(db);
        }
    }
}
