using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MiroRo;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Grid;
using MiroRo.UI;
using MiroRo.UI.Quiz;

namespace MiroRo.Flow
{
    using Input = UnityEngine.Input;

    /// <summary>
    /// The chapter level on a parchment board styled after the sheet pane's blackboard.
    /// A chapter is a BEGINNING → ENDING arrow between two pieces of parchment. Unlike
    /// the status board it owns no screen or device — it embeds in the writer workspace
    /// and shows whatever project is open, because it is a view of authored content
    /// rather than of a run.
    /// Every chapter is a card (name tag, inlet column, outlet column); arrows are
    /// painted above the cards.
    /// MOUSE:
    ///   - The arrowhead doubles as a handle: press, drag onto an inlet to wire (the card
    ///     lights up as you hover it), onto the dashed tile past a loose arrow to make
    ///     that chapter's next one, or off into the dark to unlink.
    ///   - A beginning or ending row enters its chapter at that sheet; the name tag
    ///     renames the chapter; the "+" row adds a beginning; a double-click on a card
    ///     enters the chapter.
    /// CAMERA (pan, zoom, the cavity mask) is a PanZoomGestures navigator shared
    /// with the device drawings; this view owns only hit tests and board content.
    /// </summary>
    public class ChaptersBoard
    {
        // ---- Layout -------------------------------------------------------------
        #region Layout

        const float CARD_W = 420f, TAG_H = 44f, TAG_W = CARD_W * 0.82f, CARD_PAD = 12f;
        const float CARD_WASH = 0.34f, CARD_WASH_CURRENT = 0.18f;     // ink stain over the paper per card
        const float PARA_PAD_X = 14f, PARA_FONT = 22f;
        const float ROW_H = PARA_FONT + 10f, ROW_LEAD = 5f;     // one glyph height plus a line of air
        const float HEADER_H = 26f, HEADER_GAP = 4f;            // column captions
        const float PARA_PAD_TOP = 34f, INK_PX = 3f, ARROW_HEAD = 15f;
        const float READ_ZOOM = 0.95f;                                 // a fit never dozes below this
        const float CLICK_TOL_PX = 6f, HANDLE_R = 20f;
        const float ARROW_HOVER_SCALE = 1.40f, ARROW_HOVER_S = 0.12f;
        const float ARROW_TIP_GAP = 5f;                                // where a chapter arrow ends, short of the target card
        const float POKE_LEN = 42f;                                    // the length of a loose arrow
        const float ZONE_GAP = 24f, ZONE_W = 52f, ZONE_H = 52f, ZONE_FADE = 0.5f;

        const float DELETE_W = 92f, DELETE_H = 30f, DELETE_GAP = 4f;
        const float DELETE_HOVER_SCALE = 1.18f;
        const float ROW_HOVER_SCALE = 1.07f, ROW_HIT_PAD = 6f, ROW_HIT_MIN_W = 26f;
        const double DOUBLE_CLICK_S = 0.35;
        const float CARD_FADE_S = 0.6f;
        const float AUTO_COL_GAP = 130f, AUTO_ROW_AIR = ROW_H * 2.25f;
        static float HaloTop    => PARA_FONT;
        static float HaloBottom => PARA_PAD_TOP;
        static float AutoRowGap => HaloTop + HaloBottom + AUTO_ROW_AIR;
        const float EDGE_PAN_PX = 70f, EDGE_PAN_SPEED = 420f;

        const float MIN_ZOOM = 0.25f, MAX_ZOOM = 2.5f;
        const float PAPER_TILE_PX = 360f, EDGE_PAD = 40f, KEEP_PX = ROW_H * 5f;
        #endregion

        readonly RectTransform _root, _viewport, _content, _arrowLayer;
        readonly RawImage _paper;

        // Shared paper navigation. The view owns the node-specific geometry below.
        readonly PanZoomGestures _gestures = new PanZoomGestures(null) { PanVerb = "pan the chapters board" };
        readonly List<GameObject> _spawned = new List<GameObject>();
        ChapterGraph _graph;                                     // cleared/rebuilt in Refresh
        List<Bubble> _bubbles = new List<Bubble>();
        readonly Dictionary<string, Vector2> _cardPos = new Dictionary<string, Vector2>();
        readonly Dictionary<string, float> _cardBodyH = new Dictionary<string, float>(); // card height, body only
        readonly Dictionary<string, RectTransform> _cardRT = new Dictionary<string, RectTransform>();
        readonly Dictionary<string, Image> _cardFill = new Dictionary<string, Image>();
        readonly Dictionary<string, Color> _cardFillBase = new Dictionary<string, Color>();
        readonly Dictionary<string, RectTransform> _deleteRT = new Dictionary<string, RectTransform>();
        readonly Dictionary<string, float> _deleteHoverT = new Dictionary<string, float>();
        readonly Dictionary<string, Rect> _zoneRects = new Dictionary<string, Rect>();      // new-chapter tile per arrow drag
        readonly Dictionary<string, CanvasGroup> _zoneGroups = new Dictionary<string, CanvasGroup>();
        readonly Dictionary<string, Image> _zoneFills = new Dictionary<string, Image>();
        readonly Dictionary<string, float> _zoneAlpha = new Dictionary<string, float>();
        readonly Dictionary<string, float> _addRowY = new Dictionary<string, float>();
        readonly Dictionary<string, float> _rowsTop = new Dictionary<string, float>();
        readonly Dictionary<string, RectTransform> _rowRT = new Dictionary<string, RectTransform>();
        readonly Dictionary<string, float> _rowHoverT = new Dictionary<string, float>();
        readonly Dictionary<string, Rect> _rowHit = new Dictionary<string, Rect>();   // keyed by row key, not card
        readonly Dictionary<string, ChapterInlet> _rowInlet = new Dictionary<string, ChapterInlet>();
        readonly Dictionary<string, ChapterOutlet> _rowOutlet = new Dictionary<string, ChapterOutlet>();
        readonly Dictionary<string, string> _rowTag = new Dictionary<string, string>(); // row key -> chapterId
        double _lastClickTime = double.NegativeInfinity;
        readonly List<Handle> _handles = new List<Handle>();
        readonly Dictionary<string, RectTransform> _arrowHead = new Dictionary<string, RectTransform>();
        readonly Dictionary<string, float> _arrowHoverT = new Dictionary<string, float>();
        bool _fitPending = true;
        string _lastClickChapterId;
        TextMeshProUGUI _ruler;                                             // measures text wrap; never shown
        Vector2 _extentMin, _extentMax;
        bool _hasExtent;
        Handle _dragHandle;                                    // the held arrow, named by its outlet key
        Vector2 _handleGrab;                                   // arrowEnd minus press point: the handle keeps level
        GameObject _dragVisual;
        Vector2 _downScreen;
        bool _pressedOnHandle;
        bool _pressShielded;
        struct Column { public RectTransform parent; public Color ink; }   // header + its rows, together
        struct Frame { public RectTransform parent; public Color color; } // one kind of border edge

        public ChaptersBoard(Transform parent)
        {
            var rootGo = new GameObject("ChaptersBoard");
            rootGo.transform.SetParent(parent, false);
            _root = rootGo.AddComponent<RectTransform>();
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero; _root.offsetMax = Vector2.zero;

            // The cavity masks everything the board draws to the workspace pane.
            var cavityGo = new GameObject("Cavity");
            cavityGo.transform.SetParent(_root, false);
            _viewport = cavityGo.AddComponent<RectTransform>();
            _viewport.anchorMin = Vector2.zero; _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = Vector2.zero; _viewport.offsetMax = Vector2.zero;
            cavityGo.AddComponent<RectMask2D>();

            var paperGo = new GameObject("Parchment");
            paperGo.transform.SetParent(cavityGo.transform, false);
            var prt = paperGo.AddComponent<RectTransform>();
            prt.anchorMin = Vector2.zero; prt.anchorMax = Vector2.one;
            prt.offsetMin = Vector2.zero; prt.offsetMax = Vector2.zero;
            _paper = paperGo.AddComponent<RawImage>();
            _paper.texture = WriterArt.Parchment;
            _paper.color = Palette.Blackboard.Background;
            _paper.raycastTarget = true;

            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(cavityGo.transform, false);
            _content = contentGo.AddComponent<RectTransform>();
            _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
            _content.pivot = new Vector2(0.5f, 0.5f);
            _content.sizeDelta = Vector2.zero;

            var arrowsGo = new GameObject("Arrows");
            arrowsGo.transform.SetParent(contentGo.transform, false);
            _arrowLayer = arrowsGo.AddComponent<RectTransform>();
            _arrowLayer.anchorMin = _arrowLayer.anchorMax = new Vector2(0.5f, 0.5f);
            _arrowLayer.pivot = new Vector2(0.5f, 0.5f);
            _arrowLayer.sizeDelta = Vector2.zero;

            _gestures.OnChanged = ApplyNav;
            _gestures.Nav.MinZoom = MIN_ZOOM;
            _gestures.Nav.MaxZoom = MAX_ZOOM;
            _gestures.Nav.Zoom = READ_ZOOM;
        }

        // ---- Public API ---------------------------------------------------------

        /// <summary>Fires whenever the board selection changes.</summary>
        public Action OnSelectionChanged;

        /// <summary>
        /// Fires when a chapter is entered (a row click or a double-click on its body):
        /// the consumer runs its full workspace navigation for that chapter. sheetId,
        /// when set, scopes which of the chapter's sheets to open; null lets the
        /// consumer pick its standard landing.
        /// </summary>
        public Action<string, string> OnEnterChapter;

