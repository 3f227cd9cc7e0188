using System.Collections.Generic;
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Flow
{
    /// <summary>
    /// Riders are seated beside a host element rather than on a flow column of their own.
    /// A seat is owned by its rider: <c>anchorId</c> names the host and <c>anchorT</c> is
    /// the fraction of the host's carriage (0 at its left edge, 1 at its right edge).
    /// <see cref="Reconcile"/> recomputes <c>position.x</c> and <c>pageLoc</c> from that
    /// seat, and a rider takes its sheet and branch from its host.
    /// </summary>
    public static class RiderSeating
    {
        /// <summary>Margin that keeps a seat fraction off the carriage edges.</summary>
        public const float T_MARGIN = 0.02f;

        /// <summary>Half-gap used on a side of a host that has no neighboring host.</summary>
        private const float DEFAULT_HALF_GAP = 0.1f;

        /// <summary>
        /// One host's carriage: X is the host's x, Before and After are the half-gaps to its
        /// neighbours, and Moment is the seat fraction that falls at X.
        /// </summary>
        public struct Car
        {
            public Element Host;
            public float X, Before, After, Moment;
        }

        /// <summary>
        /// Where the host's carriage divides: 0 for forks, Cases, homecomings and entrance
        /// elements, 1 for terminal elements, 0.5 otherwise (and for no host).
        /// </summary>
        public static float MomentT(Element host)
        {
            if (host == null)
            {
                return 0.5f;
            }

            if (host.IsFork)
            {
                return 0f;
            }

            if (host.IsCase)
            {
                return 0f;
            }

            if (host.elementType == ElementType.Homecoming)
            {
                return 0f;
            }

            if (SheetRoutes.IsEntrance(host))
            {
                return 0f;
            }

            if (SheetRoutes.IsTerminal(host))
            {
                return 1f;
            }

            return 0.5f;
        }

        /// <summary>
        /// Maps a seat fraction to x, piecewise linear on each side of the moment. Example: X = 10,
        /// Before = 1, After = 2, Moment = 0.5 gives t = 0 at 9, 0.5 at 10 and 1 at 12.
        /// </summary>
        public static float XFor(Car car, float t)
        {
            if (car.Moment <= 0f)
            {
                return car.X + car.After * t;
            }

            if (car.Moment >= 1f)
            {
                return car.X - car.Before * (1f - t);
            }

            return t < car.Moment
                ? car.X - car.Before * (1f - t / car.Moment)
                : car.X + car.After * ((t - car.Moment) / (1f - car.Moment));
        }

        /// <summary>
        /// Inverse of XFor, clamped to [0.02, 0.98] so a seat never sits on a carriage edge.
        /// </summary>
        public static float TFor(Car car, float x)
        {
            float t;
            if (car.Moment <= 0f)
            {
                // After and Before are never zero here because CarFor replaces non-positive gaps
                // with the default.
                t = (x - car.X) / car.After;
            }
            else if (car.Moment >= 1f)
            {
                t = 1f - (car.X - x) / car.Before;
            }
            else
            {
                t = x < car.X
                    ? car.Moment * (1f - (car.X - x) / car.Before)
                    : car.Moment + (1f - car.Moment) * ((x - car.X) / car.After);
            }

            return Mathf.Clamp(t, T_MARGIN, 1f - T_MARGIN);
        }

        /// <summary>Every active rider re-read from its host: unanchored riders are adopted
        /// first, then each rider follows its host and every affected sheet is reseated.</summary>
        public static void Reconcile()
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null)
            {
                return;
            }

            var riders = new List<Element>();
            foreach (Element el in reg.GetAllElements())
            {
                if (el != null && el.IsRider && el.active)
                {
                    riders.Add(el);
                }
            }

            // Adoption runs before Follow, so newly anchored riders also pick up their host's
            // sheet and branch.
            foreach (Element rider in riders)
            {
                if (rider.anchorId == null)
                {
                    Adopt(rider);
                }
            }

            foreach (Element rider in riders)
            {
                Follow(rider);
            }

            // One pass per affected sheet.
            var sheets = new HashSet<string>();
            foreach (Element rider in riders)
            {
                if (Seatable(rider))
                {
                    sheets.Add(rider.sheetId);
                }
            }

            foreach (string sheetId in sheets)
            {
                ReseatSheet(sheetId);
            }
        }

        /// <summary>A rider follows its host; when the host is gone, the next host to the
        /// right on the rider's lane (or the last one) takes the seat.</summary>
        private static void Follow(Element rider)
        {
            if (rider?.anchorId == null)
            {
                return;
            }

            Element host = StoryRegistry.Instance?.GetElement(rider.anchorId);
            if (host != null && host.active && host.IsHost)
            {
                rider.sheetId = host.sheetId;
                // A Case host puts the rider on the lane named by the Case's own id, matching
                // HostsOnLane.
                rider.branchId = host.IsCase ? host.id : host.branchId;
                // A parked fork still counts as on page, so its riders are not parked with it.
                rider.parked = host.parked && !host.IsFork;
                return;
            }

            List<Element> hosts = HostsOnLane(rider.sheetId, rider.branchId ?? "");
            if (hosts.Count == 0)
            {
                // With no host left on the lane the rider becomes unanchored, and Adopt may seat
                // it again later.
                rider.anchorId = null;
                return;
            }

            // Falls back to the last host when no host lies to the right.
            int k = hosts.Count - 1;
            for (var i = 0; i < hosts.Count; i++)
            {
                if (hosts[i].position.x > rider.position.x)
                {
                    k = i;
                    break;
                }
            }

            float moment = MomentT(hosts[k]);
            rider.anchorId = hosts[k].id;
            // On a host with a positive moment the seat goes at half the moment, before the host;
            // on a moment-zero host the seat goes near the right edge.
            rider.anchorT = moment > 0f ? Mathf.Max(T_MARGIN, moment * 0.5f) : 1f - T_MARGIN;
        }

        /// <summary>
        /// Reseats every seatable rider of ONE sheet, grouped by lane.
        /// </summary>
        private static void ReseatSheet(string sheetId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(sheetId))
            {
                return;
            }

            var lanes = new Dictionary<string, List<Element>>();
            foreach (Element el in reg.GetAllElements())
            {
                if (!Seatable(el) || el.sheetId != sheetId)
                {
                    continue;
                }

                // Adopt is tried again here for riders that became unanchored during Follow.
                if (el.anchorId == null)
                {
                    Adopt(el);
                }

                if (el.anchorId == null)
                {
                    continue;
                }

                string lane = el.branchId ?? "";
                if (!lanes.TryGetValue(lane, out List<Element> riders))
                {
                    lanes[lane] = riders = new List<Element>();
                }

                riders.Add(el);
            }

            foreach (KeyValuePair<string, List<Element>> kv in lanes)
            {
                ReseatLane(sheetId, kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Spreads each host's riders evenly over its carriage: riders seated before the
        /// host's moment on the left side, the rest on the right, each side in seat order.
        /// </summary>
        private static void ReseatLane(string sheetId, string lane, List<Element> riders)
        {
            List<Element> hosts = HostsOnLane(sheetId, lane);
            if (hosts.Count == 0)
            {
                return;
            }

            var cars = new Dictionary<string, Car>();
            for (var i = 0; i < hosts.Count; i++)
            {
                cars[hosts[i].id] = CarFor(hosts, i);
            }

            foreach (Element host in hosts)
            {
                if (!cars.TryGetValue(host.id, out Car car))
                {
                    continue;
                }

                var before = new List<Element>();
                var after = new List<Element>();
                foreach (Element rider in riders)
                {
                    if (rider.anchorId == host.id)
                    {
                        (rider.anchorT < car.Moment ? before : after).Add(rider);
                    }
                }

                if (before.Count == 0 && after.Count == 0)
                {
                    continue;
                }

                before.Sort(ByAnchorT);
                after.Sort(ByAnchorT);
                for (var i = 0; i < before.Count; i++)
                {
                    // Riders split the gap evenly without touching the host or the neighbour's
                    // edge. Example: 2 before riders with Before = 3 land at X - 2 and X - 1.
                    Place(before[i], host, car.X - car.Before * (before.Count - i) / (before.Count + 1f));
                }

                for (var i = 0; i < after.Count; i++)
                {
                    Place(after[i], host, car.X + car.After * (i + 1f) / (after.Count + 1f));
                }
            }
        }

        private static void Place(Element rider, Element host, float x)
        {
            rider.position = new Vector2(x, rider.position.y);
            // pageLoc moves by the same offset from the host and is clamped to 0..20, so it may
            // stop matching x at the page edges.
            rider.pageLoc = Mathf.Clamp(host.pageLoc + (x - host.position.x), 0f, 20f);
        }

        private static int ByAnchorT(Element a, Element b)
        {
            int cmp = a.anchorT.CompareTo(b.anchorT);
            if (cmp == 0)
            {
                // Ties on seat are broken by id, so equal seats keep a stable order between runs.
                return string.CompareOrdinal(a.id, b.id);
            }

            return cmp;
        }

        private static Car CarFor(List<Element> hosts, int i)
        {
            float x = hosts[i].position.x;
            // The first and last hosts use DEFAULT_HALF_GAP on their open side. Example: hosts at
            // 4, 6, 10 give the middle host Before = 1 and After = 2.
            float before = i > 0 ? (x - hosts[i - 1].position.x) * 0.5f : DEFAULT_HALF_GAP;
            float after = i < hosts.Count - 1 ? (hosts[i + 1].position.x - x) * 0.5f : DEFAULT_HALF_GAP;
            // Hosts at the same or reversed x would make a zero or negative gap; the default keeps
            // TFor from dividing by zero.
            if (before <= 0f) // coincident hosts
            {
                before = DEFAULT_HALF_GAP;
            }

            if (after <= 0f)
            {
                after = DEFAULT_HALF_GAP;
            }

            return new Car { Host = hosts[i], X = x, Before = before, After = after, Moment = MomentT(hosts[i]) };
        }

        // ---------- Load-time / explicit derivations ----------

        /// <summary>Adopts every unanchored rider onto a host; returns how many were adopted.</summary>
        public static int AdoptUnanchoredRiders()
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null)
            {
                return 0;
            }

            var count = 0;
            foreach (Element el in reg.GetAllElements())
            {
                // Adopt itself skips anything that is not an unanchored, seatable rider.
                if (Adopt(el))
                {
                    count++;
                }
            }

            if (count > 0)
            {
                Debug.Log($"[RiderSeating] Adopted {count} unanchored rider(s) onto their hosts.");
            }

            return count;
        }

        /// <summary>Anchors an unanchored rider to the nearest host on its own lane, with the
        /// seat derived from its current position.</summary>
        public static bool Adopt(Element rider)
        {
            if (!Seatable(rider) || rider.anchorId != null)
            {
                return false;
            }

            List<Element> hosts = HostsOnLane(rider.sheetId, rider.branchId ?? "");
            if (hosts.Count == 0)
            {
                return false;
            }

            float x = rider.position.x;
            var best = 0;
            // On equal distances the earlier host in story order wins.
            float bestDist = Mathf.Abs(x - hosts[0].position.x);
            for (var i = 1; i < hosts.Count; i++)
            {
                float d = Mathf.Abs(x - hosts[i].position.x);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }

            rider.anchorId = hosts[best].id;
            rider.anchorT = TFor(CarFor(hosts, best), x);
            return true;
        }

        /// <summary>
        /// The active, on-page hosts of a sheet's lane in story order. A Case host belongs to
        /// the lane named by its own id; every other host to the lane named by its branchId
        /// ("" is the spine). Suspended Turns are skipped.
        /// </summary>
        public static List<Element> HostsOnLane(string sheetId, string lane)
        {
            var result = new List<Element>();
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(sheetId))
            {
                return result;
            }

            lane = lane ?? "";
            foreach (Element el in reg.GetAllElements())
            {
                // Parked elements are off page unless they are forks, matching Follow's parked
                // rule.
                if (el == null || !el.active || OffPage(el) || !el.IsHost || el.sheetId != sheetId)
                {
                    continue;
                }

                if (el.elementType == ElementType.Turn && el.suspended)
                {
                    continue;
                }

                if (el.IsCase)
                {
                    if (el.id == lane)
                    {
                        result.Add(el);
                    }
                }
                else if ((el.branchId ?? "") == lane)
                {
                    result.Add(el);
                }
            }

            // Story order, not x order, sets each carriage's neighbours.
            result.Sort(SheetRoutes.ByStoryOrder);
            return result;
        }

        private static bool OffPage(Element el)
        {
            return el != null && el.parked && !el.IsFork;
        }

        private static bool Seatable(Element rider)
        {
            return rider != null && rider.IsRider && rider.active && !rider.parked
                   && !string.IsNullOrEmpty(rider.sheetId);
        }
    }
}
