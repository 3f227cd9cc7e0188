/*
 * Computes which elements can be reached in the element position bank by depth-first search over
 * every outgoing connection. Connections are stored as one semicolon-separated string per element.
 * The chapter form unions the reachable sets of every active Beginning judged to belong to the
 * chapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Export
{
    public static class ExportReachability
    {
        /// <summary>
        /// Compute the set of element IDs reachable from the given start element
        /// by following ALL outgoing connections (DFS).
        /// </summary>
        public static HashSet<string> ReachableFrom(string startElementId)
        {
            var visited = new HashSet<string>();
            if (string.IsNullOrEmpty(startElementId)) return visited;

            var bank = BankManager.Instance;
            if (bank == null || bank.ElementPositions == null) return visited;

            var stack = new Stack<string>();
            stack.Push(startElementId);

            while (stack.Count > 0)
            {
                var id = stack.Pop();
                // Add returns false for ids already seen, which ends cycles and repeated targets.
                if (!visited.Add(id)) continue;

                var posData = bank.ElementPositions.Get(id);
                // Unknown or inactive ids stay in the result because they were added above, but
                // their connections are not followed.
                if (posData == null || !posData.active) continue;

                var outgoing = posData.outgoing_connections;
                if (!string.IsNullOrEmpty(outgoing))
                {
                    // A value like "a; b;;c" yields a, b and c; blank pieces are dropped.
                    var targets = outgoing.Split(';');
                    foreach (var t in targets)
                    {
                        var trimmed = t.Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                            stack.Push(trimmed);
                    }
                }
            }

            return visited;
        }

        /// <summary>
        /// Compute the set of element IDs reachable from any Beginning element
        /// belonging to the given chapter.
        /// </summary>
        public static HashSet<string> ReachableInChapter(string chapterId)
        {
            var visited = new HashSet<string>();
            var bank = BankManager.Instance;
            if (bank == null || bank.Beginnings == null) return visited;

            // Resolve chapter id from the first active chapter config
            string chapterName = "";
            if (bank.ChapterConfig != null)
            {
                // The first active chapter config's id is passed along with chapterId to the
                // membership test.
                var chapter = bank.ChapterConfig.GetActive().FirstOrDefault();
                if (chapter != null) chapterName = chapter.id;
            }

            foreach (var beg in bank.Beginnings.GetActive())
            {
                if (ValidationEngine.BelongsToChapter(beg.chapter, chapterId, chapterName))
                {
                    visited.UnionWith(ReachableFrom(beg.id));
                }
            }

            return visited;
        }
    }
}
