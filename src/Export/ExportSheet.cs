using System.Collections.Generic;
using MiroRo.Data;

namespace MiroRo.Export
{
    /// <summary>
    /// Represents a single sheet in the export, with all its elements organized by type.
    /// </summary>
    public class ExportSheet
    {
        public string sheetId;
        public string sheetName;
        /// <summary>
        /// Not set by the walker.
        /// </summary>
        public int sheetNumber; // 1-based display number

        // Internal tracking
        internal string insertedAfter;

        // Elements organized by type, in visit order
        public List<ExportElement> frames = new();
        public List<ExportElement> dialogues = new();
        public List<ExportElement> choices = new();
        public List<ExportElement> risks = new();
        public List<ExportElement> sounds = new();
        public List<ExportElement> actions = new();

        // Internal tracking
        internal int nextOrder;

        /// <summary>
        /// A sheet can exist with no content when only untracked types such as Description landed
        /// on it.
        /// </summary>
        public bool HasContent =>
            frames.Count > 0 || dialogues.Count > 0 || choices.Count > 0 ||
            risks.Count > 0 || sounds.Count > 0 || actions.Count > 0;

        /// <summary>
        /// Get all elements across all categories in visit order.
        /// </summary>
        public List<ExportElement> GetAllElementsInOrder()
        {
            var all = new List<ExportElement>();
            all.AddRange(frames);
            all.AddRange(dialogues);
            all.AddRange(choices);
            all.AddRange(risks);
            all.AddRange(sounds);
            all.AddRange(actions);
            // The category lists are concatenated by type, so sorting on the per-sheet order
            // number restores the visit sequence.
            all.Sort((a, b) => a.order.CompareTo(b.order));
            return all;
        }
    }

    /// <summary>
    /// Represents one element's export data (lightweight, not the full Element data).
    /// </summary>
    public class ExportElement
    {
        public string elementId;
        public ElementType type;
        public string sheetId;
        public int order;
    }
}
