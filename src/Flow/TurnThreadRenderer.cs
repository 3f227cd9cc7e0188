/*
 * Draws a thin ribbon between Turn cards linked by pairedTurnId, batching every ribbon into one
 * dynamic mesh on a child object. Each LateUpdate hashes the current chapter's Turn cards into a
 * signature. It rebuilds only when that signature changes or a half-second heartbeat on unscaled
 * time expires. SetSuppressed and RebuildThreads rebuild at once, and SetLoopPairs forces a
 * rebuild on the next frame. The registry is fetched in Start, so nothing is drawn unless it was
 * available then.
 */
using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Grid;

namespace MiroRo.Flow
{
    /// <summary>
    /// 翻面线渲染器
    /// Reads pairedTurnId to draw thin lines between paired Turn cards
    /// Redraws when turn positions or pairings change, plus a periodic heartbeat
    /// </summary>
    public class TurnThreadRenderer : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; a later duplicate destroys its own GameObject instead.
        /// </summary>
        public static TurnThreadRenderer Instance { get; private set; }

        [Header("Thread Appearance")]
        [SerializeField] float threadWidth = 0.08f;

        StoryRegistry registry;
        Material threadMaterial;
        GameObject threadHost;
        Mesh threadMesh;

        // ---------------------------------------------------------------
        //  需要跳过的 loop pair 键集合（两张卡 id 按序拼接）。
        //  由外部算好后推入，render 侧 O(1) 查。
        // ---------------------------------------------------------------
        System.Collections.Generic.HashSet<string> _loopPairKeys = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Shared empty set substituted when SetLoopPairs receives null.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> s_noLoopPairs = new System.Collections.Generic.HashSet<string>();

        // LateUpdate 逐帧跑，但只有当输入签名变了或者心跳到期才真正重画。
        // _lastInputSig 初始化为 long.MinValue 保证第一帧必然重画。
        long _lastInputSig = long.MinValue;
        const float HEARTBEAT_SECONDS = 0.5f;
        /// <summary>
        /// Starts at 0, so together with the sentinel signature the first LateUpdate always
        /// rebuilds.
        /// </summary>
        float _nextHeartbeat;

        // 为 true 时隐藏全部翻面线。
        bool _suppressed;

