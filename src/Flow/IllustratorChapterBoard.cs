/*
 * Renders a pannable, zoomable board of story sheets. Refresh builds the sheet graph from
 * StoryRegistry and keeps the real sheets plus the current one. It lays them out with
 * BlackboardLayout, then spawns arrow and card objects under a masked content rect. Tick passes
 * pointer input to PanZoomGestures. Its OnChanged runs ApplyNav, which clamps the pan to the
 * laid-out extent and scrolls the parchment tiling. Its OnClick hit-tests the cards recorded
 * during Refresh and raises OnSheetChosen.
 */
using System;
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// MiriRo Editor — Illustrator Chapter Board
// Nodes = pages, arrows = turns.
//
// READ-ONLY PROJECTION OF THE SHEET GRAPH: it renders what SheetGraph.Build
// returns and keeps no walk of its own.
//
// Style: the board sits on the Writer parchment (WriterArt.Parchment, tinted
// with Palette.Blackboard.Background) under WriterArt.Frame. The cards are
// two-layer cutouts: a shadow rim behind a parchment fill.
//
// Drawn with Unity UI rather than an image backing: arrows are connected
// segments, and every card is a whole RectTransform for clicks.
namespace MiroRo.Flow
{
    public class IllustratorChapterBoard
    {
        /// <summary>
        /// Half of NODE_W (88) is written out literally in Refresh's hw and in DrawArrow's edge
        /// offsets, so changing the width here alone misaligns arrows, extents and hit areas.
        /// </summary>
        const float NODE_W = 176f, NODE_H = 36f;
        /// <summary>
        /// This is the vertical spacing between exit rows on one card. A card with three exits is 3
        /// × 21 = 63 tall rather than NODE_H.
        /// </summary>
        const float EXIT_STEP = 21f;

        readonly RectTransform _root;
        readonly RectTransform _viewport;
        readonly RectTransform _content;
        readonly CanvasGroup _contentGroup;
        readonly RawImage _paper;
        public bool PanEnabled = true;

        /// <summary>
        /// Holds the pan and zoom state (Nav.Pan, Nav.Zoom); the constructor wires its change and
        /// click callbacks to this board.
        /// </summary>
        readonly PanZoomGestures _gestures = new PanZoomGestures(null)
        {
            PanVerb = "pan the illustrator's chapter board",
        };
        /// <summary>
        /// These bounds are in content units, relative to the content centre once Refresh subtracts
        /// its origin. While _hasExtent is false, ClampPan passes the pan through unchanged.
        /// </summary>
        Vector2 _extentMin, _extentMax;
        bool _hasExtent;

        const float ARROW_PX = 2.5f;             // line thickness
        const float HEAD_LEN = 11f, HEAD_W = 11f;
        const int CURVE_STEPS = 20;
        /// <summary>
        /// Retries alternate sides: the bows run 0, +46, −46, +92, −92.
        /// </summary>
        const float BOW_STEP = 46f;              // each retry bows further out
        const float CLEARANCE = 5f;              // arrows keep off card skins

        const float LABEL_FONT = 15f;
        const float BORDER_PX = 2f;              // the shadow rim around the card fill
        const float CURRENT_BORDER_PX = 4f;      // the current page is "you are here"

        // The board fades out fully over the parchment beneath.
        const float DIM_ALPHA = 0f;

        const float SKEW = 3f;           // card edge slant
        const float EDGE_PAD = 40f;      // content kept in from the viewport edge
        const float MIN_ZOOM = 0.35f;
        const float MAX_ZOOM = 2.5f;

        /// <summary>
        /// One parchment tile covers this many content units, so the paper scales and scrolls
        /// together with the cards.
        /// </summary>
        const float PAPER_TILE_PX = 360f;    // parchment tile size, in content units

        public Action<string> OnSheetChosen;

        /// <summary>
        /// Holds every object created through NewRect, so Clear can destroy a whole board before a
        /// rebuild.
        /// </summary>
        readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// These are kept in draw order for TryClickSheet's screen-space hit test.
        /// </summary>
        readonly List<(RectTransform rect, string sheetId)> _nodeRects
            = new List<(RectTransform, string)>();

