using System.Collections.Generic;
using System.Linq;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    /// <summary>
    /// <para>
    /// Finds the chapter links that close the story back on itself: links whose
    /// destination begins a chapter that the chain of links has already passed through.
    /// </para>
    ///
    /// <para>
    /// Only links whose end element and target beginning are both active count. A link
    /// leads from the chapter of its end element to the chapter of its target beginning;
    /// a blank chapter stands for the first chapter.
    /// </para>
    ///
    /// <para>
    /// Loops are found one at a time. Of each loop's links, the one with the highest
    /// ordinal is cut and left out of the next search, until no loop remains.
    /// </para>
    /// </summary>
    public static class ChapterLoops
    {
        /// <summary>
        /// The end element ids of every loop-closing link in the story's active data.
        /// A new set every call: the result reflects the bank as it stands now.
        /// </summary>
        public static HashSet<string> SeveredEndings()
        {
            var severed = new HashSet<string>();
            var bank = BankManager.Instance;
            if (bank?.ChapterLinks == null || bank.ChapterConfig == null) return severed;

            // A blank chapter means the first chapter.
            string firstChapter = bank.ChapterConfig.GetActive().FirstOrDefault()?.id ?? "";

            var links = new List<Link>();
            foreach (var lk in bank.ChapterLinks.GetActive())
            {
                var eoc = bank.Eocs?.Get(lk.eoc_element_id);
                var beginning = bank.Beginnings?.Get(lk.target_beginning_id);
                // A link with a missing or inactive end or target is dropped before any loop
                // search.
                if (eoc == null || !eoc.active || beginning == null || !beginning.active) continue;
                links.Add(new Link
                {
                    linkId = lk.id,
                    eocId = lk.eoc_element_id,
                    fromChapter = string.IsNullOrEmpty(eoc.chapter) ? firstChapter : eoc.chapter,
                    toChapter = string.IsNullOrEmpty(beginning.chapter) ? firstChapter : beginning.chapter
                });
            }
            if (links.Count == 0) return severed;

            // Each pass removes one link, so the loop runs at most once per link and always ends.
            while (FindCycle(links) is List<Link> loop)
            {
                // The link with the highest <c>_000n</c> ordinal in the loop.
                var newest = loop.OrderByDescending(Ordinal).First();
                severed.Add(newest.eocId);
                // Removed, so the next pass finds any loop that still remains.
                links.RemoveAll(l => l.linkId == newest.linkId);
            }
            return severed;
        }

        /// <summary>
        /// The number a link's <c>_000n</c> id ends in, for choosing which of a loop's links to
        /// sever. An id that does not end in a number is ranked last.
        /// </summary>
        static int Ordinal(Link l)
        {
            int under = l.linkId?.LastIndexOf('_') ?? -1;
            // Only the text after the last underscore is parsed. A negative number parses too, and
            // an id with no underscore ranks last.
            return under >= 0 && int.TryParse(l.linkId.Substring(under + 1), out int number)
                ? number
                : int.MinValue;
        }

        /// <summary>
        /// Walks every chapter forward through its links and returns the links of the first
        /// loop found, in order, or null if no link ever leads back onto a chapter on the
        /// current path.
        /// </summary>
        static List<Link> FindCycle(List<Link> links)
        {
            var outgoing = new Dictionary<string, List<Link>>();
            foreach (var l in links)
            {
                if (!outgoing.TryGetValue(l.fromChapter, out var list))
                    outgoing[l.fromChapter] = list = new List<Link>();
                list.Add(l);
            }

            // Depth-first: a chapter whose every path has been followed to a dead end is
            // finished for good (<c>done</c>); reaching a chapter still on the current path
            // closes a loop.
            var done = new HashSet<string>();
            var onPath = new List<Link>();
            var onPathChapters = new HashSet<string>();

            List<Link> Walk(string chapterId)
            {
                onPathChapters.Add(chapterId);
                if (outgoing.TryGetValue(chapterId, out var pair))
                {
                    foreach (var link in pair)
                    {
                        if (onPathChapters.Contains(link.toChapter))
                        {
                            // The links that are in the cycle itself: from the link
                            // that leaves the re-entered chapter, through to this one.
                            // No path link leaves the current chapter, so a link back
                            // onto it is a loop by itself.
                            int at = onPath.FindIndex(w => w.fromChapter == link.toChapter);
                            var found = at >= 0 ? onPath.GetRange(at, onPath.Count - at) : new List<Link>();
                            found.Add(link);
                            return found;
                        }
                        // A finished chapter cannot reach the current path, because any loop
                        // through it would already have been found.
                        if (done.Contains(link.toChapter)) continue;

                        onPath.Add(link);
                        var deeper = Walk(link.toChapter);
                        if (deeper != null) return deeper;
                        // Backing out of a dead end keeps onPath matched to the current recursion
                        // depth.
                        onPath.RemoveAt(onPath.Count - 1);
                    }
                }
                onPathChapters.Remove(chapterId);
                // Marking a chapter done only once all its links are followed keeps the search
                // linear and stops it revisiting chapters.
                done.Add(chapterId);
                return null;
            }

            // The first chapter is searched first; every chapter a link names is searched
            // as well, so every chapter is visited.
            var starts = new List<string>();
            var bank = BankManager.Instance;
            string first = bank?.ChapterConfig?.GetActive().FirstOrDefault()?.id;
            // Starting at the first chapter means a loop reachable from the story's start is found
            // ahead of one in a separate part.
            if (!string.IsNullOrEmpty(first)) starts.Add(first);
            foreach (var l in links)
            {
                if (!starts.Contains(l.fromChapter)) starts.Add(l.fromChapter);
                if (!starts.Contains(l.toChapter)) starts.Add(l.toChapter);
            }

            foreach (var start in starts)
            {
                if (done.Contains(start)) continue;
                // Each new start begins with an empty path, while done is kept across starts.
                onPath.Clear();
                onPathChapters.Clear();
                var found = Walk(start);
                if (found != null) return found;
            }
            return null;
        }

        struct Link
        {
            public string linkId;
            public string eocId;
            public string fromChapter;
            public string toChapter;
        }

    }
}
