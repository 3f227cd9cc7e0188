/*
 * Flattens a stem of nodes, some of which branch into ordered cases, into timeline geometry: cars
 * placed on a u axis along the flow and a v axis across it, plus lanes and vertical junction
 * lines. Compute walks the stem once and advances a running u cursor. Leading entrance nodes fan
 * out side by side, and plain nodes sit on v = 0. Each fork spreads its cases into parallel lanes
 * stretched to the longest case, then closes with a merge junction and a merge car. FitFan narrows
 * lanes so a fan fits the lane budget, while the To* helpers map (u, v) to canvas-local
 * coordinates and back, independently of Compute.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiroRo.Flow
{
    // 时间线拓扑布局的纯数学内核
    //
    //【它解决什么】
    // 把一条分支图摊平成一条时间线，轴向是显式的：
    //   · u 沿流向，0 在章节入口，与 cfg.UnitLength 同单位
    //   · v 是横截面坐标，v=0 压在时间线中线上
    // 方向（左→右 / 上→下 / 反向）**只在坐标换算那一步**生效
    // （ToLocal / ToSize / ToV / ToU），拓扑算法本身不关心方向。
    //
    // 它是纯静态算法，`UnityEngine.Vector2` 只用作数据载体。
    public static class TimelineLayout
    {
        // 长度与粗细的固定参数。
        public sealed class Config
        {
            // 一节内容车厢的默认长度
            public float UnitLength = 130f;
            // 每个 rider 的长度——n 个 rider 把一节撑到 max(UnitLength, n × RiderPitch)
            public float RiderPitch = 20f;
            // 主干车厢的粗细
            public float CarThickness = 44f;
            // fan 的标称 lane 粗细
            public float LaneThickness = 40f;
            // lane 粗细的下限
            public float MinLaneThickness = 8f;
            // 相邻 lane 之间的净距离
            public float LaneGap = 14f;
            // fan 横向总跨度的预算
            public float LaneBudget = 220f;
        }

        public enum CarKind
        {
            // 剧情/规约节点
            Content,
            // 门禁节点
            Door,
            // 出口车厢
            Exit,
            // 合流车厢
            Merge,
        }

        public struct Car
        {
            public string Id;          // 节点 id
            public string CaseId;      // 所属 case 的头节点 id；主干节点 = ""
            public bool IsCaseHead;    // 该 case 的首车厢
            public CarKind Kind;
            public float U0, U1;       // 沿流向
            public float V;            // 横截面中心
            public float Thickness;    // 车厢自身粗细

            public float Mid => (U0 + U1) * 0.5f;
            public float Length => U1 - U0;
        }

        // 分叉入口或合流汇合点处的纵线。
        public struct Junction
        {
            public string ForkId;
            public float U;            // 沿流向
            public float VTop, VBot;   // 纵线跨过的 lane 范围；VTop ≥ VBot
            public bool IsMerge;       // true=合流汇合点 false=分叉入口
        }

        // 一个 case 在分叉中占用的 lane
        public struct Lane
        {
            public string CaseId;
            public string ForkId;      // 它从哪个分叉冒出
            public int Index;          // case 在分叉中的下标
            public float V;            // 符号表示上下
            public float Thickness;    // 本分叉的 lane 粗细
            public float U0, U1;       // 恒等于它所属分叉的区间
            public bool Merges;        // Exit case 不回合流
        }

        /// <summary>
        /// U0, U1 and VHalf start at 0 and only grow in the final summary pass of Compute, so the
        /// reported span always contains u = 0 and the centre line.
        /// </summary>
        public sealed class Result
        {
            // 总跨度 (U1 - U0) ÷ UnitLength
            public float Weight;
            // 所有车厢 u 区间的并集
            public float U0, U1;
            // 所有车厢的最大 |V| + 半厚
            public float VHalf;
            public readonly List<Car> Cars = new List<Car>();
            public readonly List<Lane> Lanes = new List<Lane>();
            public readonly List<Junction> Junctions = new List<Junction>();
        }

        public struct CaseSpec
        {
            public string CaseId;                        // 头节点
            public IReadOnlyList<string> MemberIds;      // 头节点之后的链，按序
            public bool Exits;                           // 该 case 以出口结束，不回合流
        }

        public struct ForkSpec
        {
            public string Id;                            // 分叉节点 id（也是 forkId）
            public IReadOnlyList<CaseSpec> Cases;        // 有序 case 列表
        }

        public struct StemItem
        {
            public string Id;
            public bool IsFork;
            // 章节入口：Stem 开头连续的入口节点
            public bool IsEntrance;
        }

        /// <summary>
        /// The stem is read in order and each item's u depends on everything before it, so stem
        /// order is timeline order. riders lengthens individual nodes and kindOf picks car kinds;
        /// both are optional. A null stem or config yields an empty Result.
        /// </summary>
        public static Result Compute(
            IReadOnlyList<StemItem> stem,
            IReadOnlyDictionary<string, ForkSpec> forks,
            Config cfg,
            IReadOnlyDictionary<string, int> riders = null,
            Func<string, CarKind> kindOf = null)
        {
            // kindOf 为空时全部按内容车厢（Content）渲染。
            CarKind Kind(string id) => kindOf != null ? kindOf(id) : CarKind.Content;
            // 一节 = max(UnitLength, n × RiderPitch)。riders 为空时全部取默认单位。
            float Len(string id)
            {
                float len = cfg.UnitLength;
                // Zero or negative rider counts keep the default. With UnitLength 130 and
                // RiderPitch 20, 8 riders give max(130, 160) = 160, while 5 riders stay at 130.
                if (riders != null && riders.TryGetValue(id, out int n) && n > 0)
                {
                    len = Math.Max(len, n * cfg.RiderPitch);
                }
                return len;
            }

            var result = new Result();
            if (stem == null || cfg == null) return result;

            float u = 0f;

            // ---- 章节入口 ------------------------------------------------------------
            // Stem 开头连续的章节入口并排扇开，共用同一段 u 区间；
            // 多于 1 个时在末端加一条合流连线。
            int entryCount = 0;
            while (entryCount < stem.Count && stem[entryCount].IsEntrance) entryCount++;

            // Only the unbroken run at the start counts as entrances. An IsEntrance item after a
            // non-entrance falls through to the stem loop and is laid out like any other item.
            if (entryCount > 0)
            {
                float thick = FitFan(cfg, entryCount);
                float pitch = thick + cfg.LaneGap;
                float mid = (entryCount - 1) * 0.5f;
                float vTop = 0f, vBot = 0f;
                // 入口车厢共用的长度：取各入口的最大长度
                float treeU0 = 0f;
                for (int k = 0; k < entryCount; k++)
                {
                    float length = Len(stem[k].Id);
                    if (length > treeU0) treeU0 = length;
                }
                for (int k = 0; k < entryCount; k++)
                {
                    // k counts down from the top. With 3 entrances and pitch 54, v = 54, 0, -54,
                    // centred on the midline; an even count leaves no car on v = 0.
                    float v = (mid - k) * pitch;
                    if (v > vTop) vTop = v;
                    if (v < vBot) vBot = v;
                    Add(result, stem[k].Id, "", false, Kind(stem[k].Id), 0f, treeU0, v, thick);
                }
                // A single entrance sits on v = 0 already, so no merge line is added.
                if (entryCount > 1)
                    result.Junctions.Add(new Junction
                    {
                        ForkId = "",
                        U = treeU0,
                        VTop = vTop,
                        VBot = vBot,
                        IsMerge = true,
                    });
                // Stem items resume after the longest entrance, since all entrance cars share [0,
                // treeU0].
                u = treeU0;
            }

            // ---- 主干 -----------------------------------------------------------------
            for (int i = entryCount; i < stem.Count; i++)
            {
                StemItem item = stem[i];
                // Items with an empty id are dropped without advancing u.
                if (string.IsNullOrEmpty(item.Id)) continue;
                ForkSpec spec = default;
                // spec is only meaningful when inForks is true. A fork id that is absent from
                // forks, or whose case list is null or empty, is treated as an empty shell.
                bool inForks = item.IsFork && forks != null && forks.TryGetValue(item.Id, out spec) && spec.Cases != null && spec.Cases.Count > 0;

                if (!inForks)
                {
                    // 普通节点，或没有任何 case 的空壳 fork
                    if (!item.IsFork)
                    {
                        float len = Len(item.Id);
                        Add(result, item.Id, "", false, Kind(item.Id), u, u + len, 0f, cfg.CarThickness);
                        u += len;
                    }
                    // An empty-shell fork adds no car and does not advance u, so the next item
                    // follows directly.
                    continue;
                }

                int count = spec.Cases.Count;
                // Thickness and pitch are fitted to the full case count, empty cases included, so
                // every index keeps its slot.
                float laneThickness = FitFan(cfg, count);
                float pitch = laneThickness + cfg.LaneGap;
                float mid = (count - 1) * 0.5f;

                // ---- 各 case 内容的长度 ------------------------------------------------
                // 各 case = 自己的车厢长度之和；分叉的长度 = 最长那支。
                var caseLen = new float[count];
                float beginLen = 0f;
                // A case with an empty CaseId keeps caseLen 0 and is skipped below, but its index
                // still reserves a lane position, so the other lanes keep their spacing.
                for (int k = 0; k < count; k++)
                {
                    CaseSpec cs = spec.Cases[k];
                    if (string.IsNullOrEmpty(cs.CaseId)) continue;
                    float cur = Len(cs.CaseId);
                    if (cs.MemberIds != null)
                        foreach (string m in cs.MemberIds)
                            if (!string.IsNullOrEmpty(m)) cur += Len(m);
                    caseLen[k] = cur;
                    if (cur > beginLen) beginLen = cur;
                }

                // Skipping here adds no lane, junction or merge car for this fork, and u stays
                // where it was.
                if (beginLen <= 0f) continue;   // 所有 case 都是空壳：没有可画的内容

                // ---- 各 case 的车厢 ----------------------------------------------------
                // 每个 case 按 beginLen / caseLen 等比拉长，使所有 case 与最长那支等长。
                float beginU = u;
                float vTop = 0f, vBot = 0f;
                bool anyLiveCase = false;
                int laneStart = result.Lanes.Count;   // 本 fork 自己的 lane

                for (int k = 0; k < count; k++)
                {
                    CaseSpec cs = spec.Cases[k];
                    if (string.IsNullOrEmpty(cs.CaseId) || caseLen[k] <= 0f) continue;

                    float v = (mid - k) * pitch;
                    if (v > vTop) vTop = v;
                    if (v < vBot) vBot = v;

                    // compress is at least 1, so it stretches rather than shrinks. Cases of 130
                    // and 260 give the shorter one a factor of 2, so its lone head car spans 260
                    // and both lanes end at beginU + 260.
                    float compress = beginLen / caseLen[k];
                    float cu = beginU;
                    float headLen = Len(cs.CaseId) * compress;
                    // Head cars are always Content whatever kindOf returns; member cars use
                    // kindOf.
                    Add(result, cs.CaseId, cs.CaseId, true, CarKind.Content, cu, cu + headLen, v, laneThickness);
                    cu += headLen;
                    if (cs.MemberIds != null)
                    {
                        foreach (string m in cs.MemberIds)
                        {
                            if (string.IsNullOrEmpty(m)) continue;
                            float dt = Len(m) * compress;
                            Add(result, m, cs.CaseId, false, Kind(m), cu, cu + dt, v, laneThickness);
                            cu += dt;
                        }
                    }

                    // At least one non-exiting case is needed for the fork to be followed by a
                    // merge.
                    if (!cs.Exits) anyLiveCase = true;

                    result.Lanes.Add(new Lane
                    {
                        CaseId = cs.CaseId,
                        ForkId = item.Id,
                        Index = k,
                        V = v,
                        Thickness = laneThickness,
                        U0 = beginU,
                        U1 = beginU + beginLen,
                        Merges = !cs.Exits,
                    });
                }

                // ---- 分叉入口连线 --------------------------------------------------------
                result.Junctions.Add(new Junction
                {
                    ForkId = item.Id,
                    U = beginU,
                    VTop = vTop,
                    VBot = vBot,
                    IsMerge = false,
                });

                // If every case exits, the loop breaks right after this line. No merge junction or
                // merge car is added, and any remaining stem items are not laid out at all.
                u = beginU + beginLen;

                // 所有 case 都以出口结束：没有合流，时间线到此为止
                if (!anyLiveCase) break;

                // ---- 合流连线 -----------------------------------------------------------
                // 只统计本分叉中回合流的 lane
                float beginVTop = 0f, beginVBot = 0f;
                // Starting at laneStart limits the scan to this fork's lanes. The bounds start at
                // 0, so the merge line always reaches the centre line where the merge car sits.
                for (int k = laneStart; k < result.Lanes.Count; k++)
                {
                    Lane ln = result.Lanes[k];
                    if (!ln.Merges) continue;
                    if (ln.V > beginVTop) beginVTop = ln.V;
                    if (ln.V < beginVBot) beginVBot = ln.V;
                }
                result.Junctions.Add(new Junction
                {
                    ForkId = item.Id,
                    U = u,
                    VTop = beginVTop,
                    VBot = beginVBot,
                    IsMerge = true,
                });

                // ---- 合流车厢 -----------------------------------------------------------
                float j1Len = Len(item.Id);
                // The fork node's own id becomes the merge car on v = 0, placed after the lanes
                // with its own length (riders included), so the fork is drawn where its cases
                // rejoin.
                Add(result, item.Id, "", false, CarKind.Merge, u, u + j1Len, 0f, cfg.CarThickness);

                u += j1Len;
            }

            // ---- 汇总 -------------------------------------------------------------
            foreach (Car car in result.Cars)
            {
                if (car.U0 < result.U0) result.U0 = car.U0;
                if (car.U1 > result.U1) result.U1 = car.U1;
                // Cross-axis reach of a car. For example, a lane car at V = -54 with thickness 40
                // reaches 54 + 20 = 74.
                float extent = (car.V < 0f ? -car.V : car.V) + car.Thickness * 0.5f;
                if (extent > result.VHalf) result.VHalf = extent;
            }
            // Weight expresses the span in default units, so a span of 390 with UnitLength 130
            // gives 3. A non-positive UnitLength yields 0 instead of dividing.
            result.Weight = cfg.UnitLength > 0f ? (result.U1 - result.U0) / cfg.UnitLength : 0f;
            return result;
        }

        static void Add(Result result, string id, string caseId, bool isCaseHead, CarKind kind, float u0, float u1, float v, float thickness)
        {
            result.Cars.Add(new Car
            {
                Id = id,
                CaseId = caseId,
                IsCaseHead = isCaseHead,
                Kind = kind,
                U0 = u0,
                U1 = u1,
                V = v,
                Thickness = thickness,
            });
        }

        // n 条 lane 的半跨度 (n-1)/2·(t+gap) + t/2 超出 LaneBudget 的一半时，
        // 按比例把 lane 压窄（下限见 MinLaneThickness）。
        static float FitFan(Config cfg, int n)
        {
            float t = cfg.LaneThickness;
            float half = cfg.LaneBudget * 0.5f;
            for (int iter = 0; iter < 24; iter++)
            {
                // Scaling t alone leaves the gaps unchanged, so one step undershoots and the loop
                // repeats, up to 24 times. For 6 lanes, t 40, gap 14 and budget 220, the extent is
                // 155 > 110. t then goes 40 → 28.4 → 26.0 → 25.3 and approaches 25, where 2.5·39 +
                // 12.5 = 110. A single lane has extent t/2 and keeps its full thickness.
                float extent = (n - 1) * 0.5f * (t + cfg.LaneGap) + t * 0.5f;
                // A fan that is too wide even at MinLaneThickness is returned at that floor and
                // still exceeds the budget.
                if (extent <= half || t <= cfg.MinLaneThickness) break;
                float next = t * (half / extent);
                t = next < cfg.MinLaneThickness ? cfg.MinLaneThickness : next;
            }
            return t;
        }

        // ============================================================
        //  坐标换算 —— 时间线方向相对画布的象限
        // ------------------------------------------------------------
        // LeftToRight / RightToLeft 横放，TopToBottom / BottomToTop 竖放
        // ============================================================

        public static bool IsVertical(TimelineDirection d)
            => d == TimelineDirection.TopToBottom || d == TimelineDirection.BottomToTop;

        // 沿流向先平移 uMid，再按方向转换到 local 坐标。
        public static (float x, float y) ToLocal(float u, float v, TimelineDirection d, float uMid)
        {
            // Subtracting uMid centres the timeline on the local origin. With uMid 100, u 130 and
            // LeftToRight, the result is (30, v).
            float ru = u - uMid;
            switch (d)
            {
                case TimelineDirection.LeftToRight: return (ru, v);

                // 镜像 (x,y) ↦ (-x,+y)
                case TimelineDirection.RightToLeft: return (-ru, v);

                // Vertical directions put v on x. TopToBottom negates u, so later u moves toward
                // negative y.
                case TimelineDirection.TopToBottom: return (v, -ru);

                // Covers BottomToTop and any other direction value.
                default: return (v, ru);
            }
        }

        /// <summary>
        /// Length runs along the flow axis, so vertical directions swap width and height.
        /// </summary>
        public static (float w, float h) ToSize(float length, float thickness, TimelineDirection d)
            => IsVertical(d) ? (thickness, length) : (length, thickness);

        // local 反变换得到 v。
        public static float ToV(Vector2 local, TimelineDirection d)
            => IsVertical(d) ? local.x : local.y;

        // local 反变换得到 u，是 ToLocal 的逆。沿流向再加回 uMid。
        public static float ToU(Vector2 local, TimelineDirection d, float uMid)
        {
            // Each case undoes the matching ToLocal case. With TopToBottom, local y -30 and uMid
            // 100, -(-30) + 100 gives back u = 130.
            switch (d)
            {
                case TimelineDirection.LeftToRight: return local.x + uMid;
                case TimelineDirection.RightToLeft: return -local.x + uMid;
                case TimelineDirection.TopToBottom: return -local.y + uMid;
                default: return local.y + uMid;
            }
        }
    }
}