        /// <summary>
        /// Sibling order sets draw order. The parchment and then the content sit inside the masked
        /// viewport, so cards draw over paper and are clipped. The frame is added to the root after
        /// the viewport, so it draws above everything.
        /// </summary>
        public IllustratorChapterBoard(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject("IllustratorChapterBoard");
            go.transform.SetParent(parent, false);
            _root = go.AddComponent<RectTransform>();
            _root.anchorMin = anchorMin; _root.anchorMax = anchorMax;
            _root.offsetMin = Vector2.zero; _root.offsetMax = Vector2.zero;

            var cavityGo = new GameObject("Cavity");
            cavityGo.transform.SetParent(_root, false);
            _viewport = cavityGo.AddComponent<RectTransform>();
            _viewport.anchorMin = Vector2.zero; _viewport.anchorMax = Vector2.one;
            _viewport.offsetMin = Vector2.zero; _viewport.offsetMax = Vector2.zero;
            cavityGo.AddComponent<RectMask2D>();

            var parchmentGo = new GameObject("Parchment");
            parchmentGo.transform.SetParent(cavityGo.transform, false);
            var prt = parchmentGo.AddComponent<RectTransform>();
            prt.anchorMin = Vector2.zero; prt.anchorMax = Vector2.one;
            prt.offsetMin = Vector2.zero; prt.offsetMax = Vector2.zero;
            _paper = parchmentGo.AddComponent<RawImage>();
            _paper.texture = WriterArt.Parchment;
            _paper.color = Palette.Blackboard.Background;
            // In the code here, only the parchment takes raycasts; cards, labels, arrows and frame
            // all turn it off. Card clicks are therefore resolved by TryClickSheet's rectangle
            // test rather than by raycasting the cards.
            _paper.raycastTarget = true;

            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(cavityGo.transform, false);
            _content = contentGo.AddComponent<RectTransform>();
            // The content has a centred anchor and zero size, so children are placed relative to
            // the viewport middle. At zero pan, origin-shifted layout coordinates land around the
            // centre.
            _content.anchorMin = _content.anchorMax = new Vector2(0.5f, 0.5f);
            _content.pivot = new Vector2(0.5f, 0.5f);
            _content.sizeDelta = Vector2.zero;
            _contentGroup = contentGo.AddComponent<CanvasGroup>();

            // The frame art sits above the content.
            var frameGo = new GameObject("FrameArt");
            frameGo.transform.SetParent(_root, false);
            var frt = frameGo.AddComponent<RectTransform>();
            WriterArt.FrameAnchors(out var fMin, out var fMax);
            frt.anchorMin = fMin; frt.anchorMax = fMax;
            frt.offsetMin = Vector2.zero; frt.offsetMax = Vector2.zero;
            var frameImage = frameGo.AddComponent<Image>();
            frameImage.sprite = WriterArt.Frame;
            frameImage.color = Palette.TrueWhite;
            frameImage.raycastTarget = false;
            frameImage.preserveAspect = false;

            _gestures.OnChanged = ApplyNav;
            _gestures.OnClick = TryClickSheet;
            _gestures.Nav.MinZoom = MIN_ZOOM;
            _gestures.Nav.MaxZoom = MAX_ZOOM;
        }

        public void Tick(bool pointerOver)
        {
            // _root is only assigned in the constructor. After Dispose destroys its GameObject,
            // Unity's overloaded null comparison makes this check stop further ticks.
            if (_root == null) return;
            // Zoom keeps animating on unscaled time even when panning is disabled or the game is
            // paused.
            _gestures.TickZoom(Time.unscaledDeltaTime);
            // Cancel drops any gesture in progress, so re-enabling panning does not resume a stale
            // drag.
            if (!PanEnabled) { _gestures.Cancel(); return; }
            _gestures.HandleDrag(_viewport, pointerOver);
            _gestures.HandleScroll(_viewport, pointerOver);
        }

        public bool ContainsScreenPoint(Vector2 screen) =>
            _root != null && RectTransformUtility.RectangleContainsScreenPoint(_root, screen);

        /// Show or hide the whole surface.
        public void SetVisible(bool visible)
        {
            if (_root != null) _root.gameObject.SetActive(visible);
        }

