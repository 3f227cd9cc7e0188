using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace MiroRo.Grid
{
    /// <summary>
    /// Dims one element (sprite or mech part) to grayscale. A renderer gets a grayscale
    /// *clone* of its own material (captured once, restored on Off) — not a shared-material
    /// swap — so the cached sprite/atlas definition is never corrupted. Text is handled
    /// separately: its vertex colours are tinted grey.
    /// </summary>
    public class ElementDim : MonoBehaviour
    {
        private bool _active;
        private bool _captured;
        private List<MeshEntry> _meshEntries;
        private List<TextEntry> _textEntries;

        private struct MeshEntry
        {
            public Renderer renderer;
            public Material original;
            public Material grayClone;
        }
        private struct TextEntry
        {
            public TMP_Text text;
            public Color original;
        }

        /// <summary>
        /// Dims mesh renderers (sprites/mechs) to greyscale with the given brightness; text
        /// colours are tinted with the same grey and brightness. Re-applies when the parameters
        /// change.
        /// </summary>
        public void Set(bool active, float gray = 1f, float bright = 1f)
        {
            // Skips redundant work: an already-applied dim with the same grey and brightness
            // changes nothing. Mathf.Approximately avoids re-applying on float noise.
            if (active && _active && _captured
                && Mathf.Approximately(gray, _gray) && Mathf.Approximately(bright, _bright))
            {
                return;
            }
            // Turning off when already off is a no-op, but only after capture; the first call
            // always captures so later calls have originals to restore.
            if (!active && !_active && _captured)
            {
                return;
            }
            _active = active;
            _gray = gray;
            _bright = bright;
            // Capture happens once, on the first Set, so originals are those present then;
            // renderers or texts added afterwards are never dimmed.
            EnsureCaptured();

            foreach (MeshEntry e in _meshEntries)
            {
                // Unity's overloaded == treats destroyed children as null, so entries for removed
                // objects are skipped rather than throwing.
                if (e.renderer == null)
                {
                    continue;
                }
                if (active)
                {
                    e.grayClone.SetFloat("_Gray", gray);
                    e.grayClone.SetFloat("_Bright", bright);
                    // Assigned as sharedMaterial so Unity does not create another per-renderer
                    // instance; the clone is already private to this renderer.
                    e.renderer.sharedMaterial = e.grayClone;
                }
                else
                {
                    e.renderer.sharedMaterial = e.original;
                }
            }

            foreach (TextEntry t in _textEntries)
            {
                if (t.text == null)
                {
                    continue;
                }
                // Restores the colour captured at first Set, so any text colour change made while
                // dimmed is overwritten on Off.
                t.text.color = active ? Look(t.original, gray, bright) : t.original;
            }
        }

        private float _gray = 1f;
        private float _bright = 1f;

        private void EnsureCaptured()
        {
            if (_captured)
            {
                return;
            }
            _captured = true;

            Shader gray = Shader.Find("MiroRo/ElementGrayscale");
            _meshEntries = new List<MeshEntry>();
            var renderers = GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer mr in renderers)
            {
                // TextMeshPro objects and their sub-meshes render through MeshRenderer too; they
                // are excluded here and tinted via vertex colour instead.
                if (mr.GetComponent<TMP_Text>() != null
                    || mr.GetComponent<TMP_SubMesh>() != null
                    || mr.GetComponent<TMP_SubMeshUI>() != null)
                {
                    continue;
                }
                Material mat = mr.sharedMaterial;
                if (mat == null)
                {
                    continue;
                }
                // A fresh material per renderer keeps the shared original unmodified; only texture
                // and _Color are copied over.
                var clone = new Material(gray);           // grayscale shader
                if (mat.HasProperty("_MainTex") && mat.mainTexture != null)
                {
                    clone.mainTexture = mat.mainTexture;  // keep the art → silhouette
                }
                if (mat.HasProperty("_Color"))
                {
                    clone.SetColor("_Color", mat.GetColor("_Color"));
                }
                _meshEntries.Add(new MeshEntry { renderer = mr, original = mat, grayClone = clone });
            }

            _textEntries = new List<TextEntry>();
            var texts = GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text t in texts)
            {
                _textEntries.Add(new TextEntry { text = t, original = t.color });
            }
        }

        /// <summary>
        /// Darken-and-grey: a pull toward luminance (gray 0..1) plus a brightness
        /// multiplier (bright &lt; 1 dims).
        /// </summary>
        private static Color Look(Color c, float gray, float bright)
        {
            // Rec. 709 luma weights. Example: pure red (1,0,0) gives luma 0.2126; gray 1 and
            // bright 0.5 yields about (0.106,0.106,0.106).
            float luma = c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f;
            Color g = Color.Lerp(c, new Color(luma, luma, luma, c.a), gray);
            // Alpha is taken from the input, so brightness never changes transparency.
            return new Color(g.r * bright, g.g * bright, g.b * bright, c.a);
        }

        private void OnDestroy()
        {
            if (_meshEntries == null)
            {
                return;
            }
            foreach (MeshEntry e in _meshEntries)
            {
                if (e.grayClone != null)
                {
                    // Only the clones are owned here; the original materials are left alone.
                    Destroy(e.grayClone);
                }
            }
        }
    }
}
