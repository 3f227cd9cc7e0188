using TMPro;
using UnityEngine;
using MiroRo.Core;

namespace MiroRo.Flow
{
    // A sheet's name tag: a skewed background parallelogram inside a border ring, with the name on top,
    // placed at the sheet's edge that sits lowest on screen and rotated with the camera roll.
    public class SheetNameTag : MonoBehaviour
    {
        // Width reserved for a blank sheet's name.
        const float DefaultBlankWidth = 2.4f;
        // Border ring thickness around the tag.
        const float TagBorderWidth = 0.06f;
        public static SheetNameTag Create(Transform parent, float skew)
        {
            var go = new GameObject("SheetNameTag");
            go.transform.SetParent(parent, false);
            var tag = go.AddComponent<SheetNameTag>();
            tag._skew = skew;
            tag.Build();
            return tag;
        }

        private TextMeshPro _tmp;
        private MeshFilter _bgFilter;
        private MeshRenderer _bgRenderer;
        private MeshFilter _borderFilter;
        private MeshRenderer _borderRenderer;
        private Material _bgMat;
        private Material _borderMat;
        private Mesh _bgMesh;
        private Mesh _borderMesh;
        private string _lastText;
        private float _worldWidth;
        private float _worldHeight;
        private float _skew;
        private const float PadX = 0.2f;
        private const float PadY = 0.03f;
        /// <summary>
        /// Order is bottom, top, left, right; ties in viewport height pick the earlier one.
        /// </summary>
        private Vector2[] _edgeMidsData;   // given once per bubble; the placement re-derives per frame

        private void Build()
        {
            float z = 0f;
            // Border, fill and text are stacked at slightly smaller z so each draws in front of
            // the previous; render queues 3000 and 3001 keep the same order.
            float borderZ = z - 0.0010000002f;
            float textZ = z - 0.0020000003f;

            var borderGo = new GameObject("TagBorder");
            borderGo.transform.SetParent(transform, false);
            borderGo.transform.localPosition = new Vector3(0f, 0f, z);
            _borderFilter = borderGo.AddComponent<MeshFilter>();
            _borderRenderer = borderGo.AddComponent<MeshRenderer>();
            _borderMat = CreateMaterial(BorderColor, 3000);
            _borderRenderer.material = _borderMat;
            _borderMesh = new Mesh();
            _borderMesh.MarkDynamic();
            _borderFilter.sharedMesh = _borderMesh;

            // Background fill, drawn in front of the border ring.
            var bgGo = new GameObject("TagBg");
            bgGo.transform.SetParent(transform, false);
            bgGo.transform.localPosition = new Vector3(0f, 0f, borderZ);
            _bgFilter = bgGo.AddComponent<MeshFilter>();
            _bgRenderer = bgGo.AddComponent<MeshRenderer>();
            _bgMat = CreateMaterial(BgColor, 3001);
            _bgRenderer.material = _bgMat;
            _bgMesh = new Mesh();
            _bgMesh.MarkDynamic();
            _bgFilter.sharedMesh = _bgMesh;

            var textGo = new GameObject("TagText");
            textGo.transform.SetParent(transform, false);
            textGo.transform.localPosition = new Vector3(0f, 0f, textZ);
            _tmp = textGo.AddComponent<TextMeshPro>();
            _tmp.font = FontConfig.GetTMPFontAsset();
            _tmp.fontSize = 4.5f;
            _tmp.color = Palette.OffBlack;
            _tmp.alignment = TextAlignmentOptions.Center;
            _tmp.enableWordWrapping = false;
            _tmp.overflowMode = TextOverflowModes.Overflow;
            _tmp.fontStyle = FontStyles.Bold;
            _tmp.sortingOrder = 1;

            // Builds the meshes at the blank width so the tag has an extent before any name
            // arrives.
            UpdateText("");
        }

        private static Material CreateMaterial(Color color, int renderQueue)
        {
            var mat = new Material(Shader.Find("Unlit/Color"))
            {
                color = color,
                renderQueue = renderQueue,
            };
            // Turns off culling so the quads show from either side.
            mat.SetInt("_Cull", 0);
            return mat;
        }

        public void UpdateText(string name)
        {
            if (_tmp == null) return;
            // Skip when the text is unchanged.
            if (name == _lastText) return;
            _lastText = name;

            bool isBlank = string.IsNullOrEmpty(name);
            // A single space keeps TextMeshPro producing bounds for an empty name; the height
            // comes from it while the width is replaced below.
            _tmp.text = isBlank ? " " : name;
            _tmp.ForceMeshUpdate();

            var textBounds = _tmp.textBounds;
            float textW = textBounds.size.x;
            float textH = textBounds.size.y;
            // Falls back to 0.5 when the bounds give no usable height.
            if (float.IsNaN(textH) || float.IsInfinity(textH) || textH <= 0f) textH = 0.5f;

            // Blank sheet → reserve the default width.
            if (isBlank)
            {
                textW = DefaultBlankWidth;
            }
            else if (float.IsNaN(textW) || float.IsInfinity(textW) || textW <= 0f)
            {
                textW = DefaultBlankWidth;
            }

            // A blank tag's text is transparent.
            _tmp.color = isBlank ? Palette.Transparent : Palette.OffBlack;

            // Padding on both sides: a 3.0 wide name gives a 3.4 wide tag, and 0.5 high text a
            // 0.56 high tag.
            float width = textW + PadX * 2f;
            float height = textH + PadY * 2f;
            _worldWidth = width;
            _worldHeight = height;

            _tmp.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            RebuildMeshes(width, height);
        }

