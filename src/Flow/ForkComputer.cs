/*
 * Groups case elements into forks and answers questions about cases and forks from the banks.
 * ComputeForks first gathers cases that carry a fork id into explicit forks. It then clusters the
 * remaining cases into forks by x column, type and vertical gap. ComputeBounds later fills in a
 * fork's center and extents from registry positions. The static helpers read StoryRegistry and
 * BankManager instances to decide whether cases are empty, and map between case and fork element
 * types.
 */
using System.Collections.Generic;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    /// <summary>
    /// Groups case element ids under one fork type, together with the geometry that connection
    /// resolution reads.
    /// </summary>
    public class Fork
    {

        public string forkEntityId;

        public ElementType forkType;

        public List<string> caseIds;

        public Vector2 center;

        /// <summary>
        /// Half-size of the fork box including padding, as set by ComputeBounds.
        /// </summary>
        public Vector2 extents;


        public Vector2 entryPoint;

        public Fork(ElementType forkType)
        {
            this.forkType = forkType;
            this.caseIds = new List<string>();
        }
    }

    public static class ForkComputer
    {

        /// <summary>
        /// A null registry yields an empty list through the overload below.
        /// </summary>
        public static List<Fork> ComputeForks(
            StoryRegistry registry,
            float elementWidth,
            float elementHeight,
            float textCardWidth,
            float textCardMinHeight)
        {
            return ComputeForks(registry?.GetAllElements(), elementWidth, elementHeight,
                textCardWidth, textCardMinHeight);
        }

        public static List<Fork> ComputeForks(
            IEnumerable<Element> allElements,
            float elementWidth,
            float elementHeight,
            float textCardWidth,
            float textCardMinHeight)
        {
            if (allElements == null) return new List<Fork>();

            var byId = new Dictionary<string, Element>();
            // The next loop, which reads IsCase on every element, repeats the null check made
            // here.
            foreach (var e in allElements) if (e != null) byId[e.id] = e;

            var caseElements = new List<Element>();
            foreach (var e in allElements)
                if (e != null && e.IsCase) caseElements.Add(e);

            if (caseElements.Count == 0)
                return new List<Fork>();

            // 명시 포크 (케이스 ForkId 기준) — 바인딩/세로 근접과 무관하게 항상 유효
            var forks = new List<Fork>();
            var explicitGroups = new Dictionary<string, Fork>();
            var unclaimed = new List<Element>();
            // Explicit forks take their type from the first case seen with that fork id; later
            // cases join whatever their own type.
            foreach (var ce in caseElements)
            {
                if (!string.IsNullOrEmpty(ce.forkId))
                {
                    if (!explicitGroups.TryGetValue(ce.forkId, out var g))
                    {
                        g = new Fork(CaseTypeToForkType(ce.elementType));
                        explicitGroups[ce.forkId] = g;
                        forks.Add(g);
                    }
                    g.caseIds.Add(ce.id);
                }
                else
                {
                    unclaimed.Add(ce);
                }
            }
            // Cases in an explicit fork are ordered by y, and ids not found sort as if at y 0.
            foreach (var f in explicitGroups.Values)
                f.caseIds.Sort((a, b) =>
                {
                    float ya = a != null && byId.TryGetValue(a, out var ea) ? ea.position.y : 0f;
                    float yb = b != null && byId.TryGetValue(b, out var eb) ? eb.position.y : 0f;
                    return ya.CompareTo(yb);
                });

            // Explicit forks come first in the result, in the order their fork ids were first met.
            if (unclaimed.Count == 0)
                return forks;

            caseElements = unclaimed;

            float columnThreshold = textCardMinHeight;
            // Cases further apart vertically than this start a new fork; a text card width of 200
            // gives 550.
            float clusterY = textCardWidth * 2.75f;

            // Sorting by x then y lets the scan below build columns in one pass.
            caseElements.Sort((a, b) =>
            {
                int cmp = a.position.x.CompareTo(b.position.x);
                if (cmp != 0) return cmp;
                return a.position.y.CompareTo(b.position.y);
            });

            var columns = new List<List<Element>>();
            List<Element> currentColumn = null;
            float currentColumnX = float.MinValue;

            // A column is measured from its first case's x, not from the previous case, so it
            // cannot drift. With a threshold of 40, cases at x 0, 30 and 60 give columns {0, 30}
            // and {60}.
            foreach (var ce in caseElements)
            {
                if (currentColumn == null
                    || Mathf.Abs(ce.position.x - currentColumnX) > columnThreshold)
                {
                    currentColumn = new List<Element>();
                    columns.Add(currentColumn);
                    currentColumnX = ce.position.x;
                }
                currentColumn.Add(ce);
            }

            foreach (var colList in columns)
            {
                colList.Sort((a, b) => a.position.y.CompareTo(b.position.y));

                Fork currentFork = null;
                Element prevInGroup = null;

                foreach (var ce in colList)
                {
                    ElementType forkType = CaseTypeToForkType(ce.elementType);

                    // Within a column a new fork starts when the case type changes or the gap to
                    // the previous case exceeds clusterY.
                    bool startNewFork = currentFork == null
                        || currentFork.forkType != forkType
                        || (prevInGroup != null
                            && Mathf.Abs(ce.position.y - prevInGroup.position.y) > clusterY);

                    if (startNewFork)
                    {
                        currentFork = new Fork(forkType);
                        forks.Add(currentFork);
                    }

                    currentFork.caseIds.Add(ce.id);
                    prevInGroup = ce;
                }
            }

            return forks;
        }

        /// <summary>
        /// Builds the box around the fork's case positions, skipping ids missing from the registry.
        /// Cases at y 100 and 300 with padding.y 20 give center.y 200 and extents.y 120.
        /// </summary>
        public static void ComputeBounds(
            Fork fork, StoryRegistry registry, Vector2 padding)
        {
            if (fork.caseIds.Count == 0)
            {
                fork.center = Vector2.zero;
                fork.extents = Vector2.zero;
                return;
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            foreach (string caseId in fork.caseIds)
            {
                var caseElem = registry.GetElement(caseId);
                if (caseElem == null) continue;

                Vector2 pos = caseElem.position;

                if (pos.x < minX) minX = pos.x;
                if (pos.x > maxX) maxX = pos.x;
                if (pos.y < minY) minY = pos.y;
                if (pos.y > maxY) maxY = pos.y;
            }

            fork.center = new Vector2(
                (minX + maxX) / 2f,
                (minY + maxY) / 2f
            );

            fork.extents = new Vector2(
                (maxX - minX) / 2f + padding.x,
                (maxY - minY) / 2f + padding.y
            );
        }

        /// <summary>
        /// Any type that is not a case type falls back to Choice.
        /// </summary>
        public static ElementType CaseTypeToForkType(ElementType caseType)
        {
            switch (caseType)
            {
                case ElementType.ChoiceCase:
                    return ElementType.Choice;
                case ElementType.EvaluateCase:
                    return ElementType.Evaluate;
                case ElementType.RiskCase:
                    return ElementType.Risk;
                default:
                    return ElementType.Choice;
            }
        }

        /// <summary>
        /// An empty id or an unregistered case counts as empty. An evaluate case counts as
        /// non-empty when its bank row is marked else, and otherwise counts as empty only when it
        /// has no conditions. Every other case is empty when its localized text is null or
        /// whitespace.
        /// </summary>
        public static bool IsCaseEmpty(string caseId)
        {
            if (string.IsNullOrEmpty(caseId)) return true;

            var shared = StoryRegistry.Instance?.GetElement(caseId);
            if (shared == null) return true;

            if (shared.elementType == ElementType.EvaluateCase)
            {
                var bc = BankManager.Instance?.EvaluateCases.Get(caseId);
                if (bc != null && bc.is_else) return false;
                return ConditionsOf(caseId).Count == 0;
            }

            return string.IsNullOrWhiteSpace(
                StoryRegistry.Instance?.GetLocalizedText(caseId));
        }

        /// <summary>
        /// Keeps only the condition rows under this case whose global field is set; a missing bank
        /// or id gives an empty list.
        /// </summary>
        public static List<EvaluateConditionData> ConditionsOf(string caseId)
        {
            var result = new List<EvaluateConditionData>();
            var bank = BankManager.Instance?.EvaluateConditions;
            if (bank == null || string.IsNullOrEmpty(caseId)) return result;
            foreach (var row in bank.GetByParent(caseId))
                if (!string.IsNullOrEmpty(row.global)) result.Add(row);
            return result;
        }

        /// <summary>
        /// True only for an exact "any" match value; a missing manager or case row gives false.
        /// </summary>
        public static bool CaseMatchesAny(string caseId) =>
            BankManager.Instance?.EvaluateCases.Get(caseId)?.match == "any";

        /// <summary>
        /// Reads active position rows tagged with this fork id, ordered by y and then by ordinal id
        /// so that ties come out in a fixed order.
        /// </summary>
        public static List<string> CasesOfFork(string forkId)
        {
            var result = new List<string>();
            var bank = BankManager.Instance?.ElementPositions;
            if (bank == null || string.IsNullOrEmpty(forkId)) return result;
            var rows = new List<ElementPositionData>();
            foreach (var e in bank.GetActive())
                if (e.fork_id == forkId) rows.Add(e);
            rows.Sort((a, b) =>
            {
                int c = a.position_y.CompareTo(b.position_y);
                return c != 0 ? c : string.CompareOrdinal(a.id, b.id);
            });
            foreach (var r in rows) result.Add(r.id);
            return result;
        }

        /// <summary>
        /// Without the positions bank the fork is treated as having real cases. Otherwise a fork
        /// with no cases, or only empty ones, gives false.
        /// </summary>
        public static bool ForkHasRealCases(string forkId)
        {
            if (BankManager.Instance?.ElementPositions == null) return true;
            foreach (var id in CasesOfFork(forkId))
                if (!IsCaseEmpty(id)) return true;
            return false;
        }

        /// <summary>
        /// Inverse of CaseTypeToForkType; unknown types fall back to ChoiceCase.
        /// </summary>
        public static ElementType ForkTypeToCaseType(ElementType forkType)
        {
            switch (forkType)
            {
                case ElementType.Choice:
                    return ElementType.ChoiceCase;
                case ElementType.Evaluate:
                    return ElementType.EvaluateCase;
                case ElementType.Risk:
                    return ElementType.RiskCase;
                default:
                    return ElementType.ChoiceCase;
            }
        }
    }
}
