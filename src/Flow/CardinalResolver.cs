using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;

namespace MiroRo.Flow
{
    /// <summary>
    /// Derives the miriro connections of a story from where its elements
    /// sit on their sheets. Each sheet is wired on its own: the elements of
    /// the sheet's own column run in order of their x position, and each
    /// branch of a fork runs as a column of its own and rejoins the first
    /// element below the fork.
    ///
    /// Parked elements are left out, and so are suspended ones unless they
    /// are the destination half of a turn. Endings of chapters and turns that
    /// are not exits end a run: nothing is wired out of them.
    /// </summary>
    public static class CardinalResolver
    {
        /// <summary>
        /// Every edge the rules imply, as (element, the element after it),
        /// grouped and resolved sheet by sheet.
        /// </summary>
        public static List<Connection> ResolveConnections(List<Element> elements)
        {
            var result = new List<Connection>();
            // A null or empty list gives an empty result rather than an error.
            if (elements == null || elements.Count == 0) return result;

            var inUnit = new Dictionary<string, List<Element>>();
            foreach (var e in elements)
            {
                // Elements with no sheet or that are parked never reach any sheet, so nothing is
                // wired to or from them.
                if (string.IsNullOrEmpty(e.sheetId) || e.parked) continue;
                if (!inUnit.TryGetValue(e.sheetId, out var group))
                    inUnit[e.sheetId] = group = new List<Element>();
                group.Add(e);
            }

            foreach (var sheet in inUnit.Values)
                ResolveSheet(sheet, result);

            return result;
        }

        /// <summary>
        /// Only x orders a column; y plays no part, so two elements at the same x are ordered by id
        /// alone.
        /// </summary>
        static float OrderKey(Element e) => e.position.x;

        /// <summary>Down a column, ties broken by id so the order is whole.</summary>
        static int CompareOrder(Element a, Element b)
        {
            int order = OrderKey(a).CompareTo(OrderKey(b));
            // Ordinal id comparison makes the order total, so equal x values give the same wiring
            // on every run.
            return order != 0 ? order : string.Compare(a.id, b.id, StringComparison.Ordinal);
        }

        /// <summary>
        /// A turn is an exit only when it is paired and its own id ranks after its partner's; the
        /// lower-ranked half of a pair is the arrival side and ends a run.
        /// </summary>
        static bool IsExitTurn(Element e) =>
            e.elementType == ElementType.Turn
            && !string.IsNullOrEmpty(e.pairedTurnId)
            && Element.TurnIdCompare(e.id, e.pairedTurnId) > 0;

        /// <summary>
        /// Every turn that is not an exit ends a run, including an unpaired turn.
        /// </summary>
        static bool IsTerminalSource(Element e) =>
            e.elementType == ElementType.EndOfChapter
            || (e.elementType == ElementType.Turn && !IsExitTurn(e));

        /// <summary>
        /// An element that ends the run goes last, after every element that
        /// carries the story on, keeping the order within each group.
        /// </summary>
        static void SortTerminalsLast(List<Element> list)
        {
            var rest = new List<Element>(list.Count);
            var terminals = new List<Element>();
            foreach (var e in list)
                (IsTerminalSource(e) ? terminals : rest).Add(e);
            // With no terminals the sorted order is left as it is.
            if (terminals.Count == 0) return;
            list.Clear();
            list.AddRange(rest);
            list.AddRange(terminals);
        }

        /// <summary>
        /// Exit turns open the column: they go first, ahead of every other
        /// element, keeping the order within each group.
        /// </summary>
        static void SortArrivalsFirst(List<Element> list)
        {
            var exits = new List<Element>();
            var rest = new List<Element>(list.Count);
            foreach (var e in list)
                (IsExitTurn(e) ? exits : rest).Add(e);
            // With no exit turns the sorted order is left as it is.
            if (exits.Count == 0) return;
            list.Clear();
            list.AddRange(exits);
            list.AddRange(rest);
        }

        /// <summary>
        /// The element a fork's branches all run back into: the first element
        /// of the column below the fork that is not an exit turn.
        /// </summary>
        static Element FindMergeTarget(Element fork, List<Element> stem)
        {
            int at = stem.IndexOf(fork);
            for (int i = 0; i < stem.Count; i++)
            {
                var e = stem[i];
                if (!IsExitTurn(e) && (at >= 0 ? i > at : CompareOrder(e, fork) > 0))
                    return e;
            }
            // Null when the fork is last in its column or only exit turns follow it.
            return null;
        }

