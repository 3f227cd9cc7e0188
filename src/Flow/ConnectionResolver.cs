/*
 * Links story elements into left-to-right connections and works out where each connection line
 * starts and ends. ResolveConnections collects candidate links from each source-capable element
 * and accepts them greedily, shortest first, so each source gets at most one outgoing link. The
 * probe helpers run that same resolution with a temporary element added, to test a placement.
 * ApplyHomecomingLinks then post-processes a resolved list against stored links into homecoming
 * elements. Fork targets are read from ForkManager.Instance, whose fork entry points and bounds
 * must already be current.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    public static class ConnectionResolver
    {
        public const float HORIZONTAL_TOLERANCE_DEGREES = 15f;

        /// <summary>
        /// Scales the element width into the reach used for homecoming arcs and for how far right a
        /// fork entry may sit; with a width of 100 this is 750.
        /// </summary>
        public const float HOMECOMING_SEARCH_RADIUS_MULTIPLIER = 7.5f;

        public const float HOMECOMING_SEMICIRCLE_HALF_ANGLE = 100f;

        /// <summary>
        /// Reserved id that lets the probe's own connections be picked out of a full resolution, so
        /// no real element may use it.
        /// </summary>
        public const string PlacementProbeId = "__placement_probe__";

        public static List<Connection> ResolveConnections(List<Element> elements, float elementWidth)
        {
            if (elements == null || elements.Count == 0)
                return new List<Connection>();

            // ToDictionary throws on duplicate ids, so element ids must be unique here.
            var byId = elements.ToDictionary(e => e.id);
            var connections = new List<Connection>();
            var usedTargets = new HashSet<string>();
            var usedSources = new HashSet<string>();

            var potentials = new List<PotentialConnection>();
            foreach (var element in elements)
            {
                // End-of-chapter elements and forks never act as sources.
                if (element.elementType == ElementType.EndOfChapter) continue;
                if (element.IsFork) continue;

                if (element.elementType == ElementType.Turn)
                {
                    // Of a turn pair only the half whose id compares greater than its partner's
                    // acts as a source; a turn with no pair produces no candidates.
                    if (!string.IsNullOrEmpty(element.pairedTurnId)
                        && Element.TurnIdCompare(element.id, element.pairedTurnId) > 0)
                    {
                        var turnConnections = GetPotentialConnections(element, elements, elementWidth);
                        potentials.AddRange(turnConnections);
                    }
                }
                else
                {
                    var elemConnections = GetPotentialConnections(element, elements, elementWidth);
                    potentials.AddRange(elemConnections);
                }
            }

            // OrderBy is stable, so candidates at equal distance keep the order in which their
            // sources appear in the list.
            var sortedCandidates = potentials.OrderBy(p => p.distance).ToList();

            // Greedy pass: a candidate is taken only if its source is still free. For A (0,0), B
            // (100,0), C (200,0) the order is A→B 100, B→C 100, A→C 200; the first two are taken
            // and A→C is dropped because A is already used.
            foreach (var candidate in sortedCandidates)
            {
                if (usedSources.Contains(candidate.fromElementId))
                    continue;

                // An ordinary target accepts only one incoming link, but homecomings and forks may
                // be reached by any number of sources.
                if (usedTargets.Contains(candidate.toElementId)
                    && !(byId.TryGetValue(candidate.toElementId, out var tgt)
                         && (tgt.elementType == ElementType.Homecoming || tgt.IsFork)))
                    continue;

                usedSources.Add(candidate.fromElementId);

                // Only ordinary targets are marked as used, matching the exception in the check
                // above.
                if (byId.TryGetValue(candidate.toElementId, out var toEl)
                    && toEl.elementType != ElementType.Homecoming
                    && !toEl.IsFork)
                {
                    usedTargets.Add(candidate.toElementId);
                }

                connections.Add(new Connection(
                    candidate.fromElementId,
                    candidate.toElementId,
                    candidate.branchIndex));
            }

            return connections;
        }

        public static Element MakeProbe(ElementType type, Vector2 position)
        {
            var pd = new ElementPositionData { position_x = position.x, position_y = position.y };
            return new Element(PlacementProbeId, type, pd);
        }

        /// <summary>
        /// Runs a full resolution with the probe included but returns only links touching the
        /// probe. The probe competes with existing elements, so it can lose a target to a closer
        /// source.
        /// </summary>
        public static List<Connection> ResolveWithProbe(
            Element probe, List<Element> elements, float elementWidth)
        {
            var combined = new List<Element>(elements.Count + 1);
            combined.AddRange(elements);
            combined.Add(probe);

            var all = ResolveConnections(combined, elementWidth);
            var mine = new List<Connection>();
            foreach (var c in all)
                if (c.fromElementId == probe.id || c.toElementId == probe.id)
                    mine.Add(c);
            return mine;
        }

        public static bool WouldConnectAt(
            ElementType type, Vector2 position, List<Element> elements, float elementWidth)
        {
            // True when the probe would gain at least one link, either as a source or as a target.
            return ResolveWithProbe(MakeProbe(type, position), elements, elementWidth).Count > 0;
        }

        public static void ApplyHomecomingLinks(
            List<Connection> connections,
            Dictionary<string, Element> elementLookup,
            Dictionary<string, string> formalizedLinks)
        {
            // Unknown ids count as not homecoming.
            bool IsHomecoming(string id) =>
                elementLookup.TryGetValue(id, out var e) && e.elementType == ElementType.Homecoming;

            if (connections == null) return;
            // With no stored links, every connection into a homecoming is removed by the first
            // pass.
            formalizedLinks ??= new Dictionary<string, string>();

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                var c = connections[i];
                if (!IsHomecoming(c.toElementId)) continue;
                // A link into a homecoming survives only if the stored links map its source to
                // exactly that homecoming.
                bool formal = formalizedLinks.TryGetValue(c.fromElementId, out var hc) && hc == c.toElementId;
                if (!formal) connections.RemoveAt(i);
            }
            foreach (var kv in formalizedLinks)
            {
                string source = kv.Key;
                string hc = kv.Value;
                // Stored links whose source is missing or whose target is not a homecoming are
                // ignored.
                if (!elementLookup.ContainsKey(source) || !IsHomecoming(hc)) continue;
                bool exists = connections.Any(c => c.fromElementId == source && c.toElementId == hc);
                if (!exists)
                {
                    // A stored link replaces whatever else the source had, so the source ends with
                    // that homecoming link, added with branch index 0.
                    connections.RemoveAll(c => c.fromElementId == source);
                    connections.Add(new Connection(source, hc, 0));
                }
            }
        }

        /// <summary>
        /// Lists elements that could be linked into the given homecoming, using the same source
        /// rules as ResolveConnections plus the arc test. Only elements strictly left of the
        /// homecoming qualify.
        /// </summary>
        public static List<string> GetHomecomingArcCandidates(
            Element homecoming, System.Collections.Generic.IEnumerable<Element> sameSheetElements, float elementWidth)
        {
            var result = new List<string>();
            if (homecoming == null || homecoming.elementType != ElementType.Homecoming) return result;
            if (sameSheetElements == null) return result;

            float hr = elementWidth * HOMECOMING_SEARCH_RADIUS_MULTIPLIER;
            foreach (var e in sameSheetElements)
            {
                if (e.id == homecoming.id) continue;
                if (e.IsFork || e.elementType == ElementType.EndOfChapter) continue;
                if (e.elementType == ElementType.Turn)
                {
                    bool isSource = !string.IsNullOrEmpty(e.pairedTurnId)
                                    && Element.TurnIdCompare(e.id, e.pairedTurnId) > 0;
                    if (!isSource) continue;
                }
                if (e.position.x >= homecoming.position.x) continue;
                if (!IsWithinHomecomingArc(homecoming.position, e.position, hr)) continue;

                result.Add(e.id);
            }
            return result;
        }

        static List<PotentialConnection> GetPotentialConnections(
            Element fromElement, List<Element> allElements, float elementWidth)
        {
            var out_ = new List<PotentialConnection>();
            // The vertical tolerance and the homecoming radius depend only on the width, so they
            // are computed once per source.
            float verticalTolerance = CalculateVerticalTolerance(elementWidth);
            float homecomingRadius = elementWidth * HOMECOMING_SEARCH_RADIUS_MULTIPLIER;

            foreach (var toElement in allElements)
            {
                if (toElement.id == fromElement.id) continue;
                // A source turn never links to its own partner.
                if (fromElement.elementType == ElementType.Turn && toElement.id == fromElement.pairedTurnId) continue;
                if (toElement.elementType == ElementType.Beginning) continue;
                // 케이스는 직접 연결 대상 아님
                if (toElement.IsCase) continue;
                // 턴 페어의 목적지 절반 — 일반 출발 페이지에서는 직접 연결 대상 아님
                if (toElement.elementType == ElementType.Turn && toElement.IsTurnDestinationHalf) continue;

                // A fork target is measured against the fork's computed geometry, not against the
                // element position, and is skipped when ForkManager or the fork is absent.
                if (toElement.IsFork)
                {
                    var fm = ForkManager.Instance;
                    if (fm == null) continue;
                    var fork = fm.GetForkByEntity(toElement.id);
                    if (fork == null) continue;
                    if (fork.entryPoint.x <= fromElement.position.x) continue;
                    // The fork entry must lie right of the source and no further right than the
                    // homecoming radius.
                    if (fork.entryPoint.x - fromElement.position.x > homecomingRadius) continue;

                    float topY = fork.center.y - fork.extents.y;
                    float bottomY = fork.center.y + fork.extents.y;
                    float fromY = fromElement.position.y;
                    // The offset is zero when the source's y falls inside the fork's vertical
                    // span. With center.y 50 and extents.y 30 the span is 20 to 80, so a source at
                    // y 10 is 10 away.
                    float verticalOffset = 0f;
                    if (fromY < topY) verticalOffset = topY - fromY;
                    else if (fromY > bottomY) verticalOffset = fromY - bottomY;
                    if (verticalOffset > verticalTolerance) continue;

                    float distance = Vector2.Distance(fromElement.position, fork.entryPoint);
                    out_.Add(new PotentialConnection(fromElement.id, toElement.id, distance, 0));
                    continue;
                }

                // Every other target must lie strictly right of the source.
                if (toElement.position.x <= fromElement.position.x) continue;

                Vector2 direction = toElement.position - fromElement.position;
                float actualDistance = direction.magnitude;
                bool isValid = false;

                if (toElement.elementType == ElementType.Homecoming)
                {
                    // 포크는 귀환 지점이 될 수 없다
                    if (fromElement.IsFork) continue;
                    if (IsWithinHomecomingArc(toElement.position, fromElement.position, homecomingRadius))
                        isValid = true;
                }
                else if (Mathf.Abs(direction.y) <= verticalTolerance)
                {
                    isValid = true;
                }

                if (isValid)
                {
                    // 포크로 향하는 후보는 동거리에서 일반 진행과 경합하지 않도록 후순위로 민다.
                    float weightedDistance = toElement.IsFork ? 1000f + actualDistance : actualDistance;
                    out_.Add(new PotentialConnection(fromElement.id, toElement.id, weightedDistance, 0));
                }
            }
            return out_;
        }

        /// <summary>
        /// The target is rejected when it sits almost on the homecoming or beyond the radius. It
        /// passes when its direction from the homecoming is at least 80 degrees from the positive x
        /// axis: a delta of (-3,1) gives about 161.6 degrees and passes, while (1,5) gives about
        /// 78.7 degrees and fails.
        /// </summary>
        static bool IsWithinHomecomingArc(Vector2 homecomingPos, Vector2 targetPos, float radius)
        {
            var delta = targetPos - homecomingPos;
            var distance = delta.magnitude;
            const float MIN_RADIUS_THRESHOLD = 0.01f;

            if(distance < MIN_RADIUS_THRESHOLD)
                return false;

            if(distance > radius)
                return false;

            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;

            return Mathf.Abs(angle) >= 80f;
        }

        /// <summary>
        /// Allows a rise of tan 15° over two element widths; a width of 100 gives about 53.6.
        /// </summary>
        public static float CalculateVerticalTolerance(float elementWidth)
        {
            const float toleranceRad = 0.2617994f; // 15° in radians
            
            return Mathf.Tan(toleranceRad) * elementWidth * 2f;
        }

        /// <summary>
        /// Returns zero for both points when either element is missing from the lookup. The offset
        /// callbacks run only for elements that are not anchored at their position.
        /// </summary>
        public static (Vector2 from, Vector2 to) GetConnectionEndpoints(
            Connection connection,
            Dictionary<string, Element> elementLookup,
            System.Func<string, float> getExitOffset,
            System.Func<string, float> getEntryOffset)
        {
            if (!elementLookup.TryGetValue(connection.fromElementId, out var fromElement)
             || !elementLookup.TryGetValue(connection.toElementId,   out var toElement))
            {
                return (Vector2.zero, Vector2.zero);
            }

            Vector2 fromPoint;
            // Homecoming, sound and fork sources start at their position; other sources start
            // shifted right by their exit offset.
            if (fromElement.elementType == ElementType.Homecoming
             || fromElement.elementType == ElementType.Sound
             || fromElement.IsFork)
            {
                fromPoint = fromElement.position;
            }
            else
            {
                fromPoint = fromElement.position + new Vector2(getExitOffset(fromElement.id), 0f);
            }

            Vector2 toPoint;
            bool toAnchoredAtPosition =
                toElement.elementType == ElementType.Homecoming
             || toElement.elementType == ElementType.Sound;

            if (toElement.IsFork)
            {
                toPoint = GetForkEntryPoint(toElement);
            }
            else if (toAnchoredAtPosition)
            {
                toPoint = toElement.position;
            }
            else
            {
                // Ordinary targets end shifted left by their entry offset.
                toPoint = toElement.position - new Vector2(getEntryOffset(toElement.id), 0f);
            }

            return (fromPoint, toPoint);
        }

        static Vector2 GetForkEntryPoint(Element forkElement)
        {
            // Falls back to the element's own position when ForkManager or the fork is missing.
            var fork = ForkManager.Instance?.GetForkByEntity(forkElement.id);
            if (fork == null) return forkElement.position;
            return fork.entryPoint;
        }
    }
}
