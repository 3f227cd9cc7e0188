using System.Collections.Generic;
using UnityEngine;
using TMPro;
using MiroRo.Core;
using MiroRo.Data;

namespace MiroRo.Grid
{
    using Input = UnityEngine.Input;

    /// <summary>
    /// Shows a transparent preview of a deck card hovering over the grid before placement.
    /// Tilts up ~12 degrees and follows the mouse on the data plane.
    /// On drop, animates to flat at target position then destroys itself.
    /// </summary>
    public class PlacementGhost : MonoBehaviour
    {
        /// <summary>
        /// Single scene-wide instance; Awake destroys any later copy, so only the first
        /// PlacementGhost stays reachable through this property.
        /// </summary>
        public static PlacementGhost Instance { get; private set; }

        private GameObject _ghost;
        private string _elementId;
        private bool _isActive;
        private Camera _mainCamera;

        private const float GhostAlpha = 0.55f;
        // grayscale tint when the drop target is blocked
        private bool _blocked;
        /// <summary>
        /// Colors captured after the ghost alpha was applied, so SetBlocked can restore them
        /// exactly after a gray tint.
        /// </summary>
        private readonly List<(Material mat, Color original)> _ghostMatColors
            = new List<(Material, Color)>();
        private readonly List<(TextMeshPro tmp, Color original)> _ghostTextColors
            = new List<(TextMeshPro, Color)>();
        private const float HoverHeight = 0.08f; // data units above grid
        private const float TiltAngleX = 12f; // degrees tilt toward camera
        /// <summary>
        /// Final rotation the drop animation slerps to; it carries the counter-roll but no tilt, so
        /// the card lands flat.
        /// </summary>
        private Quaternion _restRot = Quaternion.identity; // view-locked counter-roll

        // Drop animation state
        private bool _isDropping;
        private Vector3 _dropStartPos;
        private Quaternion _dropStartRot;
        private Vector3 _dropEndPos;
        private float _dropTimer;
        /// <summary>
        /// Seconds, measured on unscaled time so the drop still finishes when Time.timeScale is
        /// zero.
        /// </summary>
        private const float DropDuration = 0.18f;
        private System.Action _onDropComplete;

        public bool IsActive => _isActive;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            DestroyGhost();
        }

        private void Update()
        {
            // The drop animation runs even though _isActive is already false, so it must be
            // checked before the active guard below.
            if (_isDropping)
            {
                UpdateDropAnimation();
                return;
            }

            if (!_isActive || _ghost == null) return;

            if (_mainCamera == null)
                _mainCamera = Camera.main;
            if (_mainCamera == null) return;

            // Position ghost at mouse position on the grid plane (z=0.11, above cards)
            Vector2 dataPos = ScreenToDataOnPlane(Input.mousePosition);
            // z of 0.11 keeps the hovering ghost above placed cards; the landing spot uses 0.03.
            Vector3 worldPos = CoordinateMapper.DataToWorld(dataPos, 0.11f);
            _ghost.transform.position = worldPos;
        }

        /// <summary>Show a ghost preview of the element at the mouse position.</summary>
        public void Show(string elementId, ElementType elementType)
        {
            // Any previous ghost and its material copies are torn down first, so repeated calls
            // never stack visuals.
            DestroyGhost();
            _elementId = elementId;
            _mainCamera = Camera.main;
            _isDropping = false;

            // Build the visual via CardManager's shared visual construction
            _ghost = BuildGhostVisual(elementId);

            if (_ghost == null) return;

            float viewRoll = CameraController.Instance != null
                ? CameraController.Instance.AppliedViewRoll : 0f;
            var el = StoryRegistry.Instance?.GetElement(elementId);
            // Only elements that CardManager says counter the roll get the view roll; others keep
            // zero roll.
            float counterRoll = el != null && CardManager.CountersRoll(el) ? viewRoll : 0f;
            _restRot = Quaternion.Euler(0, 0, counterRoll);
            _ghost.transform.rotation = Quaternion.Euler(TiltAngleX, 0, counterRoll);
            _blocked = false;
            _isActive = true;
        }

