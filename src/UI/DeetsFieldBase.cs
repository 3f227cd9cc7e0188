/*
 * Provides the shared base for one row of a details panel. A subclass calls Initialize with the
 * panel and a label, then builds its row with CreateFieldContainer, CreateLabel and
 * CreateValueText, each of which reads colors and font sizes from that panel. Pointer enter and
 * exit on the container swap its background between the panel's hover and normal colors. Refresh
 * and PlayEntrance do nothing at this level.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using MiroRo.Core;

namespace MiroRo.UI
{
    public abstract class DeetsFieldBase : MonoBehaviour
    {
        protected DeetsPanel panel;
        protected RectTransform rectTransform;
        protected Image background;
        protected TextMeshProUGUI labelText;
        protected string fieldLabel;
        protected bool isHovered = false;

        protected virtual void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Must run before any Create method, because each one reads panel and the container's name
        /// is built from fieldLabel.
        /// </summary>
        public virtual void Initialize(DeetsPanel panelRef, string label)
        {
            this.panel = panelRef;
            this.fieldLabel = label;
        }

        public void PlayEntrance(float delay)
        {
            // No animation - instant
        }

        protected GameObject CreateFieldContainer(Transform parent, float height)
        {
            var container = new GameObject($"Field_{fieldLabel}");
            container.transform.SetParent(parent, false);

            // Replaces the RectTransform cached in Awake, so rectTransform from here on refers to
            // the new row container and not this component's own object.
            rectTransform = container.AddComponent<RectTransform>();
            // Width stays 0 here because the parent layout sets it through flexibleWidth, while
            // the LayoutElement fixes the height.
            rectTransform.sizeDelta = new Vector2(0, height);

            var layoutElement = container.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = height;
            layoutElement.flexibleWidth = 1;

            background = container.AddComponent<Image>();
            background.color = panel.FieldBgColor;

            var button = container.AddComponent<Button>();
            // With no transition the Button does not tint the row, so the hover colors come only
            // from the handlers below.
            button.transition = Selectable.Transition.None;

            var trigger = container.AddComponent<EventTrigger>();

            var enterEntry = new EventTrigger.Entry();
            enterEntry.eventID = EventTriggerType.PointerEnter;
            // The lambdas discard the event data and call the virtual handlers, so subclasses can
            // override hover behavior.
            enterEntry.callback.AddListener((data) => OnPointerEnter());
            trigger.triggers.Add(enterEntry);

            var exitEntry = new EventTrigger.Entry();
            exitEntry.eventID = EventTriggerType.PointerExit;
            exitEntry.callback.AddListener((data) => OnPointerExit());
            trigger.triggers.Add(exitEntry);

            return container;
        }

        protected TextMeshProUGUI CreateLabel(Transform parent, string text, float width)
        {
            var labelObj = new GameObject("Label");
            labelObj.transform.SetParent(parent, false);

            var rect = labelObj.AddComponent<RectTransform>();
            // Anchors to the left edge and stretches vertically, with a left-middle pivot. The
            // label is then inset 15 units at a fixed width, so a width of 120 spans x 15 to 135.
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 0.5f);
            rect.anchoredPosition = new Vector2(15, 0);
            rect.sizeDelta = new Vector2(width, 0);

            var label = labelObj.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetTMPFontAsset();
            if (font != null)
                label.font = font;
            // Label text is mapped through FieldLabels.GetLabel, while CreateValueText shows its
            // text exactly as given.
            label.text = FieldLabels.GetLabel(text);
            label.fontSize = panel.LabelFontSize;
            label.color = panel.LabelColor;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.ForceMeshUpdate();

            labelText = label;
            return label;
        }

        protected TextMeshProUGUI CreateValueText(Transform parent, string text, float leftOffset)
        {
            var valueObj = new GameObject("Value");
            valueObj.transform.SetParent(parent, false);

            var rect = valueObj.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 1);
            // Stretches from leftOffset to 5 units short of the right edge, so a leftOffset of 140
            // in a 400-wide row gives a 255-wide value.
            rect.offsetMin = new Vector2(leftOffset, 0);
            rect.offsetMax = new Vector2(-5, 0);

            var value = valueObj.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetTMPFontAsset();
            if (font != null)
                value.font = font;
            value.text = text;
            value.fontSize = panel.ValueFontSize;
            value.color = panel.ValueColor;
            value.alignment = TextAlignmentOptions.MidlineLeft;
            value.overflowMode = TextOverflowModes.Ellipsis;
            value.ForceMeshUpdate();

            return value;
        }

        protected virtual void OnPointerEnter()
        {
            isHovered = true;
            // background is null until CreateFieldContainer runs, so an earlier hover only sets
            // the flag.
            if (background != null)
                background.color = panel.FieldHoverColor;
        }

        protected virtual void OnPointerExit()
        {
            isHovered = false;
            if (background != null)
                background.color = panel.FieldBgColor;
        }

        /// <summary>
        /// Empty default. Subclasses override it to redraw their value.
        /// </summary>
        public virtual void Refresh() { }
    }
}
