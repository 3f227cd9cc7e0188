using System.Collections.Generic;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Core;

namespace MiroRo.Flow
{
    /// <summary>
    /// Graph of sheets built from bubbles: one node per bubble, keyed by its synthetic sheet id,
    /// with exits computed per bubble and positions set by Layout.
    /// </summary>
    public class SheetGraph
    {
        public readonly List<SheetNode> nodes = new();
        /// <summary>
        /// Keyed by sheetId; a later bubble with the same synthetic sheet id overwrites the earlier
        /// entry, while nodes keeps both.
        /// </summary>
        public readonly Dictionary<string, SheetNode> byId = new();

        // Logs the per-bubble exits analysis and each node's final exit decisions.
        public static bool DebugExits;

        /// <summary>The actual sheets we lay out and connect (blank holders are not sheets).</summary>
        public static bool IsRealSheet(SheetNode n) => n != null && !n.isBlank;
        /// <summary>
        /// Picks the flagged start first, then the first opener, then the first node; null only
        /// when there are no nodes.
        /// </summary>
        public SheetNode Start
        {
            get
            {
                foreach (var n in nodes) if (n.isStart) return n;
                foreach (var n in nodes) if (n.isBeginning) return n;   // opener as fallback
                return nodes.Count > 0 ? nodes[0] : null;
            }
        }

        public static SheetGraph Build(StoryRegistry registry)
        {
            // Uses the live bubbles when a BubbleManager exists, otherwise recomputes them from
            // the registry.
            var bubbles = BubbleManager.Instance != null
                ? BubbleManager.Instance.GetAllBubbles()
                : BubbleComputer.ComputeBubbles(registry);
            return Build(registry, bubbles);
        }

        public static SheetGraph Build(StoryRegistry registry, List<Bubble> bubbles)
        {
            var g = new SheetGraph();
            // A null registry or bubble list yields an empty graph rather than an exception.
            if (registry == null || bubbles == null) return g;

            // Maps every element id to the sheet holding it, so a turn's paired element can be
            // resolved to its destination sheet; an element listed in two bubbles maps to the last
            // one.
            var elemToSheet = new Dictionary<string, string>();
            foreach (var b in bubbles)
                foreach (var id in b.elementIds)
                    elemToSheet[id] = b.syntheticSheetId;

            // isStart compares against the root id only, and an empty start id marks no node as
            // start.
            string startElement = registry.StartElementId;
            foreach (var b in bubbles)
            {
                var rootEl = registry.GetElement(b.rootId);
                var backing = registry.GetSheet(b.syntheticSheetId);
                var node = new SheetNode {
                    sheetId = b.syntheticSheetId, rootId = b.rootId,
                    displayName = backing != null ? backing.name : b.syntheticSheetId,
                    isBeginning = rootEl != null && rootEl.elementType == ElementType.Beginning,
                    isStart = !string.IsNullOrEmpty(startElement) && b.rootId == startElement,
                };
                // A blank holder holds nothing but turns, suspended endings and parked elements.
                node.isBlank = true;
                // Stays blank only if every element is missing, parked, a turn, or a suspended
                // ending; the first other element clears it.
                foreach (var eid in b.elementIds)
                {
                    var el = registry.GetElement(eid);
                    if (el == null || el.parked) continue;
                    if (el.elementType == ElementType.Turn) continue;
                    if (el.elementType == ElementType.EndOfChapter && el.suspended) continue;
                    node.isBlank = false; break;
                }

                g.nodes.Add(node);
                g.byId[node.sheetId] = node;
            }

            // Runs after every node is registered, because the byId lookup below needs all sheets
            // present.
            foreach (var b in bubbles)
                ComputeExits(registry, b, g.byId[b.syntheticSheetId], elemToSheet);

            return g;
        }