        // Dim/gray tint while the drop is blocked
        public void SetBlocked(bool blocked)
        {
            // Repeated calls with the same state do nothing; the flag is still stored while
            // inactive, but colors are only touched when a ghost exists.
            if (_blocked == blocked) return;
            _blocked = blocked;
            if (!_isActive || _ghost == null) return;
            foreach (var (mat, original) in _ghostMatColors)
                if (mat != null) mat.color = blocked ? Grayscale(original) : original;
            foreach (var (tmp, original) in _ghostTextColors)
                if (tmp != null) tmp.color = blocked ? Grayscale(original) : original;
        }

        private static Color Grayscale(Color c)
        {
            // Luminance keeps the perceived brightness, and alpha is kept, so a blocked ghost
            // stays just as see-through.
            float g = c.grayscale;
            return new Color(g, g, g, c.a);
        }

        /// <summary>Animate ghost to the target position lying flat, then destroy.</summary>
        public void DropToPosition(Vector2 dataPosition, System.Action onComplete)
        {
            // With nothing to animate the callback still runs at once, so callers can always rely
            // on it firing exactly once.
            if (_ghost == null || !_isActive)
            {
                onComplete?.Invoke();
                return;
            }

            // Clearing _isActive stops Update from snapping the ghost back to the mouse while it
            // falls.
            _isActive = false;
            _isDropping = true;
            _dropTimer = 0;
            _onDropComplete = onComplete;
            _dropStartPos = _ghost.transform.position;
            _dropStartRot = _ghost.transform.rotation;
            // Land at view-locked roll.
            _dropEndPos = CoordinateMapper.DataToWorld(dataPosition, 0.03f);
        }

        /// <summary>Hide and destroy the ghost without animation.</summary>
        public void Hide()
        {
            _isActive = false;
            _isDropping = false;
            DestroyGhost();
        }

        private void UpdateDropAnimation()
        {
            // If the ghost was destroyed elsewhere mid-drop, the callback still fires so the
            // caller is not left waiting.
            if (_ghost == null)
            {
                _isDropping = false;
                _onDropComplete?.Invoke();
                _onDropComplete = null;
                return;
            }

            _dropTimer += Time.unscaledDeltaTime;
            // Example: after 0.09s t is 0.5 and the cubic ease gives 0.875, so most of the motion
            // happens early.
            float t = Mathf.Clamp01(_dropTimer / DropDuration);
            // Ease-out cubic
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);

            _ghost.transform.position = Vector3.Lerp(_dropStartPos, _dropEndPos, eased);
            _ghost.transform.rotation = Quaternion.Slerp(_dropStartRot, _restRot, eased);

            // Fade ghost alpha up toward full opacity on landing
            float alpha = Mathf.Lerp(GhostAlpha, 1f, eased);
            SetGhostAlpha(alpha);

