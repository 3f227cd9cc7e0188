/*
 * Builds the writer desk's on-screen furniture in code: the jar shelf, the blackboard frame with
 * its masked viewport, the graph of sheet cards, and the corner controls for zoom, chapters, play
 * and feedback. BuildBlackboardFrame is the entry point for the blackboard. It creates the
 * viewport and the content transform, then calls BuildBlackboardGraph, which needs that content
 * transform to exist. After that it builds the chapters board and the buttons, which in turn need
 * the board for their label. Switching chapter through DiveIntoChapter clears the per-sheet
 * position caches and rebuilds the dependent visuals. The graph pass keeps the card dictionaries
 * and the born/gone timestamps between rebuilds, so that new sheets fade in and removed sheets
 * fade out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Grid;
using MiroRo.UI;
using TMPro;
using MiroRo.Analytics;

namespace MiroRo.Flow
{
    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>
        /// Lays the jars in one column hanging from the top of a full-canvas shelf, each sized from
        /// its sprite's aspect ratio and its own scale.
        /// </summary>
        private void BuildJarShelf()
            {
                GameObject row = new GameObject("JarShelf");
            // Kept in _leftTray so other code can reach the shelf it fills.
            _leftTray = row;
            row.transform.SetParent(_canvas.transform, false);
            RectTransform rt = row.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // First jar's top edge sits 80 units below the top of the shelf.
            float y = 80f;
            for (int i = 0; i < JARS.Length; i++)
            {
                var info = JARS[i];
                Sprite s = LoadPaper(info.paper);
                // A missing sprite, or one with zero height, falls back to a square jar. For
                // example, a 200×400 sprite gives aspect 0.5, so the jar is half as wide as it is
                // tall.
                float aspect = s != null && s.rect.height > 0f
                    ? s.rect.width / s.rect.height : 1f;
                // Height and slot spacing both scale together, so a jar with scale 0.5 is half the
                // button height and moves the next jar down by only half a slot.
                float jarH = JAR_BUTTON_H * info.scale;
                float jarW = jarH * aspect;
                GameObject jar = new GameObject("Jar_" + info.type);
                jar.transform.SetParent(rt, false);
                RectTransform jrt = jar.AddComponent<RectTransform>();
                // Pivot at the top edge, so each jar hangs down from its slot.
                jrt.anchorMin = new Vector2(0.5f, 1f);
                jrt.anchorMax = new Vector2(0.5f, 1f);
                jrt.pivot = new Vector2(0.5f, 1f);
                jrt.sizeDelta = new Vector2(jarW, jarH);
                // Every jar shares x = 830 from the shelf's top-centre anchor; only y changes,
                // growing by one scaled slot per jar.
                jrt.anchoredPosition = new Vector2(830f, -y);
                y += JAR_SLOT_H * info.scale;
                Image img = jar.AddComponent<Image>();
                img.sprite = s;
                img.color = Palette.TrueWhite;
                img.preserveAspect = true;
                img.raycastTarget = true;
                var hs = jar.AddComponent<HoverScale>();
                hs.target = jrt;
                hs.scaleFromCenter = true;
                // The type is copied into a loop-local, so each click closure holds its own jar's
                // type.
                ElementType type = info.type;
                AddClick(jar, () => OnJarClicked(type));
            }
        }

        /// <summary>True when the pointer is over one of the ± zoom buttons.</summary>
        private bool PointerOverZoomButtons(Vector2 screenPos)
        {
            // The null camera suits an overlay canvas. Null entries, for example from destroyed
            // buttons, are skipped rather than tested.
            foreach (var r in _zoomBtnRects)
                if (r != null && RectTransformUtility.RectangleContainsScreenPoint(
                        r, screenPos, null)) return true;
            return false;
        }

        /// <summary>
        /// Creates the plus and minus buttons in the frame's top-left corner, stacked vertically.
        /// It rebuilds _zoomBtnRects from scratch so that PointerOverZoomButtons tests only the
        /// current pair.
        /// </summary>
        private void BuildZoomButtons(Transform frame)
        {
            _zoomBtnRects.Clear();
            for (int side = 0; side < 2; side++)
            {
                bool up = side == 0;
                var go = new GameObject(up ? "BlackboardZoomIn" : "BlackboardZoomOut");
                go.transform.SetParent(frame, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(ZOOM_BTN_SIZE, ZOOM_BTN_SIZE);
                // Side 0, the plus button, sits at (26, -26). Side 1, the minus button, sits
                // STACK_X_OFFSET further down at the same x.
                rt.anchoredPosition = new Vector2(
                    26f, -26f - side * STACK_X_OFFSET);
                var txt = go.AddComponent<TextMeshProUGUI>();
                var f = FontConfig.GetWriterFont(WriterFontRole.Title);
                if (f != null) txt.font = f;
                txt.text = up ? "+" : "−";
                txt.fontSize = 52f;
                txt.color = Palette.WithAlpha(Palette.Blackboard.Ink, 0.8f);
                txt.alignment = TextAlignmentOptions.Center;
                txt.raycastTarget = true;
                var hs = go.AddComponent<HoverScale>();
                hs.target = rt;
                hs.scaleFromCenter = true;
                // The proxy reports holds through setHeld into _zoomHoldDir, carrying +1 for the
                // plus button and -1 for the minus button.
                var held = go.AddComponent<ZoomHoldProxy>();
                held.dir = up ? 1f : -1f;
                held.setHeld = d => _zoomHoldDir = d;
                _zoomBtnRects.Add(rt);
            }
        }

        /// <summary>
        /// Builds the top-right chapters button at its minimum width of 168. Its text and width are
        /// set afterwards by UpdateChaptersButtonLabel.
        /// </summary>
        private void BuildChaptersButton(Transform frame)
        {
            var go = new GameObject("BlackboardChapters");
            go.transform.SetParent(frame, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            // The 168 width here is the same minimum that UpdateChaptersButtonLabel clamps to, so
            // the two values should stay in step.
            rt.sizeDelta = new Vector2(168f, 34.72f);
            rt.anchoredPosition = new Vector2(-26f, -26f);

            var txt = go.AddComponent<TextMeshProUGUI>();
            var f = FontConfig.GetWriterFont(WriterFontRole.Title);
            if (f != null) txt.font = f;
            txt.text = Loc.T("View Chapters");
            txt.fontSize = 21.84f;
            txt.color = Palette.WithAlpha(Palette.Blackboard.Ink, 0.8f);
            txt.alignment = TextAlignmentOptions.Right;
            txt.enableWordWrapping = false;
            txt.raycastTarget = true;
            var hs = go.AddComponent<HoverScale>();
            hs.target = rt;
            _chaptersBtnRect = rt; // width is adapted to the label by UpdateChaptersButtonLabel
        }

        /// <summary>Presses the chapters button from outside.</summary>
        public void DriveToggleChapters()
        {
            PressChaptersButton();
        }

        /// <summary>One button, two moments: while the chapters board is
        /// closed it opens it; while the board is open it enters the selected
        /// chapter, or the current one when nothing is selected.</summary>
        private void PressChaptersButton()
        {
            // Without a board, the press does nothing at all.
            if (_chaptersBoard == null) return;
            if (!_chaptersBoard.IsVisible)
            {
                // A description of the action is passed to PulseLedger.Consume before the board
                // opens.
                MiroRo.Analytics.PulseLedger.Consume(
                    "open the chapters board");
                // Open with the current chapter already selected.
                _chaptersSelection = StoryRegistry.Instance?.CurrentChapterId;
                _chaptersBoard.Select(_chaptersSelection);
                SetChaptersBoardUp(true);
                return;
            }
            // An empty selection falls back to the current chapter, so pressing again simply
            // re-enters where the writer already is.
            string id = _chaptersBoard.SelectedChapterId;
            if (string.IsNullOrEmpty(id))
                id = StoryRegistry.Instance?.CurrentChapterId;
            MiroRo.Analytics.PulseLedger.Consume(
                "enter the selected chapter");
            DiveIntoChapter(id);
        }

        /// <summary>
        /// The flag is set before the null check, so the requested state is remembered even when no
        /// board exists yet; BuildBlackboardFrame reapplies it. Refresh runs only on opening.
        /// </summary>
        private void SetChaptersBoardUp(bool up)
        {
            _chaptersBoardUp = up;
            if (_chaptersBoard == null) return;
            _chaptersBoard.SetVisible(up);
            if (up) _chaptersBoard.Refresh();
            UpdateChaptersButtonLabel();
        }

        /// <summary>The button names what pressing it does: while the board is
        /// closed it offers to view the chapters; while the board is open it
        /// names the chapter it will enter.</summary>
        private void UpdateChaptersButtonLabel()
        {
            // Returns quietly if the button or its text component is missing, so it is safe to
            // call before BuildChaptersButton has run.
            if (_chaptersBtnRect == null) return;
            var txt = _chaptersBtnRect.GetComponent<TextMeshProUGUI>();
            if (txt == null) return;

            // Refreshes _chaptersSelection from the board on every call, including calls from the
            // board's OnSelectionChanged. The value becomes null when there is no board.
            _chaptersSelection = _chaptersBoard?.SelectedChapterId;
            bool open = _chaptersBoard != null && _chaptersBoard.IsVisible;
            string name = open ? _chaptersBoard.SelectedChapterName : null;
            // When the selected chapter has no usable name, the label names the current chapter
            // from the chapter config instead. Only if that lookup also fails does it use the
            // generic "Enter chapter" text.
            if (open && string.IsNullOrWhiteSpace(name))
                name = BankManager.Instance?.ChapterConfig?
                    .Get(StoryRegistry.Instance?.CurrentChapterId)?.name;

            txt.text = !open ? Loc.T("View Chapters")
                : string.IsNullOrWhiteSpace(name) ? Loc.T("Enter chapter")
                : string.Format(Loc.T("Enter chapter “{0}”"), name.Trim());
            txt.color = Palette.WithAlpha(Palette.Blackboard.Ink, 0.8f);
            // The width hugs the label, between the minimum width and half
            // the board's width.
            float available = 867.38403f * 0.5f;
            // Preferred text width plus 12 of padding, clamped. A 300-wide label gives 312; a
            // 100-wide label gives 112, which is raised to 168; a 500-wide label is held at
            // 433.69, and the ellipsis overflow trims its text.
            float w = Mathf.Clamp(
                txt.GetPreferredValues(txt.text).x + 12f,
                168f, available);
            _chaptersBtnRect.sizeDelta = new Vector2(w, 34.72f);
            txt.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Closes the chapters board, switches chapter if the target differs, and then optionally
        /// navigates to a named sheet. An empty chapter id, or a missing registry, leaves
        /// everything untouched.
        /// </summary>
        private void DiveIntoChapter(string chapterId, string sheetId = null)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(chapterId)) return;
            SetChaptersBoardUp(false);

            if (chapterId != reg.CurrentChapterId)
            {
                // Reopen at the sheet last left, unless the caller names its
                // own destination.
                _blackboardSheetOverride = string.IsNullOrEmpty(sheetId)
                    ? BankManager.Instance?.ChapterConfig?
                        .Get(chapterId)?.last_sheet_id
                    : null;
                // The chapter must be current before the recomputes below, since they read the
                // registry's state.
                reg.SetCurrentChapter(chapterId);
                // Target positions, shown positions and glides belong to the previous chapter's
                // cards, so they are dropped before anything is redrawn.
                _blackboardCardTargetPos.Clear();
                _blackboardCardShownPos.Clear();
                _blackboardGlide.Clear();
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
                BubbleManager.Instance?.RecomputeBubbles();
                CardManager.Instance?.RebuildVisuals();
                BuildFilmstrip();
                if (string.IsNullOrEmpty(sheetId)
                    && !string.IsNullOrEmpty(_blackboardSheetOverride))
                    // Recenter on the sheet last left.
                    SmoothCenterBlackboardOn(_blackboardSheetOverride);
            }
            // This runs for same-chapter calls too. Entering the current chapter with a sheet id
            // just moves to that sheet.
            if (!string.IsNullOrEmpty(sheetId))
                NavigateToSheet(sheetId);
        }

        /// <summary>
        /// Adds the "Feedback" link in the host's top-right corner once; later calls, or a null
        /// host, do nothing. Clicking it opens ComplaintBox.
        /// </summary>
        private void BuildFeedbackCorner(RectTransform host)
        {
            if (_feedbackCorner != null || host == null) return;
            var go = new GameObject("WriterFeedback");
            _feedbackCorner = go;
            go.transform.SetParent(host, false);
            var rt = go.AddComponent<RectTransform>();
            // Inset from the top-right corner, corrected for the HUD scale.
            float inset = 80f
                / Mathf.Max(0.0001f, HUDLayout.ScaleFactor) + 18f;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-inset, -6f);
            var txt = go.AddComponent<TextMeshProUGUI>();
            var f = FontConfig.GetWriterFont(WriterFontRole.Title);
            if (f != null) txt.font = f;
            LocalizedText.Apply(txt, "Feedback");
            txt.fontSize = 22f;
            txt.color = MiroRo.Core.Palette.TrueWhite;
            txt.alignment = TextAlignmentOptions.TopRight;
            txt.raycastTarget = true;
            // Sizing to the preferred size lets the localised text set the link's size, so the
            // top-right pivot keeps it flush with the corner.
            var csf = go.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            AddClick(go, () => ComplaintBox.Open());
        }

        /// <summary>
        /// Builds the large "Play!" label in the frame's bottom-left corner. Clicking it calls
        /// LegendManagerPanel.Play, or logs and does nothing when the panel is unavailable.
        /// </summary>
        private void BuildPlayCorner(Transform frame)
        {
            var go = new GameObject("WriterPlay");
            go.transform.SetParent(frame, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(30f, 12f);
            var txt = go.AddComponent<TextMeshProUGUI>();
            var f = FontConfig.GetWriterFont(WriterFontRole.Title);
            if (f != null) txt.font = f;
            txt.text = "Play!";
            txt.fontSize = 68f;
            txt.color = Palette.Blackboard.Ink;
            // Bottom-left, so the label grows up and to the right from the corner.
            txt.alignment = TextAlignmentOptions.BottomLeft;
            txt.raycastTarget = true;
            // Kept so UpdatePlayCorner can switch the text to "Loading…" while the legend is
            // launching.
            _playLabel = txt;
            // The size follows the label's preferred size in every language.
            var csf = go.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var hs = go.AddComponent<HoverScale>();
            hs.target = rt;
            hs.scaleFromCenter = true;
            AddClick(go, () =>
            {
                var panel = LegendManagerPanel.Instance;
                if (panel == null) { Debug.Log("[Play] Ignored — LegendManagerPanel is not available."); return; }
                panel.Play();
            });
        }

        /// <summary>
        /// Shows "Loading…" while LegendManagerPanel reports IsLaunching, and "Play!" otherwise.
        /// The text is written only when it differs, so an unchanged label isn't reassigned on each
        /// call.
        /// </summary>
        private void UpdatePlayCorner()
        {
            if (_playLabel == null) return;
            var legend = LegendManagerPanel.Instance;
            string s = (legend != null && legend.IsLaunching) ? "Loading…" : "Play!";
            if (_playLabel.text != s) _playLabel.text = s;
        }

        /// <summary>Full-size layer showing a ramp texture tinted black at the
        /// given alpha.</summary>
        private static void AddDeskWash(Transform parent, string name,
                                        Texture2D ramp, float alpha)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // The layer ignores raycasts, so it never blocks clicks on the cards beneath it.
            var img = go.AddComponent<RawImage>();
            img.texture = ramp;
            img.color = Palette.WithAlpha(Palette.TrueBlack, alpha);
            img.raycastTarget = false;
        }

        /// <summary>
        /// Builds the blackboard, with children added in this order: the masked viewport, the
        /// parchment, the content that holds the graph, the chapters board, the two desk washes,
        /// the frame art and the buttons. In uGUI, later siblings draw on top. Returns early when
        /// there is no canvas.
        /// </summary>
        private void BuildBlackboardFrame()
        {
            if (_canvas == null) return;
            float frameW = 867.38403f;
            float frameH = 991.988f;
            float frameX = -474.2835f;
            float frameY = 1.9979775f;

            var go = new GameObject("BlackboardFrame");
            go.transform.SetParent(_canvas.transform, false);
            var frt = go.AddComponent<RectTransform>();
            frt.anchorMin = frt.anchorMax = new Vector2(0.5f, 0.5f);
            frt.pivot = new Vector2(0.5f, 0.5f);
            frt.sizeDelta = new Vector2(frameW, frameH);
            frt.anchoredPosition = new Vector2(frameX, frameY);
            _blackboardFrame = go;

            // Viewport masks anything that strays from the writing area.
            var vp = new GameObject("BlackboardViewport");
            vp.transform.SetParent(go.transform, false);
            var vprt = vp.AddComponent<RectTransform>();
            vprt.anchorMin = Vector2.zero;
            vprt.anchorMax = Vector2.one;
            vprt.offsetMin = Vector2.zero;
            vprt.offsetMax = Vector2.zero;
            // RectMask2D clips every child, cards included, to the frame's rectangle.
            vp.AddComponent<RectMask2D>();
            _blackboardViewport = vprt;

            // The parchment board fills the viewport beneath the cards.
            var pb = new GameObject("BlackboardParchment");
            pb.transform.SetParent(vp.transform, false);
            var pbrt = pb.AddComponent<RectTransform>();
            pbrt.anchorMin = Vector2.zero;
            pbrt.anchorMax = Vector2.one;
            pbrt.offsetMin = Vector2.zero;
            pbrt.offsetMax = Vector2.zero;
            var pbImg = pb.AddComponent<RawImage>();
            pbImg.texture = ParchmentTex;
            pbImg.color = Palette.Blackboard.Background;
            pbImg.raycastTarget = false;
            _blackboardParchment = pbImg;

            var content = new GameObject("BlackboardContent");
            content.transform.SetParent(vp.transform, false);
            var crt = content.AddComponent<RectTransform>();
            crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.pivot = new Vector2(0.5f, 0.5f);
            // A zero-size centred content rect gives the cards and arrows a centre-origin space to
            // be placed in.
            crt.sizeDelta = Vector2.zero;
            _blackboardContent = crt;

            // This must follow the creation of _blackboardContent, because BuildBlackboardGraph
            // returns early without it.
            BuildBlackboardGraph();

            // The chapters board sits on the frame and keeps its last open state.
            _chaptersBoard = new ChaptersBoard(go.transform);
            _chaptersBoard.OnSelectionChanged = UpdateChaptersButtonLabel;
            _chaptersBoard.OnEnterChapter = DiveIntoChapter;
            _chaptersBoard.SetVisible(_chaptersBoardUp);
            if (_chaptersBoardUp)
            {
                _chaptersBoard.Select(_chaptersSelection);
                _chaptersBoard.Refresh();
            }
            // Desk wash: a vertical gradient and a corner vignette over the viewport.
            AddDeskWash(vp.transform, "DeskGradient",
                DeskGradientTex, DESK_GRADIENT_ALPHA);
            AddDeskWash(vp.transform, "DeskVignette",
                DeskVignetteTex, 0.34f);
            ApplyBlackboardNav();

            // Frame art at its native 1811.136×1080 size, placed in canvas
            // coordinates independent of the frame's own position.
            float frameArtX = -53.103848f;
            var art = new GameObject("FrameArt");
            art.transform.SetParent(go.transform, false);
            var artRt = art.AddComponent<RectTransform>();
            artRt.anchorMin = artRt.anchorMax = new Vector2(0.5f, 0.5f);
            artRt.pivot = new Vector2(0.5f, 0.5f);
            artRt.sizeDelta = new Vector2(1811.136f, 1080f);
            // Subtracting the frame's own offset places the art's centre at canvas point
            // (frameArtX, 0). For example, -53.10 - (-474.28) = 421.18 relative to the frame, plus
            // the frame's -474.28 on the canvas, gives -53.10.
            artRt.anchoredPosition = new Vector2(
                frameArtX - frameX,
                -frameY);
            var artImg = art.AddComponent<Image>();
            artImg.sprite = FrameSprite;
            // Pure white keeps the art's own colours.
            artImg.color = MiroRo.Core.Palette.TrueWhite;
            artImg.raycastTarget = false;

            // Added after the frame art, so the buttons draw above it and take clicks.
            BuildZoomButtons(go.transform);
            BuildChaptersButton(go.transform);
            UpdateChaptersButtonLabel();

            // The play corner lives on the frame, not on the viewport the
            // graph moves in.
            BuildPlayCorner(go.transform);
        }

        /// <summary>Shared material using the UIMultiply shader, created on
        /// first use.</summary>
        private static Material InkMaterial
        {
            get
            {
                // The material is cached in a static field and shared by every user. If neither
                // lookup finds the shader, the property returns null and tries again on the next
                // access.
                if (_inkMultiplyMat == null)
                {
                    // Prefer the copy in Resources, else find the shader by name.
                    var sh = Resources.Load<Shader>("UIMultiply")
                        ?? Shader.Find("MiriRo/UIMultiply");
                    if (sh != null)
                        _inkMultiplyMat = new Material(sh);
                }
                return _inkMultiplyMat;
            }
        }

        /// <summary>
        /// Rebuilds the sheet graph from the registry: it decides which sheets may be dismissed,
        /// draws one card per sheet, lays the cards out and paints the arrows, and then starts
        /// fades for sheets that appeared or vanished since the last pass.
        /// </summary>
        private void BuildBlackboardGraph()
        {
            if (_blackboardContent == null) return;
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            // Connections and bubbles are recomputed before SheetGraph.Build reads the registry.
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();

            SheetGraph graph = SheetGraph.Build(reg);
            // An empty graph leaves the previous cards, caches and fade state untouched.
            if (graph.nodes.Count == 0) return;
            graph.Layout(360f, 300f);
            string currentSheetId = BlackboardCurrentSheetId(graph);
            _blackboardCurrentSheetId = currentSheetId;
            StoryRegistry r = StoryRegistry.Instance;

            // A lone sheet is never dismissible, even when it is blank.
            bool single = graph.nodes.Count <= 1;
            _blackboardDismissible.Clear();
            _blackboardDeleteRT.Clear();

            // Sheets that still hold a parked element can't be dismissed.
            var marooned = new HashSet<string>();
            // Only active, parked, non-Turn elements that name a sheet count. One such element is
            // enough to protect its sheet from dismissal.
            if (r != null)
                foreach (Element e in r.GetAllElements())
                    if (e != null && e.IsActiveData && e.parked
                        && e.elementType != ElementType.Turn
                        && !string.IsNullOrEmpty(e.sheetId))
                        marooned.Add(e.sheetId);

            // Counts the active beginnings. Spare-beginning sheets become dismissible only when
            // this count exceeds 1, so that a lone beginning's sheet is never offered.
            int beginningCount = 0;
            foreach (var _ in BankManager.Instance?.Beginnings?.GetActive()
                              ?? Enumerable.Empty<BeginningData>())
                beginningCount++;
            string startId = r?.StartElementId;
            var nodes = new List<SheetNode>();
            foreach (SheetNode n in graph.nodes)
            {
                // Blank sheets, and sheets holding only spare beginnings while
                // more than one beginning is active, are dismissible — unless
                // they are the only sheet or still hold parked elements.
                if ((n.isBlank || (beginningCount > 1
                        && SheetHoldsOnlySpareBeginnings(r, n.sheetId, startId)))
                    && !single && !marooned.Contains(n.sheetId))
                    _blackboardDismissible.Add(n.sheetId);
                nodes.Add(n);
            }

            // The per-card dictionaries are emptied here and refilled by DrawSheetCard for this
            // pass.
            _blackboardCardRT.Clear();
            _blackboardCardFill.Clear();
            _blackboardCardFillBase.Clear();
            _blackboardCardBodyH.Clear();
            _blackboardTagW.Clear();
            _blackboardExitRowY.Clear();
            _blackboardExitRow.Clear();
            _blackboardProse.Clear();
            _blackboardCaseBands.Clear();
            _blackboardEndingBands.Clear();

            _blackboardNodes = nodes;

            var al = new GameObject("BlackboardArrows");
            al.transform.SetParent(_blackboardContent, false);
            var alRt = al.AddComponent<RectTransform>();
            alRt.anchorMin = alRt.anchorMax = new Vector2(0.5f, 0.5f);
            alRt.pivot = new Vector2(0.5f, 0.5f);
            alRt.sizeDelta = Vector2.zero;
            _blackboardArrowLayer = alRt;
            foreach (SheetNode n in nodes)
            {
                DrawSheetCard(n, n.sheetId == currentSheetId);
            }
            ApplyAutoLayout(nodes);
            // Auto-placement runs only while the view is still at its default pan and zoom, so a
            // view the writer has moved is kept.
            if (_blackboardNav.Pan == Vector2.zero && _blackboardNav.Zoom == 1f)
                PlaceBlackboardReadable(graph);
            PaintBlackboardArrows();

            // Compare this pass with the sheets shown before: new sheets fade
            // in where they land, removed sheets fade out before they go.
            float now = Time.unscaledTime;
            // On the first pass the shown set is empty, so nothing fades; every sheet simply
            // appears.
            if (_blackboardShownSheets.Count > 0)
            {
                foreach (SheetNode n in nodes)
                    if (!_blackboardShownSheets.Contains(n.sheetId))
                    {
                        _blackboardCardBorn[n.sheetId] = now;
                        // A sheet that returns while it is fading out loses its gone mark and
                        // fades in instead.
                        _blackboardCardGone.Remove(n.sheetId);
                    }
                foreach (string id in _blackboardShownSheets)
                {
                    bool still = false;
                    foreach (SheetNode n in nodes)
                        if (n.sheetId == id) { still = true; break; }
                    // A sheet already marked gone keeps its original time, so repeated rebuilds
                    // don't restart its fade.
                    if (!still && !_blackboardCardGone.ContainsKey(id))
                    {
                        _blackboardCardGone[id] = now;
                        _blackboardCardBorn.Remove(id);
                    }
                }
            }
            _blackboardFadeScratch.Clear();
            // Arrivals older than the 0.6 s glide are done; younger ones keep
            // fading in from where they were.
            _blackboardFadeScratch.AddRange(_blackboardCardBorn.Keys);
            foreach (string id in _blackboardFadeScratch)
            {
                float age = now - _blackboardCardBorn[id];
                // A card born 0.7 s ago has finished its fade and is forgotten. A card born 0.2 s
                // ago is redrawn opaque, so its fade restarts 0.2 s in.
                if (age >= 0.6f)
                {
                    _blackboardCardBorn.Remove(id);
                }
                else if (_blackboardCardRT.TryGetValue(id, out RectTransform rt)
                         && rt != null)
                {
                    StartCoroutine(FadeBlackboardCard(rt.gameObject, age, true));
                }
            }
            _blackboardFadeScratch.Clear();
            _blackboardFadeScratch.AddRange(_blackboardCardGone.Keys);
            foreach (string id in _blackboardFadeScratch)
            {
                float age = now - _blackboardCardGone[id];
                // A departed sheet is redrawn as a ghost only while graph.byId still resolves its
                // id and its 0.6 s have not passed. Otherwise its mark is dropped.
                if (age >= 0.6f || !graph.byId.TryGetValue(id, out SheetNode goneNode))
                {
                    _blackboardCardGone.Remove(id);
                    continue;
                }
                DrawSheetCard(goneNode, false, ghost: true);
                if (_blackboardCardRT.TryGetValue(id, out RectTransform rt)
                    && rt != null)
                    StartCoroutine(FadeBlackboardCard(rt.gameObject, age, false));
                // The ghost is removed from the live card dictionaries, so other code does not
                // treat it as a real sheet while it fades and is destroyed.
                _blackboardCardRT.Remove(id);
                _blackboardCardFill.Remove(id);
                _blackboardCardFillBase.Remove(id);
            }
            // Records this pass's sheets for the next rebuild's comparison.
            _blackboardShownSheets.Clear();
            foreach (SheetNode n in nodes) _blackboardShownSheets.Add(n.sheetId);
        }

        /// <summary>Fades one card in or out along an S-curve over 0.6 s,
        /// starting <paramref name="age"/> seconds in. A card that fades out
        /// stops taking clicks and is destroyed at the end.</summary>
        private IEnumerator FadeBlackboardCard(GameObject card, float age, bool fadeIn)
        {
            if (card == null) yield break;
            var cg = card.GetComponent<CanvasGroup>();
            // A CanvasGroup is added when absent, so one alpha value covers the card and all of
            // its children.
            if (cg == null) cg = card.AddComponent<CanvasGroup>();
            if (!fadeIn) cg.blocksRaycasts = false;
            float t = age;
            // The loop ends if the CanvasGroup is destroyed mid-fade, and in that case the card is
            // not destroyed a second time. With age 0.3, the first frame is already halfway along
            // the curve.
            while (cg != null)
            {
                float f = Mathf.Clamp01(t / 0.6f);
                cg.alpha = fadeIn ? SCurve(f) : 1f - SCurve(f);
                if (f >= 1f)
                    break;
                yield return null;
                t += Time.unscaledDeltaTime;
            }
            if (cg == null) yield break;
            if (!fadeIn) UnityEngine.Object.Destroy(card);
        }
    }
}
