/*
 * Builds and fills the layout maker's screen-space canvas. BuildCanvas creates the whole hierarchy
 * once: a chrome window with a footer band, a 16:9 viewport framed by phone art, hidden
 * announcement and prompt strips, a handle overlay and two corner buttons. The per-element layers
 * are filled by PopulateChoiceLayer and PopulateFrameLayer, which turn language-bank positions in
 * a 1920×1080 pixel space into normalized viewport coordinates. The drag-end handlers convert
 * those coordinates back to pixels and store them through UpdateBubblePosition.
 * ApplyFrameLayerOrder fixes the drawing order once layers exist, and ClearLayoutMakerContent
 * saves changed sketches before it destroys layers. Adding a rider starts a coroutine that waits
 * for the quiz runner to close before it seats the new element and rebuilds the view.
 */
using System.Collections;
using System.Collections.Generic;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Input;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        #region PopulateChoiceLayer
        /// <summary>
        /// Adds one caption bubble per outgoing choice case of the element, in the order of
        /// outgoingConnections. If the registry or the element is missing it adds nothing. A case
        /// is skipped if it has no case data, no text id, counts as empty for ForkComputer, is a
        /// skip case, or has no language-bank entry.
        /// </summary>
        private void PopulateChoiceLayer(LayoutMakerLayer layer, string elementId, TMP_FontAsset font, Sprite sprite)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;

            Element el = reg.GetElement(elementId);
            if (el == null) return;

            foreach (string caseId in el.outgoingConnections)
            {
                ChoiceCaseData chData = reg.GetChoiceCaseData(caseId);
                if (chData == null) continue;
                if (string.IsNullOrEmpty(chData.text_id)) continue;
                // Empty and skip cases don't paint a caption.
                if (ForkComputer.IsCaseEmpty(caseId)) continue;
                if (chData.is_skip) continue;

                LanguageBankData lang = reg.GetLanguageBankData(chData.text_id);
                if (lang == null) continue;

                string text = LanguageBankHelper.GetEffectiveText(lang, chData.text_id);
                // The bank stores the left edge, the top edge and the width in 1920×1080 pixels,
                // with y growing downward. The bubble wants a normalized center with y growing
                // upward. For example, x=480, y=270, w=960 gives normWidth 0.5, centerX
                // (480+480)/1920 = 0.5 and centerY 1 − 270/1080 = 0.75.
                var (effX, effY, effW) = LanguageBankHelper.GetEffectivePosition(lang);
                float normWidth = effW / 1920f;
                float centerX = (effX + effW * 0.5f) / 1920f;
                float centerY = 1.0f - (effY / 1080f);

                // wireCaptionDragBegin: true — choice captions can be dragged independently.
                LayoutMakerDialogueBubble bubble = LayoutMakerDialogueBubble.Create(
                    _viewportRect, caseId, text,
                    centerX, centerY, normWidth,
                    font, sprite, OnChoiceCaseDragEnd, inverted: true,
                    parentElementId: elementId,
                    transparent: false,
                    characterName: null,
                    TextAlignmentOptions.Center,
                    false);
                // Choice bubbles are added without the overlay argument, unlike frame captions, so
                // they stay with their own layer. A drag on one reports its caseId to
                // OnChoiceCaseDragEnd.
                layer.AddBubble(bubble);
            }
        }
        #endregion

        #region PopulateFrameLayer
        /// <summary>
        /// Every frame layer gets a sketch canvas, even when no caption follows. The caption bubble
        /// is added only when the frame has a text id and HasArtFor reports no art.
        /// </summary>
        private void PopulateFrameLayer(LayoutMakerLayer layer, string frameId, TMP_FontAsset font, Sprite sprite)
        {
            // The drawing pad goes in first so the caption, if this frame has
            // no art of its own, lands on top of it.
            FrameSketchCanvas canvas = FrameSketchCanvas.Create(_viewportRect, frameId);
            layer.SetSketchCanvas(canvas);

            StoryRegistry reg = StoryRegistry.Instance;
            // With no registry instance, both lang and textId stay null, and the early return
            // below then leaves the frame with only its sketch canvas.
            LanguageBankData lang = reg?.GetLanguageBankForElement(frameId);
            string textId = reg?.GetElementTextId(frameId);
            string text = LanguageBankHelper.GetEffectiveText(lang, textId);
            BankManager.Instance?.Frames.Get(frameId);

            // A frame with no text id has nothing to position or save, so it gets no caption.
            if (string.IsNullOrEmpty(textId)) return;

            // A frame that already has art shows the art, not a caption pill.
            if (HasArtFor(frameId)) return;

            (int effX, int effY, int effW) = LanguageBankHelper.GetEffectivePosition(lang);

            float centerX, centerY, normWidth;
            // A stored position of (0, 0, 1920) is treated as unset and gets the default
            // placement, just like a missing bank entry. Any other stored value goes through the
            // same pixel-to-normalized mapping that choice captions use.
            if (lang != null && !(effX == 0 && effY == 0 && effW == 1920))
            {
                normWidth = effW / 1920f;
                centerX = (effX + effW * 0.5f) / 1920f;
                centerY = 1.0f - (effY / 1080f);
            }
            else
            {
                // Default placement: centered near top, narrow width so the placeholder pill doesn't dominate.
                centerX = 0.5f;
                centerY = 0.15f;
                normWidth = 0.5f;
            }

            // An empty caption shows the placeholder prompt.
            string promptText;
            // Whitespace-only text counts as empty, so the localized placeholder prompt is shown
            // instead.
            if (string.IsNullOrWhiteSpace(text))
            {
                promptText = Loc.T(CaptionPlaceholder);
            }
            else
            {
                promptText = text;
            }
            LayoutMakerDialogueBubble bubble = LayoutMakerDialogueBubble.Create(
                _viewportRect, frameId, promptText,
                centerX, centerY, normWidth,
                font, sprite, OnBubbleDragEnd, inverted: false,
                parentElementId: null,
                transparent: false,
                characterName: null,
                TextAlignmentOptions.Center,
                false);
            // Frame captions go onto _bubbleOverlay, which ApplyFrameLayerOrder stacks above every
            // frame layer, so a later frame's drawing cannot cover an earlier frame's caption.
            layer.AddBubble(bubble, _bubbleOverlay);
        }
        #endregion

        /// <summary>
        /// Writes out only the sketch canvases marked dirty, and skips layers that have none.
        /// ClearLayoutMakerContent calls it before destroying layers, so strokes are written while
        /// their canvases still exist.
        /// </summary>
        private void SaveDirtySketchCanvases()
        {
            foreach (LayoutMakerLayer layer in _layers)
                if (layer.SketchCanvas != null && layer.SketchCanvas.IsDirty)
                    layer.SketchCanvas.SaveToDisk();
        }

        // The stretch of the path around the selected entry that shares its sheet.
        private List<PathEntry> GetCurrentSheetSegment()
        {
            // Returns an empty list when nothing is selected or _selectedIndex is out of range.
            // Otherwise it widens lo and hi from the selection while the neighbours share its
            // sheetId. For example, with sheets [A, B, B, B, A] and selection 2, lo stops at 1 and
            // hi at 3, so the later A entry is left out because the run is contiguous.
            var slice = new List<PathEntry>();
            if (_selectedIndex < 0 || _selectedIndex >= _path.Count) return slice;
            string sheet = _path[_selectedIndex].sheetId;
            int lo = _selectedIndex;
            while (lo > 0 && _path[lo - 1].sheetId == sheet) lo--;
            int hi = _selectedIndex;
            while (hi < _path.Count - 1 && _path[hi + 1].sheetId == sheet) hi++;
            for (int i = lo; i <= hi; i++) slice.Add(_path[i]);
            return slice;
        }
        /// <summary>
        /// Tears down all displayed content: it saves dirty sketches first, then clears and
        /// destroys both the live layers and the layers still fading out.
        /// </summary>
        private void ClearLayoutMakerContent()
        {
            SaveDirtySketchCanvases();

            foreach (LayoutMakerLayer layer in _layers)
            {
                // Layers whose GameObject was already destroyed compare equal to null in Unity and
                // are skipped.
                if (layer == null) continue;
                layer.ClearContent();
                Destroy(layer.gameObject);
            }
            _layers.Clear();
            _layerFade.Clear();
            // Retiring layers are held in separate records and must be destroyed here too, or they
            // would outlive the clear.
            foreach (var r in _retiring)
            {
                LayoutMakerLayer layer = r.layer;
                if (layer == null) continue;
                layer.ClearContent();
                Destroy(layer.gameObject);
            }
            _retiring.Clear();

            // Null and −1 mark "nothing displayed", so the next refresh cannot mistake the old
            // sheet or selection for what is on screen.
            _displayedSheetId = null;
            _displayedSelectedIndex = -1;

        }

        // One half of the phone art: a 16:9 mat fitted in its parent, with the
        // art stretched slightly past the mat's edges.
        private static void BuildPhoneHalf(GameObject mat, string name, Sprite art)
        {
            // Stretches the mat over its parent, then lets an AspectRatioFitter shrink it to the
            // largest 16:9 box that fits. The art child's anchors reach past 0..1 by the overhang
            // constants, and its offsets are zero, so its size comes only from the mat's size.
            RectTransform matRT = mat.GetComponent<RectTransform>();
            // A mat that already has a RectTransform is reused, not given a second one.
            if (matRT == null) matRT = mat.AddComponent<RectTransform>();
            matRT.anchorMin = Vector2.zero;
            matRT.anchorMax = Vector2.one;
            matRT.offsetMin = Vector2.zero;
            matRT.offsetMax = Vector2.zero;
            AspectRatioFitter fitter = mat.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = 1600f / 900f;

            var phoneArt = new GameObject(name);
            phoneArt.transform.SetParent(mat.transform, false);
            var artRT = phoneArt.AddComponent<RectTransform>();
            artRT.anchorMin = new Vector2(-PHONE_OVERHANG_X, -PHONE_OVERHANG_Y);
            artRT.anchorMax = new Vector2(1f + PHONE_OVERHANG_X, 1f + PHONE_OVERHANG_Y);
            artRT.offsetMin = Vector2.zero;
            artRT.offsetMax = Vector2.zero;
            Image img = phoneArt.AddComponent<Image>();
            img.sprite = art;
            img.color = Palette.TrueWhite;
            // The art never takes the pointer, so clicks pass through to the board and handles.
            img.raycastTarget = false;
            img.preserveAspect = false;
        }

        /// <summary>
        /// Assigns sibling indices counting up from 0, in this order: frame layers sorted, the
        /// bubble overlay, the other layers, then the announcement, the prompt, the phone body and
        /// the handle overlay. A higher index draws on top, so the handle overlay is drawn last.
        /// Objects that are null are skipped without taking an index.
        /// </summary>
        private void ApplyFrameLayerOrder()
        {
            // Frame layers get a deterministic order (FrameLayers.Compare),
            // independent of the order the registry happened to load elements.
            // The bubble overlay, the other layers and the focus chrome
            // (announce / prompt / phone / handles) stack above them.
            var frameLayers = new List<LayoutMakerLayer>();
            var nonFrameLayers = new List<LayoutMakerLayer>();
            foreach (LayoutMakerLayer layer in _layers)
            {
                if (layer.ElementType == ElementType.Frame)
                    frameLayers.Add(layer);
                else
                    nonFrameLayers.Add(layer);
            }

            StoryRegistry reg = StoryRegistry.Instance;
            // Each comparison looks the elements up again. With no registry, both sides reach
            // FrameLayers.Compare as null. List.Sort is not stable, so frames that compare equal
            // may swap places between calls.
            frameLayers.Sort((LayoutMakerLayer a, LayoutMakerLayer b) =>
            {
                Element ea = reg?.GetElement(a.ElementId);
                Element eb = reg?.GetElement(b.ElementId);
                return FrameLayers.Compare(ea, eb);
            });

            int idx = 0;
            foreach (LayoutMakerLayer layer in frameLayers)
                layer.transform.SetSiblingIndex(idx++);

            if (_bubbleOverlay != null)
                _bubbleOverlay.SetSiblingIndex(idx++);

            foreach (LayoutMakerLayer layer in nonFrameLayers)
                layer.transform.SetSiblingIndex(idx++);

            // The voices ride above every card, as the mat the drawing sits on.
            if (_announce?.Rect != null)
                _announce.Rect.SetSiblingIndex(idx++);
            if (_prompt?.Rect != null)
                _prompt.Rect.SetSiblingIndex(idx++);
            if (_phoneBodyRect != null)
                _phoneBodyRect.SetSiblingIndex(idx++);
            if (_handleOverlay != null)
                _handleOverlay.SetSiblingIndex(idx++);
        }

        // Public hook to re-apply the layer order from outside.
        public void RestackFrames()
        {
            ApplyFrameLayerOrder();
        }

        // === Edit handlers ====================================================

        private void OnBubbleDragEnd(string elementId, float normCenterX, float normCenterY, float normWidth)
        {
            // Turns a dragged bubble's normalized center back into the bank's pixel form and saves
            // it for the selected language. Without a registry or a text id, nothing is saved.
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;

            string textId = reg.GetElementTextId(elementId);
            if (string.IsNullOrEmpty(textId)) return;

            // This is the inverse of the mapping in the populate methods, rounded to whole pixels.
            // For example, center (0.5, 0.75) with width 0.5 gives x = (0.5 − 0.25)·1920 = 480, y
            // = 0.25·1080 = 270 and width 960.
            int x = Mathf.RoundToInt((normCenterX - normWidth * 0.5f) * 1920f);
            int y = Mathf.RoundToInt((1.0f - normCenterY) * 1080f);
            int width = Mathf.RoundToInt(normWidth * 1920f);

            UpdateBubblePosition(textId, reg.SelectedLanguage, x, y, width);
        }

        private void OnChoiceCaseDragEnd(string caseId, float normCenterX, float normCenterY, float normWidth)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;

            // Choice captions are keyed by caseId, so the text id comes from the case data, not
            // from the element.
            ChoiceCaseData caseData = reg.GetChoiceCaseData(caseId);
            if (caseData == null || string.IsNullOrEmpty(caseData.text_id)) return;

            int x = Mathf.RoundToInt((normCenterX - normWidth * 0.5f) * 1920f);
            int y = Mathf.RoundToInt((1.0f - normCenterY) * 1080f);
            int width = Mathf.RoundToInt(normWidth * 1920f);

            UpdateBubblePosition(caseData.text_id, reg.SelectedLanguage, x, y, width);
        }
        // A language whose bank entry has its own coordinates gets its own
        // position; otherwise the shared, centered position moves. The save
        // is the bank's scheduled one.
        private void UpdateBubblePosition(string textId, string language, int x, int y, int width)
        {
            // The choice between the two writers depends on use_lang_coords in this language's
            // existing entry. When there is no entry, the position goes to the shared layout with
            // "center" alignment. The save is only scheduled, and it is skipped when no
            // BankManagerBehaviour instance exists.
            LanguageBankData existing = BankManager.Instance.GetLanguageBank(language)?.Get(textId);
            if (existing != null && existing.use_lang_coords)
                LanguageBankHelper.UpdateLangPositioning(textId, language, x, y, width);
            else
                LanguageBankHelper.UpdatePositioning(textId, language, x, y, width, "center");

            BankManagerBehaviour.Instance?.ScheduleSave();
        }

        public void ArtChanged()
        {
            // When the mode is inactive it does nothing. When active, it rebuilds every layer,
            // because HasArtFor decides whether a frame shows a caption at all.
            if (!IsActive) return;

            // Rebuild the layers so the new art is picked up.
            RefreshLayoutMakerContent(rebuildAll: true);
        }
        private void BuildArtExchangeCorner()
        {
            // The door to the shared art exchange, in the top-left corner.
            var go = new GameObject("ArtExchange");
            go.transform.SetParent(_canvasRoot.transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(EXCHANGE_INSET_X, -EXCHANGE_INSET_Y);

            var label = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset title = FontConfig.GetWriterFont(WriterFontRole.Title);
            if (title != null) label.font = title;
            LocalizedText.Apply(label, "Import / Export");
            label.fontSize = EXCHANGE_FONT;
            label.color = Palette.Blackboard.Ink;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = true;

            // The fitter sizes the rect to the text, so the clickable area matches the visible
            // label.
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var btn = go.AddComponent<Button>();
            // There is no color transition, so the only hover feedback is the HoverScale grow to
            // 110% on the label's own rect.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(ArtExchange.Open);

            var hs = go.AddComponent<HoverScale>();
            hs.target = rt;
            hs.hoverScale = 1.10f;
        }
        private TMP_FontAsset GetFederoFont()
        {
            if (_federoFont != null) return _federoFont;
            return _federoFont;
        }
        private TMP_FontAsset GetKleeFont()
        {
            if (_kleeFont != null) return _kleeFont;
            return _kleeFont;
        }

        #region BuildCanvas
        /// <summary>
        /// Runs once to build the whole canvas hierarchy under this component and ends with it
        /// inactive. The built rects are kept in fields that later code positions and stacks:
        /// _viewportRect, _phoneBodyRect, _announce, _prompt and _handleOverlay.
        /// </summary>
        private void BuildCanvas()
        {
            _canvasRoot = new GameObject("LayoutMakerCanvas");
            _canvasRoot.transform.SetParent(transform, false);
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = DEFAULT_SORTING_ORDER;
            _canvas = canvas;

            // The GraphicRaycaster lets this overlay canvas receive pointer events. The
            // CanvasGroup gives one alpha for the whole canvas.
            HUDLayout.ConfigureScaler(_canvasRoot.AddComponent<CanvasScaler>());
            _canvasRoot.AddComponent<GraphicRaycaster>();

            _canvasGroup = _canvasRoot.AddComponent<CanvasGroup>();
            _canvasGroup.alpha = 1f;

            var bgGo = CreatePanel(_canvasRoot.transform, "Background",
                Palette.Transparent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            bgGo.GetComponent<Image>().raycastTarget = false;

            _toolbar = LayoutMakerToolbar.Create(_canvasRoot.transform);

            var chromeWrapperGo = new GameObject("ChromeWrapper");
            chromeWrapperGo.transform.SetParent(_canvasRoot.transform, false);
            RectTransform chromeWrapperRT = chromeWrapperGo.AddComponent<RectTransform>();
            // The resting window: a rectangle inset from the screen's edges.
            chromeWrapperRT.anchorMin = new Vector2(0.375f, 0.2083f);
            chromeWrapperRT.anchorMax = new Vector2(0.9583f, 0.7917f);
            chromeWrapperRT.offsetMin = Vector2.zero;
            chromeWrapperRT.offsetMax = Vector2.zero;
            _chromeWrapperRect = chromeWrapperRT;

            var footerGo = new GameObject("Footer");
            footerGo.transform.SetParent(chromeWrapperGo.transform, false);
            _footerRect = footerGo.AddComponent<RectTransform>();
            // The footer fills the bottom FooterHeightFraction of the wrapper, between the band
            // anchors. The inner area starts at that same fraction, so the two never overlap.
            _footerRect.anchorMin = new Vector2(BandLeftAnchor, 0f);
            _footerRect.anchorMax = new Vector2(BandRightAnchor, FooterHeightFraction);
            _footerRect.pivot = new Vector2(0.5f, 0.5f);
            _footerRect.anchoredPosition = Vector2.zero;
            _footerRect.sizeDelta = Vector2.zero;

            // Above the footer sits the inner area, holding a 16:9 viewport
            // fitted inside it.
            var innerArea = CreatePanel(chromeWrapperGo.transform, "InnerViewport",
                Palette.Transparent, new Vector2(0f, FooterHeightFraction), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            innerArea.GetComponent<Image>().raycastTarget = false;
            _innerViewportRect = innerArea.GetComponent<RectTransform>();

            var viewportGo = CreatePanel(innerArea.transform, "Viewport",
                Palette.TrueBlack, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            RectTransform viewportRT = viewportGo.GetComponent<RectTransform>();
            // The black viewport is fitted to 16:9 inside the inner area. Bubbles and sketch
            // canvases are created under _viewportRect, so their normalized coordinates are
            // relative to this box.
            AspectRatioFitter fitter = viewportGo.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = 1600f / 900f;
            _viewportRect = viewportRT;

            BuildOverheadLabel(viewportRT);

            // A transparent ring just outside the board's edge, behind the
            // rest of the inner area, takes the pointer along the border.
            var edgeMatGo = new GameObject("BoardEdgeMat");
            edgeMatGo.transform.SetParent(innerArea.transform, false);
            var edgeMatRT = edgeMatGo.AddComponent<RectTransform>();
            edgeMatRT.anchorMin = Vector2.zero;
            edgeMatRT.anchorMax = Vector2.one;
            edgeMatRT.offsetMin = Vector2.zero;
            edgeMatRT.offsetMax = Vector2.zero;
            // The mat uses the same 16:9 fit as the viewport, so the ring, grown 6 pixels on each
            // side, tracks the board's edge at any window size.
            AspectRatioFitter edgeFitter = edgeMatGo.AddComponent<AspectRatioFitter>();
            edgeFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            edgeFitter.aspectRatio = 1600f / 900f;

            var edgeRingGo = new GameObject("BoardEdgeRing");
            edgeRingGo.transform.SetParent(edgeMatGo.transform, false);
            var edgeRingRT = edgeRingGo.AddComponent<RectTransform>();
            edgeRingRT.anchorMin = Vector2.zero;
            edgeRingRT.anchorMax = Vector2.one;
            edgeRingRT.offsetMin = new Vector2(-6f, -6f);
            edgeRingRT.offsetMax = new Vector2(6f, 6f);
            var edgeRing = edgeRingGo.AddComponent<Image>();
            edgeRing.color = Palette.Transparent;
            edgeRing.raycastTarget = true;
            // Moving the mat to first sibling places it behind the viewport, so the ring only
            // catches the pointer where the viewport does not.
            edgeMatGo.transform.SetAsFirstSibling();

            // The phone art: the backdrop half behind the viewport, the body
            // half on top of it.
            var matGo = new GameObject("PhoneMat");
            matGo.transform.SetParent(innerArea.transform, false);
            BuildPhoneHalf(matGo, "PhoneBackdrop", WriterArt.Phone);
            // This mat is also moved to first sibling after the edge mat, which gives the inner
            // area the order backdrop, edge mat, viewport.
            matGo.transform.SetAsFirstSibling();

            var bodyGo = new GameObject("PhoneBodyMat");
            bodyGo.transform.SetParent(viewportRT, false);
            BuildPhoneHalf(bodyGo, "PhoneBody", WriterArt.PhoneBody);
            // The body half is parented inside the viewport. ApplyFrameLayerOrder later stacks it
            // above the cards.
            _phoneBodyRect = bodyGo.GetComponent<RectTransform>();

            // The announcement: a dark jacket over the whole viewport with a
            // cream line of text, hidden until needed.
            var announceGo = new GameObject("Announcement");
            announceGo.transform.SetParent(viewportRT, false);
            var announceRT = announceGo.AddComponent<RectTransform>();
            announceRT.anchorMin = Vector2.zero;
            announceRT.anchorMax = Vector2.one;
            announceRT.offsetMin = Vector2.zero;
            announceRT.offsetMax = Vector2.zero;
            var announceBg = announceGo.AddComponent<Image>();
            announceBg.color = Palette.WithAlpha(Palette.TrueBlack, 0.86f);
            announceBg.raycastTarget = false;
            // The backing and the text each get their own CanvasGroup, both starting at alpha 0.
            // They are stored separately in Words as Dim and Ink, so each alpha can be set on its
            // own.
            var announceDim = announceGo.AddComponent<CanvasGroup>();
            announceDim.alpha = 0f;

            var annInkGo = new GameObject("Ink");
            annInkGo.transform.SetParent(announceGo.transform, false);
            var annInkRT = annInkGo.AddComponent<RectTransform>();
            annInkRT.anchorMin = Vector2.zero;
            annInkRT.anchorMax = Vector2.one;
            annInkRT.offsetMin = Vector2.zero;
            annInkRT.offsetMax = Vector2.zero;
            var annInkDim = annInkGo.AddComponent<CanvasGroup>();
            annInkDim.alpha = 0;

            TextMeshProUGUI annLabel = Words_Label(annInkGo, size: 42f, minSize: PROMPT_DROP, Palette.OffWhite,
                TextAlignmentOptions.Center, 70f, 50f);
            // It starts inactive as well as transparent, so it draws nothing and costs no layout
            // until it is shown.
            announceGo.SetActive(value: false);
            _announce = new Words { Rect = announceRT, Label = annLabel, Dim = announceDim, Ink = annInkDim };

            // The prompt line: a strip pinned to the viewport's top edge, a
            // cut plate behind dark ink, hidden until needed.
            var promptGo = new GameObject("ForkPrompt");
            promptGo.transform.SetParent(viewportRT, false);
            var promptRT = promptGo.AddComponent<RectTransform>();
            promptRT.anchorMin = new Vector2(0.06f, 1f);
            promptRT.anchorMax = new Vector2(0.94f, 1f);
            // Both offsets hang from the top edge, so the strip is PROMPT_H tall and sits
            // PROMPT_DROP below the top. For example, a drop of 20 and a height of 60 would span
            // 20 to 80 pixels below the edge.
            promptRT.offsetMin = new Vector2(0f, -(PROMPT_DROP + PROMPT_H));
            promptRT.offsetMax = new Vector2(0f, -PROMPT_DROP);
            var promptDim = promptGo.AddComponent<CanvasGroup>();
            promptDim.alpha = 0f;

            RectTransform promptCut = CutPlate(promptGo.transform);
            var promptInk = Words_Label(promptGo, size: PROMPT_FONT, minSize: CARDINAL_SNAP_DEG,
                Palette.Blackboard.Ink, TextAlignmentOptions.Center, PROMPT_PAD, 3f);
            promptGo.SetActive(value: false);
            _prompt = new Words
            {
                Rect = promptRT, Label = promptInk, Ink = promptDim,
                Plate = promptCut, PlateH = PROMPT_H, PlatePad = PROMPT_PAD,
            };
            // The callback refits the cut plate behind the prompt text each time the label's text
            // is fitted.
            _prompt.Fitted = () => { FitPlate(_prompt); };

            // Handle overlay for affine drag (Transform interaction) — full
            // viewport, above the caption/choice overlay.
            var handleOverlayGo = new GameObject("HandleOverlay");
            handleOverlayGo.transform.SetParent(viewportRT, false);
            _handleOverlay = handleOverlayGo.AddComponent<RectTransform>();
            _handleOverlay.anchorMin = Vector2.zero;
            _handleOverlay.anchorMax = Vector2.one;
            _handleOverlay.offsetMin = Vector2.zero;
            _handleOverlay.offsetMax = Vector2.zero;

            // Putting the inner area first under the wrapper makes the footer, created earlier,
            // draw above it.
            innerArea.transform.SetAsFirstSibling();
            BuildArtExchangeCorner();
            BuildPlayCorner();
            // The canvas stays hidden until the mode activates it.
            _canvasRoot.SetActive(value: false);
        }
        #endregion

        // The Play! corner: launches the legend manager's play session.
        private void BuildPlayCorner()
        {
            // Anchored on the left edge at the timeline band's top.
            var go = new GameObject("IllustratorPlay");
            // The field keeps the root so that TickPlayCorner can show or hide it.
            go.transform.SetParent(_canvasRoot.transform, false);
            _playRoot = go;
            var rt = go.AddComponent<RectTransform>();
            // The anchor sits at x = 0 and at the timeline band's top. With a bottom-left pivot,
            // the label grows up and to the right from that point, offset by the play insets.
            rt.anchorMin = new Vector2(0f, IllustratorTimeline.BandMax.y);
            rt.anchorMax = new Vector2(0f, IllustratorTimeline.BandMax.y);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(PLAY_INSET_X, PLAY_INSET_Y);

            var label = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset title = FontConfig.GetWriterFont(WriterFontRole.Title);
            if (title != null) label.font = title;
            label.text = Loc.T("Play!");
            label.fontSize = PLAY_FONT;
            label.color = Palette.Blackboard.Ink;
            label.alignment = TextAlignmentOptions.BottomLeft;
            label.raycastTarget = true;
            _playLabel = label;

            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                var panel = LegendManagerPanel.Instance;
                // Without a LegendManagerPanel the click only logs.
                if (panel == null) { Debug.Log("[Play] Ignored — LegendManagerPanel is not available."); return; }
                panel.Play();
            });
            // Start asleep: TickPlayCorner shows it while the mode is active and embedded.
            go.SetActive(value: false);
        }

        private void TickPlayCorner()
        {
            // The corner is shown only while the mode is active and embedded. SetActive is called
            // only when that state changes.
            if (_playRoot == null) return;
            bool windowed = IsActive && _embedded;
            if (_playRoot.activeSelf != windowed) _playRoot.SetActive(value: windowed);
            if (!windowed || _playLabel == null) return;
            var panel = LegendManagerPanel.Instance;
            // Launching takes priority over serving, and serving over idle. A missing panel shows
            // "Play!".
            string word = panel == null ? "Play!"
                : panel.IsLaunching ? "Loading…"
                : panel.IsServing ? "Refresh"
                : "Play!";
            string want = Loc.T(word);
            // The text is assigned only when the wanted string differs, so an unchanged label is
            // not reset every tick.
            if (_playLabel.text != want) _playLabel.text = want;
        }

        private void BeginRider(ElementType type)
        {
            // Nothing happens without a timeline, an input handler or a free anchor at the
            // playhead. In that case no undo checkpoint is taken.
            if (_timeline == null || InputHandler.Instance == null) return;
            if (!_timeline.TryAnchorForNewRider(_playheadT, out string hostId, out float anchorT, out float seatT)) return;
            // Move the playhead to where the new rider will be seated.
            MovePlayheadTo(seatT);
            // One undo step per added rider.
            UndoSystem.Instance?.Checkpoint((type == ElementType.Frame) ? "add a picture" : "add a sound");
            // The pending type tells the input handler what to create. The coroutine then collects
            // the result for the host and anchor found above.
            InputHandler.Instance.SetPendingElementType(type);
            StartCoroutine(SeatCreatedRider(hostId, anchorT));
        }

        /// <summary>
        /// Waits for the creation flow to finish, then seats the new element on its host at anchorT
        /// and rebuilds the view.
        /// </summary>
        private IEnumerator SeatCreatedRider(string hostId, float anchorT)
        {
            // Give the quiz runner a few frames to open, then wait until it closes.
            QuizRunner runner = QuizRunner.Instance;
            int guard = 0;
            // Polls for at most 10 frames, since guard++ < 10 stops the loop after the tenth
            // yield. If the runner never becomes active, the next loop ends at once and the code
            // goes straight on to collect a placement.
            while ((runner == null || !runner.IsActive) && guard++ < 10)
            {
                yield return null;
                runner = QuizRunner.Instance;
            }
            while (runner != null && runner.IsActive)
                yield return null;

            // If the mode left embedded view during the wait, the rider is not seated here.
            if (!_embedded) yield break;

            string riderId = InputHandler.Instance?.ElementCreator?.ConsumeCommittedPlacement();
            // An empty id means nothing was committed, so nothing is seated or refreshed.
            if (string.IsNullOrEmpty(riderId)) yield break;

            // The rider is seated and parked on before the path and viewport are rebuilt, so those
            // rebuilds run after it has its anchor.
            SeatRiderAt(riderId, hostId, anchorT);
            ParkOn(riderId);
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(rebuildAll: true);
            PulseLedger.Note("add a rider from the strip");
        }
    }
}
