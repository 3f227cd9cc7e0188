using UnityEngine;

namespace MiroRo.Grid
{
    /// <summary>
    /// Drives selection highlight animations: entrance, idle breathing, and corner skew.
    /// Timing: entrance 0.1s, breath cycle 2.5s, skew cycle 4s.
    /// </summary>
    public class SelectionAnimator : MonoBehaviour
    {
        private const float EntranceDuration = 0.1f;
        /// <summary>
        /// Entrance grows to 108% of base scale; Settle then shrinks back to 100%.
        /// </summary>
        private const float OvershootScale = 1.08f;
        private const float SettleDuration = 0.05f;

        private const float BreathCycleDuration = 2.5f;
        private const float BreathScaleAmount = 0.025f;
        private const float BreathAlphaMin = 0.55f;
        private const float BreathAlphaMax = 0.75f;

        private const float SkewCycleDuration = 4.0f;
        private const float SkewAmount = 0.008f; // data units, max corner displacement

        private float _time;
        private MeshRenderer _renderer;
        private MeshFilter _meshFilter;
        /// <summary>
        /// Writing skewed vertices to a shared mesh would distort every selection using it.
        /// </summary>
        private Mesh _meshInstance; // instantiated copy so we don't modify the shared mesh
        private Material _matInstance; // instantiated to allow alpha animation
        private Vector3 _baseScale;
        private Vector3[] _baseVerts;
        private Color _baseColor;

        private enum Phase { Entrance, Settle, Idle }
        private Phase _phase;
        private float _phaseTime;
        private Vector3[] _skewVerts; // reused buffer for skewed vertices

        private void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            _meshFilter = GetComponent<MeshFilter>();
            _baseScale = transform.localScale;

            if (_renderer != null)
            {
                _matInstance = new Material(_renderer.sharedMaterial);
                _renderer.material = _matInstance;
                _baseColor = _matInstance.color;
            }

            if (_meshFilter != null && _meshFilter.sharedMesh != null)
            {
                _meshInstance = _meshFilter.mesh; // creates an instance copy
                _baseVerts = _meshInstance.vertices;
            }

            // Start at zero scale for entrance animation
            transform.localScale = Vector3.zero;
            _phase = Phase.Entrance;
            _phaseTime = 0;
        }

        /// <summary>
        /// Flips straight to the Idle pose and cancels the pop-in. Level-down uses this:
        /// the selection is only moving UP, so the incoming ring reads as having always
        /// been there instead of re-popping at every level it walks through.
        /// </summary>
        public void SkipEntrance()
        {
            _phase = Phase.Idle;
            _phaseTime = 0;
            transform.localScale = _baseScale;
            if (_matInstance != null)
            {
                Color c = _baseColor;
                // Midpoint alpha 0.65, which is the value the idle breath passes through when its
                // sine is zero.
                c.a = Mathf.Lerp(BreathAlphaMin, BreathAlphaMax, 0.5f);
                _matInstance.color = c;
            }
        }

        private void Update()
        {
            // World Asleep: freeze the pulse/skew animation while the
            // world is asleep.
            if (Flow.WriterViewMode.WorldAsleep) return;

            _time += Time.deltaTime;
            _phaseTime += Time.deltaTime;

            switch (_phase)
            {
                case Phase.Entrance:
                    UpdateEntrance();
                    break;
                case Phase.Settle:
                    UpdateSettle();
                    break;
                case Phase.Idle:
                    UpdateIdle();
                    break;
            }
        }

        private void UpdateEntrance()
        {
            float t = Mathf.Clamp01(_phaseTime / EntranceDuration);
            // Ease-out cubic
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);

            float scaleFactor = Mathf.Lerp(0f, OvershootScale, eased);
            transform.localScale = _baseScale * scaleFactor;

            if (_matInstance != null)
            {
                Color c = _baseColor;
                c.a = Mathf.Lerp(0f, BreathAlphaMax, eased);
                _matInstance.color = c;
            }

            if (t >= 1f)
            {
                _phase = Phase.Settle;
                _phaseTime = 0;
            }
        }

        private void UpdateSettle()
        {
            float t = Mathf.Clamp01(_phaseTime / SettleDuration);
            // Shrink from overshoot down to 1.0
            float eased = 1f - (1f - t) * (1f - t); // ease-out quad
            float scaleFactor = Mathf.Lerp(OvershootScale, 1f, eased);
            transform.localScale = _baseScale * scaleFactor;

            if (t >= 1f)
            {
                _phase = Phase.Idle;
                _phaseTime = 0;
                transform.localScale = _baseScale;
            }
        }

        private void UpdateIdle()
        {
            // Breathing: scale pulse
            float breathT = (_time / BreathCycleDuration) * Mathf.PI * 2f;
            // Example: scale swings between 0.975 and 1.025 of base over each 2.5s cycle.
            float breathScale = 1f + Mathf.Sin(breathT) * BreathScaleAmount;
            transform.localScale = _baseScale * breathScale;

            // Breathing: alpha pulse
            if (_renderer != null)
            {
                float alphaT = (Mathf.Sin(breathT) + 1f) * 0.5f; // 0..1
                Color c = _baseColor;
                c.a = Mathf.Lerp(BreathAlphaMin, BreathAlphaMax, alphaT);
                _matInstance.color = c;
            }

            // Corner skew: subtle horizontal shear over a 4s cycle
            if (_meshFilter != null && _baseVerts != null && _baseVerts.Length == 4)
            {
                float skewT = (_time / SkewCycleDuration) * Mathf.PI * 2f;
                float shear = Mathf.Sin(skewT) * SkewAmount;
                ApplySkew(shear);
            }
        }

        /// <summary>
        /// Applies a horizontal shear to mesh vertices.
        /// The shear pushes horizontal edges left/right by displacing corners
        /// proportionally to their vertical position.
        /// </summary>
        private void ApplySkew(float shear)
        {
            if (_meshInstance == null) return;

            if (_skewVerts == null || _skewVerts.Length != _baseVerts.Length)
                _skewVerts = new Vector3[_baseVerts.Length];
            for (int i = 0; i < _skewVerts.Length; i++)
            {
                _skewVerts[i] = _baseVerts[i];
                // Shear along X proportional to Y (vertical position)
                _skewVerts[i].x += _baseVerts[i].y * shear;
            }
            _meshInstance.vertices = _skewVerts;
            // Bounds are recalculated so the sheared corners are not culled against stale bounds.
            _meshInstance.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // Clean up instantiated material and mesh to avoid leaks
            if (_matInstance != null)
                Destroy(_matInstance);
            if (_meshInstance != null)
                Destroy(_meshInstance);
        }
    }
}
