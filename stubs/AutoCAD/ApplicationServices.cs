// Stand-in for AutoCAD's managed API (the host program is not rebuilt): documents and the application.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>An open drawing: its database and its command line.</summary>
    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
    }

    public class DocumentCollection
    {
        /// <summary>The drawing commands work on; the host sets it.</summary>
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