        /// Fade the board toward the parchment beneath (0 = board,
        /// 1 = gone). Alpha stops at DIM_ALPHA; the parchment backing is
        /// never dimmed.
        public void SetDim(float t)
        {
            // For example, t = 0.5 gives alpha 0.5, and t outside 0..1 is clamped first.
            if (_contentGroup != null)
                _contentGroup.alpha = Mathf.Lerp(1f, DIM_ALPHA, Mathf.Clamp01(t));
        }

        public void Dispose()
        {
            Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        void Clear()
        {
            // Unity defers Destroy to the end of the frame. Clearing _nodeRects at once keeps
            // TryClickSheet from hitting cards that are about to vanish.
            foreach (var go in _spawned)
                if (go != null) UnityEngine.Object.Destroy(go);
            _spawned.Clear();
            _nodeRects.Clear();
        }

        /// Rebuild from the registry. `currentSheetId` is always shown, even
        /// when it is not a real sheet, so the "you are here" marker has
        /// somewhere to live.
        public void Refresh(string currentSheetId, bool recentre)
        {
            // Clearing first means every early return below leaves an empty board.
            Clear();
            var reg = StoryRegistry.Instance;
            if (_root == null || reg == null) return;

            var graph = SheetGraph.Build(reg);
            var shown = new Dictionary<string, SheetNode>();
            foreach (var n in graph.nodes)
                if (SheetGraph.IsRealSheet(n) || n.sheetId == currentSheetId)
                    shown[n.sheetId] = n;
            // There is nothing to lay out when no real sheet exists and the current id is not in
            // the graph.
            if (shown.Count == 0) return;

            // Half the card width.
            const float hw = 88f;

            var edges = new List<BlackboardLayout.Edge>();
            var exitY = new Dictionary<(string fromId, string toId), float>();   // per-exit fan
            var heights = new Dictionary<string, float>();
            foreach (var n in graph.nodes)
            {
                if (!shown.ContainsKey(n.sheetId)) continue;
                // Suspended exits are left out.
                var real = new List<SheetExit>();
                // Only turn exits count, and only those that are not suspended and point at a
                // shown sheet. Arrows never dangle off the board.
                foreach (var e in n.exits)
                    if (e.kind == SheetExitKind.Turn
                        && !e.suspended
                        && !string.IsNullOrEmpty(e.toSheetId)
                        && shown.ContainsKey(e.toSheetId)) real.Add(e);
                float eh = Mathf.Max(NODE_H, real.Count * EXIT_STEP);
                heights[n.sheetId] = eh;
                // Rows are centred on the card and listed top first. Three exits give mid 1 and
                // rows +21, 0, −21; two give +10.5 and −10.5; one gives 0.
                float mid = (real.Count - 1) * 0.5f;
                for (int i = 0; i < real.Count; i++)
                {
                    float rowY = (mid - i) * EXIT_STEP;
                    edges.Add(new BlackboardLayout.Edge
                    {
                        FromId = n.sheetId, ToId = real[i].toSheetId, RowY = rowY,
                    });
                    // Two exits to the same target both feed the layout but share one key. The
                    // later row wins, and a single arrow is drawn for the pair.
                    exitY[(n.sheetId, real[i].toSheetId)] = rowY;
                }
            }

            var lnodes = new List<BlackboardLayout.Node>();
            foreach (var n in graph.nodes)
                if (shown.ContainsKey(n.sheetId))
                    lnodes.Add(new BlackboardLayout.Node { Id = n.sheetId, Height = heights[n.sheetId] });

            var layoutCfg = new BlackboardLayout.Config
            {
                CardWidth = NODE_W, ColumnGap = 96f, RowGap = 26f, ComponentGap = 58f,
            };
            // The returned positions are treated below as card centres, keyed by sheet id.
            var pos = BlackboardLayout.Compute(lnodes, edges, layoutCfg);
            if (pos.Count == 0) return;

            // This is the bounding box of all cards, from centre ± half width and centre ± half
            // height.
            _extentMin = new Vector2(float.MaxValue, float.MaxValue);
            _extentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (var kv in pos)
            {
                var p = kv.Value;
                float rh = heights[kv.Key] * 0.5f;
                _extentMin = Vector2.Min(_extentMin, new Vector2(p.x - hw, p.y - rh));
                _extentMax = Vector2.Max(_extentMax, new Vector2(p.x + hw, p.y + rh));
            }
            _hasExtent = true;

            // For example, extents from (−88, −100) to (500, 60) give origin (206, −20).
            // Everything drawn is shifted by −origin so the board is centred on the content rect.
            var origin = (_extentMin + _extentMax) * 0.5f;      // keep the root near (0,0)

            // Card rects are in the same origin-shifted space as the arrow points, so IsClear can
            // compare them directly.
            var cards = new Dictionary<string, Rect>();
            foreach (var kv in pos)
            {
                float rh = heights[kv.Key];
                cards[kv.Key] = new Rect(
                    kv.Value.x - origin.x - hw,
                    kv.Value.y - origin.y - rh * 0.5f,
                    NODE_W, rh);
            }

            // Arrows are spawned before cards. The later cards render over the arrow ends.
            foreach (var kv in exitY)
            {
                if (!pos.TryGetValue(kv.Key.fromId, out var fp)) continue;
                if (!pos.TryGetValue(kv.Key.toId, out var tp)) continue;
                DrawArrow(
                    new Vector2(fp.x, fp.y) - origin,
                    new Vector2(tp.x, tp.y) - origin,
                    kv.Value, kv.Key.fromId, kv.Key.toId, cards);
            }

            foreach (var kv in pos)
            {
                if (!shown.TryGetValue(kv.Key, out var node)) continue;
                DrawNode(node, new Vector2(kv.Value.x, kv.Value.y) - origin,
                    heights[kv.Key], kv.Key == currentSheetId);
            }

            // The extent is shifted into the same space as the drawn objects, so ClampPan measures
            // against what is visible.
            _extentMin -= origin; _extentMax -= origin;

            // Content scales about its centre, so pan = −position × zoom puts the current card at
            // the viewport middle. A card at (100, −40) with zoom 2 gives pan (−200, 80). The ""
            // substitute avoids the ArgumentNullException that Dictionary.TryGetValue throws on a
            // null key.
            if (recentre && pos.TryGetValue(currentSheetId ?? "", out var cur))
                _gestures.Nav.Pan = -(new Vector2(cur.x, cur.y) - origin) * _gestures.Nav.Zoom;
            // Runs even without recentring, so a rebuilt board is re-clamped to its new extent.
            ApplyNav();
        }
        void ApplyNav()
        {
            if (_content == null) return;
            var nav = _gestures.Nav;
            // The clamped pan is written back into Nav, so the next drag continues from where the
            // board actually is.
            nav.Pan = ClampPan(nav.Pan, nav.Zoom);
            _content.anchoredPosition = nav.Pan;
            _content.localScale = new Vector3(nav.Zoom, nav.Zoom, 1f);
            if (_paper != null)
            {
                // Before the root has been laid out, its rect is zero-sized and the uvRect would
                // be empty.
                if (_root.rect.width > 1f)
                {
                    // Offsetting the UVs by −pan / tile scrolls the paper with the content. At
                    // zoom 1, pan (180, 0) gives uv x −0.5, half a tile.
                    float px = PAPER_TILE_PX * nav.Zoom;
                    var sz = _root.rect.size;
                    _paper.uvRect = new Rect(-nav.Pan.x / px, -nav.Pan.y / px,
                        sz.x / px, sz.y / px);
                }
            }
        }

        Vector2 ClampPan(Vector2 pan, float zoom)
        {
            // With no extent yet, or an unlaid-out root, the pan is left free.
            if (!_hasExtent || _root.rect.width <= 1f) return pan;
            var half = _root.rect.size * 0.5f;
            return new Vector2(
                ClampAxis(pan.x, _extentMin.x * zoom, _extentMax.x * zoom, half.x),
                ClampAxis(pan.y, _extentMin.y * zoom, _extentMax.y * zoom, half.y));
        }

        /// <summary>
        /// A content edge sits at pan + lo (or pan + hi) from the viewport centre. If the content
        /// fits inside the padded viewport, it is centred. Otherwise each edge may move no closer
        /// in than maxEdge. For example, half 300 gives maxEdge 260, and an extent of −500..500
        /// gives pan limits −240..240.
        /// </summary>
        static float ClampAxis(float pan, float lo, float hi, float half)
        {
            // Clamping to zero covers a viewport narrower than twice EDGE_PAD.
            float maxEdge = Mathf.Max(0f, half - EDGE_PAD);
            if (hi - lo <= maxEdge * 2f) return -(lo + hi) * 0.5f;
            float panMin = maxEdge - hi;
            float panMax = -maxEdge - lo;
            return Mathf.Clamp(pan, panMin, panMax);
        }

        void DrawNode(SheetNode n, Vector2 pos, float nodeH, bool current)
        {
            var cardGo = NewRect("Sheet_" + n.sheetId, pos, new Vector2(NODE_W, nodeH));
            // The current page gets a heavier, highlighted rim.
            float border = current ? CURRENT_BORDER_PX : BORDER_PX;
            var shadow = cardGo.AddComponent<Cutout>();
            shadow.color = current ? Palette.RouteHighlight : Palette.Parchment.Shadow;
            shadow.SetCorners(new Vector2(0f, -SKEW), new Vector2(0f, SKEW),
                              new Vector2(0f, -SKEW), new Vector2(0f, SKEW));
            shadow.raycastTarget = false;
            // Cards are registered here so clicks can find them by screen rectangle.
            _nodeRects.Add((cardGo.GetComponent<RectTransform>(), n.sheetId));

            var fill = new GameObject("Fill");
            fill.transform.SetParent(cardGo.transform, false);
            var fillRt = fill.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            // The fill is inset by the border on every side, so the coloured shadow shows as a rim
            // of exactly that width.
            fillRt.offsetMin = new Vector2(border, border);
            fillRt.offsetMax = new Vector2(-border, -border);
            var fillImage = fill.AddComponent<Cutout>();
            fillImage.color = Palette.Parchment.Standard;
            fillImage.SetCorners(new Vector2(0f, -SKEW), new Vector2(0f, SKEW),
                                 new Vector2(0f, -SKEW), new Vector2(0f, SKEW));
            fillImage.raycastTarget = false;

            var labelGo = new GameObject("Name");
            labelGo.transform.SetParent(fill.transform, false);
            var lrt = labelGo.AddComponent<RectTransform>();
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
            lrt.offsetMin = new Vector2(8f, 2f); lrt.offsetMax = new Vector2(-8f, -2f);
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) label.font = font;
            // A blank or whitespace name falls back to a localised placeholder, so no card is
            // unlabelled.
            label.text = string.IsNullOrWhiteSpace(n.displayName)
                ? Loc.T("Untitled page") : n.displayName.Trim();
            label.fontSize = LABEL_FONT;
            label.enableAutoSizing = true;          // shrinks to fit rather than clipping
            label.fontSizeMin = 9f; label.fontSizeMax = LABEL_FONT;
            label.color = Palette.Parchment.Shadow;
            label.alignment = TextAlignmentOptions.Center;
            // With wrapping off, autosizing shrinks the text down to 9 first and only then
            // truncates it with an ellipsis.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;
        }

