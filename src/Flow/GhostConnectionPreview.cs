using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Grid;

namespace MiroRo.Flow
{
    /// <summary>
    /// While an element is being placed, draws the links it would get at the spot under the
    /// cursor as thin translucent connectors, so the writer sees where it joins the flow.
    /// </summary>
    public class GhostConnectionPreview : MonoBehaviour
    {
        public static GhostConnectionPreview Instance { get; private set; }

        private const float WIDTH = 0.05f;
        private const float DEPTH = -0.02f;
        private const float ALPHA = 0.55f;

        private Mesh _mesh;
        private MeshRenderer _renderer;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            _mesh = new Mesh();
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            var mat = new Material(Shader.Find("Sprites/Default"));
            mat.color = Palette.WithAlpha(Palette.OffBlack, ALPHA);
            mat.renderQueue = 3150;
            _renderer.sharedMaterial = mat;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Shows the links of <paramref name="probe"/>; a null probe or no links hides the
        /// preview.
        /// </summary>
        public void ShowFor(Element probe, List<Connection> connections)
        {
            _mesh.Clear();
            StoryRegistry registry = StoryRegistry.Instance;
            CardManager cards = CardManager.Instance;
            if (probe == null || connections == null || connections.Count == 0 || registry == null || cards == null)
                return;

            var lookup = new Dictionary<string, Element> { [probe.id] = probe };
            foreach (Connection c in connections)
            {
                string other = c.fromElementId == probe.id ? c.toElementId : c.fromElementId;
                Element el = registry.GetElement(other);
                if (el != null) lookup[other] = el;
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // The probe is not registered, so its offsets are those of its type's card.
            System.Func<string, float> exit = id => id == probe.id ? cards.CardHeight * 0.5f : cards.GetFlowExitOffset(id);
            System.Func<string, float> entry = id => id == probe.id ? cards.CardHeight * 0.5f : cards.GetFlowEntryOffset(id);
            foreach (Connection c in connections)
            {
                var (start, end) = ConnectionResolver.GetConnectionEndpoints(c, lookup, exit, entry);
                if (start == Vector2.zero && end == Vector2.zero) continue;
                MeshBuilder.AppendRibbon(verts, tris, MeshBuilder.ConnectorCurve(start, end), WIDTH, DEPTH);
            }
            if (verts.Count == 0) return;
            _mesh.SetVertices(verts);
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }
    }
}