        // 外部调用：推入 loop pair 集合。集合内容不同才触发重画。
        public void SetLoopPairs(HashSet<string> loopPairKeys)
        {
            // Keys must match those built in RebuildMesh: the two ids joined with '_', with the id
            // that string.Compare orders first leading.
            var next = loopPairKeys ?? s_noLoopPairs;
            // SetEquals compares contents, so pushing an equal set does not trigger a redraw.
            if (_loopPairKeys.SetEquals(next)) return;
            _loopPairKeys = next;
            _lastInputSig = long.MinValue;   // 强制下一帧重画
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        void Start()
        {
            registry = StoryRegistry.Instance;
            CreateThreadHost();
        }

        void CreateThreadHost()
        {
            threadHost = new GameObject("TurnThreads");
            threadHost.transform.SetParent(transform, false);

            var meshFilter = threadHost.AddComponent<MeshFilter>();
            threadMesh = new Mesh();
            // Hints to Unity that this mesh is rewritten often.
            threadMesh.MarkDynamic();
            meshFilter.mesh = threadMesh;

            var meshRenderer = threadHost.AddComponent<MeshRenderer>();
            // Material and mesh are created here at runtime, which is why OnDestroy destroys them
            // explicitly.
            threadMaterial = new Material(Shader.Find("Unlit/Color"));
            threadMaterial.color = Palette.Turn.Standard;
            meshRenderer.material = threadMaterial;
        }

        void LateUpdate()
        {
            if (registry == null) return;
            long sig = ComputeInputSignature();
            // Redraws when the signature differs, or at least every HEARTBEAT_SECONDS even if it
            // matches.
            if (sig == _lastInputSig && Time.unscaledTime < _nextHeartbeat) return;
            _lastInputSig = sig;
            _nextHeartbeat = Time.unscaledTime + HEARTBEAT_SECONDS;
            RebuildMesh();
        }

        // 输入签名：当前章节内每张翻面卡的 id、位置与配对 id 的哈希之和，
        // 加上卡数与隐藏状态。任一变化 → 重画。
        long ComputeInputSignature()
        {
            long sig = 0;
            int n = 0;
            foreach (var el in registry.ElementsView)
            {
                if (el.elementType != ElementType.Turn) continue;
                if (!registry.InCurrentChapter(el.id)) continue;
                unchecked
                {
                    long h = 17L;
                    // Per-card hashes are summed, so iteration order does not affect the
                    // signature.
                    h = h * 31L + el.id.GetHashCode();
                    h = h * 31L + el.position.x.GetHashCode();
                    h = h * 31L + el.position.y.GetHashCode();
                    h = h * 31L + (el.pairedTurnId != null ? el.pairedTurnId.GetHashCode() : 0);
                    sig += h;
                }
                n++;
            }
            unchecked
            {
                // Folding in the count and the suppressed flag makes adding or removing a card, or
                // toggling suppression, change the signature.
                sig = sig * 1000003L + n;
                sig = sig * 31L + (_suppressed ? 1 : 0);
            }
            return sig;
        }

        /// <summary>
        /// 立即重画。
        /// </summary>
        public void RebuildThreads()
        {
            RebuildMesh();
        }

        public void SetSuppressed(bool suppressed)
        {
            _suppressed = suppressed;
            // Applies the hidden state immediately rather than waiting for LateUpdate.
            RebuildMesh();
        }

        void RebuildMesh()
        {
            if (registry == null || threadMesh == null) return;

            if (_suppressed)
            {
                threadMesh.Clear();
                return;
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Both cards of a pair point at each other, so the normalized key makes each pair draw
            // once.
            var processed = new HashSet<string>();

            foreach (var element in registry.GetAllElements())
            {
                if (element.elementType != ElementType.Turn)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(element.pairedTurnId))
                {
                    continue;
                }

                var pairedTurn = registry.GetElement(element.pairedTurnId);
                if (pairedTurn == null)
                {
                    continue;
                }

                // Cards with x or y below -5000 count as offscreen and get no thread.
                if (IsOffscreen(element) || IsOffscreen(pairedTurn))
                {
                    continue;
                }

                var key = string.Compare(element.id, pairedTurn.id) < 0
                    ? $"{element.id}_{pairedTurn.id}"
                    : $"{pairedTurn.id}_{element.id}";

                if (processed.Contains(key))
                {
                    continue;
                }
                // The key is recorded before the loop-pair check, so a looped pair is skipped from
                // both sides too.
                processed.Add(key);

                // loop pair → 跳过整对翻面线。
                if (_loopPairKeys.Contains(key))
                {
                    continue;
                }

                // For example, "t_3" and "t_12" give 3 < 12, so t_3 gets the right-hand endpoint.
                // Equal suffixes make neither card first.
                bool isFirstOfPair = ParseIdSuffix(element.id) < ParseIdSuffix(pairedTurn.id);
                // 翻面线从配对中前一张的右端伸出，终点落在后一张的左端。
                Vector2 startPoint = OffsetTurnEndpoint(element, isFirstOfPair);
                Vector2 endPoint = OffsetTurnEndpoint(pairedTurn, !isFirstOfPair);

                var curve = MeshBuilder.ConnectorCurve(startPoint, endPoint, 12, 0.3f);

                MeshBuilder.AppendRibbon(verts, tris, curve, threadWidth, 0.01f);
            }

            ApplyMesh(threadMesh, verts, tris);
        }

        static void ApplyMesh(Mesh mesh, List<Vector3> verts, List<int> tris)
        {
            // Clearing first means a frame with no threads leaves an empty mesh.
            mesh.Clear();
            if (verts.Count == 0) return;
            // Vertices are set before triangles because the indices must refer to existing
            // vertices.
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            var normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++)
            {
                // Every normal points toward -z.
                normals[i] = Vector3.back;
            }
            mesh.normals = normals;
            // Bounds are recomputed so the mesh is culled by its new extent.
            mesh.RecalculateBounds();
        }

        static Vector2 OffsetTurnEndpoint(Element turn, bool isFirst)
        {
            if (CardManager.Instance == null)
            {
                return turn.position;
            }
            var size = CardManager.Instance.GetElementSize(turn.id);
            // Half the size's y component is used as the offset along x. Without a CardManager,
            // the card position is used as-is.
            var offset = size.y / 2f;
            return turn.position + (isFirst ? new Vector2(offset, 0f) : new Vector2(-offset, 0f));
        }

        static bool IsOffscreen(Element el) =>
            el.position.x < -5000 || el.position.y < -5000;

        static int ParseIdSuffix(string id)
        {
            var underscoreIdx = id.IndexOf('_');
            if (underscoreIdx < 0) return 0;
            // Reads the number after the first underscore. An id with no underscore, or with a
            // non-numeric remainder such as "a_b_3", yields 0.
            if (int.TryParse(id.Substring(underscoreIdx + 1), out int num)) return num;
            return 0;
        }

        void OnDestroy()
        {
            // Runtime-created meshes and materials are not released with the GameObject, so they
            // are destroyed here.
            if (threadMesh != null)
            {
                Destroy(threadMesh);
            }
            if (threadMaterial != null)
            {
                Destroy(threadMaterial);
            }
        }
    }
}
