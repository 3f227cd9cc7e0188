/*
 * Builds UI pieces in code, with no asset files: an outline setting for text, a rounded-rectangle
 * sprite drawn pixel by pixel, and a slider made of a label, a track with a fill, and a value
 * text. CreateSlider builds the objects, then gives the fill and the value text to a SliderDrag on
 * the track. That component clamps and rounds each value, sets the fill's right anchor to the
 * value's fraction of the range, and reports each change. The sprite is cached in a static field,
 * so every call after the first returns the same instance.
 */
using System;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>Small asset-free widgets shared by the panels.</summary>
    public static class UIWidgets
    {
        /// <summary>
        /// The radius is also the 9-slice border in sprite pixels, so corners keep this size
        /// however the Image is stretched.
        /// </summary>
        private const int ROUNDED_SIZE = 32;
        private const int ROUNDED_RADIUS = 12;

        /// <summary>
        /// Null until the first GetRoundedSprite call; shared by every caller after that.
        /// </summary>
        private static Sprite _rounded;

        /// <summary>A black outline around the glyphs, so light text reads over any picture.</summary>
        public static void ApplyBlackTextStroke(TMP_Text tmp, float dilate)
        {
            // A null text is left alone. A dilate of 2 gives an outline width of 0.4, and any
            // dilate of 5 or more caps at 1.
            if (tmp == null) return;
            // TMP's outline width is a fraction of the glyph's distance field, 0..1.
            tmp.outlineWidth = Mathf.Clamp01(dilate * 0.2f);
            tmp.outlineColor = new Color32(0, 0, 0, 255);
        }

        /// <summary>
        /// A white rounded rectangle with a 9-slice border, made once and shared, so an Image of
        /// type Sliced keeps its corners at any size.
        /// </summary>
        public static Sprite GetRoundedSprite()
        {
            if (_rounded != null) return _rounded;
            var tex = new Texture2D(ROUNDED_SIZE, ROUNDED_SIZE, TextureFormat.RGBA32, false);
            var pixels = new Color32[ROUNDED_SIZE * ROUNDED_SIZE];
            // Centre coordinate of the far corner circles: 32 - 1 - 12 = 19. The near centres sit
            // at 12, so for x from 12 to 19, dx is 0.
            float inner = ROUNDED_SIZE - 1 - ROUNDED_RADIUS;
            for (int y = 0; y < ROUNDED_SIZE; y++)
            {
                for (int x = 0; x < ROUNDED_SIZE; x++)
                {
                    // Distance from the nearest corner circle's centre; inside the straight edges it is zero.
                    float dx = Mathf.Max(0f, Mathf.Max(ROUNDED_RADIUS - x, x - inner));
                    float dy = Mathf.Max(0f, Mathf.Max(ROUNDED_RADIUS - y, y - inner));
                    // The 0.5 gives a one-pixel soft edge. A pixel exactly 12 from a corner centre
                    // gets alpha 0.5, one 11.5 or closer is opaque, and one 12.5 or farther is
                    // clear. Corner pixel (0,0) is about 16.97 away, so its alpha is 0.
                    float alpha = Mathf.Clamp01(ROUNDED_RADIUS - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    pixels[y * ROUNDED_SIZE + x] = Palette.WhiteAlpha(alpha);
                }
            }
            tex.SetPixels32(pixels);
            // Uploads the pixel array to the texture; SetPixels32 alone does not make the new
            // pixels show.
            tex.Apply();
            // Centre pivot, 100 pixels per unit, and a full-rect mesh, which keeps the 9-slice
            // border usable.
            _rounded = Sprite.Create(tex, new Rect(0, 0, ROUNDED_SIZE, ROUNDED_SIZE), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(ROUNDED_RADIUS, ROUNDED_RADIUS, ROUNDED_RADIUS, ROUNDED_RADIUS));
            return _rounded;
        }

        /// <summary>
        /// A label, a track with a fill, and the value as text. Pressing or dragging on the track
        /// sets the value, rounded to <paramref name="step"/>; <paramref name="onChanged"/> hears
        /// each new value.
        /// </summary>
        public static GameObject CreateSlider(Transform parent, float min, float max, float startValue, float step,
            TMP_FontAsset font, float leftInset, float initialWidth, Color fillColor, Action<float> onChanged,
            string format, string label, bool useSnapping)
        {
            var root = new GameObject("Slider_" + label, typeof(RectTransform));
            var rootRt = (RectTransform)root.transform;
            rootRt.SetParent(parent, false);
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            // The root fills its parent except for the left inset.
            rootRt.offsetMin = new Vector2(leftInset, 0f);
            rootRt.offsetMax = Vector2.zero;

            // The label takes the left 35%. The value text takes the rest, and the track starts at
            // the same 35% line.
            var labelText = MakeText(rootRt, "Label", label, font, new Vector2(0f, 0f), new Vector2(0.35f, 1f));
            labelText.alignment = TextAlignmentOptions.Left;

            var track = new GameObject("Track", typeof(RectTransform), typeof(Image));
            var trackRt = (RectTransform)track.transform;
            trackRt.SetParent(rootRt, false);
            // Equal x anchors with a left pivot make the track a fixed initialWidth in pixels,
            // starting at the 35% line. Its height is the middle 40% of the root.
            trackRt.anchorMin = new Vector2(0.35f, 0.3f);
            trackRt.anchorMax = new Vector2(0.35f, 0.7f);
            trackRt.pivot = new Vector2(0f, 0.5f);
            trackRt.sizeDelta = new Vector2(initialWidth, 0f);
            track.GetComponent<Image>().color = Palette.WithAlpha(Palette.OffBlack, 0.3f);

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            var fillRt = (RectTransform)fill.transform;
            fillRt.SetParent(trackRt, false);
            fillRt.anchorMin = Vector2.zero;
            // With zero offsets the fill's width follows only its anchorMax.x, which SetValue sets
            // to the value's fraction.
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            var fillImage = fill.GetComponent<Image>();
            fillImage.color = fillColor;
            // The fill ignores raycasts so presses fall through to the track's Image, where
            // SliderDrag receives them.
            fillImage.raycastTarget = false;

            var valueText = MakeText(rootRt, "Value", "", font, new Vector2(0.35f, 0f), new Vector2(1f, 1f));
            valueText.alignment = TextAlignmentOptions.Right;

            var drag = track.AddComponent<SliderDrag>();
            // Init must run before SetValue, which reads its fields. Passing notify false keeps
            // the start value from reaching onChanged.
            drag.Init(min, max, step, useSnapping, format, fillRt, valueText, onChanged);
            drag.SetValue(startValue, false);
            return root;
        }

        /// <summary>
        /// Text stretched over an anchor band at size 16. It ignores raycasts so it never takes the
        /// slider's presses.
        /// </summary>
        private static TextMeshProUGUI MakeText(RectTransform parent, string name, string text, TMP_FontAsset font,
            Vector2 anchorMin, Vector2 anchorMax)
        {
            var tmp = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var rt = tmp.rectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = 16f;
            tmp.color = Palette.OffBlack;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>Turns presses and drags on a slider's track into values.</summary>
        private class SliderDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            private float _min, _max, _step;
            private bool _snap;
            private string _format;
            private RectTransform _fill;
            private TextMeshProUGUI _valueText;
            private Action<float> _onChanged;
            /// <summary>
            /// The last clamped and rounded value; SetFromPointer compares new pointer values
            /// against it.
            /// </summary>
            private float _value;

            public void Init(float min, float max, float step, bool snap, string format, RectTransform fill,
                TextMeshProUGUI valueText, Action<float> onChanged)
            {
                _min = min; _max = max; _step = step; _snap = snap; _format = format;
                _fill = fill; _valueText = valueText; _onChanged = onChanged;
            }

            public void SetValue(float value, bool notify)
            {
                // The value is clamped before rounding. With min 0, max 10 and step 0.5, an input
                // of 3.3 gives round(6.6) = 7, so 3.5. With snapping, 3.3 gives 3 and the step is
                // not used.
                value = Mathf.Clamp(value, _min, _max);
                // Snapping rounds to whole numbers; otherwise the value keeps to the step.
                if (_snap) value = Mathf.Round(value);
                else if (_step > 0f) value = _min + Mathf.Round((value - _min) / _step) * _step;
                _value = value;
                // If min equals max, t is 0, which avoids dividing by zero. A value of 3.5 over
                // 0..10 gives 0.35.
                float t = Mathf.Approximately(_max, _min) ? 0f : (value - _min) / (_max - _min);
                _fill.anchorMax = new Vector2(t, 1f);
                _valueText.text = value.ToString(_format);
                if (notify) _onChanged?.Invoke(value);
            }

            public void OnPointerDown(PointerEventData eventData) => SetFromPointer(eventData);

            public void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);

            private void SetFromPointer(PointerEventData eventData)
            {
                var rt = (RectTransform)transform;
                // Converts the pointer's screen position into the track's local space using the
                // press camera. If the conversion fails, the event is ignored.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
                // Measured from the rect's left edge and clamped, so a drag past either end holds
                // min or max. On a 200-wide track, a local x 50 past xMin gives t = 0.25.
                float t = Mathf.Clamp01((local.x - rt.rect.xMin) / rt.rect.width);
                float value = _min + t * (_max - _min);
                // Equal values skip SetValue, so onChanged is not called for them.
                if (!Mathf.Approximately(value, _value)) SetValue(value, true);
            }
        }
    }
}
