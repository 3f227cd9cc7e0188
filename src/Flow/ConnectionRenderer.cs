using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Grid;
using MiroRo.Core;
using TMPro;

namespace MiroRo.Flow
{
    /// <summary>
    /// Resolves the flow graph's connections between active elements and draws them as
    /// batched camera-space ribbons: one for base connectors, one for a lit route and one
    /// for severed loop (paradox) edges with their warning labels. Keeps each element's
    /// outgoingConnections in sync with the resolved connections.
    /// </summary>
    public class ConnectionRenderer : MonoBehaviour
    {
        [Header("Connector Appearance")]
        [SerializeField] private Color connectorColor = Palette.OffBlack;
        [SerializeField] private Color dimmedConnectorColor = Palette.DimTextOnDark;

        [Header("Lit route (layoutMaker mode)")]
        [SerializeField] private Color routeConnectorColor = Palette.RouteHighlight;
        [SerializeField] private float routeConnectorWidth = 0.18f;

        [Header("Style")]
        [SerializeField] private float curveStrength = 0.3f;
        [SerializeField] private int curveSegments = 12;
        [SerializeField] private float connectorWidth = 0.08f;

        public static ConnectionRenderer Instance { get; private set; }

        private StoryRegistry registry;
        private CardManager cardManager;

        // All base connectors batch into ONE camera-space ribbon mesh. Created in Start once cardManager/registry are resolved.
        private MeshFilter _meshFilter;
        private MeshRenderer _meshRenderer;
        private Mesh _ribbonMesh;
        private Material connectorMaterial;

        // Lit route: a second ribbon on a child GameObject with its own MeshFilter/MeshRenderer/Material/Mesh,
        // rebuilt inside UpdateConnections.
        private MeshFilter _routeMeshFilter;
        private MeshRenderer _routeMeshRenderer;
        private Mesh _routeRibbonMesh;
        private Material _routeConnectorMaterial;
        private HashSet<string> _litRoutePairs;   // "from|to"

        // Paradox connectors: one batched dashed mesh in the error colour, plus one pooled
        // "Infinite loops not allowed" label per paradox edge.
        private MeshFilter _paradoxMeshFilter;
        private Mesh _paradoxMesh;
        private Material _paradoxMaterial;
        private Transform _paradoxLabelHost;
        private System.Predicate<string> _captureKeepElement;
        public event Action OnGraphChanged;

        /// <summary>
        /// Sets a filter that hides connectors whose endpoints it rejects (null shows all),
        /// then redraws. Only the drawn connectors are filtered; the graph itself is not.
        /// </summary>
        public void SetCaptureFilter(Predicate<string> keep)
        {
            _captureKeepElement = keep;
            UpdateConnections();
        }