        /// <summary>Derives the 4 edge midpoints once, when the bubble is applied, and places the tag.
        /// The per-frame edge choice then follows the moving camera.</summary>
        public void UpdatePosition(Bubble bubble)
        {
            if (bubble == null) return;
            var bottom = (bubble.cornerBL + bubble.cornerBR) / 2f;
            var top    = (bubble.cornerTL + bubble.cornerTR) / 2f;
            var left   = (bubble.cornerBL + bubble.cornerTL) / 2f;
            var right  = (bubble.cornerBR + bubble.cornerTR) / 2f;
            // Any non-finite midpoint leaves the previous placement in place.
            if (!Finite(bottom) || !Finite(top) || !Finite(left) || !Finite(right)) return;
            _edgeMidsData = new[] { bottom, top, left, right };
            // NaN never approximately equals a roll, so the next LateUpdate is not skipped either.
            _lastPlacedRoll = float.NaN;   // data changed → force a placement on the next LateUpdate
            ApplyPlacement();
        }

        private static bool Finite(Vector2 v) =>
            !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.x) || float.IsInfinity(v.y));

        private float _lastPlacedRoll = float.NaN;

        // Camera-dependent: LateUpdate (after the camera moves) keeps the tag in lockstep,
        // re-placing ONLY when the camera roll changed.
        private void LateUpdate()
        {
            float roll = CameraController.Instance != null ? CameraController.Instance.AppliedViewRoll : 0f;
            if (Mathf.Approximately(roll, _lastPlacedRoll)) return;
            ApplyPlacement();
        }

        private void ApplyPlacement()
        {
            if (_edgeMidsData == null) return;
            float roll = CameraController.Instance != null ? CameraController.Instance.AppliedViewRoll : 0f;
            _lastPlacedRoll = roll;
            var cam = Camera.main;
            // The chosen edge is the one lowest in the viewport.
            int best = 0; float bestY = float.MaxValue;
            for (int i = 0; i < _edgeMidsData.Length; i++)
            {
                Vector3 wp = CoordinateMapper.DataToWorld(_edgeMidsData[i], 0.012f);
                // Without a camera, the data x stands in for the vertical order.
                float vy = cam != null ? cam.WorldToViewportPoint(wp).y : _edgeMidsData[i].x;
                if (vy < bestY) { bestY = vy; best = i; }
            }
            transform.position = CoordinateMapper.DataToWorld(_edgeMidsData[best], 0.012f);
            // The tag rides the camera's view roll so it stays readable.
            transform.rotation = Quaternion.Euler(0f, 0f, roll);
        }

        private static readonly Color BgColor = Palette.Sheet.Standard;
        private static readonly Color BorderColor = Palette.OffBlack;
        private static readonly int[] QuadTriangles = { 0, 2, 1, 0, 3, 2 };
        private static readonly Vector3[] QuadNormals = {
            Vector3.back, Vector3.back, Vector3.back, Vector3.back
        };
        private static readonly Vector2[] QuadUVs = {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };

        private void RebuildMeshes(float width, float height)
        {
            float halfW = width / 2f;
            float halfH = height / 2f;
            // Skew is a fraction of height: skew 0.2 on a 0.56 high tag shifts the top edge by
            // 0.112.
            float skew = _skew * height;
            halfW = Mathf.Clamp(halfW, 0.1f, 50f);
            halfH = Mathf.Clamp(halfH, 0.05f, 10f);
            skew = Mathf.Clamp(skew, -5.0f, 5.0f);

            // The border grows by the ring on every side; its skew grows in proportion to its height.
            float ring = TagBorderWidth;
            // Keeps the border's slant angle equal to the fill's: with halfH 0.28 and ring 0.06,
            // skew 0.112 becomes 0.136.
            float borderSkew = halfH > 0.01f ? skew * ((halfH + ring) / halfH) : skew;
            SetParallelogram(_bgMesh, halfW, halfH, skew);
            SetParallelogram(_borderMesh, halfW + ring, halfH + ring, borderSkew);
        }

        private static void SetParallelogram(Mesh mesh, float hw, float hh, float skew)
        {
            if (mesh == null) return;
            // Non-finite sizes fall back to a small unskewed quad instead of writing bad vertices.
            if (float.IsNaN(hw) || float.IsInfinity(hw) || float.IsNaN(hh) || float.IsInfinity(hh) ||
                float.IsNaN(skew) || float.IsInfinity(skew))
            {
                hw = 0.5f; hh = 0.2f; skew = 0f;
            }
            mesh.Clear();
            // Bottom edge straight, top edge shifted sideways by the skew.
            mesh.vertices = new Vector3[] {
                new Vector3(-hw, -hh, 0f),
                new Vector3( hw, -hh, 0f),
                new Vector3( hw + skew, hh, 0f),
                new Vector3(-hw + skew, hh, 0f),
            };
            mesh.triangles = QuadTriangles;
            mesh.normals = QuadNormals;
            mesh.uv = QuadUVs;
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// World-point containment test against the tag's rectangular extent.
        /// </summary>
        public bool ContainsWorldPoint(Vector2 world)
        {
            // False until UpdateText has set a size.
            if (_worldWidth <= 0f || _worldHeight <= 0f) return false;
            Vector3 local = transform.InverseTransformPoint(
                new Vector3(world.x, world.y, transform.position.z));
            // Tests an unskewed rectangle of the fill size; the skewed corners and the border ring
            // fall outside it.
            return Mathf.Abs(local.x) <= _worldWidth * 0.5f && Mathf.Abs(local.y) <= _worldHeight * 0.5f;
        }

        private void OnDestroy()
        {
            // These materials and meshes were created in code and are released here with the tag.
            if (_bgMat != null) Destroy(_bgMat);
            if (_borderMat != null) Destroy(_borderMat);
            if (_bgMesh != null) Destroy(_bgMesh);
            if (_borderMesh != null) Destroy(_borderMesh);
        }
    }
}
