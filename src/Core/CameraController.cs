using UnityEngine;
using MiroRo.Flow;

namespace MiroRo.Core
{
    /// <summary>
    /// Drives the main camera over the map. Positions are data-space points (see
    /// CoordinateMapper); the camera glides toward a target position and ortho size, and rolls
    /// about its view axis so the story flow reads in the chosen direction. A roll of 0 reads up
    /// the screen, 90 left to right, 180 down and 270 right to left (the same quarter turns the
    /// arrow keys are mapped by in InputHandler and the Layout Maker).
    /// </summary>
    public class CameraController : MonoBehaviour
    {
        public static CameraController Instance { get; private set; }

        private const float DEFAULT_ORTHO = 12f;
        private const float MIN_ORTHO = 1.5f;
        private const float MAX_ORTHO = 120f;
        /// <summary>The orientation a freshly loaded series opens in: flow reads left to right.</summary>
        private const float DEFAULT_FLOW_ROLL = 90f;
        /// <summary>The camera sits this far in front of the map plane (world z), looking along +z.</summary>
        private const float CAMERA_Z = -10f;
        /// <summary>Exponential glide rates, per second, for position, zoom and roll.</summary>
        private const float POSITION_RATE = 14f;
        private const float ZOOM_RATE = 14f;
        private const float ROLL_RATE = 10f;
        /// <summary>One wheel notch changes the ortho size by this factor.</summary>
        private const float WHEEL_ZOOM_STEP = 0.12f;
        /// <summary>Two-finger scroll: screen pixels per unit of scroll delta.</summary>
        private const float SCROLL_PAN_PX = 18f;
        /// <summary>Edge pan speed at full strength, in screen pixels per second.</summary>
        private const float EDGE_PAN_PX_PER_SECOND = 900f;
        /// <summary>Edge pan is held off this long after wheel activity, so zooming near an edge
        /// does not also slide the map.</summary>
        private const float SCROLL_QUIET_SECONDS = 0.25f;
        /// <summary>EnsureVisible keeps a point inside this viewport margin.</summary>
        private const float VISIBLE_MARGIN = 0.12f;

        private Camera _camera;
        private Vector2 _targetPosition;
        private Vector2 _currentPosition;
        private float _targetOrtho = DEFAULT_ORTHO;
        private float _currentOrtho = DEFAULT_ORTHO;
        private float _orientationRoll = DEFAULT_FLOW_ROLL;
        private float _appliedRoll = DEFAULT_FLOW_ROLL;
        private bool _inTransitionRoll;
        private bool _hasFence;
        private Rect _fence;
        private float _lastScrollTime = -1f;

        /// <summary>Where the camera is heading, in data space.</summary>
        public Vector2 TargetPosition => _targetPosition;

        /// <summary>Where the camera is this frame, in data space.</summary>
        public Vector2 CurrentDataPosition => _currentPosition;

        /// <summary>The camera's current orthographic half-height.</summary>
        public float OrthoSize => _currentOrtho;

        /// <summary>The chosen flow orientation (0, 90, 180 or 270).</summary>
        public float OrientationRoll => _orientationRoll;

        /// <summary>The roll the camera shows this frame; labels counter it to stay readable.</summary>
        public float AppliedViewRoll => _appliedRoll;

        /// <summary>True when the flow runs across the screen (a roll of 90 or 270).</summary>
        public bool IsHorizontalFlow => (Mathf.RoundToInt(_orientationRoll / 90f) & 1) == 1;