        private void Awake()
        {
            // Singleton pattern
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            registry = StoryRegistry.Instance;
            cardManager = CardManager.Instance;

            // Opaque unlit ink line, drawn from a single batched ribbon (MeshBuilder.AppendRibbon).
            connectorMaterial = new Material(Shader.Find("Unlit/Color"));
            connectorMaterial.color = connectorColor;
            connectorMaterial.SetInt("_Cull", 0);
            connectorMaterial.renderQueue = 3100;

            _meshFilter = gameObject.AddComponent<MeshFilter>();
            _meshRenderer = gameObject.AddComponent<MeshRenderer>();
            _meshRenderer.material = connectorMaterial;
            _ribbonMesh = new Mesh();
            _ribbonMesh.MarkDynamic();
            _meshFilter.sharedMesh = _ribbonMesh;

            // Lit-route overlay -- its own child GameObject/MeshFilter/MeshRenderer/Material/Mesh so the lit ribbon
            // keeps its own material while the base ribbon is dimmed.
            GameObject routeOverlay = new GameObject("RouteOverlay");
            routeOverlay.transform.SetParent(transform, false);
            _routeMeshFilter = routeOverlay.AddComponent<MeshFilter>();
            _routeMeshRenderer = routeOverlay.AddComponent<MeshRenderer>();
            _routeConnectorMaterial = new Material(Shader.Find("Unlit/Color"));
            _routeConnectorMaterial.color = routeConnectorColor;
            _routeConnectorMaterial.SetInt("_Cull", 0);
            _routeConnectorMaterial.renderQueue = 3110;   // one notch above the base ribbon (3100)
            _routeMeshRenderer.material = _routeConnectorMaterial;
            _routeRibbonMesh = new Mesh();
            _routeRibbonMesh.MarkDynamic();
            _routeMeshFilter.sharedMesh = _routeRibbonMesh;

            GameObject paradoxOverlay = new GameObject("ParadoxOverlay");
            paradoxOverlay.transform.SetParent(transform, false);
            _paradoxMeshFilter = paradoxOverlay.AddComponent<MeshFilter>();
            MeshRenderer paradoxMeshRenderer = paradoxOverlay.AddComponent<MeshRenderer>();
            _paradoxMaterial = new Material(Shader.Find("Unlit/Color"));
            _paradoxMaterial.color = Palette.Error.Standard;
            _paradoxMaterial.SetInt("_Cull", 0);
            _paradoxMaterial.renderQueue = 3120;
            paradoxMeshRenderer.material = _paradoxMaterial;
            _paradoxMesh = new Mesh();
            _paradoxMesh.MarkDynamic();
            _paradoxMeshFilter.sharedMesh = _paradoxMesh;

            GameObject paradoxLabels = new GameObject("ParadoxLabels");
            paradoxLabels.transform.SetParent(transform, false);
            _paradoxLabelHost = paradoxLabels.transform;
        }

        /// <summary>
        /// Lit-route endpoint pairs ("from|to", one per lit connector), or null to clear. Dims the base
        /// ribbon while a route is lit and forces a recompute on the next LateUpdate.
        /// </summary>
        public void SetLitRoute(HashSet<string> pairs)
        {
            _litRoutePairs = pairs;
            if (connectorMaterial != null)
            {
                connectorMaterial.color = pairs == null ? connectorColor : dimmedConnectorColor;   // whole base ribbon dims in one material-colour change
            }
            // long.MinValue is also the initial value of _lastInputSig. Setting it here guarantees
            // the next LateUpdate sees a mismatch, because the lit pairs are not part of
            // ComputeInputSignature.
            _lastInputSig = long.MinValue;   // force recompute: the pairs changed with no registry state
        }

        /// <summary>
        /// Returns the most recently set lit-route pairs, or null when no route is lit.
        /// </summary>
        public HashSet<string> GetLitRoute() => _litRoutePairs;

        private void LateUpdate()
        {
            if (registry == null || cardManager == null)
            {
                return;
            }

            // The rebuild runs only when an input to it changed (a signature
            // over the fields the routine reads), plus a heartbeat every
            // HEARTBEAT_SECONDS as a safety net for inputs the signature
            // doesn't cover.
            long sig = ComputeInputSignature();
            // Both conditions must hold to skip the rebuild. An unchanged signature still rebuilds
            // once the heartbeat time has passed, so every HEARTBEAT_SECONDS the connections are
            // recomputed at least once.
            if (sig == _lastInputSig && Time.unscaledTime < _nextHeartbeat)
            {
                return;
            }
            _lastInputSig = sig;
            _nextHeartbeat = Time.unscaledTime + HEARTBEAT_SECONDS;
            UpdateConnections();
        }

        private const float HEARTBEAT_SECONDS = 0.5f;
        private float _nextHeartbeat;
        private long _lastInputSig = long.MinValue;

