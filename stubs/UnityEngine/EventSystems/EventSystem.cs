// Stand-in for Unity's EventSystem and StandaloneInputModule: raycasts the UI under the mouse and sends pointer events from Input. Part of the engine stand-in (see README).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The current (first enabled) EventSystem reads the mouse in its Update and sends enter/exit,
    /// down/up/click, drag and scroll events the way Unity's standalone input module does: the
    /// press goes to the first object up the parents with a down (or else click) handler, a click
    /// fires when the release lands on the same click handler, and a drag starts once the pointer
    /// has moved the drag threshold from the press.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private const float DRAG_THRESHOLD = 10f;
        private const float DOUBLE_CLICK_TIME = 0.3f;

        private static readonly List<EventSystem> _systems = new List<EventSystem>();

        private readonly PointerEventData[] _pointers = new PointerEventData[3];
        private readonly List<RaycastResult> _hits = new List<RaycastResult>();
        private GameObject _selected;
        private bool _selecting;
        private Vector2 _lastMouse;
        private bool _hasLastMouse;
        private int _overFrame = -1;
        private Vector2 _overPosition;
        private bool _over;

        internal static void ResetStatics() => _systems.Clear();

        public static EventSystem current
        {
            get
            {
                _systems.RemoveAll(s => s == null);
                return _systems.Count > 0 ? _systems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => _selected;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!_systems.Contains(this)) _systems.Add(this);
        }

        protected override void OnDisable()
        {
            _systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        internal void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            // A select handler that selects again would recurse; Unity refuses it the same way.
            if (_selecting)
            {
                Debug.LogError("[EventSystem] Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            _selecting = true;
            if (selected != _selected)
            {
                ExecuteEvents.Execute(_selected, data, ExecuteEvents.Deselect);
                _selected = selected;
                ExecuteEvents.Execute(_selected, data, ExecuteEvents.Select);
            }
            _selecting = false;
        }

        /// <summary>
        /// True when a raycast-target graphic lies under the mouse. Like Unity's answer (from the
        /// input module's last pass) it is worked out once per frame and mouse position.
        /// </summary>
        public bool IsPointerOverGameObject()
        {
            Vector2 pos = Input.mousePosition;
            if (_overFrame == Time.frameCount && _overPosition == pos) return _over;
            var hits = new List<RaycastResult>();
            GraphicRaycaster.RaycastAllCanvases(pos, hits);
            _overFrame = Time.frameCount;
            _overPosition = pos;
            _over = hits.Count > 0;
            return _over;
        }

        /// <summary>Every raycast-target graphic under data.position, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            GraphicRaycaster.RaycastAllCanvases(eventData.position, raycastResults);
        }

        protected virtual void Update()
        {
            // Only the current EventSystem handles input, as in Unity.
            if (current != this) return;
            ProcessMouse();
        }

        private PointerEventData Pointer(int button)
        {
            if (_pointers[button] == null) _pointers[button] = new PointerEventData(this) { button = (PointerEventData.InputButton)button };
            return _pointers[button];
        }

        private void ProcessMouse()
        {
            Vector2 pos = Input.mousePosition;
            Vector2 delta = _hasLastMouse ? pos - _lastMouse : Vector2.zero;
            _lastMouse = pos;
            _hasLastMouse = true;

            _hits.Clear();
            GraphicRaycaster.RaycastAllCanvases(pos, _hits);
            RaycastResult first = _hits.Count > 0 ? _hits[0] : default;
            GameObject over = first.gameObject;

            for (int i = 0; i < 3; i++)
            {
                PointerEventData p = Pointer(i);
                p.ResetUsed();
                p.position = pos;
                p.delta = delta;
                p.scrollDelta = i == 0 ? Input.mouseScrollDelta : Vector2.zero;
                p.pointerCurrentRaycast = first;
            }

            PointerEventData left = Pointer(0);
            ProcessPress(left, 0, over);
            ProcessMove(left, over);
            ProcessDrag(left);
            for (int i = 1; i < 3; i++)
            {
                ProcessPress(Pointer(i), i, over);
                ProcessDrag(Pointer(i));
            }

            if (left.scrollDelta.sqrMagnitude > 0f)
            {
                GameObject scrollTarget = ExecuteEvents.GetEventHandler<IScrollHandler>(over);
                ExecuteEvents.ExecuteHierarchy(scrollTarget, left, ExecuteEvents.Scroll);
            }
        }

        private void ProcessPress(PointerEventData p, int button, GameObject over)
        {
            if (Input.GetMouseButtonDown(button))
            {
                p.eligibleForClick = true;
                p.delta = Vector2.zero;
                p.dragging = false;
                p.useDragThreshold = true;
                p.pressPosition = p.position;
                p.pointerPressRaycast = p.pointerCurrentRaycast;

                // Pressing somewhere that is not the selection (or its select handler) clears it.
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != _selected) SetSelectedGameObject(null, p);

                GameObject newPressed = ExecuteEvents.ExecuteHierarchy(over, p, ExecuteEvents.PointerDown);
                GameObject newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (newPressed == null) newPressed = newClick;

                float time = Time.unscaledTime;
                if (newPressed == p.LastPress && time - p.clickTime < DOUBLE_CLICK_TIME) p.clickCount++;
                else p.clickCount = 1;

                p.pointerPress = newPressed;
                p.rawPointerPress = over;
                p.PointerClick = newClick;
                p.clickTime = time;

                p.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (p.pointerDrag != null) ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.InitializePotentialDrag);
            }

            if (Input.GetMouseButtonUp(button))
            {
                ExecuteEvents.Execute(p.pointerPress, p, ExecuteEvents.PointerUp);

                GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (clickHandler != null && p.PointerClick == clickHandler && p.eligibleForClick)
                {
                    ExecuteEvents.Execute(p.PointerClick, p, ExecuteEvents.PointerClick);
                }
                if (p.pointerDrag != null && p.dragging) ExecuteEvents.ExecuteHierarchy(over, p, ExecuteEvents.Drop);

                p.eligibleForClick = false;
                p.pointerPress = null;
                p.rawPointerPress = null;
                p.PointerClick = null;

                if (p.pointerDrag != null && p.dragging) ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.EndDrag);
                p.dragging = false;
                p.pointerDrag = null;

                if (button == 0 && over != p.pointerEnter)
                {
                    HandleEnterExit(p, null);
                    HandleEnterExit(p, over);
                }
            }
        }

        private void ProcessMove(PointerEventData p, GameObject over) => HandleEnterExit(p, over);

        private static void ProcessDrag(PointerEventData p)
        {
            if (p.delta.sqrMagnitude <= 0f || p.pointerDrag == null) return;

            if (!p.dragging && (!p.useDragThreshold || (p.pressPosition - p.position).sqrMagnitude >= DRAG_THRESHOLD * DRAG_THRESHOLD))
            {
                ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.BeginDrag);
                p.dragging = true;
            }
            if (!p.dragging) return;

            // Once a drag starts, an object that took only the press is released (and loses the click).
            if (p.pointerPress != p.pointerDrag)
            {
                ExecuteEvents.Execute(p.pointerPress, p, ExecuteEvents.PointerUp);
                p.eligibleForClick = false;
                p.pointerPress = null;
                p.rawPointerPress = null;
            }
            ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.Drag);
        }

        /// <summary>Exit events up from the old object and enter events up to the new one, stopping at their common parent.</summary>
        private static void HandleEnterExit(PointerEventData p, GameObject target)
        {
            if (target == null || p.pointerEnter == null)
            {
                foreach (GameObject h in p.hovered.ToArray()) ExecuteEvents.Execute(h, p, ExecuteEvents.PointerExit);
                p.hovered.Clear();
                if (target == null)
                {
                    p.pointerEnter = null;
                    return;
                }
            }
            if (p.pointerEnter == target) return;

            GameObject common = CommonRoot(p.pointerEnter, target);
            if (p.pointerEnter != null)
            {
                for (Transform t = p.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (common != null && common.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, p, ExecuteEvents.PointerExit);
                    p.hovered.Remove(t.gameObject);
                }
            }
            p.pointerEnter = target;
            for (Transform t = target.transform; t != null && t.gameObject != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, p, ExecuteEvents.PointerEnter);
                p.hovered.Add(t.gameObject);
            }
        }

        private static GameObject CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (Transform ta = a.transform; ta != null; ta = ta.parent)
            {
                for (Transform tb = b.transform; tb != null; tb = tb.parent)
                {
                    if (ta == tb) return ta.gameObject;
                }
            }
            return null;
        }
    }

    /// <summary>Marks the EventSystem's object as taking mouse input; the EventSystem itself does the work.</summary>
    public class StandaloneInputModule : UIBehaviour
    {
    }
}
