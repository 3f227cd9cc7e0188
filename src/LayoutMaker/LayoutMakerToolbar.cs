using MiroRo.Core;
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.LayoutMaker
{
    /// <summary>
    /// The Layout Maker's brush state: the colour new and recoloured frames take, and the tool in
    /// hand. The swatch strip is its face; it is dimmed while the cursor is on anything but a
    /// frame that can still be drawn.
    /// </summary>
    public class LayoutMakerToolbar : MonoBehaviour
    {
        private const float DIMMED_ALPHA = 0.35f;

        public static LayoutMakerToolbar Instance { get; private set; }

        private CanvasGroup _group;
        private Color _selectedColor;
        private int _tool;
        private ElementType _elementType;
        private bool _dimmed;

        /// <summary>The brush colour; starts on the first brush, as frames parked without a toolbar do.</summary>
        public Color SelectedColor => _selectedColor;

        public static LayoutMakerToolbar Create(Transform parent)
        {
            var go = new GameObject("LayoutMakerToolbar");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            var toolbar = go.AddComponent<LayoutMakerToolbar>();
            toolbar._group = go.AddComponent<CanvasGroup>();
            return toolbar;
        }

        private void Awake()
        {
            Instance = this;
            _selectedColor = Palette.Brush.All[0].Item2;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Sets the colour without any other side effect (the caller recolours what it must).</summary>
        public void SetColorDirect(Color color)
        {
            _selectedColor = color;
        }

        /// <summary>Picks the tool in hand; 0 is the plain pointer.</summary>
        public void SetTool(int tool)
        {
            if (_tool == tool) return;
            _tool = tool;
            Debug.Log("[LayoutMakerToolbar] tool " + tool);
        }

        public void SetElementType(ElementType type)
        {
            _elementType = type;
            Apply();
        }

        /// <summary>Dims the toolbar when there is nothing to draw (the frame already has art).</summary>
        public void SetDimmed(bool dimmed)
        {
            _dimmed = dimmed;
            Apply();
        }

        private void Apply()
        {
            if (_group == null) return;
            // Only an undimmed frame takes brush input; everything else reads as greyed out.
            bool live = _elementType == ElementType.Frame && !_dimmed;
            _group.alpha = live ? 1f : DIMMED_ALPHA;
            _group.interactable = live;
        }
    }
}
