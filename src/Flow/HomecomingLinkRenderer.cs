/*
 * Keeps a throttled list of Homecoming arc links and draws the unjoined ones as dashes in one
 * shared mesh. Every half second of unscaled time, and before and after each click, Rebuild does
 * three things: it asks ConnectionResolver for each Homecoming's arc candidates on its sheet,
 * reads BankManager's map of joined nodes, and records every candidate link with its curve.
 * Unjoined links become dash ribbons through AppendDashes; joined ones are kept only so they can
 * be hit. TryHandleClick tests the stored curves with Hits and flips the first link it finds
 * through BankManager, under an undo checkpoint.
 */
using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Grid;

namespace MiroRo.Flow
{
    /// <summary>
    /// Shows, for every Homecoming on the map, the arc links it could take that are not joined
    /// yet, as dashed connectors. A click on a dashed link joins that element to the Homecoming;
    /// a click on a joined link (drawn solid by ConnectionRenderer) undoes the join.
    /// </summary>
    public class HomecomingLinkRenderer : MonoBehaviour
    {
        public static HomecomingLinkRenderer Instance { get; private set; }

        private const float DASH_WIDTH = 0.05f;
        private const float DASH_LENGTH = 0.15f;
        private const float DEPTH = 0.008f;
        /// <summary>A click within this data distance of a link hits it.</summary>
        private const float HIT_RADIUS = 0.2f;
        private const float REFRESH_SECONDS = 0.5f;

        /// <summary>
        /// Refilled from scratch on every Rebuild. It holds joined and unjoined links alike, in
        /// registry order, and clicks are tested against it.
        /// </summary>
        private readonly List<Link> _links = new List<Link>();
        /// <summary>
        /// One mesh holds every dash; it is marked dynamic because it is cleared and refilled on
        /// each refresh.
        /// </summary>
        private Mesh _mesh;
        private float _nextRefresh;

        private struct Link
        {
            public string sourceId;
            public string homecomingId;
            public bool joined;
            public List<Vector2> curve;
        }

        private void Awake()
        {
            // The first instance to wake becomes Instance; a later duplicate destroys its own
            // GameObject and builds no mesh.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            _mesh = new Mesh();
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mat = new Material(Shader.Find("Unlit/Color"));
            mat.color = Palette.Homecoming.Standard;
            mat.renderQueue = 3100;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the refresh running when the time scale is zero, with at most
            // one rebuild per REFRESH_SECONDS.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + REFRESH_SECONDS;
            Rebuild();
        }

        /// <summary>Recomputes the candidate and joined links and redraws the dashed ones.</summary>
        private void Rebuild()
        {
            // Both are cleared before the singletons are checked, so while any of them is missing
            // or the bank is not initialized, nothing is drawn and no click can hit.
            _links.Clear();
            _mesh.Clear();
            StoryRegistry registry = StoryRegistry.Instance;
            CardManager cards = CardManager.Instance;
            BankManager bm = BankManager.Instance;
            if (registry == null || cards == null || bm == null || !bm.IsInitialized) return;

            // Maps a joined node's id to the id of the Homecoming it is joined to.
            Dictionary<string, string> joined = bm.GetHomecomingLinkMap();
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (Element hc in registry.GetAllElements())
            {
                if (hc.elementType != ElementType.Homecoming || string.IsNullOrEmpty(hc.sheetId)) continue;
                foreach (string nodeId in ConnectionResolver.GetHomecomingArcCandidates(
                    hc, registry.GetElementsOnSheet(hc.sheetId), cards.CardWidth))
                {
                    Element node = registry.GetElement(nodeId);
                    if (node == null) continue;
                    // For a node joined elsewhere, target holds that other Homecoming's id. If
                    // that id no longer names an element, the node is offered here again as an
                    // unjoined candidate.
                    bool isJoined = joined.TryGetValue(nodeId, out string target) && target == hc.id;
                    // A node joined to some other Homecoming is that one's business.
                    if (!isJoined && target != null && registry.GetElement(target) != null) continue;
                    // The connector starts at the node's position, shifted along x by the card's
                    // flow exit offset, and ends at the Homecoming's position.
                    Vector2 start = node.position + new Vector2(cards.GetFlowExitOffset(node.id), 0f);
                    List<Vector2> curve = MeshBuilder.ConnectorCurve(start, hc.position);
                    _links.Add(new Link { sourceId = nodeId, homecomingId = hc.id, joined = isJoined, curve = curve });
                    // Joined links are drawn solid elsewhere, so only unjoined ones add geometry
                    // here.
                    if (!isJoined) AppendDashes(verts, tris, curve);
                }
            }
            // With no dashes the mesh stays as cleared above.
            if (verts.Count == 0) return;
            _mesh.SetVertices(verts);
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }

        /// <summary>Every other stretch of the curve, each about DASH_LENGTH long.</summary>
        private static void AppendDashes(List<Vector3> verts, List<int> tris, List<Vector2> curve)
        {
            // With points 0.06 apart: run reaches 0.18 at point 3, so points 0–3 make a dash;
            // points 4–5 are skipped; at point 6 run passes 0.15 again, drawing turns back on and
            // point 6 starts the next dash.
            var dash = new List<Vector2>();
            float run = 0f;
            bool on = true;
            for (int i = 0; i < curve.Count; i++)
            {
                if (i > 0) run += Vector2.Distance(curve[i - 1], curve[i]);
                if (on) dash.Add(curve[i]);
                if (run < DASH_LENGTH) continue;
                run = 0f;
                // A ribbon needs at least two points; the off stretches add no geometry.
                if (on && dash.Count >= 2) MeshBuilder.AppendRibbon(verts, tris, dash, DASH_WIDTH, DEPTH);
                dash = new List<Vector2>();
                on = !on;
                if (on) dash.Add(curve[i]);
            }
            // The last dash is drawn even when it is shorter than DASH_LENGTH.
            if (on && dash.Count >= 2) MeshBuilder.AppendRibbon(verts, tris, dash, DASH_WIDTH, DEPTH);
        }

        /// <summary>
        /// A click at a data point on a link toggles its join. Returns true when a link was hit.
        /// </summary>
        public bool TryHandleClick(Vector2 dataPos)
        {
            // Rebuilt first, so the hit test sees the current joins rather than a list up to
            // REFRESH_SECONDS old.
            Rebuild();
            foreach (Link link in _links)
            {
                if (!Hits(link.curve, dataPos)) continue;
                BankManager bm = BankManager.Instance;
                // The checkpoint is taken before the change, so an undo returns the link to its
                // earlier state.
                UndoSystem.Instance?.Checkpoint(link.joined ? "unjoin a merge path" : "join a merge path");
                if (link.joined) bm.BreakHomecomingLink(link.sourceId, link.homecomingId);
                else bm.FormalizeHomecomingLink(link.sourceId, link.homecomingId);
                Debug.Log($"[HomecomingLinkRenderer] {(link.joined ? "Unjoined" : "Joined")} {link.sourceId} → {link.homecomingId}");
                StoryRegistry.Instance?.MarkDirty();
                StoryRegistry.Instance?.NotifyChanged();
                // The solid connectors and the dashes are both redrawn at once, so the flipped
                // link shows its new state without waiting for the next refresh.
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
                Rebuild();
                return true;
            }
            return false;
        }

        private static bool Hits(List<Vector2> curve, Vector2 p)
        {
            // Each segment is tested by projecting the click onto it, clamped to its ends. For
            // a=(0,0), b=(1,0): p=(0.5,0.1) gives t=0.5 and distance 0.1, a hit; p=(1.3,0) clamps
            // t to 1 and gives distance 0.3, a miss. A zero-length segment is tested against its
            // start point.
            for (int i = 1; i < curve.Count; i++)
            {
                Vector2 a = curve[i - 1], b = curve[i];
                Vector2 ab = b - a;
                float len2 = ab.sqrMagnitude;
                float t = len2 > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
                if (Vector2.Distance(p, a + ab * t) <= HIT_RADIUS) return true;
            }
            return false;
        }
    }
}