        private static void ComputeExits(StoryRegistry registry, Bubble bubble, SheetNode node,
                                         Dictionary<string, string> elemToSheet)
        {
            var casesOfBranch = new Dictionary<string, Element>();   // A (case linked via branchId) → T
            var stemTerms = new List<Element>();                      // stem turn/ending → the merge
            var forks = new List<Element>();                           // Choice/Risk/Evaluate here

            // Classify this bubble's terminators (Basic Exit = stem turn/ending; each Branch = a
            // case linked via branchId). Forks are handled separately, left-to-right, by their cases.
            foreach (var id in bubble.elementIds)
            {
                var el = registry.GetElement(id);
                if (el == null) continue;
                if (IsForkType(el.elementType)) { forks.Add(el); continue; }
                // Only the source half of a turn counts as an exit, so each turn pair yields one
                // exit, not two.
                bool turnTerm = el.elementType == ElementType.Turn && el.IsTurnSourceHalf;
                bool endTerm = el.elementType == ElementType.EndOfChapter;
                if (!turnTerm && !endTerm) continue;
                if (string.IsNullOrEmpty(el.branchId))
                    stemTerms.Add(el);
                else if (!casesOfBranch.TryGetValue(el.branchId, out var prev) || (prev.suspended && !el.suspended))
                    casesOfBranch[el.branchId] = el;      // prefer an active instance over a suspended one
            }

            // Forks left-to-right: each case terminating here → a Branch exit; a non-empty case with no
            // terminator here → a Continue exit (flow just keeps going under that case's label).
            forks.Sort((a, b) => a.position.x.CompareTo(b.position.x));
            // Case ids already turned into exits by a fork; the leftover branch terminators are
            // added after the loop.
            var accounted = new HashSet<string>();
            bool goneDead = false;         // set once a fork ran out of ACTIVE routes; later forks are never taken
            foreach (var fork in forks)
            {
                var cases = new List<Element>();
                foreach (var id in bubble.elementIds)
                {
                    var el = registry.GetElement(id);
                    if (el != null && IsCaseType(el.elementType) && el.forkId == fork.id) cases.Add(el);
                }
                // Cases are listed top to bottom so exit order matches their vertical order on the
                // sheet.
                cases.Sort((a, b) => a.position.y.CompareTo(b.position.y));
                // Active terminators end flow at this fork; suspended terminators and continuing
                // cases let flow pass to forks further right.
                int activeAtHere = 0, offshootAtHere = 0;
                foreach (var c in cases)
                {
                    if (casesOfBranch.TryGetValue(c.id, out var t))
                    {
                        accounted.Add(c.id);
                        // Reachability uses goneDead as it stood before this fork, so this fork's
                        // own exits stay reachable.
                        node.exits.Add(MakeBranchExit(registry, node, t, c.id, reachable: !goneDead, elemToSheet));
                        if (t.suspended) offshootAtHere++; else activeAtHere++;
                    }
                    else if (!ForkComputer.IsCaseEmpty(c.id))
                    {
                        offshootAtHere++;     // counts as a route that KEEPS FLOWING
                        node.exits.Add(new SheetExit { fromSheetId = node.sheetId, elementId = null,
                            kind = SheetExitKind.ContinueBelow, branchCaseId = c.id,
                            label = CaseLabel(registry, c.id), reachable = !goneDead });
                    }
                }
                // Every route here ends in an active terminator, so nothing continues to the next
                // fork; all exits of later forks are marked unreachable.
                if (activeAtHere > 0 && offshootAtHere == 0) goneDead = true;
            }

            foreach (var kv in casesOfBranch)                 // defensive: a case whose fork wasn't found
                if (!accounted.Contains(kv.Key))
                    node.exits.Add(MakeBranchExit(registry, node, kv.Value, kv.Key, reachable: !goneDead, elemToSheet));

            // Stem exits carry no label; they are the sheet's basic exit rather than a case.
            foreach (var t in stemTerms) // stem terminators → dashed Basic Exit (a turn stub = disconnected)
            {
                var e = MakeExit(registry, node, t, elemToSheet);
                e.isBasic = true;
                e.label = "";
                e.reachable = !goneDead;
                node.exits.Add(e);
            }

            // No active stem terminator → an unconnected basic exit stub is added.
            // (A suspended stub does not count.)
            if (!stemTerms.Exists(t => !t.suspended))
                node.exits.Add(new SheetExit { fromSheetId = node.sheetId, elementId = null,
                    kind = SheetExitKind.Turn, isBasic = true, unconnected = true, label = "",
                    reachable = !goneDead, toSheetId = null });

            if (DebugExits)
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"[SheetExits] {node.sheetId} '{node.displayName}': {bubble.elementIds.Count} elems, ");
                sb.Append($"{forks.Count} fork(s), {casesOfBranch.Count} branch-term, {stemTerms.Count} stem-term\n");
                foreach (var fk in forks)
                {
                    sb.Append($"   fork {fk.id} ({fk.elementType}) cases: ");
                    foreach (var e in bubble.elementIds)
                    {
                        var el = registry.GetElement(e);
                        if (el == null || !IsCaseType(el.elementType) || el.forkId != fk.id) continue;
                        bool hasT = casesOfBranch.ContainsKey(el.id);
                        sb.Append($"[{el.id} '{registry.GetLocalizedText(el.id)}' empty={ForkComputer.IsCaseEmpty(el.id)} turn={hasT}] ");
                    }
                    sb.Append('\n');
                }
                foreach (var ex in node.exits)
                    sb.Append($"   EXIT basic={ex.isBasic} kind={ex.kind} reach={ex.reachable} label='{ex.label}' -> {ex.toSheetId ?? "(none)"}\n");
                Debug.Log(sb.ToString());
            }
        }

        private static SheetExit MakeBranchExit(StoryRegistry registry, SheetNode node, Element term,
                                                string caseId, bool reachable,
                                                Dictionary<string, string> elemToSheet)
        {
            var e = MakeExit(registry, node, term, elemToSheet);
            e.isBasic = false;
            e.branchCaseId = caseId;
            e.label = CaseLabel(registry, caseId);
            e.reachable = reachable;
            return e;
        }

        /// <summary>The case's label as read on the sheet: an Evaluate case shows its conditions joined by
        /// "or"/"and" (or the else's "none of the others are true"); every other case shows its own text.</summary>
        public static string CaseLabel(StoryRegistry registry, string caseId)
        {
            var caseEl = registry.GetElement(caseId);
            if (caseEl != null && caseEl.elementType == ElementType.EvaluateCase)
            {
                // Else detection needs the bank manager; without it an else case falls through to
                // joining its conditions.
                var ec = Data.Banks.BankManager.Instance?.EvaluateCases.Get(caseId);
                if (ec != null && ec.is_else) return Loc.T("none of the others are true");
                var parts = new List<string>();
                foreach (var cd in ForkComputer.ConditionsOf(caseId))
                    parts.Add(LayoutMakerViewMode.EvalConditionPlain(cd));
                // A case that matches when ANY condition holds reads "or", otherwise "and".
                return string.Join(" " + Loc.T(ForkComputer.CaseMatchesAny(caseId) ? "or" : "and") + " ", parts);
            }
            // Non-Evaluate cases, and missing elements, use the registry's localized text for the
            // id.
            return registry.GetLocalizedText(caseId);
        }

        private static SheetExit MakeExit(StoryRegistry registry, SheetNode node, Element term, Dictionary<string, string> elemToSheet)
        {
            var exit = new SheetExit { fromSheetId = node.sheetId, elementId = term.id };
            exit.suspended = term.suspended;
            if (term.elementType == ElementType.EndOfChapter)
            {
                exit.kind = SheetExitKind.Ending;
            }
            else
            {
                exit.kind = SheetExitKind.Turn;
                // An uncommitted turn gets no destination; otherwise a pairedTurnId absent from
                // the map leaves toSheetId null.
                exit.unconnected = term.IsUncommittedTurn;
                if (!exit.unconnected)
                {
                    elemToSheet.TryGetValue(term.pairedTurnId, out var dest);
                    exit.toSheetId = dest;
                }
            }
            return exit;
        }

        private static bool IsForkType(ElementType t) =>
            t == ElementType.Choice || t == ElementType.Risk || t == ElementType.Evaluate;

        private static bool IsCaseType(ElementType t) =>
            t == ElementType.ChoiceCase || t == ElementType.RiskCase || t == ElementType.EvaluateCase;

        /// <summary>Lays out a REACHABLE sheet in the column of its active-turn hop count from the start
        /// (or an opening sheet); an ORPHANED sheet (reachable from nothing) is placed beneath the reachable
        /// ones in the column of its hop count from an orphan root.</summary>
        public void Layout(float colSpacing, float rowSpacing)
        {
            // Mark the orphans: nodes never reached from the start by following ACTIVE basic exits.
            var reached = new HashSet<SheetNode>();
            var q = new Queue<SheetNode>();
            var start = Start;
            // Depth is only reset for roots; other nodes get depth when reached, so a node's prior
            // depth is assumed negative for the opener test below.
            if (start != null) { start.depth = 0; reached.Add(start); q.Enqueue(start); }
            foreach (var n in nodes)                       // opening sheets are roots too
                if (n != start && n.isBeginning && n.depth < 0) { n.depth = 0; reached.Add(n); q.Enqueue(n); }
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                // Only active, reachable turn exits with a known target define the main flow;
                // endings and suspended turns do not pull a sheet into the main columns.
                foreach (var ex in cur.exits)
                    if (ex.reachable && !ex.suspended && ex.kind == SheetExitKind.Turn
                        && !string.IsNullOrEmpty(ex.toSheetId) && byId.TryGetValue(ex.toSheetId, out var nx)
                        && !reached.Contains(nx))
                    { nx.depth = cur.depth + 1; reached.Add(nx); q.Enqueue(nx); }
            }

            var orphans = new List<SheetNode>();
            foreach (var n in nodes) if (!reached.Contains(n)) { n.isOrphan = true; n.depth = -1; orphans.Add(n); }

            // Orphan depth: hop count from an orphan that no other orphan leads to, following any exit.
            var hasOrphParent = new HashSet<SheetNode>();
            // Among orphans, any exit kind counts as a link, unlike the main pass.
            foreach (var n in orphans)
                foreach (var ex in n.exits)
                    if (!string.IsNullOrEmpty(ex.toSheetId) && byId.TryGetValue(ex.toSheetId, out var tgt) && tgt.isOrphan)
                        hasOrphParent.Add(tgt);
            var rootQueue = new Queue<SheetNode>();
            foreach (var n in orphans) if (!hasOrphParent.Contains(n)) { n.depth = 0; rootQueue.Enqueue(n); }
            while (rootQueue.Count > 0)
            {
                var cur = rootQueue.Dequeue();
                foreach (var ex in cur.exits)
                    if (!string.IsNullOrEmpty(ex.toSheetId) && byId.TryGetValue(ex.toSheetId, out var tgt)
                        && tgt.isOrphan && tgt.depth < 0)
                    { tgt.depth = cur.depth + 1; rootQueue.Enqueue(tgt); }
            }
            // Orphans only reachable around a cycle with no entry get no depth from the walk and
            // are put in column 0.
            foreach (var n in orphans) if (n.depth < 0) n.depth = 0;   // unrooted remainder (a pure cycle)

            var main = new List<SheetNode>();
            foreach (var n in nodes) if (!n.isOrphan) main.Add(n);

            float mainBottom = PositionColumns(main, colSpacing, rowSpacing, topY: 0f);
            if (orphans.Count > 0)
                PositionColumns(orphans, colSpacing, rowSpacing, topY: mainBottom - rowSpacing * 1.5f);
        }

        /// <summary>Buckets a list by its own depth and stacks each column top→bottom (y DESCENDING — the
        /// graph's y runs downward). Returns the lowest y reached, so an orphan block can sit beneath.</summary>
        float PositionColumns(List<SheetNode> list, float colSpacing, float rowSpacing, float topY)
        {
            var columns = new Dictionary<int, List<SheetNode>>();
            foreach (var n in list)
            {
                // Columns keep the order of the input list, so node order sets vertical order
                // within a column.
                if (!columns.TryGetValue(n.depth, out var col)) columns[n.depth] = col = new List<SheetNode>();
                col.Add(n);
            }
            // A column's x is its depth times the column spacing.
            float lowest = topY;
            foreach (var kv in columns)
            {
                var col = kv.Value;
                for (int i = 0; i < col.Count; i++)
                {
                    // Rows go downward from topY: with rowSpacing 100, the third node in a column
                    // sits at topY - 200.
                    float y = topY - i * rowSpacing;
                    col[i].blackboardPos = new Vector2(kv.Key * colSpacing, y);
                    if (y < lowest) lowest = y;
                }
            }
            return lowest;
        }
    }
}
