/*
 * Lays out a directed graph of cards as columns and rows and returns a center point per node id.
 * Compute filters the edges, drops DFS back edges so the rest is acyclic, and groups nodes into
 * undirected components with union-find. LayoutComponent then gives each component local
 * coordinates: x from longest-path depth, and y from a per-column order fitted by Pav. Compute
 * shifts each component by its median offset to the previous positions, or stacks it toward
 * smaller y. It then slides whole components along y until no card overlaps an earlier one. All
 * steps share the xs/ys arrays, indexed by node position.
 */
using System;
using System.Collections.Generic;

namespace MiroRo.Flow
{
    /// <summary>
    /// 黑板布局算法：把节点 + 边的图排成"时间墙"。
    ///
    /// 设计目标：
    /// 1. 列 (x) = 算法推算出的 logical depth（最早能达到的时间槽）。
    ///    cycle 边先被剔除，保证深度计算在 DAG 上进行。
    /// 2. 同列节点的 desired y 由全部入边平均推导，再按上游出线位置排序，
    ///    用 PAV 做整列 isotonic 回归，保证相邻卡片之间的硬间隔。
    /// 3. 相邻节点间距 = (两者高度之和) / 2 + RowGap。
    /// 4. 组件间（独立 段/声桥）垂直堆叠，并消除与已放置卡片的重叠。
    /// </summary>
    public static class BlackboardLayout
    {
        /// <summary>
        /// 布局算法配置。包括卡片尺寸和间距参数。
        /// </summary>
        public sealed class Config
        {
            /// <summary>
            /// Together with ColumnGap this also sets the column stride used by LayoutComponent.
            /// </summary>
            public float CardWidth = 320f;            // 卡片固定宽度（算法用其做最小重叠检测）
            public float ColumnGap = 150f;       // 列之间宽度方向留白（除开 cardW）
            /// <summary>
            /// Added to half-height sums both in Pav's column spacing and in the collision test
            /// between components.
            /// </summary>
            public float RowGap = 50f;            // 同列两行之间高度方向留白（除开平均高度）
            public float ComponentGap = 140f;     // 不同连通分量之间竖向留白

        }

        public struct Node
        {
            public string Id;
            public float Height;
        }

        public struct Edge
        {
            public string FromId;
            public string ToId;
            /// <summary>
            /// LayoutComponent uses predecessor y + RowY - ToRowY as the target center of the
            /// edge's end card.
            /// </summary>
            public float RowY;    // 卡片在 from 端可见的行中心 y（已含行偏移/±半行）
            public float ToRowY;  // 卡片在 to 端可见的行中心 y
        }

        /// <summary>
        /// 主入口。返回 nodeId -> (x, y) 位置。y 是行中心 y，与连线 RowY 语义对齐。
        /// </summary>
        public static Dictionary<string, (float x, float y)> Compute(
            IReadOnlyList<Node> nodes, IReadOnlyList<Edge> edges, Config cfg)
        {
            // With no previous positions every component is unanchored, so the first keeps its
            // local coordinates and each later one is stacked beyond it.
            return Compute(nodes, edges, cfg, null);
        }

