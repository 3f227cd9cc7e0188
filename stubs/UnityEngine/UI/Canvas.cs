// Stand-in for Unity's Canvas, CanvasGroup, CanvasScaler and the per-frame canvas update: a root screen-space canvas covers the screen, so UI world points are screen points. Part of the engine stand-in (see README).
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    /// <summary>
    /// A root canvas that is not world-space gets a RectTransform of Screen size ÷ scale factor,
    /// scaled by the factor and centred on the screen, so its world corners are (0,0) and
    /// (Screen.width, Screen.height). Screen-space-camera canvases are kept on the screen the same
    /// way (the stand-in does not place them in front of their camera).
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static int _created;

        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;

        /// <summary>Breaks ties between canvases of equal sorting order: the later one draws on top.</summary>
        internal readonly int CreationOrder = _created++;

        internal float ScaleFactorValue = 1f;

        public RenderMode renderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                CanvasUpdate.FitRoot(this);
            }
        }

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;

        /// <summary>The root canvas's scale (from its CanvasScaler, else 1).</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = RootCanvas;
                return root != null ? root.ScaleFactorValue : ScaleFactorValue;
            }
        }

        internal bool IsRoot => Of(transform.parent) == null;

        internal Canvas RootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas c = Of(transform.parent); c != null; c = Of(c.transform.parent)) root = c;
                return root;
            }
        }

        /// <summary>The canvas whose sortingOrder this one draws with: itself when root or overriding.</summary>
        internal Canvas SortingCanvas
        {
            get
            {
                Canvas c = this;
                while (!c.overrideSorting)
                {
                    Canvas up = Of(c.transform.parent);
                    if (up == null) break;
                    c = up;
                }
                return c;
            }
        }

        /// <summary>Brings every canvas up to date now: root rects, layout and dirty meshes.</summary>
        public static void ForceUpdateCanvases() => CanvasUpdate.Perform();

        /// <summary>The nearest enabled Canvas on <paramref name="t"/> or its parents.</summary>
        internal static Canvas Of(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled) return c;
            }
            return null;
        }

        private void OnEnable() => CanvasUpdate.FitRoot(this);
    }

    /// <summary>Fades and blocks a subtree; only the values are kept, raycasts and Selectables read them.</summary>
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        bool ICanvasRaycastFilter.IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2,
        }

        private ScaleMode _uiScaleMode = ScaleMode.ConstantPixelSize;
        private Vector2 _referenceResolution = new Vector2(800f, 600f);
        private ScreenMatchMode _screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => _uiScaleMode; set { _uiScaleMode = value; Refit(); } }
        public Vector2 referenceResolution { get => _referenceResolution; set { _referenceResolution = value; Refit(); } }
        public ScreenMatchMode screenMatchMode { get => _screenMatchMode; set { _screenMatchMode = value; Refit(); } }

        /// <summary>The scale for the current screen; match-width-or-height uses width (match 0).</summary>
        internal float Scale
        {
            get
            {
                if (_uiScaleMode != ScaleMode.ScaleWithScreenSize || _referenceResolution.x <= 0f || _referenceResolution.y <= 0f) return 1f;
                float w = Screen.width / _referenceResolution.x;
                float h = Screen.height / _referenceResolution.y;
                switch (_screenMatchMode)
                {
                    case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                    case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                    default: return w;
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Refit();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Refit();
        }

        private void Refit() => CanvasUpdate.FitRoot(GetComponent<Canvas>());
    }

    /// <summary>
    /// The work Unity does before rendering each frame: root canvases sized to the screen, layout
    /// rebuilt, and OnPopulateMesh run on graphics whose vertices are dirty.
    /// </summary>
    internal static class CanvasUpdate
    {
        private static int _lastFrame = -1;

        internal static void ResetStatics()
        {
            _lastFrame = -1;
            Graphic.Enabled.Clear();
            LayoutRebuilder.Controllers.Clear();
        }

        internal static void PerformIfNewFrame()
        {
            int frame = Time.frameCount;
            if (frame == _lastFrame) return;
            _lastFrame = frame;
            Perform();
        }

        internal static void Perform()
        {
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>()) FitRoot(c);
            LayoutRebuilder.RebuildAllRoots();

            Graphic.Enabled.RemoveWhere(g => g == null);
            var dirty = new List<Graphic>();
            foreach (Graphic g in Graphic.Enabled)
            {
                if (g != null && g.VerticesDirty && g.isActiveAndEnabled) dirty.Add(g);
            }
            foreach (Graphic g in dirty)
            {
                try
                {
                    g.RebuildMesh();
                }
                catch (System.Exception e)
                {
                    // One faulty graphic must not stop the others or the frame.
                    Debug.LogError(e.ToString());
                }
            }
        }

        /// <summary>Sizes a root screen-space canvas to the screen at its scaler's scale.</summary>
        internal static void FitRoot(Canvas c)
        {
            if (c == null || !c.enabled || !c.IsRoot) return;
            if (c.renderMode == RenderMode.WorldSpace)
            {
                c.ScaleFactorValue = 1f;
                return;
            }
            var scaler = c.GetComponent<CanvasScaler>();
            float s = scaler != null && scaler.enabled ? scaler.Scale : 1f;
            c.ScaleFactorValue = s;
            if (!(c.transform is RectTransform rt)) return;

            var size = new Vector2(Screen.width / s, Screen.height / s);
            var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            var scale = new Vector3(s, s, s);
            // Only changed values are written, so an unchanged canvas is left untouched each frame.
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            if (rt.localScale != scale) rt.localScale = scale;
            if (rt.position != centre) rt.position = centre;
        }
    }
}
