// Stand-in for Unity's event data (AbstractEventData, BaseEventData, PointerEventData, RaycastResult): what pointer handlers receive. Part of the engine stand-in (see README).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        public bool used { get; private set; }

        public virtual void Use() => used = true;

        internal void ResetUsed() => used = false;
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            EventSystem = eventSystem;
        }

        internal EventSystem EventSystem { get; }
    }

    /// <summary>One hit of an EventSystem raycast; the list is ordered topmost first.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject;

        /// <summary>Camera the hit canvas is seen through (null for screen-space canvases).</summary>
        internal Camera EventCamera;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2,
        }

        private GameObject _pointerPress;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; }
        public bool eligibleForClick { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();

        /// <summary>The object that took the press; setting it remembers the previous one for double clicks.</summary>
        public GameObject pointerPress
        {
            get => _pointerPress;
            set
            {
                if (_pointerPress == value) return;
                LastPress = _pointerPress;
                _pointerPress = value;
            }
        }

        internal GameObject LastPress { get; private set; }
        internal GameObject PointerClick { get; set; }

        public Camera pressEventCamera => pointerPressRaycast.EventCamera;
    }
}