        private long ComputeInputSignature()
        {
            // id, type, position (both axes), sheetId, turn pairing, and the
            // active flag of every element in the current chapter.
            long s = 0;
            int n = 0;
            foreach (Element e in registry.ElementsView)
            {
                if (!registry.InCurrentChapter(e.id))
                {
                    continue;
                }
                long h = 17;
                h = h * 31 + e.id.GetHashCode();
                h = h * 31 + (int)e.elementType;
                h = h * 31 + e.position.x.GetHashCode();
                h = h * 31 + e.position.y.GetHashCode();
                h = h * 31 + (e.sheetId != null ? e.sheetId.GetHashCode() : 0);
                h = h * 31 + (e.pairedTurnId != null ? e.pairedTurnId.GetHashCode() : 0);
                h = h * 31 + (e.active ? 1 : 0);
                s += h;
                n++;
            }
            // Each element's hash is summed, so the result does not depend on enumeration order;
            // the element count is folded in so that adding an element whose hash is zero still
            // changes the signature.
            return s * 1000003L + n;
        }

        /// <summary>
        /// Public hook for code that changes registry state and needs the
        /// connections recomputed immediately.
        /// </summary>
        public void ComputeConnectionsNow()
        {
            UpdateConnections();
        }

        private void UpdateConnections()
        {
            if (registry == null || cardManager == null)
            {
                _ribbonMesh?.Clear();
                return;
            }

            // Collect connections and an id lookup of the active elements
            List<Connection> connections = new List<Connection>();
            Dictionary<string, Element> elementLookup = new Dictionary<string, Element>();

            List<Element> allActive = registry.GetAllElements().Where(e => e.active).ToList();
            foreach (Element e in allActive)
            {
                elementLookup[e.id] = e;
            }

            // Migration runs before any resolver reads the active elements. The lookup above has
            // already been built from the elements as they were before this call.
            LegacyFlowMigrator.EnsureMigrated(registry);

            // Connections come from the field model (CardinalResolver), plus one
            // connector per Turn pair, from the lower-ordered Turn to its pair.
            connections.AddRange(CardinalResolver.ResolveConnections(allActive));
            foreach (Element te in allActive)
            {
                // Only the Turn whose id orders lower emits the pair connector, so each pair
                // yields exactly one connection. A pair whose partner is inactive or missing from
                // the lookup yields none.
                if (te.elementType == ElementType.Turn && !string.IsNullOrEmpty(te.pairedTurnId)
                    && Element.TurnIdCompare(te.id, te.pairedTurnId) < 0
                    && elementLookup.ContainsKey(te.pairedTurnId))
                {
                    connections.Add(new Connection(te.id, te.pairedTurnId));
                }
            }

            // Homecoming links from the bank manager's resolved link map.
            var homecomingLinks = MiroRo.Data.Banks.BankManager.Instance?.GetHomecomingLinkMap();
            ConnectionResolver.ApplyHomecomingLinks(connections, elementLookup, homecomingLinks);

            // Paradoxes are severed before the sheet filter and before the outgoing sync. As a
            // result, severed loop edges never reach outgoingConnections, and they are drawn only
            // as dashed paradox edges.
            DetectAndSeverParadoxes(connections, elementLookup);

            // Forward links must not cross a sheet boundary; drop those edges
            // before anything downstream consumes this list.
            FilterCrossBubbleConnections(connections, elementLookup, homecomingLinks);

            // Keep element.outgoingConnections in sync with (post-filter) connector geometry
            SyncOutgoingConnections(connections, elementLookup);

            // Forks, bubbles and route numbering are recomputed only after outgoingConnections has
            // been rewritten, so they read the synced lists.
            ForkManager.Instance?.RecomputeForks();
            BubbleManager.Instance?.RecomputeBubbles();
            RouteNumbering.Invalidate();

            // One shared batched ribbon for every base connector, except a connector belonging to the lit route
            // (see SetLitRoute), which goes into the separate lit ribbon drawn with routeConnectorWidth.
            List<Vector3> basePoolRibbon = new List<Vector3>();
            List<int> basePoolTris = new List<int>();
            List<Vector3> litRoutedRibbon = new List<Vector3>();
            List<int> litRoutedTris = new List<int>();

            foreach (Connection connection in connections)
            {
                Element fromElement = elementLookup.TryGetValue(connection.fromElementId, out Element f) ? f : null;
                // Neither a Turn -> paired-Turn back-link nor a Fork connection is drawn here.
                bool turnBackLink = fromElement != null
                    && fromElement.elementType == ElementType.Turn
                    && connection.toElementId == fromElement.pairedTurnId;
                bool isFork = fromElement != null && fromElement.IsFork;
                if (turnBackLink || isFork)
                {
                    continue;
                }
                if (_captureKeepElement != null && (!_captureKeepElement(connection.fromElementId)
                    || !_captureKeepElement(connection.toElementId)))
                {
                    continue;
                }

                var (start, end) = ConnectionResolver.GetConnectionEndpoints(connection, elementLookup,
                    id => cardManager.GetFlowExitOffset(id), id => cardManager.GetFlowEntryOffset(id));
                // A (0,0) pair for both endpoints is treated as "unresolved" and skipped. A
                // genuine connector from the origin to the origin would be dropped as well.
                if (start == Vector2.zero && end == Vector2.zero)
                {
                    continue;
                }

                List<Vector2> curve = ComputeCurvePoints(start, end);
                // The key must match the "from|to" format given to SetLitRoute exactly. A lit
                // connector goes only into the route ribbon and never also into the base ribbon.
                if (_litRoutePairs != null && _litRoutePairs.Contains(connection.fromElementId + "|" + connection.toElementId))
                {
                    MeshBuilder.AppendRibbon(litRoutedRibbon, litRoutedTris, curve, routeConnectorWidth, 0.01f);
                }
                else
                {
                    MeshBuilder.AppendRibbon(basePoolRibbon, basePoolTris, curve, connectorWidth, 0.01f);
                }
            }

            ApplyMesh(_ribbonMesh, basePoolRibbon, basePoolTris);
            ApplyMesh(_routeRibbonMesh, litRoutedRibbon, litRoutedTris);
            RenderParadoxEdges(elementLookup);
            // The graph signature is computed only while someone is subscribed. It covers links,
            // not positions, so dragging cards does not raise the event.
            if (OnGraphChanged != null)
            {
                long sig = ComputeWriterGraphSignature();
                if (sig != _lastWriterGraphSig)
                {
                    _lastWriterGraphSig = sig;
                    OnGraphChanged();
                }
            }
        }