        /// <summary>
        /// The roll used inside the Layout Maker: a horizontal orientation is kept as chosen,
        /// a vertical one reads left to right there, like its timeline.
        /// </summary>
        public float LayoutMakerRollTarget => IsHorizontalFlow ? _orientationRoll : 90f;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            _camera = GetComponent<Camera>();
            if (_camera != null)
            {
                _camera.orthographic = true;
                _camera.orthographicSize = _currentOrtho;
            }
            Apply();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            // Frame-rate independent exponential approach.
            float kPos = 1f - Mathf.Exp(-POSITION_RATE * dt);
            float kZoom = 1f - Mathf.Exp(-ZOOM_RATE * dt);
            _currentPosition = Vector2.Lerp(_currentPosition, _targetPosition, kPos);
            _currentOrtho = Mathf.Lerp(_currentOrtho, _targetOrtho, kZoom);

            // While the Layout Maker drives a roll transition it sets the roll itself.
            if (!_inTransitionRoll)
            {
                bool inLayoutMaker = LayoutMakerViewMode.Instance != null
                    && LayoutMakerViewMode.Instance.RollToLayoutMaker;
                float wanted = inLayoutMaker ? LayoutMakerRollTarget : _orientationRoll;
                _appliedRoll = Mathf.LerpAngle(_appliedRoll, wanted, 1f - Mathf.Exp(-ROLL_RATE * dt));
                if (Mathf.Abs(Mathf.DeltaAngle(_appliedRoll, wanted)) < 0.01f) _appliedRoll = wanted;
            }
            Apply();
        }

        /// <summary>Puts the camera transform and ortho size where the current state says.</summary>
        private void Apply()
        {
            // The data plane maps to world z = 0; the camera looks at it from CAMERA_Z.
            transform.position = CoordinateMapper.DataToWorld(_currentPosition, CAMERA_Z);
            transform.rotation = Quaternion.Euler(0f, 0f, _appliedRoll);
            if (_camera != null) _camera.orthographicSize = _currentOrtho;
        }

        /// <summary>Back to the default flow orientation at once (a series was just opened).</summary>
        public void ApplyDefaultOrientation()
        {
            _orientationRoll = DEFAULT_FLOW_ROLL;
            _appliedRoll = DEFAULT_FLOW_ROLL;
            _inTransitionRoll = false;
            Apply();
        }

        /// <summary>Sets the flow orientation; the view rolls to it over a few frames.</summary>
        public void SetFlowOrientation(float degrees)
        {
            _orientationRoll = Mathf.Repeat(Mathf.Round(degrees / 90f) * 90f, 360f);
            Debug.Log($"[CameraController] Flow orientation {_orientationRoll:0}");
        }

        /// <summary>The Layout Maker's transition sets the roll frame by frame.</summary>
        public void SetTransitionRoll(float roll)
        {
            _inTransitionRoll = true;
            _appliedRoll = roll;
            Apply();
        }

        /// <summary>Ends a transition roll; the usual roll glide takes over again.</summary>
        public void EndTransitionRoll()
        {
            _inTransitionRoll = false;
        }

        /// <summary>Sets position and zoom at once, target and current alike.</summary>
        public void RestoreState(Vector2 position, float ortho)
        {
            _targetPosition = _currentPosition = position;
            _targetOrtho = _currentOrtho = Mathf.Clamp(ortho, MIN_ORTHO, MAX_ORTHO);
            Apply();
        }

        /// <summary>Moves the camera at once (drag pans), kept inside the content fence.</summary>
        public void SetPositionImmediate(Vector2 position)
        {
            _targetPosition = _currentPosition = Fence(position);
            Apply();
        }

        /// <summary>
        /// Converts a screen-pixel offset to the data-space offset it covers at the current
        /// zoom and roll.
        /// </summary>
        public Vector2 ScreenDeltaToData(Vector2 screenDelta)
        {
            float worldPerPixel = 2f * _currentOrtho / Mathf.Max(1, Screen.height);
            Vector3 world = Quaternion.Euler(0f, 0f, _appliedRoll)
                * new Vector3(screenDelta.x * worldPerPixel, screenDelta.y * worldPerPixel, 0f);
            // The mapping is linear, so an offset maps like a point minus the origin.
            return CoordinateMapper.WorldToData(world) - CoordinateMapper.WorldToData(Vector3.zero);
        }

