/*
 * Builds a clickable section header row for a Deets panel and a slanted accent graphic that marks
 * the row in the panel's current element color. Create adds the header component, initializes it
 * from the panel, and then Setup builds the row: background, optional accent, button, hover
 * triggers and label. A click flips the collapsed flag, redraws the arrow label and passes the new
 * state to the caller's callback. The hint and title setters redraw the same label, so the label
 * always reflects the latest collapsed state, title and hint.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MiroRo.Core;

namespace MiroRo.UI
{
    /// <summary>
    /// A collapsible section header for the redesigned Deets architecture.
    /// Features a diagonal accent in the element's color and bold header typography.
    /// </summary>
    public class DeetsSectionHeader : DeetsFieldBase
    {
        private TextMeshProUGUI headerText;
        /// <summary>
        /// True means collapsed; this value is passed to onToggle after each click.
        /// </summary>
        private bool isCollapsed;
        private System.Action<bool> onToggle;
        /// <summary>
        /// Stays null when the panel's element color is nearly transparent, because no accent is
        /// built then.
        /// </summary>
        private DiagonalAccent accentGraphic;
        /// <summary>
        /// An optional hint shown after the title; null or empty shows no hint.
        /// </summary>
        private string csvHint;
        
        // Section background uses Surface.Standard, hover uses Surface.Highlight
        private Color headerBgColor = Palette.Surface.Standard;
        private Color headerHoverColor = Palette.Surface.Highlight;

        /// <summary>
        /// Initialize runs before Setup because Setup reads panel and, through UpdateHeaderText,
        /// fieldLabel.
        /// </summary>
        public static DeetsSectionHeader Create(Transform parent, string title, bool collapsed, System.Action<bool> onToggleCallback, DeetsPanel panel)
        {
            GameObject sectionObj = new GameObject("Section_" + title);
            sectionObj.transform.SetParent(parent, false);
            
            var header = sectionObj.AddComponent<DeetsSectionHeader>();
            header.Initialize(panel, title);
            header.Setup(collapsed, onToggleCallback);
            
            return header;
        }

        private void Setup(bool collapsed, System.Action<bool> onToggleCallback)
        {
            this.isCollapsed = collapsed;
            this.onToggle = onToggleCallback;

            // Setup RectTransform - MUST EXPLICITLY SET ANCHORS FIRST
            rectTransform = gameObject.AddComponent<RectTransform>();
            // With both anchors on the bottom edge spanning x 0 to 1, a sizeDelta.x of 0 makes the
            // row as wide as its parent, and sizeDelta.y gives its height.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = new Vector2(1, 0);
            rectTransform.pivot = new Vector2(0.5f, 0f);
            rectTransform.sizeDelta = new Vector2(0, panel.FieldHeight);

            LayoutElement layout = gameObject.AddComponent<LayoutElement>();
            // Gives the parent layout group the same height as the RectTransform, so the row is
            // not squeezed or stretched.
            layout.preferredHeight = panel.FieldHeight;
            layout.flexibleWidth = 1;

            // Background
            background = gameObject.AddComponent<Image>();
            background.color = headerBgColor;
            
            Color elementColor = panel.CurrentElementColor;
            // Create the diagonal accent bar if a color is selected
            if (elementColor.a > 0.01f)
            {
                GameObject accentObj = new GameObject("DiagonalAccent");
                accentObj.transform.SetParent(transform, false);
                RectTransform accentRt = accentObj.AddComponent<RectTransform>();
                accentRt.anchorMin = new Vector2(0, 0);
                accentRt.anchorMax = new Vector2(0, 1);
                accentRt.pivot = new Vector2(0, 0.5f);
                accentRt.anchoredPosition = Vector2.zero;
                // The accent is a strip 12 pixels wide down the left edge, at full row height.
                accentRt.sizeDelta = new Vector2(12, 0);
                
                accentObj.AddComponent<CanvasRenderer>();
                accentGraphic = accentObj.AddComponent<DiagonalAccent>();
                accentGraphic.color = elementColor;
                // With raycasting off, clicks and hover pass through the accent to the header's
                // button and trigger.
                accentGraphic.raycastTarget = false;
            }

            // Button (no color tint blend)
            var btn = gameObject.AddComponent<Button>();
            // With no transition, only the hover handlers below change the background color.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(OnClick);
            
            // Add hover listeners natively via EventTrigger
            var trigger = gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            var enterEntry = new UnityEngine.EventSystems.EventTrigger.Entry();
            enterEntry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerEnter;
            enterEntry.callback.AddListener((data) => OnPointerEnter());
            trigger.triggers.Add(enterEntry);

            var exitEntry = new UnityEngine.EventSystems.EventTrigger.Entry();
            exitEntry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerExit;
            exitEntry.callback.AddListener((data) => OnPointerExit());
            trigger.triggers.Add(exitEntry);

            CreateHeaderText();
            UpdateHeaderText();
        }

        private void CreateHeaderText()
        {
            GameObject textObj = new GameObject("HeaderText");
            textObj.transform.SetParent(transform, false);

            RectTransform rt = textObj.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Start aligning at 18px padding (to avoid the 12px stripe and have a bit of space)
            rt.offsetMin = new Vector2(18, 0);
            // The label sits 18 pixels from the left, past the 12-pixel accent, and 5 pixels from
            // the right.
            rt.offsetMax = new Vector2(-5, 0);

            headerText = textObj.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset fontAsset = FontConfig.GetTMPFontAsset();
            // If no font asset is found, TextMeshPro's default font stays in use.
            if (fontAsset != null)
                headerText.font = fontAsset;
            headerText.fontSize = panel.LabelFontSize;
            headerText.color = Palette.OffWhite;
            headerText.alignment = TextAlignmentOptions.MidlineLeft;
            headerText.fontStyle = FontStyles.Bold;
        }
        
        private void UpdateHeaderText()
        {
            string arrow = isCollapsed ? "▶" : "▼";
            // For example, a collapsed header titled "Stats" with the hint "hp,mp" shows "▶  Stats
            // <color=#555><size=80%>hp,mp</size></color>", with the hint grey and smaller.
            string hintSuffix = string.IsNullOrEmpty(csvHint) ? "" : $"  <color=#555><size=80%>{csvHint}</size></color>";
            headerText.text = $"{arrow}  {fieldLabel}{hintSuffix}"; 
            headerText.richText = true;
        }
        
        protected override void OnPointerEnter()
        {
            isHovered = true;
            if (background != null)
                background.color = headerHoverColor;
        }

        protected override void OnPointerExit()
        {
            isHovered = false;
            if (background != null)
                background.color = headerBgColor;
        }

        private void OnClick()
        {
            isCollapsed = !isCollapsed;
            UpdateHeaderText();
            // The callback runs after the label is redrawn and receives the new state.
            onToggle?.Invoke(isCollapsed);
        }
        
        public DeetsSectionHeader SetCsvHint(string hint)
        {
            csvHint = hint;
            UpdateHeaderText();
            // Returns the header so that calls can be chained after Create.
            return this;
        }
        public void UpdateTitle(string newTitle)
        {
            fieldLabel = newTitle;
            UpdateHeaderText();
        }

        public override void Refresh()
        {
            UpdateHeaderText();
        }
    }

    /// <summary>
    /// A custom UI graphic that natively draws a parallelogram/slanted left edge without needing Sprite assets.
    /// The slant is 30% of the height so it stays proportional to small headers.
    /// </summary>
    public class DiagonalAccent : UnityEngine.UI.MaskableGraphic
    {
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            
            // For a 32-pixel-high rect the slant is 9.6 pixels, so the strip leans further out the
            // higher the header is.
            float slantAmount = rect.height * 0.3f;
            
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            
            // Bottom Left (Shifted right by the full slant amount)
            vertex.position = new Vector3(rect.xMin + slantAmount, rect.yMin, 0);
            vh.AddVert(vertex);
            
            // Top Left
            vertex.position = new Vector3(rect.xMin, rect.yMax, 0);
            vh.AddVert(vertex);
            
            // Top Right (Baseline accent width)
            vertex.position = new Vector3(rect.xMax, rect.yMax, 0);
            vh.AddVert(vertex);
            
            // Bottom Right (Shifted right by the full slant amount)
            vertex.position = new Vector3(rect.xMax + slantAmount, rect.yMin, 0);
            vh.AddVert(vertex);
            
            vh.AddTriangle(0, 1, 2);
            // The two triangles share vertices 0 and 2, so together they fill the four-sided
            // shape.
            vh.AddTriangle(0, 2, 3);
        }
    }
}