        /// <summary>
        /// Signature of the link graph (endpoint ids, NOT positions).
        /// Drag-driven recomputes redraw the connectors but leave this
        /// unchanged, so OnGraphChanged fires only when links change.
        /// </summary>
        private long _lastWriterGraphSig = long.MinValue;

        private long ComputeWriterGraphSignature()
        {
            long s = 0;
            int n = 0;
            foreach (Element e in registry.GetAllElements())
            {
                // Unlike the input signature, this one counts every element, including inactive
                // elements and elements outside the current chapter.
                n++;
                long h = 17;
                h = h * 31 + e.id.GetHashCode();
                h = h * 31 + (int)e.elementType;
                h = h * 31 + (e.sheetId != null ? e.sheetId.GetHashCode() : 0);
                h = h * 31 + (e.forkId != null ? e.forkId.GetHashCode() : 0);
                // outgoingConnections: count AND content.
                List<string> outs = e.outgoingConnections;
                if (outs != null)
                {
                    for (int i = 0; i < outs.Count; i++)
                    {
                        // Each target is mixed in order, so reordering outgoingConnections changes
                        // the signature, as does changing the count.
                        h = h * 31 + (outs[i]?.GetHashCode() ?? 0);
                    }
                }
                s += h;
            }
            return s * 1000003L + n;
        }

