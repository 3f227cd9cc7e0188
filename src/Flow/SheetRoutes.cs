using System.Collections.Generic;
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Flow
{
	// ─────────────────────────────────────────────────────────────
	//  SheetRoutes — the reachable paths through a bubble's body,
	//  read straight from the SAVED model, walking a fork's OWN
	//  case branches (outgoingConnections).
	//
	//  Each route starts at an entrance (or at the trunk when the
	//  body has none) and follows one case of every fork it meets.
	//
	//  Moves nothing and writes nothing.  This only answers "from
	//  here, where can the reader be?"
	// ─────────────────────────────────────────────────────────────
	public static class SheetRoutes
	{
		// Cap on routes walked per door.  A branching story can
		// multiply; anything past this is not walked.
		public const int MaxRoutes = 64;

		// Flow-axis gap, door to next door.
		public const float DoorFlowGap = 1.5f;

		public sealed class Route
		{
			// The entrance this route leaves from, or null when the
			// body has no entrance.
			public string DoorId;

			public List<Step> Steps;
			/// <summary>
			/// The door id and case ids joined with "&gt;".
			/// </summary>
			public string Key;
		}

		public struct Step
		{
			public string Id;
			/// <summary>
			/// Holds the case id on a fork or case rung.
			/// </summary>
			public string Branch; // "" on door and trunk rungs
			public bool IsRider;
		}

		// body = forks and unbranched elements, in story order.
		// byBranch = each case branch's elements, in story order.
		public static List<Route> Build(Bubble bubble)
		{
			var routes = new List<Route>();
			var reg = StoryRegistry.Instance;
			if (bubble == null || reg == null)
			{
				return routes;
			}

			var body = new List<Element>();
			var byBranch = new Dictionary<string, List<Element>>();
			foreach (string id in bubble.elementIds)
			{
				Element el = reg.GetElement(id);

				// Case elements and suspended elements never take part in any route.
				if (el == null || el.IsCase || el.suspended)
				{
					continue;
				}

				// A fork always stays on the body even when it carries a branchId, so it is walked
				// as a rung and never as a case's content.
				if (el.IsFork || string.IsNullOrEmpty(el.branchId))
				{
					body.Add(el);
				}
				else
				{
					List<Element> branch;
					if (!byBranch.TryGetValue(el.branchId, out branch))
					{
						byBranch[el.branchId] = branch = new List<Element>();
					}

					branch.Add(el);
				}
			}

			body.Sort(ByStoryOrder);

			foreach (List<Element> branch in byBranch.Values)
			{
				branch.Sort(ByStoryOrder);
			}

			// Entrances each start a route; everything else is the
			// trunk those routes walk.
			var doors = new List<Element>();
			var trunk = new List<Element>();
			foreach (Element el in body)
			{
				if (IsEntrance(el))
				{
					doors.Add(el);
				}
				else
				{
					trunk.Add(el);
				}
			}

			if (doors.Count == 0 && trunk.Count == 0)
			{
				return routes;
			}

			// No entrance: the trunk is walked on its own, with no door.
			if (doors.Count == 0)
			{
				// The route has an empty key and a null DoorId.
				Walk(trunk, byBranch, 0, new List<Step>(), new List<string>(),
					null, routes);
				return routes;
			}

			foreach (Element door in doors)
			{
				var acc = new List<Step>
				{
					new Step { Id = door.id, Branch = "" }
				};
				Walk(trunk, byBranch, 0, acc, new List<string> { door.id },
					door.id, routes);
				// Later doors are skipped once the cap is reached, so early doors in story order
				// take precedence.
				if (routes.Count >= MaxRoutes)
				{
					break;
				}
			}

			return routes;
		}

		// i = this rung in body.  A fork offers its OWN case
		// branches -- NEVER another fork's.  A case that reaches a
		// terminal ends the route there.
		private static void Walk(List<Element> body,
			Dictionary<string, List<Element>> byBranch, int i,
			List<Step> acc, List<string> keys, string doorId,
			List<Route> outRoutes)
		{
			// Checked on entry and after each case, so once MaxRoutes routes exist no further
			// routes are added at any depth.
			if (outRoutes.Count >= MaxRoutes)
			{
				return;
			}

			for (; i < body.Count; i++)
			{
				Element el = body[i];
				// A fork with no live cases is stepped over like a plain element.
				List<string> cases = el.IsFork ? LiveCases(el, byBranch) : null;
				if (cases == null || cases.Count == 0)
				{
					acc.Add(new Step
					{
						Id = el.id,
						Branch = "",
						IsRider = el.IsRider
					});
					continue;
				}

				foreach (string c in cases)
				{
					// Each case gets its own copy of the steps and keys, so sibling cases never
					// see each other's rungs.
					var rungs = new List<Step>(acc);
					rungs.Add(new Step { Id = el.id, Branch = c });
					// The keys are the door id and then the chosen case ids; joined with ">" they
					// form Route.Key, e.g. door "d1" taking case "c2" gives "d1>c2".
					var rungKeys = new List<string>(keys) { c };

					bool deadEnded = false;
					// Every case's elements are added, even those after a terminal; any terminal
					// among them ends the route here rather than continuing down the trunk.
					List<Element> casBody;
					if (byBranch.TryGetValue(c, out casBody))
					{
						foreach (Element cas in casBody)
						{
							rungs.Add(new Step
							{
								Id = cas.id,
								Branch = c,
								IsRider = cas.IsRider
							});
							if (IsTerminal(cas))
							{
								deadEnded = true;
							}
						}
					}

					if (deadEnded)
					{
						Emit(outRoutes, doorId, rungs, rungKeys);
					}
					else
					{
						// Only forks after this one are walked, so each route takes exactly one
						// case per fork, in story order.
						Walk(body, byBranch, i + 1, rungs, rungKeys, doorId, outRoutes);
					}

					if (outRoutes.Count >= MaxRoutes)
					{
						return;
					}
				}

				// Every case walked from this rung; nothing runs past
				// the fork on a side that is not one of those cases.
				return;
			}

			// Reached only when no fork with live cases remained, so the trunk ran out without a
			// case ending the route.
			Emit(outRoutes, doorId, acc, keys);
		}

		// A fork's LIVE cases: every connection that is not an empty
		// case, plus any case that has its own elements in this body.
		private static List<string> LiveCases(Element fork,
			Dictionary<string, List<Element>> byBranch)
		{
			var cases = new List<string>();
			foreach (string c in fork.outgoingConnections)
			{
				// A case counts when ForkComputer calls it non-empty or when it has elements in
				// this body, so an empty case with elements is still walked.
				if (!ForkComputer.IsCaseEmpty(c) || byBranch.ContainsKey(c))
				{
					cases.Add(c);
				}
			}
			return cases;
		}

		private static void Emit(List<Route> outRoutes, string doorId,
			List<Step> steps, List<string> keys)
		{
			// With no door and nothing but forks whose cases all dead-end at once, the steps are
			// never empty; this still keeps a route from having zero steps.
			if (steps.Count == 0)
			{
				return;
			}

			outRoutes.Add(new Route
			{
				DoorId = doorId,
				Steps = new List<Step>(steps),
				Key = string.Join(">", keys)
			});
		}

		// ============================================
		// THE story order, and the seating behind it
		// ============================================

		// Rank, then X (a rider takes its anchor's), then the moment
		// along it, then id to break a dead tie.  This is the ONE
		// story order every caller reads.
		public static int ByStoryOrder(Element a, Element b)
		{
			int ra;
			float xa, ta;
			Seat(a, out ra, out xa, out ta);

			int rb;
			float xb, tb;
			Seat(b, out rb, out xb, out tb);

			if (ra != rb)
			{
				return ra.CompareTo(rb);
			}
			if (xa != xb)
			{
				return xa.CompareTo(xb);
			}
			if (ta != tb)
			{
				return ta.CompareTo(tb);
			}
			// Ordinal id comparison makes the order total, so Sort gives the same result on every
			// run.
			return string.CompareOrdinal(a.id, b.id);
		}

		private static void Seat(Element el, out int rank, out float x,
			out float t)
		{
			// A rider sits at its anchor's rank and X, ordered by its own anchorT; a rider
			// anchored to itself or to a missing element is seated by its own values.
			Element anchor = el.IsRider && !string.IsNullOrEmpty(el.anchorId)
				? StoryRegistry.Instance?.GetElement(el.anchorId)
				: null;
			if (anchor != null && (object)anchor != (object)el)
			{
				rank = OrderRank(anchor);
				x = anchor.position.x;
				t = el.anchorT;
				return;
			}
			rank = OrderRank(el);
			x = el.position.x;
			t = RiderSeating.MomentT(el);
		}

		/// <summary>
		/// Beginnings (-2) come before Turn destination halves (-1), then ordinary elements (0),
		/// and terminals (1) come last.
		/// </summary>
		public static int OrderRank(Element el)
		{
			if (el.elementType == ElementType.Beginning)
			{
				return -2;
			}
			if (el.elementType == ElementType.Turn && el.IsTurnDestinationHalf)
			{
				return -1;
			}
			if (!IsTerminal(el))
			{
				return 0;
			}
			return 1;
		}

		// ============================================
		// DOOR / TERMINAL VOCABULARY
		// ============================================

		// A real Beginning is an entrance; a Turn destination half
		// starts the next sheet.
		public static bool IsEntrance(Element el)
		{
			return el.elementType == ElementType.Beginning
				|| (el.elementType == ElementType.Turn
					&& el.IsTurnDestinationHalf);
		}

		public static bool IsTerminal(Element el)
		{
			return el.elementType == ElementType.EndOfChapter
				|| (el.elementType == ElementType.Turn
					&& el.IsTurnSourceHalf);
		}
	}
}
