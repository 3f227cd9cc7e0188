using UnityEngine;
using TMPro;
using MiroRo.Core;
using MiroRo.Grid;

namespace MiroRo.Flow
{
    /// <summary>
    /// Builds the universal counter badge — an ink-black ring, a white core, and a
    /// single Courier Prime letter — positioned inside the host's own local space.
    /// Motion follows the parent for free.
    /// </summary>
    public static class BadgeBuilder
    {
        /// <summary>
        /// Materials are shared by every badge and created lazily; they are never destroyed here.
        /// </summary>
        private static Material _blackMat;
        private static Material _whiteMat;

        /// <summary>Creates a badge under <paramref name="parent"/> at a local position.</summary>
        public static GameObject Build(Transform parent, Vector3 localPosition,
            string text, float radius, float fontSize)
        {
            EnsureMaterials();

            var root = new GameObject("Badge");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPosition;

            // Ink-black ring.
            var ring = new GameObject("Ring");
            ring.transform.SetParent(root.transform, false);
            ring.AddComponent<MeshFilter>().mesh = MeshBuilder.CreateFlatCircleMesh(radius, 32);
            ring.AddComponent<MeshRenderer>().sharedMaterial = _blackMat;

            // White core.
            var fill = new GameObject("Fill");
            fill.transform.SetParent(root.transform, false);
            // Small negative z offsets layer fill over ring and letter over fill toward a camera
            // looking along +z.
            fill.transform.localPosition = new Vector3(0f, 0f, -0.001f);
            // The core is 0.04 smaller than the ring radius, leaving a black band of that width;
            // radius must exceed 0.04.
            fill.AddComponent<MeshFilter>().mesh = MeshBuilder.CreateFlatCircleMesh(radius - 0.04f, 32);
            fill.AddComponent<MeshRenderer>().sharedMaterial = _whiteMat;

            // Courier Prime letter, sized to fit the core with a little margin.
            var letter = new GameObject("Letter");
            letter.transform.SetParent(root.transform, false);
            letter.transform.localPosition = new Vector3(0f, 0f, -0.002f);
            var tmp = letter.AddComponent<TextMeshPro>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.fontStyle = FontStyles.Bold;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Palette.OffBlack;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 1f;
            tmp.fontSizeMax = fontSize;
            // The text box spans 90% of the ring diameter, and auto-sizing shrinks the letter down
            // to size 1 to fit it.
            tmp.rectTransform.sizeDelta = new Vector2(radius * 1.8f, radius * 1.8f);

            var tmpCourier = FontConfig.GetTMPFontAsset();
            if (tmpCourier != null) tmp.font = tmpCourier;

            return root;
        }

        /// <summary>Updates the letter on an existing badge.</summary>
        public static void SetText(GameObject badge, string text)
        {
            if (badge == null) return;
            // Finds the child by the name "Letter" given in Build, so renaming it there breaks
            // updates.
            var letter = badge.transform.Find("Letter");
            if (letter == null) return;
            var tmp = letter.GetComponent<TextMeshPro>();
            if (tmp != null) tmp.text = text;
        }

        private static void EnsureMaterials()
        {
            // Unity null checks also catch destroyed materials, so they are rebuilt after a scene
            // teardown.
            if (_blackMat == null)
            {
                _blackMat = new Material(Shader.Find("Unlit/Color"));
                _blackMat.color = Palette.OffBlack;
            }
            if (_whiteMat == null)
            {
                _whiteMat = new Material(Shader.Find("Unlit/Color"));
                _whiteMat.color = Palette.OffWhite;
            }
        }
    }
}