        public bool IsVisible => _root != null && _root.gameObject.activeSelf;
        public bool ContainsScreenPoint(Vector2 screen) =>
            _root != null && RectTransformUtility.RectangleContainsScreenPoint(_root, screen, null);

        /// <summary>The highlighted chapter.</summary>
        public string SelectedChapterId { get; private set; }

        public string SelectedChapterName =>
            SelectedChapterId == null
                ? null
                : BankManager.Instance?.ChapterConfig?.Get(SelectedChapterId)?.name;
        #region Viewing

        public void SetVisible(bool visible)
        {
            if (_root == null) return;
            _root.gameObject.SetActive(visible);
            // Each time the board is shown, the next Refresh refits the story. While it stays
            // visible, later refreshes keep the writer's pan and zoom.
            if (visible) _fitPending = true;            // fit on the next refresh
            else CancelDrag();                          // a press must not wire a node nobody is looking at
        }

        /// <summary>Wheel input, pivoting on the board's center.</summary>
        public void ZoomBy(float exponent) => _gestures.SetZoomTarget(
            _gestures.ZoomTarget * Mathf.Exp(exponent), Vector2.zero);

        #endregion

        #region Selection

        /// <summary>
        /// Highlights a chapter by id; fires OnSelectionChanged when the selection changes.
        /// </summary>
        public void Select(string chapterId)
        {
            // Re-selecting the current chapter returns early, so listeners only hear real changes.
            if (SelectedChapterId == chapterId) return;
            SelectedChapterId = chapterId;
            OnSelectionChanged?.Invoke();
        }

        #endregion

        public void Dispose()
        {
            Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        void Clear()
        {
            foreach (var go in _spawned)
                if (go != null) UnityEngine.Object.Destroy(go);
            _spawned.Clear();
            _cardRT.Clear(); _cardFill.Clear(); _cardFillBase.Clear(); _deleteRT.Clear();
            _cardPos.Clear(); _cardBodyH.Clear(); _addRowY.Clear(); _rowsTop.Clear();
            _rowRT.Clear(); _rowHit.Clear(); _rowInlet.Clear(); _rowOutlet.Clear(); _rowTag.Clear();
            _handles.Clear(); _arrowHead.Clear(); _zoneRects.Clear(); _zoneGroups.Clear(); _zoneFills.Clear();
        }

        #region Input

        /// <summary>Abandons a pan in progress; it is never committed.</summary>
        public void CancelPan() => _gestures.Cancel();

        /// <summary>The pointer is the editor's real cursor; the hit test reads it directly.</summary>
        public void Tick(bool pointerOver, bool pressOnChrome = false)
        {
            if (_root == null) return;
            // A press that starts on surrounding chrome shields the whole press until release. A
            // drag that wanders onto the board therefore neither clicks nor pans.
            if (pressOnChrome && Input.GetMouseButtonDown(0)) _pressShielded = true;
            bool over = pointerOver && !_pressShielded;
            _gestures.TickZoom(Time.unscaledDeltaTime);
            TickZoneFade();
            TickArrowHover();
            TickDeleteHover();
            TickRowHover();

            // ---- Handle bar ----
            if (Input.GetMouseButtonDown(0) && over)
            {
                _downScreen = Input.mousePosition;
                Handle hit = HandleAtScreen(_downScreen);
                if (hit != null)
                {
                    _dragHandle = hit;
                    _pressedOnHandle = true;
                    // Hold wherever you grabbed, so the arrow cannot jump its tip to the cursor.
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            _content, _downScreen, null, out Vector2 grabCursor))
                        _handleGrab = hit.arrowEnd - grabCursor;
                    // While _dragHandle is set, PaintArrows skips this outlet's arrow.
                    // UpdateHandleDrag then draws the moving copy, so only one copy is ever
                    // visible.
                    PaintArrows();                      // the dragged arrow must vanish before it is drawn twice
                }
            }
            if (_dragHandle != null)
            {
                UpdateHandleDrag(Input.mousePosition);
                if (Input.GetMouseButtonUp(0)) ResolveHandleDrop(Input.mousePosition);
            }
            else if (Input.GetMouseButtonUp(0) && over && !_pressedOnHandle)
            {
                // Only a release within 6 px of the press point is a click. Anything further was a
                // pan and must not select or enter.
                if (((Vector2)Input.mousePosition - _downScreen).sqrMagnitude <= CLICK_TOL_PX * CLICK_TOL_PX)
                    ResolveClick(Input.mousePosition);
            }
            // These flags reset on every release, including ones off the board. A press that
            // leaves the board cannot carry over into the next click.
            if (Input.GetMouseButtonUp(0)) { _pressedOnHandle = false; _pressShielded = false; }

            // While an arrow is held, the pan gesture is refused, so dragging the arrowhead does
            // not also slide the board.
            _gestures.HandleDrag(_viewport, over, allow: _dragHandle == null);   // an arrow owns the press when it has one
            // Scrolling uses the raw pointerOver, not `over`. The wheel still zooms while a chrome
            // press is shielded.
            _gestures.HandleScroll(_viewport, pointerOver);
        }

        #endregion

        // ---- Build / refresh ----------------------------------------------------
        #region Build

        public void Refresh()
        {
            Clear();
            var registry = StoryRegistry.Instance;
            if (_root == null || registry == null) return;

            // Bubbles feed the sheet graph, and the sheet graph feeds the chapter graph. The build
            // order is fixed.
            _bubbles = BubbleComputer.ComputeBubbles(registry, registry.GetAllElementsEverywhere());
            _graph = ChapterGraph.Build(registry, SheetGraph.Build(registry, _bubbles));
            // The one layout owner owns placement; this board keeps only its vertical row slots.
            if (_graph.nodes.Count == 0) return;

            // Header height plus each column's y-offset, per chapter
            foreach (var node in _graph.nodes)
            {
                // Each column's height is the sum of its wrapped rows. The taller column, at least
                // one ROW_H, sets the card height.
                float inH = 0f, outH = 0f;
                foreach (var inlet in node.inlets)
                {
                    var s = RowSize(InletText(inlet), InletW, IsNamedInlet(inlet));
                    inlet.rowW = s.x;
                    inlet.rowH = s.y;
                    inH += inlet.rowH;
                }
                // The "+" row takes one ROW_H under the beginnings, except on the start chapter,
                // which takes no new beginnings.
                if (CanAddInlet(node)) inH += ROW_H;
                foreach (var outlet in node.outlets)
                {
                    var s = RowSize(outlet.Display, OutletW, outlet.IsNamed);
                    outlet.rowW = s.x;
                    outlet.rowH = s.y;
                    outH += outlet.rowH;
                }
                float rows = Mathf.Max(ROW_H, Mathf.Max(inH, outH));
                // Example: one single-line row in each column gives 34 + 26 + 4 + 32 + 12 = 108 px
                // of body.
                float bodyH = PARA_PAD_TOP + HEADER_H + HEADER_GAP + rows + CARD_PAD;
                _cardBodyH[node.chapterId] = bodyH;

                // Card-local y of the first row's top edge, measured from the card centre. For the
                // 108 px card this is 54 − 34 − 26 − 4 = −10.
                float rowsTop = bodyH * 0.5f - PARA_PAD_TOP - HEADER_H - HEADER_GAP;
                _rowsTop[node.chapterId] = rowsTop;

                float iy = rowsTop;
                foreach (var inlet in node.inlets)
                {
                    // Rows stack downwards from rowsTop. rowY is each row's centre, so a 32 px row
                    // starting at −10 is centred at −26.
                    inlet.rowY = iy - inlet.rowH * 0.5f;
                    iy -= inlet.rowH;
                }
                // The add-row's centre sits half a ROW_H below where the last beginning ended.
                _addRowY[node.chapterId] = iy - ROW_H * 0.5f;
                float oy = rowsTop;
                foreach (var outlet in node.outlets)
                {
                    outlet.rowY = oy - outlet.rowH * 0.5f;
                    oy -= outlet.rowH;
                }
            }

            // Only outlets whose target beginning exists in the graph become layout edges. A link
            // to a missing beginning lays out as if loose.
            var edges = new List<BlackboardLayout.Edge>();
            foreach (var n in _graph.nodes)
                foreach (var o in n.outlets)
                    if (o.IsWired && _graph.inletById.TryGetValue(o.targetBeginningId, out var inlet))
                        edges.Add(new BlackboardLayout.Edge
                        {
                            FromId = n.chapterId, ToId = inlet.chapterId,
                            RowY = o.rowY, ToRowY = inlet.rowY,
                        });
            var boardNodes = new List<BlackboardLayout.Node>();
            foreach (var n in _graph.nodes)
                boardNodes.Add(new BlackboardLayout.Node { Id = n.chapterId, Height = _cardBodyH[n.chapterId] });
            var pos = BlackboardLayout.Compute(boardNodes, edges, new BlackboardLayout.Config
            {
                CardWidth    = CARD_W,
                ColumnGap    = AUTO_COL_GAP,
                RowGap       = AutoRowGap,
                ComponentGap = AutoRowGap + AUTO_ROW_AIR,
            });

            // Cards drawn first; arrows once every card is in place and its rectangle known.
            if (pos.Count == 0) return;

            // The extent covers every card plus the halo above and below it, so a fit never clips
            // the name tags.
            _extentMin = new Vector2(float.MaxValue, float.MaxValue);
            _extentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (var kv in pos)
            {
                float halfH = _cardBodyH[kv.Key] * 0.5f;
                _extentMin = Vector2.Min(_extentMin, new Vector2(kv.Value.Item1 - CARD_W * 0.5f, kv.Value.Item2 - halfH - HaloBottom));
                _extentMax = Vector2.Max(_extentMax, new Vector2(kv.Value.Item1 + CARD_W * 0.5f, kv.Value.Item2 + halfH + HaloTop));
            }
            var center = (_extentMin + _extentMax) * 0.5f;
            // Card positions are shifted so the extent is centred on the content origin. This lets
            // FitToExtent and ClampPan treat the origin as the story's middle.
            foreach (var kv in pos) _cardPos[kv.Key] = new Vector2(kv.Value.Item1, kv.Value.Item2) - center;
            _extentMin -= center;
            _extentMax -= center;
            _hasExtent = true;
            foreach (var node in _graph.nodes)
                DrawChapterCard(node);

            // Arrows are painted after every card position is known, because each arrow's tip
            // needs its target card's position.
            PaintArrows();                    // last, so arrows paint above every card
            if (_fitPending) { _fitPending = false; FitToExtent(); }
            ApplyNav();
        }

