// Stand-in for Unity's Selectable, Button, Toggle and ToggleGroup: interactable controls driven by pointer events. Part of the engine stand-in (see README).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>The tints a Selectable's target graphic takes per state (kept; nothing is drawn).</summary>
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    /// <summary>
    /// A press selects it in the EventSystem (when interactable); interactable also needs every
    /// CanvasGroup above it to allow interaction.
    /// </summary>
    public class Selectable : UIBehaviour,
        IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3,
        }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
        };

        internal bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            EventSystem es = EventSystem.current;
            if (IsInteractable() && es != null) es.SetSelectedGameObject(gameObject, eventData);
        }

        /// <summary>Makes this the EventSystem's selected object (Unity does not check interactable here).</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>Invokes onClick on a left click when active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>A click flips isOn; in a ToggleGroup turning one on turns the others off.</summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        private bool _isOn;
        private ToggleGroup _group;

        /// <summary>The checkmark graphic (kept; nothing is drawn).</summary>
        public Graphic graphic { get; set; }

        public ToggleGroup group
        {
            get => _group;
            set
            {
                if (_group != null) _group.Toggles.Remove(this);
                _group = value;
                if (_group != null && IsActive())
                {
                    if (!_group.Toggles.Contains(this)) _group.Toggles.Add(this);
                    if (_isOn) _group.NotifyToggleOn(this);
                }
            }
        }

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                // A group that may not be left empty keeps the last toggle on.
                if (_group != null && _group.isActiveAndEnabled && IsActive())
                {
                    if (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff))
                    {
                        _isOn = true;
                        _group.NotifyToggleOn(this);
                    }
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (_group != null && !_group.Toggles.Contains(this)) _group.Toggles.Add(this);
        }

        protected override void OnDisable()
        {
            if (_group != null) _group.Toggles.Remove(this);
            base.OnDisable();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> Toggles = new List<Toggle>();

        public bool allowSwitchOff { get; set; }

        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (Toggle t in Toggles.ToArray())
            {
                if (t != toggle && t != null) t.isOn = false;
            }
        }

        internal bool AnyTogglesOn() => Toggles.Exists(t => t != null && t.isOn);
    }
}