        /// Direct line from `from` to `to` at the exit's row height, bowing
        /// outward to avoid cards it would cross. Straighter than elbow bends.
        void DrawArrow(Vector2 from, Vector2 to, float rowY,
                       string fromId, string toId, Dictionary<string, Rect> cards)
        {
            var ink = Palette.WithAlpha(Palette.Blackboard.Ink, 0.5f);
            // The start is the source's right edge at the exit's row. The end stops HEAD_LEN short
            // of the target's left edge at its vertical centre, which leaves room for the head.
            var p0 = new Vector2(from.x + 88f, from.y + rowY);        // right edge of the source card
            var p3 = new Vector2(to.x - 88f - HEAD_LEN, to.y);
            var pts = new List<Vector2>();
            // When the target is level with or left of the source, no curve is attempted.
            if (p3.x <= p0.x + 1f)
            {
                // Target not to the right: a straight stub.
                pts.Add(p0); pts.Add(p3);
            }
            else
            {
                // If all five attempts collide, the last curve (bow −92) is kept and drawn anyway.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    // Integer division pairs the attempts: (attempt + 1) / 2 gives 1, 1, 2, 2 for
                    // attempts 1–4, and odd attempts bow up.
                    float bow = attempt == 0 ? 0f
                        : BOW_STEP * ((attempt + 1) / 2) * ((attempt % 2 == 1) ? 1f : -1f);
                    SampleCurve(p0, p3, bow, pts);
                    if (IsClear(pts, cards, fromId, toId)) break;
                }
            }

