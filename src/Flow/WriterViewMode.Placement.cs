/*
 * Drives placement and movement of story elements on the writer page, both from public Drive*
 * entry points and from clicks, quiz results and drags. A pending placement is the shared state:
 * _pendingPlacementId names the element, _pendingIsMove says whether it already existed, and
 * UpdatePlacementOverlay keeps a click-catching overlay alive while that id is set. PlacePendingAt
 * turns a screen point into page pixels, flow position and sheet before clearing the pending
 * state. Drags that hover a blackboard card long enough carry the dragged unit onto that sheet. A
 * separate crown pick mode waits for a click on a CrownTarget and reports its id through
 * callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Grid;
using MiroRo.Input;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.Flow {
    public partial class WriterViewMode : MonoBehaviour {
        public void DriveDropUnitAt(string id, float leftPx, float topPx) {
            StoryRegistry reg = StoryRegistry.Instance;
            Element el = reg?.GetElement(id);
            if (el == null) { Debug.LogWarning("[WriterView] DriveDropUnitAt: no element " + id); return; }
            StructureTrail.Dropped(id);
            // The offset is taken from the element's position before SetWriterPos moves it, so
            // every rider shifts by the same amount. Example: element at (100,200) dropped at
            // (130,180) gives (30,-20), and a rider at (50,300) lands at (80,280).
            float rideDx = leftPx - LeftPxOf(el);
            float rideDy = topPx - TopPxOf(el);
            bool toBoard = IsContentOnSheet(id, leftPx, topPx);
            SetWriterPos(id, leftPx, topPx, toBoard);
            List<string> riders = RidingMembersFor(id);
            if (riders != null) {
                foreach (string memberId in riders) {
                    Element m = reg.GetElement(memberId);
                    if (m != null) SetWriterPos(memberId, LeftPxOf(m) + rideDx, TopPxOf(m) + rideDy, toBoard);
                }
            }
            // Landing on the sheet adopts the unit onto it, and landing off it stamps the assembly
            // as parked; riders share the same toBoard value as the dropped unit.
            if (toBoard) AdoptOntoCurrentSheet(id);
            StampParkedAssembly(id, !toBoard);
            RiderSeating.Reconcile();
            BuildFilmstrip();
            Element now = reg.GetElement(id);
            Debug.Log($"[WriterView] DriveDropUnitAt {id} -> ({leftPx:0.#},{topPx:0.#}) onPage={toBoard} "
                + $"sheet={now?.sheetId} parked={now?.parked} chapter={reg.ChapterOf(id)} flow={now?.position.x:0.##}");
        }

        public void DriveEnterChapter(string chapterId, string sheetId = null) => DiveIntoChapter(chapterId, sheetId);
        public bool DriveChapterRow(string elementId) => _chaptersBoard?.DriveClickRow(elementId) ?? false;
        public void DriveDumpChapters() => _chaptersBoard?.DriveDumpBoard();

        public void DriveAddContentToFork() {
            foreach (var kvp in _deckCards) {
                Element anchor = StoryRegistry.Instance?.GetElement(kvp.Key);
                if (anchor == null) continue;
                // Only the first deck whose anchor resolves is used; every path inside the loop
                // returns, so later decks are never tried.
                string caseId = SelectedCaseId(anchor);
                Element front = StoryRegistry.Instance?.GetElement(caseId);
                if (front == null) { Debug.LogWarning("[WriterView] DriveAddContent: no front case"); return; }
                // Falls back to 60 px per unit of pageLoc when the case has no writer Y; the new
                // content goes 68 + 24 px below the case top, so a case at 120 puts it at 212.
                float caseTop = front.HasWriterY ? front.writerY : front.pageLoc * 60f;
                var created = StoryRegistry.Instance.CreateElementAt(ElementType.Description,
                    new Vector2(front.position.x, front.position.y));
                if (created == null) return;
                created.sheetId = front.sheetId;
                created.branchId = caseId;
                created.writerX = 24f;
                created.writerY = caseTop + 68f + 24f;
                BuildFilmstrip();
                Debug.Log($"[WriterView] DriveAddContent: {created.id} on case {caseId}");
                return;
            }
            Debug.LogWarning("[WriterView] DriveAddContent: no deck");
        }

        public void DriveBlackboardNav(float panX, float panY, float zoom) {
            _blackboardNav.Pan = new Vector2(panX, panY);
            // Only zoom is clamped to the nav limits; pan is taken as given.
            _blackboardNav.Zoom = Mathf.Clamp(zoom, _blackboardNav.MinZoom, _blackboardNav.MaxZoom);
            ApplyBlackboardNav();
            Debug.Log($"[WriterView] DriveBlackboardNav pan=({panX},{panY}) zoom={_blackboardNav.Zoom:0.##}");
        }

        public void DrivePlaceAt(float leftPx, float topPx) {
            if (_pageStage == null || _renderBubble == null) { Debug.LogWarning("[WriterView] DrivePlaceAt: no page"); return; }
            // Created far off the page so the element exists for the preview before it has a real
            // position.
            Element created = StoryRegistry.Instance?.CreateElementAt(ElementType.Dialogue, new Vector2(-9999f, -9999f));
            if (created == null) { Debug.LogWarning("[WriterView] DrivePlaceAt: create failed"); return; }
            _pendingPlacementId = created.id;
            BuildPlacementPreview(created.id);
            float ghostH = _placementPreview != null ? _placementPreview.rect.height : 0f;
            float ghostTop = topPx;
            // Page pixels map to stage-local space with x offset by 360 and y flipped around 600;
            // PlacePendingAt applies the inverse. Example: (400,200) becomes local (40,400) and
            // comes back as cx 400, cy 200.
            Vector3 local = new Vector3(leftPx - 360f, 600f - topPx, 0f);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, _pageStage.TransformPoint(local));
            // Runs the same path a real click on the placement overlay would, so the logged drop
            // compares the preview's top with where the element actually landed.
            PlacePendingAt(_renderBubble, _pageStage, screen);
            Element landed = StoryRegistry.Instance?.GetElement(created.id);
            float landedTop = landed != null ? TopPxOf(landed) : float.NaN;
            Debug.Log($"[WriterView] DrivePlaceAt: {created.id} click=({leftPx},{topPx}) ghostH={ghostH:0.#} "
                + $"ghostTop={ghostTop:0.#} landedTop={landedTop:0.#} drop={landedTop - ghostTop:0.#} "
                + $"branch='{landed?.branchId}' pageLoc={landed?.pageLoc:0.###} writerY={landed?.writerY:0.#}");
        }

        public void DriveAddStemContent(float pageLoc) {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || _renderBubble == null) return;
            float sheetFlow = BubbleManager.Instance != null ? BubbleManager.Instance.SheetSourceFlow(_renderBubble) : 0f;
            // Flow position is the sheet's source flow plus pageLoc, and writerY uses 60 px per
            // pageLoc unit, so pageLoc 3 gives writerY 180.
            var created = reg.CreateElementAt(ElementType.Description, new Vector2(sheetFlow + pageLoc, 0f));
            if (created == null) return;
            created.sheetId = _renderBubble.syntheticSheetId;
            created.pageLoc = pageLoc;
            created.writerX = 220f;
            created.writerY = pageLoc * 60f;
            BuildFilmstrip();
            Debug.Log($"[WriterView] DriveAddStemContent: {created.id} at pageLoc {pageLoc}");
        }

        public void DriveGoToSheet(string sheetId) => NavigateToSheet(sheetId);
        public void DriveDeleteSheet(string sheetId) {
            // Only sheets already listed in _blackboardDismissible can be deleted here; any other
            // id is refused with a warning.
            if (!_blackboardDismissible.Contains(sheetId)) {
                Debug.LogWarning($"[WriterView] DriveDeleteSheet: {sheetId} isn't offering the word (it has content, something parked on it, or it's the last sheet)");
                return;
            }
            DeleteSheet(sheetId);
            Debug.Log($"[WriterView] DriveDeleteSheet {sheetId}: done");
        }

        public void DriveLingerToSheet(string id, string sheetId) {
            if (!_unitRT.TryGetValue(id, out RectTransform rt) || rt == null) {
                Debug.LogWarning($"[WriterView] DriveLingerToSheet: '{id}' isn't drawn on this page"); return;
            }
            var drag = rt.GetComponent<WriterDraggable>();
            if (drag == null) { Debug.LogWarning($"[WriterView] DriveLingerToSheet: '{id}' has no drag handle"); return; }
            // Sets the drag fields as a live drag would, because CarryDragToSheet and the hover
            // logic read them; they are cleared again after logging.
            _draggingElementId = id;
            _dragCarry = drag;
            CarryDragToSheet(drag, sheetId);
            bool alive = drag != null && drag.Target != null;
            RectTransform wantStage = _pageStage != null ? _pageStage : _stage;
            Debug.Log($"[WriterView] DriveLingerToSheet {id} -> {sheetId}: alive={alive}"
                + $" onNewStage={alive && drag.Target.parent == wantStage}"
                + $" stageRetargeted={alive && drag.Stage == wantStage}"
                + $" registered={_unitRT.ContainsKey(id)} tape={_unitTape.ContainsKey(id)}"
                + $" deck={_deckCards.ContainsKey(id)} showing={_blackboardSheetOverride}");
            _draggingElementId = null;
            _dragCarry = null;
        }

        public void DriveSetLeafMode(int mode) {
            foreach (var kvp in _deckCards) {
                Element anchor = StoryRegistry.Instance?.GetElement(kvp.Key);
                if (anchor == null) continue;
                string caseId = SelectedCaseId(anchor);
                // A missing selected case ends the call without the no-deck warning.
                if (caseId == null) return;
                SetCaseLeaf(caseId, mode);
                Debug.Log($"[WriterView] DriveSetLeafMode: case {caseId} -> mode={mode}");
                return;
            }
            Debug.LogWarning("[WriterView] DriveSetLeafMode: no deck");
        }

        public void DriveSetStemEnding(bool endOfChapter) => SetStemEnding(endOfChapter);

        public void DriveToggleLeafTurn() {
            foreach (var kvp in _deckCards) {
                Element anchor = StoryRegistry.Instance?.GetElement(kvp.Key);
                if (anchor == null) continue;
                string caseId = SelectedCaseId(anchor);
                if (caseId == null) return;
                // Flips the current turn setting of the selected case and rebuilds the filmstrip
                // so the change shows.
                bool turns = !LeafTurnsToNewPage(caseId);
                SetCaseTurns(caseId, turns);
                BuildFilmstrip();
                Debug.Log($"[WriterView] DriveToggleLeafTurn: case {caseId} -> turns={turns}");
                return;
            }
            Debug.LogWarning("[WriterView] DriveToggleLeafTurn: no deck");
        }

        public void DriveCycleFork() {
            foreach (var kvp in _deckCards) {
                Element f = StoryRegistry.Instance?.GetElement(kvp.Key);
                if (f == null) continue;
                OnCycleBandClicked(f);
                Debug.Log($"[WriterView] DriveCycleFork: {kvp.Key}");
                return;
            }
            Debug.LogWarning("[WriterView] DriveCycleFork: no deck to cycle");
        }

        private void CreateViaQuiz(ElementType type) {
            if (InputHandler.Instance == null || _renderBubble == null) return;
            // Cancelling first removes any element still waiting to be placed before the quiz
            // starts a new one.
            CancelPendingPlacement();
            InputHandler.Instance.SetPendingElementType(type);
            StartCoroutine(PlaceAfterQuiz(_renderBubble));
        }

        private IEnumerator PlaceAfterQuiz(Bubble bubble) {
            var runner = QuizRunner.Instance;
            int guard = 0;
            // First waits for the quiz runner to appear and become active, giving up after
            // PAGE_TEXT_WIDTH_COLS frames so the coroutine cannot spin forever if no quiz opens.
            while ((runner == null || !runner.IsActive) && guard++ < PAGE_TEXT_WIDTH_COLS) {
                yield return null;
                runner = QuizRunner.Instance;
            }
            while (runner != null && (runner.IsActive || InputHandler.Instance?.ElementCreator?.IsAuthoringFork == true)) yield return null;
            // Stops if the view is no longer active by the time the quiz ends.
            if (!IsActive) yield break;
            string placed = InputHandler.Instance?.ElementCreator?.ConsumeCommittedPlacement();
            if (string.IsNullOrEmpty(placed)) yield break;
            // Extra fork cases are kept so CancelPendingPlacement can remove them with the main
            // element.
            _pendingForkExtras = InputHandler.Instance?.ElementCreator?.ConsumeForkExtraCases() ?? new List<string>();
            _pendingPlacementId = placed;
            // Setting the pending id before UpdatePlacementOverlay creates the overlay that
            // catches the next page click.
            UpdatePlacementOverlay();
            BuildPlacementPreview(placed);
        }

        /// <summary>
        /// Finishes a pending placement at a screen point; requireInBounds lets callers skip the
        /// page box check.
        /// </summary>
        private void PlacePendingAt(Bubble bubble, RectTransform stageRt, Vector2 screenPos, bool requireInBounds = true) {
            string placedId = _pendingPlacementId;
            Element el = StoryRegistry.Instance?.GetElement(placedId);
            if (el == null) { CancelPendingPlacement(); return; }

            RectTransformUtility.ScreenPointToLocalPointInRectangle(stageRt, screenPos, null, out Vector2 local);
            float cy = 600f - local.y;
            float cx = local.x + 360f;
            // An out-of-bounds click returns without clearing the pending state, so the user can
            // click again.
            if (requireInBounds && !PlacementInBounds(cx, cy)) { return; }

            bool midHand = _pendingIsMove;
            // The undo checkpoint is taken before any field of the moved element changes.
            if (midHand) UndoSystem.Instance?.Checkpoint("move");
            // Fork cases are raised by 68 px, the same offset DriveAddContentToFork adds below a
            // case top.
            if (IsForkCase(el.elementType)) cy -= 68f;
            float contentCenterX = PendingContentCenterX(el);
            // Pending state is cleared before the element is updated and any coroutine starts, so
            // a later click cannot place the same element twice.
            _pendingPlacementId = null; _pendingIsMove = false;
            DestroyPlacementPreview();
            UpdatePlacementOverlay();

            float sheetFlow = BubbleManager.Instance != null ? BubbleManager.Instance.SheetSourceFlow(bubble) : 0f;
            // cy is converted to flow at 60 px per unit and clamped; with sheetFlow 10 and cy 120
            // the unclamped value is 12, giving pageLoc 2 if unchanged.
            float px = ClampToCanon(sheetFlow + cy / 60f, bubble, out float writerY);
            el.position = new Vector2(px, writerY);
            el.pageLoc = Mathf.Max(0f, px - sheetFlow);
            float left = local.x + 360f;
            // writerX stores the left edge, so the content's centre offset is subtracted from the
            // click x.
            el.writerX = left - contentCenterX;
            el.sheetId = bubble.syntheticSheetId;
            // Non-fork elements take their branch from whatever claims the clicked point; fork
            // cases keep the branch they already have.
            if (!IsForkCase(el.elementType)) el.branchId = BranchClaimAt(left, cy, placedId);
            el.writerY = cy;
            CardManager.Instance?.RebuildVisuals();

            // Moves only restore assembly state and redraw; new fork cases finish their quiz
            // placement, and other new elements go on to threading and editing.
            if (midHand) {
                StampParkedAssembly(placedId, parked: false);
                RiderSeating.Reconcile();
                BuildFilmstrip();
            } else if (IsForkCase(el.elementType)) {
                StartCoroutine(FinishForkQuizPlacement(placedId));
            } else {
                StartCoroutine(ThreadThenEdit(placedId, stage: false));
            }
        }

        private void ArmMovePlacement(string id, System.Action rebuild) {
            // Cancels whatever was pending before arming the move, so an unplaced new element is
            // removed first.
            CancelPendingPlacement();
            _pendingPlacementId = id;
            _pendingIsMove = true;
            rebuild?.Invoke();
            // The rebuild callback may already have created a preview, so one is built only if
            // none exists.
            if (_placementPreview == null) BuildPlacementPreview(id);
            UpdatePlacementOverlay();
        }

        private void CancelPendingPlacement(bool rebuild = true) {
            // A cancelled move leaves the element in the registry where it was; only the pending
            // state and preview go, and rebuild controls whether the filmstrip is redrawn.
            if (_pendingIsMove) {
                _pendingIsMove = false;
                _pendingPlacementId = null;
                DestroyPlacementPreview();
                UpdatePlacementOverlay();
                if (rebuild) BuildFilmstrip();
                return;
            }
            // A cancelled new placement removes the element and any extra fork cases created with
            // it, since they were never placed.
            if (!string.IsNullOrEmpty(_pendingPlacementId)) StoryRegistry.Instance?.RemoveElement(_pendingPlacementId);
            foreach (string extra in _pendingForkExtras) StoryRegistry.Instance?.RemoveElement(extra);
            _pendingForkExtras.Clear();
            _pendingPlacementId = null;
            DestroyPlacementPreview();
            UpdatePlacementOverlay();
        }

        // ─── Blackboard carry + spring-open hover ───────

        private void TickBlackboardCarryHover() {
            // The carry is dropped as soon as the dragged id no longer matches it, so a finished
            // drag stops the hover logic.
            if (_dragCarry == null || _draggingElementId != _dragCarry.ElementId) _dragCarry = null;

            // While the spring-open flash runs, hover tracking is paused so it cannot start a
            // second spring.
            if (_blackboardSpringFlashing) return;

            if (_dragCarry == null) {
                if (_blackboardHoverSheetId != null) {
                    _blackboardHoverSheetId = null;
                    SetBlackboardDropHighlight(null);
                }
                return;
            }

            string hovered = CardAtScreen(UnityEngine.Input.mousePosition)?.sheetId;
            SetBlackboardDropHighlight(hovered);

            // Hovering nothing or the sheet already shown resets the dwell so no spring starts.
            if (hovered == null || hovered == _blackboardSheetOverride) {
                _blackboardHoverSheetId = null;
                return;
            }
            // Moving to a different card restarts the dwell timer from now, in unscaled time so
            // pauses do not affect it.
            if (hovered != _blackboardHoverSheetId) {
                _blackboardHoverSheetId = hovered;
                _blackboardHoverSince = Time.unscaledTime;
                return;
            }
            // After BLACKBOARD_SPRING_S on the same card the sheet springs open; clearing the
            // hover id first stops the next tick from starting it again.
            if (Time.unscaledTime - _blackboardHoverSince >= BLACKBOARD_SPRING_S) {
                _blackboardHoverSheetId = null;
                StartCoroutine(SpringOpenSheet(_dragCarry, hovered));
            }
        }

        private IEnumerator SpringOpenSheet(WriterDraggable drag, string sheetId) {
            string id = drag.ElementId;
            _blackboardSpringFlashing = true;
            // Two off/on flashes, four waits of BLACKBOARD_SPRING_FLASH_S in all, before the carry
            // happens.
            for (int i = 0; i < 2; i++) {
                SetBlackboardDropHighlight(null);
                yield return new WaitForSecondsRealtime(BLACKBOARD_SPRING_FLASH_S);
                SetBlackboardDropHighlight(sheetId);
                yield return new WaitForSecondsRealtime(BLACKBOARD_SPRING_FLASH_S);
            }
            _blackboardSpringFlashing = false;
            SetBlackboardDropHighlight(null);
            // The carry only happens if the same element is still being dragged after the flash.
            if (drag == null || _draggingElementId != id) yield break;
            CarryDragToSheet(drag, sheetId);
        }

        private void CarryDragToSheet(WriterDraggable drag, string sheetId) {
            // Moves the dragged unit under the canvas while the filmstrip is rebuilt for the new
            // sheet, then back under the current stage at the same anchoredPosition.
            RectTransform unit = drag != null ? drag.Target : null;
            if (unit == null || _canvas == null) return;
            Vector2 pos = unit.anchoredPosition;
            string unitId = drag.ElementId;
            unit.SetParent(_canvas.transform, false);
            // Registration values are copied before the rebuild and written back after it, so the
            // carried unit stays registered under its id.
            UnitRegistration reg = TakeUnitRegistration(unitId);
            _blackboardSheetOverride = sheetId;
            BuildFilmstrip();
            SmoothCenterBlackboardOn(sheetId);
            RectTransform stage = _pageStage != null ? _pageStage : _stage;
            // With no stage after the rebuild the unit stays under the canvas and its registration
            // is not written back.
            if (stage == null) return;
            unit.SetParent(stage, false);
            unit.anchoredPosition = pos;
            drag.Stage = stage;
            PutUnitRegistrationBack(unitId, reg);
        }

        private UnitRegistration TakeUnitRegistration(string id) {
            var reg = new UnitRegistration();
            if (_unitRT.TryGetValue(id, out RectTransform rt)) reg.RT = rt;
            if (_unitVisual.TryGetValue(id, out Rect vis)) reg.Visual = vis;
            if (_unitTapeBox.TryGetValue(id, out Rect box)) reg.TapeBox = box;
            if (_unitTape.TryGetValue(id, out GameObject tape)) reg.Tape = tape;
            if (_unitOrderLabel.TryGetValue(id, out TextMeshProUGUI lbl)) reg.OrderLabel = lbl;
            if (_deckCards.TryGetValue(id, out var cards)) reg.DeckCards = cards;
            // Z falls back to 0 when the unit has no recorded depth.
            reg.Z = _writerZ.TryGetValue(id, out float z) ? z : 0f;
            return reg;
        }

        private void PutUnitRegistrationBack(string id, UnitRegistration reg) {
            // Nothing is restored without a RectTransform; visual and tape box are always written,
            // possibly as default rects, while tape, label and deck cards are written only when
            // present.
            if (reg.RT == null) return;
            _unitRT[id] = reg.RT;
            _unitVisual[id] = reg.Visual;
            _unitTapeBox[id] = reg.TapeBox;
            if (reg.Tape != null) _unitTape[id] = reg.Tape;
            if (reg.OrderLabel != null) _unitOrderLabel[id] = reg.OrderLabel;
            if (reg.DeckCards != null) _deckCards[id] = reg.DeckCards;
            _writerZ[id] = reg.Z;
        }

        private void SetBlackboardDropHighlight(string sheetId) {
            foreach (var kvp in _blackboardCardFill) {
                Image img = kvp.Value;
                if (img == null) continue;
                // The matching card gets the drop fill and every other card returns to its
                // recorded base colour, so null clears all highlights; a card with no base colour
                // keeps its current one.
                img.color = kvp.Key == sheetId
                    ? Palette.BlackboardDropFill
                    : (_blackboardCardFillBase.TryGetValue(kvp.Key, out Color c) ? c : img.color);
            }
        }
        /// <summary>
        /// There is no top check; the overlay already reaches 300 px above PageBoxTop, so clicks
        /// there count as in bounds.
        /// </summary>
        private bool PlacementInBounds(float cx, float cy) => cx >= PageBoxLeft && cx <= PageBoxRight && cy <= PageBoxBottom;

        private void UpdatePlacementOverlay() {
            bool pending = !string.IsNullOrEmpty(_pendingPlacementId);
            if (pending && _stage != null && _renderBubble != null) {
                if (_placementOverlay == null) {
                    var go = new GameObject("PlacementOverlay");
                    go.transform.SetParent(_stage, false);
                    var r = go.AddComponent<RectTransform>();
                    r.anchorMin = new Vector2(0f, 1f);
                    r.anchorMax = new Vector2(0f, 1f);
                    r.pivot = new Vector2(0f, 1f);
                    // Anchored at the stage's top-left, its top edge sits 300 px above PageBoxTop,
                    // measured downward, and its height reaches down to PageBoxBottom.
                    r.anchoredPosition = new Vector2(PageBoxLeft, -(PageBoxTop - 300f));
                    r.sizeDelta = new Vector2(PageBoxRight - PageBoxLeft, PageBoxBottom - PageBoxTop + 300f);
                    var img = go.AddComponent<Image>();
                    img.color = Palette.Transparent;
                    img.raycastTarget = true;
                    // Bubble and stage are captured when the overlay is created, so its clicks go
                    // to those until it is destroyed.
                    Bubble b = _renderBubble; RectTransform s = _stage;
                    AddClickPos(go, (screenPos) => OnPageClicked(b, s, screenPos));
                    _placementOverlay = go;
                }
                // Kept last among siblings so it stays on top and receives the click.
                _placementOverlay.transform.SetAsLastSibling();
            } else if (_placementOverlay != null) {
                Destroy(_placementOverlay);
                _placementOverlay = null;
            }
        }

        public void BeginKeyEventPick(string selfId, System.Action<string> onPicked, System.Action onDone) {
            // When the pick cannot start, onDone still runs at once so the caller is not left
            // waiting.
            if (string.IsNullOrEmpty(selfId) || onPicked == null || _stage == null) { onDone?.Invoke(); return; }
            _crownCaseId = selfId;
            _crownOnPicked = onPicked;
            _crownDone = onDone;
            // The sheet showing now is remembered so the view can return to it after the pick.
            _crownReturnSheet = _renderBubble?.syntheticSheetId;
            UpdateCrownOverlay();
            EnsureCrownCursor();
        }

        private void EndKeyEventPick(string pickedId) {
            // Callbacks and return sheet are read into locals and the fields cleared before any of
            // them run, so a callback can start a new pick.
            System.Action<string> picked = _crownOnPicked;
            System.Action done = _crownDone;
            string returnSheet = _crownReturnSheet;
            _crownCaseId = null;
            _crownOnPicked = null;
            _crownDone = null;
            _crownReturnSheet = null;
            if (_crownCursor != null) { Destroy(_crownCursor); _crownCursor = null; }
            UpdateCrownOverlay();
            // An empty id skips onPicked and the return navigation; onDone runs in every case.
            if (!string.IsNullOrEmpty(pickedId)) {
                picked?.Invoke(pickedId);
                if (!string.IsNullOrEmpty(returnSheet) && returnSheet != _renderBubble?.syntheticSheetId)
                    NavigateToSheet(returnSheet);
            }
            done?.Invoke();
        }

        private void UpdateCrownOverlay() {
            if (_crownCaseId != null && _stage != null) {
                if (_crownOverlay == null) {
                    var go = new GameObject("CrownPickOverlay");
                    go.transform.SetParent(_stage, false);
                    var rt = go.AddComponent<RectTransform>();
                    // Stretched over the whole stage so any click during the pick lands on it
                    // first.
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                    var img = go.AddComponent<Image>();
                    img.color = Palette.Transparent;
                    img.raycastTarget = true;
                    AddClickPos(go, OnCrownOverlayClicked);
                    _crownOverlay = go;
                }
                _crownOverlay.transform.SetAsLastSibling();
            } else if (_crownOverlay != null) {
                Destroy(_crownOverlay);
                _crownOverlay = null;
            }
        }

        private void OnCrownOverlayClicked(Vector2 screenPos) {
            if (EventSystem.current == null) return;
            var data = new PointerEventData(EventSystem.current) { position = screenPos };
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, hits);
            foreach (var hit in hits) {
                // Hits are checked in the order RaycastAll returns them; the overlay itself is
                // skipped so the target underneath can be found.
                if (hit.gameObject == null || hit.gameObject == _crownOverlay) continue;
                CrownTarget target = hit.gameObject.GetComponentInParent<CrownTarget>();
                if (target == null || string.IsNullOrEmpty(target.Id)) continue;
                // Clicking the case that started the pick is ignored and the pick stays open.
                if (target.Id == _crownCaseId) return;
                EndKeyEventPick(target.Id);
                return;
            }
        }

        private void EnsureCrownCursor() {
            if (_crownCursor != null) return;
            var go = new GameObject("CrownCursor");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A separate overlay canvas with a high sorting order draws the crown above the page
            // UI.
            canvas.sortingOrder = 990;
            HUDLayout.ConfigureScaler(go.AddComponent<CanvasScaler>());

            var dot = new GameObject("Crown");
            dot.transform.SetParent(go.transform, false);
            dot.AddComponent<RectTransform>().sizeDelta = new Vector2(44f, 44f);
            var img = dot.AddComponent<Image>();
            Sprite crown = CrownSprite;
            if (crown != null) img.sprite = crown;
            img.color = Palette.TrueWhite;
            // Not a raycast target, so the crown does not intercept the clicks it points at.
            img.raycastTarget = false;
            _crownCursor = go;
            FollowCrownCursor();
        }

        private void FollowCrownCursor() {
            if (_crownCursor == null) return;
            Transform crown = _crownCursor.transform.GetChild(0);
            // The crown is child 0; its offset from the mouse is scaled by the HUD scale factor so
            // it keeps the same look at every screen size.
            crown.position = (Vector2)UnityEngine.Input.mousePosition + new Vector2(15.4f, 24.2f) * HUDLayout.ScaleFactor;
        }

        private void RefreshCrownedIds() {
            // Cleared first so the set holds exactly the current key-event targets.
            _crownedIds.Clear();
            _crownedIds.UnionWith(DependencyChecker.AllKeyEventTargets());
        }

        private static string KeyEventTargetOf(string caseId) {
            // Returns the global of the first condition flagged as a key event, or an empty string
            // if none is.
            foreach (EvaluateConditionData c in ForkComputer.ConditionsOf(caseId))
                if (c.key_event) return c.global;
            return "";
        }
    }
}
