using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// A thick open line through points in the graphic's local space, one quad per segment.
    /// </summary>
    public class Polyline : MaskableGraphic
    {
        private readonly List<Vector2> _points = new List<Vector2>();
        private float _thickness = 1f;

        public void SetPoints(List<Vector2> points, float thickness)
        {
            _points.Clear();
            if (points != null) _points.AddRange(points);
            _thickness = thickness;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float half = _thickness * 0.5f;
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                Vector2 a = _points[i];
                Vector2 b = _points[i + 1];
                Vector2 dir = b - a;
                // A zero-length segment has no direction to widen across; it adds nothing.
                if (dir.sqrMagnitude < 1e-8f) continue;
                Vector2 n = new Vector2(-dir.y, dir.x).normalized * half;
                // Segments overlap by half the thickness at each end so joints show no gap.
                Vector2 ext = dir.normalized * half;
                int start = vh.currentVertCount;
                v.position = a - ext - n; vh.AddVert(v);
                v.position = a - ext + n; vh.AddVert(v);
                v.position = b + ext + n; vh.AddVert(v);
                v.position = b + ext - n; vh.AddVert(v);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}
