/*
 * Groups a chapter's element positions into per-sheet buckets and orders each bucket by following
 * outgoing connections breadth-first from an anchor element. GroupChapter first gathers the
 * chapter's element ids from the content banks. It then buckets their active positions by
 * sheet_id, picks an anchor for each sheet and hands the member set to TraverseFromAnchor. Every
 * lookup reads the shared BankManager.Instance. GetJumpTarget uses a finished bucket to choose
 * which outgoing connection of an element to follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data.Banks;

namespace MiroRo.Export
{
    /// <summary>
    /// 按章节把 ElementPosition sheet 聚合成"一桶元素"，按出链 BFS 顺序组织。
    /// 数据源：BankManager.Instance。
    /// </summary>
    public static class SheetGrouper
    {
        /// <summary>
        /// memberIds answers membership checks, and orderedElementIds holds the same ids in
        /// traversal order.
        /// </summary>
        public class SheetBucket
        {
            public string sheetKey;
            public string anchorElementId;
            public List<string> orderedElementIds = new List<string>();
            public HashSet<string> memberIds = new HashSet<string>();
        }

        public static Dictionary<string, SheetBucket> GroupChapter(string chapterId)
        {
            var result = new Dictionary<string, SheetBucket>();

            var bm = BankManager.Instance;
            // Missing banks give an empty dictionary rather than null, so callers can always
            // iterate the result.
            if (bm == null || bm.ElementPositions == null) return result;

            var chapterElementIds = CollectChapterElementIds(chapterId);
            if (chapterElementIds.Count == 0) return result;

            // Positions are added in the enumeration order of the id HashSet, which is
            // unspecified, so positions[0] in each list is not a stable choice.
            var groups = new Dictionary<string, List<ElementPositionData>>();
            foreach (var elId in chapterElementIds)
            {
                var pos = bm.ElementPositions.Get(elId);
                // Inactive positions and positions without a sheet are skipped, so they never
                // become members or anchors.
                if (pos == null || !pos.active) continue;
                if (string.IsNullOrEmpty(pos.sheet_id)) continue;

                if (!groups.TryGetValue(pos.sheet_id, out var list))
                {
                    list = new List<ElementPositionData>();
                    groups[pos.sheet_id] = list;
                }
                list.Add(pos);
            }

            foreach (var kvp in groups)
            {
                var sheetKey = kvp.Key;
                var positions = kvp.Value;

                // The anchor is chosen in three steps: FindAnchor, then a member named by the
                // sheet key, then the first position. For example, a sheet "sheet_f_12" that
                // contains "f_12" and has no beginning or unpaired turn gets "f_12" as its anchor.
                var anchor = FindAnchor(positions, chapterElementIds);
                if (string.IsNullOrEmpty(anchor))
                {
                    if (sheetKey.StartsWith("sheet_"))
                    {
                        var candidate = sheetKey.Substring("sheet_".Length);
                        if (positions.Any(p => p.Id == candidate))
                            anchor = candidate;
                    }
                }
                if (string.IsNullOrEmpty(anchor))
                    anchor = positions[0].Id;

                var bucket = new SheetBucket
                {
                    sheetKey = sheetKey,
                    anchorElementId = anchor
                };
                foreach (var p in positions) bucket.memberIds.Add(p.Id);

                bucket.orderedElementIds = TraverseFromAnchor(anchor, bucket.memberIds);

                result[sheetKey] = bucket;
            }

            return result;
        }

        /// <summary>
        /// Splits outgoing_connections on ';', trims each part and drops blanks, then returns the
        /// first target inside the bucket. If no target is inside, it returns the first listed
        /// target, and "" when there is none. For "x; f_3;" with f_3 a member, the result is "f_3";
        /// if neither target is a member, the result is "x".
        /// </summary>
        public static string GetJumpTarget(string elementId, SheetBucket bucket)
        {
            var pos = BankManager.Instance?.ElementPositions?.Get(elementId);
            if (pos == null) return "";
            if (string.IsNullOrEmpty(pos.outgoing_connections)) return "";

            var outs = pos.outgoing_connections.Split(';')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            if (outs.Count == 0) return "";

            foreach (var o in outs)
                if (bucket.memberIds.Contains(o)) return o;

            return outs[0];
        }

        /// <summary>
        /// Collects the ids of active rows, across every listed bank, that
        /// ValidationEngine.BelongsToChapter assigns to chapterId. The id of the first active
        /// chapter is passed along as its third argument.
        /// </summary>
        private static HashSet<string> CollectChapterElementIds(string chapterId)
        {
            var ids = new HashSet<string>();
            var bm = BankManager.Instance;
            if (bm == null) return ids;

            var firstChapterId = "";
            if (bm.ChapterConfig != null)
            {
                var firstActive = bm.ChapterConfig.GetActive().FirstOrDefault();
                if (firstActive != null) firstChapterId = firstActive.id;
            }

            // This generic local function adds to the captured ids set, so one body serves every
            // bank type.
            void AddMatchingRows<T>(CSVBank<T> bank, Func<T, string> chapterOf) where T : IBankData, new()
            {
                if (bank == null) return;
                foreach (var row in bank.GetActive())
                {
                    var rowChapter = chapterOf(row);
                    if (ValidationEngine.BelongsToChapter(rowChapter, chapterId, firstChapterId))
                        ids.Add(row.Id);
                }
            }

            AddMatchingRows(bm.Frames, r => r.chapter);
            AddMatchingRows(bm.Dialogues, r => r.chapter);
            AddMatchingRows(bm.Descriptions, r => r.chapter);
            AddMatchingRows(bm.Sounds, r => r.chapter);
            AddMatchingRows(bm.Actions, r => r.chapter);
            AddMatchingRows(bm.Choices, r => r.chapter);
            AddMatchingRows(bm.Evaluates, r => r.chapter);
            AddMatchingRows(bm.Risks, r => r.chapter);
            AddMatchingRows(bm.Homecomings, r => r.chapter);
            AddMatchingRows(bm.Beginnings, r => r.chapter);
            AddMatchingRows(bm.Turns, r => r.chapter);
            AddMatchingRows(bm.Eocs, r => r.chapter);
            AddMatchingRows(bm.ChoiceCases, r => r.chapter);
            AddMatchingRows(bm.EvaluateCases, r => r.chapter);
            AddMatchingRows(bm.RiskCases, r => r.chapter);

            return ids;
        }

        /// <summary>
        /// First accepts a position that looks like a beginning only if an active Beginning row
        /// with that id exists. Next it accepts a turn whose paired turn is set but not on this
        /// sheet. Otherwise it returns null and GroupChapter falls back.
        /// </summary>
        private static string FindAnchor(List<ElementPositionData> positions, HashSet<string> chapterIds)
        {
            var bm = BankManager.Instance;
            foreach (var p in positions)
            {
                if (p.type == "Beginning" || p.Id.StartsWith("b_"))
                {
                    var beg = bm?.Beginnings?.Get(p.Id);
                    if (beg != null && beg.active) return p.Id;
                }
            }

            var allPosIds = new HashSet<string>(positions.Select(p => p.Id));
            foreach (var p in positions)
            {
                if (p.type != "Turn" && !p.Id.StartsWith("t_")) continue;
                if (string.IsNullOrEmpty(p.paired_turn_id)) continue;
                if (!allPosIds.Contains(p.paired_turn_id)) return p.Id;
            }

            return null;
        }

        private static List<string> TraverseFromAnchor(string anchorId, HashSet<string> members)
        {
            var ordered = new List<string>();
            var visited = new HashSet<string>();

            var bm = BankManager.Instance;

            // An anchor outside the member set cannot start the walk, so the members are returned
            // in ordinal order.
            if (!members.Contains(anchorId))
            {
                ordered.AddRange(members.OrderBy(s => s, StringComparer.Ordinal));
                return ordered;
            }

            var queue = new Queue<string>();
            queue.Enqueue(anchorId);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                // A target can be queued twice before it is dequeued, so this check drops the
                // repeat.
                if (!visited.Add(cur)) continue;
                if (!members.Contains(cur)) continue;
                ordered.Add(cur);

                var pos = bm?.ElementPositions?.Get(cur);
                if (pos != null && !string.IsNullOrEmpty(pos.outgoing_connections))
                {
                    foreach (var conn in pos.outgoing_connections.Split(';'))
                    {
                        var target = conn.Trim();
                        if (string.IsNullOrEmpty(target)) continue;
                        if (visited.Contains(target)) continue;
                        if (!members.Contains(target)) continue;
                        queue.Enqueue(target);
                    }
                }
            }

            // Members the walk did not reach are appended in ordinal order, so every member
            // appears once. For example, members {t_1, a, b} with t_1 linking only to b give [t_1,
            // b, a].
            foreach (var id in members.OrderBy(s => s, StringComparer.Ordinal))
                if (!visited.Contains(id)) ordered.Add(id);

            return ordered;
        }
    }
}
