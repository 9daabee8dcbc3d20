using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using a;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static partial class EntityCommands
    {
        // The standardising steps of EIBZHH, each over the whole of model space.

        /// <summary>
        /// Every entity takes its colour from its layer.
        /// </summary>
        private static void amf()
        {
            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Entity item in ModelSpaceReader.bck(db, OpenMode.ForRead, false))
                {
                    item.UpgradeOpen();
                    item.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                    item.DowngradeOpen();
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Every entity takes its linetype from its layer.
        /// </summary>
        private static void amg()
        {
            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Entity item in ModelSpaceReader.bck(db, OpenMode.ForRead, false))
                {
                    item.UpgradeOpen();
                    item.Linetype = "ByLayer";
                    item.DowngradeOpen();
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Every entity gets linetype scale 1.
        /// </summary>
        private static void amh()
        {
            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Entity item in ModelSpaceReader.bck(db, OpenMode.ForRead, false))
                {
                    EntityScaler.bgb(item.ObjectId, (double)1);
                }
                tr.Commit();
            }
        }
    }
}
