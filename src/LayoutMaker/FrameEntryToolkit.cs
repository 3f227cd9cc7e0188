using UnityEngine;

namespace MiroRo.LayoutMaker
{
    /// <summary>
    /// The frame tools in the Illustrator's details box. It takes the box's free slot and offers
    /// a palette slot in it for the brush swatches; it shows only while the cursor is on a frame.
    /// </summary>
    public class FrameEntryToolkit
    {
        /// <summary>The screen slot, in canvas anchors, that the details box and the toolkit share:
        /// right of the phone, above the timeline band.</summary>
        public static readonly Vector2 SlotMin = new Vector2(0.795f, 0.33f);
        public static readonly Vector2 SlotMax = new Vector2(0.985f, 0.9f);

        private readonly GameObject _root;
        private readonly CanvasGroup _group;

        /// <summary>Where the swatches go; null when no slot was given.</summary>
        public RectTransform PaletteSlot { get; private set; }

        public FrameEntryToolkit(RectTransform slot)
        {
            // Without a slot there is nowhere to show tools; the toolkit stays empty.
            if (slot == null) return;
            _root = new GameObject("FrameEntryToolkit");
            _root.transform.SetParent(slot, false);
            var rt = _root.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            _group = _root.AddComponent<CanvasGroup>();

            var palette = new GameObject("PaletteSlot");
            palette.transform.SetParent(_root.transform, false);
            PaletteSlot = palette.AddComponent<RectTransform>();
            PaletteSlot.anchorMin = Vector2.zero;
            PaletteSlot.anchorMax = Vector2.one;
            PaletteSlot.offsetMin = Vector2.zero;
            PaletteSlot.offsetMax = Vector2.zero;
            _root.SetActive(false);
        }

        /// <summary>Shows the tools for <paramref name="frameId"/> at <paramref name="alpha"/>; null hides them.</summary>
        public void Show(string frameId, float alpha)
        {
            if (_root == null) return;
            bool on = !string.IsNullOrEmpty(frameId);
            if (_root.activeSelf != on) _root.SetActive(on);
            if (on) _group.alpha = alpha;
        }

        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
            PaletteSlot = null;
        }
    }
}