        /// <summary>
        /// 主入口（带增量/锚定支持）。
        /// 给定 previous（通常是切 mode 之前的位置快照），每个连通分量整体平移，
        /// 使其与上一帧位置的中位偏移对齐；没有上一帧位置的分量堆叠到已定位分量之外。
        /// 最后逐分量沿 y 整体平移，消除与已放置卡片的重叠。
        /// </summary>
        public static Dictionary<string, (float x, float y)> Compute(
            IReadOnlyList<Node> nodes, IReadOnlyList<Edge> edges, Config cfg,
            IReadOnlyDictionary<string, (float x, float y)> previous)
        {
            var result = new Dictionary<string, (float, float)>();
            int n = nodes.Count;
            if (n == 0) return result;

            // ---- 1) 抽出 valid edges 并建索引 ----
            var nodeIndex = new Dictionary<string, int>(n);
            // If an id occurs more than once it maps to its last index, so edges naming it attach
            // to that last node.
            for (int i = 0; i < n; i++) nodeIndex[nodes[i].Id] = i;

            var rawEdges = new List<(int from, int to, float rowY, float toRowY)>();
            foreach (var e in edges)
            {
                // Edges with null ends, self loops or unknown ids are dropped; the survivors keep
                // input order, which fixes the edge indices used below.
                if (e.FromId == null || e.ToId == null) continue;
                if (e.FromId == e.ToId) continue;
                if (!nodeIndex.TryGetValue(e.FromId, out int u)) continue;
                if (!nodeIndex.TryGetValue(e.ToId, out int v)) continue;
                rawEdges.Add((u, v, e.RowY, e.ToRowY));
            }

            // ---- 2) 检测 cycle 边（DFS 回边），打破 cycle 来保证 DAG ----
            var outEdges = BuildAdjacency(n, rawEdges);
            // Holds rawEdges indices of edges that reach a node still on the DFS path; removing
            // exactly these leaves an acyclic graph.
            var cycleEdges = new HashSet<int>();
            {
                const int WHITE = 0, GRAY = 1, BLACK = 2;
                int[] color = new int[n];
                for (int root = 0; root < n; root++)
                {
                    if (color[root] != WHITE) continue;
                    // Each entry pairs a node with its next out-edge index; the parent is
                    // re-pushed with it + 1 before its child, so the child is explored first and
                    // the parent resumes afterward.
                    var stack = new Stack<(int v, int it)>();
                    color[root] = GRAY;
                    stack.Push((root, 0));
                    while (stack.Count > 0)
                    {
                        var (v, it) = stack.Pop();
                        if (it < outEdges[v].Count)
                        {
                            stack.Push((v, it + 1));
                            int eIdx = outEdges[v][it];
                            int w = rawEdges[eIdx].to;
                            // A gray target is an ancestor on the current path, so this edge
                            // closes a cycle; edges to black nodes are kept.
                            if (color[w] == GRAY) cycleEdges.Add(eIdx);
                            else if (color[w] == WHITE) { color[w] = GRAY; stack.Push((w, 0)); }
                        }
                        else color[v] = BLACK;
                    }
                }
            }

            // 建 DAG（去掉 cycle 边）并重建索引
            var dagEdges = new List<(int from, int to, float rowY, float toRowY)>();
            for (int i = 0; i < rawEdges.Count; i++)
                if (!cycleEdges.Contains(i)) dagEdges.Add(rawEdges[i]);

            // ---- 3) 分量（双向连通，看 dagEdges 边视图即可）----
            var comp = new int[n];
            int Find(int x) { while (comp[x] != x) { comp[x] = comp[comp[x]]; x = comp[x]; } return x; }
            for (int i = 0; i < n; i++) comp[i] = i;
            // Dropping back edges cannot split a component, because each one's ends are still
            // joined by the DFS tree path, whose edges all went to white nodes and were kept.
            foreach (var e in dagEdges) { int ra = Find(e.from), rb = Find(e.to); if (ra != rb) comp[rb] = ra; }

            // ---- 4) 每组件做 layered layout ----
            var allComps = new List<int>();
            var compMembers = new Dictionary<int, List<int>>();
            // Components are listed by their lowest node index, and members keep ascending index
            // order.
            for (int i = 0; i < n; i++)
            {
                int c = Find(i);
                if (!compMembers.TryGetValue(c, out var list))
                {
                    compMembers[c] = list = new List<int>();
                    allComps.Add(c);
                }
                list.Add(i);
            }

            var xs = new float[n];
            var ys = new float[n];

            // ---- 4.1) 每个组件局部布局，并求与上一帧位置对齐的中位偏移 ----
            var shifts = new List<(List<int> members, float dx, float dy, bool valid)>();
            foreach (int cId in allComps)
            {
                var members = compMembers[cId];
                // Writes only this component's entries of xs and ys, in local coordinates with
                // depth 0 at x = 0.
                LayoutComponent(nodes, dagEdges, members, cfg, xs, ys);

                bool valid = false;
                float dx = 0f, dy = 0f;
                if (previous != null)
                {
                    // The median over members with a previous position keeps a few moved or new
                    // cards from dragging the component; dy values 10, 12 and 300 give 12.
                    var dxs = new List<float>();
                    var dys = new List<float>();
                    foreach (int m in members)
                    {
                        if (!previous.TryGetValue(nodes[m].Id, out var po)) continue;
                        dxs.Add(po.x - xs[m]);
                        dys.Add(po.y - ys[m]);
                    }
                    if (dxs.Count > 0)
                    {
                        dx = Median(dxs);
                        dy = Median(dys);
                        valid = true;
                    }
                }
                shifts.Add((members, dx, dy, valid));
            }

            // ---- 4.2) 没有上一帧位置的组件依次堆叠到已定位组件的最小 y 之外，
            //          相隔 ComponentGap。 ----
            float topY = 0f;
            bool anyPlaced = false;
            foreach (var s in shifts)
            {
                if (!s.valid) continue;
                foreach (int m in s.members)
                    topY = Math.Min(topY, ys[m] + s.dy - nodes[m].Height * 0.5f);
                anyPlaced = true;
            }
            for (int ci = 0; ci < shifts.Count; ci++)
            {
                if (shifts[ci].valid) continue;
                float dy = shifts[ci].dy;
                float bottom = float.MinValue;
                foreach (int m in shifts[ci].members)
                    bottom = Math.Max(bottom, ys[m] + dy + nodes[m].Height * 0.5f);
                // Puts the component's largest edge at topY - ComponentGap: topY = -200, gap 140
                // and bottom = 50 give dy = -390, so that edge lands at -340. The first unanchored
                // component, with nothing placed yet, keeps its local position.
                if (anyPlaced) dy += topY - cfg.ComponentGap - bottom;
                shifts[ci] = (shifts[ci].members, shifts[ci].dx, dy, false);
                foreach (int m in shifts[ci].members)
                    topY = Math.Min(topY, ys[m] + dy - nodes[m].Height * 0.5f);
                anyPlaced = true;
            }

            // ---- 4.3) 逐组件作为刚体沿 y 平移，直到与已放置的卡片不重叠。
            //          组件内部的列间隔保持不变。 ----
            var placedCards = new List<(float x, float y, float h)>();
            // Components resolve in list order, so earlier ones never move and later ones make
            // room.
            for (int ci = 0; ci < shifts.Count; ci++)
            {
                var members = shifts[ci].members;
                float dx = shifts[ci].dx;
                float dy = shifts[ci].dy;
                bool moved = true;
                int iter = 0;
                float dir = 0f;
                // Each pass fixes one collision and rescans; it stops after a clean pass or 1000
                // shifts.
                while (moved && iter++ < 1000)
                {
                    moved = false;
                    foreach (int m in members)
                    {
                        float cx = xs[m] + dx;
                        float cy = ys[m] + dy;
                        float hh = nodes[m].Height * 0.5f;
                        foreach (var (ax, ay, ah) in placedCards)
                        {
                            // Cards collide only when x centers are closer than CardWidth and y
                            // centers closer than both half heights plus RowGap; the 0.5 tolerance
                            // lets exactly touching cards pass.
                            if (Math.Abs(cx - ax) >= cfg.CardWidth - 0.5f) continue;
                            float minGap = hh + ah + cfg.RowGap;
                            if (Math.Abs(cy - ay) >= minGap - 0.5f) continue;
                            // up and down shift this card just past the placed one toward smaller
                            // or larger y; cy = 0, ay = 30 and minGap = 100 give up = -130 and
                            // down = 70, so dir becomes 1 and dy grows by 70.
                            float up = ay - minGap - cy;
                            float down = ay + minGap - cy;
                            // 方向只在第一次碰撞时确定（取位移较小的一侧），之后保持不变
                            if (dir == 0f) dir = down < -up ? 1f : -1f;
                            float step = dir > 0f ? down : up;
                            // A collision implies down > 0.5 and up < -0.5, so the step always
                            // points along dir; a shift under one unit becomes a full unit, so the
                            // component moves at least 1 per pass.
                            dy += Math.Abs(step) < 1f ? dir : step;
                            moved = true;
                            break;
                        }
                        if (moved) break;
                    }
                }
                foreach (int m in members)
                {
                    xs[m] += dx;
                    ys[m] += dy;
                    placedCards.Add((xs[m], ys[m], nodes[m].Height * 0.5f));
                }
            }

            // ---- 5) 全局写入 ----
            for (int i = 0; i < n; i++) result[nodes[i].Id] = (xs[i], ys[i]);

            return result;
        }

