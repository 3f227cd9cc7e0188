// Stand-in for Unity's ScrollRect and RectMask2D: content moved inside a viewport by wheel and drag, and a rect that clips raycasts. Part of the engine stand-in (see README).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Positions are worked out in the viewport's local space from the content's corners. When
    /// not Unrestricted the content is kept covering the viewport (Elastic snaps back at once).
    /// </summary>
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        private static readonly Vector3[] _corners = new Vector3[4];

        private bool _dragging;
        private Vector2 _pointerStart;
        private Vector2 _contentStart;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        private RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        /// <summary>0 at the bottom of the content, 1 at the top.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (!Bounds(out Rect view, out Rect contentBounds)) return 0f;
                if (contentBounds.height <= view.height) return view.yMin > contentBounds.yMin ? 1f : 0f;
                return (view.yMin - contentBounds.yMin) / (contentBounds.height - view.height);
            }
            set
            {
                if (!Bounds(out Rect view, out Rect contentBounds)) return;
                float hidden = contentBounds.height - view.height;
                float wantedMin = view.yMin - value * hidden;
                Vector2 ap = content.anchoredPosition;
                float moved = wantedMin - contentBounds.yMin;
                if (Mathf.Abs(moved) <= 0.01f) return;
                ap.y += moved;
                content.anchoredPosition = ap;
            }
        }

        /// <summary>
        /// The viewport rect and the content bounds in viewport space; content smaller than the
        /// view is grown to the view's size around its pivot, as Unity does.
        /// </summary>
        private bool Bounds(out Rect view, out Rect contentBounds)
        {
            view = default;
            contentBounds = default;
            RectTransform vr = ViewRect;
            if (content == null || vr == null) return false;
            view = vr.rect;
            content.GetWorldCorners(_corners);
            Vector2 min = vr.InverseTransformPoint(_corners[0]);
            Vector2 max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector2 p = vr.InverseTransformPoint(_corners[i]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            Vector2 size = max - min;
            Vector2 centre = (min + max) * 0.5f;
            Vector2 pivot = content.pivot;
            if (view.width > size.x)
            {
                centre.x -= (view.width - size.x) * (pivot.x - 0.5f);
                size.x = view.width;
            }
            if (view.height > size.y)
            {
                centre.y -= (view.height - size.y) * (pivot.y - 0.5f);
                size.y = view.height;
            }
            contentBounds = new Rect(centre - size * 0.5f, size);
            return true;
        }

        /// <summary>How far the content must move back, after moving by delta, to cover the view again.</summary>
        private Vector2 ClampOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted || !Bounds(out Rect view, out Rect cb)) return offset;
            if (horizontal)
            {
                float minOffset = view.xMin - (cb.xMin + delta.x);
                float maxOffset = view.xMax - (cb.xMax + delta.x);
                if (minOffset < -0.001f) offset.x = minOffset;
                else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (vertical)
            {
                float minOffset = view.yMin - (cb.yMin + delta.y);
                float maxOffset = view.yMax - (cb.yMax + delta.y);
                if (maxOffset > 0.001f) offset.y = maxOffset;
                else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }

        private void SetContentPosition(Vector2 position)
        {
            Vector2 ap = content.anchoredPosition;
            if (horizontal) ap.x = position.x;
            if (vertical) ap.y = position.y;
            content.anchoredPosition = ap;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            // Wheel up is positive, but moving the content up shows what is further down.
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += ClampOffset(position - content.anchoredPosition);
            SetContentPosition(position);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out _pointerStart)) return;
            _contentStart = content.anchoredPosition;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(ViewRect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Vector2 position = _contentStart + (local - _pointerStart);
            if (movementType == MovementType.Clamped) position += ClampOffset(position - content.anchoredPosition);
            SetContentPosition(position);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) _dragging = false;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (_dragging || content == null || movementType == MovementType.Unrestricted) return;
            Vector2 offset = ClampOffset(Vector2.zero);
            if (offset != Vector2.zero) SetContentPosition(content.anchoredPosition + offset);
        }
    }

    /// <summary>Clips to its rect: children outside it are not hit by raycasts (nothing is drawn to clip).</summary>
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) =>
            !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, sp, eventCamera);
    }
}
