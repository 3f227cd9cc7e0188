/*
 * Builds and drives an editable speech bubble that sits on a viewport in normalized coordinates.
 * The static Create method assembles the bubble's child hierarchy: glow rings, border and fill, an
 * optional per-line cloud layer, wrapped text, two side resize handles and an optional nametag.
 * Placement is kept as a normalized center and width. ApplyPosition turns these into anchors, and
 * UpdateHeight derives the pixel height from the text's preferred height; cloud rects are rebuilt
 * later in LateUpdate. Dragging the body moves the bubble and dragging a handle resizes it; both
 * report the final values through the onDragEnd callback, while a plain single click raises the
 * static OnTapped event. Sprites are drawn procedurally once and cached in static fields shared by
 * all bubbles.
 */
using System;
using MiroRo.Core;
using MiroRo.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace MiroRo.LayoutMaker
{
    /// <summary>
    /// Besides building bubbles, receives pointer events on its own root object, which carries the
    /// only raycast-enabled Image set up here.
    /// </summary>
    public class LayoutMakerDialogueBubble : MonoBehaviour,
        IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        private RectTransform _rect;
        private RectTransform _viewportRect;
        private TextMeshProUGUI _text;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Parent of the glow rings; SetGlow only toggles its active state, and it starts hidden.
        /// </summary>
        private GameObject _glowObj;
        /// <summary>
        /// Number of glow rings; ring i spreads i times the base step and has alpha 0.42 / i.
        /// </summary>
        private const int GLOW_RINGS = 4;
        private ResizeHandle _handleLeft;
        private ResizeHandle _handleRight;
        /// <summary>
        /// Exists only for transparent bubbles; stays null otherwise, and that null check gates
        /// every cloud rebuild.
        /// </summary>
        private GameObject _cloudContainer;
        private GameObject _nametagObj;

        /// <summary>
        /// Raised by every bubble instance, so subscribers tell bubbles apart by the element id
        /// passed in.
        /// </summary>
        public static event Action<string> OnTapped;

        private string _elementId;
        /// <summary>
        /// Falls back to the element id when Create receives no parent id.
        /// </summary>
        private string _parentElementId;
        /// <summary>
        /// Center and width are fractions of the viewport rect, 0 to 1 inside it; the height is
        /// never stored and is recomputed from the text.
        /// </summary>
        private float _normCenterX;
        private float _normCenterY;
        private float _normWidth;

        private bool _isMoving;
        /// <summary>
        /// Snapshot taken by CaptureDragStart; every move and resize is computed from this start
        /// state plus the total pointer delta, not from per-frame increments.
        /// </summary>
        private Vector2 _dragStartNorm;
        private float _startCenterX, _startCenterY, _startWidth;
        /// <summary>
        /// Handle thickness as a fraction of viewport width, e.g. 0.03 × 1920 = 57.6 px.
        /// </summary>
        private const float HANDLE_THICKNESS_NORM = 0.03f;
        /// <summary>
        /// Floor for the normalized width, enforced both in SetPosition and during handle resizing.
        /// </summary>
        private const float MIN_NORM_WIDTH = 0.08f;
        /// <summary>
        /// BASE_ sizes are in full-resolution pixels of a 1920-wide viewport; Create multiplies
        /// them by the viewport scale.
        /// </summary>
        private const float BASE_TEXT_PADDING = 22f;
        private const float BASE_BORDER_WIDTH = 4.4f;
        // Choices: thin white border around black fill, scaled the same way.
        private const float BASE_CHOICE_BORDER_WIDTH = 6f;      // ~3px per side
        private const float BASE_BUBBLE_RADIUS = 44f;
        private const float BASE_CHOICE_RADIUS = 13f;
        private const float BASE_FONT_SIZE = 44f;
        // Line spacing applied to bubble text. Negative = tighter spacing.
        private const float DIALOGUE_LINE_SPACING = -30f;       // em-units (1/100 of fontSize)
        private const float BASE_GLOW_SPREAD = 6f;
        private const float BASE_HANDLE_INSET = 6f;
        private const float BASE_CLOUD_LINE_PAD = 25f;
        private const float BASE_NAMETAG_FONT_SIZE = 38f;
        private const float BASE_NAMETAG_HPAD = 14f;
        private const float BASE_NAMETAG_VPAD = 3f;
        private const float BASE_NAMETAG_OFFSET_X = 12f;   // inset left in full-res px
        private const float BASE_NAMETAG_OVERLAP = 18f;     // sits behind bubble (less tucking, more overlap)

        // Scale factors computed from viewport width at creation time.
        private float _textPadding;
        private float _borderWidth;
        private float _fontSize;
        private float _glowSpread;
        private float _handleInset;
        private float _cloudLinePad;

        /// <summary>
        /// Receives element id, center x, center y and width, all normalized, when a move or resize
        /// ends.
        /// </summary>
        private Action<string, float, float, float> _onDragEnd;
        /// <summary>
        /// Set in Create so LateUpdate measures the height once more after the immediate pass run
        /// by SetPosition.
        /// </summary>
        private bool _needsHeightRecalc;
        /// <summary>
        /// Set by UpdateHeight for transparent bubbles; LateUpdate consumes it so the clouds are
        /// rebuilt at most once per frame.
        /// </summary>
        private bool _needsCloudRebuild;
        /// <summary>
        /// True once the current press has become a body drag, so the click that may follow is not
        /// treated as a tap.
        /// </summary>
        private bool _draggedThisGesture;

        public string ElementId => _elementId;
        public string ParentElementId => _parentElementId;

        // --- Static sprite generators ---

        private static Sprite _cachedOvalSprite;
        private static Sprite _cachedNametagSprite;
        private static Sprite _cachedBubbleSprite;
        private static Sprite _cachedChoiceButtonSprite;
        private static Sprite _cachedCloudSprite;

        /// <summary>Measures the bubble width in px that fits the text; with
        /// square set, the text wraps to roughly square.</summary>
        public static int ComputeAutoFitWidthPx(string text, TMP_FontAsset font,
            int maxWidthPx, bool inverted = false, bool square = false)
        {
            // Null or empty text is measured as a single space so TMP has content to size.
            string content = string.IsNullOrEmpty(text) ? " " : text;
            GameObject go = new GameObject("__bubbleWidthMeasure");
            // The measuring object is hidden and never saved with a scene; the finally block
            // removes it even if measurement throws.
            go.hideFlags = HideFlags.HideAndDontSave;
            try
            {
                var tmp = go.AddComponent<TextMeshProUGUI>();
                if (font != null)
                {
                    tmp.font = font;
                }
                // Measures at the unscaled base font size with wrapping off, so natW is the whole
                // text on one line in 1920-wide pixels and natH is its height.
                tmp.fontSize = BASE_FONT_SIZE;
                tmp.enableWordWrapping = false;
                tmp.text = content;
                tmp.ForceMeshUpdate();

                float natW = tmp.preferredWidth;
                float natH = tmp.preferredHeight;
                float longestWordW = 0f;
                if (square)
                {
                    // The longest word is measured so the squared width can never be narrower than
                    // a word that cannot wrap.
                    foreach (var word in content.Split(new[] { ' ', '\n', '\t' }))
                    {
                        if (string.IsNullOrEmpty(word)) continue;
                        tmp.text = word;
                        tmp.ForceMeshUpdate();
                        if (tmp.preferredWidth > longestWordW) longestWordW = tmp.preferredWidth;
                    }
                    natW = Mathf.Sqrt(natW * natH * 1.7f);
                }

                float borderW = inverted ? BASE_CHOICE_BORDER_WIDTH : BASE_BORDER_WIDTH;
                // Padding plus border on both sides: (22 + 4.4) × 2 = 52.8 px for bubbles, (22 +
                // 6) × 2 = 56 px for choices.
                float chromePx = (BASE_TEXT_PADDING + borderW) * 2f;
                // Continuing the example, 261 + 52.8 rounds to 314, then is clamped to at least
                // 100 and at most maxWidthPx.
                int wPx = Mathf.Clamp(Mathf.RoundToInt(natW + chromePx), 100, maxWidthPx);
                // Applied after the clamp: with a 150 px longest word and natH 50 the floor is
                // round(150 + 12.5 + 52.8) = 215, so 314 stands; a long enough word lifts the
                // result above maxWidthPx.
                if (square) wPx = Mathf.Max(wPx, Mathf.RoundToInt(longestWordW + natH * 0.25f + chromePx));
                return wPx;
            }
            finally
            {
                // Destroy is only allowed in play mode, so edit-mode measurement uses
                // DestroyImmediate.
                if (Application.isPlaying) Destroy(go);
                else DestroyImmediate(go);
            }
        }

        public static LayoutMakerDialogueBubble Create(
            RectTransform viewport,
            string elementId,
            string text,
            float normCenterX,
            float normCenterY,
            float normWidth,
            TMP_FontAsset font,
            Sprite roundedRectSprite,
            Action<string, float, float, float> onDragEnd,
            bool inverted = false,
            string parentElementId = null,
            bool transparent = false,
            string characterName = null,
            TextAlignmentOptions textAlignment = TextAlignmentOptions.Center,
            bool artBacked = false)
        {
            // Child creation order below sets draw order: glow, then content, then clouds, then
            // text, so each later child paints over the earlier ones.
            var go = new GameObject($"Bubble_{elementId}");
            // Passing false keeps local values, so the anchors set later are relative to the
            // viewport rect.
            go.transform.SetParent(viewport, false);
            var comp = go.AddComponent<LayoutMakerDialogueBubble>();
            comp._viewportRect = viewport;
            comp._elementId = elementId;
            comp._parentElementId = parentElementId ?? elementId;
            comp._onDragEnd = onDragEnd;

            // Compute scale factor from viewport size. The viewport is landscape (1920x1080).
            // Its rect width (unscaled 1920) is the target resolution units for font sizes.
            float viewportPxW = viewport.rect.width;
            // A 1280-wide viewport gives scale 0.667, so font size is 44 × 0.667 ≈ 29.3; a zero or
            // negative width falls back to 0.66.
            float scale = viewportPxW > 0f ? viewportPxW / 1920f : 0.66f;
            comp._textPadding = BASE_TEXT_PADDING * scale;
            comp._borderWidth = BASE_BORDER_WIDTH * scale;
            comp._fontSize = BASE_FONT_SIZE * scale;
            comp._glowSpread = BASE_GLOW_SPREAD * scale;
            comp._handleInset = BASE_HANDLE_INSET * scale;
            comp._cloudLinePad = BASE_CLOUD_LINE_PAD * scale;
            float choiceBorderW = BASE_CHOICE_BORDER_WIDTH * scale;

            // Choice buttons use the choice border width; every other bubble uses the scaled
            // bubble border.
            float bw = inverted ? choiceBorderW : comp._borderWidth;

            // Outer
            var outerImg = go.AddComponent<Image>();
            comp._rect = go.GetComponent<RectTransform>();
            // The root Image is invisible but keeps its default raycast target, so it is what
            // receives the pointer events handled below; every child image turns raycasting off.
            outerImg.color = Palette.Transparent;

            // Fading this group fades every child, nametag included.
            comp._canvasGroup = go.AddComponent<CanvasGroup>();

            // Choice buttons: tighter rounded corners. Transparent-character
            // lines: a cloud mask behind the text, no border/fill. Art-backed
            // bubbles get no chrome either.
            bool noChrome = transparent || artBacked;
            // Without chrome the rounded sprite is null, so the images below fall back to the oval
            // sprite while their colors are transparent.
            Sprite roundedSprite = noChrome ? null : (inverted ? GetOrCreateChoiceButtonSprite() : GetOrCreateBubbleSprite());
            Sprite ovalSprite = GetOrCreateOvalSprite();

            // Glow rings
            comp._glowObj = new GameObject("Glow");
            comp._glowObj.transform.SetParent(go.transform, false);
            var glowRt = comp._glowObj.AddComponent<RectTransform>();
            glowRt.anchorMin = Vector2.zero;
            glowRt.anchorMax = Vector2.one;
            glowRt.offsetMin = Vector2.zero;
            glowRt.offsetMax = Vector2.zero;

            // Built from the widest ring down so the innermost, most opaque ring draws last: at
            // scale 1 ring 4 spreads 45.6 px at alpha 0.105 and ring 1 spreads 11.4 px at alpha
            // 0.42.
            for (int i = GLOW_RINGS; i >= 1; i--)
            {
                var ring = new GameObject($"Ring{i}");
                ring.transform.SetParent(comp._glowObj.transform, false);
                var ringRt = ring.AddComponent<RectTransform>();
                float spread = comp._glowSpread * i * 1.9f;
                ringRt.anchorMin = Vector2.zero;
                ringRt.anchorMax = Vector2.one;
                ringRt.offsetMin = new Vector2(-spread, -spread);
                ringRt.offsetMax = new Vector2(spread, spread);
                var ringImg = ring.AddComponent<Image>();
                ringImg.sprite = roundedSprite ?? ovalSprite;
                ringImg.type = Image.Type.Sliced;
                float alpha = 0.42f / i;
                ringImg.color = Palette.WithAlpha(Palette.GlowMagenta, alpha);
                ringImg.raycastTarget = false;
            }

            // Glow stays hidden until SetGlow(true).
            comp._glowObj.SetActive(false);

            // Content row
            var content = new GameObject("Content");
            content.transform.SetParent(go.transform, false);
            var contentRt = content.AddComponent<RectTransform>();
            contentRt.anchorMin = Vector2.zero;
            contentRt.anchorMax = Vector2.one;
            contentRt.offsetMin = Vector2.zero;
            contentRt.offsetMax = Vector2.zero;

            // Border / Fill: two stacked full-size Image children. Inverted
            // version swaps colors and uses the thinner choice border.
            var borderObj = new GameObject("Border");
            borderObj.transform.SetParent(content.transform, false);
            var borderRt = borderObj.AddComponent<RectTransform>();
            borderRt.anchorMin = Vector2.zero;
            borderRt.anchorMax = Vector2.one;
            borderRt.offsetMin = Vector2.zero;
            borderRt.offsetMax = Vector2.zero;

            var borderImg = borderObj.AddComponent<Image>();
            borderImg.sprite = roundedSprite ?? ovalSprite;
            borderImg.type = Image.Type.Sliced;
            borderImg.color = noChrome ? Palette.Transparent : (inverted ? Palette.TrueWhite : Palette.TrueBlack);
            borderImg.raycastTarget = false;

            var fillObj = new GameObject("Fill");
            // Fill is a child of Border, inset bw on every side, so the border shows only as a rim
            // bw wide.
            fillObj.transform.SetParent(borderObj.transform, false);
            var fillRt = fillObj.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(bw, bw);
            fillRt.offsetMax = new Vector2(-bw, -bw);

            var fillImg = fillObj.AddComponent<Image>();
            fillImg.sprite = roundedSprite ?? ovalSprite;
            fillImg.type = Image.Type.Sliced;
            fillImg.color = noChrome ? Palette.Transparent : (inverted ? Palette.TrueBlack : Palette.TrueWhite);
            fillImg.raycastTarget = false;

            // Text inset sits between the border and the fill so the text
            // never touches the border. Always use textPadding so plain
            // bubbles and choice buttons also have breathing room.
            float innerInset = bw + comp._textPadding;

            // Per-line mask cloud (transparent characters only). Per-line
            // rects track the TMP component's actual line positions after
            // TMP's own word wrap.
            if (transparent)
            {
                var cloudObj = new GameObject("CloudContainer");
                cloudObj.transform.SetParent(go.transform, false);
                var cloudRt = cloudObj.AddComponent<RectTransform>();
                cloudRt.anchorMin = Vector2.zero;
                cloudRt.anchorMax = Vector2.one;
                cloudRt.offsetMin = new Vector2(innerInset, innerInset);
                cloudRt.offsetMax = new Vector2(-innerInset, -innerInset);
                comp._cloudContainer = cloudObj;
            }

            var paddingObj = new GameObject("Text");
            paddingObj.transform.SetParent(go.transform, false);
            var paddingRt = paddingObj.AddComponent<RectTransform>();
            paddingRt.anchorMin = Vector2.zero;
            paddingRt.anchorMax = Vector2.one;
            paddingRt.offsetMin = new Vector2(innerInset, innerInset);
            paddingRt.offsetMax = new Vector2(-innerInset, -innerInset);

            comp._text = paddingObj.AddComponent<TextMeshProUGUI>();
            if (font != null) comp._text.font = font;
            comp._text.fontSize = comp._fontSize;
            // Tighter line spacing.
            comp._text.lineSpacing = DIALOGUE_LINE_SPACING;
            // Choice buttons get white text on black; every other bubble, including a transparent
            // inverted one, gets black text.
            comp._text.color = (inverted && !transparent) ? Palette.TrueWhite : Palette.TrueBlack;
            comp._text.alignment = textAlignment;
            // Wraps at the inset width; Overflow lets the text grow vertically while UpdateHeight
            // resizes the rect to fit it.
            comp._text.enableWordWrapping = true;
            comp._text.overflowMode = TextOverflowModes.Overflow;
            comp._text.raycastTarget = false;

            // Side resize handles
            float handleThickness = HANDLE_THICKNESS_NORM * viewport.rect.width;
            // Transparent-character lines get handles without a hit area.
            float hitThickness = transparent ? 0f : handleThickness;
            Color transparentColor = Palette.Transparent;
            comp._handleLeft = ResizeHandle.Create(
                comp._rect, ResizeSide.Left, handleThickness, comp._handleInset,
                transparentColor, roundedRectSprite, hitThickness);
            comp._handleRight = ResizeHandle.Create(
                comp._rect, ResizeSide.Right, handleThickness, comp._handleInset,
                transparentColor, roundedRectSprite, hitThickness);
            // Both handles share the same three callbacks; OnHandleDragged tells them apart by
            // handle.Side.
            comp._handleLeft.Began += comp.OnHandleBegan;
            comp._handleLeft.Dragged += comp.OnHandleDragged;
            comp._handleLeft.Ended += comp.OnHandleEnded;
            comp._handleRight.Began += comp.OnHandleBegan;
            comp._handleRight.Dragged += comp.OnHandleDragged;
            comp._handleRight.Ended += comp.OnHandleEnded;

            // Set text and position
            comp._text.text = text ?? "";
            comp.SetPosition(normCenterX, normCenterY, normWidth);
            comp._needsHeightRecalc = true;

            // Nametag (centered, below bubble) when a character name is given
            if (!string.IsNullOrEmpty(characterName))
            {
                // Added as the last child of the bubble root, after the text.
                comp._nametagObj = CreateNametag(go.transform, characterName, font, roundedRectSprite, scale);
            }

            return comp;
        }

        /// <summary>
        /// Height is updated before the cloud check because UpdateHeight sets the cloud flag, so
        /// both can happen in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_needsHeightRecalc)
            {
                _needsHeightRecalc = false;
                UpdateHeight();
            }
            if (_needsCloudRebuild && _cloudContainer != null)
            {
                _needsCloudRebuild = false;
                RebuildPerLineClouds();
            }
        }

        // --- Public API ---

        public void SetOpacity(float alpha)
        {
            if (_canvasGroup != null)
                _canvasGroup.alpha = alpha;
        }

        public void SetGlow(bool active)
        {
            if (_glowObj != null)
                _glowObj.SetActive(active);
        }

        public void SetText(string newText)
        {
            // Height is updated at once; for transparent bubbles the cloud rebuild still waits for
            // LateUpdate.
            _text.text = newText ?? "";
            UpdateHeight();
        }

        public void SetPosition(float normCenterX, float normCenterY, float normWidth)
        {
            _normCenterX = normCenterX;
            _normCenterY = normCenterY;
            // A requested width of 0.05 is raised to 0.08; center values are stored without
            // clamping.
            _normWidth = Mathf.Max(normWidth, MIN_NORM_WIDTH);
            ApplyPosition();
        }

        private void ApplyPosition()
        {
            // Center 0.5 and width 0.3 give anchors x 0.35 to 0.65.
            float bubbleNormHalf = _normWidth * 0.5f;
            float bLeft = _normCenterX - bubbleNormHalf;
            float bRight = _normCenterX + bubbleNormHalf;

            // Equal min and max y make vertical size come only from sizeDelta.y, which
            // UpdateHeight sets.
            _rect.anchorMin = new Vector2(bLeft, _normCenterY);
            _rect.anchorMax = new Vector2(bRight, _normCenterY);
            _rect.pivot = new Vector2(0.5f, 0.5f);
            // With the pivot centered and no offset, the rect is centered on the anchor line at
            // _normCenterY.
            _rect.anchoredPosition = Vector2.zero;

            UpdateHeight();
        }

        private void UpdateHeight()
        {
            if (_text == null || _rect == null) return;

            // Forces layout so the text rect has its current width before its preferred height is
            // read.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rect);

            float textPreferredH = _text.preferredHeight;
            // A preferred height of 120 at scale 1 gives 120 + 26.4 × 2 = 172.8 px; this always
            // adds the bubble border width, also for choice buttons.
            float heightPx = textPreferredH + (_textPadding + _borderWidth) * 2f;

            // An x of 0 makes the width exactly the anchor span set in ApplyPosition.
            _rect.sizeDelta = new Vector2(0f, heightPx);

            // Defer cloud rebuild to LateUpdate.
            if (_cloudContainer != null)
                _needsCloudRebuild = true;
        }

        // Stacked per-line mask rects. Line positions are read from the
        // textInfo after ForceMeshUpdate, so line count and breaks match what
        // renders. One soft white rect per line, sized to the line's extents
        // plus a pad.
        private void RebuildPerLineClouds()
        {
            // Old line rects are removed first; Destroy takes effect at the end of the frame.
            for (int i = _cloudContainer.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_cloudContainer.transform.GetChild(i).gameObject);

            // Refreshes textInfo so line count and breaks match the current text and wrap width.
            _text.ForceMeshUpdate();
            var ti = _text.textInfo;
            if (ti.lineCount == 0) return;

            var lineSprite = GetOrCreateCloudSprite();

            for (int i = 0; i < ti.lineCount; i++)
            {
                var li = ti.lineInfo[i];
                // Lines that hold no characters get no cloud.
                if (li.characterCount == 0) continue;
                float minX = li.lineExtents.min.x;
                float maxX = li.lineExtents.max.x;
                float ascender = li.ascender;
                float descender = li.descender;

                var lineObj = new GameObject($"LineCloud_{i}");
                lineObj.transform.SetParent(_cloudContainer.transform, false);
                var lineRt = lineObj.AddComponent<RectTransform>();
                // Line extents are in the text's local space, measured from its centered pivot, so
                // anchoring at the container's center maps them directly.
                lineRt.anchorMin = new Vector2(0.5f, 0.5f);
                lineRt.anchorMax = new Vector2(0.5f, 0.5f);
                // The line's exact measured extents plus a small pad, so glyphs
                // keep a tight breathing margin.
                float lineW = (maxX - minX) + _cloudLinePad * 2f;
                float lineH = (ascender - descender) + _cloudLinePad * 2f;
                float rectCx = (minX + maxX) * 0.5f;
                float rectCy = (ascender + descender) * 0.5f;
                lineRt.sizeDelta = new Vector2(lineW, lineH);
                lineRt.anchoredPosition = new Vector2(rectCx, rectCy);

                var img = lineObj.AddComponent<Image>();
                img.sprite = lineSprite;
                img.type = Image.Type.Sliced;
                // White at a soft AA edge so backgrounds show up to the glyphs.
                img.color = Palette.WithAlpha(Palette.TrueWhite, 0.75f);
                img.raycastTarget = false;
            }
        }

        // --- Screen-to-normalized coordinate conversion ---

        private Vector2 ScreenToViewportNorm(Vector2 screenPoint, Camera cam)
        {
            // Converts into the viewport's local space before normalizing, so the result matches
            // the anchor space used by ApplyPosition.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_viewportRect, screenPoint, cam, out Vector2 localPoint);
            Rect vr = _viewportRect.rect;
            // With xMin −640 and width 1280, a local x of 0 gives 0.5; points outside the viewport
            // give values below 0 or above 1.
            float normX = (localPoint.x - vr.xMin) / vr.width;
            float normY = (localPoint.y - vr.yMin) / vr.height;
            return new Vector2(normX, normY);
        }

        // --- Pointer handlers ---

        public void OnPointerDown(PointerEventData eventData)
        {
            // Each new press starts as a possible tap.
            _draggedThisGesture = false;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Ignore clicks that ended a drag
            if (_draggedThisGesture) return;
            // Only single clicks raise OnTapped; the later clicks of a multi-click sequence are
            // ignored.
            if (eventData.clickCount == 1)
                OnTapped?.Invoke(_elementId);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Order matters: the start snapshot must exist before OnDrag uses it.
            CaptureDragStart(eventData);
            _isMoving = true;
            _draggedThisGesture = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Guards against drag events that arrive without a begun move.
            if (!_isMoving) return;

            Vector2 currentNorm = ScreenToViewportNorm(eventData.position, eventData.pressEventCamera);
            float dx = currentNorm.x - _dragStartNorm.x;
            float dy = currentNorm.y - _dragStartNorm.y;

            // A bubble starting at center x 0.4 with the pointer moved by 0.1 goes to 0.5; no
            // clamping keeps it inside the viewport.
            _normCenterX = _startCenterX + dx;
            _normCenterY = _startCenterY + dy;
            ApplyPosition();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _isMoving = false;
            // The stored values are reported only at gesture end, not on every move.
            _onDragEnd?.Invoke(_elementId, _normCenterX, _normCenterY, _normWidth);
        }

        private void CaptureDragStart(PointerEventData eventData)
        {
            // Shared by body drags and handle drags, so both measure against the same start state.
            _dragStartNorm = ScreenToViewportNorm(eventData.position, eventData.pressEventCamera);
            _startCenterX = _normCenterX;
            _startCenterY = _normCenterY;
            _startWidth = _normWidth;
        }

        // --- Resize handle callbacks ---

        private void OnHandleBegan(ResizeHandle handle, PointerEventData eventData)
        {
            // Records the start state without setting _isMoving, so body OnDrag ignores handle
            // gestures.
            CaptureDragStart(eventData);
        }

        private void OnHandleDragged(ResizeHandle handle, PointerEventData eventData)
        {
            Vector2 currentNorm = ScreenToViewportNorm(eventData.position, eventData.pressEventCamera);
            float dxNorm = currentNorm.x - _dragStartNorm.x;

            // The left handle keeps the right edge fixed: center 0.5 and width 0.3 dragged by
            // −0.05 give left 0.30, width 0.35, center 0.475.
            if (handle.Side == ResizeSide.Left)
            {
                float rightEdge = _startCenterX + _startWidth * 0.5f;
                float newLeftEdge = _startCenterX - _startWidth * 0.5f + dxNorm;
                // Dragging the left edge past the right edge clamps the width to 0.08, and the
                // center is rebuilt from the fixed right edge.
                float newWidth = Mathf.Max(rightEdge - newLeftEdge, MIN_NORM_WIDTH);
                _normWidth = newWidth;
                _normCenterX = rightEdge - newWidth * 0.5f;
            }
            else if (handle.Side == ResizeSide.Right)
            {
                // The right handle mirrors this and keeps the left edge fixed.
                float leftEdge = _startCenterX - _startWidth * 0.5f;
                float newRightEdge = _startCenterX + _startWidth * 0.5f + dxNorm;
                float newWidth = Mathf.Max(newRightEdge - leftEdge, MIN_NORM_WIDTH);
                _normWidth = newWidth;
                _normCenterX = leftEdge + newWidth * 0.5f;
            }

            ApplyPosition();
        }

        private void OnHandleEnded(ResizeHandle handle, PointerEventData eventData)
        {
            // Reports the final size and center once the resize ends.
            _onDragEnd?.Invoke(_elementId, _normCenterX, _normCenterY, _normWidth);
        }

        // Nametag: centered below the bubble, its top edge tucked behind it
        private static GameObject CreateNametag(Transform bubbleRoot, string characterName,
            TMP_FontAsset font, Sprite pillSprite, float viewportScale)
        {
            // All nametag sizes use the same viewport scale as the bubble they belong to.
            float hpad = BASE_NAMETAG_HPAD * viewportScale;
            float vpad = BASE_NAMETAG_VPAD * viewportScale;
            float nameFontSize = BASE_NAMETAG_FONT_SIZE * viewportScale;
            float overlap = BASE_NAMETAG_OVERLAP * viewportScale;
            float borderWidth = BASE_BORDER_WIDTH * viewportScale;

            Sprite ntSprite = GetOrCreateNametagSprite();

            var ntGo = new GameObject("Nametag");
            ntGo.transform.SetParent(bubbleRoot, false);
            var ntRt = ntGo.AddComponent<RectTransform>();
            // Centered at the bottom of the bubble
            ntRt.anchorMin = new Vector2(0.5f, 0f);
            ntRt.anchorMax = new Vector2(0.5f, 0f);
            ntRt.pivot = new Vector2(0.5f, 1f);

            var ntImg = ntGo.AddComponent<Image>();
            ntImg.sprite = ntSprite;
            ntImg.type = Image.Type.Sliced;
            ntImg.color = Palette.TrueBlack; // border
            ntImg.raycastTarget = false;

            var ntFillObj = new GameObject("NametagFill");
            ntFillObj.transform.SetParent(ntGo.transform, false);
            var ntFillRt = ntFillObj.AddComponent<RectTransform>();
            ntFillRt.anchorMin = Vector2.zero;
            ntFillRt.anchorMax = Vector2.one;
            // Inset by the scaled bubble border so the black parent shows as a rim around the
            // colored fill.
            ntFillRt.offsetMin = new Vector2(borderWidth, borderWidth);
            ntFillRt.offsetMax = new Vector2(-borderWidth, -borderWidth);
            var ntFillImg = ntFillObj.AddComponent<Image>();
            ntFillImg.sprite = ntSprite;
            ntFillImg.type = Image.Type.Sliced;
            // The fill color comes from the character scanner for this name; the text color below
            // is derived from it.
            ntFillImg.color = GetCharacterColor(characterName);
            ntFillImg.raycastTarget = false;

            var ntTextObj = new GameObject("NametagText");
            ntTextObj.transform.SetParent(ntGo.transform, false);
            var ntTextRt = ntTextObj.AddComponent<RectTransform>();
            ntTextRt.anchorMin = Vector2.zero;
            ntTextRt.anchorMax = Vector2.one;
            ntTextRt.offsetMin = new Vector2(hpad, vpad);
            ntTextRt.offsetMax = new Vector2(-hpad, -vpad);
            var ntText = ntTextObj.AddComponent<TextMeshProUGUI>();
            if (font != null) ntText.font = font;
            ntText.fontSize = nameFontSize;
            ntText.color = Palette.WcagTextColor(GetCharacterColor(characterName));
            ntText.alignment = TextAlignmentOptions.Center;
            ntText.enableWordWrapping = false;
            ntText.overflowMode = TextOverflowModes.Overflow;
            ntText.raycastTarget = false;

            // Set text first, then measure preferred size
            ntText.text = characterName;
            ntText.ForceMeshUpdate();
            float prefW = ntText.preferredWidth;
            float prefH = ntText.preferredHeight;

            // Size is the measured unwrapped name plus padding, e.g. 200 × 40 text at scale 1
            // gives 228 × 46.
            ntRt.sizeDelta = new Vector2(prefW + hpad * 2f, prefH + vpad * 2f);
            // Moves the top edge up by the overlap, so it sits 18 × scale px above the bubble's
            // bottom edge.
            ntRt.anchoredPosition = new Vector2(0f, overlap);

            return ntGo;
        }

        private static Color GetCharacterColor(string characterName)
        {
            return Data.LegendCharacterScanner.GetDisplayColor(characterName);
        }

        // --- Public static sprite generators ---

        public static Sprite GetOrCreateOvalSprite()
        {
            // Returns the shared sprite once it exists; later calls draw nothing.
            if (_cachedOvalSprite != null) return _cachedOvalSprite;

            float fcx, fcy, r;
            int sz = 128;
            // Center and radius are both 63.5, so the disc touches all four texture edges.
            fcx = fcy = r = (sz - 1) * 0.5f;

            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[sz * sz];
            for (int py = 0; py < sz; py++)
            {
                for (int px = 0; px < sz; px++)
                {
                    float dx = px - fcx;
                    float dy = py - fcy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Gives a one-pixel anti-aliased rim: alpha is 1 inside, 0.5 exactly at the
                    // radius and 0 a half pixel beyond.
                    float alpha = Mathf.Clamp01(r - dist + 0.5f);
                    pixels[py * sz + px] = Palette.WhiteAlpha(alpha);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // Created without a 9-slice border, so used as a sliced fallback it stretches as a
            // whole.
            _cachedOvalSprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 100f);
            return _cachedOvalSprite;
        }

        public static Sprite GetOrCreateNametagSprite()
        {
            if (_cachedNametagSprite != null) return _cachedNametagSprite;
            // Small rounded rect used for the nametag border and fill.
            const int r = 10;
            const int sz = 64;   // power-of-two
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[sz * sz];
            for (int py = 0; py < sz; py++)
            {
                for (int px = 0; px < sz; px++)
                {
                    pixels[py * sz + px] = IsInsideRoundedRect(px, py, sz, sz, r)
                        ? Palette.TrueWhite : Palette.Transparent;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // 9-slice border one pixel past the corner radius.
            float slice = r + 1;
            _cachedNametagSprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            return _cachedNametagSprite;
        }

        /// <summary>
        /// Returns the same cached sprite as the nametag.
        /// </summary>
        public static Sprite GetOrCreateRoundedRectSprite()
        {
            return GetOrCreateNametagSprite();
        }

        public static Sprite GetOrCreateBubbleSprite()
        {
            if (_cachedBubbleSprite != null) return _cachedBubbleSprite;
            // Radius 44 with slice 45 on each side leaves 38 px of the 128 px texture as the
            // stretchable middle.
            int r = (int)BASE_BUBBLE_RADIUS;
            const int sz = 128;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[sz * sz];
            for (int py = 0; py < sz; py++)
            {
                for (int px = 0; px < sz; px++)
                {
                    pixels[py * sz + px] = IsInsideRoundedRect(px, py, sz, sz, r)
                        ? Palette.TrueWhite : Palette.Transparent;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            float slice = r + 1;
            _cachedBubbleSprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            return _cachedBubbleSprite;
        }

        public static Sprite GetOrCreateChoiceButtonSprite()
        {
            if (_cachedChoiceButtonSprite != null) return _cachedChoiceButtonSprite;
            // Bubble uses BASE_BUBBLE_RADIUS; choice buttons use a tighter
            // corner so they read as rectangular buttons.
            int r = (int)BASE_CHOICE_RADIUS;
            const int sz = 128;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[sz * sz];
            for (int py = 0; py < sz; py++)
            {
                for (int px = 0; px < sz; px++)
                {
                    pixels[py * sz + px] = IsInsideRoundedRect(px, py, sz, sz, r)
                        ? Palette.TrueWhite : Palette.Transparent;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // Slice 14 is one past the 13 px corner radius.
            float slice = (int)BASE_NAMETAG_HPAD;
            _cachedChoiceButtonSprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            return _cachedChoiceButtonSprite;
        }

        // Soft rounded square: a solid core with a smoothstep falloff over the
        // surrounding radius, 9-sliced so the soft edge keeps its width.
        public static Sprite GetOrCreateCloudSprite()
        {
            if (_cachedCloudSprite != null) return _cachedCloudSprite;
            const int res = 128;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[res * res];
            // The fully opaque core spans pixels 56 to 71, the central 16 px; outside it, alpha
            // falls off over 56 px.
            const float r = 56f;
            const float coreMin = 56f, coreMax = 71f;
            for (int py = 0; py < res; py++)
            {
                for (int px = 0; px < res; px++)
                {
                    float dx0 = Mathf.Max(0, Mathf.Max(coreMin - px, px - coreMax));
                    float dy0 = Mathf.Max(0, Mathf.Max(coreMin - py, py - coreMax));
                    float dist0 = Mathf.Sqrt(dx0 * dx0 + dy0 * dy0);
                    float t0 = Mathf.Clamp01(dist0 / r);
                    // Smoothstep: at 28 px from the core t is 0.5 and alpha 0.5; at pixel 0 the
                    // distance is 56, so alpha reaches 0.
                    float s0 = t0 * t0 * (3f - 2f * t0);
                    pixels[py * res + px] = Palette.WhiteAlpha(1f - s0);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // Slice 57 covers the whole falloff, so stretching only widens the solid core and the
            // soft edge keeps its width.
            float slice = r + 1f;
            _cachedCloudSprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
            return _cachedCloudSprite;
        }

        /// <summary>
        /// Corner circles are centered at r and at w − r − 1, so the shape is mirror-symmetric: for
        /// w 64 and r 10 the centers are 10 and 53, which is 63 − 10.
        /// </summary>
        private static bool IsInsideRoundedRect(int px, int py, int w, int h, int r)
        {
            if (px < r && py < r)
                return (px - r) * (px - r) + (py - r) * (py - r) <= r * r;
            if (px >= w - r && py < r)
                return (px - (w - r - 1)) * (px - (w - r - 1)) + (py - r) * (py - r) <= r * r;
            if (px < r && py >= h - r)
                return (px - r) * (px - r) + (py - (h - r - 1)) * (py - (h - r - 1)) <= r * r;
            if (px >= w - r && py >= h - r)
                return (px - (w - r - 1)) * (px - (w - r - 1)) + (py - (h - r - 1)) * (py - (h - r - 1)) <= r * r;
            // Any pixel outside the four r × r corner squares counts as inside.
            return true;
        }
    }
}