        /// <summary>
        /// Rebuilds one mesh's vertex/triangle buffers from the batched ribbon vertices/tris MeshBuilder.AppendRibbon produced for it -- an empty input leaves the mesh cleared.
        /// </summary>
        private static void ApplyMesh(Mesh mesh, List<Vector3> verts, List<int> tris)
        {
            mesh.Clear();
            // An empty input leaves the mesh cleared. SetTriangles is never called with an empty
            // list here.
            if (verts.Count == 0)
            {
                return;
            }
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            Vector3[] normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++)
            {
                // Every vertex gets the same normal, with one normal per vertex, so the normals
                // array length matches the vertex count.
                normals[i] = Vector3.back;   // flat front-facing for the Unlit/Color material
            }
            mesh.normals = normals;
            mesh.RecalculateBounds();
        }

        private List<Vector2> ComputeCurvePoints(Vector2 start, Vector2 end)
        {
            return MeshBuilder.ConnectorCurve(start, end, curveSegments, curveStrength);
        }

        // Pooled warning labels, one per paradox edge.
        private readonly List<TMPro.TextMeshPro> _paradoxLabels = new List<TMPro.TextMeshPro>();

        // Paradox edges severed this pass; drawn dashed (see AppendDashedRibbon).
        private readonly List<(string from, string to)> _paradoxEdges = new List<(string from, string to)>();
        private long _lastGraphSig = long.MinValue;
        private List<(string from, string to)> _cachedBackEdges = new List<(string from, string to)>();

        private void DetectAndSeverParadoxes(List<Connection> connections, Dictionary<string, Element> lookup)
        {
            _paradoxEdges.Clear();

            // A drag preview must not report paradoxes.
            if (BubbleManager.Instance != null && BubbleManager.Instance.IsDragPreview)
            {
                TurnThreadRenderer.Instance?.SetLoopPairs(null);
                return;
            }

            // The adjacency is rebuilt every pass; back edges are recomputed
            // only when its signature changes.
            Dictionary<string, List<string>> adj = BuildCanonicalAdjacency(connections, lookup);
            // Because the signature is order-insensitive, a reordered but identical adjacency
            // reuses the cached back edges. Note that the severing below still runs on every pass.
            long sig = GraphSignature(adj);
            if (sig != _lastGraphSig)
            {
                _lastGraphSig = sig;
                _cachedBackEdges = FindBackEdges(adj);
            }
            // With no back edges, any loop pairs shown earlier are cleared.
            if (_cachedBackEdges.Count == 0)
            {
                TurnThreadRenderer.Instance?.SetLoopPairs(null);
                return;
            }

            // Sever the edge inside this connection list only (the registry's
            // pointers stay authoritative).
            HashSet<string> brokenPairs = new HashSet<string>();
            foreach (var back in _cachedBackEdges)
            {
                var from = back.from;
                var to = back.to;
                // This removes every duplicate connection for the pair, not just one. Fork edges
                // added from outgoingConnections are not in this list, so they cannot be removed
                // here.
                connections.RemoveAll(c => c.fromElementId == from && c.toElementId == to);
                _paradoxEdges.Add((from, to));
                // A severed Turn -> paired-Turn edge is reported as a loop pair.
                if (lookup.TryGetValue(from, out Element fe)
                    && fe.elementType == ElementType.Turn && fe.pairedTurnId == to) // sorted pair key
                {
                    // The pair key is sorted ordinally, so A_B and B_A give the same key,
                    // whichever Turn the back edge started from.
                    brokenPairs.Add(string.Compare(from, to, StringComparison.Ordinal) < 0 ? from + "_" + to : to + "_" + from);
                }
            }
            TurnThreadRenderer.Instance?.SetLoopPairs(brokenPairs);
        }

        /// <summary>
        /// Adjacency over the full connection set plus every fork's
        /// outgoingConnections targets.
        /// </summary>
        private static Dictionary<string, List<string>> BuildCanonicalAdjacency(List<Connection> connections, Dictionary<string, Element> lookup)
        {
            Dictionary<string, List<string>> adj = new Dictionary<string, List<string>>();
            foreach (Connection c in connections)
            {
                if (!adj.TryGetValue(c.fromElementId, out List<string> targets))
                {
                    adj[c.fromElementId] = targets = new List<string>();
                }
                targets.Add(c.toElementId);
            }

            // Fork targets come from the stored outgoingConnections, because fork connections are
            // never synced or drawn from the resolved list. This lets loops through a fork still
            // be detected.
            foreach (Element turn in lookup.Values)
            {
                if (!turn.IsFork)
                {
                    continue;
                }
                List<string> outs = turn.outgoingConnections;
                if (outs == null || outs.Count == 0)
                {
                    continue;
                }
                if (!adj.TryGetValue(turn.id, out List<string> targets))
                {
                    adj[turn.id] = targets = new List<string>();
                }
                targets.AddRange(outs);
            }
            return adj;
        }

