using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// A four-corner quad.
    ///
    /// Each corner sits at its own corner of the rect, plus its own offset in
    /// points, so moving the offsets skews the shape and the edges between
    /// them ride along.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    [RequireComponent(typeof(RectTransform))]
    public class Cutout : MaskableGraphic
    {
        public Vector2 cornerOffsetBL;
        public Vector2 cornerOffsetBR;
        public Vector2 cornerOffsetTL;
        public Vector2 cornerOffsetTR;

        public void SetCorners(Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr)
        {
            cornerOffsetBL = bl;
            cornerOffsetBR = br;
            cornerOffsetTL = tl;
            cornerOffsetTR = tr;
            // Changing the public fields directly does not redraw; this call marks the mesh for
            // rebuilding.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            var r = rectTransform.rect;
            // Offsets are in the rect's local points and added to the matching rect corner, so a
            // zero offset leaves that corner on the rect.
            Vector2 bl = new Vector2(r.xMin, r.yMin) + cornerOffsetBL;
            Vector2 br = new Vector2(r.xMax, r.yMin) + cornerOffsetBR;
            Vector2 tl = new Vector2(r.xMin, r.yMax) + cornerOffsetTL;
            Vector2 tr = new Vector2(r.xMax, r.yMax) + cornerOffsetTR;

            UIVertex v = UIVertex.simpleVert;
            v.color = color;

            // Vertices go round in the order bl, br, tr, tl; the triangle indices below depend on
            // this order.
            v.position = bl; vh.AddVert(v);
            v.position = br; vh.AddVert(v);
            v.position = tr; vh.AddVert(v);
            v.position = tl; vh.AddVert(v);

            // Two triangles sharing the bl–tr diagonal cover the quad; a heavily skewed,
            // non-convex shape folds along that diagonal.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(0, 2, 3);
        }
    }
}
