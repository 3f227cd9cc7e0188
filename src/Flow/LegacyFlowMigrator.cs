using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    /// <summary>
    /// Relaxes a whiteboard-era story's flow columns so the writer view reads the choices as a
    /// decision rather than a pile. Runs at most once per project per session.
    ///
    /// <para>A sheet is "legacy" only when NONE of its elements has a writer column, the
    /// writer flag, or a branch tag. Any sheet the writer has touched keeps its positions
    /// untouched.</para>
    ///
    /// <para>The pre-migration CSV is copied to <c>element_positions.pre-writer.csv</c> so the
    /// operator can restore it with a file copy.</para>
    /// </summary>
    public static class LegacyFlowMigrator
    {
        // The whole width the flow columns are spread over.
        private const float XMax = 20f;

        /// <summary>
        /// Name of the last project checked this session; a project change triggers one new check.
        /// </summary>
        private static string _checkedProject;

        /// <summary>Migrates the current project once per session; cheap no-op afterwards.</summary>
        public static void EnsureMigrated(StoryRegistry registry)
        {
            string project = ProjectFolderManager.CurrentProjectName;
            // No project loaded, or this project was already checked this session: nothing to do.
            if (string.IsNullOrEmpty(project) || project == _checkedProject)
            {
                return;
            }

            // Recorded before migrating, so a failed migration is not retried for this project in
            // the same session.
            _checkedProject = project;

            try
            {
                Migrate(registry);
            }
            catch (Exception ex)
            {
                // Never abort the load: a story that cannot be relaxed must still open.
                Debug.LogError($"[LegacyFlowMigrator] Migration failed (story left as loaded): {ex}");
            }
        }

        private static void Migrate(StoryRegistry registry)
        {
            // Group the elements by sheet once.
            var sheets = new Dictionary<string, List<Element>>();
            // Elements with no sheet id are never grouped and so never moved.
            foreach (Element el in registry.GetAllElementsEverywhere())
            {
                if (string.IsNullOrEmpty(el.sheetId))
                {
                    continue;
                }

                if (!sheets.TryGetValue(el.sheetId, out var bucket))
                {
                    sheets[el.sheetId] = bucket = new List<Element>();
                }

                bucket.Add(el);
            }

            var restacked = false;
            var count = 0;
            foreach (KeyValuePair<string, List<Element>> kvp in sheets)
            {
                if (!IsLegacySheet(kvp.Value))
                {
                    continue;
                }

                // The backup is taken just before the first legacy sheet is changed, so a run that
                // finds no legacy sheet leaves no backup file behind.
                if (!restacked)
                {
                    BackupOriginalPositions();
                    restacked = true; // one backup per run that actually touches the data
                }

                if (RestackSheet(kvp.Key, kvp.Value))
                {
                    count++;
                }
            }

            // Links are pruned only when at least one sheet was restacked.
            if (count > 0)
            {
                PruneStaleHomecomingLinks(registry);
                Debug.Log($"[LegacyFlowMigrator] Restacked {count} whiteboard-era sheet(s) for the writer view.");
            }
        }

        /// <summary>
        /// Deactivates homecoming links whose source element no longer connects to the
        /// link's destination.
        /// </summary>
        private static void PruneStaleHomecomingLinks(StoryRegistry registry)
        {
            CSVBank<HomecomingLinkData> links = BankManager.Instance?.HomecomingLinks;
            if (links == null)
            {
                return;
            }

            // Copied to a list first because deactivating a link while enumerating the active set
            // could change that set.
            foreach (HomecomingLinkData link in links.GetActive().ToList())
            {
                Element source = registry.GetElement(link.source_id);
                // A link whose source element is missing is left active; only a source that exists
                // and lacks the destination connection counts as stale.
                if (source == null || source.outgoingConnections.Contains(link.homecoming_id))
                {
                    continue; // the author still keeps this ending label
                }

                // Deactivated, not deleted: the row stays in the file.
                links.Deactivate(link.Id);
                Debug.Log($"[LegacyFlowMigrator] Deactivated stale homecoming link {link.source_id} → {link.homecoming_id} (not in the story's persisted canon).");
            }
        }

        /// <summary>
        /// True for the whiteboard-era layout: at least two elements, none of which has a
        /// writer column, the writer flag, or a branch tag.
        /// </summary>
        private static bool IsLegacySheet(List<Element> els)
        {
            // A sheet of zero or one element has nothing to spread, so it is never legacy.
            if (els.Count < 2)
            {
                return false;
            }

            foreach (Element el in els)
            {
                // Any single writer mark rules out the whole sheet.
                if (el.HasWriterY || el.writerX != 0f || !string.IsNullOrEmpty(el.branchId))
                {
                    return false; // the writer has touched this sheet — never rewrite it
                }
            }

            return true;
        }

        /// <summary>
        /// Copies <c>element_positions.csv</c> as it stands on disk to
        /// <c>element_positions.pre-writer.csv</c>, so the operator can restore it with a
        /// file copy. Never overwrites an existing backup.
        /// </summary>
        private static void BackupOriginalPositions()
        {
            try
            {
                string basePath = BankManager.Instance?.BasePath;
                if (string.IsNullOrEmpty(basePath))
                {
                    return;
                }

                string live = Path.Combine(basePath, "element_positions.csv");
                string backup = Path.Combine(basePath, "element_positions.pre-writer.csv");
                // An existing backup is kept, so repeated runs never replace the first copy with
                // an already migrated file.
                if (File.Exists(live) && !File.Exists(backup))
                {
                    File.Copy(live, backup);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LegacyFlowMigrator] Could not back up element_positions.csv: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------

        private static bool RestackSheet(string sheetId, List<Element> members)
        {
            // ToDictionary throws on a duplicate element id; Migrate catches that and leaves the
            // story as loaded.
            var byId = members.ToDictionary(e => e.id, e => e);

            // Outgoing connections within the sheet, ignoring the paired turn.
            var outs = new Dictionary<string, List<string>>();
            foreach (Element el in members)
            {
                // Only links to members of this sheet count, and the link to the paired turn is
                // dropped so the pair does not read as flow.
                outs[el.id] = el.outgoingConnections.Where(id => byId.ContainsKey(id) && id != el.pairedTurnId).ToList();
            }

            var incoming = new Dictionary<string, int>();
            foreach (List<string> targets in outs.Values)
            {
                foreach (string t in targets)
                {
                    incoming[t] = incoming.TryGetValue(t, out int n) ? n + 1 : 1;
                }
            }

            // Roots are Beginning elements and the destination halves of turns; a sheet with
            // neither is left untouched.
            List<Element> roots = members.Where(e => e.elementType == ElementType.Beginning || e.IsTurnDestinationHalf).ToList();
            if (roots.Count == 0)
            {
                return false;
            }

            // A Beginning wins; otherwise the turn destination with the highest turn number drives
            // the walk.
            Element primary = roots.FirstOrDefault(r => r.elementType == ElementType.Beginning)
                              ?? roots.OrderByDescending(r => Element.TurnIdNumber(r.id)).First();

            // The primary root drives the walk; the other roots follow in page order.
            var overdraw = new List<Element> { primary };
            overdraw.AddRange(roots.Where(r => r != primary).OrderBy(r => r.position.x));

            var order = new List<Element>();
            var branches = new Dictionary<string, List<Element>>();
            var seen = new HashSet<string>();
            foreach (Element root in overdraw)
            {
                Element current = root;
                // seen.Add fails for an element already placed, which stops the walk at cycles and
                // at elements shared by two roots.
                while (current != null && seen.Add(current.id))
                {
                    order.Add(current);
                    // A fork hands its branches to WalkForkBranches and continues from the merge
                    // node it returns, or stops when there is none.
                    current = current.IsFork
                        ? WalkForkBranches(current, byId, outs, incoming, branches, seen)
                        : NextOf(current, outs, byId);
                }
            }

            // Whatever the walk did not reach, except Case elements and branch members.
            foreach (Element el in members.OrderBy(m => m.position.x))
            {
                // Branch members are placed with their fork below, so they get no column of their
                // own here.
                if (!seen.Contains(el.id) && !el.IsCase
                    && !branches.Values.Any(b => b.Contains(el)))
                {
                    order.Add(el);
                }
            }

            float start = primary.position.x;
            // Columns are counted as gaps between the ordered elements.
            int columns = order.Count - 1;
            if (columns <= 0)
            {
                return false; // single element — nowhere to go
            }

            // The step leaves one spare gap, so the last element lands before start + XMax.
            // Example: 5 elements give 4 columns and dx = 20 / 5 = 4, placing x at start, +4, +8,
            // +12, +16.
            float dx = XMax / (columns + 1);
            for (var i = 0; i < order.Count; i++)
            {
                float x = start + i * dx;
                SetFlow(order[i], x);
                if (!order[i].IsFork)
                {
                    continue;
                }

                // Fork children share the fork's column; their branch chains are spread
                // within the column step and tagged with the child as their branch.
                List<string> children = outs[order[i].id]; // declared order = options order
                // The longest branch sets the row size, so all branches of one fork share the same
                // spacing.
                int rowSize = 1;
                foreach (string child in children)
                {
                    if (branches.TryGetValue(child, out List<Element> b) && b.Count > rowSize)
                    {
                        rowSize = b.Count;
                    }
                }

                foreach (string child in children)
                {
                    if (byId.TryGetValue(child, out Element childEl))
                    {
                        SetFlow(childEl, x);
                    }

                    if (branches.TryGetValue(child, out List<Element> lane))
                    {
                        for (var k = 0; k < lane.Count; k++)
                        {
                            // Lane steps stay strictly inside one column step. Example: dx = 4 and
                            // rowSize = 3 put the lane at x + 1, x + 2, x + 3.
                            SetFlow(lane[k], x + (k + 1) * dx / (rowSize + 1));
                            // The branch tag also marks this sheet as touched, so later runs treat
                            // it as not legacy.
                            lane[k].branchId = child;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Lays a fork's branch chains along the sheet. Children are walked in declared
        /// option order, each chain forwards until a merge node, a homecoming, a terminal
        /// element, or a dead end. Returns the merge node this fork's branches share.
        /// </summary>
        private static Element WalkForkBranches(
            Element fork,
            Dictionary<string, Element> byId,
            Dictionary<string, List<string>> outs,
            Dictionary<string, int> incoming,
            Dictionary<string, List<Element>> branches,
            HashSet<string> visited)
        {
            Element merge = null;

            foreach (string childId in outs[fork.id])
            {
                if (!byId.TryGetValue(childId, out Element opening))
                {
                    continue;
                }

                // The opening child is marked visited so no other walk claims it.
                visited.Add(childId);
                var seq = new List<Element>();
                Element current = NextOf(opening, outs, byId);
                while (current != null)
                {
                    // A Homecoming, or any element with more than one incoming link, ends the
                    // branch as a merge node; it is not added to the branch.
                    if (current.elementType == ElementType.Homecoming
                        || (incoming.TryGetValue(current.id, out int n) && n > 1))
                    {
                        // Only one merge node is kept per fork; a second, different one is logged
                        // and that branch stops there.
                        if (merge != null && merge.id != current.id)
                        {
                            Debug.LogWarning($"[LegacyFlowMigrator] Fork {fork.id}: branches merge at different nodes ({merge.id} vs {current.id}) — the cardinal model supports one merge per fork; verify this sheet.");
                            break;
                        }

                        merge = current;
                        break;
                    }

                    // Checked after the merge test, so an element reached by two branches is
                    // treated as a merge, not as a cycle.
                    if (!visited.Add(current.id))
                    {
                        break; // cycle safety — never walk a node twice
                    }

                    seq.Add(current);

                    // No advancing past a terminal element.
                    if (IsBranchTerminal(current))
                    {
                        break;
                    }

                    current = NextOf(current, outs, byId);
                }

                branches[childId] = seq;
            }

            return merge;
        }

        private static bool IsBranchTerminal(Element e)
        {
            return e.elementType == ElementType.EndOfChapter || e.elementType == ElementType.Turn;
        }

        private static Element NextOf(Element e, Dictionary<string, List<string>> outs, Dictionary<string, Element> byId)
        {
            // The first in-sheet target in declared order is the next element; the others are
            // reached only through fork handling.
            foreach (string targetId in outs[e.id])
            {
                if (byId.TryGetValue(targetId, out Element target))
                {
                    return target;
                }
            }

            return null;
        }

        private static void SetFlow(Element e, float x)
        {
            // Only x changes; y keeps its value.
            e.position = new Vector2(x, e.position.y);
        }
    }
}