            var lineGo = NewRect("Turn", Vector2.zero, Vector2.zero);
            var line = lineGo.AddComponent<Polyline>();
            line.color = ink;
            line.raycastTarget = false;
            line.SetPoints(pts, ARROW_PX);

            // Head along the arrival tangent, clear of the target card.
            Vector2 dir = (pts[pts.Count - 1] - pts[pts.Count - 2]).normalized;
            // Coincident final points normalise to zero, so a rightward head is used instead.
            if (dir.sqrMagnitude < 0.5f) dir = Vector2.right;
            // The head rect is centred half its length past p3 along dir. It spans from p3 to p3 +
            // HEAD_LEN·dir, meeting the target edge when dir points right.
            var headGo = NewRect("Head",
                p3 + dir * (HEAD_LEN * 0.5f),
                new Vector2(HEAD_LEN, HEAD_W));
            headGo.transform.localRotation =
                Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            var head = headGo.AddComponent<Cutout>();
            head.color = ink;
            head.SetCorners(Vector2.zero, new Vector2(0f, HEAD_LEN * 0.5f),
                            Vector2.zero, new Vector2(0f, -(HEAD_LEN * 0.5f)));
            head.raycastTarget = false;
        }

        /// Cubic from p0 to p3 with both controls offset vertically by `bow`
        /// (+y = up). Control reach is capped so short hops stay gentle.
        static void SampleCurve(Vector2 p0, Vector2 p3, float bow, List<Vector2> into)
        {
            into.Clear();
            // Control reach is half the horizontal gap, clamped to 24–130. A gap of 100 gives 50,
            // 30 gives 24, and 400 gives 130.
            float reach = Mathf.Clamp((p3.x - p0.x) * 0.5f, 24f, 130f);
            var c1 = new Vector2(p0.x + reach, p0.y + bow);
            var c2 = new Vector2(p3.x - reach, p3.y + bow);
            // t runs 0..1 in CURVE_STEPS steps, so the first and last samples are exactly p0 and
            // p3.
            for (int i = 0; i <= CURVE_STEPS; i++)
            {
                float t = i / (float)CURVE_STEPS, u = 1f - t;
                into.Add(u * u * u * p0 + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * p3);
            }
        }