            if (t >= 1f)
            {
                _isDropping = false;
                // The callback is cleared and the ghost destroyed before invoking, so a callback
                // that calls Show again starts from a clean state.
                var callback = _onDropComplete;
                _onDropComplete = null;
                DestroyGhost();
                callback?.Invoke();
            }
        }

        /// <summary>
        /// Build the ghost visual using CardManager's shared visual construction pipeline.
        /// Then convert all materials to transparent versions.
        /// </summary>
        private GameObject BuildGhostVisual(string elementId)
        {
            var cardManager = CardManager.Instance;
            var registry = StoryRegistry.Instance;
            if (cardManager == null || registry == null) return null;

            Element element = registry.GetElement(elementId);
            if (element == null) return null;

            // Use CardManager's shared visual construction — parent under PlacementGhost
            GameObject visual = cardManager.CreateElementVisual(element, transform);
            if (visual == null) return null;

            visual.name = "PlacementGhost";

            // Identify TMP GameObjects — they use pre-configured SDF font atlases
            // that garble under Sprites/Default, so skip material replacement for them.
            var tmpMeshRenderers = new HashSet<MeshRenderer>();
            foreach (var tmp in visual.GetComponentsInChildren<TextMeshPro>(true))
            {
                var tmpMr = tmp.GetComponent<MeshRenderer>();
                if (tmpMr != null)
                    tmpMeshRenderers.Add(tmpMr);
                foreach (var childMr in tmp.GetComponentsInChildren<MeshRenderer>(true))
                    tmpMeshRenderers.Add(childMr);
            }

            // Convert mesh renderer materials to transparent, capturing original colors
            _ghostMatColors.Clear();
            _ghostTextColors.Clear();
            foreach (var mr in visual.GetComponentsInChildren<MeshRenderer>())
            {
                if (tmpMeshRenderers.Contains(mr)) continue;

                Color c = mr.material.color;
                // Reading mr.material makes a per-renderer copy; it is destroyed here because it
                // is replaced right away.
                Destroy(mr.material);

                var mat = new Material(Shader.Find("Sprites/Default"));
                mat.color = new Color(c.r, c.g, c.b, GhostAlpha);
                // Render queue 3200 draws after the default transparent queue of 3000, so the
                // ghost sits over other transparent objects.
                mat.renderQueue = 3200;
                mr.material = mat;
                _ghostMatColors.Add((mat, mat.color));
            }

            // Make TMP text elements semi-transparent, capturing original colors
            foreach (var tmp in visual.GetComponentsInChildren<TextMeshPro>())
            {
                Color c = tmp.color;
                c.a = GhostAlpha;
                tmp.color = c;
                _ghostTextColors.Add((tmp, c));
            }

            return visual;
        }

        private void SetGhostAlpha(float alpha)
        {
            if (_ghost == null) return;

            // Text renderers pass the _Color check too, so their material alpha is set here as
            // well as through tmp.color below.
            var mrs = _ghost.GetComponentsInChildren<MeshRenderer>();
            foreach (var mr in mrs)
            {
                if (mr.sharedMaterial == null || !mr.sharedMaterial.HasProperty("_Color"))
                    continue;

                Material mat = mr.material;
                Color c = mat.color;
                c.a = alpha;
                mat.color = c;
            }

            var texts = _ghost.GetComponentsInChildren<TextMeshPro>();
            foreach (var tmp in texts)
            {
                Color c = tmp.color;
                c.a = alpha;
                tmp.color = c;
            }
        }

        private void DestroyGhost()
        {
            if (_ghost != null)
            {
                // Clean up instantiated materials (not shared/cached ones)
                var mrs = _ghost.GetComponentsInChildren<MeshRenderer>();
                foreach (var mr in mrs)
                {
                    // Only materials with _Color are destroyed; TMP font materials are reached
                    // here too through mr.material.
                    if (mr.material != null && mr.material.HasProperty("_Color"))
                        Destroy(mr.material);
                }
                Destroy(_ghost);
                _ghost = null;
            }
            _ghostMatColors.Clear();
            _ghostTextColors.Clear();
            _elementId = null;
        }

        /// <summary>Project mouse to the data plane (z=0 world = grid surface).</summary>
        private Vector2 ScreenToDataOnPlane(Vector3 screenPos)
        {
            if (_mainCamera == null) return Vector2.zero;

            Ray ray = _mainCamera.ScreenPointToRay(screenPos);

            // A ray nearly parallel to the grid plane never meets it, so the ray origin is used
            // instead of dividing by almost zero.
            if (Mathf.Abs(ray.direction.z) > 0.0001f)
            {
                // Solves origin.z + t*direction.z = 0, the grid plane at world z 0.
                float t = -ray.origin.z / ray.direction.z;
                // A negative t means the plane lies behind the camera, and the mouse maps to the
                // data origin.
                if (t < 0) return Vector2.zero;
                Vector3 worldPos = ray.origin + ray.direction * t;
                return CoordinateMapper.WorldToData(worldPos);
            }

            return CoordinateMapper.WorldToData(ray.origin);
        }
    }
}
