/*
 * Renders caption, story-block or dialogue-bubble text into a 1920x1080 pixel buffer for PSD
 * export. It builds a temporary world-space canvas and a disabled orthographic camera that sees
 * only layer 31, renders once, reads the pixels back and flips Y. Each public entry point flips
 * the top-down bank Y, creates the setup, adds the text and any decorations, then captures and
 * tears everything down in a finally block. Draw order comes from sibling order: the cloud
 * container is moved to index 0, and bubble text is moved last. Cloud and nametag sprites are
 * generated once and cached in static fields shared by all calls.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using MiroRo.Core;

namespace MiroRo.Export
{
    /// <summary>
    /// Renders UI text to pixel buffers via offscreen camera capture.
    /// </summary>
    public static class TextRasterizer
    {
        /// <summary>
        /// The render texture, canvas size and every anchor fraction divide by these values. The
        /// camera's orthographicSize of 540 and its position (960, 540) are half of them, so all of
        /// these must change together.
        /// </summary>
        public const int WIDTH = 1920;
        public const int HEIGHT = 1080;
        /// <summary>
        /// Also used as the text inset by all three public methods, so text is narrowed by 38 px on
        /// each side and its block is 76 px taller than the text.
        /// </summary>
        private const float FONT_SIZE = 38f;
        /// <summary>
        /// Passed to TMP lineSpacing only for dialogue bubbles; a negative value pulls lines closer
        /// together.
        /// </summary>
        private const float DIALOGUE_LINE_SPACING = -30f;

        // Text inset from bank edges (padding)
        private const float TEXT_PADDING = 36f;
        /// <summary>
        /// Inset of the bubble fill inside its border, which leaves a ring of this width in the
        /// border colour.
        /// </summary>
        private const float BORDER_WIDTH = 2f;
        /// <summary>
        /// Added on every side of each line's extents, so each cloud is 80 px wider and 80 px
        /// taller than its line.
        /// </summary>
        private const float CLOUD_LINE_PAD = 40f;   // padding around text for cloud rounding

        /// <summary>
        /// The camera's culling mask holds only this layer, so nothing else in the scene is
        /// captured. Every export object must be on this layer when Render runs.
        /// </summary>
        private const int EXPORT_LAYER = 31;

        // Nametag constants
        private const float NAMETAG_FONT_SIZE = 26f;
        private const float NAMETAG_HPAD = 14f;   // horizontal padding L+R
        private const float NAMETAG_VPAD = 6f;     // vertical padding T+B
        /// <summary>
        /// The nametag's top edge is raised this far above the bubble's bottom edge, so the tag
        /// overlaps the bubble border.
        /// </summary>
        private const float NAMETAG_OVERLAP = 8f;  // px overlap with bubble bottom

        /// <summary>
        /// Lazily built and reused across all calls; DestroySetup never frees these, so they
        /// persist for the lifetime of the static class.
        /// </summary>
        private static Sprite _cloudSprite;
        private static Sprite _ovalSprite;
        private static Sprite _nametagSprite;

        /// <summary>
        /// Groups the objects created for one render so DestroySetup can free all of them together.
        /// </summary>
        private struct RenderSetup
        {
            public RenderTexture rt;
            public GameObject camObj;
            public Camera cam;
            public GameObject canvasObj;
            public Canvas canvas;
        }

        /// <summary>
        /// Returned by CreateTextObject so callers can read layout data, reorder the text's sibling
        /// position, or copy its rect size.
        /// </summary>
        private struct TextResult
        {
            public GameObject go;
            public TextMeshProUGUI tmp;
            public RectTransform rect;
        }

        /// <summary>
        /// Render frame caption text (black, centered, with per-line clouds behind it).
        /// </summary>
        public static byte[] RenderFrameCaption(string text, TMP_FontAsset font, int bankX, int bankY, int bankWidth, string align)
        {
            // Bank Y is top-down, canvas anchors are bottom-up — flip
            bankY = HEIGHT - bankY;

            // Objects created after this point are parented under the canvas, so the finally block
            // removes them even if layout throws.
            var setup = CreateRenderSetup();
            try
            {
                float textInset = FONT_SIZE;
                var textResult = CreateTextObject(setup.canvas.transform, text, font, FONT_SIZE,
                    Palette.TrueBlack, bankX, bankY, bankWidth, align, textInset);

                // Layout and mesh are refreshed so textInfo line data is current before the clouds
                // are measured from it.
                Canvas.ForceUpdateCanvases();
                textResult.tmp.ForceMeshUpdate();
                CreatePerLineClouds(setup.canvas.transform, textResult, bankX, bankY, bankWidth, textInset);

                return RenderAndCapture(setup);
            }
            finally
            {
                DestroySetup(setup);
            }
        }

        /// <summary>
        /// Render story-block text (black, centered or left).
        /// </summary>
        public static byte[] RenderText(string text, TMP_FontAsset font, int bankX, int bankY, int bankWidth, string align, Color textColor)
        {
            // Example: a bank top at 200 px top-down becomes 880 px from the bottom, which gives
            // an anchor of 880/1080 ≈ 0.815.
            bankY = HEIGHT - bankY;

            var setup = CreateRenderSetup();
            try
            {
                float textInset = FONT_SIZE;
                // The returned TextResult is not needed here because no decorations are measured
                // from the text.
                CreateTextObject(setup.canvas.transform, text, font, FONT_SIZE, textColor, bankX, bankY, bankWidth, align, textInset);

                Canvas.ForceUpdateCanvases();
                return RenderAndCapture(setup);
            }
            finally
            {
                DestroySetup(setup);
            }
        }

        /// <summary>
        /// Render dialogue inside an oval bubble (black text on white, or white on black when inverted).
        /// </summary>
        public static byte[] RenderBubble(string text, TMP_FontAsset font, int bankX, int bankY, int bankWidth, string align, bool inverted, string characterName = null)
        {
            bankY = HEIGHT - bankY;

            var setup = CreateRenderSetup();
            try
            {
                float textInset = FONT_SIZE;

                // Text
                var textResult = CreateTextObject(setup.canvas.transform, text, font, FONT_SIZE,
                    inverted ? Palette.TrueWhite : Palette.TrueBlack, bankX, bankY, bankWidth, align, textInset, DIALOGUE_LINE_SPACING);

                Canvas.ForceUpdateCanvases();
                textResult.tmp.ForceMeshUpdate();
                // Example: a preferred height of 100 gives a 176 px bubble. It shares the text
                // block's centre because both are pivoted at 0.5 on the same bankY anchor.
                float textH = textResult.tmp.preferredHeight;
                float bubbleHeight = textH + textInset * 2f;
                // The bubble is created after the text, so it would draw over the text until the
                // reorder below.
                CreateBubbleVisuals(setup.canvas.transform, bankX, bankY, bankWidth, bubbleHeight, inverted);

                // Nametag (sits on bubble border, below it) — drawn before text so text reads on top
                if (!string.IsNullOrEmpty(characterName))
                {
                    // Positioned from the same bubbleHeight, so it stays attached to the bubble's
                    // bottom edge for any text length.
                    CreateNametagVisuals(setup.canvas.transform, font, bankX, bankY, bankWidth, bubbleHeight, characterName);
                }

                // Text LAST in hierarchy = rendered on top of bubble and nametag
                textResult.go.transform.SetAsLastSibling();
                // Rebuilds the canvas so the new sibling order is in effect before the capture.
                Canvas.ForceUpdateCanvases();

                return RenderAndCapture(setup);
            }
            finally
            {
                DestroySetup(setup);
            }
        }

        // ── Setup & capture ──

        private static RenderSetup CreateRenderSetup()
        {
            var setup = new RenderSetup();
            // Zero depth bits and ARGB32 keep an alpha channel for the transparent background.
            setup.rt = new RenderTexture(WIDTH, HEIGHT, 0, RenderTextureFormat.ARGB32);
            setup.rt.Create();

            setup.camObj = new GameObject("ExportCamera");
            setup.camObj.layer = EXPORT_LAYER;
            setup.cam = setup.camObj.AddComponent<Camera>();
            setup.cam.orthographic = true;
            // Half of the 1080 px height, with a 16:9 aspect, gives a 1920-unit-wide view. That is
            // one world unit per canvas pixel.
            setup.cam.orthographicSize = 540f;
            setup.cam.aspect = 16f / 9f;
            setup.cam.targetTexture = setup.rt;
            // A solid transparent clear leaves every pixel that no element covers with zero alpha.
            setup.cam.clearFlags = CameraClearFlags.SolidColor;
            setup.cam.backgroundColor = Palette.Transparent;
            setup.cam.cullingMask = 1 << EXPORT_LAYER;
            setup.cam.depth = -100f;
            // Disabled so the camera draws only on the explicit Render call in RenderAndCapture,
            // never on its own each frame.
            setup.cam.enabled = false;

            // ORTHO camera: -10 depth. Only renders export-layer (31) content.
            setup.camObj.transform.position = new Vector3(960f, 540f, -10f);

            setup.canvasObj = new GameObject("ExportCanvas");
            // This affects only the canvas object itself; children added later start on the
            // default layer, so RenderAndCapture applies the layer again.
            SetLayerRecursive(setup.canvasObj, EXPORT_LAYER);
            setup.canvas = setup.canvasObj.AddComponent<Canvas>();
            // World space lets the dedicated camera render the canvas like any scene object,
            // independent of the screen size.
            setup.canvas.renderMode = RenderMode.WorldSpace;
            setup.canvas.worldCamera = setup.cam;

            // This is the RectTransform that the Canvas component requires. At scale 1 and
            // 1920x1080, it exactly fills the camera view.
            var rt = setup.canvasObj.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(WIDTH, HEIGHT);
            rt.position = new Vector3(960f, 540f, 0f);
            rt.localScale = Vector3.one;

            return setup;
        }

        private static byte[] RenderAndCapture(RenderSetup setup)
        {
            // Updates layout first, then moves every child created since setup onto the export
            // layer; without this step they would be culled.
            Canvas.ForceUpdateCanvases();
            SetLayerRecursive(setup.canvasObj, EXPORT_LAYER);
            setup.cam.Render();

            // ReadPixels reads from RenderTexture.active. Resetting the active texture afterwards
            // avoids leaving the export target bound.
            RenderTexture.active = setup.rt;
            var tex = new Texture2D(WIDTH, HEIGHT, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, WIDTH, HEIGHT), 0, 0);
            tex.Apply();
            RenderTexture.active = null;

            // Flip Y for PSD: Unity RT has Y=0 at bottom, PSD composite has Y=0 at top
            var pixels = tex.GetPixels32();
            // The flipY flag reverses row order because the render texture's row 0 is at the
            // bottom.
            var argb = PsdWriter.ConvertPixels32ToARGB(pixels, WIDTH, HEIGHT, flipY: true);

            // The temporary readback texture is destroyed once its pixels are converted.
            Object.DestroyImmediate(tex);
            return argb;
        }

        private static void DestroySetup(RenderSetup setup)
        {
            // Destroying the canvas also removes its children: text, clouds, bubble and nametag.
            // The render texture is released before it is destroyed.
            if (setup.canvasObj != null) Object.DestroyImmediate(setup.canvasObj);
            if (setup.camObj != null) Object.DestroyImmediate(setup.camObj);
            if (setup.rt != null) { setup.rt.Release(); Object.DestroyImmediate(setup.rt); }
        }

        /// <summary>
        /// Depth-first recursion over the whole hierarchy.
        /// </summary>
        private static void SetLayerRecursive(GameObject obj, int layer)
        {
            obj.layer = layer;
            for (int i = 0; i < obj.transform.childCount; i++)
                SetLayerRecursive(obj.transform.GetChild(i).gameObject, layer);
        }

        // ── Text object factory ──

        private static TextResult CreateTextObject(Transform parent, string text, TMP_FontAsset font, float fontSize,
            Color color, int bankX, int bankY, int bankWidth, string align, float textInset, float lineSpacing = 0f)
        {
            var go = new GameObject("ExportText", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();

            // Example: bankX 100 with a width of 600 gives anchors at 0.052 and 0.365; after the
            // 38 px insets the text is 524 px wide.
            float anchorXMin = bankX / (float)WIDTH;
            float anchorXMax = (bankX + bankWidth) / (float)WIDTH;
            // Using a single vertical anchor point makes the height come only from sizeDelta, set
            // once the text is measured.
            float anchorY = bankY / (float)HEIGHT;
            rt.anchorMin = new Vector2(anchorXMin, anchorY);
            rt.anchorMax = new Vector2(anchorXMax, anchorY);
            // A centred pivot makes bankY the vertical middle of the text block, so the block
            // grows equally up and down.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.offsetMin = new Vector2(textInset, 0f);
            // With zero vertical offsets the height is 0 until it is measured and set below.
            rt.offsetMax = new Vector2(-textInset, 0f);

            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;  // null → default TMP font
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.enableWordWrapping = true;
            // Overflow lets text extend past the rect instead of being cut off.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            tmp.lineSpacing = lineSpacing;  // -30.0 for dialogue

            // Any value other than "left" or "right", including null, centres the text.
            switch (align)
            {
                case "left": tmp.alignment = TextAlignmentOptions.Left; break;
                case "right": tmp.alignment = TextAlignmentOptions.Right; break;
                default: tmp.alignment = TextAlignmentOptions.Center; break;
            }

            // A null text becomes empty, which yields zero lines and no clouds.
            tmp.text = text ?? "";

            Canvas.ForceUpdateCanvases();
            // Rebuilding the layout before the mesh update makes preferredHeight reflect wrapping
            // at the final width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            tmp.ForceMeshUpdate();

            float textH = tmp.preferredHeight;
            float textBlockHeight = textH + (textInset * 2f);
            // Keeps the inset width and sets the height to the measured text plus the inset above
            // and below.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, textBlockHeight);

            return new TextResult { go = go, tmp = tmp, rect = rt };
        }

        private static void CreatePerLineClouds(Transform canvasTransform, TextResult textResult,
            int bankX, int bankY, int bankWidth, float textInset)
        {
            // textInfo line positions are local to the text rect, whose origin is at its centre.
            var ti = textResult.tmp.textInfo;
            if (ti.lineCount == 0) return;

            var cloudSprite = CreateCloudSprite();

            // The container uses the same anchors, offsets and size as the text rect, so the local
            // line coordinates map straight onto it.
            var container = new GameObject("CloudContainer", typeof(RectTransform));
            container.transform.SetParent(canvasTransform, false);
            var containerRt = container.GetComponent<RectTransform>();

            float anchorXMin = bankX / (float)WIDTH;
            float anchorXMax = (bankX + bankWidth) / (float)WIDTH;
            float anchorY = bankY / (float)HEIGHT;
            containerRt.anchorMin = new Vector2(anchorXMin, anchorY);
            containerRt.anchorMax = new Vector2(anchorXMax, anchorY);
            containerRt.pivot = new Vector2(0.5f, 0.5f);
            containerRt.anchoredPosition = Vector2.zero;
            containerRt.offsetMin = new Vector2(textInset, 0f);
            containerRt.offsetMax = new Vector2(-textInset, 0f);
            containerRt.sizeDelta = textResult.rect.sizeDelta;
            // Index 0 draws the clouds before, and therefore behind, the text.
            container.transform.SetSiblingIndex(0);

            for (int i = 0; i < ti.lineCount; i++)
            {
                var line = ti.lineInfo[i];
                // Empty lines are skipped, so blank lines get no cloud.
                if (line.characterCount == 0) continue;

                float minX = line.lineExtents.min.x;
                float maxX = line.lineExtents.max.x;
                float top = line.ascender;
                float bottom = line.descender;

                var cloudGo = new GameObject($"Cloud_{i}");
                cloudGo.transform.SetParent(container.transform, false);
                var cloudRt = cloudGo.AddComponent<RectTransform>();
                cloudRt.anchorMin = new Vector2(0.5f, 0.5f);
                cloudRt.anchorMax = new Vector2(0.5f, 0.5f);

                // Example: a line spanning x -200..200 with ascender 30 and descender -10 gives a
                // 480x120 cloud centred at (0, 10).
                float w = (maxX - minX) + (CLOUD_LINE_PAD * 2f);
                float h = (top - bottom) + (CLOUD_LINE_PAD * 2f);
                float cx = (minX + maxX) * 0.5f;
                float cy = (top + bottom) * 0.5f;

                cloudRt.sizeDelta = new Vector2(w, h);
                cloudRt.anchoredPosition = new Vector2(cx, cy);

                var img = cloudGo.AddComponent<Image>();
                img.sprite = cloudSprite;
                // Sliced drawing keeps the soft rounded corners intact while the centre stretches
                // to fit the line.
                img.type = Image.Type.Sliced;
                // Slightly translucent white lets content under the caption show faintly through
                // the clouds.
                img.color = Palette.WithAlpha(Palette.TrueWhite, 0.92f);
                img.raycastTarget = false;
            }
        }

        // ── Bubble border + fill (for dialogue bank) ──

        private static void CreateBubbleVisuals(Transform canvasTransform, int bankX, int bankY, int bankWidth,
            float bubbleHeight, bool inverted)
        {
            // One shared sprite serves both border and fill; only the colour and a 2 px inset
            // separate them.
            var ovalSprite = LayoutMaker.LayoutMakerDialogueBubble.GetOrCreateBubbleSprite();

            float anchorXMin = bankX / (float)WIDTH;
            float anchorXMax = (bankX + bankWidth) / (float)WIDTH;
            float anchorY = bankY / (float)HEIGHT;

            // Border (outer oval)
            var borderGo = new GameObject("BubbleBorder", typeof(RectTransform));
            borderGo.transform.SetParent(canvasTransform, false);
            var borderRt = borderGo.GetComponent<RectTransform>();
            borderRt.anchorMin = new Vector2(anchorXMin, anchorY);
            borderRt.anchorMax = new Vector2(anchorXMax, anchorY);
            borderRt.pivot = new Vector2(0.5f, 0.5f);
            borderRt.anchoredPosition = Vector2.zero;
            // A zero width on top of the bank's anchor span makes the bubble exactly the bank
            // width. The height is centred on bankY like the text.
            borderRt.sizeDelta = new Vector2(0f, bubbleHeight);

            var borderImg = borderGo.AddComponent<Image>();
            borderImg.sprite = ovalSprite;
            borderImg.type = Image.Type.Sliced;
            borderImg.color = inverted ? Palette.TrueWhite : Palette.TrueBlack;
            borderImg.raycastTarget = false;

            // Fill (inner oval)
            var fillGo = new GameObject("BubbleFill", typeof(RectTransform));
            // As a child, the fill draws over the border. Its inset on every side leaves only the
            // outer ring in the border colour; the colours swap when inverted.
            fillGo.transform.SetParent(borderGo.transform, false);
            var fillRt = fillGo.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(BORDER_WIDTH, BORDER_WIDTH);
            fillRt.offsetMax = new Vector2(-BORDER_WIDTH, -BORDER_WIDTH);

            var fillImg = fillGo.AddComponent<Image>();
            fillImg.sprite = ovalSprite;
            fillImg.type = Image.Type.Sliced;
            fillImg.color = inverted ? Palette.TrueBlack : Palette.TrueWhite;
            fillImg.raycastTarget = false;
        }

        /// <summary>
        /// Renders a character nametag box sitting on the bottom edge of the bubble.
        /// Horizontal orientation, centered on bubble's horizontal center.
        /// Fill = the character's display color, border always black, name text white.
        /// </summary>
        private static void CreateNametagVisuals(Transform canvasTransform, TMP_FontAsset font,
            int bankX, int bankY, int bankWidth, float bubbleHeight, string characterName)
        {
            var nametagSprite = CreateNametagSprite();

            // Measure text width to size the nametag
            // Temporary measurement object, immediately destroyed — no overlap with real nametag
            var measureGo = new GameObject("NametagMeasure", typeof(RectTransform));
            measureGo.transform.SetParent(canvasTransform, false);
            var measureTmp = measureGo.AddComponent<TextMeshProUGUI>();
            if (font != null) measureTmp.font = font;  // null → default TMP font
            measureTmp.fontSize = NAMETAG_FONT_SIZE;
            measureTmp.enableWordWrapping = false;
            measureTmp.text = characterName;
            measureTmp.ForceMeshUpdate();
            float textW = measureTmp.preferredWidth;
            float textH = measureTmp.preferredHeight;
            // Destroyed before the real nametag is built so it never appears in the capture.
            Object.DestroyImmediate(measureGo);

            // Nametag dimensions
            float nametagW = textW + NAMETAG_HPAD * 2f;
            float nametagH = textH + NAMETAG_VPAD * 2f;

            // Center nametag on bubble's horizontal center
            float bubbleCenterX = bankX + bankWidth * 0.5f;

            float nametagCenterX = bubbleCenterX;
            // Top of nametag sits NAMETAG_OVERLAP px above bubble bottom
            float nametagTopPx = bankY - bubbleHeight * 0.5f + NAMETAG_OVERLAP;
            float nametagCenterY = nametagTopPx - nametagH * 0.5f;

            // Anchored at a single point, so sizeDelta alone gives the absolute nametag size.
            float anchorX = nametagCenterX / WIDTH;
            float anchorY = nametagCenterY / HEIGHT;

            // Border (black outer)
            var borderGo = new GameObject("NametagBorder", typeof(RectTransform));
            borderGo.transform.SetParent(canvasTransform, false);
            var borderRt = borderGo.GetComponent<RectTransform>();
            borderRt.anchorMin = new Vector2(anchorX, anchorY);
            borderRt.anchorMax = new Vector2(anchorX, anchorY);
            borderRt.pivot = new Vector2(0.5f, 0.5f);
            borderRt.anchoredPosition = Vector2.zero;
            borderRt.sizeDelta = new Vector2(nametagW, nametagH);

            var borderImg = borderGo.AddComponent<Image>();
            borderImg.sprite = nametagSprite;
            borderImg.type = Image.Type.Sliced;
            borderImg.color = Palette.TrueBlack;  // black outer (always)
            borderImg.raycastTarget = false;

            // Fill (colored inner)
            var fillGo = new GameObject("NametagFill", typeof(RectTransform));
            fillGo.transform.SetParent(borderGo.transform, false);
            var fillRt = fillGo.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            // A 2 px inset on all sides leaves a black ring around the coloured fill.
            fillRt.offsetMin = new Vector2(2f, 2f);
            fillRt.offsetMax = new Vector2(-2f, -2f);

            var fillImg = fillGo.AddComponent<Image>();
            fillImg.sprite = nametagSprite;
            fillImg.type = Image.Type.Sliced;
            // Use the per-character display color for the fill.
            fillImg.color = GetCharacterColor(characterName);
            fillImg.raycastTarget = false;

            // Name text
            var textGo = new GameObject("NametagText", typeof(RectTransform));
            textGo.transform.SetParent(borderGo.transform, false);
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            // Uses the same padding as the sizing, so the inner rect matches the measured text
            // size.
            textRt.offsetMin = new Vector2(NAMETAG_HPAD, NAMETAG_VPAD);
            textRt.offsetMax = new Vector2(-NAMETAG_HPAD, -NAMETAG_VPAD);

            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;  // null → default TMP font
            tmp.fontSize = NAMETAG_FONT_SIZE;
            tmp.color = Palette.TrueWhite;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;

            tmp.text = characterName;
        }

        // ── Cloud sprite (per-line) ──

        private static Sprite CreateCloudSprite()
        {
            // The sprite is built once and then reused.
            if (_cloudSprite != null) return _cloudSprite;

            const int size = 512;
            const int radius = 224;
            // Slicing one pixel past the radius keeps each faded corner whole. That leaves a 62 px
            // middle band (512 - 2*225) to stretch.
            const float slicePx = radius + 1f;

            // Generate alpha texture (white + alpha in white pixels)
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Horizontal distance outside the central square, and 0 inside it. Example:
                    // x=0 gives 224, and x=511 gives 511-287=224.
                    int dx = Mathf.Max(0, Mathf.Max(radius - x, x - (size - 1 - radius)));
                    int dy = Mathf.Max(0, Mathf.Max(radius - y, y - (size - 1 - radius)));
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float t = Mathf.Clamp01(dist / radius);
                    // Smoothstep falloff across the whole radius: t=0 gives 1, t=0.5 gives 0.5,
                    // and t≥1 gives 0, producing a soft cloud edge.
                    float a = 1f - (t * t * (3f - 2f * t));
                    pixels[y * size + x] = Palette.WhiteAlpha(a);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            float border = slicePx;
            // The 400 pixels-per-unit value makes the sliced corners draw smaller than their size
            // in texture pixels.
            _cloudSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 400f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            return _cloudSprite;
        }

        // ── Oval sprite (for bubbles) ──

        private static Sprite CreateOvalSprite()
        {
            if (_ovalSprite != null) return _ovalSprite;

            const int size = 256;
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            float rx = size * 0.5f - 0.5f;

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(rx - dist + 0.5f);
                    pixels[y * size + x] = Palette.WhiteAlpha(alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            _ovalSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _ovalSprite;
        }

        // ── Nametag sprite (rounded rectangle) ──

        private static Sprite CreateNametagSprite()
        {
            // The sprite is built once and then reused.
            if (_nametagSprite != null) return _nametagSprite;

            const int size = 256;
            const int cornerRadius = 40;
            // Slices just beyond the 40 px corners, so only the flat middle of each edge
            // stretches.
            const float slicePx = cornerRadius + 1f;

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float alpha = RoundedRectAlpha(x, y, size, size, cornerRadius);
                    pixels[y * size + x] = Palette.WhiteAlpha(alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();

            float border = slicePx;
            _nametagSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 400f,
                0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            return _nametagSprite;
        }

        /// <summary>Returns 1.0 if pixel is inside rounded rect, 0..1 near corners, 0 outside.</summary>
        private static float RoundedRectAlpha(int px, int py, int w, int h, int r)
        {
            // Distance outside the inner rectangle that is inset by r, and zero inside it along
            // each axis.
            float dx = Mathf.Max(0, Mathf.Max(r - px, px - (w - 1 - r)));
            float dy = Mathf.Max(0, Mathf.Max(r - py, py - (h - 1 - r)));
            // Pixels inside the inner rectangle, or within its straight-edge bands, are fully
            // opaque.
            if (dx == 0f && dy == 0f) return 1f;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // A one-pixel anti-aliased edge: dist r-0.5 gives 1, dist r gives 0.5, and dist r+0.5
            // gives 0.
            return Mathf.Clamp01(r - dist + 0.5f);
        }

        // ── Nametag color helpers ── delegate to LegendCharacterScanner (single source of truth)

        private static Color GetCharacterColor(string characterName)
        {
            // The nametag fill colour depends only on the character name passed in.
            return MiroRo.Data.LegendCharacterScanner.GetDisplayColor(characterName);
        }
    }
}
