using Autodesk.AutoCAD.DatabaseServices;

namespace a
{
    internal static class EntityScaler
    {
        /// <summary>
        /// Sets the entity's linetype scale, opening it through the top transaction (forced open on
        /// a locked layer).
        /// </summary>
        internal static void SetLinetypeScale(ObjectId id, double scale)
        {
            Entity entity = (Entity)id.GetObject(OpenMode.ForWrite, false, true);
            entity.LinetypeScale = scale;
        }
    }
}
