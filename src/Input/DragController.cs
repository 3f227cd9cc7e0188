/*
 * Turns mouse-down, mouse-move and mouse-up into moves of story elements on the canvas. A
 * mouse-down picks one kind of drag: the selected elements plus each selected case's branch, every
 * element of a clicked bubble, or a fork's members. It records each moved element's offset from
 * the cursor, and UpdateDrag places every element at cursor plus offset and forwards the position
 * to the card manager. While a drag is active, bubble and fork recomputation is suppressed;
 * EndDrag logs the drop, may reparent elements, recomputes and saves, and Reset lifts the
 * suppression and clears all drag state.
 */
using System;
using System.Collections.Generic;
using MiroRo.Analytics;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.Grid;
using UnityEngine;

namespace MiroRo.Input
{
    /// <summary>
    /// Owns drag-mode state and the drag preview registry. The View builds the context it needs
    /// and routes input here; the controller decides what the drag *is*. Push data, never a
    /// reference back up.
    /// </summary>
    public class DragController
    {
        /// <summary>
        /// Used without a null check by every drag path except HandleForkClickDown, so it must be
        /// set before input arrives.
        /// </summary>
        private StoryRegistry registry;
        /// <summary>
        /// Optional: every use is null-conditional, and ComputeSheetPush falls back to a fixed
        /// margin of 2 when it is missing.
        /// </summary>
        private CardManager cardManager;

        /// <summary>
        /// Only Element, Bubble and Fork make EndDrag and Reset touch the managers; None makes both
        /// skip that work.
        /// </summary>
        private DragMode dragMode = DragMode.None;
        public DragMode CurrentMode => dragMode;
        /// <summary>
        /// Keyed by element id; each value is the element position minus the cursor at mouse-down.
        /// For example, an element at (10,5) with the cursor at (8,2) gets (2,3); when the cursor
        /// reaches (20,20), UpdateDrag puts the element at (22,23).
        /// </summary>
        private Dictionary<string, Vector2> elementDragOffsets = new Dictionary<string, Vector2>();
        /// <summary>
        /// Set only by HandleBubbleClickDown and cleared only by Reset. It supplies the sheet's
        /// root for ComputeSheetPush and for the EndDrag log.
        /// </summary>
        private Bubble draggedBubble = null;
        /// <summary>
        /// The bubble's elements that existed in the registry at mouse-down; Bubble mode moves only
        /// these ids.
        /// </summary>
        private HashSet<string> bubbleDragElementIds = new HashSet<string>();

        public DragController(StoryRegistry registry, CardManager cardManager)
        {
            this.registry = registry;
            this.cardManager = cardManager;
        }

        /// <summary>
        /// Swaps the references without touching dragMode or the offsets, so a drag in progress
        /// continues against the new registry.
        /// </summary>
        public void RefreshDependencies(StoryRegistry registry, CardManager cardManager)
        {
            this.registry = registry;
            this.cardManager = cardManager;
        }

        /// <summary>Lets the view enter a drag mode without a mouse-down (fork banner drag).</summary>
        public void SetMode(DragMode mode)
        {
            // Changes only the mode: no offsets are recorded and no suppression or preview starts,
            // so UpdateDrag moves whatever elementDragOffsets already holds.
            dragMode = mode;
        }

        // MARK: - Mouse Down

        /// <summary>True for a choice fallback case: always rendered "Other Options…", never draggable.</summary>
        private static bool IsFallbackCase(Element el)
        {
            // A missing BankManager or bank record yields null, and the == true comparison turns
            // that into false, so such elements stay draggable.
            if (el == null) return false;
            if (el.elementType == ElementType.EvaluateCase)
                return BankManager.Instance?.EvaluateCases.Get(el.id)?.is_else == true;
            if (el.elementType == ElementType.ChoiceCase)
                return BankManager.Instance?.ChoiceCases.Get(el.id)?.is_skip == true;
            return false;
        }

