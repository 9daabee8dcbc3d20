using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools.Tests
{
    /// <summary>A stand-in drawing made the active document, built entity by entity.</summary>
    internal sealed class TestDrawing
    {
        public readonly Database Db = new Database();
        public readonly Editor Ed;

        public TestDrawing()
        {
            var doc = new Document(Db);
            // Commands find the drawing through the active document, so each new TestDrawing
            // replaces the previous one.
            AcadApp.DocumentManager.MdiActiveDocument = doc;
            Ed = doc.Editor;
        }

        public LayerTableRecord Layer(string name, bool locked = false)
        {
            var layer = new LayerTableRecord { Name = name, IsLocked = locked };
            ((LayerTable)Db.LayerTableId.GetObject(OpenMode.ForWrite)).Add(layer);
            return layer;
        }

        /// <summary>Appends the entity to model space; the stand-in keeps this very object.</summary>
        public T Add<T>(T entity) where T : Entity
        {
            var blocks = (BlockTable)Db.BlockTableId.GetObject(OpenMode.ForRead);
            ((BlockTableRecord)blocks[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite)).AppendEntity(entity);
            return entity;
        }

        public IEnumerable<Entity> Entities
        {
            get
            {
                var blocks = (BlockTable)Db.BlockTableId.GetObject(OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)blocks[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead);
                // Listed at once, so the result does not change when model space does later.
                return modelSpace.Select(id => (Entity)id.GetObject(OpenMode.ForRead)).ToList();
            }
        }

        /// <summary>Every property of every entity, and each layer's lock state, as text.</summary>
        public string Snapshot()
        {
            // Layers are listed after the entities, with their lock state only.
            var layers = ((LayerTable)Db.LayerTableId.GetObject(OpenMode.ForRead))
                .Select(id => (LayerTableRecord)id.GetObject(OpenMode.ForRead));
            return string.Join("\n", Entities.Select(e => e.GetType().Name + " " + string.Join(" ",
                    e.GetType().GetProperties().Where(p => p.Name != nameof(DBObject.IsWriteEnabled))
                        .Select(p => p.Name + "=" + p.GetValue(e))))
                .Concat(layers.Select(l => "layer " + l.Name + " locked=" + l.IsLocked)));
        }
    }
}
