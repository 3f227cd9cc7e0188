/*
 * Moves the blackboard's sheet cards and wires the page's edit gestures. ApplyAutoLayout turns
 * sheet nodes and their live turn exits into BlackboardLayout input and sets each card's target in
 * _blackboardCardTargetPos. Cards shown elsewhere (_blackboardCardShownPos) glide there under
 * TickBlackboardGlide, and when no glide runs, TickBlackboardRepel springs overlapping cards
 * apart. Arrow drags go through UpdateHandleDrag and ResolveHandleDrop, which end in
 * CreateSheetFromExit or CommitTurn; CommitTurn pairs the turn's halves, notifies the registry and
 * rebuilds the filmstrip. Edits open one quiz at a time, guarded by CanOpenEditQuiz and
 * _editingElementId, and rebuild the page when they close; the helpers at the end make click
 * proxies and unclickable ink and solid images.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Input;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace MiroRo.Flow
{
    /// <summary>
    /// The blackboard's layout, glides and arrow drags; turning the page; editing through
    /// quizzes; and the small UI helpers the other pieces share.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        // ───────────────────────── BLACKBOARD LAYOUT ─────────────────────────

        /// <summary>
        /// Lays the cards out as a story map (BlackboardLayout), anchored to where they were, and
        /// starts a glide for each card whose place changed.
        /// </summary>
        private void ApplyAutoLayout(List<SheetNode> nodes)
        {
            // byId serves only to drop edges whose target sheet has no card on this board.
            if (nodes == null || nodes.Count == 0) return;
            var byId = new Dictionary<string, SheetNode>();
            foreach (SheetNode n in nodes) byId[n.sheetId] = n;
            var lnodes = new List<BlackboardLayout.Node>();
            foreach (SheetNode n in nodes)
                lnodes.Add(new BlackboardLayout.Node { Id = n.sheetId, Height = NodeBodyH(n) + 44f });
            var edges = new List<BlackboardLayout.Edge>();
            foreach (SheetNode n in nodes)
                foreach (SheetExit ex in n.exits)
                {
                    // Only live turns to another sheet on this board become edges; endings,
                    // continue-below exits, suspended turns and turns back to the same sheet do
                    // not constrain the layout.
                    if (ex.kind != SheetExitKind.Turn || ex.suspended || string.IsNullOrEmpty(ex.toSheetId)
                        || ex.toSheetId == n.sheetId || !byId.ContainsKey(ex.toSheetId)) continue;
                    // RowY comes from _blackboardExitRowY under the exit's ExitRowKey, or is 0
                    // when the exit has no entry there.
                    edges.Add(new BlackboardLayout.Edge
                    {
                        FromId = n.sheetId, ToId = ex.toSheetId,
                        RowY = _blackboardExitRowY.TryGetValue(ExitRowKey(n, ex), out float y) ? y : 0f,
                    });
                }
            // The previous targets anchor the new layout; when there are none yet, null is passed
            // instead of an empty map.
            var previous = new Dictionary<string, (float x, float y)>();
            foreach (var kv in _blackboardCardTargetPos) previous[kv.Key] = (kv.Value.x, kv.Value.y);
            var pos = BlackboardLayout.Compute(lnodes, edges, new BlackboardLayout.Config
            {
                CardWidth = BLACKBOARD_CARD_W,
                ColumnGap = FORK_TAB_ROOM + BLACKBOARD_POKE_LEN + 100f,
                RowGap = 60f,
                ComponentGap = 120f,
            }, previous.Count > 0 ? previous : null);

            // Every card with a computed place gets a new target; a card missing from the result
            // keeps its old target and shown position.
            foreach (SheetNode n in nodes)
            {
                if (!pos.TryGetValue(n.sheetId, out var p)) continue;
                var target = new Vector2(p.x, p.y);
                _blackboardCardTargetPos[n.sheetId] = target;
                // A card shown more than 1 unit from its target (squared distance over 1) starts a
                // glide from where it is seen; otherwise it snaps to the target and any glide it
                // had is dropped.
                if (_blackboardCardShownPos.TryGetValue(n.sheetId, out Vector2 shown) && (shown - target).sqrMagnitude > 1f)
                {
                    // Glides restart from where the card is seen, so a rebuild mid-glide doesn't jump.
                    _blackboardGlideFrom[n.sheetId] = shown;
                    _blackboardGlide[n.sheetId] = 0f;
                    n.blackboardPos = shown;
                }
                else
                {
                    _blackboardGlide.Remove(n.sheetId);
                    n.blackboardPos = target;
                    _blackboardCardShownPos[n.sheetId] = target;
                }
                // The RectTransform follows the node's place; a card without one only has its data
                // updated.
                if (_blackboardCardRT.TryGetValue(n.sheetId, out RectTransform rt) && rt != null)
                    rt.anchoredPosition = n.blackboardPos;
            }
        }

        /// <summary>A fresh board opens at reading size on the current sheet.</summary>
        private void PlaceBlackboardReadable(SheetGraph graph)
        {
            if (_blackboardNodes == null || _blackboardNodes.Count == 0) return;
            Vector2 focus = Vector2.zero;
            bool found = false;
            foreach (SheetNode n in _blackboardNodes)
                if (n.sheetId == _blackboardCurrentSheetId)
                {
                    // The target is preferred over blackboardPos, which may still be part-way
                    // through a glide.
                    focus = _blackboardCardTargetPos.TryGetValue(n.sheetId, out Vector2 t) ? t : n.blackboardPos;
                    found = true;
                    break;
                }
            // When the current sheet has no card, the first node becomes the focus.
            if (!found) focus = _blackboardNodes[0].blackboardPos;
            _blackboardNav.Zoom = 1f;
            _blackboardNav.Pan = BoardHome - focus;
            // Zoom and pan are set directly and any zoom glide is cancelled before
            // ApplyBlackboardNav applies them.
            BlackboardGestures.CancelZoomGlide();
            ApplyBlackboardNav();
        }

        /// <summary>Keeps some of the story in view however far the board is pushed.</summary>
        private void ClampBlackboardPan()
        {
            if (_blackboardNodes == null || _blackboardNodes.Count == 0 || _blackboardViewport == null) return;
            // Starts inverted, so the first card sets both corners.
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (SheetNode n in _blackboardNodes)
            {
                // Each card counts as its body half-height plus 22 above and below, and
                // FORK_TAB_ROOM to either side of its centre.
                float halfH = NodeBodyH(n) * 0.5f + 22f;
                min = Vector2.Min(min, n.blackboardPos - new Vector2(FORK_TAB_ROOM, halfH));
                max = Vector2.Max(max, n.blackboardPos + new Vector2(FORK_TAB_ROOM, halfH));
            }
            // The pan is clamped against these bounds at the current zoom, with half the
            // viewport's size and FORK_TAB_ROOM as margin.
            _blackboardNav.Pan = PanZoomGestures.ClampPanToBounds(_blackboardNav.Pan, _blackboardNav.Zoom,
                min, max, _blackboardViewport.rect.size * 0.5f, FORK_TAB_ROOM);
        }

        /// <summary>
        /// Keeps the node, the shown-position map and the card's RectTransform in step; glides and
        /// repel both move cards through here.
        /// </summary>
        private void SetCardShown(SheetNode n, Vector2 pos)
        {
            n.blackboardPos = pos;
            _blackboardCardShownPos[n.sheetId] = pos;
            if (_blackboardCardRT.TryGetValue(n.sheetId, out RectTransform rt) && rt != null) rt.anchoredPosition = pos;
        }

        /// <summary>Eases gliding cards to their layout places, redrawing the arrows that follow them.</summary>
        private void TickBlackboardGlide()
        {
            if (_blackboardGlide.Count == 0) return;
            if (_blackboardNodes == null) { _blackboardGlide.Clear(); return; }
            // The step is capped at GLIDE_MAX_STEP, so one long frame moves a card only part of
            // the way.
            float step = Mathf.Min(Time.unscaledDeltaTime, GLIDE_MAX_STEP);
            // Iterates a copy of the keys because entries are removed or rewritten inside the
            // loop.
            foreach (string id in new List<string>(_blackboardGlide.Keys))
            {
                SheetNode n = _blackboardNodes.Find(x => x.sheetId == id);
                // A glide whose card, target or start has gone is dropped without moving anything.
                if (n == null || !_blackboardCardTargetPos.TryGetValue(id, out Vector2 target)
                    || !_blackboardGlideFrom.TryGetValue(id, out Vector2 from))
                {
                    _blackboardGlide.Remove(id);
                    continue;
                }
                float t = _blackboardGlide[id] + step;
                // u runs from 0 to 1 over BLACKBOARD_GLIDE_S; halfway through, u is 0.5 and SCurve
                // shapes the blend between the start and target places.
                float u = Mathf.Clamp01(t / BLACKBOARD_GLIDE_S);
                SetCardShown(n, Vector2.LerpUnclamped(from, target, SCurve(u)));
                // The glide and its start are both dropped at the end; the card then sits exactly
                // on its target.
                if (u >= 1f) { _blackboardGlide.Remove(id); _blackboardGlideFrom.Remove(id); }
                else _blackboardGlide[id] = t;
            }
            // Arrows are repainted only when no arrow is being dragged.
            if (_blackboardDragHandle == null) PaintBlackboardArrows();
        }

        /// <summary>
        /// Cards that come to overlap (a card grown by a rebuild, one landing where another
        /// stands) push apart vertically, springing with a little damping.
        /// </summary>
        private void TickBlackboardRepel()
        {
            // Skipped while any glide runs, so repel and a glide never move cards in the same
            // frame.
            if (_blackboardNodes == null || _blackboardNodes.Count < 2 || _blackboardGlide.Count > 0) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, GLIDE_MAX_STEP);
            bool moved = false;
            for (int i = 0; i < _blackboardNodes.Count; i++)
                for (int j = i + 1; j < _blackboardNodes.Count; j++)
                {
                    SheetNode a = _blackboardNodes[i], b = _blackboardNodes[j];
                    Vector2 d = b.blackboardPos - a.blackboardPos;
                    float needX = BLACKBOARD_CARD_W + BLACKBOARD_REPEL_BUFFER;
                    float needY = (NodeBodyH(a) + NodeBodyH(b)) * 0.5f + 44f + BLACKBOARD_REPEL_BUFFER;
                    // Cards interact only when they overlap on both axes: closer than a card width
                    // plus the buffer across, and closer than half their heights plus 44 plus the
                    // buffer vertically.
                    if (Mathf.Abs(d.x) >= needX || Mathf.Abs(d.y) >= needY) continue;
                    float push = needY - Mathf.Abs(d.y);
                    // Overlaps under half a unit are left alone, so near-touching cards settle
                    // instead of jittering.
                    if (push < 0.5f) continue;
                    // The higher card (larger y) is pushed up and the other down; at equal y, b
                    // goes up.
                    Vector2 dir = d.y >= 0f ? Vector2.up : Vector2.down;
                    // Velocity builds with overlap depth: needY 200 against a gap of 150 gives
                    // push 50, and at dt 0.016 each card gains 8 units per frame, in opposite
                    // directions.
                    _blackboardRepelVel[b.sheetId] = (_blackboardRepelVel.TryGetValue(b.sheetId, out Vector2 vb) ? vb : Vector2.zero) + dir * push * 10f * dt;
                    _blackboardRepelVel[a.sheetId] = (_blackboardRepelVel.TryGetValue(a.sheetId, out Vector2 va) ? va : Vector2.zero) - dir * push * 10f * dt;
                }
            foreach (SheetNode n in _blackboardNodes)
            {
                if (!_blackboardRepelVel.TryGetValue(n.sheetId, out Vector2 v)) continue;
                // A velocity shorter than 0.1 is removed, ending that card's motion.
                if (v.sqrMagnitude < 0.01f) { _blackboardRepelVel.Remove(n.sheetId); continue; }
                SetCardShown(n, n.blackboardPos + v);
                // The target follows the pushed place, so a later layout anchors on where the card
                // now stands.
                _blackboardCardTargetPos[n.sheetId] = n.blackboardPos;
                // Velocity decays by 0.6 each frame: 8 becomes 4.8, then 2.88, until it drops
                // below 0.1.
                _blackboardRepelVel[n.sheetId] = v * 0.6f;
                moved = true;
            }
            if (moved && _blackboardDragHandle == null) PaintBlackboardArrows();
        }

        // ───────────────────────── ARROW DRAGS ─────────────────────────

        /// <summary>While an arrow is held: once it has moved, a loose arrow follows the pointer and the card under it lights.</summary>
        private void UpdateHandleDrag(Vector2 screenPos)
        {
            BlackboardHandle h = _blackboardDragHandle;
            if (h == null || _blackboardContent == null) return;
            if (!_blackboardHandleMoved)
            {
                // The pointer must move 6 pixels (36 squared) before the press counts as a drag;
                // PulseLedger is told once per drag, when that threshold is crossed.
                if ((screenPos - _blackboardDownScreen).sqrMagnitude < 36f) return;
                _blackboardHandleMoved = true;
                PulseLedger.Consume("drag an exit arrow");
            }
            // A null camera converts the screen point as for a screen-space overlay canvas.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent, screenPos, null, out Vector2 local)) return;
            // The dragged arrow is rebuilt from scratch on each move.
            if (_blackboardDragVisual != null) Destroy(_blackboardDragVisual);
            var go = new GameObject("DraggedArrow");
            go.transform.SetParent(_blackboardArrowLayer != null ? _blackboardArrowLayer : _blackboardContent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = h.fromPoint;
            // The arrow runs from the handle's start point to the pointer plus the grab offset,
            // drawn relative to fromPoint.
            AddRoundedArrow(rt, Vector2.zero, local + _blackboardHandleGrab - h.fromPoint, Palette.Blackboard.Ink, 3f);
            _blackboardDragVisual = go;
            SheetNode over = CardAtContentPoint(local);
            // The card under the pointer is lit unless it is the arrow's own sheet.
            SetBlackboardDropHighlight(over != null && over.sheetId != h.fromSheetId ? over.sheetId : null);
        }

        /// <summary>
        /// Letting go of an arrow: on its dashed "+" it turns the page onto a new sheet; on
        /// another sheet's card it leads there; anywhere else it springs back.
        /// </summary>
        private void ResolveHandleDrop(Vector2 screenPos)
        {
            BlackboardHandle h = _blackboardDragHandle;
            bool moved = _blackboardHandleMoved;
            // The drag state is cleared before any check, so every return below leaves no arrow
            // held.
            _blackboardDragHandle = null;
            _blackboardHandleMoved = false;
            if (_blackboardDragVisual != null) { Destroy(_blackboardDragVisual); _blackboardDragVisual = null; }
            SetBlackboardDropHighlight(null);
            if (h == null || _blackboardContent == null) return;
            // A press that never moved, or that ends off the board, only repaints the arrows.
            if (!moved || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent, screenPos, null, out Vector2 local))
            {
                PaintBlackboardArrows();
                return;
            }
            Vector2 tip = local + _blackboardHandleGrab;
            // The zone key is the departure turn's id, or "stub:" plus the sheet id for a sheet
            // whose stem has no turn yet.
            string key = h.departureTurnId ?? "stub:" + h.fromSheetId;
            if (_blackboardZoneRects.TryGetValue(key, out Rect zone))
            {
                // The zone is small; a drop near it counts.
                var roomy = new Rect(zone.x - 30f, zone.y - 30f, zone.width + 60f, zone.height + 60f);
                // The zone grows by 30 units on each side, and either the arrow's tip or the
                // pointer inside it counts.
                if (roomy.Contains(tip) || roomy.Contains(local))
                {
                    if (_dragHintKey == key) EndDragHint();
                    CreateSheetFromExit(h.departureTurnId, h.fromSheetId);
                    return;
                }
            }
            SheetNode target = CardAtContentPoint(local);
            if (target != null && target.sheetId != h.fromSheetId)
            {
                // The checkpoint comes before MintStemDeparture, so one undo removes both a minted
                // turn and its new link.
                UndoSystem.Instance?.Checkpoint("aim the arrow");
                // A handle with no turn gets one from the stem; if none can be made, nothing is
                // committed.
                string turnId = h.departureTurnId ?? MintStemDeparture(h.fromSheetId);
                if (!string.IsNullOrEmpty(turnId)) CommitTurn(turnId, target.sheetId, target.blackboardPos, false);
                return;
            }
            PaintBlackboardArrows();
        }

        /// <summary>
        /// Gives a turn its other half on <paramref name="toSheet"/>, or on a new sheet when it is
        /// null (whose card then glides in from <paramref name="spawn"/>). With
        /// <paramref name="centre"/> the page and the board go to that sheet.
        /// </summary>
        private void CommitTurn(string turnId, string toSheet, Vector2 spawn, bool centre)
        {
            // The stopwatch splits the commit into the timings that ArmMintWatch reports for a new
            // sheet.
            var clock = Stopwatch.StartNew();
            StoryRegistry reg = StoryRegistry.Instance;
            Element turn = reg?.GetElement(turnId);
            if (turn == null || turn.elementType != ElementType.Turn) return;
            Element dest = reg.GetElement(turn.pairedTurnId);
            // spliced records whether the turn already had a destination half before this call.
            bool spliced = dest != null;
            _mintCheckMs = clock.ElapsedMilliseconds;
            if (dest == null)
            {
                // A missing destination half is created 20 units right of the turn, and the two
                // halves are paired both ways.
                dest = reg.CreateElementAt(ElementType.Turn, new Vector2(turn.position.x + 20f, turn.position.y));
                if (dest == null) return;
                turn.pairedTurnId = dest.id;
                dest.pairedTurnId = turn.id;
            }
            else if (dest.sheetId != toSheet)
            {
                // The half leaving its sheet may have been that sheet's root.
                reg.HandRootOver(dest);
            }
            turn.suspended = false;
            // A null toSheet makes a new sheet named after the destination half: half "t42" lands
            // on "sheet_t42".
            string sheet = toSheet ?? "sheet_" + dest.id;
            dest.sheetId = sheet;
            dest.branchId = null;
            dest.parked = false;
            dest.suspended = false;
            if (toSheet == null)
            {
                dest.pageLoc = 0f;
                // Seeding the shown position at spawn makes ApplyAutoLayout glide the new card in
                // from there rather than placing it at once.
                _blackboardCardShownPos[sheet] = spawn;
            }
            else
            {
                SlideSheetMarkers(sheet, float.MinValue);
            }
            // The order is fixed: dirty flag, change notice, connections, bubbles, then turn
            // threads, before the filmstrip is rebuilt.
            reg.MarkDirty();
            long t = clock.ElapsedMilliseconds;
            reg.NotifyChanged();
            _mintNotifyMs = clock.ElapsedMilliseconds - t;
            t = clock.ElapsedMilliseconds;
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            _mintGraphMs = clock.ElapsedMilliseconds - t;
            t = clock.ElapsedMilliseconds;
            BubbleManager.Instance?.RecomputeBubbles();
            _mintBubbleMs = clock.ElapsedMilliseconds - t;
            TurnThreadRenderer.Instance?.RebuildThreads();
            PulseLedger.Consume(toSheet == null ? "turn the page onto a new sheet" : "aim an arrow at another sheet");
            long commitMs = clock.ElapsedMilliseconds;
            // The override is set before BuildFilmstrip, so the rebuilt board is centred on the
            // sheet just reached.
            if (centre) _blackboardSheetOverride = sheet;
            t = clock.ElapsedMilliseconds;
            BuildFilmstrip();
            _mintFilmMs = clock.ElapsedMilliseconds - t;
            if (centre) SmoothCenterBlackboardOn(sheet);
            Debug.Log($"[BlackboardDiag] CommitTurn {turn.id} -> {dest.id} on {sheet}");
            // Only a new sheet arms the mint watch, with the commit time and the filmstrip time
            // after it.
            if (toSheet == null) ArmMintWatch(commitMs, clock.ElapsedMilliseconds - commitMs, spliced);
        }

        /// <summary>A turn at the end of the sheet's stem that leads nowhere yet (a parked one is woken instead).</summary>
        private string MintStemDeparture(string sheetId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(sheetId)) return null;
            // Any stem turn counts, suspended or not; a suspended one is woken and reused rather
            // than a second one made.
            Element stemTurn = StemMarker(sheetId, ElementType.Turn, null);
            if (stemTurn != null)
            {
                stemTurn.suspended = false;
                return stemTurn.id;
            }
            Vector2 at = StemTail(sheetId);
            Element created = reg.CreateElementAt(ElementType.Turn, at);
            if (created == null) return null;
            // NotifyChanged is left to the caller; CommitTurn and SetStemEnding both send it after
            // this.
            created.sheetId = sheetId;
            reg.MarkDirty();
            return created.id;
        }

        /// <summary>The stem's end marker of a type on a sheet (a turn's source half only); suspended ones when asked.</summary>
        private static Element StemMarker(string sheetId, ElementType type, bool? suspended)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            foreach (Element e in reg?.GetElementsOnSheet(sheetId) ?? new List<Element>())
            {
                // The stem is the active elements with no branchId; for turns, only source halves
                // count.
                if (e == null || !e.IsActiveData || e.elementType != type || !string.IsNullOrEmpty(e.branchId)) continue;
                if (type == ElementType.Turn && e.IsTurnDestinationHalf) continue;
                if (suspended.HasValue && e.suspended != suspended.Value) continue;
                // The first match in GetElementsOnSheet order is returned; a null suspended
                // accepts either state.
                return e;
            }
            return null;
        }

        /// <summary>One step past the last thing on the sheet's stem, in its lane.</summary>
        private static Vector2 StemTail(string sheetId)
        {
            // Uses the stem's furthest element, riders excluded: elements at x 2 and at x 5 (y
            // 1.5) give (5 + WRITER_ELEMENT_FLOW_GAP, 1.5). On a tie the first one found sets the
            // lane.
            float maxFlow = float.MinValue, lane = 0f;
            foreach (Element e in StoryRegistry.Instance?.GetElementsOnSheet(sheetId) ?? new List<Element>())
            {
                if (e == null || !e.IsActiveData || !string.IsNullOrEmpty(e.branchId) || e.IsRider) continue;
                if (e.position.x > maxFlow) { maxFlow = e.position.x; lane = e.position.y; }
            }
            // An empty stem gives (WRITER_ELEMENT_FLOW_GAP, 0).
            return new Vector2((maxFlow > float.MinValue ? maxFlow : 0f) + WRITER_ELEMENT_FLOW_GAP, lane);
        }

        /// <summary>
        /// How the page's stem ends: with the chapter's end, or with a turn of the page. The
        /// other kind is parked so it can come back, as SetCaseLeaf does for a case.
        /// </summary>
        private void SetStemEnding(bool endOfChapter)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            string sheet = CurrentSheetId;
            if (reg == null || string.IsNullOrEmpty(sheet)) return;
            // The checkpoint is taken before either marker changes, so one undo restores both.
            UndoSystem.Instance?.Checkpoint("change the ending");
            Element eoc = StemMarker(sheet, ElementType.EndOfChapter, false);
            Element turn = StemMarker(sheet, ElementType.Turn, null);
            if (endOfChapter)
            {
                if (turn != null && !turn.suspended)
                {
                    // An uncommitted turn is removed outright; a committed one is parked so it can
                    // come back with its link.
                    if (turn.IsUncommittedTurn) reg.RemoveElement(turn.id);
                    else turn.suspended = true;
                }
                if (eoc == null)
                {
                    // A parked ending is woken in preference to making another; a new one goes at
                    // the stem's tail.
                    Element parked = StemMarker(sheet, ElementType.EndOfChapter, true);
                    if (parked != null) parked.suspended = false;
                    else if (reg.CreateElementAt(ElementType.EndOfChapter, StemTail(sheet)) is Element made) made.sheetId = sheet;
                }
            }
            else
            {
                // The ending is parked, not removed, and the stem's turn is woken or minted.
                if (eoc != null) eoc.suspended = true;
                if (turn != null) turn.suspended = false;
                else MintStemDeparture(sheet);
            }
            reg.MarkDirty();
            reg.NotifyChanged();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();
            Debug.Log($"[WriterView] Stem of {sheet} ends with {(endOfChapter ? "the end of the chapter" : "a turn of the page")}");
            BuildFilmstrip();
        }

        // ───────────────────────── EDITING ─────────────────────────

        /// <summary>True when nothing else holds the writer: no quiz, edit, pick or unit in hand.</summary>
        private bool CanOpenEditQuiz()
        {
            if (QuizRunner.Instance != null && QuizRunner.Instance.IsActive) return false;
            // An element being edited, a pending placement or a held crown case each block a new
            // quiz.
            return _editingElementId == null && string.IsNullOrEmpty(_pendingPlacementId) && _crownCaseId == null;
        }

        /// <summary>Opens the edit that suits the element: its words, its case or its question.</summary>
        private void BeginInlineEdit(string id)
        {
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return;
            // Cases and forks are checked before the type switch; other element types open
            // nothing.
            if (el.IsCase) { EditCaseViaQuiz(id); return; }
            if (el.IsFork) { EditForkPromptViaQuiz(id); return; }
            switch (el.elementType)
            {
                case ElementType.Dialogue: EditDialogueLine(id); break;
                case ElementType.Description: EditDescription(id); break;
                case ElementType.Action: EditActionViaQuiz(id); break;
            }
        }

        /// <summary>Leaves the edit in progress without changing anything.</summary>
        private void CancelInlineEdit()
        {
            string id = _editingElementId;
            // Cleared before Cancel, so the quiz's cancel callback finds nothing left to clear.
            _editingElementId = null;
            if (id != null && QuizRunner.Instance != null && QuizRunner.Instance.IsActive) QuizRunner.Instance.Cancel();
        }

        /// <summary>
        /// A one-question text quiz about one element. While it is open the element counts as
        /// being edited; <paramref name="apply"/> gets the trimmed answer, then the page is rebuilt.
        /// </summary>
        private void RunEditQuiz(string id, string title, string prompt, string current, QuizKind kind,
            Color accent, Action<string> apply, bool suggestCharacters = false)
        {
            if (QuizRunner.Instance == null || !CanOpenEditQuiz()) return;
            var quiz = new QuizDefinition
            {
                Title = title,
                AccentColor = accent,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep> { new QuizStep
                {
                    Id = "text", Prompt = prompt,
                    InputType = QuizInputType.Text, DisplayMode = QuizDisplayMode.Accordion,
                    DefaultValue = current ?? "", SuggestCharacters = suggestCharacters
                } }
            };
            // Set before Run, so CanOpenEditQuiz refuses a second quiz while this one is open.
            _editingElementId = id;
            QuizRunner.Instance.Run(quiz,
                answers =>
                {
                    _editingElementId = null;
                    // A missing answer ends the quiz with no change and no rebuild.
                    string answer = answers != null && answers.TryGetValue("text", out string a) ? a : null;
                    if (answer == null) return;
                    // apply gets the answer trimmed ("  Hi " becomes "Hi"); the page is rebuilt
                    // only while the writer view is active.
                    apply(answer.Trim());
                    StoryRegistry.Instance?.NotifyChanged();
                    if (IsActive) BuildFilmstrip();
                },
                () => { if (_editingElementId == id) _editingElementId = null; },
                kind, id);
        }

        private void EditDialogueLine(string id)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg?.GetElement(id) == null) return;
            RunEditQuiz(id, Loc.T("Dialogue"), Loc.T("What is said?"), reg.GetLocalizedText(id),
                QuizKind.DialogueText, Palette.Dialogue.Standard, answer =>
                {
                    // The checkpoint sits inside apply, so a cancelled quiz leaves no undo step.
                    UndoSystem.Instance?.Checkpoint("edit the line");
                    reg.SetLocalizedText(id, answer);
                    DialogueCollisionScanner.CheckAndResolve(id);
                    PulseLedger.Consume("edit a line of dialogue on the page");
                });
        }

        private void EditDialogueCharacter(string id)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg?.GetElement(id) == null) return;
            RunEditQuiz(id, Loc.T("Dialogue"), Loc.T("Who says it?"), reg.GetLanguageBankForElement(id)?.character,
                QuizKind.DialogueCharacter, Palette.Dialogue.Standard, answer =>
                {
                    // An answer that trims to nothing leaves the speaker unchanged.
                    if (answer.Length == 0) return;
                    UndoSystem.Instance?.Checkpoint("change who speaks");
                    // The text id is ensured first, so the per-language entries read below can
                    // exist.
                    reg.EnsureElementTextId(id);
                    // The speaker is the same person in every language.
                    foreach (string lang in BankManager.Instance.SupportedLanguages)
                    {
                        var entry = reg.GetLanguageBankForElement(id, lang);
                        // Languages with no entry for this element are skipped.
                        if (entry == null) continue;
                        entry.character = answer;
                        BankManager.Instance.GetLanguageBank(lang).Update(entry);
                    }
                    reg.MarkDirty();
                    // The new speaker is registered with the legend before the collision scan.
                    LegendCharacterScanner.EnsureRegistered(answer);
                    DialogueCollisionScanner.CheckAndResolve(id);
                    PulseLedger.Consume("change who speaks a line on the page");
                }, suggestCharacters: true);
        }

        private ElementCreator Creator => InputHandler.Instance?.ElementCreator;

        /// <summary>Rebuilds the page once the quiz an ElementCreator opened has closed.</summary>
        private IEnumerator RebuildWhenQuizCloses()
        {
            // Waits one frame before polling, then until no quiz is active.
            yield return null;
            while (QuizRunner.Instance != null && QuizRunner.Instance.IsActive) yield return null;
            if (IsActive) BuildFilmstrip();
        }

        private void RunCreatorQuiz(Action open)
        {
            if (Creator == null || !CanOpenEditQuiz()) return;
            // open runs first, then the coroutine watches for the quiz it started to close.
            open();
            StartCoroutine(RebuildWhenQuizCloses());
        }

        private void EditDescription(string id) => RunCreatorQuiz(() => Creator.OpenDescriptionQuiz(id));
        private void EditAnnouncement(string id) => RunCreatorQuiz(() => Creator.OpenActionAnnouncementQuiz(id));
        private void EditActionViaQuiz(string id) => RunCreatorQuiz(() => Creator.OpenActionQuiz(id));

        /// <summary>A receipt's paper: the element's own editor.</summary>
        private void OpenEditor(string id)
        {
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return;
            // Selects the element first; only actions, descriptions and dialogue open an editor
            // here.
            InputHandler.Instance?.SetSelection(id);
            switch (el.elementType)
            {
                case ElementType.Action: EditActionViaQuiz(id); break;
                case ElementType.Description: EditDescription(id); break;
                case ElementType.Dialogue: EditDialogueLine(id); break;
            }
        }

        private void EditCaseViaQuiz(string caseId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            Element c = reg?.GetElement(caseId);
            if (c == null || Creator == null || !CanOpenEditQuiz()) return;
            Element fork = reg.GetElement(c.forkId);
            // When the case's fork is gone, the fork type is derived from the case's own type.
            ElementType forkType = fork != null ? fork.elementType : ForkComputer.CaseTypeToForkType(c.elementType);
            // The fork's cases are normalized before the page is rebuilt.
            Creator.FillForkCase(caseId, forkType, () => { NormalizeForkCases(caseId); BuildFilmstrip(); }, null);
        }

        private void EditForkPromptViaQuiz(string forkId)
        {
            Element fork = StoryRegistry.Instance?.GetElement(forkId);
            if (fork == null || Creator == null || !CanOpenEditQuiz()) return;
            Creator.EditForkPrompt(forkId, fork.elementType, BuildFilmstrip);
        }

        private void EditCaseShowIf(string caseId)
        {
            if (Creator == null || !CanOpenEditQuiz()) return;
            Creator.RunShowIfQuiz(caseId, BuildFilmstrip);
        }

        private void EditCaseWeight(string caseId)
        {
            if (Creator == null || !CanOpenEditQuiz()) return;
            Creator.RunWeightQuiz(caseId, BuildFilmstrip);
        }

        /// <summary>
        /// Picks when a History Check case is checked among its siblings (the else always last).
        /// The order is the cases' height in the fork, so the chosen slot swaps heights.
        /// </summary>
        private void OpenCheckOrderQuiz(string caseId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            Element c = reg?.GetElement(caseId);
            if (c == null || string.IsNullOrEmpty(c.forkId) || QuizRunner.Instance == null || !CanOpenEditQuiz()) return;
            var order = new List<string>();
            // Else cases and missing elements are left out, so the else keeps last place; the rest
            // follow CasesOfFork's order.
            foreach (string id in ForkComputer.CasesOfFork(c.forkId))
                if (BankManager.Instance?.EvaluateCases?.Get(id)?.is_else != true && reg.GetElement(id) != null) order.Add(id);
            // There is nothing to order with fewer than two checkable cases.
            if (order.Count < 2 || !order.Contains(caseId)) return;
            var values = new string[order.Count];
            var labels = new string[order.Count];
            for (int i = 0; i < order.Count; i++) { values[i] = (i + 1).ToString(); labels[i] = OrdinalWord(i + 1); }
            var quiz = new QuizDefinition
            {
                Title = Loc.T("History Check"),
                AccentColor = Palette.GetTriple(ElementType.Evaluate).Standard,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep> { new QuizStep
                {
                    Id = "order", Prompt = Loc.T("When is this checked?"),
                    InputType = QuizInputType.Options, DisplayMode = QuizDisplayMode.Accordion,
                    Options = values, OptionLabels = labels, DefaultValue = (order.IndexOf(caseId) + 1).ToString()
                } }
            };
            QuizRunner.Instance.Run(quiz, answers =>
            {
                if (answers == null || !answers.TryGetValue("order", out string a) || !int.TryParse(a, out int slot)) return;
                // The slot is clamped into range: an answer of "9" among 3 cases moves the case to
                // the last slot.
                slot = Mathf.Clamp(slot, 1, order.Count) - 1;
                if (order.IndexOf(caseId) == slot) return;
                UndoSystem.Instance?.Checkpoint("change the check order");
                // The existing heights are kept and handed out in the new order. With [A,B,C] at
                // heights [10,20,30], moving C to slot 1 gives C 10, A 20, B 30.
                var heights = new List<float>();
                foreach (string id in order) heights.Add(reg.GetElement(id).position.y);
                order.Remove(caseId);
                order.Insert(slot, caseId);
                for (int i = 0; i < order.Count; i++)
                {
                    Element e = reg.GetElement(order[i]);
                    e.position = new Vector2(e.position.x, heights[i]);
                }
                reg.MarkDirty();
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
                BuildFilmstrip();
            }, () => { }, QuizKind.CheckOrder, caseId);
        }

        /// <summary>
        /// After a unit is created: lets the story settle a frame, seats it on the page when
        /// asked, rebuilds, then opens its words if it has none yet.
        /// </summary>
        private IEnumerator ThreadThenEdit(string id, bool stage)
        {
            yield return null;
            // Stops if the writer view closed during the wait.
            if (!IsActive) yield break;
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) yield break;
            // Only a unit without its own writer height is seated, and only when stage is set.
            if (stage && !el.HasWriterY)
            {
                float sheetFlow = _renderBubble != null && BubbleManager.Instance != null
                    ? BubbleManager.Instance.SheetSourceFlow(_renderBubble) : 0f;
                // Its top is its flow past the sheet's start times 60: x 3.5 with sheet flow 2
                // gives 90, and units before the sheet's start clamp to 0.
                SetWriterPos(id, _pendingWriterLeft, Mathf.Max(0f, el.position.x - sheetFlow) * 60f, true);
            }
            BuildFilmstrip();
            // Only dialogue and description open their words, and only when they have none.
            bool wordless = (el.elementType == ElementType.Dialogue || el.elementType == ElementType.Description)
                && string.IsNullOrWhiteSpace(StoryRegistry.Instance.GetLocalizedText(id));
            if (wordless) BeginInlineEdit(id);
        }

        /// <summary>A reader choice made at the caret: once filed in its fork, its first case opens.</summary>
        private IEnumerator EditNewChoice(string caseId) => OpenCaseWhenReady(caseId);

        /// <summary>Puts a newly made unit (or a deck) at the left edge the caret chose, at the row its flow reads at.</summary>
        private void ApplyPendingWriterPlacement(string id)
        {
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return;
            // A unit in a deck takes its place from the deck's anchor.
            Element anchor = DeckAnchor(el) ?? el;
            float sheetFlow = _renderBubble != null && BubbleManager.Instance != null
                ? BubbleManager.Instance.SheetSourceFlow(_renderBubble) : 0f;
            // The anchor's own writer height wins; otherwise its flow past the sheet's start times
            // 60.
            float top = anchor.HasWriterY ? anchor.writerY : Mathf.Max(0f, anchor.position.x - sheetFlow) * 60f;
            SetWriterPos(id, _pendingWriterLeft, top, true);
            // Reset after use, so a later placement without a caret starts at the left edge.
            _pendingWriterLeft = 0f;
        }

        /// <summary>The flow point halfway between the caret's neighbours, in the upstream's lane.</summary>
        private Vector2 ComputeInsertPosition(Caret caret)
        {
            float sheetFlow = BubbleManager.Instance != null && caret.Bubble != null
                ? BubbleManager.Instance.SheetSourceFlow(caret.Bubble) : 0f;
            float up = caret.Upstream != null ? caret.Upstream.position.x : sheetFlow;
            // With no downstream neighbour, down is two gaps past up, so the midpoint lands one
            // gap past up.
            float down = caret.Downstream != null ? caret.Downstream.position.x : up + 2f * WRITER_ELEMENT_FLOW_GAP;
            // Neighbours at 4 and 6 give 5; when down is not past up, the point is half a gap past
            // up.
            float x = down > up ? (up + down) * 0.5f : up + WRITER_ELEMENT_FLOW_GAP * 0.5f;
            Element lane = caret.Upstream ?? caret.Downstream;
            // Side effect: the unit's left edge is taken from the lane element for
            // ApplyPendingWriterPlacement.
            _pendingWriterLeft = LeftPxOf(lane);
            // The lane comes from the upstream, else the downstream, else the bubble's centre,
            // else 0.
            return new Vector2(x, lane != null ? lane.position.y : caret.Bubble != null ? caret.Bubble.center.y : 0f);
        }

        // ───────────────────────── UI HELPERS ─────────────────────────

        private static ClickProxy ProxyOn(GameObject go)
        {
            var p = go.GetComponent<ClickProxy>();
            // An existing proxy is reused, so several handlers accumulate on one component.
            return p != null ? p : go.AddComponent<ClickProxy>();
        }

        private static void AddClick(GameObject go, Action onClick)
        {
            if (go == null || onClick == null) return;
            ProxyOn(go).OnClick += onClick;
        }

        private static void AddClickPos(GameObject go, Action<Vector2> onClick)
        {
            if (go == null || onClick == null) return;
            ProxyOn(go).OnClickAt += onClick;
        }

        /// <summary>A click that opens an edit: ignored after a drag, and while anything else holds the writer.</summary>
        private void AddEditGesture(GameObject go, Action edit)
        {
            if (go == null || edit == null) return;
            ClickProxy p = ProxyOn(go);
            // IgnoreDrags keeps a drag from counting as a click.
            p.IgnoreDrags = true;
            p.OnClick += () =>
            {
                // Checked at click time, since an element drag or another quiz may have started
                // after the gesture was wired.
                if (_draggingElementId != null || !CanOpenEditQuiz()) return;
                edit();
            };
        }

        /// <summary>An ink mark: multiplied into the board when the shader is there.</summary>
        private static Image NewInkImage(Transform parent, string name, Color ink)
        {
            Image img = NewSolidImage(parent, name, ink);
            // Without the ink material the mark stays a plain solid image.
            if (InkMaterial != null) img.material = InkMaterial;
            return img;
        }

        private static Image NewSolidImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = color;
            // Unclickable, so these images never take clicks meant for what lies beneath.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>One straight ink stroke from <paramref name="from"/> to <paramref name="to"/>.</summary>
        private static void AddInkLine(RectTransform parent, Vector2 from, Vector2 to, float thickness, Color ink)
        {
            Vector2 delta = to - from;
            float len = delta.magnitude;
            // Strokes shorter than 0.01 are skipped.
            if (len < 0.01f) return;
            RectTransform r = NewInkImage(parent, "Edge", ink).rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(len, thickness);
            r.anchoredPosition = (from + to) * 0.5f;
            // The stroke is a rect centred between the ends and rotated to the line: (0,0) to
            // (0,10) gives length 10, centre (0,5) and 90 degrees.
            r.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        }

        private static void AddRectOutline(RectTransform parent, float thickness, Color color, bool ink)
        {
            // Each edge stretches along one side through its anchors, with zero extra length and
            // the given thickness across; the centre pivot makes it straddle the boundary, half
            // inside and half outside.
            void Edge(string n, Vector2 aMin, Vector2 aMax, Vector2 size)
            {
                Image img = ink ? NewInkImage(parent, n, color) : NewSolidImage(parent, n, color);
                RectTransform r = img.rectTransform;
                r.anchorMin = aMin; r.anchorMax = aMax;
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = size;
                r.anchoredPosition = Vector2.zero;
            }
            Edge("Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, thickness));
            Edge("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, thickness));
            Edge("Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(thickness, 0f));
            Edge("Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(thickness, 0f));
        }

        private static void AddInkRectOutline(RectTransform parent, float thickness, Color ink) => AddRectOutline(parent, thickness, ink, true);
        private static void AddSolidRectOutline(RectTransform parent, float thickness, Color color) => AddRectOutline(parent, thickness, color, false);
    }
}
