using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using a;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static partial class EntityCommands
    {
        // The standardising steps of EIBZHH, each over the whole of model space in a transaction
        // of its own.

        /// <summary>
        /// Every entity takes its colour from its layer.
        /// </summary>
        private static void SetColorByLayer()
        {
            ChangeModelSpace(item => item.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256));
        }

        /// <summary>
        /// Every entity takes its linetype from its layer.
        /// </summary>
        private static void SetLinetypeByLayer()
        {
            ChangeModelSpace(item => item.Linetype = "ByLayer");
        }

        /// <summary>
        /// Every entity gets linetype scale 1.
        /// </summary>
        private static void SetLinetypeScaleToOne()
        {
            ChangeModelSpace(item => EntityScaler.SetLinetypeScale(item.ObjectId, 1));
        }

        private static void ChangeModelSpace(Action<Entity> change)
        {
            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Entity item in ModelSpaceReader.GetEntities(db, OpenMode.ForRead, false))
                {
                    item.UpgradeOpen();
                    change(item);
                    item.DowngradeOpen();
                }
                tr.Commit();
            }
        }
    }
}
