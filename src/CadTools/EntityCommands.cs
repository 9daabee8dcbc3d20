using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using a;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static partial class EntityCommands
    {
        [CommandMethod("EISHWZ")]
        public static void CopyTextToSelected()
        {
            // The command body runs only when AppHelper.bmp returns true for this command's
            // number. Each command uses its own number: 660, 664, 668, 672, 676 and 680.
            if ((AppHelper.bmp(660)))
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // When ErrorInfo.ep is 1, the command only prints ErrorInfo.et and changes
                // nothing. Each command repeats this check.
                if (ErrorInfo.ep == 1)
                {
                    ed.WriteMessage(ErrorInfo.et);
                }
                else
                {

                    PromptEntityOptions peo = new PromptEntityOptions(AppHelper.bmr(2500));
                    peo.SetRejectMessage(AppHelper.bmr(2504));
                    // Only single-line text can be picked, and the prompt repeats with the reject
                    // message for anything else.
                    peo.AddAllowedClass(typeof(DBText), true);

                    PromptEntityResult per = ed.GetEntity(peo);

                    // Cancelling or pressing Enter at the prompt ends the command before any
                    // transaction starts.
                    if (per.Status != PromptStatus.OK)
                        return;

                    DBText textForm = new DBText();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        textForm.TextString = (tr.GetObject(per.ObjectId, OpenMode.ForRead) as DBText).TextString;
                        tr.Commit();
                    }

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Every DBText in model space, including the source text itself, receives
                        // the picked text's string. An empty drawing gives an empty list and
                        // nothing is changed.
                        List<DBText> list = ModelSpaceReader.GetEntities<DBText>(db, OpenMode.ForRead, false);
                        foreach (DBText item in list)
                        {
                            item.UpgradeOpen();
                            item.TextString = textForm.TextString;
                            item.DowngradeOpen();
                        }
                        tr.Commit();
                    }
                }
            }
        }

        [CommandMethod("EISHGSH")]
        public static void MatchEntityProperties()
        {
            if (AppHelper.bmp(664))
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                if (ErrorInfo.ep == 1)
                {
                    ed.WriteMessage(ErrorInfo.et);
                }
                else
                {

                    PromptEntityOptions peo = new PromptEntityOptions(AppHelper.bmr(2508));
                    peo.SetRejectMessage(AppHelper.bmr(2512));
                    peo.AddAllowedClass(typeof(DBText), true);
                    peo.AddAllowedClass(typeof(Polyline), true);
                    peo.AddAllowedClass(typeof(Polyline2d), true);
                    peo.AddAllowedClass(typeof(Hatch), true);
                    // Passing false accepts every class derived from Dimension. The other allowed
                    // classes pass true and accept only that exact class.
                    peo.AddAllowedClass(typeof(Dimension), false);

                    PromptEntityResult per = ed.GetEntity(peo);

                    if (per.Status != PromptStatus.OK)
                        return;

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;

                        // The branches compare exact runtime types, so only a plain DBText,
                        // Polyline, Polyline2d or Hatch picks its branch. The Dimension branch
                        // uses "is", so any dimension subclass picks that one.
                        if (entity.GetType() == typeof(DBText))
                        {
                            DBText textForm = entity as DBText;

                            // Entities come back opened for read. Each write is bracketed by
                            // UpgradeOpen and DowngradeOpen, so the object returns to read mode
                            // before the loop moves on.
                            List<Entity> list = ModelSpaceReader.GetEntities(db, OpenMode.ForRead, false);
                            foreach (Entity item in list)
                            {
                                if (item.GetType() == typeof(DBText))
                                {
                                    DBText text = item as DBText;
                                    text.UpgradeOpen();
                                    text.Layer = textForm.Layer;
                                    text.Color = textForm.Color;
                                    text.Height = textForm.Height;
                                    text.WidthFactor = textForm.WidthFactor;
                                    text.Rotation = textForm.Rotation;
                                    text.DowngradeOpen();
                                }
                                else
                                {
                                    // An entity of any other type still takes the source's layer
                                    // and colour, so the command recolours the whole of model
                                    // space, not only texts.
                                    item.UpgradeOpen();
                                    item.Layer = entity.Layer;
                                    item.Color = entity.Color;
                                    item.DowngradeOpen();
                                }
                            }
                        }
                        else if (entity.GetType() == typeof(Polyline2d))
                        {
                            // A Polyline2d source has no type-specific properties copied. Every
                            // model-space entity, of any type, takes its layer and colour.
                            List<Entity> list = ModelSpaceReader.GetEntities(db, OpenMode.ForRead, false);
                            foreach (Entity item in list)
                            {
                                item.UpgradeOpen();
                                item.Layer = entity.Layer;
                                item.Color = entity.Color;
                                item.DowngradeOpen();
                            }
                        }
                        else if (entity.GetType() == typeof(Polyline))
                        {
                            Polyline polylineForm = entity as Polyline;

                            List<Entity> list = ModelSpaceReader.GetEntities(db, OpenMode.ForRead, false);
                            foreach (Entity item in list)
                            {
                                if (item.GetType() == typeof(Polyline))
                                {
                                    Polyline polyline = item as Polyline;
                                    polyline.UpgradeOpen();
                                    polyline.Layer = polylineForm.Layer;
                                    polyline.Color = polylineForm.Color;
                                    // ConstantWidth is copied only between lightweight polylines.
                                    // Other entities get layer and colour alone.
                                    polyline.ConstantWidth = polylineForm.ConstantWidth;
                                    polyline.DowngradeOpen();
                                }
                                else
                                {
                                    item.UpgradeOpen();
                                    item.Layer = entity.Layer;
                                    item.Color = entity.Color;
                                    item.DowngradeOpen();
                                }
                            }
                        }
                        else if (entity is Dimension)
                        {
                            Dimension dimForm = entity as Dimension;

                            List<Entity> list = ModelSpaceReader.GetEntities(db, OpenMode.ForRead, false);
                            foreach (Entity item in list)
                            {
                                if (item is Dimension)
                                {
                                    Dimension dim = item as Dimension;
                                    dim.UpgradeOpen();
                                    dim.Layer = dimForm.Layer;
                                    dim.Color = dimForm.Color;
                                    // Dimension style and the text override both follow the
                                    // source. A source with an override therefore forces that text
                                    // onto every dimension.
                                    dim.DimensionStyle = dimForm.DimensionStyle;
                                    dim.DimensionText = dimForm.DimensionText;
                                    dim.DowngradeOpen();
                                }
                                else
                                {
                                    item.UpgradeOpen();
                                    item.Layer = entity.Layer;
                                    item.Color = entity.Color;
                                    item.DowngradeOpen();
                                }
                            }
                        }
                        else if (entity.GetType() == typeof(Hatch))
                        {
                            Hatch hatchForm = entity as Hatch;

                            List<Entity> list = ModelSpaceReader.GetEntities(db, OpenMode.ForRead, false);
                            foreach (Entity item in list)
                            {
                                if (item.GetType() == typeof(Hatch))
                                {
                                    Hatch hatch = item as Hatch;
                                    hatch.UpgradeOpen();
                                    hatch.Layer = hatchForm.Layer;
                                    hatch.Color = hatchForm.Color;
                                    hatch.HatchStyle = hatchForm.HatchStyle;
                                    hatch.PatternScale = hatchForm.PatternScale;
                                    hatch.PatternDouble = hatchForm.PatternDouble;
                                    hatch.PatternAngle = hatchForm.PatternAngle;
                                    // The pattern is set after scale, double and angle, so the new
                                    // pattern is built with those values already in place.
                                    hatch.SetHatchPattern(hatchForm.PatternType, hatchForm.PatternName);
                                    hatch.DowngradeOpen();
                                }
                                else
                                {
                                    item.UpgradeOpen();
                                    item.Layer = entity.Layer;
                                    item.Color = entity.Color;
                                    item.DowngradeOpen();
                                }
                            }
                        }
                        // All changes from whichever branch ran are committed together. A source
                        // of an unhandled type commits without changes.
                        tr.Commit();
                    }
                }
            }
        }

        [CommandMethod("EISHTYC", CommandFlags.UsePickSet)]
        public static void HideSelectedEntities()
        {
            if (AppHelper.bmp(668))
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                if (ErrorInfo.ep == 1)
                {
                    ed.WriteMessage(ErrorInfo.et);
                }
                else
                {
                    PromptSelectionResult psr;
                    // This reads the pick-first set, which is the objects selected before the
                    // command started. CommandFlags.UsePickSet keeps that set alive into the
                    // command. Without the flag it arrives empty and only the message below is
                    // shown.
                    psr = ed.SelectImplied();
                    if (psr.Status == PromptStatus.OK)
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            SelectionSet ss = psr.Value;
                            foreach (ObjectId objId in ss.GetObjectIds())
                            {
                                Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                                // A layer on the entity's layer that is locked is unlocked first,
                                // because AutoCAD refuses writes to an entity on a locked layer.
                                // The layer is never locked again afterwards.
                                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
                                foreach (ObjectId item in lt)
                                {
                                    LayerTableRecord ltr = (LayerTableRecord)item.GetObject(OpenMode.ForWrite);
                                    // Only the selected entity's own layer is touched. Every layer
                                    // record is still opened for write on each pass of the outer
                                    // loop.
                                    if (item == entity.LayerId && ltr.IsLocked)
                                    {
                                        ltr.IsLocked = false;
                                    }
                                }
                                entity.UpgradeOpen();
                                entity.Visible = false;
                            }
                            tr.Commit();
                        }
                    }
                    else
                    {
                        // Nothing was preselected, so the command only reports and does nothing.
                        ed.WriteMessage(AppHelper.bmr(2288));
                    }
                }
            }
        }

        [CommandMethod("EISHTQX")]
        public static void ShowAllEntities()
        {
            if (AppHelper.bmp(672))
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                if (ErrorInfo.ep == 1)
                {
                    ed.WriteMessage(ErrorInfo.et);
                }
                else
                {
                    PromptSelectionResult psr;
                    psr = ed.SelectAll();
                    if (psr.Status == PromptStatus.OK)
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            SelectionSet ss = psr.Value;
                            foreach (ObjectId objId in ss.GetObjectIds())
                            {
                                Entity entity = tr.GetObject(objId, OpenMode.ForWrite, false, true) as Entity;
                                // Visible is only written when the entity is hidden, so visible
                                // entities are left unmodified even though each one is opened for
                                // write, forced open on a locked layer.
                                if (!entity.Visible)
                                    entity.Visible = true;
                            }
                            tr.Commit();
                        }
                    }
                }
            }
        }

        [CommandMethod("EIXXBL")]
        public static void ApplyScaleToSelected()
        {
            if (AppHelper.bmp(676))
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                if (ErrorInfo.ep == 1)
                {
                    ed.WriteMessage(ErrorInfo.et);
                }
                else
                {
                    PromptSelectionResult psr;
                    PromptSelectionOptions pso = new PromptSelectionOptions();
                    pso.SingleOnly = true;
                    // Every entity in the drawing is used. No prompt is shown, so the options
                    // built above have no effect on this call.
                    psr = ed.SelectAll();
                    if (psr.Status != PromptStatus.OK)
                        return;
                    // The whole drawing becomes the implied selection, so the objects stay
                    // highlighted as selected after the command ends.
                    ed.SetImpliedSelection(psr.Value.GetObjectIds());
                    SelectionSet ss = psr.Value;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId objId in ss.GetObjectIds())
                        {
                            // A factor of 1 is passed for every object in the selection.
                            EntityScaler.SetLinetypeScale(objId, 1);
                        }
                        tr.Commit();
                    }
                    ed.WriteMessage(AppHelper.bmr(2516));
                }
            }
        }

        [CommandMethod("EIBZHH")]
        public static void RunFullCleanup()
        {
            if ((AppHelper.bmp(680)))
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                Editor ed = doc.Editor;

                if (ErrorInfo.ep == 1)
                {
                    ed.WriteMessage(ErrorInfo.et);
                }
                else
                {
                    // These three steps run in this order and before the commands below.
                    SetColorByLayer();
                    SetLinetypeByLayer();
                    SetLinetypeScaleToOne();

                    // The second argument is passed to the command as its input after the command
                    // string.
                    ed.Command(AppHelper.bmr(2280), 1000);

                    ed.Command(AppHelper.bmr(1796));

                    ed.WriteMessage(AppHelper.bmr(2520));
                }
            }
        }
    }
}
