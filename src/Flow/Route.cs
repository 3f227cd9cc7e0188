/*
 * Finds paths from a bubble's root to a target element with a lazy depth-first search.
 * EnumerateRoutesTo checks its inputs and creates one shared Route accumulator and a visited set.
 * Dfs appends each element and its incoming edge, yields a copy when it reaches the target, and
 * trims back on the way out so sibling branches start from the same prefix. Fork elements branch
 * over their cases, possibly in a reordered sequence, and the route records which case index it
 * took at each fork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Flow
{
    /// <summary>Una ruta dentro de un bubble: elements recorridos, case elegido en cada Fork y conexiones usadas.</summary>
    public class Route
    {
        /// <summary>
        /// Element ids in path order, root first.
        /// </summary>
        public List<string> ElementIds = new List<string>();
        /// <summary>
        /// Maps each fork id to the index, in that fork's case list, of the case this route took.
        /// </summary>
        public Dictionary<string, int> ForkChoices = new Dictionary<string, int>();
        /// <summary>
        /// One (from, to) pair per step, so it holds one entry fewer than ElementIds, because the
        /// root has no incoming pair.
        /// </summary>
        public List<(string edgeFrom, string edgeTo)> ConnectionPairs
            = new List<(string, string)>();

        /// <summary>
        /// Primer camino hacia un element destinal dentro de un bubble. Returns null si
        /// destinal no es alcanzable.
        /// En cada Fork el DFS visita primero case[0].
        /// <paramref name="preferredBranch"/> (opcional) sobreescribe el case visitado primero por Fork.
        /// </summary>
        public static Route FirstRouteTo(Bubble bubble, string terminalId,
                                          StoryRegistry registry, ForkManager forkMgr,
                                          Func<string, int> preferredBranch = null)
        {
            // Because enumeration is lazy, FirstOrDefault stops the DFS right after the first
            // yielded route, and returns null when nothing is yielded.
            return EnumerateRoutesTo(bubble, terminalId, registry, forkMgr, preferredBranch)
                   .FirstOrDefault();
        }

        /// <summary>
        /// Todas las rutas viables dentro de un bubble hacia un destinal, en el orden natural del DFS
        /// (por defecto siguiendo case[0] de cada Fork visitado, el mismo orden que <see cref="FirstRouteTo"/>).
        /// </summary>
        public static IEnumerable<Route> EnumerateRoutesTo(Bubble bubble, string terminalId,
                                                           StoryRegistry registry, ForkManager forkMgr,
                                                           Func<string, int> preferredBranch = null)
        {
            // Missing inputs give an empty sequence rather than an exception.
            if (bubble == null || registry == null) yield break;
            if (string.IsNullOrEmpty(terminalId)) yield break;

            Element root = registry.GetElement(bubble.rootId);
            if (root == null) yield break;

            // This single accumulator is changed throughout the search, and each yielded Route is
            // a separate copy of it.
            var accum = new Route();
            // Holds only the elements on the current path. An element may appear on several routes
            // but never twice in one, which stops cycles.
            var visited = new HashSet<string>();

            foreach (var found in Dfs(root, terminalId, bubble, registry, forkMgr,
                                      accum, null, visited, preferredBranch))
                yield return found;
        }

        private static IEnumerable<Route> Dfs(Element current, string terminalId,
                                              Bubble bubble, StoryRegistry registry,
                                              ForkManager forkMgr,
                                              Route accum, string prevId,
                                              HashSet<string> visited,
                                              Func<string, int> preferredBranch)
        {
            if (current == null) yield break;
            // Elements outside the bubble are pruned, so a route never leaves it.
            if (!bubble.elementIds.Contains(current.id)) yield break;
            if (visited.Contains(current.id)) yield break;

            // Lengths on entry. Trim cuts back to them so the caller's prefix is restored on every
            // way out.
            int idsBefore = accum.ElementIds.Count;
            int edgesBefore = accum.ConnectionPairs.Count;

            if (prevId != null) accum.ConnectionPairs.Add((prevId, current.id));
            accum.ElementIds.Add(current.id);

            // The target is checked before the stop rules below, so a Turn or EndOfChapter can
            // itself be the target. Nothing past the target is explored.
            if (current.id == terminalId)
            {
                // A copy is needed because accum keeps changing after the consumer receives it.
                yield return Snapshot(accum);
                Trim(accum, idsBefore, edgesBefore);
                yield break;
            }

            // EndOfChapter y los Turn que no son la raíz del bubble cortan la ruta:
            // no se sigue por ellos.
            if (current.elementType == ElementType.EndOfChapter ||
                (current.elementType == ElementType.Turn && current.id != bubble.rootId))
            {
                Trim(accum, idsBefore, edgesBefore);
                yield break;
            }

            // Marked only after the target and stop checks, and unmarked again at the end of this
            // call.
            visited.Add(current.id);

            if (current.IsSplit)
            {
                var caseIds = forkMgr?.GetCasesForFork(current.id);
                // With no fork manager, or a fork that has no cases, the path ends here without a
                // result.
                if (caseIds != null && caseIds.Count > 0)
                {
                    // Si hay un case preferido para este Fork, ese case se visita el primero.
                    int preferred = preferredBranch != null
                        ? Mathf.Clamp(preferredBranch(current.id), 0, caseIds.Count - 1)
                        : -1;
                    for (int order = 0; order < caseIds.Count; order++)
                    {
                        // With a preferred case p, the visit order is p, then 0 to p-1, then p+1
                        // onward. For example, 4 cases with p = 2 gives 2, 0, 1, 3. With no
                        // preference, c equals order.
                        int c = order == 0 && preferred >= 0 ? preferred
                              : preferred >= 0 && order <= preferred ? order - 1
                              : order;
                        if (c < 0 || c >= caseIds.Count) continue;
                        var c0 = registry.GetElement(caseIds[c]);
                        if (c0 == null) continue;

                        bool hadKey = accum.ForkChoices.TryGetValue(current.id, out int oldChoice);
                        // Set before descending so every snapshot taken below records this case.
                        accum.ForkChoices[current.id] = c;

                        foreach (var found in Dfs(c0, terminalId, bubble, registry, forkMgr,
                                                   accum, current.id, visited, preferredBranch))
                            yield return found;

                        // Restores the earlier state so routes through the next case, or back in
                        // the caller, do not carry this choice.
                        if (hadKey) accum.ForkChoices[current.id] = oldChoice;
                        else accum.ForkChoices.Remove(current.id);
                    }
                }
            }
            else if (current.elementType == ElementType.Homecoming)
            {
                // Homecoming: sólo se sigue su primera conexión de salida.
                if (current.outgoingConnections.Count > 0)
                {
                    var hcTurn = registry.GetElement(current.outgoingConnections[0]);
                    foreach (var found in Dfs(hcTurn, terminalId, bubble, registry, forkMgr,
                                               accum, current.id, visited, preferredBranch))
                        yield return found;
                }
            }
            else
            {
                foreach (var edgeTarget in current.outgoingConnections)
                {
                    var next = registry.GetElement(edgeTarget);
                    foreach (var found in Dfs(next, terminalId, bubble, registry, forkMgr,
                                               accum, current.id, visited, preferredBranch))
                        yield return found;
                }
            }

            // Unmarking lets a later path that arrives through a different prefix pass through
            // this element.
            visited.Remove(current.id);
            Trim(accum, idsBefore, edgesBefore);
        }

        private static Route Snapshot(Route src) => new Route
        {
            ElementIds     = new List<string>(src.ElementIds),
            ForkChoices    = new Dictionary<string, int>(src.ForkChoices),
            ConnectionPairs= new List<(string, string)>(src.ConnectionPairs)
        };

        /// <summary>
        /// Removes only what was appended after the recorded lengths. ForkChoices is restored
        /// separately by the fork loop.
        /// </summary>
        private static void Trim(Route accum, int idsBefore, int edgesBefore)
        {
            if (accum.ElementIds.Count > idsBefore)
                accum.ElementIds.RemoveRange(idsBefore,
                                             accum.ElementIds.Count - idsBefore);
            if (accum.ConnectionPairs.Count > edgesBefore)
                accum.ConnectionPairs.RemoveRange(edgesBefore,
                                                  accum.ConnectionPairs.Count - edgesBefore);
        }
    }
}
