/*
 * Builds one enum row for the DEETS panel from an enum type's member names and reports the chosen
 * name, as a string, through a callback. Create attaches the component, runs the base Initialize
 * and then Setup, which lists the names, finds the current one and chooses chip mode or popup mode
 * by how many names there are. Both modes share currentValue and selectedIndex: chip clicks go
 * through SelectChip, and popup picks go through the callback passed in OpenPopup. Refresh only
 * redraws from those two fields and never reads the enum again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;

namespace MiroRo.UI
{
    /// <summary>
    /// An enum selector for the DEETS panel. Two modes:
    /// - 6 or fewer options: horizontal chip buttons (segmented control)
    /// - More than 6 options: popup on click (EnumPopup)
    /// </summary>
    public class DeetsEnumField : DeetsFieldBase
    {
        /// <summary>
        /// Holds an enum member name, not the enum value; this string is what the callback
        /// receives.
        /// </summary>
        private string currentValue;
        private Type enumType;
        private Action<string> onValueChanged;

        private Image[] chipImages;
        private TextMeshProUGUI[] chipTexts;
        private string[] options;
        /// <summary>
        /// Position of currentValue in options, or -1 when the name is not found, in which case no
        /// chip is drawn as selected.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Taken from the panel's element colour in Setup; the other chip colours are fixed palette
        /// entries.
        /// </summary>
        private Color chipSelectedColor;
        private Color chipSelectedTextColor = Core.Palette.OffWhite;
        private Color chipDefaultColor = Core.Palette.Surface.Shadow;
        private Color chipDefaultTextColor = Core.Palette.DimTextOnDark;
        private Color chipHoverColor = Core.Palette.Surface.Standard;
        /// <summary>
        /// True when there are more than six options; it decides which Build method runs and which
        /// branch Refresh takes.
        /// </summary>
        private bool usePopup;

        // For popup mode
        private TextMeshProUGUI valueText;

        public static DeetsEnumField Create(Transform parent, string label, string value,
            Type enumType, Action<string> onChanged, DeetsPanel panel)
        {
            var go = new GameObject("EnumField_" + label);
            go.transform.SetParent(parent, false);
            var field = go.AddComponent<DeetsEnumField>();
            // Initialize runs first because Setup reads panel and fieldLabel, the values
            // Initialize is given.
            field.Initialize(panel, label);
            field.Setup(value, enumType, onChanged);
            return field;
        }

        private void Setup(string value, Type type, Action<string> onChanged)
        {
            currentValue = value;
            enumType = type;
            onValueChanged = onChanged;
            // A nearly transparent element colour (alpha under 0.01) would hide the selected chip,
            // so the palette selection colour replaces it.
            chipSelectedColor = panel.CurrentElementColor;
            if (chipSelectedColor.a < 0.01f) chipSelectedColor = Core.Palette.Selection.Standard;

            // Get options
            var values = Enum.GetValues(enumType);
            // Options follow the order of Enum.GetValues, which sorts by underlying value, and
            // each entry is the member's ToString name.
            options = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                options[i] = values.GetValue(i).ToString();

            // Exact, case-sensitive match; a name that is missing from the enum or differs in case
            // gives -1.
            selectedIndex = Array.IndexOf(options, currentValue);
            // Seven or more names switch to the popup; six or fewer are laid out as chips.
            usePopup = options.Length > 6;

            // Row height: chips need more vertical room
            float rowHeight = usePopup ? panel.FieldHeight : panel.FieldHeight + 6f;

            // Setup root layout
            rectTransform = gameObject.AddComponent<RectTransform>();
            // Stretches across the parent's width and anchors to the bottom; the height comes from
            // rowHeight.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = new Vector2(1f, 0f);
            rectTransform.pivot = new Vector2(0.5f, 0f);
            rectTransform.sizeDelta = new Vector2(0f, rowHeight);

            var le = gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = rowHeight;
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

            // Example: with a FieldHeight of 24 the label takes 72 units, and the chips or the
            // value text start 5 units to its right, at 77.
            float labelWidth = panel.FieldHeight * 3f; // slightly narrower to fit chips

            // Label
            CreateLabel(transform, fieldLabel, labelWidth);

            if (usePopup)
            {
                BuildPopupMode(labelWidth);
            }
            else
            {
                BuildChipMode(labelWidth);
            }
        }

        private void BuildPopupMode(float labelWidth)
        {
            // Click to open popup
            var btn = gameObject.AddComponent<Button>();
            // The whole row acts as the button, so a click anywhere on it opens the popup; hover
            // colouring comes from the event trigger, not from a button transition.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(OpenPopup);

            // The down-triangle suffix marks the row as a dropdown; the popup callback and Refresh
            // rebuild the same suffix.
            valueText = CreateValueText(transform, currentValue + " \u25BC", labelWidth + 5f);
        }

        private void BuildChipMode(float labelWidth)
        {
            // Chips container
            var chipsGo = new GameObject("Chips");
            chipsGo.transform.SetParent(transform, false);
            var chipsRT = chipsGo.AddComponent<RectTransform>();
            chipsRT.anchorMin = new Vector2(0f, 0f);
            chipsRT.anchorMax = new Vector2(1f, 1f);
            // Chips start 5 units past the label, stop 5 units short of the right edge and leave 3
            // units above and below, which fits inside the six extra units of row height.
            chipsRT.offsetMin = new Vector2(labelWidth + 5f, 3f);
            chipsRT.offsetMax = new Vector2(-5f, -3f);

            var hlg = chipsGo.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 3f;
            hlg.padding = new RectOffset(0, 0, 0, 0);
            hlg.childAlignment = TextAnchor.MiddleLeft;
            // Each chip's width comes from its own LayoutElement rather than from the group, while
            // its height is stretched to fill the row.
            hlg.childControlWidth = false;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = true;

            chipImages = new Image[options.Length];
            chipTexts = new TextMeshProUGUI[options.Length];

            var tmpFont = Core.FontConfig.GetTMPFontAsset();

            for (int i = 0; i < options.Length; i++)
            {
                // Copies the loop index so each click listener captures its own chip number
                // instead of the shared loop variable.
                int idx = i;

                var chipGo = new GameObject("Chip_" + options[i]);
                chipGo.transform.SetParent(chipsGo.transform, false);

                // Size based on text length
                float chipWidth = Mathf.Max(32f, options[i].Length * 7f + 12f);
                // About seven units per character plus 12 of padding, with a minimum of 32:
                // "Linear" (6 characters) gives 54, while "On" gives 26 and is raised to 32.
                var le = chipGo.AddComponent<LayoutElement>();
                le.preferredWidth = chipWidth;
                le.flexibleHeight = 1f;

                chipImages[i] = chipGo.AddComponent<Image>();
                chipImages[i].color = (i == selectedIndex) ? chipSelectedColor : chipDefaultColor;

                var chipBtn = chipGo.AddComponent<Button>();
                chipBtn.transition = Selectable.Transition.None;
                chipBtn.onClick.AddListener(() => SelectChip(idx));

                // Chip text
                var textGo = new GameObject("Text");
                textGo.transform.SetParent(chipGo.transform, false);
                var textRT = textGo.AddComponent<RectTransform>();
                textRT.anchorMin = Vector2.zero;
                textRT.anchorMax = Vector2.one;
                textRT.offsetMin = new Vector2(2, 0);
                textRT.offsetMax = new Vector2(-2, 0);

                chipTexts[i] = textGo.AddComponent<TextMeshProUGUI>();
                if (tmpFont != null) chipTexts[i].font = tmpFont;
                chipTexts[i].text = options[i];
                chipTexts[i].fontSize = 10f;
                chipTexts[i].alignment = TextAlignmentOptions.Center;
                chipTexts[i].color = (i == selectedIndex) ? chipSelectedTextColor : chipDefaultTextColor;
                chipTexts[i].overflowMode = TextOverflowModes.Ellipsis;
                // Raycasts are off so clicks on the text fall through to the chip's button.
                chipTexts[i].raycastTarget = false;
            }
        }

        private void SelectChip(int index)
        {
            // Clicking the chip that is already selected does nothing, so the callback fires only
            // on a real change.
            if (index == selectedIndex) return;

            selectedIndex = index;
            currentValue = options[index];

            // Update visuals
            UpdateChipVisuals();

            onValueChanged?.Invoke(currentValue);
        }

        private void UpdateChipVisuals()
        {
            // Null in popup mode, where no chips were built.
            if (chipImages == null) return;

            for (int i = 0; i < chipImages.Length; i++)
            {
                if (chipImages[i] != null)
                    chipImages[i].color = (i == selectedIndex) ? chipSelectedColor : chipDefaultColor;
                if (chipTexts[i] != null)
                    chipTexts[i].color = (i == selectedIndex) ? chipSelectedTextColor : chipDefaultTextColor;
            }
        }

        private void OpenPopup()
        {
            // With no popup instance available, the click is ignored.
            if (EnumPopup.Instance == null) return;

            var worldPos = transform.position;
            // Places the popup 100 world units to the right of the row's pivot.
            EnumPopup.Instance.Show(new Vector2(worldPos.x + 100, worldPos.y),
                options, currentValue, (newVal) =>
                {
                    currentValue = newVal;
                    // Gives -1 if the popup returns a name that is not in options.
                    selectedIndex = Array.IndexOf(options, newVal);
                    if (valueText != null)
                        valueText.text = newVal + " \u25BC";
                    onValueChanged?.Invoke(newVal);
                });
        }

        public override void Refresh()
        {
            // Only the widgets of the mode that was built exist, so each branch touches just
            // those.
            if (usePopup)
            {
                if (valueText != null)
                    valueText.text = currentValue + " \u25BC";
            }
            else
            {
                UpdateChipVisuals();
            }
        }
    }
}
