using System.Collections.Generic;

namespace MiroRo.Analytics
{
    /// <summary>
    /// Breadcrumbs of the story's structure for the feedback trail: units dropped on the page
    /// and units entering or leaving the Writer view's recycle bin.
    /// </summary>
    public static class StructureTrail
    {
        private static readonly HashSet<string> _binned = new HashSet<string>();

        /// <summary>Notes what entered or left the recycle bin since the last look.</summary>
        public static void Observe(List<string> recycled)
        {
            var now = new HashSet<string>(recycled);
            foreach (string id in now)
                if (!_binned.Contains(id)) PulseLedger.Note("binned " + id);
            foreach (string id in _binned)
                if (!now.Contains(id)) PulseLedger.Note("unbinned " + id);
            _binned.Clear();
            _binned.UnionWith(now);
        }

        public static void Dropped(string id)
        {
            PulseLedger.Note("dropped " + id);
        }
    }
}
