// Stand-in for AutoCAD's managed API (the host program is not rebuilt): the command line, answered from scripted lists.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Cancel, Error }

    /// <summary>
    /// The command line. The host or a test scripts the user's answers (PickAnswers, PickFirst)
    /// and reads what happened (Messages, Prompts, Commands).
    /// </summary>
    public class Editor
    {
        internal Editor(Document document) { Document = document; }

        public Document Document { get; }

        /// <summary>Everything WriteMessage wrote, reject messages included.</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>The message of every GetEntity prompt shown.</summary>
        public List<string> Prompts { get; } = new List<string>();

        /// <summary>GetEntity answers in order. Empty: the user cancels. ObjectId.Null: the user presses Enter.</summary>
        public Queue<ObjectId> PickAnswers { get; } = new Queue<ObjectId>();

        /// <summary>The pick-first (implied) selection: read by SelectImplied, replaced by SetImpliedSelection.</summary>
        public List<ObjectId> PickFirst { get; } = new List<ObjectId>();

        /// <summary>Every host command given to Command, with its arguments.</summary>
        public List<object[]> Commands { get; } = new List<object[]>();

        /// <summary>Formats with the arguments only when some are given.</summary>
        public void WriteMessage(string message, params object[] parameter)
        {
            Messages.Add(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        /// <summary>Takes queued answers until one is of an allowed class; each other one writes the reject message.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            Prompts.Add(options.Message);
            while (PickAnswers.Count > 0)
            {
                ObjectId id = PickAnswers.Dequeue();
                if (id.IsNull) return new PromptEntityResult(PromptStatus.None, ObjectId.Null);
                if (options.Allows(id.Database.Get(id).GetType()))
                    return new PromptEntityResult(PromptStatus.OK, id);
                WriteMessage(options.RejectMessage ?? "");
            }
            return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
        }

        public PromptSelectionResult SelectImplied() => Selection(PickFirst.ToArray());

        /// <summary>Every entity in model space, hidden ones included.</summary>
        public PromptSelectionResult SelectAll()
        {
            Database db = Document.Database;
            BlockTable blocks = (BlockTable)db.Get(db.BlockTableId);
            BlockTableRecord modelSpace = (BlockTableRecord)db.Get(blocks[BlockTableRecord.ModelSpace]);
            return Selection(new List<ObjectId>(modelSpace).ToArray());
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            PickFirst.Clear();
            if (selectedObjects != null) PickFirst.AddRange(selectedObjects);
        }

        /// <summary>Runs a host command: recorded in Commands, nothing else.</summary>
        public void Command(params object[] parameter) => Commands.Add(parameter ?? new object[0]);

        private static PromptSelectionResult Selection(ObjectId[] ids)
        {
            return ids.Length == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(ids));
        }
    }

    public class PromptEntityOptions
    {
        private readonly List<KeyValuePair<Type, bool>> allowed = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message) { Message = message; }

        public string Message { get; set; }
        public string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        /// <summary>exactMatch true: that class only; false: derived classes too. None added: any entity.</summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));

        internal bool Allows(Type type)
        {
            if (allowed.Count == 0) return typeof(Entity).IsAssignableFrom(type);
            foreach (KeyValuePair<Type, bool> a in allowed)
                if (a.Value ? type == a.Key : a.Key.IsAssignableFrom(type)) return true;
            return false;
        }
    }

    public class PromptEntityResult
    {
        public PromptEntityResult(PromptStatus status, ObjectId objectId)
        {
            Status = status;
            ObjectId = objectId;
        }

        public PromptStatus Status { get; }
        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionOptions
    {
        public bool SingleOnly { get; set; }
    }

    public class PromptSelectionResult
    {
        public PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        /// <summary>The selection; null unless Status is OK.</summary>
        public SelectionSet Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        private SelectionSet(ObjectId[] ids) { this.ids = ids; }

        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet((ObjectId[])ids.Clone());

        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }
}
