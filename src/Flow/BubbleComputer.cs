/*
 * Groups story elements into bubbles by their sheetId and gives each bubble a bounding box and a
 * slanted four-corner outline. ComputeBubbles filters active elements, picks a root per group with
 * ChooseRoot and fills geometry with ComputeBounds. ComputeReachability is a separate pass over
 * that list that marks which bubbles can be reached through paired turns from a bubble holding a
 * beginning.
 */
using System.Collections.Generic;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Grid;

namespace MiroRo.Flow
{
    /// <summary>
    /// 单个流程段气泡的数据结构。
    /// 由 <see cref="BubbleComputer"/> 计算生成，包含起始节点 ID、成员集合、
    /// 包围盒中心/范围以及四个角点。
    /// </summary>
    public class Bubble
    {
        /// <summary>
        /// ComputeBounds takes the bubble's left and right edges from this element's x and derives
        /// the slant from this id's hash.
        /// </summary>
        public string rootId;
        public HashSet<string> elementIds;
        public Vector2 center;
        /// <summary>
        /// The y half size includes the 1.25 × padding margin; the x half size spans the root-based
        /// edges.
        /// </summary>
        public Vector2 extents;
        /// <summary>
        /// 气泡对应的意图 sheet id。同一 sheet 拆出来的多个不连通块，
        /// 所有气泡共享此 id。
        /// </summary>
        public string syntheticSheetId;
        public Vector2 cornerBL;
        public Vector2 cornerTL;
        public Vector2 cornerTR;
        public Vector2 cornerBR;
        /// <summary>
        /// 气泡能否从任一含 beginning 的气泡出发，经由未挂起的配对 turn 链到达。
        /// 不可达的气泡表示断开的流程。
        /// </summary>
        public bool reachableFromBeginning = true;

        public Bubble(string rootId)
        {
            this.rootId = rootId;
            this.elementIds = new HashSet<string>();
            // Without an explicit sheet id, one is derived from the root id with a "sheet_"
            // prefix.
            this.syntheticSheetId = "sheet_" + rootId;
        }

        public Bubble(string rootId, string sheetId)
        {
            this.rootId = rootId;
            this.elementIds = new HashSet<string>();
            this.syntheticSheetId = sheetId;
        }
    }

    /// <summary>
    /// 气泡计算器。无状态工具类，负责：
    /// <list type="bullet">
    /// <item>将元素按 sheetId 分组并构造 <see cref="Bubble"/> 列表</item>
    /// <item>为每个气泡计算外接矩形和四角坐标</item>
    /// </list>
    /// 保持为纯逻辑类，不依赖 MonoBehaviour 或任何 UI 组件。
    /// </summary>
    public static class BubbleComputer
    {
        public const float SHEET_FLOW_SPAN = 20f;

        public static List<Bubble> ComputeBubbles(StoryRegistry registry)
        {
            return ComputeBubbles(registry, registry?.GetAllElements());
        }

        public static List<Bubble> ComputeBubbles(StoryRegistry registry,
            IEnumerable<Element> elements)
        {
            var bubbles = new List<Bubble>();
            if (registry == null || elements == null) return bubbles;

            var bubbleGroups = new Dictionary<string, List<Element>>();
            foreach (var e in elements)
            {
                // 气泡按"意图原始 sheet" id 聚类，而不是按连通分量。同一 sheet 拆出的多个不连通块
                // 会得到共享同一个意图 id 的独立气泡。
                string bubbleKey = e.sheetId;
                if (string.IsNullOrEmpty(bubbleKey)) continue; // 孤立节点
                // Inactive elements never join a bubble, even when their sheet id matches.
                if (!e.IsActiveData) continue;
                if (!bubbleGroups.TryGetValue(bubbleKey, out var list))
                    bubbleGroups[bubbleKey] = list = new List<Element>();
                list.Add(e);
            }

            // Padding is twice the card manager's card width, or 2 when no instance exists.
            float cPad = CardManager.Instance != null
                ? CardManager.Instance.CardWidth * 2.0f : 2f;

            // 每个意图 sheet id 一个气泡，而不是按 root card id 键。
            foreach (var kvp in bubbleGroups)
            {
                string bubbleKey = kvp.Key;
                string rootCardId = ChooseRoot(kvp.Value);
                var bubble = new Bubble(rootCardId, bubbleKey);
                foreach (var e in kvp.Value)
                    bubble.elementIds.Add(e.id);
                ComputeBounds(bubble, registry, cPad);
                bubbles.Add(bubble);
            }

            return bubbles;
        }

        /// <summary>
        /// 选择气泡的根节点：优先取 beginning；否则取 turn 目标半中
        /// TurnIdCompare 最大的一个；否则取 x 最小（同 x 按 id 序数比较）的元素；
        /// 分组为空时返回空字符串。
        /// </summary>
        private static string ChooseRoot(List<Element> group)
        {
            Element bestTurn = null;
            Element leftmost = null;
            // The first beginning in group order wins at once; turn and leftmost candidates are
            // tracked in the same pass as fallbacks.
            foreach (var e in group)
            {
                if (e.elementType == ElementType.Beginning)
                    return e.id;
                if (e.elementType == ElementType.Turn && e.IsTurnDestinationHalf)
                {
                    if (bestTurn == null || Element.TurnIdCompare(e.id, bestTurn.id) > 0)
                        bestTurn = e;
                }
                if (leftmost == null || e.position.x < leftmost.position.x
                    || (e.position.x == leftmost.position.x && string.CompareOrdinal(e.id, leftmost.id) < 0))
                    leftmost = e;
            }
            if (bestTurn != null) return bestTurn.id;
            return leftmost == null ? "" : leftmost.id;
        }

