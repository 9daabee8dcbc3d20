using Autodesk.AutoCAD.DatabaseServices;

namespace a
{
    internal static class EntityScaler
    {
        /// <summary>
        /// Sets the entity's linetype scale, opening it through the top transaction.
        /// </summary>
        internal static void bgb(ObjectId id, double scale)
        {
            Entity entity = (Entity)id.GetObject(OpenMode.ForWrite);
            entity.LinetypeScale = scale;
        }
    }
}