        /// <summary>
        /// Only the start chapter refuses new beginnings. This rule decides both whether the "+"
        /// row reserves height and whether it is drawn.
        /// </summary>
        static bool CanAddInlet(ChapterNode n) => n != null && !n.isStart;

        void DrawChapterCard(ChapterNode n)
        {
            var ink = Palette.Blackboard.Ink;
            bool current = n.chapterId == SelectedChapterId;
            float bodyH = _cardBodyH[n.chapterId];

            var go = new GameObject("ChapterCard_" + n.chapterId);
            go.transform.SetParent(_content, false);
            _spawned.Add(go);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = _cardPos[n.chapterId];
            rt.sizeDelta = new Vector2(CARD_W, bodyH);
            _cardRT[n.chapterId] = rt;

            var fill = NewInkImage(rt, "Body",
                Palette.WithAlpha(Palette.TrueBlack, current ? CARD_WASH_CURRENT : CARD_WASH));
            var fr = fill.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;
            fill.raycastTarget = false;
            _cardFill[n.chapterId] = fill;
            _cardFillBase[n.chapterId] = fill.color;
            // The selected card's border is 2.1 times thicker: 6.3 px against 3 px.
            AddInkRectOutline(rt, current ? INK_PX * 2.1f : INK_PX, ink);     // the selected card's border reads heavier

            float w = TextW;
            float inX = -w * 0.5f, outX = w * 0.5f;
            float headerY = bodyH * 0.5f - PARA_PAD_TOP - HEADER_H * 0.5f;   // under the tag

            AddColumnHeader(rt, Loc.T("Beginnings"), ink, left: true,  width: InletW).anchoredPosition  = new Vector2(inX, headerY);
            AddColumnHeader(rt, Loc.T("Endings"),    ink, left: false, width: OutletW).anchoredPosition = new Vector2(outX, headerY);

            // Inlet rows sit at each beginning's own Y, where arrows into it end.
            var cardPos = _cardPos[n.chapterId];
            foreach (var inlet in n.inlets)
            {
                var irt = CreateRow(rt, InletText(inlet), ink, named: IsNamedInlet(inlet),
                    left: true, width: InletW, height: inlet.rowH);
                irt.anchoredPosition = new Vector2(inX, inlet.rowY);
                var key = InletRowKey(n, inlet);
                _rowInlet[key] = inlet;
                RegisterRow(key, irt, cardPos, inlet.rowY, inlet.rowW, inlet.rowH, left: true, inX);
            }
            // The add-row sits under the last beginning.
            if (CanAddInlet(n))
            {
                float addY = _addRowY[n.chapterId];
                var irt = CreateRow(rt, "+", Palette.WithAlpha(ink, 0.55f), named: true, left: true, width: InletW, height: ROW_H);
                irt.anchoredPosition = new Vector2(inX, addY);
                // The add-row hit box is only ROW_HIT_MIN_W wide, so clicks must land near the "+"
                // and not anywhere across the column.
                RegisterRow(AddRowKey(n), irt, cardPos, addY, ROW_HIT_MIN_W, ROW_H, left: true, inX);
            }
            // Outlet handles sit at each item's own Y: the start of that item's arrow
            foreach (var outlet in n.outlets)
            {
                // A stranded outlet is a pale mark: something arrives here, but it does
                // not proceed until it is given somewhere to go.
                var ic = outlet.isStranded ? Palette.WithAlpha(ink, 0.38f) : ink;
                var ort = CreateRow(rt, outlet.Display, ic,
                    named: outlet.IsNamed, left: false, width: OutletW, height: outlet.rowH);
                ort.anchoredPosition = new Vector2(outX, outlet.rowY);
                var key = OutletRowKey(n, outlet);
                _rowOutlet[key] = outlet;
                RegisterRow(key, ort, cardPos, outlet.rowY, outlet.rowW, outlet.rowH, left: false, outX);
            }

            // The name tag sits across the chapter's own top edge.
            float bodyTop = bodyH * 0.5f;
            var tag = AddNameTag(rt, string.IsNullOrWhiteSpace(n.name)
                ? Loc.T("name this chapter") : n.name.Trim(), topY: bodyTop);
            var tagKey = TagRowKey(n);
            _rowTag[tagKey] = n.chapterId;
            // The tag is centred on the card, so its left edge is at −CARD_W·0.41 = −172.2, half
            // of TAG_W (344.4). Its hit box is centred on bodyTop, so it straddles the card's top
            // edge.
            RegisterRow(tagKey, tag, cardPos, bodyTop, TAG_W, TAG_H, left: true, -CARD_W * 0.41f);

            // Only a pure dismissal offers delete: an empty chapter with at most one
            // beginning, because delete is dismissal, not surgery.
            if (IsDismissible(n))
            {
                var dgo = new GameObject("DismissDelete");
                dgo.transform.SetParent(rt, false);
                var drt = dgo.AddComponent<RectTransform>();
                drt.anchorMin = drt.anchorMax = new Vector2(0.5f, 0.5f);
                drt.pivot = new Vector2(0.5f, 0.5f);
                drt.sizeDelta = new Vector2(DELETE_W, DELETE_H);
                // The delete label hangs below the card, clear of the card's bottom edge by
                // DELETE_GAP plus an arrowhead length. For a 108 px body it sits at (164, −73).
                drt.anchoredPosition = DeleteOffset(bodyH);
                var dt = dgo.AddComponent<TextMeshProUGUI>();
                var font = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
                if (font != null) dt.font = font;
                dt.text = Loc.T("delete");
                dt.fontSize = PARA_FONT * 0.8f;
                dt.color = Palette.WithAlpha(ink, 0.75f);
                dt.alignment = TextAlignmentOptions.Center;
                dt.raycastTarget = false;
                _deleteRT[n.chapterId] = drt;
            }
        }
        #endregion
        // ---- Layout helpers -----------------------------------------------------
        #region Layout helpers

        static float TextW            => CARD_W - PARA_PAD_X * 2f;           // padded in from both card edges
        /// <summary>
        /// Example: TextW = 420 − 28 = 392, and (392 − 14) · 0.5 · 0.82 ≈ 155 px for beginnings.
        /// </summary>
        static float InletW           => (TextW - PARA_PAD_X) * 0.5f * 0.82f; // notched colophon: ~18% narrower than its half
        /// <summary>
        /// The endings column gets the rest: 392 − 155 − 14 ≈ 223 px, so it is wider than the
        /// beginnings column.
        /// </summary>
        static float OutletW          => TextW - InletW - PARA_PAD_X;

        static bool IsNamedInlet(ChapterInlet inlet)  => !string.IsNullOrWhiteSpace(inlet.name);
        static string InletText(ChapterInlet inlet)   => IsNamedInlet(inlet)
            ? inlet.name.Trim() : (inlet.isOrigin ? Loc.T("Where the story starts") : Loc.T("Name this possible beginning"));