        /// <summary>
        /// 对数值列表排序后计算中位数（偶数时取两者均值）。
        /// 原地修改传入列表顺序。
        /// </summary>
        private static float Median(List<float> v)
        {
            // Sorting reorders the caller's list; 3, 1, 2 gives 2 and 4, 1, 3, 2 gives 2.5. The
            // list must be non-empty, which Compute checks first.
            v.Sort();
            int mid = v.Count / 2;
            if (v.Count % 2 == 1) return v[mid];
            return (v[mid - 1] + v[mid]) * 0.5f;
        }

        // ============================================================
        //  单组件局部布局：x = 深度列，y = 每列 PAV 整体堆叠
        // ============================================================
        //  层次只在 x 上做，每个 column 从 desired 出发用
        //  Pool Adjacent Violators (PAV) 做整列 isotonic 回归，
        //  保证相邻节点间 |dy| >= (h_a + h_b) * 0.5 + RowGap 的硬间隔。
        // ============================================================
        private static void LayoutComponent(
            IReadOnlyList<Node> nodes,
            List<(int from, int to, float rowY, float toRowY)> allEdges,
            List<int> members,
            Config cfg,
            float[] x, float[] y)
        {
            // Selecting by source is enough, since union-find placed both ends of every DAG edge
            // in one component.
            var memberSet = new HashSet<int>(members);
            var edges = new List<(int from, int to, float rowY, float toRowY)>();
            foreach (var e in allEdges)
                if (memberSet.Contains(e.from)) edges.Add(e);

            var ins = new Dictionary<int, List<int>>();
            var outs = new Dictionary<int, List<int>>();
            foreach (int m in members) { ins[m] = new List<int>(); outs[m] = new List<int>(); }
            for (int ei = 0; ei < edges.Count; ei++)
            {
                outs[edges[ei].from].Add(ei);
                ins[edges[ei].to].Add(ei);
            }

            // ---- Kahn-by-depth: depth[v] = max(depth[u]) + 1 ----
            var depth = new Dictionary<int, int>();
            var inDeg = new Dictionary<int, int>();
            foreach (int m in members) { depth[m] = 0; inDeg[m] = ins[m].Count; }
            var q = new Queue<int>();
            foreach (int m in members) if (inDeg[m] == 0) q.Enqueue(m);
            while (q.Count > 0)
            {
                int u = q.Dequeue();
                foreach (int ei in outs[u])
                {
                    int v = edges[ei].to;
                    if (depth[u] + 1 > depth[v]) depth[v] = depth[u] + 1;
                    if (--inDeg[v] == 0) q.Enqueue(v);
                }
            }
            var byDepth = new SortedDictionary<int, List<int>>();
            foreach (int m in members)
            {
                if (!byDepth.TryGetValue(depth[m], out var l)) byDepth[depth[m]] = l = new List<int>();
                l.Add(m);
            }
            // Depth 2 with the default config lands at x = 2 * (320 + 150) = 940.
            foreach (int m in members) x[m] = depth[m] * (cfg.CardWidth + cfg.ColumnGap);

            // ---- 整列内部：中心相邻节点形成纵向的硬间隔 ----
            //
            // desired(n) 把每个入边看成方向向量：
            //   desired = edge.fromY + edge.rowY - edge.toRowY
            // 求所有入边 desired 的平均作为卡片的理想中心。
            // 对同一个列，再做保序回归，严格分开同一时间段内的相邻卡片。
            var desired = new Dictionary<int, float>();
            var leaveAt = new Dictionary<int, float>();   // 每个点"上游出线 y"的平均（用来排序）
            foreach (int m in members)
            {
                // Nodes without incoming edges keep desired and leaveAt at 0, so sources in one
                // column share one target and only Pav separates them.
                desired[m] = 0f;
                leaveAt[m] = 0f;
                y[m] = 0f;
            }

            // ---- 按列计算每个节点的入边平均 desired，随后按它们排序 ----
            // 注：边的 rowY / toRowY 已经带上行偏移，推出的 desired 本身就已拆分。
            void ComputeDesired(int v)
            {
                var inList = ins[v];
                if (inList.Count == 0) return;
                float sumD = 0f, sumLeave = 0f;
                foreach (int ei in inList)
                {
                    // Predecessors sit in lower columns, which are processed first, so their y is
                    // final here; a predecessor at y = 100 with rowY 20 and toRowY -10 contributes
                    // desired 130 and leave point 120.
                    sumD += y[edges[ei].from] + edges[ei].rowY - edges[ei].toRowY;
                    sumLeave += y[edges[ei].from] + edges[ei].rowY;
                }
                desired[v] = sumD / inList.Count;
                leaveAt[v] = sumLeave / inList.Count;      // 线在上游的出发位置，用于排序
            }

            void AssignInColumn(List<int> column)
            {
                // Sorts by descending leave point, then descending desired, then ascending index
                // for a stable result; Pav gives decreasing y along this order, so cards keep the
                // vertical order of their incoming lines.
                column.Sort((a, b) =>
                {
                    int c = leaveAt[b].CompareTo(leaveAt[a]);
                    if (c != 0) return c;
                    c = desired[b].CompareTo(desired[a]);
                    if (c == 0) return a.CompareTo(b);
                    return c;
                });
                Pav(column, nodes, desired, cfg.RowGap, y);
            }

            foreach (var kv in byDepth)
            {
                var column = kv.Value;
                foreach (int v in column) ComputeDesired(v);
                AssignInColumn(column);
            }
        }

