using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Grid;

namespace MiroRo.Input
{
    /// <summary>
    /// Shift-drag rectangle selection on the map. The selection while dragging is the selection
    /// held when the drag began plus every card the rectangle touches; a dashed outline shows the
    /// rectangle until the drag ends.
    /// </summary>
    public class MarqueeController
    {
        private const float DASH_LENGTH = 0.18f;
        private const float DASH_GAP = 0.12f;
        private const float LINE_WIDTH = 0.04f;
        /// <summary>In front of the cards (the camera looks along +z).</summary>
        private const float OUTLINE_Z = -0.05f;

        private StoryRegistry registry;
        private CardManager cardManager;

        private Vector2 _start;
        private HashSet<string> _baseSelection = new HashSet<string>();
        private GameObject _outline;
        private Mesh _outlineMesh;

        public MarqueeController(StoryRegistry registry, CardManager cardManager)
        {
            this.registry = registry;
            this.cardManager = cardManager;
        }

        public void RefreshDependencies(StoryRegistry registry, CardManager cardManager)
        {
            this.registry = registry;
            this.cardManager = cardManager;
        }

        /// <summary>Begins a marquee at a data point, adding to <paramref name="baseSelection"/>.</summary>
        public void Start(Vector2 dataPos, HashSet<string> baseSelection)
        {
            _start = dataPos;
            // A copy: the caller keeps changing its own set while the drag runs.
            _baseSelection = baseSelection != null ? new HashSet<string>(baseSelection) : new HashSet<string>();
            DrawOutline(dataPos);
        }

        /// <summary>The selection for the rectangle from the start to <paramref name="dataPos"/>.</summary>
        public HashSet<string> Update(Vector2 dataPos)
        {
            DrawOutline(dataPos);
            return Collect(dataPos);
        }

        /// <summary>The final selection; the outline goes away.</summary>
        public HashSet<string> Finalize(Vector2 dataPos)
        {
            HashSet<string> result = Collect(dataPos);
            if (_outline != null) Object.Destroy(_outline);
            _outline = null;
            _outlineMesh = null;
            return result;
        }

        private HashSet<string> Collect(Vector2 dataPos)
        {
            var result = new HashSet<string>(_baseSelection);
            if (registry == null) return result;
            Vector2 min = Vector2.Min(_start, dataPos);
            Vector2 max = Vector2.Max(_start, dataPos);
            foreach (Element el in registry.GetAllElements())
            {
                // Forks are not cards; their cases are selected instead.
                if (el.IsFork) continue;
                Vector2 size = cardManager != null ? cardManager.GetElementSize(el.id) : new Vector2(1f, 0.7f);
                // A card's height runs along data x, its width along data y.
                float hx = size.y * 0.5f, hy = size.x * 0.5f;
                Vector2 p = el.position;
                if (p.x + hx < min.x || p.x - hx > max.x || p.y + hy < min.y || p.y - hy > max.y) continue;
                result.Add(el.id);
            }
            return result;
        }

        private void DrawOutline(Vector2 dataPos)
        {
            if (_outline == null)
            {
                _outline = new GameObject("Marquee");
                _outlineMesh = new Mesh();
                _outlineMesh.MarkDynamic();
                _outline.AddComponent<MeshFilter>().sharedMesh = _outlineMesh;
                var mat = new Material(Shader.Find("Unlit/Color"));
                mat.color = Palette.Selection.Standard;
                mat.renderQueue = 3200;
                _outline.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            Vector2 center = (_start + dataPos) * 0.5f;
            Vector2 extents = new Vector2(Mathf.Abs(dataPos.x - _start.x), Mathf.Abs(dataPos.y - _start.y)) * 0.5f;
            MeshBuilder.AppendDashedRect(verts, tris, center, extents, DASH_LENGTH, DASH_GAP, LINE_WIDTH, OUTLINE_Z);
            _outlineMesh.Clear();
            if (verts.Count == 0) return;
            _outlineMesh.SetVertices(verts);
            _outlineMesh.SetTriangles(tris, 0);
            _outlineMesh.RecalculateBounds();
        }
    }
}
