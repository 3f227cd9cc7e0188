// Stand-in for Unity's event handler interfaces and ExecuteEvents: how pointer events find the components that take them. Part of the engine stand-in (see README).
using System;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    /// <summary>
    /// Sends an event to the handlers of one object (every enabled component implementing the
    /// interface) or to the first object up the parents that has one.
    /// </summary>
    internal static class ExecuteEvents
    {
        /// <summary>
        /// Like Unity's, it returns whether any handler ran. A throwing handler is logged here as
        /// an error message built from its text, not through Debug.LogException as Unity does.
        /// </summary>
        internal static bool Execute<T>(GameObject target, BaseEventData data, Action<T, BaseEventData> send)
            where T : class, IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T handler) || !ShouldSend(c)) continue;
                any = true;
                try
                {
                    send(handler, data);
                }
                catch (Exception e)
                {
                    // A throwing handler must not stop the other handlers or the event system.
                    Debug.LogError(e.ToString());
                }
            }
            return any;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, Action<T, BaseEventData> send)
            where T : class, IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, data, send)) return t.gameObject;
            }
            return null;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (CanHandle<T>(t.gameObject)) return t.gameObject;
            }
            return null;
        }

        private static bool CanHandle<T>(GameObject go) where T : class, IEventSystemHandler
        {
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is T && ShouldSend(c)) return true;
            }
            return false;
        }

        // Disabled behaviours and objects outside the active hierarchy get no events.
        private static bool ShouldSend(Component c) => c is Behaviour b ? b.isActiveAndEnabled : c.gameObject.activeInHierarchy;

        /// <summary>
        /// A data object of the wrong type throws InvalidCastException from the cast, which Execute
        /// then logs. Unity's handlers check the type first and throw ArgumentException instead.
        /// </summary>
        internal static readonly Action<IPointerEnterHandler, BaseEventData> PointerEnter = (h, d) => h.OnPointerEnter((PointerEventData)d);
        internal static readonly Action<IPointerExitHandler, BaseEventData> PointerExit = (h, d) => h.OnPointerExit((PointerEventData)d);
        internal static readonly Action<IPointerDownHandler, BaseEventData> PointerDown = (h, d) => h.OnPointerDown((PointerEventData)d);
        internal static readonly Action<IPointerUpHandler, BaseEventData> PointerUp = (h, d) => h.OnPointerUp((PointerEventData)d);
        internal static readonly Action<IPointerClickHandler, BaseEventData> PointerClick = (h, d) => h.OnPointerClick((PointerEventData)d);
        internal static readonly Action<IInitializePotentialDragHandler, BaseEventData> InitializePotentialDrag = (h, d) => h.OnInitializePotentialDrag((PointerEventData)d);
        internal static readonly Action<IBeginDragHandler, BaseEventData> BeginDrag = (h, d) => h.OnBeginDrag((PointerEventData)d);
        internal static readonly Action<IDragHandler, BaseEventData> Drag = (h, d) => h.OnDrag((PointerEventData)d);
        internal static readonly Action<IEndDragHandler, BaseEventData> EndDrag = (h, d) => h.OnEndDrag((PointerEventData)d);
        internal static readonly Action<IDropHandler, BaseEventData> Drop = (h, d) => h.OnDrop((PointerEventData)d);
        internal static readonly Action<IScrollHandler, BaseEventData> Scroll = (h, d) => h.OnScroll((PointerEventData)d);
        internal static readonly Action<ISelectHandler, BaseEventData> Select = (h, d) => h.OnSelect(d);
        internal static readonly Action<IDeselectHandler, BaseEventData> Deselect = (h, d) => h.OnDeselect(d);
    }
}
