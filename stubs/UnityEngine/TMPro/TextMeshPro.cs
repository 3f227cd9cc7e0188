// Stand-in for TextMeshPro's 3D text (TextMeshPro) and its sub-mesh component. Part of the engine stand-in (see README).
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// World-space text: measured like UI text at a tenth of the scale, as TMP sizes 3D text (a
    /// 36 pt line is 4.32 units tall). It draws through a MeshRenderer in Unity, so one is
    /// required here too.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    public class TextMeshPro : TMP_Text
    {
        internal override Vector2 DefaultSize => new Vector2(20f, 5f);

        internal override float UnitScale => 0.1f;

        /// <summary>Order within the renderer's sorting layer; kept for the renderer to read.</summary>
        public int sortingOrder { get; set; }
    }

    /// <summary>Extra mesh for fallback-font glyphs under a 3D text; never created by the stand-in.</summary>
    public class TMP_SubMesh : MonoBehaviour
    {
    }
}