        /// <summary>Order-insensitive structural hash (sum of per-edge hashes) so an iteration-order shift can't look like a graph change.</summary>
        private static long GraphSignature(Dictionary<string, List<string>> adj)
        {
            long s = 0;
            int n = 0;
            foreach (KeyValuePair<string, List<string>> kv in adj)
            {
                long f = kv.Key.GetHashCode();
                foreach (string t in kv.Value)
                {
                    // The cast to uint keeps the target hash from sign-extending into the upper
                    // bits before the XOR. The edge count is folded in as well, so that a multiset
                    // of edges whose hashes sum to the same value is still told apart by its size.
                    s += (f * 397) ^ (uint)t.GetHashCode();
                    n++;
                }
            }
            return s * 31 + n;
        }

        private static List<(string from, string to)> FindBackEdges(Dictionary<string, List<string>> adj)
        {
            List<(string from, string to)> backEdges = new List<(string from, string to)>();
            Dictionary<string, int> color = new Dictionary<string, int>();
            List<(string node, int nextIdx)> frames = new List<(string node, int nextIdx)>();

            // Iterative DFS: every back edge found is reported, with no early
            // exit. Each node's targets are walked in adjacency-list order.
            foreach (string start in adj.Keys)
            {
                // Colour 0 or absent means unvisited, 1 means on the current DFS stack, and 2
                // means finished. Only an edge into a colour-1 node closes a loop.
                if (color.TryGetValue(start, out int sc) && sc != 0)
                {
                    continue;
                }
                frames.Clear();
                frames.Add((start, 0));
                color[start] = 1;
                while (frames.Count > 0)
                {
                    var (node, idx) = frames[frames.Count - 1];
                    // A target with no adjacency entry has no outgoing edges, so it is marked
                    // finished on its first visit.
                    adj.TryGetValue(node, out List<string> targets);
                    if (targets != null && idx < targets.Count)
                    {
                        // The frame's cursor is advanced before the child is pushed, so when the
                        // DFS returns to this node it resumes at the next target rather than
                        // revisiting this one.
                        frames[frames.Count - 1] = (node, idx + 1);
                        string next = targets[idx];
                        int nc = color.TryGetValue(next, out int v) ? v : 0;
                        if (nc == 1)
                        {
                            // Each back edge is recorded and DFS continues, so a cycle entered
                            // from several places can yield several edges. Which edge is cut
                            // depends on the dictionary key order and the list order.
                            backEdges.Add((node, next));
                        }
                        else if (nc == 0)
                        {
                            color[next] = 1;
                            frames.Add((next, 0));
                        }
                    }
                    else
                    {
                        color[node] = 2;
                        frames.RemoveAt(frames.Count - 1);
                    }
                }
            }
            return backEdges;
        }

        /// <summary>
        /// A dashed ribbon along a curve: each curve segment becomes its own ribbon piece, and every third
        /// segment is skipped to form the gaps. Reuses MeshBuilder.AppendRibbon for the geometry.
        /// </summary>
        private static void AppendDashedRibbon(List<Vector3> verts, List<int> tris, List<Vector2> curve, float width, float depth)
        {
            List<Vector2> seg = new List<Vector2>(2);   // reused across iterations
            for (int i = 0; i < curve.Count - 1; i++)
            {
                // Segments with index 2, 5, 8, and so on are skipped. With 12 segments that gives
                // 8 drawn pieces and 4 gaps.
                if (i % 3 == 2)
                {
                    continue;   // gap phase
                }
                seg.Clear();
                seg.Add(curve[i]);
                seg.Add(curve[i + 1]);
                MeshBuilder.AppendRibbon(verts, tris, seg, width, depth);
            }
        }

