using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace MiroRo.UI
{
    /// <summary>
    /// A text field component that displays a label and value.
    /// Clicking it opens a text input panel for editing.
    /// Supports both read-only and editable states.
    /// </summary>
    public class DeetsTextField : DeetsFieldBase
    {
        // UI components specific to this field
        private TextMeshProUGUI valueText;

        // State
        private string currentValue;
        private bool isReadOnly;
        private System.Action<string> onValueChanged;

        /// <summary>
        /// Creates a new DeetsTextField under the specified parent.
        /// </summary>
        /// <param name="parent">Parent transform</param>
        /// <param name="label">Label text displayed above the value</param>
        /// <param name="value">Current value to display</param>
        /// <param name="readOnly">If true, clicking does nothing. If false, opens input panel.</param>
        /// <param name="onChanged">Callback when value changes (only for editable fields)</param>
        /// <param name="panel">Reference to parent DeetsPanel for styling</param>
        /// <returns>The created DeetsTextField component</returns>
        public static DeetsTextField Create(
            Transform parent,
            string label,
            string value,
            bool readOnly,
            System.Action<string> onChanged,
            DeetsPanel panel)
        {
            GameObject fieldObj = new GameObject("TextField_" + label);
            fieldObj.transform.SetParent(parent, false);

            DeetsTextField field = fieldObj.AddComponent<DeetsTextField>();
            // Initialize must run before Setup, because Setup reads panel, fieldLabel and
            // labelText, which it sets up.
            field.Initialize(panel, label);
            field.Setup(value, readOnly, onChanged);

            return field;
        }

        /// <summary>
        /// Internal setup method that configures the field's state and callbacks.
        /// </summary>
        private void Setup(string value, bool readOnly, System.Action<string> onChanged)
        {
            currentValue = value;
            isReadOnly = readOnly;
            onValueChanged = onChanged;

            // Setup RectTransform
            rectTransform = gameObject.AddComponent<RectTransform>();
            // The row spans its parent's full width along the bottom edge, and its height is
            // FieldHeight.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = new Vector2(1f, 0f);
            rectTransform.pivot = new Vector2(0.5f, 0f);
            rectTransform.sizeDelta = new Vector2(0, panel.FieldHeight);

            // Add LayoutElement for proper layout sizing
            LayoutElement layoutElement = gameObject.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = panel.FieldHeight;
            layoutElement.flexibleWidth = 1;

            // Add background Image
            background = gameObject.AddComponent<Image>();
            background.color = panel.FieldBgColor;

            // Add button and event triggers only if not readonly
            if (!isReadOnly)
            {
                // Add Button for click detection
                Button button = gameObject.AddComponent<Button>();
                // No built-in transition, so the button never tints the background; hover feedback
                // comes only from the pointer enter and exit entries below.
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(OnClick);

                // Add EventTrigger for pointer events
                EventTrigger trigger = gameObject.AddComponent<EventTrigger>();

                // Pointer Enter
                EventTrigger.Entry enterEntry = new EventTrigger.Entry();
                enterEntry.eventID = EventTriggerType.PointerEnter;
                enterEntry.callback.AddListener((data) => { OnPointerEnter(); });
                trigger.triggers.Add(enterEntry);

                // Pointer Exit
                EventTrigger.Entry exitEntry = new EventTrigger.Entry();
                exitEntry.eventID = EventTriggerType.PointerExit;
                exitEntry.callback.AddListener((data) => { OnPointerExit(); });
                trigger.triggers.Add(exitEntry);
            }

            // The label's width, and the value's left edge just past it
            float labelWidth = panel.FieldHeight * 3f;
            float valueLeft = labelWidth + 5;

            // Create label on the left
            CreateLabel(transform, fieldLabel, labelWidth);

            // Create value text beside it
            valueText = CreateValueText(transform, currentValue, valueLeft);

            // Style read-only fields differently (dimmed)
            if (isReadOnly)
            {
                // Read-only values keep 60% of each RGB channel (1.0 becomes 0.6), and alpha is
                // forced to 1 whatever the panel color's alpha is.
                valueText.color = new Color(panel.ValueColor.r * 0.6f, panel.ValueColor.g * 0.6f, panel.ValueColor.b * 0.6f, 1f);
                labelText.color = new Color(panel.LabelColor.r * 0.7f, panel.LabelColor.g * 0.7f, panel.LabelColor.b * 0.7f, 1f);
            }
        }

        /// <summary>
        /// Handles click events - shows SimpleTextInput panel for editable fields.
        /// </summary>
        private void OnClick()
        {
            // Read-only rows get no Button, but this check also keeps a direct call from opening
            // the input.
            if (isReadOnly)
                return;

            // With no SimpleTextInput instance, a click does nothing and gives no feedback.
            if (SimpleTextInput.Instance != null)
            {
                SimpleTextInput.Instance.ShowCentered(currentValue, (newValue) =>
                {
                    // The stored value is updated before the listener runs, so a Refresh triggered
                    // from the callback shows the new text.
                    currentValue = newValue;
                    valueText.text = newValue;
                    onValueChanged?.Invoke(newValue);
                }, null);
            }
        }

        /// <summary>
        /// Updates the value text display.
        /// </summary>
        public override void Refresh()
        {
            // valueText is null until Setup has run.
            if (valueText != null)
            {
                valueText.text = currentValue;
            }
        }
    }
}
