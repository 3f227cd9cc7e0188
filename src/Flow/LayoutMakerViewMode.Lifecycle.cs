/*
 * Opens and closes the layout maker view for one bubble, steers its path cursor from clicks and
 * keys, and drags frame quads together with their captions. Enter sets the cursor to the bubble
 * root, rebuilds the path, shows the canvas and starts a fade-in transition. Exit only starts a
 * fade-out, and the end of that coroutine does the teardown. The methods share _navElementId,
 * _currentBubbleRootId, _embedded and _transitionCo. In embedded mode the camera is never moved
 * and the view only crossfades. The quad drag keeps its state in fields from one frame to the
 * next, from mouse-down to mouse-up.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Undo;
using MiroRo.Input;
using MiroRo.Analytics;
using MiroRo.LayoutMaker;
using UnityEngine;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        public void Enter(Bubble bubble, bool deferContent = false, bool embedded = false)
        {
            // Enter is ignored while the view is open. This includes a running exit, because
            // IsActive is cleared only when the exit transition ends.
            if (IsActive) return;

            if (StoryRegistry.Instance == null) return;

            if (bubble == null) return;

            _embedded = embedded;
            _currentBubbleRootId = bubble.rootId;
            _lastDisplayedLanguage = StoryRegistry.Instance.SelectedLanguage;
            // Sheet bounds and cursor are set up before the path is built, because
            // RebuildPathFromNav starts from _navElementId.
            SnapshotSheetBounds(bubble);
            _navElementId = bubble.rootId;
            ParkOn(_navElementId);
            InputHandler.Instance?.SetSelection(_navElementId);
            RebuildPathFromNav();
            // With an empty path the fields set above are rolled back and IsActive stays false, so
            // a later Enter can try again. ParkOn and the selection call have already run.
            if (_path.Count == 0) { _embedded = false; _currentBubbleRootId = null; _navElementId = null; return; }

            _canvasRoot.SetActive(true);
            // Alpha starts at zero so the fade-in reads from 0, since TransitionRoutine takes its
            // start alpha from the canvas group.
            if (_canvasGroup != null) _canvasGroup.alpha = 0f;

            IsActive = true;
            PulseLedger.Note(embedded ? "enter layout maker (embedded)" : "enter layout maker");
            _isExiting = false;
            if (!_embedded)
            {
                // Only a full-screen entry asks for the layout maker roll. Embedded entry leaves
                // the flag as it is.
                RollToLayoutMaker = true;
            }

            // The chrome layout has one arrangement for horizontal flow and one for vertical. With
            // no camera controller the vertical one is used.
            bool isHorizontal = CameraController.Instance != null && CameraController.Instance.IsHorizontalFlow;
            ApplyChromeLayout(isHorizontal);
            if (_canvas != null)
                _canvas.sortingOrder = _embedded ? EMBEDDED_SORTING_ORDER : DEFAULT_SORTING_ORDER;

            // The timeline must exist before the first content refresh.
            if (_embedded) EnsureTimeline();

            // Bubble focus is set only in full-screen mode. The matching SetLayoutMakerFocus(null)
            // in cleanup is also skipped when embedded.
            if (!_embedded) BubbleManager.Instance?.SetLayoutMakerFocus(_currentBubbleRootId);
            RefreshFooterIndicators();

            // Deferred entry leaves the content refresh to the caller.
            if (!deferContent)
            {
                // The viewport is refreshed before the content, so the content is laid out against
                // the current viewport.
                RefreshViewport();
                RefreshLayoutMakerContent(true);
                if (!_embedded) PushLitRoute(false);
            }

            if (!_embedded)
            {
                CameraController ctrl = CameraController.Instance;
                Camera cam = Camera.main;
                if (ctrl != null && cam != null)
                {
                    // The camera state is saved here so that Exit can return to it.
                    // _entryBubbleRootId records which sheet that saved state belongs to.
                    _savedCameraTarget = ctrl.TargetPosition;
                    _savedCameraOrtho = ctrl.OrthoSize;
                    _entryBubbleRootId = bubble.rootId;
                    Vector2 targetPos;
                    float targetOrtho;
                    ComputeFramedCamera(bubble, cam, out targetPos, out targetOrtho);
                    StartTransition(targetPos, targetOrtho, true, false);
                }
            }
            else
            {
                // Hold the union's frame instead of retargeting the camera; the crossfade
                // alone reveals LayoutMaker. RollToLayoutMaker stays false.
                StartTransition(Vector2.zero, 0f, true, false);
            }

            // The tap handler is added once per Enter and removed only in the cleanup of the exit
            // transition. The IsActive guard above stops a second subscription.
            LayoutMakerDialogueBubble.OnTapped += HandleBubbleTapped;

            Debug.Log($"[LayoutMakerView] Entered (cursor={_navElementId})");
        }

        public void Exit()
        {
            // A second Exit during the fade-out does nothing. _isExiting is reset only by the
            // cleanup.
            if (!IsActive || _isExiting) return;

            _isExiting = true;
            PulseLedger.Note("exit layout maker");
            RollToLayoutMaker = false;

            if (!_embedded)
            {
                CameraController ctrl = CameraController.Instance;
                // The ortho size falls back from the saved value, to the live one, to 1. Example:
                // if Enter never saved a camera, _savedCameraOrtho is 0 and the controller's
                // current OrthoSize is used.
                float targetOrtho = _savedCameraOrtho > 0f ? _savedCameraOrtho : ctrl != null ? ctrl.OrthoSize : 1f;
                Vector2 targetPos;
                // The camera returns to the focused element if there is one. Otherwise it returns
                // to the saved target, but only if the view is still on the sheet it entered.
                // After a jump to another sheet it stays at the controller's current target.
                Element focus = GetExitFocusElement();
                if (focus != null)
                    targetPos = focus.position;
                else
                    targetPos = _currentBubbleRootId == _entryBubbleRootId
                        ? _savedCameraTarget
                        : ctrl != null ? ctrl.TargetPosition : Vector2.zero;
                StartTransition(targetPos, targetOrtho, false, true);
            }
            else
            {
                // Embedded exit passes a dummy position. TransitionRoutine skips the camera when
                // _embedded is set, so only the fade and the cleanup take effect.
                StartTransition(Vector2.zero,
                    CameraController.Instance != null ? CameraController.Instance.OrthoSize : 1f,
                    false, true);
            }

            Debug.Log("[LayoutMakerView] Exiting layoutMaker view");
        }

        /// <summary>
        /// The element the camera returns to on exit: the first selected card that
        /// resolves, otherwise the element under the path cursor.
        /// </summary>
        private Element GetExitFocusElement()
        {
            // With no registry there is nothing to resolve, so the camera falls back to the saved
            // or current target.
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return null;

            HashSet<string> selected = InputHandler.Instance?.SelectedCardIds;
            if (selected != null)
            {
                // The selected ids are a HashSet, so "first" means first in enumeration order. Ids
                // that no longer resolve are skipped.
                foreach (string id in selected)
                {
                    Element element = reg.GetElement(id);
                    if (element != null) return element;
                }
            }

            PathEntry sel = SelectedEntry;
            if (sel == null) return null;
            return reg.GetElement(sel.elementId);
        }

        public void OnElementClicked(string elementId, bool shiftHeld = false)
        {
            // Clicks count only while the view is open, and only for elements that exist and
            // belong to a sheet.
            if (!IsActive) return;
            if (string.IsNullOrEmpty(elementId)) return;

            Element element = StoryRegistry.Instance?.GetElement(elementId);
            if (element == null || string.IsNullOrEmpty(element.sheetId)) return;

            // A case element with a fork moves the cursor to its fork and chooses that case's
            // branch, rather than to the case itself.
            if (element.IsCase && !string.IsNullOrEmpty(element.forkId))
            {
                NavigateToCaseBranch(element);
                return;
            }

            Bubble owner = null;
            List<Bubble> bubbles = BubbleManager.Instance?.GetAllBubbles();
            if (bubbles != null)
            {
                // Linear search. The first bubble whose elementIds holds the id owns the element.
                // An element in no bubble ends the click.
                foreach (Bubble candidate in bubbles)
                {
                    if (candidate.elementIds.Contains(elementId))
                    {
                        owner = candidate;
                        break;
                    }
                }
            }
            if (owner == null) return;

            // A click on another sheet hands over to JumpToSheet. The path is not rebuilt here.
            if (owner.rootId != _currentBubbleRootId)
            {
                InputHandler.Instance?.SetSelection(elementId);
                JumpToSheet(owner, elementId);
                return;
            }

            // A second click on the cursor cycles through the routes that reach it.
            if (elementId == _navElementId)
            {
                CycleLitRoute(shiftHeld);
                return;
            }

            // The route search gets the current fork branches as a lookup. It gets null when there
            // is no StoryWalkMode.
            System.Func<string, int> branchOf = StoryWalkMode.Instance != null
                ? new System.Func<string, int>(StoryWalkMode.Instance.GetForkBranch)
                : null;
            Route route = Route.FirstRouteTo(owner, elementId, StoryRegistry.Instance, ForkManager.Instance, branchOf);
            if (route != null && StoryWalkMode.Instance != null)
            {
                // The route's fork choices are written into StoryWalkMode before the path is
                // rebuilt, so the new path follows that route to the clicked element.
                foreach (var choice in route.ForkChoices)
                    StoryWalkMode.Instance.SetForkBranch(choice.Key, choice.Value);
            }

            _navElementId = elementId;
            InputHandler.Instance?.SetSelection(elementId);
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            PushLitRoute(false);
        }

        private void NavigateToCaseBranch(Element caseElem)
        {
            // The fork must exist and belong to a sheet, and a bubble must own it. Otherwise the
            // click is dropped.
            Element fork = StoryRegistry.Instance?.GetElement(caseElem.forkId);
            if (fork == null || string.IsNullOrEmpty(fork.sheetId)) return;

            Bubble owner = BubbleManager.Instance?.GetBubbleForElement(fork.id);
            if (owner == null) return;

            // The branch index is the case's position in the fork's outgoing connections. Example:
            // connections [a, b, c] and case b give branch 1. If the case is not found (-1), the
            // branch is left unchanged.
            int branch = fork.outgoingConnections.IndexOf(caseElem.id);
            if (branch >= 0)
                StoryWalkMode.Instance?.SetForkBranch(fork.id, branch);

            if (owner.rootId != _currentBubbleRootId)
            {
                InputHandler.Instance?.SetSelection(caseElem.id);
                JumpToSheet(owner, fork.id);
                return;
            }

            // The path cursor sits on the fork, while the selection stays on the case element that
            // was clicked.
            _navElementId = fork.id;
            InputHandler.Instance?.SetSelection(caseElem.id);
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            PushLitRoute(false);
        }

        private void CycleLitRoute(bool reverse)
        {
            if (string.IsNullOrEmpty(_currentBubbleRootId) || string.IsNullOrEmpty(_navElementId)) return;

            Bubble bubble = FindBubbleByRoot(_currentBubbleRootId);
            if (bubble == null) return;

            // All routes to the cursor are listed. This time no branch lookup is passed, so every
            // branch combination is offered.
            List<Route> routes = Route.EnumerateRoutesTo(bubble, _navElementId, StoryRegistry.Instance, ForkManager.Instance, null).ToList();
            if (routes.Count == 0) return;

            // The current route is the first one whose fork choices all match the live branches.
            // If none match, or there is no StoryWalkMode (then every branch reads as 0), index 0
            // is used.
            int current = 0;
            for (int i = 0; i < routes.Count; i++)
            {
                bool matches = true;
                foreach (var choice in routes[i].ForkChoices)
                {
                    int branch = StoryWalkMode.Instance != null ? StoryWalkMode.Instance.GetForkBranch(choice.Key) : 0;
                    if (branch != choice.Value)
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    current = i;
                    break;
                }
            }

            // The index wraps both ways. Example: with 3 routes, current 0 and reverse, next is
            // (0-1+3)%3 = 2. With a single route next equals current and nothing changes.
            int next = reverse ? (current - 1 + routes.Count) % routes.Count : (current + 1) % routes.Count;
            if (next == current) return;

            if (StoryWalkMode.Instance != null)
            {
                // Applying the next route's fork choices is what switches the route. The refreshes
                // below then redraw from those branches.
                foreach (var choice in routes[next].ForkChoices)
                    StoryWalkMode.Instance.SetForkBranch(choice.Key, choice.Value);
            }

            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            PushLitRoute(false);
        }

        // ── Transition ────────────────────────────────────────────────────

        public bool IsTransitioning => _transitionCo != null;

        private void StartTransition(Vector2 toPos, float toOrtho, bool fadeIn, bool runCleanup)
        {
            // Only one transition runs at a time. A transition stopped here never reaches its own
            // cleanup or its reset of _transitionCo, so the new routine takes over both.
            if (_transitionCo != null) StopCoroutine(_transitionCo);
            _transitionCo = StartCoroutine(TransitionRoutine(toPos, toOrtho, fadeIn, runCleanup));
        }

        private IEnumerator TransitionRoutine(Vector2 toPos, float toOrtho, bool fadeIn, bool runCleanup)
        {
            CameraController ctrl = CameraController.Instance;
            // The start values are read from live state when the routine begins, so an interrupted
            // fade or camera move continues from where it stopped. Without a controller the start
            // equals the target, so there is no motion.
            Vector2 fromPos = ctrl != null ? ctrl.CurrentDataPosition : toPos;
            float fromOrtho = ctrl != null ? ctrl.OrthoSize : toOrtho;
            float fromAlpha = _canvasGroup != null ? _canvasGroup.alpha : fadeIn ? 0f : 1f;
            float toAlpha = fadeIn ? 1f : 0f;
            float fromRoll = ctrl != null ? ctrl.AppliedViewRoll : 0f;
            // The fade-in rolls toward the layout maker roll target. The fade-out rolls back to
            // the normal orientation roll.
            float toRoll = fadeIn
                ? (ctrl != null ? ctrl.LayoutMakerRollTarget : 0f)
                : (ctrl != null ? ctrl.OrientationRoll : 0f);

            float t = 0f;
            while (t < 1f)
            {
                // Unscaled time keeps the transition length fixed whatever the time scale. t is
                // clamped so that the final frame lands exactly on the target values.
                t += Time.unscaledDeltaTime / TransitionDuration;
                if (t > 1f) t = 1f;
                // Smootherstep easing.
                float eased = t * t * t * (t * (6f * t - 15f) + 10f);

                // The camera is moved only in full-screen mode. Embedded mode keeps the
                // surrounding frame and only changes alpha.
                if (ctrl != null && !_embedded)
                {
                    Vector2 pos = Vector2.Lerp(fromPos, toPos, eased);
                    float ortho = Mathf.Lerp(fromOrtho, toOrtho, eased);
                    ctrl.RestoreState(pos, ortho);
                    // LerpAngle takes the shorter way round. Example: from 350 to 10 passes
                    // through 0, not through 180.
                    ctrl.SetTransitionRoll(Mathf.LerpAngle(fromRoll, toRoll, eased));
                }
                if (_canvasGroup != null)
                    _canvasGroup.alpha = Mathf.Lerp(fromAlpha, toAlpha, eased);

                yield return null;
            }

            // The transition roll is handed back to the controller only when the camera was
            // driven.
            if (ctrl != null && !_embedded)
                ctrl.EndTransitionRoll();

            // Only the exit passes runCleanup. Teardown waits until the fade-out has finished, so
            // the content stays visible while it fades.
            if (runCleanup)
            {
                LayoutMakerDialogueBubble.OnTapped -= HandleBubbleTapped;
                _canvasRoot.SetActive(false);
                IsActive = false;
                _isExiting = false;
                // The _embedded test still sees this session's mode here, because _embedded is
                // reset last.
                if (!_embedded) BubbleManager.Instance?.SetLayoutMakerFocus(null);
                _path.Clear();
                _currentBubbleRootId = null;
                _entryBubbleRootId = null;
                _navElementId = null;
                _sheetNavMemory.Clear();
                _selectedIndex = _reachIndex = -1;
                ClearLayoutMakerContent();
                PushLitRoute(true);

                // Timeline, toolkit and chapter board are disposed and set to null, so the next
                // Enter (EnsureTimeline, for example) builds them again.
                if (_timeline != null) { _timeline.Dispose(); _timeline = null; }
                if (_entryToolkit != null) { _entryToolkit.Dispose(); _entryToolkit = null; }
                if (_chapterBoard != null) { _chapterBoard.Dispose(); _chapterBoard = null; }
                _sheetStripOpen = false;
                _stripFade = 0f;

                // The group is left opaque while its root is inactive. Enter sets it back to 0
                // before the next fade-in.
                if (_canvasGroup != null) _canvasGroup.alpha = 1f;
                if (_canvas != null) _canvas.sortingOrder = DEFAULT_SORTING_ORDER;
                _embedded = false;
            }

            // Clearing the handle makes IsTransitioning false.
            _transitionCo = null;
        }

        /// <summary>
        /// Camera framing for a sheet: the ortho size fits the sheet into its slot,
        /// and the position offsets the sheet beside the chrome.
        /// </summary>
        private void ComputeFramedCamera(Bubble bubble, Camera cam, out Vector2 targetPos, out float targetOrtho)
        {
            // The sheet size is twice the bubble extents. The ortho size is the larger of two
            // fits, so both fits hold.
            float aspect = cam.aspect;
            float sheetHeight = bubble.extents.y * 2f;
            float sheetWidth = bubble.extents.x * 2f;

            if (CameraController.Instance != null && CameraController.Instance.IsHorizontalFlow)
            {
                // Example: width 10, height 4, aspect 1.6 gives 10/(2*1.6*0.9) ≈ 3.47 by width and
                // 4/0.84 ≈ 4.76 by height, so the ortho size is 4.76.
                float orthoByWidth = sheetWidth / (2f * aspect * 0.9f);
                float orthoByHeight = sheetHeight / 0.84f;
                targetOrtho = Mathf.Max(orthoByWidth, orthoByHeight);
                // A zero-sized sheet gives ortho 0, so the size saved at Enter is used instead.
                if (targetOrtho <= 0f) targetOrtho = _savedCameraOrtho;

                // The shift along the camera's up vector is 0.48 of the ortho size. At ortho 5
                // that is 2.4. The shift is subtracted from the centre with its x and y exchanged.
                Vector3 shift = cam.transform.up * (0.48000002f * targetOrtho);
                targetPos = bubble.center - new Vector2(shift.y, shift.x);
                return;
            }

            // Vertical flow uses the larger of the two fits. A zero result falls back to the saved
            // ortho size, as in the horizontal case.
            float orthoBySheetHeight = sheetHeight / (2f * aspect * SheetWidthFraction);
            float orthoBySheetWidth = sheetWidth / 1.7f;
            targetOrtho = Mathf.Max(orthoBySheetHeight, orthoBySheetWidth);
            if (targetOrtho <= 0f) targetOrtho = _savedCameraOrtho;

            // The offset is 0.3125 of the visible width. Example: ortho 5 and aspect 1.6 give a
            // view width of 16, so the offset is 5. It is added to the centre with its x and y
            // exchanged.
            float viewWidth = 2f * targetOrtho * aspect;
            Vector3 offset = cam.transform.right * (0.3125f * viewWidth);
            targetPos = bubble.center + new Vector2(offset.y, offset.x);
        }

        // ── Chrome layout ─────────────────────────────────────────────────

        private void ApplyChromeLayout(bool horizontal)
        {
            // Without the wrapper rect no chrome is laid out, and that includes the bands.
            if (_chromeWrapperRect == null) return;

            if (_embedded)
            {
                // Embedded mode uses fixed anchors and pixel-sized bands. The window choice below
                // (horizontal or vertical) is skipped.
                _chromeWrapperRect.anchorMin = EMBEDDED_ANCHOR_MIN;
                _chromeWrapperRect.anchorMax = EMBEDDED_ANCHOR_MAX;
                _chromeWrapperRect.offsetMin = Vector2.zero;
                _chromeWrapperRect.offsetMax = Vector2.zero;
                ApplyEmbeddedBands();
                return;
            }

            // The default bands are put back first, so a session that follows an embedded one does
            // not keep the pixel-sized bands.
            RestoreDefaultBands();
            if (horizontal)
            {
                // Horizontal flow puts the chrome in the middle half of the lower screen. Vertical
                // flow puts it in a window on the right.
                _chromeWrapperRect.anchorMin = new Vector2(0.25f, 0f);
                _chromeWrapperRect.anchorMax = new Vector2(0.75f, 0.5f);
            }
            else
            {
                _chromeWrapperRect.anchorMin = new Vector2(0.375f, 0.2083f);
                _chromeWrapperRect.anchorMax = new Vector2(0.9583f, 0.7917f);
            }
            _chromeWrapperRect.offsetMin = Vector2.zero;
            _chromeWrapperRect.offsetMax = Vector2.zero;
        }

        private void ApplyEmbeddedBands()
        {
            if (_headerRect != null)
            {
                _headerRect.anchorMin = new Vector2(EMBEDDED_BAND_INSET, 1f);
                _headerRect.anchorMax = new Vector2(0.98f, 1f);
                // The header hangs EMBEDDED_HEADER_PX down from the top edge, and the footer rises
                // EMBEDDED_FOOTER_PX from the bottom edge. The inner viewport is inset by the same
                // amounts so it fills the space between them.
                _headerRect.offsetMin = new Vector2(0f, -EMBEDDED_HEADER_PX);
                _headerRect.offsetMax = Vector2.zero;
            }
            if (_footerRect != null)
            {
                _footerRect.anchorMin = new Vector2(EMBEDDED_BAND_INSET, 0f);
                _footerRect.anchorMax = new Vector2(0.98f, 0f);
                _footerRect.offsetMin = Vector2.zero;
                _footerRect.offsetMax = new Vector2(0f, EMBEDDED_FOOTER_PX);
            }
            if (_innerViewportRect != null)
            {
                _innerViewportRect.anchorMin = Vector2.zero;
                _innerViewportRect.anchorMax = Vector2.one;
                _innerViewportRect.offsetMin = new Vector2(0f, EMBEDDED_FOOTER_PX);
                _innerViewportRect.offsetMax = new Vector2(0f, -EMBEDDED_HEADER_PX);
            }
        }

        private void RestoreDefaultBands()
        {
            if (_headerRect != null)
            {
                _headerRect.anchorMin = new Vector2(BandLeftAnchor, 1f);
                _headerRect.anchorMax = new Vector2(BandRightAnchor, 1f);
                _headerRect.offsetMin = Vector2.zero;
                _headerRect.offsetMax = Vector2.zero;
            }
            if (_footerRect != null)
            {
                _footerRect.anchorMin = new Vector2(BandLeftAnchor, 0f);
                // In default mode the footer is a fraction of the wrapper's height, and the inner
                // viewport starts at that same fraction so the two do not overlap.
                _footerRect.anchorMax = new Vector2(BandRightAnchor, FooterHeightFraction);
                _footerRect.offsetMin = Vector2.zero;
                _footerRect.offsetMax = Vector2.zero;
            }
            if (_innerViewportRect != null)
            {
                _innerViewportRect.anchorMin = new Vector2(0f, FooterHeightFraction);
                _innerViewportRect.anchorMax = new Vector2(1f, 1f);
                _innerViewportRect.offsetMin = Vector2.zero;
                _innerViewportRect.offsetMax = Vector2.zero;
            }
        }

        private void PressArrow(KeyCode key)
        {
            StoryWalkMode sw = StoryWalkMode.Instance;
            if (sw == null) return;
            // The pressed key is compared against the four keys that ArrowKeys gives. A key that
            // matches none of them does nothing.
            ArrowKeys(out KeyCode next, out KeyCode back, out KeyCode up, out KeyCode down);
            if (key == next)      StepAlongFlow(sw.OverheadStepForward);
            else if (key == back) StepAlongFlow(sw.OverheadStepBack);
            else if (key == down) { sw.OverheadSelectBranch(-1, false); ResyncFromSelection(); }
            else if (key == up)   { sw.OverheadSelectBranch(1, false);  ResyncFromSelection(); }
        }

        private void StepAlongFlow(System.Action step)
        {
            // _stayOnSheet is set only while the step runs, and only when embedded. The finally
            // block clears it even if the step throws.
            _stayOnSheet = _embedded;
            try { step(); ResyncFromSelection(); }
            finally { _stayOnSheet = false; }
        }

        /// <summary>A Turn under the cursor that has a paired turn navigates to
        /// that pair.</summary>
        private void ActivateCursor()
        {
            Element cursor = StoryRegistry.Instance?.GetElement(SelectedElementId);
            // Only Turn elements with a paired turn react to Enter. Every other cursor element
            // ignores it.
            if (cursor == null || cursor.elementType != ElementType.Turn) return;
            if (string.IsNullOrEmpty(cursor.pairedTurnId)) return;
            NavigateToElement(cursor.pairedTurnId, true);
        }

        private void DeleteSelectedFrame()
        {
            PathEntry sel = SelectedEntry;
            // Delete acts only when the path cursor is on a Frame.
            if (sel == null || sel.elementType != ElementType.Frame) return;
            DeleteFrame(sel.elementId);
        }

        public void HandleInput()
        {
            // When HandleQuadCornerDrag returns true, the whole-quad drag is skipped for this
            // frame. Both run before the sheet check, so dragging does not depend on a current
            // bubble.
            if (!HandleQuadCornerDrag())
                HandleQuadDrag();
            if (string.IsNullOrEmpty(_currentBubbleRootId)) return;

            StoryWalkMode sw = StoryWalkMode.Instance;
            if (sw == null) return;

            if (_embedded && _sheetStripOpen && _timeline != null)
            {
                // Sheet strip open: held next/back scrub, up/down step the route,
                // Delete removes the selected frame, Enter activates the cursor.
                ArrowKeys(out var scrubNext, out var scrubBack, out var scrubUp, out var scrubDown);
                // A held scrub value takes priority over the keys. Next and back use GetKey, so
                // holding them scrubs every frame. The other keys react once per press.
                if (_scrubHeld != 0) { Scrub(_scrubHeld); return; }
                if (UnityEngine.Input.GetKey(scrubNext)) { Scrub(1f); return; }
                if (UnityEngine.Input.GetKey(scrubBack)) { Scrub(-1f); return; }
                if (UnityEngine.Input.GetKeyDown(scrubDown)) { StepRoute(-1); return; }
                if (UnityEngine.Input.GetKeyDown(scrubUp)) { StepRoute(1); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.Delete) || UnityEngine.Input.GetKeyDown(KeyCode.Backspace)) { DeleteSelectedFrame(); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter)) ActivateCursor();
                // While the strip is open, the normal arrow handling below never runs.
                return;
            }

            ArrowKeys(out var next, out var back, out var up, out var down);
            // Only the first matching key acts in a frame, because each branch returns.
            if (UnityEngine.Input.GetKeyDown(next)) { PressArrow(next); return; }
            if (UnityEngine.Input.GetKeyDown(back)) { PressArrow(back); return; }
            if (UnityEngine.Input.GetKeyDown(down)) { PressArrow(down); return; }
            if (UnityEngine.Input.GetKeyDown(up)) { PressArrow(up); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
                ActivateCursor();
        }

        // ── Quad drag ─────────────────────────────────────────────────────

        /// <summary>
        /// The canvas of the currently selected frame, or null when the mark
        /// cursor is not on a frame.
        /// </summary>
        private FrameSketchCanvas GetCurrentFrameCanvas()
        {
            PathEntry sel = SelectedEntry;
            if (sel == null || sel.elementType != ElementType.Frame) return null;
            return FrameSketchCanvasRegistry.GetByFrameId(sel.elementId);
        }

        /// <summary>
        /// One-finger drag of the frame quad under the press. Mouse-down presses
        /// that land on a dialogue bubble or its handle are skipped so the bubble's
        /// own drag still works.
        /// </summary>
        private void HandleQuadDrag()
        {
            if (_viewportRect == null) return;

            // A drag starts only on a press when no drag is active. A press over a bubble, outside
            // the viewport or over no quad starts nothing.
            if (UnityEngine.Input.GetMouseButtonDown(0) && !_quadDragActive)
            {
                Vector2 mousePos = UnityEngine.Input.mousePosition;
                if (IsPointerOverBubbleOrHandle(mousePos)) return;

                if (!ScreenToViewportNormalized(mousePos, out Vector2 normalized))
                    return;

                if (!TryFindQuadUnderCursor(normalized, out string frameId, out FrameSketchCanvas canvas, out Vector2[] startCorners))
                    return;

                _quadDragCanvas = canvas;
                _quadDragFrameId = frameId;
                _quadDragStartMouseNormalized = normalized;
                _quadDragStartCorners = startCorners;
                // The caption is grabbed before the drag is marked active, so its start position
                // is captured before any move.
                GrabCaption(frameId);
                _quadDragActive = true;
            }

            if (!_quadDragActive) return;

            if (UnityEngine.Input.GetMouseButton(0))
            {
                Vector2 mousePos = UnityEngine.Input.mousePosition;
                // A frame where the mouse is outside the viewport skips the move but keeps the
                // drag alive.
                if (!ScreenToViewportNormalized(mousePos, out Vector2 normalized))
                    return;

                // dx and dy are measured from the press, not from the last frame. So
                // RewriteQuadToSnapshot runs first, and the caption moves from _rideStart rather
                // than from where it last was.
                float dx = normalized.x - _quadDragStartMouseNormalized.x;
                float dy = normalized.y - _quadDragStartMouseNormalized.y;
                RewriteQuadToSnapshot();

                // TranslateQuad returns the delta it actually applied, and the caption follows
                // that value.
                Vector2 clampDelta = _quadDragCanvas.TranslateQuad(dx, dy);
                RideCaption(_rideStart + clampDelta);
                return;
            }

            // Mouse-up: land the riding caption and release the drag.
            DropCaption(_quadDragFrameId);
            _quadDragActive = false;
            _quadDragCanvas = null;
            _quadDragFrameId = null;
            _quadDragStartCorners = null;
        }

        // ── Quad geometry helpers ─────────────────────────────────────────

        /// <summary>
        /// What moves with a dragged quad: the caption bubble of the frame. It
        /// glides with the frame while dragging, then lands on the move.
        /// </summary>
        private void GrabCaption(string frameId)
        {
            // Without a bubble or a RectTransform, _rideBubble stays null. RideCaption and
            // DropCaption then do nothing to a caption.
            _rideBubble = FindBubbleForFrame(frameId);
            RectTransform rt = _rideBubble != null ? _rideBubble.GetComponent<RectTransform>() : null;
            if (rt == null) { _rideBubble = null; return; }
            _rideWidth = rt.anchorMax.x - rt.anchorMin.x;
            // The ride position is the caption's horizontal centre and its bottom anchor, both as
            // normalized anchors.
            _rideStart = new Vector2((rt.anchorMin.x + rt.anchorMax.x) * 0.5f, rt.anchorMin.y);
        }

        private void RideCaption(Vector2 centre)
        {
            if (_rideBubble != null)
                _rideBubble.SetPosition(centre.x, centre.y, _rideWidth);
        }

        private void DropCaption(string frameId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            RectTransform rt = _rideBubble != null ? _rideBubble.GetComponent<RectTransform>() : null;
            // The drop is saved only when the frame has a text id, the registry exists and the
            // caption is riding.
            string textId = string.IsNullOrEmpty(frameId) ? null : reg?.GetElementTextId(frameId);
            if (rt != null && reg != null && !string.IsNullOrEmpty(textId))
            {
                float w = rt.anchorMax.x - rt.anchorMin.x;
                float cx = (rt.anchorMin.x + rt.anchorMax.x) * 0.5f;
                // Normalized anchors are turned into 1920x1080 pixels, with y measured from the
                // top. Example: anchors x 0.4–0.6 and bottom 0.25 give left 768, y 810 and width
                // 384.
                UpdateBubblePosition(textId, reg.SelectedLanguage,
                    Mathf.RoundToInt((cx - w * 0.5f) * 1920f),
                    Mathf.RoundToInt((1f - rt.anchorMin.y) * 1080f),
                    Mathf.RoundToInt(w * 1920f));
            }
            // The ride is cleared whether or not the position was saved.
            _rideBubble = null;
        }

        /// <summary>
        /// Affine map from the quad bounding rect of <paramref name="from"/> to the
        /// quad bounding rect of <paramref name="to"/>, applied to <paramref name="p"/>.
        /// For an axis-aligned quad pair this is the exact translation.
        /// </summary>
        private static Vector2 MapIntoQuad(Vector2 p, Vector2[] from, Vector2[] to)
        {
            Rect a = QuadBounds(from);
            Rect b = QuadBounds(to);
            // Example: from (0,0)–(1,1) to (2,2)–(4,4) sends p (0.5,0.5) to (3,3). An axis less
            // than 0.0001 wide keeps p's coordinate unchanged.
            float x = a.width > 0.0001f ? b.xMin + (p.x - a.xMin) / a.width * b.width : p.x;
            float y = a.height > 0.0001f ? b.yMin + (p.y - a.yMin) / a.height * b.height : p.y;
            return new Vector2(x, y);
        }

        private static Rect QuadBounds(Vector2[] q)
        {
            // The array needs at least one point, because q[0] seeds the bounds. An empty array
            // throws.
            float xMin = q[0].x, xMax = q[0].x, yMin = q[0].y, yMax = q[0].y;
            for (int i = 1; i < q.Length; i++)
            {
                xMin = Mathf.Min(xMin, q[i].x);
                xMax = Mathf.Max(xMax, q[i].x);
                yMin = Mathf.Min(yMin, q[i].y);
                yMax = Mathf.Max(yMax, q[i].y);
            }
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }
    }
}