        /// <summary>
        /// Returns true whenever an element lies under the cursor, even when no drag starts; on
        /// false, the selection and mode are left unchanged. It changes the caller's selection set
        /// in place.
        /// </summary>
        public bool HandleClickDown(Vector2 mouseWorld, bool cmdCtrlHeld, HashSet<string> selectedElementIds, Func<Vector2, Element> getElementAtPos)
        {
            Element elementAtPos = getElementAtPos(mouseWorld);
            if (elementAtPos != null)
            {
                // A Ctrl-click that removes the element still starts an Element drag, which moves
                // only the elements left in the selection.
                if (cmdCtrlHeld)
                {
                    if (selectedElementIds.Contains(elementAtPos.id))
                        selectedElementIds.Remove(elementAtPos.id);
                    else
                        selectedElementIds.Add(elementAtPos.id);
                }
                else
                {
                    // Clicking an element that is already selected keeps the whole
                    // multi-selection, so the group drags together; an unselected element replaces
                    // the selection.
                    if (!selectedElementIds.Contains(elementAtPos.id))
                    {
                        selectedElementIds.Clear();
                        selectedElementIds.Add(elementAtPos.id);
                    }
                }
                // Fallback cases render as OtherOptions banners and aren't draggable:
                // plain selection only — no drag, no branch-subtree drag.
                if (IsFallbackCase(elementAtPos))
                {
                    // dragMode is left as it was, so this click moves nothing.
                    BubbleManager.Instance?.SelectBubbleForElement(elementAtPos.id);
                    return true;
                }
                else
                {
                    dragMode = DragMode.Element;
                    BubbleManager.Instance?.SelectBubbleForElement(elementAtPos.id);

                    // Enter drag preview: freeze bubbles and forks on the flattened baseline.
                    if (BubbleManager.Instance != null)
                    {
                        // Suppression stays on until EndDrag or Reset clears it.
                        BubbleManager.Instance.SuppressRecomputation = true;
                        BubbleManager.Instance.BeginDragPreview();
                    }
                    if (ForkManager.Instance != null)
                    {
                        ForkManager.Instance.SuppressRecomputation = true;
                        ForkManager.Instance.BeginDragPreview();
                    }

                    // Calculate initial offsets for all selected elements.
                    elementDragOffsets.Clear();
                    // Ids missing from the registry get no offset, so they are not moved.
                    foreach (string id in selectedElementIds)
                    {
                        Element el = registry.GetElement(id);
                        if (el != null)
                            elementDragOffsets[id] = el.position - mouseWorld;
                    }
                    // Also move every case's content branch WITHOUT selecting it (selection stays
                    // the case alone), so the branch keeps its shape while dragged.
                    // CTRL-clicked multi-selection gets the same treatment.
                    foreach (string id in selectedElementIds)
                    {
                        // This pass runs after every selected element has an offset, so
                        // AddBranchSubtree's ContainsKey check skips selected elements, and a
                        // branch shared by two cases is added once.
                        Element caseEl = registry.GetElement(id);
                        if (caseEl != null && caseEl.IsCase)
                            AddBranchSubtree(caseEl, mouseWorld);
                    }

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walk a case's content branch on its own sheet, stopping after a Turn and skipping
        /// Homecoming elements.
        /// </summary>
        private void AddBranchSubtree(Element caseElement, Vector2 mouseWorld)
        {
            // Depth-first walk with an explicit stack; the offsets dictionary doubles as the
            // visited set, so cycles end. A Turn is moved but its successors are not, while a
            // Homecoming or an element on another sheet is skipped along with everything reachable
            // only through it. For example, case → A → Turn → B moves A and the Turn but not B.
            string sheetId = caseElement.sheetId;
            var stack = new Stack<string>();
            // The walk starts from the case's direct successors; the case itself already has an
            // offset from the selection loop.
            foreach (string cid in caseElement.outgoingConnections) stack.Push(cid);
            while (stack.Count > 0)
            {
                string id = stack.Pop();
                if (elementDragOffsets.ContainsKey(id)) continue;
                Element node = registry.GetElement(id);
                if (node == null || node.sheetId != sheetId || node.elementType == ElementType.Homecoming) continue;
                elementDragOffsets[id] = node.position - mouseWorld;
                if (node.elementType == ElementType.Turn) continue;
                foreach (string cid in node.outgoingConnections) stack.Push(cid);
            }
        }

        /// <summary>
        /// Returns false and changes nothing when there is no BubbleManager or no bubble under the
        /// cursor.
        /// </summary>
        public bool HandleBubbleClickDown(Vector2 mouseWorld)
        {
            if (BubbleManager.Instance == null)
                return false;

            Bubble clickedBubble = BubbleManager.Instance.GetBubbleAtPosition(mouseWorld);
            if (clickedBubble == null)
                return false;

            draggedBubble = clickedBubble;
            dragMode = DragMode.Bubble;

            if (BubbleManager.Instance != null)
                BubbleManager.Instance.SuppressRecomputation = true;
            if (ForkManager.Instance != null)
                ForkManager.Instance.SuppressRecomputation = true;

            // Both collections are rebuilt so that nothing from an earlier drag is moved.
            elementDragOffsets.Clear();
            bubbleDragElementIds.Clear();
            foreach (string id in clickedBubble.elementIds)
            {
                Element el = registry.GetElement(id);
                if (el != null)
                {
                    elementDragOffsets[id] = el.position - mouseWorld;
                    bubbleDragElementIds.Add(id);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns early, with the mode unchanged, on a missing registry, an empty id or a null
        /// member list.
        /// </summary>
        public void HandleForkClickDown(string forkEntityId, Vector2 mouseWorld)
        {
            if (registry == null || string.IsNullOrEmpty(forkEntityId)) return;
            var memberIds = ForkManager.Instance?.GetForkMemberIds(forkEntityId);
            if (memberIds == null) return;

            // Fork drags share Element mode's path in UpdateDrag but never reparent in EndDrag.
            dragMode = DragMode.Fork;
            if (BubbleManager.Instance != null)
            {
                BubbleManager.Instance.SuppressRecomputation = true;
                BubbleManager.Instance.BeginDragPreview();
            }
            if (ForkManager.Instance != null)
            {
                ForkManager.Instance.SuppressRecomputation = true;
                ForkManager.Instance.BeginDragPreview();
            }

            elementDragOffsets.Clear();
            foreach (string id in memberIds)
            {
                Element el = registry.GetElement(id);
                if (el != null)
                    elementDragOffsets[id] = el.position - mouseWorld;
            }
        }

        // MARK: - Mouse Drag

        public void UpdateDrag(Vector2 mouseWorld)
        {
            // In these modes every key in the offsets moves, including the branch subtrees added
            // by AddBranchSubtree.
            if (dragMode == DragMode.Element || dragMode == DragMode.Fork)
            {
                foreach (var (id, offset) in elementDragOffsets)
                {
                    Element el = registry.GetElement(id);
                    if (el != null)
                    {
                        el.position = mouseWorld + offset;
                        cardManager?.UpdateCardPosition(id, el.position);
                    }
                }
            }
            else if (dragMode == DragMode.Bubble)
            {
                // Three passes: place the elements, apply the sheet push, then update the cards,
                // so each card is moved once, to its final position.
                foreach (string id in bubbleDragElementIds)
                {
                    Element el = registry.GetElement(id);
                    if (el != null && elementDragOffsets.TryGetValue(id, out Vector2 offset))
                        el.position = mouseWorld + offset;
                }

                // Sheet-bubble push-away: if the dragged sheet now overlaps another sheet,
                // shift the whole dragged sheet out along the shallowest axis.
                Vector2 push = ComputeSheetPush();
                // A zero push means no overlap, so the positions stay exactly cursor plus offset.
                if (push != Vector2.zero)
                {
                    foreach (string id in bubbleDragElementIds)
                    {
                        Element el = registry.GetElement(id);
                        if (el != null)
                            el.position += push;
                    }
                }

                foreach (string id in bubbleDragElementIds)
                {
                    Element el = registry.GetElement(id);
                    if (el != null)
                        cardManager?.UpdateCardPosition(id, el.position);
                }
            }
        }

        /// <summary>
        /// dragMode and the offsets are left set afterwards; Reset clears them.
        /// </summary>
        public void EndDrag(Vector2 mouseWorld)
        {
            // Log each dropped element and move it to the sheet it lands over
            if (dragMode == DragMode.Element)
            {
                // Each element is tested at its own position, so a multi-selection dropped across
                // two sheets can split between them.
                foreach (var (id, offset) in elementDragOffsets)
                {
                    Element el = registry.GetElement(id);
                    if (el != null)
                    {
                        Bubble dropTarget = BubbleManager.Instance?.GetBubbleAtPosition(el.position);
                        // Reparenting happens only over a bubble whose sheet differs; a drop on
                        // empty canvas keeps the element's current sheet.
                        bool reparent = dropTarget != null && dropTarget.syntheticSheetId != el.sheetId;
                        PulseLedger.Note($"drag end {el.id} → ({el.position.x:0.0},{el.position.y:0.0}) over {(dropTarget != null ? dropTarget.syntheticSheetId : "empty")}{(reparent ? " (reparenting)" : "")}");
                        if (reparent)
                        {
                            registry.SetElementSheet(el.id, dropTarget.syntheticSheetId);
                        }
                    }
                }
            }
            else if (dragMode == DragMode.Fork || dragMode == DragMode.Bubble)
            {
                // Log the fork/bubble root too; these drags never reparent.
                string rootId = draggedBubble?.rootId;
                // Without a bubble root, such as in a fork drag, the first key the dictionary
                // enumerates serves as the logged root.
                if (string.IsNullOrEmpty(rootId))
                    foreach (string id in elementDragOffsets.Keys) { rootId = id; break; }
                Element rootEl = string.IsNullOrEmpty(rootId) ? null : registry.GetElement(rootId);
                if (rootEl != null)
                {
                    Bubble drop = BubbleManager.Instance?.GetBubbleAtPosition(rootEl.position);
                    PulseLedger.Note($"drag {dragMode} {rootId} → ({rootEl.position.x:0.0},{rootEl.position.y:0.0}) over {(drop != null ? drop.syntheticSheetId : "empty")} (no reparent)");
                }
            }

            // With mode None nothing is recomputed or saved.
            if (dragMode == DragMode.Element || dragMode == DragMode.Bubble || dragMode == DragMode.Fork)
            {
                // Exit drag preview: expand forks first (they read bubble chip positions),
                // then bubbles, recomputing on final positions.
                if (ForkManager.Instance != null)
                {
                    ForkManager.Instance.EndDragPreview();
                    // Suppression is lifted before RecomputeForks; otherwise the recompute would
                    // run while recomputation is still suppressed.
                    ForkManager.Instance.SuppressRecomputation = false;
                    ForkManager.Instance.RecomputeForks();
                }
                if (BubbleManager.Instance != null)
                {
                    BubbleManager.Instance.EndDragPreview();
                    BubbleManager.Instance.SuppressRecomputation = false;
                    BubbleManager.Instance.RecomputeBubbles();
                }

                // Schedule the batched bank save, then save the registry.
                BankManagerBehaviour.Instance?.ScheduleSave();
                // Runs on every real drag end, even when no element changed sheet.
                registry.Save();
            }
        }

        /// <summary>
        /// The vector the dragged sheet must travel so it clears every other sheet, mid-drag.
        /// Bounds + extents are laid out from the *moved* element positions against the other
        /// sheets' bubbles (computed each frame). Accumulates the push along one axis per
        /// colliding sheet.
        /// </summary>
        private Vector2 ComputeSheetPush()
        {
            // Returns zero when no bubble is being dragged, so Bubble mode then leaves the
            // positions unshifted.
            BubbleManager bm = BubbleManager.Instance;
            if (bm == null || draggedBubble == null) return Vector2.zero;

            // Axis-aligned box around the moved element positions, which are read after this
            // frame's placement.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (string id in bubbleDragElementIds)
            {
                Element el = registry.GetElement(id);
                if (el == null) continue;
                Vector2 p = el.position;
                if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x;
                if (p.y < minY) minY = p.y; if (p.y > maxY) maxY = p.y;
            }
            // Margins pad the box beyond the element positions. For example, with CardWidth 1,
            // colHalf is 2 and rowHalf is 3; elements spanning x 0..10 and y 0..4 give center
            // (5,2) and extents (7,5).
            float colHalf = cardManager != null ? cardManager.CardWidth * 2f : 2f;
            float rowHalf = colHalf * 1.5f;
            Vector2 center = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
            Vector2 extents = new Vector2((maxX - minX) / 2f + colHalf, (maxY - minY) / 2f + rowHalf);

            Vector2 accum = Vector2.zero;
            foreach (Bubble other in bm.GetAllBubbles())
            {
                // The dragged sheet's own bubble is matched by rootId and never pushes against
                // itself.
                if (other.rootId == draggedBubble.rootId) continue;
                // The center is offset by the push gathered so far, so each later sheet is tested
                // at the already-shifted position. For example, extents 7 and 4 with centers 5 and
                // 14 give overlapX = 11 − 9 = 2.
                float overlapX = (extents.x + other.extents.x) - Mathf.Abs(center.x + accum.x - other.center.x);
                float overlapY = (extents.y + other.extents.y) - Mathf.Abs(center.y + accum.y - other.center.y);
                // An overlap of exactly zero, where the edges touch, counts as clear.
                if (overlapX <= 0f || overlapY <= 0f) continue;
                // The smaller overlap is resolved; a tie goes to y. Continuing the example with
                // overlapY 6, x moves by Sign(5 − 14) × 2 = −2.
                if (overlapX < overlapY)
                {
                    // Unity's Mathf.Sign returns 1 for zero, so coincident centers push in the
                    // positive direction.
                    float dir = Mathf.Sign(center.x + accum.x - other.center.x);
                    accum.x += dir * overlapX;
                }
                else
                {
                    float dir = Mathf.Sign(center.y + accum.y - other.center.y);
                    accum.y += dir * overlapY;
                }
            }
            // Each other bubble is tested once, in the order GetAllBubbles returns them.
            return accum;
        }

        /// <summary>
        /// Ends the previews and lifts suppression without recomputing or saving, then clears the
        /// mode and all drag data whatever the mode was.
        /// </summary>
        public void Reset()
        {
            if (dragMode == DragMode.Element || dragMode == DragMode.Bubble || dragMode == DragMode.Fork)
            {
                if (BubbleManager.Instance != null)
                {
                    BubbleManager.Instance.EndDragPreview();
                    BubbleManager.Instance.SuppressRecomputation = false;
                }
                if (ForkManager.Instance != null)
                {
                    ForkManager.Instance.EndDragPreview();
                    ForkManager.Instance.SuppressRecomputation = false;
                }
            }

            dragMode = DragMode.None;
            elementDragOffsets.Clear();
            draggedBubble = null;
            bubbleDragElementIds.Clear();
        }
    }
}