        void RenderParadoxEdges(Dictionary<string, Element> lookup)
        {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            int labelCount = 0;
            foreach (var be in _paradoxEdges)
            {
                // Edges whose endpoints are not in the active lookup get no dashes and no label.
                if (!lookup.ContainsKey(be.from) || !lookup.ContainsKey(be.to))
                {
                    continue;
                }
                var (s, e) = ConnectionResolver.GetConnectionEndpoints(new Connection(be.from, be.to), lookup,
                    id => cardManager.GetFlowExitOffset(id), id => cardManager.GetFlowEntryOffset(id));
                if (s == Vector2.zero && e == Vector2.zero)
                {
                    continue;
                }
                List<Vector2> curve = ComputeCurvePoints(s, e);
                AppendDashedRibbon(verts, tris, curve, connectorWidth * 1.5f, 0.01f);
                // The label sits on the middle curve point. For example, with 13 points it uses
                // point 6.
                Vector2 mid = curve[curve.Count / 2];
                TMPro.TextMeshPro label = GetParadoxLabel(labelCount++);
                label.transform.position = CoordinateMapper.DataToWorld(mid, 0.01f);
                label.gameObject.SetActive(true);
            }
            ApplyMesh(_paradoxMesh, verts, tris);
            // Labels beyond this pass's count are hidden rather than destroyed, so they can be
            // reused on a later pass.
            for (int i = labelCount; i < _paradoxLabels.Count; i++)
            {
                _paradoxLabels[i].gameObject.SetActive(false);
            }
        }

        TMPro.TextMeshPro GetParadoxLabel(int index)
        {
            // The pool only grows. New labels are created with fixed text and style, and only
            // their position changes from pass to pass.
            while (_paradoxLabels.Count <= index)
            {
                GameObject go = new GameObject("ParadoxLabel");
                go.transform.SetParent(_paradoxLabelHost, false);
                TMPro.TextMeshPro tmp = go.AddComponent<TMPro.TextMeshPro>();
                tmp.font = FontConfig.GetSecondaryTMPFontAsset();
                tmp.text = Loc.T("Infinite loops not allowed");
                tmp.fontSize = 4.5f;
                tmp.color = Palette.Error.Standard;
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.enableWordWrapping = false;
                tmp.sortingOrder = 200;
                _paradoxLabels.Add(tmp);
            }
            return _paradoxLabels[index];
        }

        /// <summary>
        /// Mirrors the derived connection list onto each non-fork element's outgoingConnections. The write is
        /// flagged as a derived write; the save rides the normal persistence debounce.
        /// </summary>
        private void SyncOutgoingConnections(List<Connection> connections, Dictionary<string, Element> elementLookup)
        {
            BankManager derivedBanks = BankManager.Instance;
            // The prior flag is restored in the finally block, so a nested derived write keeps the
            // outer state, and the flag is reset even if the sync throws.
            bool priorDerived = derivedBanks != null && derivedBanks.IsApplyingDerivedWrite;
            if (derivedBanks != null)
            {
                derivedBanks.MarkApplyingDerivedWrite(true);
            }
            try
            {
            // Group connections by source element
            Dictionary<string, List<Connection>> connectionsBySource = new Dictionary<string, List<Connection>>();
            foreach (var connection in connections)
            {
                if (!connectionsBySource.ContainsKey(connection.fromElementId))
                {
                    connectionsBySource[connection.fromElementId] = new List<Connection>();
                }
                connectionsBySource[connection.fromElementId].Add(connection);
            }

            // Update outgoingConnections for each non-fork element
            List<Element> changedElements = new List<Element>();
            foreach (var element in elementLookup.Values)
            {
                if (element.IsFork)
                {
                    continue;
                }
                if (connectionsBySource.TryGetValue(element.id, out List<Connection> outgoing))
                {
                    // Sort by branch index and get target IDs
                    var sorted = outgoing.OrderBy(c => c.branchIndex).ToList();
                    var targetIds = sorted.Select(c => c.toElementId).ToList();

                    // Only update if changed
                    if (element.outgoingConnections == null || element.outgoingConnections.Count != targetIds.Count ||
                        !element.outgoingConnections.SequenceEqual(targetIds))
                    {
                        element.outgoingConnections = targetIds;
                        changedElements.Add(element);
                    }
                }
                else
                {
                    // No outgoing connections - clear if not empty
                    if (element.outgoingConnections == null || element.outgoingConnections.Count > 0)
                    {
                        element.outgoingConnections = new List<string>();
                        changedElements.Add(element);
                    }
                }
            }

            // Only persist when something actually changed.
            if (changedElements.Count > 0)
            {
                MiroRo.Data.Banks.BankManagerBehaviour.Instance?.ScheduleSave();
            }
            }
            finally
            {
                if (derivedBanks != null)
                {
                    derivedBanks.MarkApplyingDerivedWrite(priorDerived);
                }
            }
        }

