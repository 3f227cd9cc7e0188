using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.UI
{
    // Grows the target from 1.0 to hoverScale over `duration` seconds of
    // unscaled time while hovered and tappable, then eases back.
    public class HoverScale : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public RectTransform target;
        public float hoverScale = 1.08f;
        public float duration = 0.12f;    // 0.12s
        public bool scaleFromCenter;

        // Optional extra gate; null means always tappable.
        public System.Func<bool> tappableWhen;

        Selectable _selectable;
        bool _hovered;
        float _t;  // 0 at rest, 1 at full hoverScale
        Vector2 _restPos;       // rest anchoredPosition, captured while at rest
        bool _restKnown;        // false until the first Update captures _restPos

        // Receives the same hover state as this component.
        public HoverScale alsoGrows;

        public void OnPointerEnter(PointerEventData e)
        {
            _hovered = true;
            if (alsoGrows != null)
            {
                // Only the hover flag is shared; the other component still applies its own
                // tappable gate and timing.
                alsoGrows._hovered = true;
            }
        }

        public void OnPointerExit(PointerEventData e)
        {
            _hovered = false;
            if (alsoGrows != null)
            {
                alsoGrows._hovered = false;
            }
        }

        /// <summary>
        /// Both gates must pass; losing interactability while hovered eases back down even without
        /// a pointer exit.
        /// </summary>
        bool IsTappable => (_selectable == null || _selectable.interactable) && (tappableWhen == null || tappableWhen());

        void Awake() => _selectable = GetComponent<Selectable>();

        void Update()
        {
            if (target == null)
            {
                return;
            }

            bool wantHover = _hovered && IsTappable;
            // The step is a fraction of the full 0..1 range, so a full grow takes `duration`
            // seconds regardless of time scale; a zero or negative duration jumps straight to the
            // end.
            _t = Mathf.MoveTowards(_t, wantHover ? 1f : 0f, duration > 0f ? Time.unscaledDeltaTime / duration : 1f);

            // Rest position is only captured at scale 1, so layout moves while idle are followed
            // but never the shifted hover position.
            if (_t <= 0f)
            {
                if (target.localScale.x != 1f)
                {
                    if (scaleFromCenter && _restKnown)
                    {
                        target.anchoredPosition = _restPos;
                    }
                    target.localScale = Vector3.one;
                }
                // Idle: track wherever the rect is currently resting.
                _restPos = target.anchoredPosition;
                _restKnown = true;
                return;
            }

            // Covers a first frame that is already mid-hover, before any idle frame captured the
            // rest position.
            if (!_restKnown)
            {
                _restPos = target.anchoredPosition;
                _restKnown = true;
            }

            // Eased 1 -> hoverScale, scaled about the target's own pivot...
            float s = Mathf.Lerp(1f, hoverScale, Mathf.SmoothStep(0f, 1f, _t));
            target.localScale = new Vector3(s, s, 1f);

            // ...and, when asked, shifted so the scale grows from the rect's
            // center rather than its pivot.
            if (scaleFromCenter)
            {
                Vector2 c = Vector2.Scale(
                    new Vector2(0.5f, 0.5f) - target.pivot,
                    target.rect.size);
                // Offset from pivot to center grows by (s-1)*c; e.g. pivot (0,0), size 200x100, s
                // 1.08 moves the rect by (-8,-4) so the center stays put.
                target.anchoredPosition = _restPos - (s - 1f) * c;
            }
        }
    }
}