        /// <summary>
        /// The id of the first element below a fork on the sheet's own column,
        /// which is where the fork's branches continue.
        ///
        /// Null when nothing below the fork serves.
        /// </summary>
        public static string ContinueBelowTarget(Element fork, List<Element> sheetElements)
        {
            if (fork == null || sheetElements == null) return null;
            var stem = new List<Element>();
            foreach (var e in sheetElements)
            {
                // This filter repeats the one in ResolveSheet, so the target found here is the
                // same merge target the wiring uses.
                if (e.suspended && !e.IsTurnDestinationHalf) continue;
                if (e.parked || !string.IsNullOrEmpty(e.branchId) || e.IsCase) continue;
                stem.Add(e);
            }
            stem.Sort(CompareOrder);
            SortTerminalsLast(stem);
            // The sorts run in the same order as in ResolveSheet: terminals last, then exits
            // first. Reversing them would give a different column order.
            SortArrivalsFirst(stem);
            return FindMergeTarget(fork, stem)?.id;
        }

        static void ResolveSheet(List<Element> sheet, List<Connection> result)
        {
            var stem = new List<Element>();
            var columns = new Dictionary<string, List<Element>>();
            foreach (var e in sheet)
            {
                // A suspended element still takes part when it is the destination half of a turn,
                // so a turn pair can still be wired.
                if (e.suspended && !e.IsTurnDestinationHalf) continue;
                if (!string.IsNullOrEmpty(e.branchId))
                {
                    if (!columns.TryGetValue(e.branchId, out var column))
                        columns[e.branchId] = column = new List<Element>();
                    column.Add(e);
                }
                else if (!e.IsCase)
                    stem.Add(e);
            }

            stem.Sort(CompareOrder);
            foreach (var column in columns.Values)
                column.Sort(CompareOrder);

            // Terminal elements carry nothing on, so they go after the
            // elements that do, in the sheet's column and in every branch.
            SortTerminalsLast(stem);
            foreach (var column in columns.Values)
                SortTerminalsLast(column);

            // Last, because exit turns open the sheet's column ahead of
            // everything else.
            SortArrivalsFirst(stem);

            // The leading exit turns all wire to the first element after them;
            // every other element wires to the one that follows it.
            int forks = 0;
            while (forks < stem.Count && IsExitTurn(stem[forks])) forks++;
            for (int i = 0; i < stem.Count; i++)
            {
                var e = stem[i];
                // Forks are wired only by the loop below; terminals get no outgoing edge.
                if (e.IsFork || IsTerminalSource(e)) continue;
                // With exit turns at indexes 0 and 1 and forks = 2, both wire to stem[2], and the
                // later elements wire one to the next. If the column holds only exits, they wire
                // to nothing.
                var next = i < forks ? (forks < stem.Count ? stem[forks] : null)
                                     : (i + 1 < stem.Count ? stem[i + 1] : null);
                if (next != null) result.Add(new Connection(e.id, next.id));
            }

            // Each fork wires its branches to their first elements, runs each
            // branch down its column, and sends the last element of a branch
            // on to the element below the fork.
            foreach (var fork in stem)
            {
                if (!fork.IsFork) continue;
                var outgoing = fork.outgoingConnections;
                // A fork with no outgoing branch ids adds no edges, and its branch elements stay
                // unwired.
                if (outgoing == null || outgoing.Count == 0) continue;
                var merge = FindMergeTarget(fork, stem);

                foreach (var columnId in outgoing)
                {
                    columns.TryGetValue(columnId, out var column);
                    if (column != null && column.Count > 0)
                        result.Add(new Connection(columnId, column[0].id));
                    // A branch with nothing on it still has to go somewhere,
                    // otherwise it is a dead end that looks deliberate.
                    else if (merge != null)
                        result.Add(new Connection(columnId, merge.id));
                    // A branch id with no matching column gets at most the edge to the merge
                    // target.
                    if (column == null) continue;

                    for (int i = 0; i < column.Count; i++)
                    {
                        var e = column[i];
                        // A terminal inside a branch ends that branch; it sends nothing to the
                        // merge target.
                        if (IsTerminalSource(e)) continue;
                        var next = i + 1 < column.Count ? column[i + 1] : null;
                        if (next != null) result.Add(new Connection(e.id, next.id));
                        else if (merge != null) result.Add(new Connection(e.id, merge.id));
                    }
                }
            }
        }
    }

}
