/*
 * Routes the writer view's per-frame keyboard and mouse input and builds the single-sheet
 * filmstrip and blackboard UI it acts on. HandleInput first ticks the blackboard and hover
 * animations and rebuilds the filmstrip when flags ask for it, but only while nothing is held. It
 * then sends keys and presses according to the persona, the text-edit state and the quiz or
 * dev-pointer parking. It finishes by clamping and applying the horizontal pan. BuildFilmstrip
 * tears everything down through ClearFilmstrip, picks one sheet, builds its page and the recycle
 * bin, and reapplies persona visibility. The drag flags, pan values and rebuild counters are
 * shared between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Input;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;
using Image = UnityEngine.UI.Image;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace MiroRo.Flow
{
    using Input = UnityEngine.Input;

    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>
        /// Uses GetKeyDown/GetMouseButtonDown edges and Time.deltaTime, so it is meant to run
        /// exactly once per frame; calling it twice would double keyboard pan and voice ticks.
        /// </summary>
        public void HandleInput()
        {
            TickMintWatch();
            TickBlackboardPan();
            UpdateBlackboardMinZoom();
            TickBlackboardZoomHold();
            TickBlackboardZoom();
            TickBlackboardGlide();
            TickBlackboardCarryHover();
            TickBlackboardRepel();
            TickZoneFade();
            TickDragHint();
            TickArrowHover();
            TickDeleteHover();
            // The rebuild waits until nothing is held, because ClearFilmstrip destroys the
            // blackboard and nulls the card and handle drag fields that an active drag is using.
            if (_registryChanged && NothingHeld) BuildFilmstrip();
            if (_rebuildAfterReconcile && NothingHeld)
            {
                // A reconcile pass left spacing to settle on content the build couldn't
                // see; rebuild again, but at most twice in a row.
                _rebuildAfterReconcile = false;
                // Trace: the first request rebuilds with the counter going 0→1, the second 1→2,
                // and the third sees 2 and stops. Any ordinary BuildFilmstrip call resets the
                // counter and the breaker.
                if (_reconcileRebuilds >= 2)
                {
                    if (!_reconcileBreakerTripped)
                    {
                        // The tripped flag keeps this to one warning per streak, until a
                        // non-reconcile build clears it.
                        _reconcileBreakerTripped = true;
                        // Reported once, naming the sheet so the warning can be traced.
                        Debug.LogWarning($"[Reading order] Sheet {_renderBubble?.syntheticSheetId}: still changing after "
                            + $"{_reconcileRebuilds} rebuilds in a row — left as drawn. Two derivations of a "
                            + "unit's flow disagree; see SeatAtFlow and BubbleManager.SyncPageLoc.");
                    }
                }
                else
                {
                    _reconcileRebuilds++;
                    // Marks the build as a reconcile pass so BuildFilmstrip keeps the counter.
                    _buildingForReconcile = true;
                    // The finally block makes sure a throwing build still clears the flag;
                    // otherwise the next ordinary build would not reset the counter.
                    try { BuildFilmstrip(); }
                    finally { _buildingForReconcile = false; }
                }
            }
            UpdatePlayCorner();
            // Voice-actor mode locks out the writing keys — gated by a flag rather than
            // an early return, so the rest of HandleInput still runs. Arrows select
            // recordings and Space holds the recording.
            bool voice = IsVoiceActor;
            if (voice)
            {
                // Runs every voice frame but returns at once unless the open project's path has
                // changed.
                SyncVoiceStory(true);
                // Selection and recording starts are blocked while text is edited, a quiz runs or
                // an enum popup is showing.
                if (!IsEditingText
                    && !(QuizRunner.Instance != null && QuizRunner.Instance.IsActive)
                    && !(MiroRo.UI.EnumPopup.Instance != null && MiroRo.UI.EnumPopup.Instance.IsShowing))
                {
                    // Shift + ↑↓ steps between speakers; bare ↑↓ browses recordings;
                    // ←/→ flip the case.
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    if (Input.GetKeyDown(KeyCode.UpArrow)) { if (shift) _voiceTheater?.StepSpeakerLine(-1); else _voiceTheater?.StepSelection(-1); }
                    if (Input.GetKeyDown(KeyCode.DownArrow)) { if (shift) _voiceTheater?.StepSpeakerLine(1); else _voiceTheater?.StepSelection(1); }
                    if (Input.GetKeyDown(KeyCode.LeftArrow)) _voiceTheater?.FlipCase(-1);
                    if (Input.GetKeyDown(KeyCode.RightArrow)) _voiceTheater?.FlipCase(1);
                    if (Input.GetKeyDown(KeyCode.Space)) _voiceBooth?.BeginRecord();
                }
                // Kept outside the guard so releasing Space always ends a take, even if a popup
                // opened while it was held.
                if (Input.GetKeyUp(KeyCode.Space)) _voiceBooth?.EndRecord();
                // The theater keeps ticking under the guard's conditions too, so its timing
                // doesn't stall behind a popup.
                _voiceTheater?.Tick(Time.deltaTime);

            }
            // Keyboard pan. Suppressed while text is being edited: caret
            // movement there uses left/right as navigation.
            bool acting = IsEditingText;
            if (!acting && ActivePersona == WriterViewMode.Persona.Writer)
            {
                // Speed is pixels per second scaled by frame time; the result is clamped near the
                // end of HandleInput.
                if (Input.GetKey(KeyCode.LeftArrow)) _pan -= PAN_KEY_SPEED_PX * Time.deltaTime;
                if (Input.GetKey(KeyCode.RightArrow)) _pan += PAN_KEY_SPEED_PX * Time.deltaTime;
            }

            // Keys stay parked while a quiz runs or the dev pointer is armed.
            bool keysParked = (QuizRunner.Instance != null && QuizRunner.Instance.IsActive)
                || DevPointer.IsArmed;
            // Delete is ignored while any filmstrip, card or arrow-handle drag is armed, so a key
            // press can't remove the sheet under a drag.
            if (!acting && !keysParked && ActivePersona == WriterViewMode.Persona.Writer
                && _draggingElementId == null && _blackboardCardDrag == null && _blackboardDragHandle == null)
            {
                // Delete / Backspace deletes the selected sheet. Writer persona only,
                // so the other personas keep Backspace for deleting text.
                if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
                    DeleteSelectedSheet();
            }

            if (!acting && !keysParked)
            {
                // Chapters popup: ticked before the button check below, told whether
                // the pointer is inside its rect and whether a click landed there.
                bool popupOpen = _chaptersBoard != null && _chaptersBoard.IsVisible;
                if (popupOpen)
                {
                    bool inside = _chaptersBoard.ContainsScreenPoint(Input.mousePosition);
                    // The click flag is true only when the press lands inside the popup this frame
                    // and over desk chrome.
                    _chaptersBoard.Tick(inside, inside && Input.GetMouseButtonDown(0) && PointerOverDeskChrome());
                }
                // Chapters button: a press on it takes the whole frame.
                if (Input.GetMouseButtonDown(0) && !IsVoiceActor && _chaptersBtnRect != null
                    && RectTransformUtility.RectangleContainsScreenPoint(
                        _chaptersBtnRect, Input.mousePosition, null))
                {
                    // Returning here skips the drag setup and the end-of-frame clamp, ApplyPan and
                    // caret pulse for this frame.
                    PressChaptersButton();
                    return;
                }

                // Forced false while the chapters popup is open, so presses over the popup never
                // reach the blackboard.
                bool overBlackboard = !IsIllustrator && !IsVoiceActor && !popupOpen
                    && _blackboardViewport != null
                    && RectTransformUtility.RectangleContainsScreenPoint(
                        _blackboardViewport, Input.mousePosition, null);

                // Left press: over the blackboard it grabs an arrow handle, a card, or
                // pans; elsewhere it starts a filmstrip drag. Presses on desk chrome or
                // the zoom buttons are left to them.
                if (Input.GetMouseButtonDown(0))
                {
                    // Off the blackboard both tests pass and the press starts a filmstrip drag; on
                    // it, presses over desk chrome or zoom buttons start nothing here.
                    if (!overBlackboard || !PointerOverDeskChrome())
                    {
                        if (!overBlackboard || !PointerOverZoomButtons(Input.mousePosition))
                        {
                        if (overBlackboard)
                        {
                            // An arrow handle wins over a card; the card lookup runs only when no
                            // handle is under the pointer.
                            BlackboardHandle handle = HandleAtScreen(Input.mousePosition);
                            SheetNode aPage = handle == null
                                ? CardAtScreen(Input.mousePosition) : null;
                            if (handle != null)
                            {
                                // Armed only; the drag itself starts in UpdateHandleDrag.
                                _blackboardDragHandle = handle;
                                _blackboardDownScreen = Input.mousePosition;
                                // Offset from the grab point to the arrow's end, so the
                                // ghost doesn't snap the arrowhead to the cursor.
                                _blackboardHandleGrab = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                                    _blackboardContent, Input.mousePosition, null, out Vector2 gp)
                                    ? handle.arrowEnd - gp : Vector2.zero;
                                PaintBlackboardArrows();
                            }
                            else if (aPage != null)
                            {
                                // The grab offset keeps the card where it shows instead of
                                // snapping its centre to the cursor.
                                _blackboardCardDrag = aPage;
                                _blackboardDownScreen = Input.mousePosition;
                                _blackboardCardGrabOffset = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                                    _blackboardContent, Input.mousePosition, null, out Vector2 cp)
                                    ? cp - aPage.blackboardPos : Vector2.zero;
                                _blackboardDragging = true;
                                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                                    _blackboardViewport, Input.mousePosition, null,
                                    out _blackboardDragLastLocal);
                            }
                            else
                            {
                                // An empty-space press arms a pan; the down point recorded here
                                // also decides later whether the release counts as a click.
                                _blackboardDragging = true;
                                _blackboardDownScreen = Input.mousePosition;
                                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                                    _blackboardViewport, Input.mousePosition, null,
                                    out _blackboardDragLastLocal);
                            }
                        }
                        else
                        {
                            _dragging = true;
                            _dragLastMouse = Input.mousePosition;
                            _dragDownMouse = Input.mousePosition;
                        }
                        }
                    }
                }
                // Drag updates run before the release check, so the drop is resolved against this
                // frame's pointer position.
                if (_blackboardDragHandle != null) UpdateHandleDrag(Input.mousePosition);
                else if (_blackboardCardDrag != null) UpdateCardDrag(Input.mousePosition);

                // Release: resolve a handle or card drop; a short press-release on the
                // blackboard is a click.
                if (Input.GetMouseButtonUp(0))
                {
                    if (_blackboardDragHandle != null) ResolveHandleDrop(Input.mousePosition);
                    else if (_blackboardCardDrag != null) ResolveCardDrop(Input.mousePosition);
                    else if (_blackboardDragging && ((Vector2)Input.mousePosition - _blackboardDownScreen).sqrMagnitude < 36f)
                        TryBlackboardClick(Input.mousePosition);
                    // These reset on every left release, whatever branch ran, and clearing the
                    // reported flag lets the next pan report again.
                    _dragging = false;
                    _blackboardDragging = false;
                    _blackboardPanReported = false;
                }

                // Middle-button drag pan over the blackboard.
                if (Input.GetMouseButtonDown(2) && overBlackboard
                    && _blackboardViewport != null)
                {
                    _blackboardMidPanning = true;
                    _blackboardDownScreen = Input.mousePosition;
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        _blackboardViewport, Input.mousePosition, null, out _blackboardDragLastLocal);
                }
                // A middle release anywhere ends the pan, even off the blackboard.
                if (Input.GetMouseButtonUp(2)) { _blackboardMidPanning = false; _blackboardPanReported = false; }
                if ((_blackboardDragging || _blackboardMidPanning) && _blackboardViewport != null)
                {
                    // Any stored pan target is dropped while the pointer drives the pan.
                    _blackboardPanTarget = null;
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        _blackboardViewport, Input.mousePosition, null, out Vector2 pan);
                    // The last local point is re-sampled every frame, so each frame pans by only
                    // the movement since the previous one.
                    _blackboardNav.PanBy(pan - _blackboardDragLastLocal);
                    _blackboardDragLastLocal = pan;
                    ApplyBlackboardNav();
                    // Reported once per pan, after the pointer has travelled past the threshold.
                    if (!_blackboardPanReported
                        && ((Vector2)Input.mousePosition - _blackboardDownScreen).sqrMagnitude >= 36f)
                    {
                        _blackboardPanReported = true;
                        PulseLedger.Consume("pan the blackboard");
                    }
                }
                else if (_dragging)
                {
                    Vector3 now = Input.mousePosition;
                    // The cursor moving right by 20 px lowers _pan by 20, and ApplyPan sets x to
                    // −_pan, so the strip follows the cursor.
                    _pan -= now.x - _dragLastMouse.x;
                    _dragLastMouse = now;
                    if (!_blackboardPanReported
                        && Mathf.Abs(now.x - _dragDownMouse.x) >= 6f)
                    {
                        _blackboardPanReported = true;
                        PulseLedger.Consume("scroll the pages sideways");
                    }
                }

                // Mouse wheel over the blackboard is handed to the blackboard gestures.
                BlackboardGestures.HandleScroll(_blackboardViewport,
                    overBlackboard && _blackboardParchment != null);
            }
            else
            {
                // While editing or parked, pans are dropped so they don't resume when input
                // returns.
                _dragging = false;
                _blackboardDragging = false;
                _blackboardMidPanning = false;
                _chaptersBoard?.CancelPan();
            }

            // When _maxPan is 0, as BuildFilmstripCore leaves it after building a page, this holds
            // _pan at 0.
            _pan = Mathf.Clamp(_pan, 0f, _maxPan);
            ApplyPan();
            PulseActiveCaret();
            FollowPlacementPreview();
            FollowCrownCursor();
        }

        /// <summary>
        /// Returns false when there is no EventSystem or nothing is selected; otherwise it checks
        /// only the selected object itself for a TMP input field.
        /// </summary>
        private static bool IsInputFieldFocused()
        {
            GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return sel != null && sel.GetComponent<TMP_InputField>() != null;
        }

        /// <summary>
        /// Only x changes: a positive _pan moves the strip left, and y keeps its anchored value.
        /// </summary>
        private void ApplyPan()
        {
            if (_filmstrip == null) return;
            Vector2 a = _filmstrip.anchoredPosition;
            a.x = -_pan;
            _filmstrip.anchoredPosition = a;
        }

        private void PulseActiveCaret()
        {
            // The caret breathes around 0.75 alpha; skipped while rendering is idle.
            if (GameManager.RenderingIdle) return;
            if (_activeCaretImage == null) return;
            // The alpha swings between 0.75 − CARET_PULSE_DEPTH and 0.75 + CARET_PULSE_DEPTH, with a
            // period of 2π / CARET_PULSE_SPEED seconds.
            float k = 0.75f + CARET_PULSE_DEPTH * Mathf.Cos(Time.time * CARET_PULSE_SPEED);
            // The colour is rebuilt from the palette every frame, so any alpha set elsewhere is
            // overwritten. At Time.time·speed = 0 the alpha is 0.75 + depth, and at π it is 0.75 −
            // depth.
            _activeCaretImage.color = Palette.WithAlpha(Palette.Dialogue.Standard, k);
        }

        // ───────────────────────── INPUT ─────────────────────────

        // Escape cascade: each press unwinds one layer — key-event pick, inline
        // edit, pending placement, armed type, then the active caret / menu.
        public bool TryHandleEscape()
        {
            // True means the press was consumed; each call unwinds one layer at most, and false
            // lets the caller pass Escape on.
            if (!IsActive) return false;
            if (_crownCaseId != null)
            {
                EndKeyEventPick(null);
                return true;
            }
            if (_editingElementId != null)
            {
                CancelInlineEdit();
                return true;
            }
            if (!string.IsNullOrEmpty(_pendingPlacementId))
            {
                CancelPendingPlacement(true);
                return true;
            }
            if (_armedType != null)
            {
                // Only the armed type is dropped; the caret and menu stay until the next press.
                _armedType = null;
                return true;
            }
            if (_activeCaret.HasValue || _whatsNextMenu != null)
            {
                ClearActiveCaret();
                return true;
            }
            return false;
        }

        // ───────────────────────── BOOT ─────────────────────────

        private void BuildCanvas()
        {
            // Makes repeat calls no-ops, so the canvas and backdrop are built once.
            if (_canvas != null) return;
            GameObject go = new GameObject("WriterCanvas");
            go.transform.SetParent(transform, false);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // On an overlay canvas, sortingOrder decides which overlay canvases draw above this
            // one.
            _canvas.sortingOrder = SORTING_ORDER;
            var scaler = go.AddComponent<CanvasScaler>();
            HUDLayout.ConfigureScaler(scaler);
            go.AddComponent<GraphicRaycaster>();
            _canvasGroup = go.AddComponent<CanvasGroup>();

            // Table backdrop behind the filmstrip, filling the canvas.
            GameObject bd = new GameObject("WriterBackdrop");
            bd.transform.SetParent(go.transform, false);
            RectTransform bdRT = bd.AddComponent<RectTransform>();
            bdRT.anchorMin = Vector2.zero;
            bdRT.anchorMax = Vector2.one;
            bdRT.offsetMin = Vector2.zero;
            bdRT.offsetMax = Vector2.zero;
            Image bdImg = bd.AddComponent<Image>();
            bdImg.sprite = TableSprite;
            bdImg.color = Palette.TrueWhite;
            // The backdrop must stay a raycast target, or presses on bare table would fall through
            // and OnScrimClicked would never fire.
            bdImg.raycastTarget = true;
            _writerBackdrop = bd;
            AddClick(bd, OnScrimClicked);
        }

        // Click-to-dismiss on a plain backdrop press (not over any control).
        private void OnScrimClicked()
        {
            if (_editingElementId != null) return; // a stray press can't eat an in-progress type-in
            if (!string.IsNullOrEmpty(_pendingPlacementId)) return;
            if (_activeCaret.HasValue || _whatsNextMenu != null) ClearActiveCaret();
        }

        // ───────────────────────── FILMSTRIP ─────────────────────────

        private void ClearFilmstrip()
        {
            // Tear the menu down first, before the filmstrip and tray are destroyed below.
            HideWhatsNextMenu();
            // Nulled so PulseActiveCaret skips the caret until a later build assigns a new one.
            _activeCaretImage = null;
            _activeCaretRt = null;

            // Unity's Destroy takes effect only at the end of the frame, so fields are nulled at
            // once to stop a same-frame rebuild from reusing dying objects.
            if (_filmstrip != null) { Destroy(_filmstrip.gameObject); _filmstrip = null; }
            ClearSilhouettes();
            _placementOverlay = null;
            _crownOverlay = null;
            if (_leftTray != null) { Destroy(_leftTray); _leftTray = null; _playLabel = null; }
            // Blackboard chrome and all of its per-card state go with the filmstrip.
            if (_blackboardFrame != null)
            {
                // The chapters board is disposed before its parent frame is destroyed.
                _chaptersBoard?.Dispose();
                _chaptersBoard = null; _chaptersBtnRect = null;
                // Every blackboard field, dictionary and drag flag is reset, so a rebuild starts
                // from an empty blackboard.
                Destroy(_blackboardFrame); _blackboardFrame = null;
                _blackboardViewport = null; _blackboardParchment = null;
                _blackboardContent = null; _blackboardNodes = null;
                _blackboardDragging = false; _blackboardMidPanning = false;
                _blackboardHandles.Clear(); _blackboardDragHandle = null;
                _blackboardDragVisual = null; _blackboardArrowLayer = null;
                _dragHintGroup = null; _dragHintArrow = null;
                _blackboardExitRow.Clear(); _blackboardProse.Clear();
                _blackboardCardDrag = null; _blackboardCardRT.Clear();
                _blackboardCardFill.Clear(); _blackboardCardFillBase.Clear();
                _blackboardHoverSheetId = null;
                _blackboardZoneFills.Clear(); _blackboardArrowRoot.Clear();
                _blackboardArrowHead.Clear();
                _blackboardRepelVel.Clear(); _blackboardShownSheets.Clear();
                _blackboardCardBorn.Clear(); _blackboardCardGone.Clear();
                _blackboardDismissible.Clear();
            }
            // The recycle bin is rebuilt with the filmstrip.
            if (_binRoot != null)
            {
                Destroy(_binRoot.gameObject); _binRoot = null;
                _binContentRt = null; _binUnitRt = null;
            }
        }

        /// <summary>
        /// The counter reset comes before the re-entry guard. A nested call returns early without
        /// preview, persona or flag work. If the core throws, _registryChanged stays set and
        /// HandleInput retries the rebuild on a later frame.
        /// </summary>
        public void BuildFilmstrip()
        {
            // Only a reconcile pass keeps the rebuild counter running.
            if (!_buildingForReconcile)
            {
                _reconcileRebuilds = 0;
                _reconcileBreakerTripped = false;
            }
            if (_building) return;
            _building = true;
            try { BuildFilmstripCore(); }
            finally { _building = false; }
            StructureTrail.Observe(_recycled);
            if (!string.IsNullOrEmpty(_pendingPlacementId))
                BuildPlacementPreview(_pendingPlacementId);
            // Passing false sets alphas at once, so freshly built pieces don't fade in after every
            // rebuild.
            ApplyPersonaState(false);
            _registryChanged = false;
        }

        private void BuildFilmstripCore()
        {
            ClearFilmstrip();
            // The old UI is cleared even when there is no canvas, and then nothing is built.
            if (_canvas == null) return;
            RefreshCrownedIds();

            // An authoring case outlives the rebuild only while a quiz runs or a fork is being authored.
            if (_authoringCaseId != null
                && (QuizRunner.Instance == null || !QuizRunner.Instance.IsActive)
                && !(InputHandler.Instance?.ElementCreator?.IsAuthoringFork ?? false))
            {
                _authoringCaseId = null;
            }

            float stackH = STACK_H;
            float stackW = STACK_W;
            // Height is capped at 1080: a 720-high canvas gives 720/STACK_H and a 1440-high one
            // gives 1080/STACK_H, so the page stops growing past that size.
            float fitScale = Mathf.Min(HUDLayout.CanvasHeight, 1080f) / stackH;
            float pageScale = fitScale;
            _pageScreenWidth = stackW * pageScale;

            GameObject strip = new GameObject("Filmstrip");
            strip.transform.SetParent(_canvas.transform, false);
            _filmstrip = strip.AddComponent<RectTransform>();
            // With a centre anchor and a left-middle pivot, anchoredPosition.x is the strip's left
            // edge measured from the canvas centre, which is what ApplyPan shifts.
            _filmstrip.anchorMin = new Vector2(0.5f, 0.5f);
            _filmstrip.anchorMax = new Vector2(0.5f, 0.5f);
            _filmstrip.pivot = new Vector2(0f, 0.5f);
            _filmstrip.anchoredPosition = Vector2.zero;

            BuildBlackboardFrame();
            BuildJarShelf();
            BuildFeedbackCorner(_canvas.transform as RectTransform);

            List<Bubble> bubbles = BubbleManager.Instance != null
                ? new List<Bubble>(BubbleManager.Instance.GetAllBubbles())
                : new List<Bubble>();
            // With no bubbles the blackboard, shelf and feedback corner still exist, but no page
            // or recycle bin is built.
            if (bubbles.Count == 0)
            {
                _maxPan = 0f;
                _pan = 0f;
                ApplyPan();
                return;
            }
            // Sorted by x position; List.Sort is unstable, so bubbles with equal x may come out in
            // either order.
            bubbles.Sort((a, b) => a.center.x.CompareTo(b.center.x));

            Bubble current = PickCurrentBubble(bubbles);
            // Happens only for the explicit no-sheet pick: the bin is built but no page.
            if (current == null)
            {
                _renderBubble = null;
                BuildRecycleBin();
                _maxPan = 0f;
                _pan = 0f;
                ApplyPan();
                return;
            }
            RecordSheetVisit(current.syntheticSheetId);
            // Centres the page on the canvas, then shifts it left by STACK_X_OFFSET in strip
            // coordinates.
            float x = -_pageScreenWidth * 0.5f - STACK_X_OFFSET;
            BuildPage(current, x, pageScale, fitScale);
            BuildRecycleBin();

            // Each SetAsLastSibling lifts its object above the ones before it, so the bin draws
            // topmost, then the tray, the filmstrip and the blackboard frame.
            if (_blackboardFrame != null) _blackboardFrame.transform.SetAsLastSibling();
            if (_filmstrip != null) _filmstrip.SetAsLastSibling();
            if (_leftTray != null) _leftTray.transform.SetAsLastSibling();
            if (_binRoot != null) _binRoot.SetAsLastSibling();

            // The pan resets on each build, so a rebuild returns the strip to its start.
            _maxPan = 0f;
            _pan = 0f;
            ApplyPan();
        }

        // The sheet to show: the blackboard's explicit pick, then the chapter's
        // last-visited sheet (once per project), then the layout maker's sheet,
        // then the first in flow order.
        private Bubble PickCurrentBubble(List<Bubble> bubblesInFlowOrder)
        {
            // The sentinel means the user chose no sheet, which differs from a null or empty
            // override.
            if (_blackboardSheetOverride == NO_SHEET_SELECTED) return null;
            if (!string.IsNullOrEmpty(_blackboardSheetOverride))
            {
                Bubble picked = bubblesInFlowOrder.Find(b => b.syntheticSheetId == _blackboardSheetOverride);
                if (picked != null) return picked;
                // A stale override whose sheet no longer exists is cleared, and the lookup falls
                // through to the next source.
                _blackboardSheetOverride = null;
            }
            if (_lastSheetRestoredFor != ProjectFolderManager.CurrentProjectName)
            {
                // Marked before the lookup, so a missing or unknown last sheet is not retried for
                // the same project. A successful restore becomes the override and persists across
                // rebuilds.
                _lastSheetRestoredFor = ProjectFolderManager.CurrentProjectName;
                string last = BankManager.Instance?.ChapterConfig?.Get(StoryRegistry.Instance?.CurrentChapterId)?.last_sheet_id;
                if (!string.IsNullOrEmpty(last))
                {
                    Bubble restored = bubblesInFlowOrder.Find(b => b.syntheticSheetId == last);
                    if (restored != null)
                    {
                        _blackboardSheetOverride = last;
                        return restored;
                    }
                }
            }
            string sid = LayoutMakerViewMode.Instance != null ? LayoutMakerViewMode.Instance.CurrentSheetId : null;
            if (!string.IsNullOrEmpty(sid))
            {
                Bubble shown = bubblesInFlowOrder.Find(b => b.syntheticSheetId == sid);
                if (shown != null) return shown;
            }
            // Never empty here, because BuildFilmstripCore returns before calling this when there
            // are no bubbles.
            return bubblesInFlowOrder[0];
        }

        private void ApplyPersonaState(bool animate)
        {
            // Adds a CanvasGroup on demand. Raycast blocking and interactivity flip at once even
            // when animating, so a fading-out piece stops taking clicks immediately, and the fade
            // coroutine sets the final alpha.
            void Apply(GameObject go, bool shown)
            {
                if (go == null) return;
                CanvasGroup group = go.GetComponent<CanvasGroup>();
                if (group == null) group = go.AddComponent<CanvasGroup>();
                group.blocksRaycasts = shown;
                group.interactable = shown;
                if (animate)
                {
                    StartCoroutine(FadeCanvasGroup(group, shown ? 1f : 0f));
                    return;
                }
                group.alpha = shown ? 1f : 0f;
            }

            bool writerShown = ActivePersona == WriterViewMode.Persona.Writer;
            bool blackboardShown = ActivePersona == WriterViewMode.Persona.Writer;
            Apply(_filmstrip != null ? _filmstrip.gameObject : null, writerShown);
            Apply(_leftTray, writerShown);
            Apply(_binRoot != null ? _binRoot.gameObject : null, writerShown);
            Apply(_blackboardFrame, blackboardShown);

            bool voice = ActivePersona == WriterViewMode.Persona.VoiceActor;
            // The voice panels are built lazily the first time the voice persona is applied, then
            // only hidden and shown afterwards.
            if (voice && _voiceTheater == null && _canvas != null)
                _voiceTheater = MiroRo.Flow.VoiceTheater.Build(_canvas.transform, this);
            if (voice && _voiceBooth == null && _canvas != null)
                _voiceBooth = VoiceBooth.Build(_canvas.transform, this);
            if (_voiceTheater != null)
            {
                Apply(_voiceTheater.gameObject, voice);
                if (voice) _voiceTheater.Rebuild();
            }
            if (_voiceBooth != null)
            {
                Apply(_voiceBooth.gameObject, voice);
                if (voice) _voiceBooth.Refresh();
            }
            // Leaving voice stops any listen preview and booth playback, so audio doesn't continue
            // behind hidden panels.
            if (!voice)
            {
                ListenManagerPanel.StopPreview();
                _voiceBooth?.StopPlayback();
            }

            if (_filmstrip != null)
            {
                // Inactive handles are included; a handle without its own CanvasGroup is left as
                // it is.
                foreach (CardResizeHandle resize in _filmstrip.GetComponentsInChildren<CardResizeHandle>(true))
                {
                    CanvasGroup g = resize.GetComponent<CanvasGroup>();
                    if (g == null) continue;
                    g.blocksRaycasts = writerShown;
                    g.interactable = writerShown;
                    if (animate) StartCoroutine(FadeCanvasGroup(g, writerShown ? 1f : 0f));
                    else g.alpha = writerShown ? 1f : 0f;
                }
            }
        }

        public void ToggleIllustrator()
        {
            SetPersona(IsIllustrator ? WriterViewMode.Persona.Writer : WriterViewMode.Persona.Illustrator);
        }

        /// <summary>
        /// Does nothing when inactive or when the persona is unchanged. The note uses the
        /// lowercased enum name, so Illustrator logs "switch to illustrator persona".
        /// </summary>
        public void SetPersona(WriterViewMode.Persona persona)
        {
            if (!IsActive || persona == ActivePersona) return;
            if (persona != WriterViewMode.Persona.Writer)
            {
                // Leaving the writer: drop every writing state that would otherwise linger.
                ClearActiveCaret();
                _armedType = null;
                CancelPendingPlacement(false);
                if (_editingElementId != null) CancelInlineEdit();
            }
            ActivePersona = persona;
            PulseLedger.Note("switch to " + ActivePersona.ToString().ToLowerInvariant() + " persona");
            ApplyPersonaState(true);
            if (IsIllustrator)
            {
                // The illustrator embeds the layout maker on the current blackboard sheet, and
                // every other persona exits it.
                LayoutMakerViewMode.Instance?.EnterEmbedded(_blackboardCurrentSheetId);
                return;
            }
            LayoutMakerViewMode.Instance?.Exit();
        }

        public VoiceTheater VoiceTheater => _voiceTheater;

        /// <summary>
        /// False until the booth has been built.
        /// </summary>
        public bool VoiceRecordingLive => _voiceBooth != null && _voiceBooth.IsRecording;

        public void VoiceBoothRefresh()
        {
            _voiceBooth?.Refresh();
        }

        public void DriveVoiceTake(float seconds)
        {
            _voiceBooth?.DriveInjectTake(seconds);
        }

        // Resets the voice panels when the open project changes.
        private void SyncVoiceStory(bool rebuild)
        {
            // A null project path maps to an empty key; the panels reset only when the key
            // changes, and rebuilding is optional.
            string key = ProjectFolderManager.CurrentProjectPath ?? "";
            if (key == _voiceStoryKey) return;
            _voiceStoryKey = key;
            _voiceTheater?.ResetStory();
            _voiceBooth?.ResetStory();
            if (rebuild)
            {
                _voiceTheater?.Rebuild();
                _voiceBooth?.Refresh();
            }
        }
    }
}
