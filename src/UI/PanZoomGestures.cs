using System;
using UnityEngine;
using MiroRo.Analytics;

namespace MiroRo.UI
{
    /// <summary>
    /// Pan and zoom of a UI board (the chapters board, the illustrator's chapter board): a left
    /// drag over the viewport pans, a release without movement is a click, the wheel zooms toward
    /// the pointer with a short glide. The board reads <see cref="Nav"/> in OnChanged and applies
    /// it to its content (anchoredPosition = Pan, scale = Zoom), clamping as it likes.
    /// </summary>
    public class PanZoomGestures
    {
        /// <summary>The board's view: content offset in viewport units and its scale.</summary>
        public class Navigation
        {
            public Vector2 Pan;
            public float Zoom = 1f;
            public float MinZoom = 0.25f;
            public float MaxZoom = 4f;

            public void PanBy(Vector2 delta)
            {
                Pan += delta;
            }
        }

        /// <summary>A release within this many screen pixels of the press is a click.</summary>
        private const float CLICK_TOL_PX = 6f;
        /// <summary>One wheel notch scales the zoom by e^0.12.</summary>
        private const float WHEEL_STEP = 0.12f;
        /// <summary>Exponential glide rate of the zoom, per second.</summary>
        private const float ZOOM_RATE = 16f;

        public Navigation Nav { get; }
        /// <summary>Said to the analytics ledger once per pan ("pan the chapters board").</summary>
        public string PanVerb;
        public Action OnChanged;
        public Action<Vector2> OnClick;

        private bool _pressing;
        private bool _dragging;
        private Vector2 _downScreen;
        private Vector2 _downPan;
        private bool _gliding;
        private float _zoomTarget = 1f;
        private Vector2 _pivot;

        /// <param name="nav">A view to drive; null makes one of its own.</param>
        public PanZoomGestures(Navigation nav)
        {
            Nav = nav ?? new Navigation();
        }

        /// <summary>Where the zoom is gliding to (the zoom itself when no glide runs).</summary>
        public float ZoomTarget => _gliding ? _zoomTarget : Nav.Zoom;

        /// <summary>Glides the zoom to <paramref name="zoom"/>, keeping the viewport point <paramref name="pivot"/> still.</summary>
        public void SetZoomTarget(float zoom, Vector2 pivot)
        {
            _zoomTarget = Mathf.Clamp(zoom, Nav.MinZoom, Nav.MaxZoom);
            _pivot = pivot;
            _gliding = true;
        }

        /// <summary>Stops a zoom glide where it is (after the board set the zoom itself).</summary>
        public void CancelZoomGlide()
        {
            _gliding = false;
        }

        /// <summary>Abandons a press or pan in progress; the pan goes back to where it began.</summary>
        public void Cancel()
        {
            if (!_pressing) return;
            bool moved = _dragging;
            _pressing = false;
            _dragging = false;
            if (!moved) return;
            Nav.Pan = _downPan;
            OnChanged?.Invoke();
        }

        public void TickZoom(float dt)
        {
            if (!_gliding) return;
            float old = Nav.Zoom;
            float next = Mathf.Lerp(old, _zoomTarget, 1f - Mathf.Exp(-ZOOM_RATE * dt));
            if (Mathf.Abs(next - _zoomTarget) < 0.0005f)
            {
                next = _zoomTarget;
                _gliding = false;
            }
            if (old <= 0f) return;
            // The content point under the pivot stays under it: pivot = pan + point * zoom.
            Vector2 point = (_pivot - Nav.Pan) / old;
            Nav.Zoom = next;
            Nav.Pan = _pivot - point * next;
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Press, drag and release over <paramref name="viewport"/>. A press is taken only when
        /// the pointer is <paramref name="over"/> the board and the board <paramref name="allow"/>s it.
        /// </summary>
        public void HandleDrag(RectTransform viewport, bool over, bool allow = true)
        {
            if (viewport == null) return;
            Vector2 mouse = UnityEngine.Input.mousePosition;
            if (!allow)
            {
                Cancel();
                return;
            }
            if (UnityEngine.Input.GetMouseButtonDown(0) && over)
            {
                _pressing = true;
                _dragging = false;
                _downScreen = mouse;
                _downPan = Nav.Pan;
            }
            if (!_pressing) return;

            if (UnityEngine.Input.GetMouseButton(0))
            {
                if (!_dragging && (mouse - _downScreen).sqrMagnitude > CLICK_TOL_PX * CLICK_TOL_PX)
                {
                    _dragging = true;
                    if (!string.IsNullOrEmpty(PanVerb)) PulseLedger.Consume(PanVerb);
                }
                if (_dragging)
                {
                    Nav.Pan = _downPan + LocalDelta(viewport, _downScreen, mouse);
                    OnChanged?.Invoke();
                }
            }
            if (UnityEngine.Input.GetMouseButtonUp(0))
            {
                bool click = !_dragging;
                _pressing = false;
                _dragging = false;
                if (click) OnClick?.Invoke(mouse);
            }
        }

        /// <summary>The wheel zooms toward the pointer while it is over the board.</summary>
        public void HandleScroll(RectTransform viewport, bool over)
        {
            if (viewport == null || !over) return;
            float wheel = UnityEngine.Input.mouseScrollDelta.y;
            if (wheel == 0f) return;
            Vector2 pivot;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, UnityEngine.Input.mousePosition, null, out pivot))
                pivot = Vector2.zero;
            SetZoomTarget(ZoomTarget * Mathf.Exp(wheel * WHEEL_STEP), pivot);
        }

        private static Vector2 LocalDelta(RectTransform rt, Vector2 fromScreen, Vector2 toScreen)
        {
            Vector2 a, b;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, fromScreen, null, out a)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, toScreen, null, out b))
                return b - a;
            return toScreen - fromScreen;
        }

        /// <summary>
        /// Clamps a pan so at least <paramref name="keep"/> units of the content extent stay
        /// inside a view of half-size <paramref name="halfView"/> centred on the origin.
        /// </summary>
        public static Vector2 ClampPanToBounds(Vector2 pan, float zoom, Vector2 extentMin, Vector2 extentMax,
            Vector2 halfView, float keep)
        {
            return new Vector2(
                ClampAxis(pan.x, zoom, extentMin.x, extentMax.x, halfView.x, keep),
                ClampAxis(pan.y, zoom, extentMin.y, extentMax.y, halfView.y, keep));
        }

        private static float ClampAxis(float pan, float zoom, float min, float max, float half, float keep)
        {
            // The content's far edge must stay past the view's near edge by keep, and vice versa.
            float lo = -half + keep - max * zoom;
            float hi = half - keep - min * zoom;
            if (lo > hi) return (lo + hi) * 0.5f;
            return Mathf.Clamp(pan, lo, hi);
        }
    }
}