        /// <summary>
        /// 计算每个气泡的可达性状态：气泡能否从任一含 beginning 节点的气泡
        /// 经由未挂起的配对 turn 链到达。
        /// 结果存入 <see cref="Bubble.reachableFromBeginning"/> 字段。
        /// </summary>
        /// <param name="bubbles"><see cref="ComputeBubbles"/> 返回的气泡列表</param>
        /// <param name="registry">数据中心，用于元素查找</param>
        public static void ComputeReachability(List<Bubble> bubbles,
            StoryRegistry registry)
        {
            // If an id sits in several bubbles, the later bubble owns it for lookups.
            var cardBubble = new Dictionary<string, Bubble>();
            foreach (var b in bubbles)
                foreach (var eid in b.elementIds)
                    cardBubble[eid] = b;

            var visited = new HashSet<Bubble>();
            var queue = new Queue<Bubble>();
            // Seeds every bubble that holds a beginning; visited.Add keeps each bubble queued at
            // most once.
            foreach (var b in bubbles)
            {
                foreach (var eid in b.elementIds)
                {
                    var e = registry.GetElement(eid);
                    if (e != null && e.elementType == ElementType.Beginning)
                    {
                        if (visited.Add(b)) queue.Enqueue(b);
                        break;
                    }
                }
            }

            while (queue.Count > 0)
            {
                var b = queue.Dequeue();
                foreach (var eid in b.elementIds)
                {
                    var e = registry.GetElement(eid);
                    if (e == null || e.elementType != ElementType.Turn) continue;
                    if (e.suspended) continue;
                    // Only the turn whose id compares lower than its pair opens the link, so each
                    // pairing is crossed in one direction; a suspended turn or a pair id in no
                    // bubble is not followed.
                    if (!string.IsNullOrEmpty(e.pairedTurnId)
                        && Element.TurnIdCompare(e.id, e.pairedTurnId) < 0
                        && cardBubble.TryGetValue(e.pairedTurnId, out var other)
                        && visited.Add(other))
                        queue.Enqueue(other);
                }
            }

            // Overwrites every flag, so the field's default of true lasts only until this runs.
            foreach (var b in bubbles)
                b.reachableFromBeginning = visited.Contains(b);
        }

        /// <summary>
        /// 为单个气泡计算边界和四角坐标。
        /// 先收集成员卡片的世界坐标求 min/max 得到 AABB，
        /// 再按照由根节点 id 派生的倾斜和扩展半径计算四个角点。
        /// </summary>
        /// <param name="bubble">待计算的气泡对象</param>
        /// <param name="registry">数据中心</param>
        /// <param name="padding">扩展半径</param>
        public static void ComputeBounds(Bubble bubble, StoryRegistry registry, float padding)
        {
            if (bubble.elementIds.Count == 0)
            {
                bubble.center = Vector2.zero;
                bubble.extents = Vector2.zero;
                bubble.cornerBL = bubble.cornerTL = bubble.cornerTR = bubble.cornerBR = Vector2.zero;
                return;
            }

            float pad = padding * 1.25f;

            float minY = float.MaxValue, maxY = float.MinValue;
            var cells = new List<Vector2>();
            foreach (var cardId in bubble.elementIds)
            {
                var e = registry.GetElement(cardId);
                if (e == null) continue;
                var pos = e.position;
                cells.Add(pos);
                if (pos.y < minY) minY = pos.y;
                if (pos.y > maxY) maxY = pos.y;
            }

            var rootElem = registry.GetElement(bubble.rootId);
            float rootX = rootElem != null ? rootElem.position.x : 0f;
            // Width ignores member x: with padding 2 and root x 10, left is 8.34 and right is 32,
            // a width of 23.66.
            float left = rootX - padding * 0.83f;

            float right = rootX + SHEET_FLOW_SPAN + padding;
            float footW = right - left;

            bubble.center = new Vector2((left + right) / 2f, (minY + maxY) / 2f);
            bubble.extents = new Vector2((right - left) / 2f, (maxY - minY) / 2f + pad);

            // The low 8 bits of the root id's hash map to a slant between -0.04 and 0.04, so one
            // root id gives one slant within a run.
            float tiltTL = ((bubble.rootId.GetHashCode() & 0xFF) / 255f - 0.5f) * 0.08f;
            float tiltBL = tiltTL;
            float polyMinY = float.MaxValue, polyMaxY = float.MinValue;
            // Lower and upper bounds are parallel lines of slope tilt through (left, polyMinY) and
            // (left, polyMaxY); taking the extreme intercepts keeps every padded member point
            // between them.
            foreach (var c in cells)
            {
                float lower = c.y - pad - tiltBL * (c.x - left);
                if (lower < polyMinY) polyMinY = lower;
                float upper = c.y + pad - tiltTL * (c.x - left);
                if (upper > polyMaxY) polyMaxY = upper;
            }

            // The two left corners carry the intercepts and the two right corners rise by tilt ×
            // footW, e.g. 0.04 × 23.66 ≈ 0.95, forming a parallelogram.
            bubble.cornerBL = new Vector2(left, polyMinY);
            bubble.cornerTL = new Vector2(right, polyMinY + tiltTL * footW);
            bubble.cornerTR = new Vector2(right, polyMaxY + tiltTL * footW);
            bubble.cornerBR = new Vector2(left, polyMaxY);
        }
    }
}
