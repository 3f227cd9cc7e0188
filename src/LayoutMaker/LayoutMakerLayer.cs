using System.Collections.Generic;
using MiroRo.Data;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.LayoutMaker
{
    /// <summary>
    /// The content of one path element on the page preview: its sketch canvas, its art and its
    /// bubbles, fading together. It fills the viewport, so normalized positions read the same
    /// inside it as on the viewport.
    /// </summary>
    public class LayoutMakerLayer : MonoBehaviour
    {
        private readonly List<LayoutMakerDialogueBubble> _bubbles = new List<LayoutMakerDialogueBubble>();
        private CanvasGroup _group;
        private RawImage _elementArt;

        public string ElementId { get; private set; }
        public ElementType ElementType { get; private set; }
        public FrameSketchCanvas SketchCanvas { get; private set; }
        public IReadOnlyList<LayoutMakerDialogueBubble> Bubbles => _bubbles;

        public static LayoutMakerLayer Create(RectTransform viewport, string elementId, ElementType type)
        {
            var go = new GameObject("Layer_" + type + "_" + elementId);
            go.transform.SetParent(viewport, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var layer = go.AddComponent<LayoutMakerLayer>();
            layer._group = go.AddComponent<CanvasGroup>();
            layer.ElementId = elementId;
            layer.ElementType = type;
            return layer;
        }

        /// <summary>
        /// Takes the bubble into the layer, or onto <paramref name="parent"/> (a shared overlay)
        /// when given; a bubble kept outside still fades with the layer through SetOpacity.
        /// </summary>
        public void AddBubble(LayoutMakerDialogueBubble bubble, RectTransform parent = null)
        {
            if (bubble == null) return;
            bubble.transform.SetParent(parent != null ? parent : transform, false);
            _bubbles.Add(bubble);
        }

        public void SetSketchCanvas(FrameSketchCanvas canvas)
        {
            SketchCanvas = canvas;
            if (canvas == null) return;
            // Inside the layer the canvas is ordered and faded with it; first, so the layer's
            // art and bubbles sit over the drawing.
            canvas.transform.SetParent(transform, false);
            canvas.transform.SetAsFirstSibling();
        }

        public void SetSketchInteractive(bool interactive)
        {
            if (SketchCanvas != null) SketchCanvas.SetInteractive(interactive);
        }

        /// <summary>Places the element's art stretched over the whole layer, under its bubbles.</summary>
        public void SetElementArt(RawImage image)
        {
            if (_elementArt != null && _elementArt != image) Destroy(_elementArt.gameObject);
            _elementArt = image;
            if (image == null) return;
            RectTransform rt = image.rectTransform;
            rt.SetParent(transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.SetSiblingIndex(SketchCanvas != null ? 1 : 0);
        }

        public void SetOpacity(float alpha)
        {
            if (_group != null) _group.alpha = alpha;
            foreach (LayoutMakerDialogueBubble bubble in _bubbles)
            {
                // Bubbles inside the layer already fade through its group; setting them too
                // would square their alpha.
                if (bubble != null && bubble.transform.parent != transform) bubble.SetOpacity(alpha);
            }
        }

        /// <summary>
        /// Destroys what lives outside the layer (bubbles on the overlay) and saves the sketch,
        /// so destroying the layer afterwards loses nothing.
        /// </summary>
        public void ClearContent()
        {
            foreach (LayoutMakerDialogueBubble bubble in _bubbles)
            {
                if (bubble != null && bubble.transform.parent != transform) Destroy(bubble.gameObject);
            }
            _bubbles.Clear();
            // A retiring layer is destroyed without passing SaveDirtySketchCanvases, so its
            // drawing is written here.
            if (SketchCanvas != null && SketchCanvas.IsDirty) SketchCanvas.SaveToDisk();
            if (SketchCanvas != null && SketchCanvas.transform.parent != transform) Destroy(SketchCanvas.gameObject);
            SketchCanvas = null;
        }
    }
}