        /// <summary>
        /// Drops links whose endpoints carry different, non-empty sheetIds.
        /// A Turn's link to its paired Turn, and a link into a Homecoming that
        /// matches the resolved homecoming link map, are exempt.
        /// </summary>
        private void FilterCrossBubbleConnections(List<Connection> connections, Dictionary<string, Element> elementLookup, Dictionary<string, string> homecomingLinks)
        {
            // The list is walked backwards so that RemoveAt(i) does not shift the indices still to
            // be visited.
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                var conn = connections[i];
                // A connection with an endpoint missing from the lookup is kept here. It is
                // skipped later, when drawing.
                if (!elementLookup.TryGetValue(conn.fromElementId, out Element fromElement)
                    || !elementLookup.TryGetValue(conn.toElementId, out Element toElement))
                {
                    continue;
                }

                // Turn -> paired-Turn back link: exempt.
                if (fromElement.elementType == ElementType.Turn && conn.toElementId == fromElement.pairedTurnId)
                {
                    continue;
                }

                // Homecoming link resolved by the link map: exempt.
                if (toElement.elementType == ElementType.Homecoming && homecomingLinks != null
                    && homecomingLinks.TryGetValue(conn.fromElementId, out string target) && target == conn.toElementId)
                {
                    continue;
                }

                // Sheet-boundary rule: both endpoints must carry the same sheetId.
                if (!string.IsNullOrEmpty(fromElement.sheetId) && !string.IsNullOrEmpty(toElement.sheetId)
                    && fromElement.sheetId != toElement.sheetId)
                {
                    connections.RemoveAt(i);
                }
            }
        }

        private void OnDestroy()
        {
            // Only the base and route materials and meshes are destroyed here. The paradox
            // material and mesh are not released in this method.
            if (connectorMaterial != null)
            {
                Destroy(connectorMaterial);
            }
            if (_routeConnectorMaterial != null)
            {
                Destroy(_routeConnectorMaterial);
            }
            if (_ribbonMesh != null)
            {
                Destroy(_ribbonMesh);
            }
            if (_routeRibbonMesh != null)
            {
                Destroy(_routeRibbonMesh);
            }
        }
    }

    public class Connection
    {
        public string fromElementId;
        public string toElementId;
        public int branchIndex;

        public Connection(string from, string to, int branch = 0)
        {
            fromElementId = from;
            toElementId = to;
            branchIndex = branch;
        }
    }

    internal class PotentialConnection
    {
        public string fromElementId;
        public string toElementId;
        public float distance;
        public int branchIndex;

        public PotentialConnection(string from, string to, float distance, int branch = 0)
        {
            fromElementId = from;
            toElementId = to;
            this.distance = distance;
            branchIndex = branch;
        }
    }
}
