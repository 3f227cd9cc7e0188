/*
 * Runs the Layout Maker view mode as a single scene-wide instance that keeps one story sheet in
 * focus and tracks a selected element on a path through that sheet. Entry comes from
 * EnterEmbedded, a timed auto-enter request or a pending focus request. Update then polls each
 * frame: it follows the focused sheet when its root changes or the sheet disappears, re-frames the
 * camera when the sheet's bounds or the turn-scout state change, and fades and redraws grab marks.
 * Registry edits rebuild the path from the navigation element and refresh the viewport, content
 * and lit route. Grab marks are drawn from a reused pool of bars whose use count is reset each
 * redraw.
 */
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Grid;
using MiroRo.Input;
using MiroRo.LayoutMaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// Presentation mode dedicated to viewing Layout Maker frames in their story position.
    /// Phone-shaped viewport centered on the selected element's bubble.
    /// </summary>
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Singleton + state
        // ------------------------------------------------------------------

        public static LayoutMakerViewMode Instance { get; private set; }

        /// <summary>
        /// False until the mode is entered; nearly every per-frame tick and public request returns
        /// early while it is false.
        /// </summary>
        public bool IsActive { get; private set; }
        /// <summary>
        /// While set, WatchFocusedSheet stops following and re-framing the sheet.
        /// </summary>
        private bool _isExiting;

        public bool RollToLayoutMaker { get; private set; }
        private bool _embedded;
        public bool IsEmbedded => _embedded;

        /// <summary>
        /// The three sorting orders below are for the mode's canvas, and a canvas with a higher
        /// order draws over one with a lower order.
        /// </summary>
        private Canvas _canvas;

        private const int EMBEDDED_SORTING_ORDER = 120;
        private const int DEFAULT_SORTING_ORDER = 110;

        private const float PHONE_OVERHANG_X = 0.1376f;
        private const float PHONE_OVERHANG_Y = 0.059f;

        private const float EMBEDDED_HEADER_PX = 76f;
        private const float EMBEDDED_FOOTER_PX = 88f;
        // Inset for the band side panels off the book rim.
        private const float EMBEDDED_BAND_INSET = 0.02f;

        private const float HeaderHeightFraction = 0f;
        private const float FooterHeightFraction = 0.2f;

        // Horizontal anchors for each band.
        private const float BandLeftAnchor = 0.175f;
        private const float BandRightAnchor = 0.825f;

        private IllustratorTimeline _timeline;
        private FrameEntryToolkit _entryToolkit;
        private IllustratorChapterBoard _chapterBoard;
        private bool _sheetStripOpen;
        private string _boardSheetId;
        private float _stripFade;
        private bool _stayOnSheet;

        /// <summary>
        /// The focused sheet is identified by its root element id rather than by a Bubble
        /// reference, so it can be looked up again after sheets are recomputed.
        /// </summary>
        private string _currentBubbleRootId;
        /// <summary>
        /// Target of the lit route and source of the path; when its element is deleted,
        /// OnRegistryChanged resets it to the sheet root.
        /// </summary>
        private string _navElementId;
        private int _routeIndex;
        private string _entryBubbleRootId;
        private Vector2 _savedCameraTarget;
        private float _savedCameraOrtho;

        private const float SheetWidthFraction = 0.33f;
        private const float SheetHeightFraction = 0.85f;
        private const float SheetCenterViewportX = 0.1875f;
        private const float BoardEdgeBuffer = 6f;

        private CanvasGroup _canvasGroup;
        private Coroutine _transitionCo;
        private const float TransitionDuration = 0.8f;

        private GameObject _canvasRoot;
        private RectTransform _headerRect;
        private RectTransform _footerRect;
        private GameObject _sentenceObj;
        private TextMeshProUGUI _sentenceLabel;
        private Image[] _swatchBorders;
        private int _activeSwatchIndex;

        private bool _quadDragActive;
        private string _quadDragFrameId;
        private Vector2 _quadDragStartMouseNormalized;
        private Vector2[] _quadDragStartCorners;
        private FrameSketchCanvas _quadDragCanvas;

        private LayoutMakerDialogueBubble _rideBubble;
        private Vector2 _rideStart;
        private float _rideWidth;

        private bool _cornerDragActive;
        private string _cornerDragFrameId;
        private FrameSketchCanvas _cornerDragCanvas;
        private int _cornerDragIndex;
        private Vector2[] _cornerDragStartCorners;
        private Vector2 _cornerDragStartMouseNormalized;
        private const float CornerHitThresholdPx = 28f;

        private RectTransform _swatchHostRT;
        private string _currentFrameId;
        private const string CaptionPlaceholder = "(Describe what we see)";

        private RectTransform _viewportRect;
        private RectTransform _chromeWrapperRect;
        private RectTransform _innerViewportRect;
        private TMP_FontAsset _federoFont;
        private TMP_FontAsset _kleeFont;
        private string _displayedSheetId;
        private LayoutMakerToolbar _toolbar;
        private string _lastDisplayedLanguage;
        private RectTransform _bubbleOverlay;
        private RectTransform _phoneBodyRect;
        private RectTransform _handleOverlay;

        private Words _overheadLabel;
        private Words _announce;
        private Words _prompt;

        /// <summary>
        /// Turn-scout framing: the ortho size is multiplied by the zoom factor, then the camera
        /// target moves right by that enlarged size times the lead fraction.
        /// </summary>
        private const float TurnScoutZoomFactor = 1.35f;
        private const float TurnScoutLeadFraction = 0.55f;
        private bool _turnScoutActive;
        /// <summary>
        /// Snapshot of the focused sheet's bounds, compared against live bounds with a 0.01
        /// tolerance to decide whether to re-frame.
        /// </summary>
        private Vector2 _focusedSheetCenter;
        private Vector2 _focusedSheetExtents;

        /// <summary>
        /// Number of pooled grab bars placed in the current redraw; bars from this index onward are
        /// hidden afterwards.
        /// </summary>
        private int _grabBarsUsed;
        /// <summary>
        /// Mark sizes are in viewport pixels: bar thickness, serif and corner arm length, and the
        /// minimum bracket height.
        /// </summary>
        private const float MARK_WEIGHT = 4f;
        private const float MARK_SERIF = 15f;
        private const float MARK_MIN_SPAN = 22f;
        /// <summary>
        /// Fade of the whole handle overlay, tied to whether the sheet strip is open.
        /// </summary>
        private float _markFade;
        /// <summary>
        /// Element whose marks are currently drawn, with its own fade so marks can cross-fade
        /// between selections.
        /// </summary>
        private string _markedId;
        private float _markedFade;

        /// <summary>
        /// One pending focus request, dropped once handled, once the element disappears, or once
        /// the deadline passes.
        /// </summary>
        private string _pendingFocusElementId;
        private float _pendingFocusDeadline;

        private const float DOUBLE_TAP_S = 0.4f;
        private string _cornerLastTap;
        private float _cornerLastTapTime;
        private const float CARDINAL_SNAP_DEG = 12f;
        private const float SCRUB_PX_PER_S = 245f;
        private int _scrubHeld;
        private string _parkOn;
        private string _parkRequest;
        private bool _stripHeld;
        private bool _stripStale;
        private bool _orbDragging;
        private string _orbDragId;

        private const float OVERHEAD_H = 62f;
        private const float OVERHEAD_LIFT = 30f;
        private const float OVERHEAD_PAD = 26f;
        private const float OVERHEAD_FONT = 27f;
        private const float PROMPT_H = 44f;
        private const float PROMPT_DROP = 18f;
        private const float PROMPT_PAD = 22f;
        private const float PROMPT_FONT = 24f;
        private const float DEETS_PAD = 14f;
        private const float DEETS_FONT = 22f;
        private const float DEETS_TITLE_FONT = 25f;
        private const float DEETS_TITLE_H = 30f;
        private const float DEETS_SENTENCE_H = 100f;

        private TextMeshProUGUI _removeLabel;
        private GameObject _removeRoot;
        private const float DEETS_REMOVE_H = 34f;
        private TextMeshProUGUI _deetsTitle;
        private RectTransform _deetsExtras;
        private string _lastCompositionTrace;

        /// <summary>
        /// Fade duration in seconds; MoveTowards with a step of deltaTime / FADE_S takes a fade
        /// from 0 to 1 in 0.24 s.
        /// </summary>
        public const float FADE_S = 0.24f;

        private const float PLAY_FONT = 68f;
        private const float PLAY_INSET_X = 30f;
        private const float PLAY_INSET_Y = 22f;
        private GameObject _playRoot;
        private TextMeshProUGUI _playLabel;

        private const float EXCHANGE_FONT = 34f;
        private const float EXCHANGE_INSET_X = 30f;
        private const float EXCHANGE_INSET_Y = 22f;

        private const int SWATCH_COLUMNS = 6;
        private const string TimingAuto = "automatically";
        private const string TimingCustom = "after a set time";

        /// <summary>
        /// Each of these index-based accessors returns null for an out-of-range index, so -1 can
        /// mean nothing chosen.
        /// </summary>
        private SheetRoutes.Route CurrentRoute =>
            _routeIndex < 0 || _routeIndex >= _routes.Count ? null : _routes[_routeIndex];

        private PathEntry SelectedEntry =>
            _selectedIndex < 0 || _selectedIndex >= _path.Count ? null : _path[_selectedIndex];

        private PathEntry ReachedEntry =>
            _reachIndex < 0 || _reachIndex >= _path.Count ? null : _path[_reachIndex];

        /// <summary>
        /// Select an element on the current path, refreshing the viewport when it changes.
        /// </summary>
        public void PickElement(string elementId)
        {
            // Inactive mode, empty ids, ids not on the current path and the already-selected
            // element are all ignored, so a refresh only runs on a real change.
            if (!IsActive || string.IsNullOrEmpty(elementId)) return;
            int index = _path.FindIndex(e => e.elementId == elementId);
            if (index < 0 || index == _selectedIndex) return;
            _selectedIndex = index;
            RefreshViewport();
            UpdateLayoutMakerOpacity();
        }

        public string CurrentSheetId => SelectedEntry?.sheetId;

        public string SelectedElementId => SelectedEntry?.elementId;

        /// <summary>
        /// Singleton setup: a second instance destroys its own GameObject before building a canvas,
        /// so only the first instance owns one.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            BuildCanvas();
        }

        /// <summary>
        /// Subscribing in Start rather than Awake lets other objects' Awake run first, so the
        /// registry singleton has a chance to exist.
        /// </summary>
        private void Start()
        {
            // Listen for registry changes so we can refresh the Focused Sheet
            // view when the author edits our sheet (e.g., adding a new frame element).
            if (StoryRegistry.Instance != null)
                StoryRegistry.Instance.OnRegistryChanged += OnRegistryChanged;
        }

        /// <summary>
        /// Unsubscribing from these static-owner events keeps them from calling into a destroyed
        /// instance; removing a handler that was never added does nothing in C#.
        /// </summary>
        private void OnDestroy()
        {
            if (StoryRegistry.Instance != null)
                StoryRegistry.Instance.OnRegistryChanged -= OnRegistryChanged;
            LayoutMakerDialogueBubble.OnTapped -= HandleBubbleTapped;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Story registry changed — rebuild our path from NavElementId and refresh
        /// the render canvases so author-side edits are visible.
        /// </summary>
        private void OnRegistryChanged()
        {
            // Only the active mode reacts to edits, and only while its focused sheet still exists.
            if (!IsActive) return;
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;

            Bubble bubble = FindBubbleByRoot(_currentBubbleRootId);
            if (bubble == null) return; // focused sheet no longer exists — WatchFocusedSheet handles it

            // When the navigation element was deleted, the sheet root becomes the new target so
            // the path can still be rebuilt.
            if (reg.GetElement(_navElementId) == null)
                _navElementId = bubble.rootId;

            // Recorded so later language checks compare against the language shown after this
            // rebuild.
            _lastDisplayedLanguage = reg.SelectedLanguage;

            RebuildPathFromNav();
            // An empty path means nothing to show, so the refreshes and route lighting are
            // skipped.
            if (_path.Count == 0) return;

            RefreshViewport();
            RefreshLayoutMakerContent(true);
            PushLitRoute(false);
        }

        /// <summary>
        /// Follow the focused sheet's root element as its membership changes, refocusing
        /// elsewhere when the sheet is gone, and re-frame the camera when the turn scout
        /// toggles or the sheet's contents change.
        /// </summary>
        private void WatchFocusedSheet()
        {
            // Polled from Update; it does nothing while bubbles are being recomputed, so
            // half-updated sheet data is not read.
            if (!IsActive || _isExiting) return;
            if (string.IsNullOrEmpty(_currentBubbleRootId)) return;
            BubbleManager mgr = BubbleManager.Instance;
            if (mgr == null || mgr.SuppressRecomputation) return;

            Bubble focused = FindBubbleByRoot(_currentBubbleRootId);
            // The root id no longer names a sheet. Looking up the sheet that now holds that
            // element follows it, for example when it merged into another sheet. With no such
            // sheet, focus falls back to the origin sheet.
            if (focused == null)
            {
                Bubble follow = mgr.GetBubbleForElement(_currentBubbleRootId);
                if (follow == null) { RefocusOriginSheet(); return; }
                Debug.Log($"[LayoutMakerView] Focused sheet root changed: {_currentBubbleRootId} → {follow.rootId}");
                _currentBubbleRootId = follow.rootId;
                mgr.SetLayoutMakerFocus(_currentBubbleRootId);
                RebuildPathFromNav();
                if (_path.Count == 0) { RefocusOriginSheet(); return; }
                RefreshViewport();
                RefreshLayoutMakerContent(true);
                PushLitRoute(false);
                focused = follow;
            }

            // Turn scout: while a turn awaits its second pin, frame the sheet zoomed out
            // and led to the right; re-frame normally once it ends.
            bool winding = InputHandler.Instance != null
                && InputHandler.Instance.IsAwaitingSecondTurnPin;
            // A change in turn-scout state re-frames at once and returns, so the contents check
            // below does not start a second transition in the same frame.
            if (winding != _turnScoutActive)
            {
                _turnScoutActive = winding;
                SnapshotSheetBounds(focused);
                ApplyFraming(focused);
                return;
            }
            // While scouting, bounds are only snapshotted, so they are current when normal framing
            // resumes.
            if (_turnScoutActive) { SnapshotSheetBounds(focused); return; }

            ReframeIfSheetContentsChanged(focused);
        }

        /// <summary>
        /// Origin sheet dissolved — focus the sheet holding the story start element;
        /// failing that, the first remaining sheet; exit when there isn't one.
        /// </summary>
        private void RefocusOriginSheet()
        {
            // Prefers the sheet holding the story start element, then the first sheet in the
            // manager's list; with no sheets left the mode exits.
            StoryRegistry reg = StoryRegistry.Instance;
            Element start = reg != null && !string.IsNullOrEmpty(reg.StartElementId)
                ? reg.GetElement(reg.StartElementId) : null;
            Bubble target = start != null ? BubbleManager.Instance?.GetBubbleForElement(start.id) : null;
            if (target == null)
            {
                List<Bubble> all = BubbleManager.Instance?.GetAllBubbles();
                if (all != null && all.Count > 0) target = all[0];
            }
            if (target == null) { Exit(); return; }
            Debug.Log($"[LayoutMakerView] Focused sheet vanished — refocusing sheet {target.rootId}");
            // The start element is selected only if that sheet contains it; otherwise the sheet
            // root is selected.
            string pickId = start != null && target.elementIds.Contains(start.id) ? start.id : target.rootId;
            InputHandler.Instance?.SetSelection(pickId);
            JumpToSheet(target, pickId);
        }

        /// <summary>
        /// Re-frame only when the sheet's members changed and its bounds moved;
        /// otherwise just keep the snapshot current.
        /// </summary>
        private void ReframeIfSheetContentsChanged(Bubble bubble)
        {
            // The count comparison is a cheap short-circuit before the full set comparison.
            bool membersChanged = bubble.elementIds.Count != _focusedSheetMembers.Count
                || !_focusedSheetMembers.SetEquals(bubble.elementIds);
            bool boundsMoved = Vector2.Distance(bubble.center, _focusedSheetCenter) > 0.01f
                || Vector2.Distance(bubble.extents, _focusedSheetExtents) > 0.01f;
            // The cases: members unchanged but bounds moved means snapshot only with no camera
            // move; members changed with the same bounds means snapshot only; members changed and
            // bounds moved means snapshot and re-frame.
            if (!membersChanged) { if (boundsMoved) SnapshotSheetBounds(bubble); return; }
            SnapshotSheetBounds(bubble);
            if (!boundsMoved) return;
            ApplyFraming(bubble);
        }

        /// <summary>
        /// Frame a sheet in the viewport with an animated camera transition.
        /// </summary>
        private void ApplyFraming(Bubble bubble)
        {
            // Without a camera controller or main camera no framing happens, and the snapshot is
            // left as is.
            CameraController cam = CameraController.Instance;
            Camera unityCam = Camera.main;
            if (cam == null || unityCam == null) return;
            ComputeFramedCamera(bubble, unityCam, out Vector2 t, out float o);
            // Worked example: a framed ortho of 10 becomes 13.5, and the target x moves right by
            // 13.5 × 0.55 = 7.425 world units.
            if (_turnScoutActive)
            {
                o *= TurnScoutZoomFactor;
                t.x += o * TurnScoutLeadFraction;
            }
            Debug.Log($"[LayoutMakerView] Frame sheet {bubble.rootId}: target={t}, " +
                $"ortho={o:F2}{(_turnScoutActive ? " (turn scout)" : "")}");
            StartTransition(t, o, true, false);
        }

        private void SnapshotSheetBounds(Bubble bubble)
        {
            _focusedSheetCenter = bubble != null ? bubble.center : Vector2.zero;
            _focusedSheetExtents = bubble != null ? bubble.extents : Vector2.zero;
            _focusedSheetMembers.Clear();
            if (bubble != null) _focusedSheetMembers.UnionWith(bubble.elementIds);
        }

        private static Bubble FindBubbleByRoot(string rootId)
        {
            // Linear scan of all sheets matching on root id; returns null for an empty id or when
            // there is no bubble manager.
            if (string.IsNullOrEmpty(rootId) || BubbleManager.Instance == null) return null;
            var all = BubbleManager.Instance.GetAllBubbles();
            for (int i = 0; i < all.Count; i++) if (all[i].rootId == rootId) return all[i];
            return null;
        }

        /// <summary>
        /// Light the first route to the focused element on the map: its elements, its
        /// crossed connections and, on a fork, the chosen branch. With clear set or no
        /// focused sheet, the lighting clears.
        /// </summary>
        private void PushLitRoute(bool clear = false)
        {
            // Null sets are what get pushed to the three renderers when clearing.
            HashSet<string> litElements = null;
            HashSet<string> litConnections = null;
            if (!clear && !string.IsNullOrEmpty(_currentBubbleRootId))
            {
                Bubble bubble = FindBubbleByRoot(_currentBubbleRootId);
                // The route runs to the navigation element, or to the sheet root when there is
                // none. The fork branch chooser is passed only when story walk mode exists.
                string target = string.IsNullOrEmpty(_navElementId) ? _currentBubbleRootId : _navElementId;
                System.Func<string, int> branch = StoryWalkMode.Instance != null
                    ? StoryWalkMode.Instance.GetForkBranch : (System.Func<string, int>)null;
                Route route = Route.FirstRouteTo(bubble, target, StoryRegistry.Instance, ForkManager.Instance, branch);
                if (route != null)
                {
                    litElements = new HashSet<string>(route.ElementIds);
                    litConnections = new HashSet<string>();
                    // Connections are keyed as "source|dest" strings; the fork step below uses the
                    // same format.
                    foreach ((string source, string dest) in route.ConnectionPairs)
                        litConnections.Add(source + "|" + dest);
                }
                else
                {
                    // With no route found, only the sheet root is lit and no connections are.
                    litElements = new HashSet<string>();
                    litElements.Add(_currentBubbleRootId);
                    litConnections = new HashSet<string>();
                }

                Element targetElement = StoryRegistry.Instance?.GetElement(target);
                // On a fork target, the chosen outgoing branch is lit one step past the route. The
                // index is clamped, so branch 5 with two outgoing connections lights index 1.
                if (targetElement != null && targetElement.IsFork && targetElement.outgoingConnections.Count > 0)
                {
                    int branchIndex = StoryWalkMode.Instance != null
                        ? Mathf.Clamp(StoryWalkMode.Instance.GetForkBranch(target), 0, targetElement.outgoingConnections.Count - 1)
                        : 0;
                    string unrouteDest = targetElement.outgoingConnections[branchIndex];
                    litConnections.Add(target + "|" + unrouteDest);
                    litElements.Add(unrouteDest);
                }
            }
            CardManager.Instance?.SetLitRoute(litElements);
            ConnectionRenderer.Instance?.SetLitRoute(litConnections);
            ForkManager.Instance?.SetLitRoute(litConnections);
        }

        /// <summary>
        /// Ask for the story-start page to be entered as soon as possible; the request
        /// lapses after five seconds, or once the mode is active.
        /// </summary>
        public void RequestAutoEnterAtStoryStart()
        {
            // The deadline uses unscaled time, so a paused time scale does not stretch the 5 s
            // window. TryAutoEnter resets it to -1 to mean no request.
            _autoEnterDeadline = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Order matters: auto-enter runs first so a mode entered this frame is watched in the same
        /// frame. Each tick guards itself on its own state.
        /// </summary>
        private void Update()
        {
            TryAutoEnter();
            WatchFocusedSheet();
            TryPendingSheetFocus();
            TickChapterBoard();
            TickLayerFades();
            TickPlayCorner();
            TickWordSurfaces();
            TickGrabMarks();
            // The timeline advances on unscaled delta time, so it keeps moving when the game time
            // scale is zero.
            _timeline?.Tick(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Grab marks: fade the handle overlay with the sheet strip and cross-fade the
        /// marks to the selected element, then redraw them every frame.
        /// </summary>
        private void TickGrabMarks()
        {
            if (!IsActive || _handleOverlay == null) return;
            // The CanvasGroup is added on first use and then reused. Its alpha fades the whole
            // overlay with the sheet strip.
            var group = _handleOverlay.GetComponent<CanvasGroup>();
            if (group == null) group = _handleOverlay.gameObject.AddComponent<CanvasGroup>();
            bool sheetStage = _layers.Count > 0 && _sheetStripOpen;
            _markFade = Mathf.MoveTowards(_markFade, sheetStage ? 1f : 0f, Time.unscaledDeltaTime / FADE_S);
            group.alpha = _markFade;

            string pickedId = SelectedElementId;
            // Cross-fade: on a selection change the old marks fade to 0 over 0.24 s, then the new
            // id is taken and fades up over another 0.24 s.
            if (_markedId != pickedId)
            {
                _markedFade = Mathf.MoveTowards(_markedFade, 0f, Time.unscaledDeltaTime / FADE_S);
                if (_markedFade <= 0f) _markedId = pickedId;
            }
            else
            {
                _markedFade = Mathf.MoveTowards(_markedFade, 1f, Time.unscaledDeltaTime / FADE_S);
            }
            if (_layers.Count == 0) return;
            RefreshGrabMarks();
        }

        private void RefreshGrabMarks()
        {
            if (_handleOverlay == null || _viewportRect == null) return;
            _grabBarsUsed = 0;
            // A fully faded-out mark id matches no layer, so nothing is drawn.
            string shown = _markedFade > 0f ? _markedId : null;
            foreach (LayoutMakerLayer layer in _layers)
            {
                if (layer == null || !layer.gameObject.activeSelf) continue;
                if (layer.ElementId != shown) continue;
                // Ink is the layer's own fade times the mark fade; below 0.03 the layer's marks
                // are skipped.
                _markInk = FadeOf(layer.ElementId) * _markedFade;
                if (_markInk < 0.03f) continue;
                // Frames that don't pass ArtBeatsQuad get corner marks from the stored quad
                // string. Each corner draws arms toward its next and previous corner, wrapping
                // round: with four corners, corner 0 pairs with 1 and 3.
                if (layer.ElementType == MiroRo.Data.ElementType.Frame && !ArtBeatsQuad(layer))
                {
                    FrameData data = BankManager.Instance?.Frames?.Get(layer.ElementId);
                    if (data != null && !string.IsNullOrEmpty(data.quad)
                        && TryParseQuadString(data.quad, out Vector2[] quad))
                    {
                        int count = quad.Length;
                        for (int i = 0; i < count; i++)
                            DrawCornerMark(quad[i], quad[(i + 1) % count], quad[(i + count - 1) % count]);
                    }
                }
                foreach (var fieldBubble in layer.Bubbles)
                {
                    if (fieldBubble == null) continue;
                    RectTransform bubbleRect = fieldBubble.GetComponent<RectTransform>();
                    if (bubbleRect == null) continue;
                    DrawBubbleBrackets(bubbleRect);
                }
            }
            // Pool bars that were not used this redraw are hidden rather than destroyed.
            for (int i = _grabBarsUsed; i < _grabBars.Count; i++)
                if (_grabBars[i] != null && _grabBars[i].gameObject.activeSelf)
                    _grabBars[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Boundary markers around a caption bubble: a vertical bar on each side with a
        /// short serif at its top and bottom, drawn from the bubble's runtime rect.
        /// </summary>
        private void DrawBubbleBrackets(RectTransform bubbleRect)
        {
            // Corners 0 and 2 of GetWorldCorners are bottom-left and top-right. They become 0–1
            // viewport coordinates, and pixel sizes are divided by the viewport size.
            bubbleRect.GetWorldCorners(_cornerScratch);
            Vector2 wmin = WorldToViewportNorm(_cornerScratch[0]);
            Vector2 wmax = WorldToViewportNorm(_cornerScratch[2]);
            Rect viewport = _viewportRect.rect;
            float vh = Mathf.Max(viewport.height, 1f);
            float vw = Mathf.Max(viewport.width, 1f);
            float cy = (wmin.y + wmax.y) * 0.5f;
            // Bracket height is the bubble's pixel height, but at least MARK_MIN_SPAN (22 px). A
            // 60 px bubble gives half = 30 px.
            float half = Mathf.Max(Mathf.Abs(wmax.y - wmin.y) * vh, MARK_MIN_SPAN) * 0.5f;
            float halfV = half / vh;
            // The serif center sits 5.5 px from the bar center toward the bubble: (15 − 4) / 2. On
            // the left, a 15 px serif then spans from the bar's outer edge 2 px out to 13 px in.
            float halfH = (MARK_SERIF - MARK_WEIGHT) * 0.5f / vw;
            // The 2 px offset equals half the serif thickness, so each serif's outer edge lines up
            // with the bar's end.
            float eps = 2f / vh;
            for (int side = 0; side < 2; side++)
            {
                float cx = side == 0 ? wmin.x : wmax.x;
                // The left bar's serifs point right and the right bar's point left, so both point
                // into the bubble.
                float dir = side == 0 ? 1f : -1f;
                Bar(new Vector2(cx, cy), MARK_WEIGHT, half * 2f, 0f);
                float tickX = cx + dir * halfH;
                Bar(new Vector2(tickX, cy + halfV - eps), MARK_SERIF, MARK_WEIGHT, 0f);
                Bar(new Vector2(tickX, cy - halfV + eps), MARK_SERIF, MARK_WEIGHT, 0f);
            }
        }

        private Vector2 WorldToViewportNorm(Vector3 world)
        {
            // Maps a world point to 0–1 coordinates across the viewport rect; the width and height
            // floors of 1 avoid division by zero.
            Vector2 local = _viewportRect.InverseTransformPoint(world);
            Rect r = _viewportRect.rect;
            return new Vector2((local.x - r.xMin) / Mathf.Max(r.width, 1f),
                               (local.y - r.yMin) / Mathf.Max(r.height, 1f));
        }

        /// <summary>
        /// Corner mark: two arms running from the corner along its two edges.
        /// </summary>
        private void DrawCornerMark(Vector2 c, Vector2 next, Vector2 prev)
        {
            Arm(c, next);
            Arm(c, prev);
        }

        private void Arm(Vector2 from, Vector2 toward)
        {
            Rect vp = _viewportRect.rect;
            // The direction is taken in pixels before measuring, so length and angle are right on
            // a non-square viewport.
            Vector2 dn = toward - from;
            Vector2 dpx = new Vector2(dn.x * vp.width, dn.y * vp.height);
            float len = dpx.magnitude;
            // Edges shorter than half a pixel draw no arm.
            if (len < 0.5f) return;
            // An arm is at most 15 px and at most 45% of its edge, so arms from both ends of an
            // edge never meet. For a 100 px edge the arm is 15 px, centered 6.5 px from the
            // corner; for a 20 px edge it is 9 px, centered 3.5 px from the corner.
            float arm = Mathf.Min(MARK_SERIF, len * 0.45f);
            // Centering at arm / 2 − 1 px makes the arm start 1 px behind the corner, so the two
            // arms overlap there.
            Vector2 mid = from + dn * ((arm * 0.5f - 1f) / len);
            Bar(mid, arm, MARK_WEIGHT, Mathf.Atan2(dpx.y, dpx.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// One mark bar, taken from a pool reused each frame; unused bars are hidden
        /// afterwards.
        /// </summary>
        private void Bar(Vector2 norm, float w, float h, float angleDeg)
        {
            RectTransform bar;
            Image image;
            // Reuses the next pooled bar when one exists; otherwise a new one is created under the
            // handle overlay and added to the pool.
            if (_grabBarsUsed < _grabBars.Count)
            {
                bar = _grabBars[_grabBarsUsed];
                image = bar.GetComponent<Image>();
            }
            else
            {
                var go = new GameObject("Grab");
                go.transform.SetParent(_handleOverlay, false);
                bar = go.AddComponent<RectTransform>();
                image = go.AddComponent<Image>();
                // New bars don't block raycasts, so clicks go through to what lies under the
                // marks.
                image.raycastTarget = false;
                _grabBars.Add(bar);
            }
            if (image != null)
                image.color = Palette.WithAlpha(Palette.TrueWhite, 0.6f * _markInk);
            // Equal min and max anchors pin the bar to a normalized point of its parent; size and
            // rotation then apply around its center.
            bar.anchorMin = bar.anchorMax = norm;
            bar.pivot = new Vector2(0.5f, 0.5f);
            bar.sizeDelta = new Vector2(w, h);
            bar.anchoredPosition = Vector2.zero;
            bar.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
            if (!bar.gameObject.activeSelf) bar.gameObject.SetActive(true);
            _grabBarsUsed++;
        }

        // ============================================================
        // Chapter board — ticked only while embedded.
        // ============================================================
        private void TickChapterBoard()
        {
            if (_chapterBoard == null || !IsActive || !_embedded) return;
            TickStripFade();
            // The hover test uses the raw mouse position in screen pixels.
            bool rightHovered = _chapterBoard.ContainsScreenPoint((Vector2)UnityEngine.Input.mousePosition);
            _chapterBoard.Tick(rightHovered);
        }

        private void TryAutoEnter()
        {
            // Polls each frame until the Beginning element has a sheet or the request lapses. The
            // mode becoming active also ends the request.
            if (_autoEnterDeadline < 0f) return;
            if (IsActive || Time.unscaledTime > _autoEnterDeadline) { _autoEnterDeadline = -1f; return; }
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            // Uses the registry start element if it is a Beginning, otherwise the first Beginning
            // in registry order.
            Element start = string.IsNullOrEmpty(reg.StartElementId) ? null : reg.GetElement(reg.StartElementId);
            if (start == null || start.elementType != ElementType.Beginning)
            {
                start = null;
                foreach (var el in reg.GetAllElements())
                    if (el.elementType == ElementType.Beginning) { start = el; break; }
            }
            if (start == null) return;
            Bubble bubble = BubbleManager.Instance?.GetBubbleForElement(start.id);
            if (bubble == null) return;
            _autoEnterDeadline = -1f;
            // When the start element is not the sheet's root, the mode enters with jump set and
            // then clicks the start element so it becomes selected.
            bool jump = bubble.rootId != start.id;
            Enter(bubble, jump);
            if (jump && IsActive) OnElementClicked(start.id);
        }

        /// <summary>
        /// Focus the given element's sheet once the element lies within that sheet's
        /// bounds. Gives up after a short watchdog window.
        /// </summary>
        public void RequestFocusElementSheet(string elementId)
        {
            if (!IsActive || string.IsNullOrEmpty(elementId)) return;
            _pendingFocusElementId = elementId;
            // The 1.5 s window is measured in unscaled time; a newer request replaces an older
            // one.
            _pendingFocusDeadline = Time.unscaledTime + 1.5f;
        }

        private void TryPendingSheetFocus()
        {
            if (string.IsNullOrEmpty(_pendingFocusElementId)) return;
            if (!IsActive || Time.unscaledTime > _pendingFocusDeadline)
            {
                _pendingFocusElementId = null;
                return;
            }
            // A deleted element drops the request. An element with no sheet yet is retried next
            // frame.
            Element el = StoryRegistry.Instance?.GetElement(_pendingFocusElementId);
            if (el == null) { _pendingFocusElementId = null; return; }
            Bubble b = BubbleManager.Instance?.GetBubbleForElement(_pendingFocusElementId);
            if (b == null) return; // poll next frame
            Vector2 d = el.position - b.center;
            // The element must sit inside the sheet's center ± extents, with 0.01 tolerance,
            // before focusing. For center (0,0) and extents (5,3), a point at x = 5.005 passes and
            // x = 5.02 waits.
            if (Mathf.Abs(d.x) > b.extents.x + 0.01f || Mathf.Abs(d.y) > b.extents.y + 0.01f) return;
            string picked = _pendingFocusElementId;
            _pendingFocusElementId = null;
            // Within the focused sheet a click is enough. Another sheet needs the selection set
            // first and then a jump there.
            if (b.rootId == _currentBubbleRootId)
                OnElementClicked(picked);
            else
            {
                Debug.Log($"[LayoutMakerView] Focus hop: {picked} → sheet root {b.rootId}, " +
                    $"members={b.elementIds.Count}, center={b.center}, extents={b.extents}");
                InputHandler.Instance?.SetSelection(picked);
                JumpToSheet(b, picked);
            }
        }

        /// <summary>
        /// Enter Layout Maker embedded on the sheet with the given id; with no such sheet,
        /// falls back to the sheet holding the story's Beginning element.
        /// </summary>
        public void EnterEmbedded(string sheetId)
        {
            // Ignored while already active or with no bubble manager.
            if (IsActive) return;
            if (BubbleManager.Instance == null) return;
            Bubble bubble = null;
            if (!string.IsNullOrEmpty(sheetId))
            {
                // Sheets are matched on syntheticSheetId; an empty id skips the search.
                foreach (var b in BubbleManager.Instance.GetAllBubbles())
                {
                    if (b != null && b.syntheticSheetId == sheetId) { bubble = b; break; }
                }
            }
            if (bubble == null)
            {
                StoryRegistry reg = StoryRegistry.Instance;
                if (reg == null) return;
                Element start = string.IsNullOrEmpty(reg.StartElementId) ? null : reg.GetElement(reg.StartElementId);
                // The fallback uses the same rule as auto-enter: the registry start element if it
                // is a Beginning, otherwise the first Beginning found.
                if (start == null || start.elementType != ElementType.Beginning)
                {
                    start = null;
                    foreach (var el in reg.GetAllElements())
                        if (el.elementType == ElementType.Beginning) { start = el; break; }
                }
                if (start == null) return;
                bubble = BubbleManager.Instance.GetBubbleForElement(start.id);
            }
            if (bubble == null) return;
            // Enters without a jump; the third argument selects the embedded entry.
            Enter(bubble, false, true);
        }
    }
}
