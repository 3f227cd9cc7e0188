/*
 * Shows a number in a DEETS row over a bar whose filled width shows where the value sits between
 * displayMin and displayMax, and lets the user change it by dragging sideways or by typing.
 * CreateFloat and CreateInt run the base Initialize, then a Setup method that picks the drag
 * sensitivity and the display range, then BuildUI, which wires the pointer events and builds the
 * label, the fill bar and the text. Both kinds keep the value as a float in currentValue. Drags,
 * typed input and Refresh all redraw the text and the fill from it, and the integer path rounds
 * and casts before reporting through its own callback.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;

namespace MiroRo.UI
{
    /// <summary>
    /// A number field for the DEETS panel with visual slider fill and drag-to-adjust.
    /// Shows a horizontal fill bar behind the number. A short drag opens text input.
    /// </summary>
    public class DeetsNumberField : DeetsFieldBase
    {
        private TextMeshProUGUI valueText;
        private RectTransform fillBar;
        private Image fillImage;
        /// <summary>
        /// Stored as a float in both modes; in int mode it stays whole because OnDrag rounds and
        /// the text input parses integers.
        /// </summary>
        private float currentValue;
        private bool isFloat;
        private Action<float> onFloatChanged;
        private Action<int> onIntChanged;

        /// <summary>
        /// True only between BeginDrag and EndDrag; OnDrag and OnDragEnd ignore events outside that
        /// window.
        /// </summary>
        private bool isDragging;
        private float dragStartX;
        private float dragStartValue;
        /// <summary>
        /// Value units per screen pixel of horizontal drag; both Setup methods replace this
        /// default.
        /// </summary>
        private float sensitivity = 0.5f;
        // Display range for fill bar visualization
        private float displayMin = 0f;
        /// <summary>
        /// Set once when the field is built; later values above it fill the bar completely.
        /// </summary>
        private float displayMax = 10f;

        // Fill bar color
        private Color fillColor;
        private Color fillBgColor = Core.Palette.OffBlack;

        public static DeetsNumberField CreateFloat(Transform parent, string label, float value,
            Action<float> onChanged, DeetsPanel panel)
        {
            var go = new GameObject("NumberField_" + label);
            go.transform.SetParent(parent, false);
            var field = go.AddComponent<DeetsNumberField>();
            field.Initialize(panel, label);
            field.SetupFloat(value, onChanged);
            return field;
        }

        public static DeetsNumberField CreateInt(Transform parent, string label, int value,
            Action<int> onChanged, DeetsPanel panel)
        {
            var go = new GameObject("NumberField_" + label);
            go.transform.SetParent(parent, false);
            var field = go.AddComponent<DeetsNumberField>();
            field.Initialize(panel, label);
            field.SetupInt(value, onChanged);
            return field;
        }

        private void SetupFloat(float value, Action<float> onChanged)
        {
            currentValue = value;
            isFloat = true;
            onFloatChanged = onChanged;
            // Both guesses come from the label, so renaming a field can change how fast it drags
            // and how its bar scales.
            sensitivity = GuessFloatSensitivity(fieldLabel);
            displayMax = GuessDisplayMax(fieldLabel, value);
            BuildUI();
        }

        private void SetupInt(int value, Action<int> onChanged)
        {
            currentValue = value;
            isFloat = false;
            onIntChanged = onChanged;
            // At 0.2, five pixels of drag make one whole step after rounding.
            sensitivity = 0.2f;
            // Example: a starting value of 25 gives a bar range of 0 to 50, and anything up to 5
            // gives 0 to 10.
            displayMax = Mathf.Max(10f, value * 2f);
            BuildUI();
        }

        private void BuildUI()
        {
            // Root layout
            rectTransform = gameObject.AddComponent<RectTransform>();
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = new Vector2(1f, 0f);
            rectTransform.pivot = new Vector2(0.5f, 0f);
            rectTransform.sizeDelta = new Vector2(0f, panel.FieldHeight);

            var le = gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = panel.FieldHeight;
            le.flexibleWidth = 1f;

            // Background
            background = gameObject.AddComponent<Image>();
            background.color = panel.FieldBgColor;

            // Hover
            var trigger = gameObject.AddComponent<EventTrigger>();

            var enter = new EventTrigger.Entry();
            enter.eventID = EventTriggerType.PointerEnter;
            enter.callback.AddListener((data) => OnPointerEnter());
            trigger.triggers.Add(enter);

            var exit = new EventTrigger.Entry();
            exit.eventID = EventTriggerType.PointerExit;
            exit.callback.AddListener((data) => OnPointerExit());
            trigger.triggers.Add(exit);

            var dragStart = new EventTrigger.Entry();
            dragStart.eventID = EventTriggerType.BeginDrag;
            // EventTrigger hands over BaseEventData, and drag events from the EventSystem arrive
            // as PointerEventData, so the cast reads the pointer position.
            dragStart.callback.AddListener((data) => OnDragStart((PointerEventData)data));
            trigger.triggers.Add(dragStart);

            var drag = new EventTrigger.Entry();
            drag.eventID = EventTriggerType.Drag;
            drag.callback.AddListener((data) => OnDrag((PointerEventData)data));
            trigger.triggers.Add(drag);

            var dragEnd = new EventTrigger.Entry();
            dragEnd.eventID = EventTriggerType.EndDrag;
            dragEnd.callback.AddListener((data) => OnDragEnd((PointerEventData)data));
            trigger.triggers.Add(dragEnd);

            var click = new EventTrigger.Entry();
            click.eventID = EventTriggerType.PointerClick;
            click.callback.AddListener((data) =>
            {
                // The dragging flag is true when the click ends a drag, so only a plain click
                // opens the text box; a very short drag opens it from OnDragEnd instead.
                if (!((PointerEventData)data).dragging) OpenTextInput();
            });
            trigger.triggers.Add(click);

            // Get element color for fill bar
            fillColor = panel.CurrentElementColor;
            if (fillColor.a < 0.01f) fillColor = Core.Palette.Selection.Standard;
            // Alpha is fixed at 0.25 so the bar tints the area behind the value text without
            // hiding it.
            fillColor = new Color(fillColor.r, fillColor.g, fillColor.b, 0.25f);

            float labelWidth = panel.FieldHeight * 3f;

            // Label
            CreateLabel(transform, fieldLabel, labelWidth);

            // Fill bar (behind value text, spans from label to right edge)
            CreateFillBar(labelWidth);

            // Value text (on top of fill bar)
            float valueLeft = labelWidth + 5;
            // Created after the fill bar, so it is a later sibling and draws on top of it.
            valueText = CreateValueText(transform, FormatValue(), valueLeft);

            UpdateFill();
        }

        private void CreateFillBar(float leftOffset)
        {
            // Background (darker than field)
            var fillBgGo = new GameObject("FillBg");
            fillBgGo.transform.SetParent(transform, false);
            var fillBgRT = fillBgGo.AddComponent<RectTransform>();
            fillBgRT.anchorMin = new Vector2(0f, 0.15f);
            fillBgRT.anchorMax = new Vector2(1f, 0.85f);
            // The bar starts 5 units past the end of the label and leaves 15% of the row height
            // free above and below.
            fillBgRT.offsetMin = new Vector2(leftOffset + 5, 0f);
            fillBgRT.offsetMax = new Vector2(-5f, 0f);
            var fillBgImg = fillBgGo.AddComponent<Image>();
            fillBgImg.color = fillBgColor;
            fillBgImg.raycastTarget = false;

            // Fill portion
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(fillBgGo.transform, false);
            fillBar = fillGo.AddComponent<RectTransform>();
            fillBar.anchorMin = Vector2.zero;
            fillBar.anchorMax = new Vector2(0f, 1f); // width set in UpdateFill
            fillBar.offsetMin = Vector2.zero;
            fillBar.offsetMax = Vector2.zero;
            fillImage = fillGo.AddComponent<Image>();
            fillImage.color = fillColor;
            fillImage.raycastTarget = false;
        }

        private void UpdateFill()
        {
            if (fillBar == null) return;
            // Example: with a range of 0 to 10, a value of 3 fills 0.3 of the bar; values below 0
            // show an empty bar and values above 10 a full one.
            float normalized = Mathf.InverseLerp(displayMin, displayMax, currentValue);
            normalized = Mathf.Clamp01(normalized);
            fillBar.anchorMax = new Vector2(normalized, 1f);
        }

        private string FormatValue()
        {
            // Floats show one decimal below a magnitude of 100 and none from there up: 12.34 shows
            // as 12.3 and 250.6 as 251. Ints are cast, which truncates toward zero.
            if (isFloat)
                return currentValue.ToString(Mathf.Abs(currentValue) < 100f ? "F1" : "F0");
            else
                return ((int)currentValue).ToString();
        }

        // --- Drag interaction ---

        private void OnDragStart(PointerEventData eventData)
        {
            isDragging = true;
            dragStartX = eventData.position.x;
            dragStartValue = currentValue;
        }

        private void OnDrag(PointerEventData eventData)
        {
            if (!isDragging) return;

            // Measured from where the drag started, not from the last event, so the value follows
            // the pointer without drifting. Example: a speed field (sensitivity 5) at 100 dragged
            // 40 pixels right becomes 300.
            float deltaX = eventData.position.x - dragStartX;
            float newValue = dragStartValue + deltaX * sensitivity;

            // Int example: a sensitivity of 0.2 and a 12-pixel drag add 2.4, which rounds to 2.
            if (!isFloat)
                newValue = Mathf.Round(newValue);

            // Skips updates and callbacks while the value has not really moved; in int mode that
            // lasts until the rounded value changes.
            if (Mathf.Abs(newValue - currentValue) > 0.001f)
            {
                currentValue = newValue;
                valueText.text = FormatValue();
                UpdateFill();

                if (isFloat)
                    onFloatChanged?.Invoke(currentValue);
                else
                    onIntChanged?.Invoke((int)currentValue);
            }
        }

        private void OnDragEnd(PointerEventData eventData)
        {
            if (!isDragging) return;

            // Only horizontal distance counts; a drag of under 3 pixels is treated as a tap and
            // opens the text box.
            float totalDrag = Mathf.Abs(eventData.position.x - dragStartX);
            isDragging = false;

            if (totalDrag < 3f)
            {
                OpenTextInput();
            }
        }

        private void OpenTextInput()
        {
            if (SimpleTextInput.Instance == null) return;

            SimpleTextInput.Instance.ShowCentered(FormatValue(), (newText) =>
            {
                // Text that does not parse for the field's kind is ignored, so the value and the
                // callbacks stay untouched; for example "2.5" fails in int mode.
                if (isFloat && float.TryParse(newText, out float newFloat))
                {
                    currentValue = newFloat;
                    valueText.text = FormatValue();
                    UpdateFill();
                    onFloatChanged?.Invoke(newFloat);
                }
                else if (!isFloat && int.TryParse(newText, out int newInt))
                {
                    currentValue = newInt;
                    valueText.text = FormatValue();
                    UpdateFill();
                    onIntChanged?.Invoke(newInt);
                }
            }, null);
        }

        public override void Refresh()
        {
            // valueText is null until BuildUI has run, so Refresh does nothing before that.
            if (valueText != null)
            {
                valueText.text = FormatValue();
                UpdateFill();
            }
        }

        private static float GuessFloatSensitivity(string fieldName)
        {
            // The first keyword found in the lowercased label wins, so a label containing both
            // "speed" and "fade" drags at 5.
            string lower = fieldName.ToLower();
            if (lower.Contains("speed")) return 5f;
            if (lower.Contains("spotlight")) return 0.05f;
            if (lower.Contains("pause")) return 0.05f;
            if (lower.Contains("fade")) return 0.05f;
            if (lower.Contains("weight")) return 0.05f;
            return 0.1f;
        }

        private static float GuessDisplayMax(string fieldName, float currentVal)
        {
            // Checks the same keywords in the same order as the sensitivity guess, plus "z_index".
            string lower = fieldName.ToLower();
            if (lower.Contains("speed")) return 2000f;
            if (lower.Contains("spotlight")) return 15f;
            if (lower.Contains("pause")) return 5f;
            if (lower.Contains("fade")) return 5f;
            if (lower.Contains("weight")) return 1f;
            if (lower.Contains("z_index")) return 10f;
            // Labels that match no keyword get three times the starting magnitude, with a floor of
            // 10: a start of 4.5 gives 13.5, and a start of 2 gives 10.
            return Mathf.Max(10f, Mathf.Abs(currentVal) * 3f);
        }
    }
}
