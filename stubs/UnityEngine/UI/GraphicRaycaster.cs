// Stand-in for Unity's GraphicRaycaster: finds the graphics of its canvas under a screen point, topmost first. Part of the engine stand-in (see README).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A graphic is hit when it is active, a raycast target, on a canvas that has an enabled
    /// GraphicRaycaster (its nearest canvas, as in Unity: a nested canvas needs its own), its rect
    /// (less raycastPadding) holds the point, and every ICanvasRaycastFilter on it and its parents
    /// (CanvasGroup.blocksRaycasts, RectMask2D, custom filters) lets the point through. Hits are
    /// ordered topmost first: screen-space before world-space, higher sorting order first, then
    /// later in the hierarchy's draw order first.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
        private static readonly HashSet<GraphicRaycaster> _enabled = new HashSet<GraphicRaycaster>();
        private static readonly Vector3[] _corners = new Vector3[4];

        protected override void OnEnable()
        {
            base.OnEnable();
            _enabled.Add(this);
        }

        protected override void OnDisable()
        {
            _enabled.Remove(this);
            base.OnDisable();
        }

        private struct Hit
        {
            public Graphic Graphic;
            public Camera Camera;
            public bool Overlay;
            public int Order;
            public int Created;
            public List<int> Path;
        }

        internal static void ResetStatics() => _enabled.Clear();

        internal static void RaycastAllCanvases(Vector2 sp, List<RaycastResult> results)
        {
            _enabled.RemoveWhere(r => r == null);
            var canvases = new HashSet<Canvas>();
            foreach (GraphicRaycaster r in _enabled)
            {
                if (!r.isActiveAndEnabled) continue;
                Canvas c = r.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) canvases.Add(c);
            }
            if (canvases.Count == 0) return;

            var hits = new List<Hit>();
            // Graphics share parents, so each transform's canvas is looked up once per raycast.
            var canvasOf = new Dictionary<Transform, Canvas>();
            foreach (Graphic g in Graphic.Enabled)
            {
                if (g == null || !g.raycastTarget || !g.isActiveAndEnabled || g.canvasRenderer.cull) continue;
                Canvas canvas = CanvasOf(g.transform, canvasOf);
                if (canvas == null || !canvases.Contains(canvas)) continue;
                Canvas root = canvas.RootCanvas;
                bool overlay = root.renderMode != RenderMode.WorldSpace;
                Camera cam = overlay ? null : (root.worldCamera != null ? root.worldCamera : Camera.main);
                if (!Contains(g, sp, cam) || !PassesFilters(g, sp, cam)) continue;
                Canvas sorting = canvas.SortingCanvas;
                hits.Add(new Hit
                {
                    Graphic = g,
                    Camera = cam,
                    Overlay = overlay,
                    Order = sorting.sortingOrder,
                    Created = sorting.CreationOrder,
                    Path = DrawPath(g.transform),
                });
            }

            hits.Sort(CompareTopmostFirst);
            foreach (Hit h in hits) results.Add(new RaycastResult { gameObject = h.Graphic.gameObject, EventCamera = h.Camera });
        }

        private static Canvas CanvasOf(Transform t, Dictionary<Transform, Canvas> memo)
        {
            if (t == null) return null;
            if (memo.TryGetValue(t, out Canvas found)) return found;
            Canvas own = t.GetComponent<Canvas>();
            found = own != null && own.enabled ? own : CanvasOf(t.parent, memo);
            memo[t] = found;
            return found;
        }

        private static int CompareTopmostFirst(Hit a, Hit b)
        {
            if (a.Overlay != b.Overlay) return a.Overlay ? -1 : 1;
            if (a.Order != b.Order) return b.Order.CompareTo(a.Order);
            // Later in draw order (deeper or further down the siblings) is on top.
            int n = Mathf.Min(a.Path.Count, b.Path.Count);
            for (int i = 0; i < n; i++)
            {
                if (a.Path[i] != b.Path[i]) return b.Path[i].CompareTo(a.Path[i]);
            }
            if (a.Path.Count != b.Path.Count) return b.Path.Count.CompareTo(a.Path.Count);
            return b.Created.CompareTo(a.Created);
        }

        /// <summary>Sibling indices from the scene root down to <paramref name="t"/>: the draw order of a pre-order walk.</summary>
        private static List<int> DrawPath(Transform t)
        {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Add(t.GetSiblingIndex());
            path.Reverse();
            return path;
        }

        /// <summary>Point-in-quad on the rect's screen corners, with raycastPadding taken off in local units.</summary>
        private static bool Contains(Graphic g, Vector2 sp, Camera cam)
        {
            RectTransform rt = g.rectTransform;
            if (rt == null) return false;
            rt.GetWorldCorners(_corners);
            if (cam != null)
            {
                for (int i = 0; i < 4; i++) _corners[i] = cam.WorldToScreenPoint(_corners[i]);
            }
            Vector2 origin = _corners[0];
            Vector2 up = (Vector2)_corners[1] - origin;
            Vector2 right = (Vector2)_corners[3] - origin;
            float w2 = right.sqrMagnitude;
            float h2 = up.sqrMagnitude;
            if (w2 <= 0f || h2 <= 0f) return false;
            Vector2 d = sp - origin;
            Rect r = rt.rect;
            float x = Vector2.Dot(d, right) / w2 * r.width;
            float y = Vector2.Dot(d, up) / h2 * r.height;
            Vector4 pad = g.raycastPadding;
            return x >= pad.x && x <= r.width - pad.z && y >= pad.y && y <= r.height - pad.w;
        }

        /// <summary>Asks every raycast filter on the graphic and its parents, up to an override-sorting canvas.</summary>
        private static bool PassesFilters(Graphic g, Vector2 sp, Camera cam)
        {
            for (Transform t = g.transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is Canvas canvas && canvas.overrideSorting) stop = true;
                    if (!(c is ICanvasRaycastFilter filter)) continue;
                    // A disabled CanvasGroup has no say, as in Unity.
                    if (c is CanvasGroup group && !group.enabled) continue;
                    if (!filter.IsRaycastLocationValid(sp, cam)) return false;
                }
                if (stop) break;
            }
            return true;
        }
    }
}
