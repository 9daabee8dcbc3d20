using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace a
{
    internal static class ModelSpaceReader
    {
        /// <summary>
        /// The model-space entities of type T, opened through the caller's top transaction, forced
        /// open on locked layers so that the callers can upgrade them to write.
        /// </summary>
        internal static List<T> GetEntities<T>(Database db, OpenMode mode, bool openErased) where T : Entity
        {
            Transaction tr = db.TransactionManager.TopTransaction;
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead, openErased);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, openErased);
            List<T> list = new List<T>();
            foreach (ObjectId id in modelSpace)
            {
                T item = tr.GetObject(id, mode, openErased, true) as T;
                if (item != null)
                    list.Add(item);
            }
            return list;
        }

        internal static List<Entity> GetEntities(Database db, OpenMode mode, bool openErased)
        {
            return GetEntities<Entity>(db, mode, openErased);
        }
    }
}