        // ============================================================
        //  PAV (Pool Adjacent Violators) — 列内 isotonic 回归
        //  目标：找到 ordered 序列上的 y，使得 y 沿序列递减，
        //      相邻 y_i - y_{i+1} >= dist(i, i+1) = (h_i + h_{i+1}) / 2 + gap   （硬约束）
        //     且累计 (y - desired)^2 最小。
        // ============================================================
        private static void Pav(List<int> ordered, IReadOnlyList<Node> nodes,
                                 Dictionary<int, float> desired, float gap, float[] y)
        {
            int n = ordered.Count;
            if (n == 0) return;
            if (n == 1) { y[ordered[0]] = desired[ordered[0]]; return; }

            // required gap 的前缀和 req[i]: req[0]=0, req[k] = req[k-1] + dist(k-1, k)
            var req = new float[n];
            // With z_i = y_i + req_i each rule y_i - y_{i+1} >= dist becomes z_i >= z_{i+1}, a
            // plain nonincreasing fit of desired + req.
            for (int k = 1; k < n; k++)
            {
                float dist = (nodes[ordered[k - 1]].Height + nodes[ordered[k]].Height) * 0.5f + gap;
                req[k] = req[k - 1] + dist;
            }

            // PAV：栈内存 z[k] = pool mean of (desired_i + req_i) over block，
            // 然后新块与栈顶合并直到单调；最后回填 y = z - req。
            var zStack = new float[n];
            var weights = new int[n];
            int stackTop = 0;

            void pushNew(double kval, int w)
            {
                zStack[stackTop] = (float)kval;
                weights[stackTop] = w;
                stackTop++;
            }

            for (int i = 0; i < n; i++)
            {
                float val = desired[ordered[i]] + req[i];
                int w = 1;
                // A value above the top block breaks the nonincreasing order, so both pool into
                // their weighted mean; merging repeats down the stack.
                while (stackTop > 0 && zStack[stackTop - 1] < val)
                {
                    val = (val * w + zStack[stackTop - 1] * weights[stackTop - 1]) /
                          (w + weights[stackTop - 1]);
                    w += weights[stackTop - 1];
                    stackTop--;
                }
                pushNew(val, w);
            }

            int idx = 0;
            for (int b = 0; b < stackTop; b++)
                for (int k = 0; k < weights[b]; k++)
                {
                    // Two 100-high cards, gap 50, desired 0 each: req is 0 and 150, values 0 and
                    // 150 pool to 75, so y becomes 75 and -75, exactly 150 apart.
                    y[ordered[idx]] = zStack[b] - req[idx];
                    idx++;
                }
        }

        // ============================================================
        //  辅助
        // ============================================================
        static List<List<int>> BuildAdjacency(int n, List<(int from, int to, float rowY, float toRowY)> edges)
        {
            // The DFS in Compute walks these lists in edge order, so which edge of a cycle is
            // dropped depends on input order.
            var outEdges = new List<List<int>>(n);
            for (int i = 0; i < n; i++) outEdges.Add(new List<int>());
            for (int i = 0; i < edges.Count; i++) outEdges[edges[i].from].Add(i);
            return outEdges;
        }
    }
}
