// Stand-in for Unity's uGUI Graphic and MaskableGraphic: a coloured, raycastable rect on a canvas whose mesh is rebuilt when dirty (and never drawn). Part of the engine stand-in (see README).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        /// <summary>Every enabled graphic; raycasts and the per-frame mesh rebuild walk this set.</summary>
        internal static readonly HashSet<Graphic> Enabled = new HashSet<Graphic>();

        private Color _color = Color.white;
        private bool _raycastTarget = true;
        private Material _material;
        private CanvasRenderer _canvasRenderer;

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color == value) return;
                _color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => _raycastTarget;
            set => _raycastTarget = value;
        }

        /// <summary>Insets of the raycast area from the rect: left, bottom, right, top (negative grows it).</summary>
        public Vector4 raycastPadding { get; set; }

        public virtual Material material
        {
            get => _material;
            set
            {
                _material = value;
                SetMaterialDirty();
            }
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest Canvas in this object or its parents.</summary>
        public Canvas canvas => Canvas.Of(transform);

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null)
                {
                    _canvasRenderer = GetComponent<CanvasRenderer>();
                    if (_canvasRenderer == null) _canvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return _canvasRenderer;
            }
        }

        /// <summary>The mesh last built by OnPopulateMesh (kept so tests and tools can read it).</summary>
        internal VertexHelper LastMesh { get; private set; }

        internal bool VerticesDirty { get; private set; } = true;

        protected override void OnEnable()
        {
            base.OnEnable();
            Enabled.Add(this);
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            Enabled.Remove(this);
            base.OnDisable();
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            VerticesDirty = true;
        }

        public virtual void SetMaterialDirty()
        {
        }

        /// <summary>Layout is redone for every layout root each frame, so nothing needs marking.</summary>
        public virtual void SetLayoutDirty()
        {
        }

        /// <summary>The rect in local space (the stand-in has no pixel snapping).</summary>
        public Rect GetPixelAdjustedRect()
        {
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect : default;
        }

        /// <summary>Default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            v.position = new Vector3(r.xMin, r.yMin, 0f); vh.AddVert(v);
            v.position = new Vector3(r.xMin, r.yMax, 0f); vh.AddVert(v);
            v.position = new Vector3(r.xMax, r.yMax, 0f); vh.AddVert(v);
            v.position = new Vector3(r.xMax, r.yMin, 0f); vh.AddVert(v);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Runs OnPopulateMesh into a fresh VertexHelper, as Unity's graphic rebuild does.</summary>
        internal void RebuildMesh()
        {
            VerticesDirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            LastMesh = vh;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>The vertices and triangle indices a graphic emits.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _vertices.Count;

        internal IReadOnlyList<UIVertex> Vertices => _vertices;
        internal IReadOnlyList<int> Indices => _indices;

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v) => _vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }
    }
}

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;

        public static readonly UIVertex simpleVert = new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255) };
    }

    /// <summary>Implemented by components that decide whether a raycast at a screen point hits.</summary>
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>Holder for the renderer state of a UI graphic; the stand-in draws nothing.</summary>
    public sealed class CanvasRenderer : Component
    {
        /// <summary>True when a RectMask2D hides the graphic entirely.</summary>
        public bool cull { get; set; }
    }
}