        /// <summary>
        /// Zooms by <paramref name="amount"/> (wheel notches, or pinch magnification) keeping
        /// <paramref name="dataPoint"/> where it is on screen.
        /// </summary>
        public void ZoomTowardPoint(float amount, Vector2 dataPoint, bool fromWheel)
        {
            if (amount == 0f) return;
            // A wheel notch is a fixed step; a pinch delta is already a fraction.
            float factor = fromWheel ? Mathf.Exp(-amount * WHEEL_ZOOM_STEP) : 1f / (1f + amount);
            if (factor <= 0f) return;
            float newOrtho = Mathf.Clamp(_targetOrtho * factor, MIN_ORTHO, MAX_ORTHO);
            float ratio = newOrtho / _targetOrtho;
            _targetPosition = Fence(dataPoint + (_targetPosition - dataPoint) * ratio);
            _targetOrtho = newOrtho;
        }

        /// <summary>Records wheel use, which holds off edge panning for a moment.</summary>
        public void ReportScrollActivity(float magnitude)
        {
            if (magnitude > 0f) _lastScrollTime = Time.unscaledTime;
        }

        /// <summary>Two-finger scroll pans the map, in scroll-delta units on screen axes.</summary>
        public void PanByScroll(float dx, float dy)
        {
            Vector2 delta = ScreenDeltaToData(new Vector2(dx, dy) * SCROLL_PAN_PX);
            _targetPosition = Fence(_targetPosition - delta);
        }

        /// <summary>
        /// Pans toward a screen edge; <paramref name="axis"/> runs −1..1 on each screen axis.
        /// </summary>
        public void EdgePan(Vector2 axis)
        {
            if (_lastScrollTime >= 0f && Time.unscaledTime - _lastScrollTime < SCROLL_QUIET_SECONDS) return;
            Vector2 delta = ScreenDeltaToData(axis * (EDGE_PAN_PX_PER_SECOND * Time.unscaledDeltaTime));
            _targetPosition = Fence(_targetPosition + delta);
        }

        /// <summary>Nudges the camera just enough that a data point is inside the view.</summary>
        public void EnsureVisible(Vector2 dataPoint)
        {
            if (_camera == null) return;
            // Tested against where the camera is heading, so repeated calls do not overshoot.
            Vector2 saved = _currentPosition;
            _currentPosition = _targetPosition;
            Apply();
            Vector3 vp = _camera.WorldToViewportPoint(CoordinateMapper.DataToWorld(dataPoint, 0f));
            _currentPosition = saved;
            Apply();

            float dx = 0f, dy = 0f;
            if (vp.x < VISIBLE_MARGIN) dx = vp.x - VISIBLE_MARGIN;
            else if (vp.x > 1f - VISIBLE_MARGIN) dx = vp.x - (1f - VISIBLE_MARGIN);
            if (vp.y < VISIBLE_MARGIN) dy = vp.y - VISIBLE_MARGIN;
            else if (vp.y > 1f - VISIBLE_MARGIN) dy = vp.y - (1f - VISIBLE_MARGIN);
            if (dx == 0f && dy == 0f) return;
            Vector2 screenDelta = new Vector2(dx * Screen.width, dy * Screen.height);
            _targetPosition += ScreenDeltaToData(screenDelta);
        }

        /// <summary>Keeps the camera centre inside a data-space rectangle from now on.</summary>
        public void SetContentFence(Rect dataRect)
        {
            _hasFence = true;
            _fence = dataRect;
            _targetPosition = Fence(_targetPosition);
        }

        public void ClearContentFence()
        {
            _hasFence = false;
        }

        private Vector2 Fence(Vector2 p)
        {
            if (!_hasFence) return p;
            return new Vector2(Mathf.Clamp(p.x, _fence.xMin, _fence.xMax),
                Mathf.Clamp(p.y, _fence.yMin, _fence.yMax));
        }
    }
}
