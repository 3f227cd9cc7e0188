// Stand-in for Unity's RectTransform and RectTransformUtility: anchored rects computed from the parent rect, and screen-point hit tests. Part of the engine stand-in (see README).
namespace UnityEngine
{
    /// <summary>
    /// Stores anchors, pivot, sizeDelta and anchoredPosition as Unity does; localPosition is derived
    /// from them and the parent's rect, so a child follows when its parent is resized. A
    /// RectTransform whose parent is not one (or which has none) sees a zero-size parent rect at
    /// the origin: its rect is its sizeDelta and its anchoredPosition is its localPosition.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchoredPosition;
        private float _z;

        internal RectTransform() { }

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }

        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }

        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y);
            set
            {
                Vector2 max = offsetMax;
                _sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                _anchoredPosition = new Vector2(value.x + _sizeDelta.x * _pivot.x, value.y + _sizeDelta.y * _pivot.y);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y));
            set
            {
                Vector2 min = offsetMin;
                _sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                _anchoredPosition = new Vector2(min.x + _sizeDelta.x * _pivot.x, min.y + _sizeDelta.y * _pivot.y);
            }
        }

        private Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rect in this transform's own space: the pivot sits at the origin.</summary>
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x;
                float h = p.height * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        /// <summary>The point in the parent's space that anchoredPosition is measured from.</summary>
        private Vector2 AnchorReference()
        {
            Rect p = ParentRect;
            float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x;
            float ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
            return new Vector2(p.x + p.width * ax, p.y + p.height * ay);
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 r = AnchorReference();
                return new Vector3(r.x + _anchoredPosition.x, r.y + _anchoredPosition.y, _z);
            }
            set
            {
                Vector2 r = AnchorReference();
                _anchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
                _z = value.z;
            }
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect p = ParentRect;
            if (axis == Axis.Horizontal)
                _sizeDelta = new Vector2(size - p.width * (_anchorMax.x - _anchorMin.x), _sizeDelta.y);
            else
                _sizeDelta = new Vector2(_sizeDelta.x, size - p.height * (_anchorMax.y - _anchorMin.y));
        }

        /// <summary>Anchors to one parent edge and places the rect <paramref name="inset"/> in from it.</summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            bool far = edge == Edge.Right || edge == Edge.Top;
            float anchor = far ? 1f : 0f;
            float piv = horizontal ? _pivot.x : _pivot.y;
            float pos = far ? -inset - size * (1f - piv) : inset + size * piv;
            if (horizontal)
            {
                _anchorMin = new Vector2(anchor, _anchorMin.y);
                _anchorMax = new Vector2(anchor, _anchorMax.y);
                _sizeDelta = new Vector2(size, _sizeDelta.y);
                _anchoredPosition = new Vector2(pos, _anchoredPosition.y);
            }
            else
            {
                _anchorMin = new Vector2(_anchorMin.x, anchor);
                _anchorMax = new Vector2(_anchorMax.x, anchor);
                _sizeDelta = new Vector2(_sizeDelta.x, size);
                _anchoredPosition = new Vector2(_anchoredPosition.x, pos);
            }
        }
    }

    /// <summary>
    /// Screen-point helpers. With no camera (an overlay canvas) a screen point is the world point
    /// (x, y) seen along +z; with a camera the camera's ray is used. The point is carried onto the
    /// rect's plane, so rotated rects (card flips) hit-test correctly.
    /// </summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // A rect scaled to nothing (a common way to hide UI) has no plane to hit.
            Vector3 scale = rect.lossyScale;
            if (scale.x == 0f || scale.y == 0f) return false;
            Vector3 origin, dir;
            if (cam == null)
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100000f);
                dir = new Vector3(0f, 0f, 1f);
            }
            else
            {
                Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
                origin = ray.origin;
                dir = ray.direction;
            }
            Vector3 normal = rect.rotation * new Vector3(0f, 0f, 1f);
            float denom = Dot(dir, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Dot(rect.position - origin, normal) / denom;
            Vector3 hit = origin + dir * t;
            Vector3 local = rect.InverseTransformPoint(hit);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }

        private static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }
}
