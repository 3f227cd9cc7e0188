using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    /// <summary>
    /// One way into a chapter: an active beginning placed on a sheet.
    /// Coordinates are local to the card.
    /// </summary>
    public class ChapterInlet
    {
        public string chapterId;
        public string beginningId;
        public string sheetId;
        /// <summary>
        /// Never null; a null beginning name is stored as "".
        /// </summary>
        public string name;      // "" when the beginning has none
        public bool isOrigin;    // the story's configured beginning
        public float rowY, rowH, rowW;
    }

    /// <summary>One way out of a chapter: an ending exit of one of its sheets.</summary>
    public class ChapterOutlet
    {
        public string chapterId;

        /// <summary>The element the way out leaves from.</summary>
        public string eocElementId;
        public string fromSheetId;

        /// <summary>The choice this optional exit waits on, or null for a basic one.</summary>
        public string branchCaseId;

        /// <summary>"The end of “Sheet”", or for an optional exit
        /// "The end of “Sheet” if “Choice” is chosen". Sheets are named by their
        /// title and choices by their labels.</summary>
        public string placeholder;

        /// <summary>The chosen name, "" when there is none.</summary>
        public string name;

        /// <summary>The beginning the way out is linked to, empty when it is not
        /// linked yet.</summary>
        public string targetBeginningId;

        /// <summary>Not reachable from the story's start. The exit is still
        /// drawn, but dimmed.</summary>
        public bool isStranded;

        /// <summary>The link of this way out closes a loop between chapters.</summary>
        public bool isLooping;

        /// <summary>
        /// A name made only of whitespace counts as no name, and Display then falls back to the
        /// placeholder.
        /// </summary>
        public bool IsNamed => !string.IsNullOrWhiteSpace(name);
        public bool IsWired => !string.IsNullOrEmpty(targetBeginningId);

        /// <summary>What the row shows: the name when there is one, the
        /// placeholder otherwise.</summary>
        public string Display => IsNamed ? name.Trim() : placeholder;

        /// <summary>The row's local box.</summary>
        public float rowY, rowH, rowW;
    }

    public class ChapterNode
    {
        public string chapterId;
        public string name;
        public bool isStart;   // holds the story's configured beginning

        public readonly List<ChapterInlet> inlets = new List<ChapterInlet>();
        public readonly List<ChapterOutlet> outlets = new List<ChapterOutlet>();
        public bool isEmpty = true;
    }

    /// <summary>
    /// The chapters of a story with their ways in and out.
    ///
    /// Ways in are the active beginnings placed on a sheet of the chapter; ways
    /// out are the ending exits of the chapter's sheets that are not suspended.
    /// An unreachable ending is still listed, marked as stranded.
    /// </summary>
    public class ChapterGraph
    {
        public readonly List<ChapterNode> nodes = new List<ChapterNode>();
        public readonly Dictionary<string, ChapterNode> byId = new Dictionary<string, ChapterNode>();
        public readonly Dictionary<string, ChapterInlet> inletById = new Dictionary<string, ChapterInlet>();

        /// <summary>
        /// The number of every sheet, numbered chapter by chapter.
        /// </summary>
        public readonly Dictionary<string, int> sheetNumbers = new Dictionary<string, int>();

        public ChapterNode Get(string chapterId) =>
            chapterId != null && byId.TryGetValue(chapterId, out var n) ? n : null;

        /// <summary>
        /// The chapter an element belongs to: its own assignment, or
        /// <paramref name="firstChapterId"/> for an element that has none.
        /// </summary>
        public static string ChapterOf(string elementId, string firstChapterId)
        {
            if (string.IsNullOrEmpty(elementId)) return firstChapterId;
            // An element with no bank data or a blank chapter falls into the first active chapter.
            var data = ElementBankBridge.GetElementData(elementId) as ElementData;
            return data != null && !string.IsNullOrEmpty(data.chapter) ? data.chapter : firstChapterId;
        }

        public static ChapterGraph Build(StoryRegistry registry) =>
            Build(registry, SheetGraph.Build(registry, BubbleComputer.ComputeBubbles(
                registry, registry?.GetAllElementsEverywhere())));

        public static ChapterGraph Build(StoryRegistry registry, SheetGraph sheets)
        {
            var graph = new ChapterGraph();
            var bank = BankManager.Instance;
            // An empty graph is returned rather than null, so callers never need a null check.
            if (registry == null || bank == null || !bank.IsInitialized) return graph;

            var chapters = bank.ChapterConfig?.GetActive().ToList() ?? new List<ChapterConfigData>();
            if (chapters.Count == 0) return graph;  // nothing to draw
            // The first active chapter is the fallback for every element, beginning or link that
            // has no chapter.
            string firstChapterId = chapters[0].id;
            string startId = registry.StartElementId;

            foreach (var c in chapters)
            {
                var node = new ChapterNode
                {
                    chapterId = c.id,
                    name = string.IsNullOrWhiteSpace(c.name) ? c.id : c.name.Trim(),
                    isEmpty = true
                };
                graph.nodes.Add(node);
                // If two chapters share an id, byId keeps the later one, but both stay in nodes.
                graph.byId[node.chapterId] = node;
            }

            var byChapter = new Dictionary<string, List<Element>>();
            foreach (var e in registry.GetAllElementsEverywhere())
            {
                if (e == null) continue;
                // A chapter id not in the active list still gets a bucket, so its sheets are
                // numbered, but Get returns null and it gets no node.
                string cid = ChapterOf(e.id, firstChapterId);
                if (!byChapter.TryGetValue(cid, out var list))
                    byChapter[cid] = list = new List<Element>();
                list.Add(e);
                // Beginnings and turns alone do not make a chapter non-empty; it takes some other
                // active element.
                if (e.IsActiveData
                    && e.elementType != ElementType.Beginning
                    && e.elementType != ElementType.Turn)
                {
                    var n = graph.Get(cid);
                    if (n != null) n.isEmpty = false;
                }
            }
            // Numbered per chapter, so the number on a chapter's outlet is the
            // one its sheet wears when that chapter is laid out.
            foreach (var kv in byChapter)
                foreach (var num in RouteNumbering.NumberSheets(
                    registry, BubbleComputer.ComputeBubbles(registry, kv.Value)))
                    graph.sheetNumbers[num.Key] = num.Value;

            // Links that close a loop between chapters; their outlets are marked.
            var severed = ChapterLoops.SeveredEndings();

            foreach (var b in bank.Beginnings?.GetActive() ?? Enumerable.Empty<BeginningData>())
            {
                string cid = string.IsNullOrEmpty(b.chapter) ? firstChapterId : b.chapter;
                var node = graph.Get(cid);
                if (node == null) continue;
                var pos = bank.ElementPositions?.Get(b.id);
                // Only beginnings that have an active position on a sheet become inlets; the rest
                // do not appear on the map.
                if (pos == null || !pos.active || string.IsNullOrEmpty(pos.sheet_id)) continue;

                var inlet = new ChapterInlet
                {
                    chapterId = cid, beginningId = b.id, sheetId = pos.sheet_id,
                    name = b.name ?? "", isOrigin = b.id == startId
                };
                node.inlets.Add(inlet);
                // Inlets are keyed by beginning id across all chapters, not per chapter.
                graph.inletById[b.id] = inlet;
                if (inlet.isOrigin) node.isStart = true;
            }
            // The origin first, then named beginnings, then by id.
            foreach (var node in graph.nodes)
                node.inlets.Sort((a, b) =>
                {
                    // Beginning ids are taken as unique, so a tie falls through to ordinal id
                    // order and the result does not depend on input order.
                    if (a.isOrigin != b.isOrigin) return a.isOrigin ? -1 : 1;
                    bool an = !string.IsNullOrWhiteSpace(a.name), bn = !string.IsNullOrWhiteSpace(b.name);
                    if (an != bn) return an ? -1 : 1;
                    return string.CompareOrdinal(a.beginningId, b.beginningId);
                });

            foreach (var place in sheets?.nodes ?? new List<SheetNode>())
            {
                string cid = ChapterOf(place.rootId, firstChapterId);
                var node = graph.Get(cid);
                if (node == null) continue;
                int number;
                // A sheet missing from the numbering gets 0, the default value of the out
                // parameter.
                graph.sheetNumbers.TryGetValue(place.sheetId, out number);

                // One outlet per ending way through the sheet.
                foreach (var ex in place.exits)
                {
                    // Only ending exits that are not suspended make outlets.
                    if (!IsTerminal(ex)) continue;
                    bool stranded = !ex.reachable;
                    // This always holds after IsTerminal, so every unreachable ending is kept and
                    // marked stranded.
                    if (stranded && ex.kind != SheetExitKind.Ending) continue;

                    var outlet = MakeOutlet(registry, bank, cid, place, ex, number, severed);
                    outlet.isStranded = stranded;
                    node.outlets.Add(outlet);
                }
            }

            return graph;
        }

        /// <summary>An ending exit that is not suspended.</summary>
        static bool IsTerminal(SheetExit ex) =>
            ex != null && ex.kind == SheetExitKind.Ending && !ex.suspended;

        static ChapterOutlet MakeOutlet(StoryRegistry registry, BankManager bank, string chapterId,
            SheetNode sheet, SheetExit ex, int sheetNum, HashSet<string> severedEndings)
        {
            var outlet = new ChapterOutlet
            {
                chapterId = chapterId,
                eocElementId = ex.elementId,
                fromSheetId = sheet.sheetId,
                branchCaseId = ex.isBasic ? null : ex.branchCaseId,
                placeholder = Placeholder(registry, sheet, ex, sheetNum)
            };
            // A missing bank record is treated as unnamed.
            outlet.name = bank.Eocs?.Get(outlet.eocElementId)?.name ?? "";
            // Linking is read from the bank; it is not worked out from the sheet graph.
            outlet.targetBeginningId = bank.GetChapterLinkTarget(outlet.eocElementId);
            outlet.isLooping = severedEndings != null && severedEndings.Contains(outlet.eocElementId);
            return outlet;
        }

        static string Placeholder(StoryRegistry registry, SheetNode sheet, SheetExit ex, int sheetNum)
        {
            string title = WriterViewMode.SheetTitleText(sheet.sheetId, sheetNum);
            // A basic exit and an exit with no branch case share the plain wording.
            if (ex.isBasic || string.IsNullOrEmpty(ex.branchCaseId))
                return string.Format(Loc.T("The end of “{0}”"), title);
            string label = SheetGraph.CaseLabel(registry, ex.branchCaseId);
            // A choice with a blank label falls back to the plain wording instead of showing empty
            // quotes.
            return string.IsNullOrWhiteSpace(label)
                ? string.Format(Loc.T("The end of “{0}”"), title)
                : string.Format(Loc.T("The end of “{0}” if “{1}” is chosen"), title, label.Trim());
        }
    }
}