        /// <summary>
        /// Returns false when any sample point lies inside another card grown by CLEARANCE on each
        /// side. The arrow's own source and target cards are skipped, since its ends touch them.
        /// </summary>
        static bool IsClear(List<Vector2> pts, Dictionary<string, Rect> cards,
                            string fromId, string toId)
        {
            foreach (var kv in cards)
            {
                if (kv.Key == fromId || kv.Key == toId) continue;
                var r = kv.Value;
                r.min -= new Vector2(CLEARANCE, CLEARANCE);
                r.max += new Vector2(CLEARANCE, CLEARANCE);
                foreach (var p in pts)
                    if (r.Contains(p)) return false;
            }
            return true;
        }

        /// <summary>
        /// Every object made here is parented to the content and recorded in _spawned. It therefore
        /// pans, zooms and is cleared with the board.
        /// </summary>
        GameObject NewRect(string name, Vector2 centre, Vector2 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_content, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = centre;
            _spawned.Add(go);
            return go;
        }

        /// <summary>
        /// The first card in draw order that contains the screen point wins, and the callback fires
        /// once per click.
        /// </summary>
        void TryClickSheet(Vector2 screen)
        {
            foreach (var (rect, sheetId) in _nodeRects)
            {
                if (rect == null) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(rect, screen))
                {
                    // Click = navigate.
                    MiroRo.Analytics.PulseLedger.Consume("go to a sheet from the illustrator's chapter board");
                    OnSheetChosen?.Invoke(sheetId);
                    return;
                }
            }
        }
    }
}