        /// <summary>Size a cell must take to hold `text` at column width. TMP measures
        /// by running the layout on a hidden ruler.</summary>
        Vector2 RowSize(string text, float width, bool named)
        {
            // Blank text still claims a minimum hit width and a single row height, so empty rows
            // stay clickable.
            if (_root == null || string.IsNullOrWhiteSpace(text))
                return new Vector2(ROW_HIT_MIN_W, ROW_H);
            if (_ruler == null)
            {
                // Measured but never shown.
                var go = new GameObject("RowRuler");
                go.transform.SetParent(_root, false);
                // The ruler's size only anchors it. GetPreferredValues below measures at the width
                // passed in, not at this rect's width.
                go.AddComponent<RectTransform>().sizeDelta = new Vector2(width, ROW_H);
                _ruler = go.AddComponent<TextMeshProUGUI>();
                _ruler.color = Palette.Transparent;
                _ruler.raycastTarget = false;
            }
            var font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) _ruler.font = font;
            _ruler.fontSize = PARA_FONT;
            // Unnamed rows render in italics, so they are measured in italics too. Otherwise a
            // wrap could differ from what CreateRow draws.
            _ruler.fontStyle = named ? FontStyles.Normal : FontStyles.Italic;
            _ruler.enableWordWrapping = true;
            var v = _ruler.GetPreferredValues(text, width, 0f);
            // A zero height means TMP could not measure, for example before any font is ready. In
            // that case the row takes the full column width at one line.
            if (v.y <= 0f) return new Vector2(width, ROW_H);
            // The width is clamped to [26, column width], and the height adds 5 px of air above
            // and below but never drops below ROW_H. Example: a 46 px glyph block becomes 56 px.
            return new Vector2(Mathf.Clamp(Mathf.Ceil(v.x), ROW_HIT_MIN_W, width),
                Mathf.Max(ROW_H, Mathf.Ceil(v.y) + ROW_LEAD * 2f));
        }

        /// <summary>
        /// Keys are chapter-scoped with distinct tags, so a beginning and an ending that share an
        /// id still get separate rows.
        /// </summary>
        static string InletRowKey(ChapterNode n, ChapterInlet i)    => n.chapterId + "|in|" + i.beginningId;
        static string OutletRowKey(ChapterNode n, ChapterOutlet o)  => n.chapterId + "|out|" + OutletKey(o);
        static string AddRowKey(ChapterNode n)                      => n.chapterId + "|add";
        static string TagRowKey(ChapterNode n)                      => n.chapterId + "|tag";

        string RowKeyAtContentPoint(Vector2 local)
        {
            foreach (var kv in _rowHit)
                if (kv.Value.Contains(local)) return kv.Key;
            return null;
        }

        /// <summary>
        /// Records a row's content rect from its final anchored position — the same edge
        /// (left or right of the card) the row is seated on, grown by ROW_HIT_PAD so the
        /// seam between rows is forgiving.
        /// </summary>
        void RegisterRow(string key, RectTransform rt, Vector2 cardPos, float rowY, float rowW, float rowH, bool left, float edgeX)
        {
            _rowRT[key] = rt;
            // A left row grows rightwards from the card's inner edge, and a right row grows
            // leftwards to it. This matches the pivots used in CreateRow.
            float x0 = left ? cardPos.x + edgeX : cardPos.x + edgeX - rowW;
            float cy = cardPos.y + rowY;
            // Each box is padded by 6 px on every side, so clicks on the seam between two rows
            // still land on one of them.
            _rowHit[key] = new Rect(x0 - ROW_HIT_PAD, cy - rowH * 0.5f - ROW_HIT_PAD,
                rowW + ROW_HIT_PAD * 2f, rowH + ROW_HIT_PAD * 2f);
        }

        // Column header
        RectTransform AddColumnHeader(RectTransform parent, string text, Color ink, bool left, float width)
        {
            var go = new GameObject(left ? "InletHeader" : "OutletHeader");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(left ? 0f : 1f, 0.5f);
            rt.sizeDelta = new Vector2(width, HEADER_H);
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = PARA_FONT * 0.78f;
            t.color = Palette.WithAlpha(ink, 0.5f);
            t.alignment = left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return rt;
        }

        // One cell: a name or its grayed placeholder. Left cells read left-to-right.
        RectTransform CreateRow(
            RectTransform parent, string text, Color ink, bool named, bool left, float width, float height)
        {
            var go = new GameObject(left ? "InletRow" : "OutletRow");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(left ? 0f : 1f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = PARA_FONT;
            t.color = named ? ink : Palette.WithAlpha(ink, 0.72f);                 // a soft grey, never black-on-black
            if (!named) t.fontStyle = FontStyles.Italic;
            t.alignment = left ? TextAlignmentOptions.Left : TextAlignmentOptions.Right;
            t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            return rt;
        }

        RectTransform AddNameTag(RectTransform parent, string name, float topY)
        {
            var go = new GameObject("NameTag");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(TAG_W, TAG_H);
            rt.anchoredPosition = new Vector2(0f, topY);
            // Its own body layer, in the chapter's shade.
            var fill = NewSolidImage(rt, "TagFill", Palette.Chapter.Standard);
            var fr = fill.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;
            AddSolidRectOutline(rt, INK_PX, Palette.OffBlack);
            var textGo = new GameObject("TagLabel");
            textGo.transform.SetParent(rt, false);
            var trt = textGo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(10f, 0f);
            trt.offsetMax = new Vector2(-10f, 0f);
            var t = textGo.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.Title);
            if (font != null) t.font = font;
            t.text = name;
            t.fontSize = PARA_FONT;                                        // capped at the largest setting; shrinks to fit
            t.enableAutoSizing = true;
            t.fontSizeMin = PARA_FONT * 0.5f;
            t.fontSizeMax = PARA_FONT;
            t.color = Palette.Chapter.Shadow;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return rt;
        }

        // ---- Arrows (floating handles) ------------------------------------------
        static Vector2 DeleteOffset(float bodyH) => new Vector2(164f, -(bodyH * 0.5f + DELETE_GAP + ARROW_HEAD));

        /// <summary>
        /// Only a chapter that is empty, is not the start, and has at most one beginning can be
        /// deleted. DeleteChapter checks this again against a fresh graph before acting.
        /// </summary>
        static bool IsDismissible(ChapterNode n) =>
            n != null && n.isEmpty && !n.isStart && n.inlets.Count <= 1;

        /// <summary>
        /// Draws every outlet as an arrow that ends short of the chapter it reaches, and
        /// leaves a dashed tile if the outlet is loose or its arrow is held.
        /// </summary>
        void PaintArrows()
        {
            if (_arrowLayer == null || _graph == null) return;
            // Every child of the arrow layer, tiles included, is destroyed and redrawn. The fade
            // alphas survive in _zoneAlpha, so tiles do not flash back to zero.
            for (int i = _arrowLayer.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_arrowLayer.GetChild(i).gameObject);
            _handles.Clear();
            _arrowHead.Clear();                                                      // heads rebuild with the arrows
            _zoneRects.Clear();
            _zoneGroups.Clear();
            _zoneFills.Clear();                                                      // rebuilt with the zones
            var ink = Palette.Blackboard.Ink;

            void DrawArrow(Vector2 from, Vector2 to, ChapterOutlet arrowOutlet, string arrowKey)
            {
                // Near-zero length falls back to pointing right, so normalising never divides by
                // zero.
                var dir = (to - from).sqrMagnitude > 0.01f ? (to - from).normalized : Vector2.right;
                // The grab point sits 14 px (HANDLE_R · 0.7) back from the arrow end along its
                // direction, just inside the head.
                var handleTip = to - dir * HANDLE_R * 0.7f;                           // the grab point sits just inside the head
                var ago = new GameObject("Arrow");
                ago.transform.SetParent(_arrowLayer, false);
                var art = ago.AddComponent<RectTransform>();
                art.anchorMin = art.anchorMax = new Vector2(0.5f, 0.5f);
                art.pivot = new Vector2(0.5f, 0.5f);
                art.sizeDelta = Vector2.zero;
                art.anchoredPosition = from;
                bool looping = arrowOutlet != null && arrowOutlet.isLooping;
                var head = AddRoundedArrow(art, Vector2.zero, to - from,
                    looping ? Palette.Error.Standard : ink, INK_PX, looping);
                if (looping) AddLoopLabel(art, (to - from) * 0.5f);
                if (head != null) _arrowHead[arrowKey] = head;
                _handles.Add(new Handle { tip = handleTip, arrowEnd = to, fromPoint = from, key = arrowKey, outlet = arrowOutlet });
            }

            foreach (var n in _graph.nodes)
            {
                if (!_cardPos.TryGetValue(n.chapterId, out Vector2 cp)) continue;
                foreach (var o in n.outlets)
                {
                    string key = OutletKey(o);
                    // Every arrow leaves the card's right edge at its ending row's height.
                    var arrowOrigin = new Vector2(cp.x + CARD_W * 0.5f, cp.y + o.rowY);
                    ChapterInlet target = null;
                    if (o.IsWired) _graph.inletById.TryGetValue(o.targetBeginningId, out target);
                    // A link whose target beginning or card is missing is treated the same as a
                    // loose outlet.
                    if (target == null || !_cardPos.TryGetValue(target.chapterId, out Vector2 tp))
                    {
                        // Nowhere in particular to aim yet: poke the arrow out to the
                        // right and leave a tile to release on.
                        var poke = arrowOrigin + new Vector2(POKE_LEN, 0f);
                        // A loose arrow being dragged is not drawn, but its tile still is, so
                        // there is somewhere to drop it.
                        if (!IsBeingDragged(key)) DrawArrow(arrowOrigin, poke, o, key);
                        AddNewChapterZone(key, poke);
                    }
                    else if (IsBeingDragged(key))
                    {
                        // While its arrow is picked up, the tile sits where a loose
                        // arrow from this outlet would end.
                        AddNewChapterZone(key, arrowOrigin + new Vector2(POKE_LEN, 0f));
                    }
                    else
                    {
                        // A linked arrow stops 5 px short of the target card's left edge, at the
                        // height of the target beginning's row.
                        var tip = new Vector2(tp.x - CARD_W * 0.5f - ARROW_TIP_GAP, tp.y + target.rowY);
                        DrawArrow(arrowOrigin, tip, o, key);
                    }
                }
            }
            // A tile no outlet produced this paint is gone, so retire its fade state.
            var deadZones = new List<string>();
            // Alpha entries are only pruned here. A tile that disappears fades no further, and a
            // returning tile restarts from zero.
            foreach (var key in _zoneAlpha.Keys)
                if (!_zoneRects.ContainsKey(key)) deadZones.Add(key);
            foreach (var key in deadZones) _zoneAlpha.Remove(key);
        }

        static string OutletKey(ChapterOutlet o) =>
            o == null ? null : o.eocElementId ?? ("loose:" + o.fromSheetId + "|" + o.branchCaseId);

        bool IsBeingDragged(string key) => _dragHandle != null && _dragHandle.key == key;

        void AddNewChapterZone(string key, Vector2 arrowTip)
        {
            // ZONE_GAP clear of the tip: the tile the arrow head is dropped inside.
            var rect = new Rect(arrowTip.x + ZONE_GAP, arrowTip.y - ZONE_H * 0.5f, ZONE_W, ZONE_H);
            _zoneRects[key] = rect;
            var zgo = new GameObject("NewChapterZone");
            zgo.transform.SetParent(_arrowLayer, false);
            var zrt = zgo.AddComponent<RectTransform>();
            zrt.anchorMin = zrt.anchorMax = new Vector2(0.5f, 0.5f);
            zrt.pivot = new Vector2(0.5f, 0.5f);
            zrt.sizeDelta = new Vector2(ZONE_W, ZONE_H);
            zrt.anchoredPosition = rect.center;
            var zfill = NewInkImage(zrt, "ZoneFill", Palette.Transparent);            // lit while the held arrow is over it
            var zr = zfill.rectTransform;
            zr.anchorMin = Vector2.zero; zr.anchorMax = Vector2.one;
            zr.offsetMin = Vector2.zero; zr.offsetMax = Vector2.zero;
            zfill.raycastTarget = false;
            _zoneFills[key] = zfill;
            AddDashedBorder(zrt, ZONE_W, ZONE_H, Palette.WithAlpha(Palette.Blackboard.Ink, 0.8f));
            // The "+" label; the tile's group fade carries it in and out.
            var lblGo = new GameObject("Label");
            lblGo.transform.SetParent(zgo.transform, false);
            var lblRT = lblGo.AddComponent<RectTransform>();
            lblRT.anchorMin = Vector2.zero;                                   // fill the tile, text centered
            lblRT.anchorMax = Vector2.one;
            lblRT.offsetMin = Vector2.zero;
            lblRT.offsetMax = Vector2.zero;
            var lbl = lblGo.AddComponent<TextMeshProUGUI>();
            var lblFont = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
            if (lblFont != null) lbl.font = lblFont;
            lbl.text = "+";
            lbl.fontSize = PARA_PAD_TOP;
            lbl.color = Palette.WithAlpha(Palette.Blackboard.Ink, 0.75f);
            lbl.alignment = TextAlignmentOptions.Center;
            lbl.enableWordWrapping = false;
            lbl.raycastTarget = false;
            var cg = zgo.AddComponent<CanvasGroup>();
            // A rebuilt tile resumes the alpha it had before the repaint.
            cg.alpha = _zoneAlpha.TryGetValue(key, out float c0) ? c0 : 0f;
            cg.blocksRaycasts = false;                                                // the arrowhead owns every hit here
            cg.interactable = false;
            _zoneGroups[key] = cg;
        }

        void TickZoneFade()
        {
            if (_zoneGroups.Count == 0 && _zoneAlpha.Count == 0) return;
            // A full fade from 0 to 1 takes ZONE_FADE, half a second, in unscaled time, so it
            // still runs while game time is paused.
            float step = Time.unscaledDeltaTime / ZONE_FADE;
            foreach (var kv in _zoneGroups)
            {
                // Only the held arrow's own tile fades in. All other tiles fade to zero.
                float target = IsBeingDragged(kv.Key) ? 1f : 0f;
                float c = _zoneAlpha.TryGetValue(kv.Key, out float prev) ? prev : 0f;
                c = Mathf.MoveTowards(c, target, step);
                _zoneAlpha[kv.Key] = c;
                if (kv.Value != null) kv.Value.alpha = c;
            }
        }

        void TickArrowHover()
        {
            string hover = null;
            if (_dragHandle == null && _content != null &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, Input.mousePosition, null, out Vector2 cursor))
            {
                var over = HandleAtContentPoint(cursor);
                if (over != null) hover = over.key;
            }
            // A hovered key gets an entry, so it can ease up from zero.
            if (hover != null && !_arrowHoverT.ContainsKey(hover)) _arrowHoverT[hover] = 0f;
            if (_arrowHoverT.Count == 0) return;
            float step = Time.unscaledDeltaTime / ARROW_HOVER_S;
            List<string> dead = null;
            // Keys are iterated from a copy, because the loop writes values back into the
            // dictionary.
            foreach (var key in new List<string>(_arrowHoverT.Keys))
            {
                float t = Mathf.MoveTowards(_arrowHoverT[key], key == hover ? 1f : 0f, step);
                _arrowHoverT[key] = t;
                if (_arrowHead.TryGetValue(key, out RectTransform rt) && rt != null)
                {
                    // The head eases to 1.4 times its size over 0.12 s. Once a key has shrunk back
                    // to zero and is no longer hovered, its entry is dropped.
                    float s = Mathf.Lerp(1f, ARROW_HOVER_SCALE, Mathf.SmoothStep(0f, 1f, t));
                    rt.localScale = new Vector3(s, s, 1f);
                }
                // Heads are rebuilt on every repaint. A key kept here keeps easing the new head,
                // because heads are looked up by outlet key each tick.
                if (t <= 0f && key != hover) (dead ??= new List<string>()).Add(key);
            }
            if (dead != null)
                foreach (var key in dead) _arrowHoverT.Remove(key);
        }

        /// <summary>
        /// This is the same easing as TickArrowHover, generalised to any set of keyed rects with
        /// its own scale.
        /// </summary>
        static void TickHoverGroup(Dictionary<string, RectTransform> rects, Dictionary<string, float> eased, string hoverKey, float scale)
        {
            if (hoverKey != null && !eased.ContainsKey(hoverKey)) eased[hoverKey] = 0f;
            if (eased.Count == 0) return;
            float step = Time.unscaledDeltaTime / ARROW_HOVER_S;
            List<string> dead = null;
            foreach (var key in new List<string>(eased.Keys))
            {
                float t = Mathf.MoveTowards(eased[key], key == hoverKey ? 1f : 0f, step);
                eased[key] = t;
                if (rects.TryGetValue(key, out RectTransform rt) && rt != null)
                {
                    float s = Mathf.Lerp(1f, scale, Mathf.SmoothStep(0f, 1f, t));
                    rt.localScale = new Vector3(s, s, 1f);
                }
                if (t <= 0f && key != hoverKey) (dead ??= new List<string>()).Add(key);
            }
            if (dead != null) foreach (var key in dead) eased.Remove(key);
        }

        /// <summary>The content-local cursor over the board; null off it or mid-drag.</summary>
        Vector2? CursorOnBoard()
        {
            // Hover effects stop while an arrow is held, so rows and delete labels do not grow
            // under the drag.
            if (_dragHandle != null || _content == null ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, Input.mousePosition, null, out Vector2 c))
                return null;
            return c;
        }

        void TickDeleteHover()
        {
            // The whole delete RECT is the target, not just its text.
            string hover = null;
            if (CursorOnBoard() is Vector2 cursor)
                foreach (var key in _deleteRT.Keys)
                    if (IsOverDelete(key, cursor)) { hover = key; break; }
            TickHoverGroup(_deleteRT, _deleteHoverT, hover, DELETE_HOVER_SCALE);
        }

        void TickRowHover()
        {
            var cursor = CursorOnBoard();
            string hover = cursor.HasValue ? RowKeyAtContentPoint(cursor.Value) : null;
            TickHoverGroup(_rowRT, _rowHoverT, hover, ROW_HOVER_SCALE);
        }

        bool IsOverDelete(string chapterId, Vector2 local)
        {
            if (!_deleteRT.ContainsKey(chapterId)) return false;
            if (!_cardPos.TryGetValue(chapterId, out Vector2 cp)) return false;
            // This uses the same offset as the drawn label, so the hit area matches it. The whole
            // 92 × 30 rect counts, not just the glyphs.
            var off = DeleteOffset(_cardBodyH[chapterId]);
            var c = cp + off;
            return Mathf.Abs(local.x - c.x) <= DELETE_W * 0.5f && Mathf.Abs(local.y - c.y) <= DELETE_H * 0.5f;
        }

        // ---- Hit testing with scaled pan ----------------------------------------

        Handle HandleAtScreen(Vector2 screenPos)
        {
            if (_content == null) return null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screenPos, null, out Vector2 local))
                return null;
            return HandleAtContentPoint(local);
        }

        Handle HandleAtContentPoint(Vector2 local)
        {
            float tol = HANDLE_R;
            Handle best = null;
            // Starting at HANDLE_R² means only handles within 20 px qualify. With `<=`, on a tie
            // the later handle in the list wins.
            float bestD = tol * tol;
            foreach (var h in _handles)
            {
                float d = (local - h.tip).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = h; }
            }
            return best;
        }

        // ---- Arrow-handle drag --------------------------------------------------

        void UpdateHandleDrag(Vector2 screenPos)
        {
            if (_dragHandle == null || _content == null) return;

            // Near the viewport edge, slide the board under the drag.
            if (_viewport != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewport, screenPos, null, out Vector2 inVP))
            {
                float pw = _viewport.rect.width * 0.5f, ph = _viewport.rect.height * 0.5f;
                var pan = Vector2.zero;
                // The cursor near the right edge moves the content left, revealing more to the
                // right. The slide runs at 420 px per second inside a 70 px band.
                if (inVP.x > pw - EDGE_PAN_PX) pan.x = -1f;
                else if (inVP.x < -pw + EDGE_PAN_PX) pan.x = 1f;
                if (inVP.y > ph - EDGE_PAN_PX) pan.y = -1f;
                else if (inVP.y < -ph + EDGE_PAN_PX) pan.y = 1f;
                if (pan != Vector2.zero)
                {
                    _gestures.Nav.PanBy(pan * (EDGE_PAN_SPEED * Time.unscaledDeltaTime));
                    ApplyNav();
                }
            }

            // The drag arrow is rebuilt every frame rather than moved, because its curve and head
            // change shape with every move.
            if (_dragVisual != null) UnityEngine.Object.Destroy(_dragVisual);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screenPos, null, out Vector2 local))
                return;
            Vector2 arrowEnd = local + _handleGrab;

            _dragVisual = new GameObject("DragArrow");
            _dragVisual.transform.SetParent(_content, false);
            var rt = _dragVisual.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            AddRoundedArrow(rt, _dragHandle.fromPoint, arrowEnd, Palette.Blackboard.Ink, INK_PX);

            // Light up what the drop WOULD target, mirroring the real drop test: the
            // drag's own chapter never qualifies.
            var hoveredInlet = InletAtContentPoint(arrowEnd);
            // When the held outlet's own chapter is under the cursor, no card lights up, because
            // ResolveHandleDrop ignores that drop.
            SetDropHighlight(hoveredInlet != null && hoveredInlet.chapterId != _dragHandle.outlet.chapterId
                ? hoveredInlet.chapterId : null);
            // A tile lights only when its own arrow is held and the point is inside it.
            bool overZone = hoveredInlet == null &&
                _zoneRects.TryGetValue(_dragHandle.key, out Rect rz) && rz.Contains(arrowEnd);
            foreach (var kv in _zoneFills)
                if (kv.Value != null)
                    kv.Value.color = overZone && kv.Key == _dragHandle.key
                        ? Palette.BlackboardDropFill : Palette.Transparent;
        }

        void ResolveHandleDrop(Vector2 screenPos)
        {
            var tapped = _dragHandle;
            // The handle is cleared before any early return, so a failed screen-to-local
            // conversion can never leave a drag stuck.
            _dragHandle = null;                                     // the handle releases at the cursor, every time

            if (_dragVisual != null) { UnityEngine.Object.Destroy(_dragVisual); _dragVisual = null; }
            SetDropHighlight(null);

            // Every exit path refreshes. This repaints the arrow that PaintArrows hid when the
            // drag began.
            if (tapped == null || _content == null) { Refresh(); return; }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screenPos, null, out Vector2 local))
            {
                Refresh();
                return;
            }
            Vector2 arrowEnd = local + _handleGrab;

            // A press that only wiggles the knob keeps the arrow where it was
            if ((arrowEnd - tapped.arrowEnd).sqrMagnitude <= HANDLE_R * HANDLE_R)
            {
                Refresh();
                return;
            }
            // Tile before inlet: the dragged arrow rests under its own tile
            bool tileOver = _zoneRects.TryGetValue(tapped.key, out Rect zr) && zr.Contains(arrowEnd);
            var inletTarget = tileOver ? null : InletAtContentPoint(arrowEnd);
            // Dropping onto the arrow's own chapter is ignored. UpdateHandleDrag uses the same
            // rule, so that card never lights up during the drag.
            if (inletTarget != null && inletTarget.chapterId == tapped.outlet.chapterId)
            {
                Refresh();
                return;
            }

            if (tileOver)
            {
                PulseLedger.Consume("start the next chapter from an arrow");
                // A single checkpoint covers the new chapter, its main beginning and the link. One
                // undo therefore removes all three.
                UndoSystem.Instance?.Checkpoint("start the next chapter");            // one step for mint+beginning+link
                string newBeginningId = CreateChapter();
                // If the beginning could not be minted, the chapter still exists, unlinked. The
                // change is still committed below.
                if (newBeginningId != null) WireTo(tapped.outlet, newBeginningId);
                CommitStoryChange();
                Refresh();
                return;
            }
            // Released over empty board: a wired outlet loses its link and becomes loose again.
            // Releasing an already loose arrow does nothing.
            if (inletTarget == null)
            {
                if (tapped.outlet.IsWired)
                {
                    PulseLedger.Consume("unlink the chapters");
                    UndoSystem.Instance?.Checkpoint("unlink the chapter");
                    // The link is removed by the outlet's element id. Loose outlets have none,
                    // which is why this only runs when IsWired is true.
                    BankManager.Instance?.RemoveChapterLinksFor(tapped.outlet.eocElementId);   // back to loose by design
                }
                Refresh();
                return;
            }
            PulseLedger.Consume("link the chapters");
            UndoSystem.Instance?.Checkpoint("link the chapters");
            WireTo(tapped.outlet, inletTarget.beginningId);
            Refresh();
        }

        void CancelDrag()
        {
            // No drop is resolved and no Refresh runs. The hidden arrow reappears at the next
            // paint.
            _dragHandle = null;
            if (_dragVisual != null) { UnityEngine.Object.Destroy(_dragVisual); _dragVisual = null; }
            SetDropHighlight(null);
        }

        ChapterInlet InletAtContentPoint(Vector2 local)
        {
            if (_graph == null) return null;
            foreach (var n in _graph.nodes)
            {
                if (!_cardPos.TryGetValue(n.chapterId, out var cp)) continue;
                // This holds the full body height. The test below halves it, so the point must lie
                // inside the card body itself. The tag halo does not count here, unlike in
                // CardAtContentPoint.
                float halfH = _cardBodyH[n.chapterId];
                if (Mathf.Abs(local.x - cp.x) > CARD_W * 0.5f || Mathf.Abs(local.y - cp.y) > halfH * 0.5f) continue;
                // The first card containing the point decides the result. A card with no
                // beginnings returns null here instead of letting a card beneath it answer.
                if (n.inlets.Count == 0) return null;
                // the inlet row nearest the point wins
                ChapterInlet best = null;
                float bestD = float.MaxValue;
                foreach (var inlet in n.inlets)
                {
                    // Only vertical distance counts. Anywhere across the card's width picks the
                    // beginning whose row centre is nearest in y.
                    float d = Mathf.Abs(cp.y + inlet.rowY - local.y);
                    if (d < bestD) { bestD = d; best = inlet; }
                }
                return best;
            }
            return null;
        }

        /// <summary>The chapter card under a content-space point, tag included.</summary>
        ChapterNode CardAtContentPoint(Vector2 local)
        {
            if (_graph == null) return null;
            foreach (var n in _graph.nodes)
            {
                if (!_cardPos.TryGetValue(n.chapterId, out var cp)) continue;
                float halfH = _cardBodyH[n.chapterId] * 0.5f;
                // The tag halo above the card counts as the card, so a press on the tag area still
                // hits it.
                if (Mathf.Abs(local.x - cp.x) <= CARD_W * 0.5f && Mathf.Abs(local.y - cp.y) <= halfH + HaloTop) return n;
            }
            return null;
        }

        /// <summary>Marks one card's fill as the drop target (null clears).</summary>
        void SetDropHighlight(string chapterId)
        {
            foreach (var kv in _cardFill)
            {
                if (kv.Value == null) continue;
                // Non-target cards return to the wash they were drawn with. A card with no
                // recorded base keeps its current colour.
                kv.Value.color = kv.Key == chapterId
                    ? Palette.BlackboardDropFill
                    : _cardFillBase.TryGetValue(kv.Key, out var c) ? c : kv.Value.color;
            }
        }

        /// <summary>
        /// A tap that never travelled: delete, a row's action, or select — a second
        /// tap on the same card in time enters the chapter.
        /// </summary>
        void ResolveClick(Vector2 screenPos)
        {
            if (_content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screenPos, null, out Vector2 local))
                return;

            // Delete labels hang below their card, outside the card rect, so they are tested
            // first.
            foreach (var kv in _deleteRT)
                if (IsOverDelete(kv.Key, local)) { PulseLedger.Consume("delete a chapter"); DeleteChapter(kv.Key); return; }

            // Rows sit over their own card, so they are checked before the card body.
            var rowKey = RowKeyAtContentPoint(local);
            if (rowKey != null)
            {
                // A row key belongs to at most one of these maps, so the order of these tests only
                // matters for the "|add" fallback. An add-row key is in none of the maps.
                if (_rowInlet.TryGetValue(rowKey, out var inlet)) { EnterChapter(inlet.chapterId, inlet.sheetId, "go to a beginning"); return; }
                if (_rowOutlet.TryGetValue(rowKey, out var outlet)) { EnterChapter(outlet.chapterId, outlet.fromSheetId, "go to an ending"); return; }
                if (_rowTag.TryGetValue(rowKey, out var tagCd)) { PulseLedger.Consume("rename a chapter"); RenameChapter(tagCd); return; }
                // The tag is the last four characters, "|add", so cutting them recovers the
                // chapter id. This only holds while AddRowKey keeps that exact suffix.
                if (rowKey.EndsWith("|add")) { PulseLedger.Consume("add a beginning"); AddBeginning(rowKey.Substring(0, rowKey.Length - 4)); return; }
            }

            var card = CardAtContentPoint(local);
            // Clicking empty board clears the selection and always refreshes. The pulse is only
            // logged when something was actually selected.
            if (card == null) { if (SelectedChapterId != null) PulseLedger.Consume("deselect the chapter"); Select(null); Refresh(); return; }
            double now = Time.unscaledTimeAsDouble;
            // The second click must land on the same card within 0.35 s to count as a double
            // click.
            bool dbl = card.chapterId == _lastClickChapterId && now - _lastClickTime <= DOUBLE_CLICK_S;
            _lastClickChapterId = card.chapterId;
            // The timestamp is updated even on a double click, so a third quick click counts as a
            // double again.
            _lastClickTime = now;
            if (dbl) { EnterChapter(card.chapterId); return; }
            PulseLedger.Consume("select a chapter");
            Select(card.chapterId);
            Refresh();
        }

        /// <summary>Hands an accepted chapter entry to the consumer.</summary>
        void EnterChapter(string chapterId, string sheetId = null, string verb = "enter a chapter")
        {
            if (string.IsNullOrEmpty(chapterId)) return;
            PulseLedger.Consume(verb);
            Select(chapterId);
            OnEnterChapter?.Invoke(chapterId, sheetId);
        }

        /// <summary>
        /// Drives the same row entry ResolveClick uses, by element id: a beginning or
        /// an ending. false when no row carries this id, so the caller may stop retrying.
        /// </summary>
        public bool DriveClickRow(string elementId)
        {
            // This scans rows from the current layout only. Before the first Refresh, or for a
            // chapter that is not drawn, it returns false.
            if (string.IsNullOrEmpty(elementId)) return false;
            foreach (var kv in _rowInlet)
                if (kv.Value != null && kv.Value.beginningId == elementId)
                { EnterChapter(kv.Value.chapterId, kv.Value.sheetId, "go to a beginning"); return true; }
            foreach (var kv in _rowOutlet)
                if (kv.Value != null && kv.Value.eocElementId == elementId)
                { EnterChapter(kv.Value.chapterId, kv.Value.fromSheetId, "go to an ending"); return true; }
            return false;
        }

        /// <summary>Logs the board's layout, top card first.</summary>
        public void DriveDumpBoard()
        {
            if (_graph == null) { Debug.Log("[ChaptersBoard] nothing laid out"); return; }
            var order = new List<string>(_cardPos.Keys);
            // Sorted by descending y, so the highest card on screen is logged first.
            order.Sort((a, b) => _cardPos[b].y.CompareTo(_cardPos[a].y));
            foreach (var cid in order)
            {
                var chapter = _graph.Get(cid);
                Debug.Log($"[ChaptersBoard] card '{chapter?.name}' pos={_cardPos[cid]} bodyH={_cardBodyH[cid]:F1}"
                    + $" top={_cardPos[cid].y + _cardBodyH[cid] * 0.5f:F1}"
                    + $" bottom={_cardPos[cid].y - _cardBodyH[cid] * 0.5f:F1}");
                foreach (var inlet in chapter?.inlets ?? new List<ChapterInlet>())
                    Debug.Log($"[ChaptersBoard]   beginning '{InletText(inlet)}' id={inlet.beginningId} -> sheet={inlet.sheetId}");
                foreach (var o in chapter?.outlets ?? new List<ChapterOutlet>())
                    Debug.Log($"[ChaptersBoard]   ending '{o.Display}' id={o.eocElementId} -> sheet={o.fromSheetId}");
            }
            Debug.Log($"[ChaptersBoard] extent min={_extentMin} max={_extentMax} rowGap={AutoRowGap:F1}");
        }

        // ---- Mutations: the registry is the editor's model, so every change lands
        // ---- there and propagates to the ChapterConfig/LinkConfig banks

        void WireTo(ChapterOutlet outlet, string beginningId)
        {
            if (outlet == null || string.IsNullOrEmpty(beginningId)) return;
            string source = outlet.eocElementId;                // empty when loose
            // A loose outlet has no element id to link from, so it cannot be wired. Only the tile
            // path creates a target for it.
            if (string.IsNullOrEmpty(source)) return;
            BankManager.Instance?.SetChapterLink(source, beginningId);
            // Linking only schedules a save. Unlike the other mutations, it skips
            // CommitStoryChange.
            BankManagerBehaviour.Instance?.ScheduleSave();
        }

        void RenameChapter(string chapterId)
        {
            var cfg = BankManager.Instance?.ChapterConfig?.Get(chapterId);
            if (cfg == null) return;
            RunNameQuiz(
                Loc.T("Chapter"),
                Loc.T("Give this chapter a name."),
                cfg.name?.Trim() ?? "",
                QuizKind.ChapterName, chapterId, Palette.Chapter.Standard, answer =>
                {
                    UndoSystem.Instance?.Checkpoint("rename the chapter");
                    // The quiz hands over an answer already trimmed and never blank, so the name
                    // is written as received.
                    cfg.name = answer;
                    BankManager.Instance.ChapterConfig.Update(cfg);
                    CommitStoryChange();
                    Refresh();
                });
        }

        /// <summary>
        /// The shared small naming quiz the chapter rename and new-beginning flows run
        /// through; apply receives the trimmed answer.
        /// </summary>
        void RunNameQuiz(string title, string prompt, string current,
            QuizKind kind, string instanceId, Color accent, Action<string> apply)
        {
            if (QuizRunner.Instance == null || string.IsNullOrEmpty(instanceId)) return;
            var quiz = new QuizDefinition
            {
                Title = title,
                AccentColor = accent,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep> { new QuizStep
                {
                    Id = "name", Prompt = prompt,
                    InputType = QuizInputType.Text, DisplayMode = QuizDisplayMode.Accordion,
                    CompactInput = true, DefaultValue = current
                } }
            };
            QuizRunner.Instance.Run(quiz,
                answers =>
                {
                    // A cancelled quiz, or one with a missing or blank answer, leaves the story
                    // untouched.
                    string answer = answers.ContainsKey("name") ? answers["name"] : null;
                    if (!string.IsNullOrWhiteSpace(answer)) apply(answer.Trim());
                },
                () => { },
                kind, instanceId);
        }

        void AddBeginning(string chapterId)
        {
            if (string.IsNullOrEmpty(chapterId)) return;
            RunNameQuiz(
                Loc.T("Beginning"),
                Loc.T("Name this possible entry point to the chapter."),
                "", QuizKind.CreateBeginning, chapterId, Palette.Beginning.Standard, answer =>
                {
                    UndoSystem.Instance?.Checkpoint("add a way in");
                    if (MintBeginning(chapterId, answer) == null) return;
                    CommitStoryChange();
                    Refresh();
                });
        }

        /// <summary>
        /// Mints a beginning inside the chapter: a real beginning element on its own
        /// blank sheet, named here when given one.
        /// </summary>
        static string MintBeginning(string chapterId, string name)
        {
            var registry = StoryRegistry.Instance;
            if (registry == null || string.IsNullOrEmpty(chapterId)) return null;
            var el = registry.CreateElementAt(ElementType.Beginning, Vector2.zero, null, chapterId);
            if (el == null) return null;
            // The sheet id is derived from the element id, which gives each new beginning its own
            // sheet.
            el.sheetId = "sheet_" + el.id;                                     // every beginning gets its own sheet
            if (!string.IsNullOrWhiteSpace(name))
            {
                var row = BankManager.Instance?.Beginnings?.Get(el.id);
                if (row != null)
                {
                    row.name = name;
                    BankManager.Instance.Beginnings.Update(row);
                }
            }
            return el.id;
        }

        /// <summary>
        /// The one commit every registry-routed mutation ends with: mark the registry
        /// dirty, recompute connections and bubbles, schedule a save and notify
        /// listeners so every view redraws.
        /// </summary>
        static void CommitStoryChange()
        {
            var registry = StoryRegistry.Instance;
            if (registry == null) return;
            registry.MarkDirty();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();           // registry moves stale bubble geometry
            BankManagerBehaviour.Instance?.ScheduleSave();
            registry.NotifyChanged();
        }

        string CreateChapter()
        {
            var bank = BankManager.Instance;
            if (bank?.ChapterConfig == null) return null;
            var cfg = bank.ChapterConfig.Create();
            // The default number is the count of active chapters after Create. Example: with two
            // existing chapters this gives "Chapter 3", if the new one is counted as active.
            cfg.name = string.Format(Loc.T("Chapter {0}"), bank.ChapterConfig.GetActive().Count());
            bank.ChapterConfig.Update(cfg);
            ChapterFolderManager.CreateChapterFolder(cfg.Id, cfg.name);        // disk tree, not bank data
            string newBeginningId = MintBeginning(cfg.Id, Loc.T("Main Beginning"));
            var bankInstance = BankManagerBehaviour.Instance;
            if (bankInstance != null) bankInstance.ScheduleSave();
            return newBeginningId;
        }

        void DeleteChapter(string chapterId)
        {
            var registry = StoryRegistry.Instance;
            if (registry == null) return;
            var node = ChapterGraph.Build(registry).Get(chapterId);
            if (!IsDismissible(node)) return;
            UndoSystem.Instance?.Checkpoint("put the chapter away");

            // Deleting the chapter the registry has open first switches to another active chapter.
            // When no other chapter exists, the delete stops here, and the checkpoint above has
            // already been taken.
            if (chapterId == registry.CurrentChapterId)
            {
                // Delete is dismissal, never load: hand the writer a different
                // chapter before the registry sweeps this one's elements away.
                var other = BankManager.Instance?.ChapterConfig?
                    .GetActive().FirstOrDefault(c => c.Id != chapterId);
                if (other == null) return;
                registry.SetCurrentChapter(other.Id);
            }
            if (SelectedChapterId == chapterId) Select(null);
            // Links first: a restored dump must not resurrect links to beginnings that died here.
            foreach (var inlet in node.inlets)
            {
                // Links into each beginning are removed before the element itself.
                BankManager.Instance?.RemoveChapterLinksFor(inlet.beginningId);
                registry.RemoveElement(inlet.beginningId);
            }
            // The chapter is deactivated, not destroyed, once its beginnings are gone.
            BankManager.Instance?.ChapterConfig?.Deactivate(chapterId);
            CommitStoryChange();
            Refresh();
        }
        #endregion
        // ---- Camera -------------------------------------------------------------
        #region Camera

        void ApplyNav()
        {
            if (_content == null) return;
            var nav = _gestures.Nav;
            // Every pan is clamped before it is applied, so edge pans and fits obey the same
            // bounds as a drag.
            nav.Pan = ClampPan(nav.Pan, nav.Zoom);
            _content.anchoredPosition = nav.Pan;
            _content.localScale = new Vector3(nav.Zoom, nav.Zoom, 1f);
            if (_paper != null && _root.rect.width > 1f)
            {
                float tile = PAPER_TILE_PX * nav.Zoom;
                var size = _root.rect.size;
                // Extending with the pan keeps the grain still while the board slides under it.
                _paper.uvRect = new Rect(-nav.Pan.x / tile, -nav.Pan.y / tile, size.x / tile, size.y / tile);
            }
        }

        /// <summary>Fits the whole story inside the cavity margins.</summary>
        void FitToExtent()
        {
            if (!_hasExtent || _root == null || _root.rect.width <= 1f) return;
            var size = _extentMax - _extentMin;
            if (size.x <= 1f || size.y <= 1f) return;
            var avail = _root.rect.size - new Vector2(EDGE_PAD * 2f, EDGE_PAD * 2f);
            float fit = Mathf.Min(avail.x / size.x, avail.y / size.y);
            // A fit never zooms in past 0.95, so a small story does not fill the screen with
            // oversized text. Example: 800 px of room over a 400 px story still gives 0.95, not 2.
            _gestures.Nav.Zoom = Mathf.Clamp(Mathf.Min(READ_ZOOM, fit), MIN_ZOOM, MAX_ZOOM);
            _gestures.CancelZoomGlide();
            // The extent is already centred on the origin, so this is normally near zero. Scaling
            // by zoom keeps the centroid in the middle if it is not.
            _gestures.Nav.Pan = -(_extentMin + _extentMax) * 0.5f * _gestures.Nav.Zoom;     // centroid on the center
        }

        /// <summary>Keeps the nearest KEEP_PX of the story on the parchment while panning.</summary>
        Vector2 ClampPan(Vector2 pan, float zoom)
        {
            if (!_hasExtent || _root.rect.width <= 1f) return pan;
            // At least 160 px of the story (KEEP_PX) stays visible whichever way the board is
            // pushed.
            return PanZoomGestures.ClampPanToBounds(pan, zoom, _extentMin, _extentMax, _root.rect.size * 0.5f, KEEP_PX);
        }
        #endregion
        // ---- Arrow primitives ---------------------------------------------------
        #region Arrow pieces

        /// <summary>A curved arrow ending in a two-stroke head; returns the head.</summary>
        RectTransform AddRoundedArrow(
            RectTransform parent, Vector2 from, Vector2 to, Color ink, float thickness,
            bool dashed = false)
        {
            // The curve's two handles carry "leaves one way, arrives another", which
            // reads as one pen stroke ending at the arrowhead rather than a polyline.
            var pts = MeshBuilder.ConnectorCurve(from, to, 12, 0.3f);
            if (dashed) AddDashedPolyline(parent, pts, thickness, ink);
            else
                for (int i = 0; i < pts.Count - 1; i++)
                    AddInkLine(parent, pts[i], pts[i + 1], thickness, ink);
            // A curve with fewer than two points has no direction, so no head is drawn.
            if (pts.Count < 2) return null;

            var tip = pts[pts.Count - 1];
            var prev = pts[pts.Count - 2];
            // The head strokes point back along the last segment, away from the tip.
            var dir = (prev - tip);
            dir = dir.normalized;

            var hgo = new GameObject("ArrowHead");
            hgo.transform.SetParent(parent, false);
            var hrt = hgo.AddComponent<RectTransform>();
            hrt.anchorMin = hrt.anchorMax = new Vector2(0.5f, 0.5f);
            hrt.pivot = new Vector2(0.5f, 0.5f);
            hrt.sizeDelta = Vector2.zero;
            hrt.anchoredPosition = tip;
            // Two 15 px strokes, 26° either side of the reversed direction, make the head's V.
            AddInkLine(hrt, Vector2.zero, Rotate(dir, 26f * Mathf.Deg2Rad) * ARROW_HEAD, thickness, ink);
            AddInkLine(hrt, Vector2.zero, Rotate(dir, -26f * Mathf.Deg2Rad) * ARROW_HEAD, thickness, ink);
            return hrt;
        }

        /// <summary>One straight ink stroke from `from` to `to`, rotated into place.</summary>
        void AddInkLine(RectTransform parent, Vector2 from, Vector2 to, float thickness, Color ink)
        {
            var delta = to - from;
            float len = delta.magnitude;
            if (len < 0.01f) return;
            var r = NewInkImage(parent, "Edge", ink).rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(len, thickness);
            r.anchoredPosition = (from + to) * 0.5f;
            r.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        }

        // Dash on/off lengths, in pixels.
        static readonly float[] DASH_CYCLE = { 9f, 7f };

        /// <summary>
        /// Walks a polyline laying ink dashes at the DASH_CYCLE cadence, carrying the
        /// phase across segment joints.
        /// </summary>
        void AddDashedPolyline(RectTransform parent, IList<Vector2> pts, float thickness, Color ink)
        {
            bool onDash = true;
            // The dash phase carries across segment joints, so short curve segments do not restart
            // every dash. The pattern is 9 px of ink, then 7 px of gap.
            float remaining = DASH_CYCLE[0];
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var from = pts[i]; var to = pts[i + 1];
                float segLen = Vector2.Distance(from, to);
                if (segLen < 0.01f) continue;
                float walked = 0f;
                while (walked < segLen)
                {
                    float step = Mathf.Min(remaining, segLen - walked);
                    if (onDash)
                    {
                        var a = Vector2.Lerp(from, to, walked / segLen);
                        var b = Vector2.Lerp(from, to, (walked + step) / segLen);
                        AddInkLine(parent, a, b, thickness, ink);
                    }
                    walked += step; remaining -= step;
                    // A small tolerance absorbs float drift, so a dash cannot end as a sliver.
                    if (remaining <= 0.001f)
                    {
                        onDash = !onDash;
                        remaining = DASH_CYCLE[onDash ? 0 : 1];
                    }
                }
            }
        }


        // On-board label for a looping arrow: bare ink, no box.
        void AddLoopLabel(RectTransform parent, Vector2 at)
        {
            var go = new GameObject("LoopLabel");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(300f, ROW_H * 1.1f);
            rt.anchoredPosition = at + new Vector2(0f, 33f);
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
            if (font != null) t.font = font;
            t.text = Loc.T("Infinite loops not allowed");
            t.fontSize = PARA_FONT * 0.85f;
            t.color = Palette.Error.Standard;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
        }

        static Vector2 Rotate(Vector2 v, float rad)
        {
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        static void AddDashedBorder(RectTransform parent, float w, float h, Color ink)
        {
            const float len = 8f, thick = 2f;
            void Dash(float x, float y, float l, bool horizontal)
            {
                var d = new GameObject("Dash");
                d.transform.SetParent(parent, false);
                var rt = d.AddComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = horizontal ? new Vector2(l, thick) : new Vector2(thick, l);
                rt.anchoredPosition = new Vector2(x, y);
                var img = d.AddComponent<Image>();
                img.color = ink;
                img.raycastTarget = false;
            }
            // Dashes are placed every PARA_PAD_X (14 px), starting 4 px in from each corner.
            for (float x = -w * 0.5f + 4f; x <= w * 0.5f - 4f; x += PARA_PAD_X)
            {
                Dash(x, h * 0.5f, len, true);
                Dash(x, -h * 0.5f, len, true);
            }
            for (float y = -h * 0.5f + 4f; y <= h * 0.5f - 4f; y += PARA_PAD_X)
            {
                Dash(-w * 0.5f, y, len, false);
                Dash(w * 0.5f, y, len, false);
            }
        }
        static Image NewInkImage(Transform parent, string name, Color ink)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = ink;
            img.raycastTarget = false;
            return img;
        }

        static Image NewSolidImage(Transform parent, string name, Color color)
            => NewInkImage(parent, name, color);

        /// <summary>
        /// Four plain edges along the sides of the parent rect.
        /// </summary>
        static void AddRectOutline(RectTransform parent, float thickness, Color color)
        {
            void Edge(string n, Vector2 aMin, Vector2 aMax, Vector2 size)
            {
                var img = NewInkImage(parent, n, color);
                var r = img.rectTransform;
                r.anchorMin = aMin; r.anchorMax = aMax;
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = size;
                r.anchoredPosition = Vector2.zero;
            }
            Edge("Top",    new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, thickness));
            // Each edge's stretched axis has size 0, so it spans the parent exactly. Only its
            // thickness is set.
            Edge("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, thickness));
            Edge("Left",   new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(thickness, 0f));
            Edge("Right",  new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(thickness, 0f));
        }

        static void AddInkRectOutline(RectTransform parent, float thickness, Color ink)
        {
            AddRectOutline(parent, thickness, ink);
        }
        /// <summary>The opaque name tag's border: the same geometry as the card outline.</summary>
        static void AddSolidRectOutline(RectTransform parent, float thickness, Color color)
        {
            AddRectOutline(parent, thickness, color);
        }

        #endregion

        // ---- Types --------------------------------------------------------------
        #region Types

        class Handle
        {
            public Vector2 tip;                 // the grab point near the arrowhead, content-local
            public Vector2 arrowEnd;            // where the arrow itself lands
            public Vector2 fromPoint;
            public string key;                  // outlet key - unique per arrow, unlike its eoc id
            public ChapterOutlet outlet;
        }
        #endregion
    }
}
