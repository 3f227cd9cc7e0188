/*
 * Builds and runs a panel on the right edge of the screen that shows the properties of the
 * selected story element or sheet and writes edits back into the data banks. When the selection
 * changes, the panel looks up the element's bank record. It then builds one row per CSV column, or
 * one per public field when there is no column list. After those rows it adds a Text section from
 * the language bank and, for fork-style elements, a section of child rows or gate conditions. Rows
 * are tracked so the next rebuild can destroy them, and most edit callbacks save dirty banks and
 * rebuild the grid visuals. Each frame the panel matches the HUD width and eases between its
 * hidden and shown positions.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;

namespace MiroRo.UI
{
    using Input = UnityEngine.Input;

    /// <summary>
    /// Right-hand panel displaying all editable properties of the selected element.
    /// </summary>
    public class DeetsPanel : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference, set in Awake. Row widgets are given this panel directly, and other
        /// systems reach it through this property.
        /// </summary>
        public static DeetsPanel Instance { get; private set; }

        /// <summary>
        /// Sizes used to lay out rows. fieldSpacing becomes the vertical gap of the content layout
        /// group, padding becomes its inset on all four sides, and headerHeight sets the header bar
        /// and how far the scroll view starts below the top. FieldHeight is also exposed so row
        /// widgets can size themselves.
        /// </summary>
        [Header("Field Settings")]
        [SerializeField] private float fieldHeight = 32f;
        [SerializeField] private float fieldSpacing = 2f;
        [SerializeField] private float padding = 8f;
        [SerializeField] private float headerHeight = 42f;

        /// <summary>
        /// Base colours. FieldBgColor and FieldHoverColor blend the two field colours toward the
        /// colour of the selected element, while the header and panel background use these values
        /// as they are.
        /// </summary>
        [Header("Colors")]
        [SerializeField] private Color panelBgColor = new Color(Palette.OffBlack.r, Palette.OffBlack.g, Palette.OffBlack.b, 0.95f);
        [SerializeField] private Color headerBgColor = Palette.Surface.Shadow;
        [SerializeField] private Color fieldBgColor = Palette.Surface.Shadow;
        [SerializeField] private Color fieldHoverColor = Palette.Surface.Standard;
        [SerializeField] private Color labelColor = Palette.DimTextOnDark;
        [SerializeField] private Color valueColor = Palette.OffWhite;

        [Header("Typography")]
        [SerializeField] private float labelFontSize = 11f;
        [SerializeField] private float valueFontSize = 14f;
        [SerializeField] private float headerFontSize = 15f;

        /// <summary>
        /// References to UI objects that CreatePanel builds once in Awake. Later code changes their
        /// colours, text and position but never rebuilds them.
        /// </summary>
        private UnityEngine.Canvas canvas;
        private UnityEngine.CanvasGroup canvasGroup;
        private RectTransform panelRect;
        private RectTransform contentContainer;
        private TextMeshProUGUI headerText;
        private TextMeshProUGUI headerIdText;
        private Image headerBg;
        private DiagonalAccent headerAccent;
        private ScrollRect scrollRect;

        /// <summary>
        /// Current selection. An element selection sets the id, type and registry element and
        /// clears _selectedBubble. A sheet selection does the reverse, so only one of the two is
        /// active at a time.
        /// </summary>
        private string selectedElementId;
        private ElementType? selectedElementType;
        private Element selectedElement;
        private Bubble _selectedBubble;

        /// <summary>
        /// Fork-section state. _forkHeader and _forkAddButton point at the rows built for the
        /// current case section so the add and delete handlers can update the count title and
        /// insert new rows above the button. ClearFields nulls both. _currentForkType tells the
        /// case handlers which bank to modify.
        /// </summary>
        private DeetsSectionHeader _forkHeader;
        private DeetsCaseAddButton _forkAddButton;
        private Data.ElementType _currentForkType;

        /// <summary>
        /// Shortcuts to the column-classification sets in FieldLabels, which decide how
        /// AddCsvColumnField renders each column.
        /// </summary>
        private static HashSet<string> SkipFields => FieldLabels.SkipFields;
        private static HashSet<string> ReadOnlyFields => FieldLabels.ReadOnlyFields;
        private static HashSet<string> VariableRefFields => FieldLabels.VariableRefFields;
        private static Dictionary<string, string[]> EnumLikeFields => FieldLabels.EnumLikeFields;
        private static HashSet<string> AudioRefFields => FieldLabels.AudioRefFields;
        private static HashSet<string> TextRefFields => FieldLabels.TextRefFields;

        /// <summary>
        /// Every row widget created for the current selection, in creation order. ClearFields
        /// destroys all of them, the entrance animation staggers over this list, and the case
        /// handlers filter it for DeetsCaseRow.
        /// </summary>
        private List<DeetsFieldBase> activeFields = new List<DeetsFieldBase>();
        /// <summary>
        /// Plain GameObjects that are not DeetsFieldBase rows, such as fade slider rows. They are
        /// tracked here so ClearFields can destroy them too.
        /// </summary>
        private List<GameObject> _rawFieldObjects = new List<GameObject>();
        /// <summary>
        /// Collapsed flag for each section key. Keys default to false (expanded) the first time
        /// they are seen and survive rebuilds, so a folded section stays folded when the selection
        /// changes.
        /// </summary>
        private Dictionary<string, bool> collapsedSections = new Dictionary<string, bool>();
        private GameObject emptyStateObj;
        /// <summary>
        /// Colour of the selected element, or the sheet colour. It is transparent when nothing is
        /// selected, and that alpha of 0 is what turns off the tint blend in FieldBgColor and
        /// FieldHoverColor.
        /// </summary>
        private Color currentElementColor = Palette.Transparent;

        public float FieldHeight => fieldHeight;
        public Color LabelColor => labelColor;
        public Color ValueColor => valueColor;
        public float LabelFontSize => labelFontSize;
        public float ValueFontSize => valueFontSize;
        public Color CurrentElementColor => currentElementColor;

        /// <summary>
        /// With no element colour (alpha below 0.01) this returns the plain field colour. Otherwise
        /// it mixes in 6% of the element colour: with a field colour of (0.1,0.1,0.1) and an
        /// element colour of (1,0,0), the result is (0.154,0.094,0.094).
        /// </summary>
        public Color FieldBgColor
        {
            get
            {
                if (currentElementColor.a < 0.01f) return fieldBgColor;
                return Color.Lerp(fieldBgColor, currentElementColor, 0.06f);
            }
        }

        /// <summary>
        /// Same blend as FieldBgColor but stronger, at 10%, so the hover state picks up more of the
        /// element's colour.
        /// </summary>
        public Color FieldHoverColor
        {
            get
            {
                if (currentElementColor.a < 0.01f) return fieldHoverColor;
                return Color.Lerp(fieldHoverColor, currentElementColor, 0.1f);
            }
        }

        /// <summary>
        /// If a second instance appears, it destroys its own GameObject before building any UI, so
        /// only the first panel owns a canvas.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            CreatePanel();
        }

        /// <summary>
        /// Creates an EnumPopup when none exists, because the enum and operator picker callbacks
        /// show their choices through EnumPopup.Instance. The panel then opens with the "Select an
        /// element" hint visible.
        /// </summary>
        private void Start()
        {
            if (EnumPopup.Instance == null)
            {
                GameObject popupObj = new GameObject("EnumPopup");
                popupObj.AddComponent<EnumPopup>();
            }

            if (canvasGroup != null)
                canvasGroup.alpha = 1f;

            ShowEmptyState();
        }

        /// <summary>
        /// Layout runs before the slide so the slide reads the width for the current frame when it
        /// picks its target.
        /// </summary>
        private void Update()
        {
            UpdateLayout();
            UpdateSlide();
        }

        /// <summary>
        /// Builds the whole hierarchy: canvas, right-anchored panel root, full-size tint overlay,
        /// header and scroll area. The panel starts pushed out by its own width so it begins
        /// hidden.
        /// </summary>
        private void CreatePanel()
        {
            // create a ui canvas for this panel
            var canvasObj = new GameObject("DeetsPanelCanvas");
            canvasObj.transform.SetParent(transform);
            canvas = canvasObj.AddComponent<UnityEngine.Canvas>();
            // Sort order 101 draws this overlay canvas above canvases with lower sort orders.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 101; // above main ui canvas

            // Scaling is handed to HUDLayout, so the panel follows the same reference resolution
            // as the rest of the HUD.
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            HUDLayout.ConfigureScaler(scaler);

            // A GraphicRaycaster is needed for the fields, buttons and scroll view on this canvas
            // to receive pointer events.
            var raycaster = canvasObj.AddComponent<GraphicRaycaster>();

            // add a canvasgroup for future animations
            canvasGroup = canvasObj.AddComponent<CanvasGroup>();

            // create panel root
            var panelObj = new GameObject("PanelRoot");
            panelObj.transform.SetParent(canvasObj.transform, false);
            // The root's RectTransform is positioned relative to the right edge of the canvas.
            panelRect = panelObj.AddComponent<RectTransform>();

            // anchor to right border only
            panelRect.anchorMin = new Vector2(1f, 0f);
            panelRect.anchorMax = new Vector2(1f, 1f);
            // The anchors pin x to the right edge and stretch y over the full height. With the
            // pivot at the top-right corner, anchoredPosition.x = 0 puts the panel flush with the
            // right edge, and x = panel width moves it completely off screen.
            panelRect.pivot = new Vector2(1f, 1f);

            var bg = panelObj.AddComponent<Image>();
            bg.color = panelBgColor;

            // tint overlay for element color wash
            GameObject tintObj = new GameObject("ColorTint");
            // The tint is created before the header and scroll area, so as an earlier sibling it
            // draws underneath them and only washes the panel background.
            tintObj.transform.SetParent(panelObj.transform, false);
            RectTransform tintRect = tintObj.AddComponent<RectTransform>();
            tintRect.anchorMin = Vector2.zero;
            tintRect.anchorMax = Vector2.one;
            tintRect.offsetMin = Vector2.zero;
            tintRect.offsetMax = Vector2.zero;
            _tintImage = tintObj.AddComponent<Image>();
            _tintImage.color = Palette.Transparent;
            // The tint does not catch pointer events.
            _tintImage.raycastTarget = false;

            // create header
            CreateHeader(panelObj.transform);

            // create scroll area
            CreateScrollArea(panelObj.transform);

            // Sets the panel width right away, then parks it one panel width to the right, which
            // is the hidden position UpdateSlide eases away from.
            UpdateLayout();
            _slideTargetX = HUDLayout.RightPanelWidth; // start offscreen
            panelRect.anchoredPosition = new Vector2(_slideTargetX, 0);
        }

        /// <summary>
        /// Full-panel colour wash. UpdateHeader and OnSheetSelected set it to the selection colour
        /// at 7% alpha, and ClearFields makes it transparent again.
        /// </summary>
        private Image _tintImage;

        /// <summary>
        /// Builds the header strip with a 14-pixel coloured accent on the left, a bold title that
        /// shows the element type, and a small italic id label on the right.
        /// </summary>
        private void CreateHeader(Transform parent)
        {
            var headerObj = new GameObject("Header");
            headerObj.transform.SetParent(parent, false);

            var headerRect = headerObj.AddComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0, 1);
            headerRect.anchorMax = new Vector2(1, 1);
            headerRect.pivot = new Vector2(0.5f, 1);
            headerRect.anchoredPosition = Vector2.zero;
            // Anchored across the top of the panel with a fixed height of headerHeight.
            headerRect.sizeDelta = new Vector2(0, headerHeight);

            headerBg = headerObj.AddComponent<Image>();
            headerBg.color = headerBgColor;

            // diagonal accent element on left edge
            GameObject accentObj = new GameObject("HeaderAccent");
            accentObj.transform.SetParent(headerObj.transform, false);
            // A 14-pixel-wide strip that spans the header's full height along its left edge. It
            // starts transparent and takes the element colour in UpdateHeader.
            RectTransform accentRect = accentObj.AddComponent<RectTransform>();
            accentRect.anchorMin = new Vector2(0, 0);
            accentRect.anchorMax = new Vector2(0, 1);
            accentRect.pivot = new Vector2(0, 0.5f);
            accentRect.anchoredPosition = Vector2.zero;
            accentRect.sizeDelta = new Vector2(14f, 0);

            accentObj.AddComponent<CanvasRenderer>();
            headerAccent = accentObj.AddComponent<DiagonalAccent>();
            headerAccent.color = Palette.Transparent;
            headerAccent.raycastTarget = false;

            // header title
            var titleObj = new GameObject("HeaderText");
            titleObj.transform.SetParent(headerObj.transform, false);

            var titleRect = titleObj.AddComponent<RectTransform>();
            titleRect.anchorMin = Vector2.zero;
            titleRect.anchorMax = Vector2.one;
            // The title is inset 20 pixels on the left to clear the 14-pixel accent, and 80 pixels
            // on the right so it cannot overlap the id label, which is 70 pixels wide placed 8
            // pixels from the edge (70 + 8 = 78).
            titleRect.offsetMin = new Vector2(20, 0);
            titleRect.offsetMax = new Vector2(-80, 0);

            headerText = titleObj.AddComponent<TextMeshProUGUI>();
            var font = MiroRo.Core.FontConfig.GetTMPFontAsset();
            if (font != null) headerText.font = font;
            headerText.fontSize = headerFontSize;
            headerText.color = valueColor;
            headerText.alignment = TextAlignmentOptions.Left;
            headerText.fontStyle = FontStyles.Bold;
            headerText.text = "Deets";

            // ElementId header text 
            var idObj = new GameObject("HeaderId");
            idObj.transform.SetParent(headerObj.transform, false);

            var idRect = idObj.AddComponent<RectTransform>();
            // The id label is pinned to the right edge, moved in by padding, and given a fixed
            // width of 70 pixels.
            idRect.anchorMin = new Vector2(1, 0);
            idRect.anchorMax = new Vector2(1, 1);
            idRect.pivot = new Vector2(1, 0.5f);
            idRect.anchoredPosition = new Vector2(-padding, 0);
            idRect.sizeDelta = new Vector2(70f, 0);

            headerIdText = idObj.AddComponent<TextMeshProUGUI>();
            if (font != null) headerIdText.font = font;
            headerIdText.fontSize = 10f;
            headerIdText.color = Palette.DimTextOnDark;
            headerIdText.alignment = TextAlignmentOptions.Right;
            headerIdText.fontStyle = FontStyles.Italic;
            headerIdText.text = "";
        }

        /// <summary>
        /// Builds a vertical-only scroll view under the header. A masked viewport holds a content
        /// container whose layout group stacks the rows and whose size fitter makes its height
        /// follow them. The empty-state hint lives inside that container.
        /// </summary>
        private void CreateScrollArea(Transform parent)
        {
            float topOffset = headerHeight;

            var scrollObj = new GameObject("ScrollView");
            scrollObj.transform.SetParent(parent, false);

            var scrollViewRect = scrollObj.AddComponent<RectTransform>();
            scrollViewRect.anchorMin = Vector2.zero;
            scrollViewRect.anchorMax = Vector2.one;
            scrollViewRect.offsetMin = Vector2.zero;
            // The top edge is pulled down by headerHeight so scrolling content never passes behind
            // the header.
            scrollViewRect.offsetMax = new Vector2(0, -topOffset);

            // Clamped movement stops the content at its ends with no elastic overshoot. A
            // sensitivity of 20 sets how far one mouse-wheel step moves it.
            scrollRect = scrollObj.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 20f;

            // viewport (acts as mask)
            var viewportObj = new GameObject("Viewport");
            viewportObj.transform.SetParent(scrollObj.transform, false);

            var viewportRect = viewportObj.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;

            // add mask 
            viewportObj.AddComponent<RectMask2D>();

            // RectMask2D clips rows to the viewport rectangle, so rows scrolled past the top or
            // bottom are hidden.
            scrollRect.viewport = viewportRect;

            // content container with vertical layout group
            var contentObj = new GameObject("Content");
            contentObj.transform.SetParent(viewportObj.transform, false);

            // Anchored and pivoted at the top so the content grows downward from the header, and
            // verticalNormalizedPosition = 1 shows its first row.
            contentContainer = contentObj.AddComponent<RectTransform>();
            contentContainer.anchorMin = new Vector2(0, 1);
            contentContainer.anchorMax = new Vector2(1, 1);
            contentContainer.pivot = new Vector2(0, 1);
            contentContainer.anchoredPosition = Vector2.zero;
            contentContainer.sizeDelta = new Vector2(0, 0);

            // The layout group sets each row's width to the content width but leaves the height to
            // the row, so each widget keeps its own height.
            var layoutGroup = contentObj.AddComponent<VerticalLayoutGroup>();
            // RectOffset takes whole numbers, so the float padding is rounded; the default 8f
            // becomes 8 on every side.
            int iPad = Mathf.RoundToInt(padding);
            layoutGroup.padding = new RectOffset(iPad, iPad, iPad, iPad);
            layoutGroup.spacing = fieldSpacing;
            layoutGroup.childAlignment = TextAnchor.UpperLeft;
            layoutGroup.childControlWidth = true;
            layoutGroup.childControlHeight = false;
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childForceExpandHeight = false;

            // PreferredSize on the vertical axis makes the content as tall as its stacked rows,
            // which gives the ScrollRect something to scroll when the rows are taller than the
            // viewport.
            var fitter = contentObj.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.content = contentContainer;

            // build empty state
            emptyStateObj = new GameObject("EmptyState");
            // The empty state is a child of the content container but is not added to activeFields
            // or _rawFieldObjects, so ClearFields leaves it alone and it is only shown or hidden.
            emptyStateObj.transform.SetParent(contentContainer, false);

            var emptyRect = emptyStateObj.AddComponent<RectTransform>();
            emptyRect.sizeDelta = new Vector2(0f, 120f);

            var emptyLayout = emptyStateObj.AddComponent<LayoutElement>();
            // The LayoutElement reserves 120 pixels in the layout group and stretches to the full
            // width.
            emptyLayout.preferredHeight = 120f;
            emptyLayout.flexibleWidth = 1f;

            var emptyFont = MiroRo.Core.FontConfig.GetTMPFontAsset();

            var emptyHintObj = new GameObject("Hint");
            emptyHintObj.transform.SetParent(emptyStateObj.transform, false);
            var emptyHintRect = emptyHintObj.AddComponent<RectTransform>();
            emptyHintRect.anchorMin = new Vector2(0f, 0.5f);
            emptyHintRect.anchorMax = new Vector2(1f, 0.5f);
            // The hint sits 10 pixels above the block's middle and the subtitle 12 pixels below
            // it. A width delta of -16 insets each line by 8 pixels on both sides.
            emptyHintRect.anchoredPosition = new Vector2(0f, 10f);
            emptyHintRect.sizeDelta = new Vector2(-16f, 24f);
            var emptyHintText = emptyHintObj.AddComponent<TextMeshProUGUI>();
            if (emptyFont != null) emptyHintText.font = emptyFont;
            emptyHintText.text = "←  Select an element";
            emptyHintText.fontSize = 13f;
            emptyHintText.color = Palette.DimTextOnDark;
            emptyHintText.alignment = TextAlignmentOptions.Center;
            emptyHintText.fontStyle = FontStyles.Italic;

            var emptySubObj = new GameObject("Subtitle");
            emptySubObj.transform.SetParent(emptyStateObj.transform, false);
            var emptySubRect = emptySubObj.AddComponent<RectTransform>();
            emptySubRect.anchorMin = new Vector2(0f, 0.5f);
            emptySubRect.anchorMax = new Vector2(1f, 0.5f);
            emptySubRect.anchoredPosition = new Vector2(0f, -12f);
            emptySubRect.sizeDelta = new Vector2(-16f, 20f);
            var emptySubText = emptySubObj.AddComponent<TextMeshProUGUI>();
            if (emptyFont != null) emptySubText.font = emptyFont;
            emptySubText.text = "to inspect and edit its properties";
            emptySubText.fontSize = 10f;
            emptySubText.color = Palette.Surface.Highlight;
            emptySubText.alignment = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// Called every frame. It keeps the panel width equal to HUDLayout.RightPanelWidth and its
        /// vertical offsets at zero so it fills the canvas height, and returns early once nothing
        /// differs, so an unchanged layout is not rewritten.
        /// </summary>
        private void UpdateLayout()
        {
            if (panelRect == null) return;

            float panelWidth = HUDLayout.RightPanelWidth;
            if (panelRect.sizeDelta.x == panelWidth && panelRect.offsetMin.y == 0f && panelRect.offsetMax.y == 0f)
                return;

            panelRect.sizeDelta = new Vector2(panelWidth, panelRect.sizeDelta.y);
            panelRect.offsetMin = new Vector2(panelRect.offsetMin.x, 0);
            panelRect.offsetMax = new Vector2(panelRect.offsetMax.x, 0);
        }

        /// <summary>
        /// _slideTargetX is where the panel rests while shown: 0 after SlideIn and the panel width
        /// after SlideOut. _slideVelocity is SmoothDamp's running velocity and carries over between
        /// frames.
        /// </summary>
        private float _slideTargetX = 0f;
        private float _slideVelocity = 0f;
        private const float SLIDE_SMOOTH_TIME = 0.12f;

        /// <summary>
        /// Picks a target x each frame and eases toward it. It returns once both the distance and
        /// the velocity are under 0.01, so a panel at rest is not touched.
        /// </summary>
        private void UpdateSlide()
        {
            if (panelRect == null) return;

            // The panel stays retracted in dot-map view and unless alt+shift are held together.
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            float desired;
            // The dot-map check is skipped safely when no LayoutMakerViewMode exists.
            bool dotMap = Flow.LayoutMakerViewMode.Instance != null && Flow.LayoutMakerViewMode.Instance.IsActive;
            // Any frame where the dot map is active or the two modifiers are not both held pulls
            // the panel fully off screen. Only while both are held does it move to the position
            // set by the last SlideIn or SlideOut.
            if (dotMap || !(altHeld && shiftHeld))
            {
                desired = HUDLayout.RightPanelWidth;
            }
            else
            {
                desired = _slideTargetX;
            }

            // Only x is animated; y keeps whatever UpdateLayout set.
            float current = panelRect.anchoredPosition.x;

            // stop when settled
            if (Mathf.Abs(current - desired) < 0.01f && Mathf.Abs(_slideVelocity) < 0.01f) return;

            // A smooth time of 0.12 s means the panel covers most of the distance in a few tenths
            // of a second, without overshooting the target.
            float next = Mathf.SmoothDamp(current, desired, ref _slideVelocity, SLIDE_SMOOTH_TIME);
            panelRect.anchoredPosition = new Vector2(next, panelRect.anchoredPosition.y);
        }

        /// <summary>
        /// These only change the target; UpdateSlide does the movement on later frames.
        /// </summary>
        private void SlideIn() { _slideTargetX = 0f; }
        private void SlideOut() { _slideTargetX = HUDLayout.RightPanelWidth; }

        /// <summary>
        /// Entry point for an element selection. An open enum popup is closed first so its callback
        /// cannot write into the newly selected element.
        /// </summary>
        public void OnSelectionChanged(string elementId)
        {
            EnumPopup.Instance?.Hide();

            selectedElementId = elementId;
            _selectedBubble = null;

            // A null or empty id means nothing is selected: the stored selection is cleared and
            // the panel slides out.
            if (string.IsNullOrEmpty(elementId))
            {
                selectedElementType = null;
                selectedElement = null;
                SlideOut();
                return;
            }

            // The type comes from the bank bridge and the element from the registry. The element
            // may be null even when the type is known; in that case the sheet name, stencil name
            // and connection counts are skipped.
            selectedElementType = Data.Banks.ElementBankBridge.GetElementType(elementId);
            if (StoryRegistry.Instance != null)
                selectedElement = StoryRegistry.Instance.GetElement(elementId);
            else
                selectedElement = null;

            // The panel only opens for ids whose type the bank bridge recognises; otherwise it
            // retracts.
            if (selectedElementType != null)
            {
                HideEmptyState();
                // RebuildFields must run before UpdateHeader because ClearFields resets the title,
                // id label and colours to their neutral values. Swapping the two calls would leave
                // a neutral, uncoloured header over the element's fields.
                RebuildFields();
                UpdateHeader();
                SlideIn();
            }
            else
            {
                SlideOut();
            }
        }

        /// <summary>
        /// Called when a Sheet navigation dot is selected.
        /// Dedicated code path — never uses ElementType.
        /// Shows a minimal editor for sheet.name.
        /// </summary>
        public void OnSheetSelected(Bubble bubble)
        {
            // As in OnSelectionChanged, the popup is closed before the selection switches to the
            // sheet.
            EnumPopup.Instance?.Hide();

            selectedElementId = null;
            selectedElementType = null;
            selectedElement = null;
            _selectedBubble = bubble;

            if (bubble == null)
            {
                SlideOut();
                return;
            }

            HideEmptyState();
            // The fields are cleared before the header is set, because ClearFields resets the
            // header text and colours and would otherwise undo the sheet styling.
            ClearFields();

            // Update header for sheet
            Color sheetColor = Palette.OffWhite;
            headerText.text = "Sheet";
            headerIdText.text = bubble.syntheticSheetId;
            currentElementColor = sheetColor;
            // The header background is the sheet colour scaled to 30% brightness at 95% alpha. The
            // accent gets the full colour and the tint gets it at 7%.
            headerBg.color = new Color(sheetColor.r * 0.3f, sheetColor.g * 0.3f, sheetColor.b * 0.3f, 0.95f);
            if (headerAccent != null)
                headerAccent.color = sheetColor;
            if (_tintImage != null)
                _tintImage.color = new Color(sheetColor.r, sheetColor.g, sheetColor.b, 0.07f);

            // Look up sheet name from registry
            Sheet sheet = StoryRegistry.Instance?.GetSheet(bubble.syntheticSheetId);
            // Without a registry sheet, the synthetic id is used as the displayed name. The edit
            // callback below then does nothing, because it only writes when a sheet was found.
            string sheetName = sheet?.name ?? bubble.syntheticSheetId;

            // Renaming sets the name on the registry sheet, then passes the bank's record for the
            // same id to Sheets.Update before saving.
            AddTextField("name", sheetName, false, (newVal) =>
            {
                if (sheet != null)
                {
                    sheet.name = newVal;
                    var sheetData = BankManager.Instance?.Sheets.Get(sheet.id);
                    if (sheetData != null) BankManager.Instance.Sheets.Update(sheetData);
                    SaveAndRefresh();
                }
            });

            // The id and the element count are shown read-only. The count is the number of element
            // ids held by the bubble at the time it was selected.
            AddTextField("id", bubble.syntheticSheetId, readOnly: true);
            AddTextField("elements", bubble.elementIds.Count.ToString(), readOnly: true);

            SlideIn();
        }

        /// <summary>
        /// Styles the header for the selected element type. It does nothing when no type is set.
        /// </summary>
        private void UpdateHeader()
        {
            if (!selectedElementType.HasValue) return;

            string csvFile = GetCsvFileName(selectedElementType.Value);
            // Known types get a small grey CSV file name after the type name through TextMeshPro
            // rich text; for example, Dialogue shows "Dialogue" followed by a smaller
            // "dialogues.csv". Types without a file name get no tag.
            string fileTag = csvFile != null ? $"  <color=#555><size=80%>{csvFile}</size></color>" : "";
            headerText.text = $"{selectedElementType.Value}{fileTag}";
            headerText.richText = true;
            headerIdText.text = selectedElementId ?? "";

            currentElementColor = Palette.GetElementColor(selectedElementType.Value);
            // The same 30%-brightness background rule used for sheets: an element colour of
            // (1,0.5,0) gives a header of (0.3,0.15,0) at 0.95 alpha.
            headerBg.color = new Color(currentElementColor.r * 0.3f, currentElementColor.g * 0.3f, currentElementColor.b * 0.3f, 0.95f);

            if (headerAccent != null)
                headerAccent.color = currentElementColor;

            if (_tintImage != null)
                _tintImage.color = new Color(currentElementColor.r, currentElementColor.g, currentElementColor.b, 0.07f);
        }

        /// <summary>
        /// Destroys every tracked row and raw object, forgets the fork header and add button, and
        /// resets the header and tint to their neutral look.
        /// </summary>
        private void ClearFields()
        {
            foreach (var field in activeFields)
            {
                if (field != null && field.gameObject != null)
                    Destroy(field.gameObject);
            }
            activeFields.Clear();

            // Slider rows are plain GameObjects, so they are destroyed from their own list rather
            // than through activeFields.
            for (int i = 0; i < _rawFieldObjects.Count; i++)
            {
                if (_rawFieldObjects[i] != null)
                    Destroy(_rawFieldObjects[i]);
            }
            _rawFieldObjects.Clear();

            // These pointed at rows that have just been destroyed. Nulling them lets the add and
            // delete handlers skip their header and button updates until a new case section is
            // built.
            _forkHeader = null;
            _forkAddButton = null;

            // Resetting to transparent turns off the element tint in FieldBgColor and
            // FieldHoverColor for any rows built afterwards.
            currentElementColor = Palette.Transparent;
            if (headerAccent != null)
                headerAccent.color = Palette.Transparent;

            if (headerText != null)
                headerText.text = "Deets";
            if (headerIdText != null)
                headerIdText.text = "";
            if (headerBg != null)
                headerBg.color = headerBgColor;
            if (_tintImage != null)
                _tintImage.color = Palette.Transparent;
        }

        /// <summary>
        /// Shows the hint block; it is hidden again once an element or sheet is selected.
        /// </summary>
        private void ShowEmptyState()
        {
            if (emptyStateObj != null)
                emptyStateObj.SetActive(true);
        }

        private void HideEmptyState()
        {
            if (emptyStateObj != null)
                emptyStateObj.SetActive(false);
        }

        /// <summary>
        /// Clears the panel, then adds rows in this order: the inherited sheet name, the read-only
        /// id, one row per CSV column, the frame stencil name, the Text section from the language
        /// bank, and any child section for the type. The rows then get a staggered entrance and the
        /// view scrolls to the top.
        /// </summary>
        private void RebuildFields()
        {
            ClearFields();

            // It also returns when the banks are not initialised yet. By then ClearFields has
            // already left the panel showing only the neutral header.
            if (!selectedElementType.HasValue || !Data.Banks.BankManager.Instance.IsInitialized) return;

            // Without a bank record for the id, no rows are built at all, not even the id or child
            // sections.
            var elementData = Data.Banks.ElementBankBridge.GetElementData(selectedElementId);
            if (elementData == null) return;

            // Sheet name for elements that inherited one from their predecessor
            if (selectedElement != null && !string.IsNullOrEmpty(selectedElement.sheetId))
            {
                // The sheet name can be edited from any element that has a sheetId. Edits rename
                // the shared registry sheet and save the bank record with the same id.
                var elSheet = StoryRegistry.Instance?.GetSheet(selectedElement.sheetId);
                if (elSheet != null)
                {
                    AddTextField("Sheet", elSheet.name ?? "", false, (newVal) =>
                    {
                        elSheet.name = newVal;
                        var sheetData = BankManager.Instance?.Sheets.Get(elSheet.id);
                        if (sheetData != null) BankManager.Instance.Sheets.Update(sheetData);
                        SaveAndRefresh();
                    });
                }
            }

            if (elementData != null)
            {
                // add header id first for elements with data
                if (!string.IsNullOrEmpty(selectedElementId))
                {
                    // The id row is added first so it sits at the top of the list.
                    AddTextField("id", selectedElementId, readOnly: true);
                }

                // use csvcolumns order if available (matches csv column order exactly)
                var csvColumnsField = elementData.GetType().GetField("CsvColumns",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // CsvColumns is read as a public static string array on the record's type. Its
                // order becomes the row order, so the panel lists columns in the order of the CSV
                // file.
                string[] orderedColumns = csvColumnsField?.GetValue(null) as string[];

                if (orderedColumns != null)
                {
                    foreach (var colName in orderedColumns)
                    {
                        if (SkipFields.Contains(colName)) continue;
                        if (TextRefFields.Contains(colName)) continue; // rendered by AddLanguageBankFields

                        AddCsvColumnField(colName, elementData);
                    }
                }
                else
                {
                    // fallback to reflection if no csvcolumns (backward compatibility)
                    var fields = elementData.GetType().GetFields(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    // Without CsvColumns, public instance fields are listed in reflection order.
                    // The same skip and text-reference filters apply, and each field is rendered
                    // by its declared type.
                    foreach (var field in fields)
                    {
                        if (SkipFields.Contains(field.Name)) continue;
                        if (TextRefFields.Contains(field.Name)) continue;

                        AddTypedField(field.Name, field.GetValue(elementData), field.FieldType, elementData);
                    }
                }

                // for frame elements loaded from string element id, show stencil name or let user name them
                if (selectedElement != null && selectedElementType == MiroRo.Data.ElementType.Frame)
                {
                    // An existing stencil name on a frame is read-only. An empty one becomes an
                    // editable field, and submitting it passes the name to FrameNaming.
                    if (!string.IsNullOrEmpty(selectedElement.stencilName))
                    {
                        AddTextField("stencilName", selectedElement.stencilName, readOnly: true);
                    }
                    else
                    {
                        AddTextField("stencilName", "", false, (newVal) =>
                        {
                            // Blank or whitespace-only input is ignored, so the frame stays
                            // unnamed.
                            if (string.IsNullOrWhiteSpace(newVal)) return;
                            FrameNaming.Apply(selectedElement.id, newVal, _ => SaveAndRefresh());
                        });
                    }
                }

                // language bank fields for elements with text_id
                AddLanguageBankFields(elementData);
            }

            // Child sections are added after the language bank section. The switch in
            // AddChildArrays decides which one applies.
            AddChildArrays();

            for (int i = 0; i < activeFields.Count; i++)
            {
                // Each row starts its entrance 0.04 s after the previous one: the first at 0 s,
                // the sixth (index 5) at 0.2 s.
                activeFields[i].PlayEntrance(i * 0.04f);
            }

            // A value of 1 scrolls to the top, so a new selection always opens at its first row.
            if (scrollRect != null)
                scrollRect.verticalNormalizedPosition = 1;
        }

        /// <summary>
        /// Chooses a widget for one CSV column in this order: the dialogue differentiator text box,
        /// variable pickers, enum-like pickers, audio pickers, fade sliders for sound records, and
        /// finally a type-based field. Each special case returns after adding its row.
        /// </summary>
        private void AddCsvColumnField(string columnName, Data.Banks.IBankData data)
        {
            string label = FieldLabels.GetLabel(columnName);

            // Differentiator gets a 20-char uppercase string box with story-wide collision
            // detection. Non-dialogue keeps its legacy free-text behavior unchanged.
            if (columnName == "differentiator"
                && selectedElementType.HasValue
                && selectedElementType.Value == Data.ElementType.Dialogue)
            {
                // For dialogue, the differentiator input is trimmed and passed through
                // StripInvalidChars. Empty input clears the value, more than 20 characters is
                // rejected, and a value that collides with peer dialogues is rejected. Rejections
                // only log a warning and leave the stored value as it was.
                string valDiff = GetStringFieldValue(data, columnName);
                AddTextField(label, valDiff ?? "", false, (newVal) =>
                {
                    // A null input becomes "" before trimming, so the checks below always get a
                    // string.
                    newVal = (newVal ?? "").Trim();
                    string cleaned = Data.DialogueCollisionScanner.StripInvalidChars(newVal);

                    // Input that strips down to nothing clears the stored differentiator instead
                    // of being rejected.
                    if (string.IsNullOrEmpty(cleaned))
                    {
                        SetFieldValue(data, columnName, "");
                        SaveAndRefresh();
                        return;
                    }

                    const int maxLen = 20;
                    // The length is checked after stripping: a 22-character input that loses 3
                    // invalid characters has 19 left and passes.
                    if (cleaned.Length > maxLen)
                    {
                        Debug.LogWarning($"[DialogueCollisionScanner] differentiator rejected: {maxLen} characters max.");
                        SaveAndRefresh();
                        return;
                    }

                    // The selected id is passed so the scanner can compare the value with the
                    // element's peers.
                    if (Data.DialogueCollisionScanner.CollidesWithPeers(selectedElementId, cleaned))
                    {
                        Debug.LogWarning($"[DialogueCollisionScanner] differentiator rejected: Be more specific.");
                        SaveAndRefresh();
                        return;
                    }

                    SetFieldValue(data, columnName, cleaned);
                    SaveAndRefresh();
                });
                return;
            }

            // variables get special respect with custom naming
            if (VariableRefFields.Contains(columnName))
            {
                // Stored variable ids are shown by their global's description. Picking in
                // LogicManagerPanel stores the chosen id, with null stored as "".
                string storedId = GetStringFieldValue(data, columnName);
                string display = ResolveVariableName(storedId);
                AddPickerField(label, display, () =>
                {
                    LogicManagerPanel.Instance?.OpenPickMode(selectedId =>
                    {
                        SetFieldValue(data, columnName, selectedId ?? "");
                        SaveAndRefresh();
                    });
                });
                return;
            }

            // enum fields get cool display thingie
            if (EnumLikeFields.TryGetValue(columnName, out var options))
            {
                string value = GetStringFieldValue(data, columnName);

                string displayVal = value;
                // Operator values are shown by their display name when FieldLabels has one;
                // otherwise the raw stored value is shown.
                if (columnName == "operator" && FieldLabels.OperatorDisplayNames.TryGetValue(value, out var friendly))
                    displayVal = friendly;

                AddPickerField(label, displayVal, () =>
                {
                    string[] optionsToUse = options;
                    // convert operators to display without underscores
                    if (columnName == "operator")
                    {
                        // The popup gets display names for operators. Any raw value without one is
                        // listed as it is.
                        optionsToUse = new string[options.Length];
                        for (int i = 0; i < options.Length; i++)
                        {
                            optionsToUse[i] = FieldLabels.OperatorDisplayNames.TryGetValue(options[i], out string d) ? d : options[i];
                        }
                    }

                    // The popup opens three quarters of the way across the screen at mid-height,
                    // which falls in the right quarter of the screen.
                    Vector2 popupScreenPos = new Vector2(Screen.width * 0.75f, Screen.height * 0.5f);
                    EnumPopup.Instance?.Show(popupScreenPos, optionsToUse, displayVal, (selected) =>
                    {
                        string valueToStore = selected;
                        if (columnName == "operator")
                        {
                            // convert back to original for display values
                            foreach (var kvp in FieldLabels.OperatorDisplayNames)
                            {
                                // The chosen display name is mapped back to its raw key before
                                // storing. If no display name matches, the selected text is stored
                                // unchanged, so options that have no display name round-trip as
                                // themselves.
                                if (kvp.Value == selected) { valueToStore = kvp.Key; break; }
                            }
                        }

                        SetFieldValue(data, columnName, valueToStore);
                        SaveAndRefresh();
                    });
                });
                return;
            }

            // audio ids get special formatting with human-readable names
            if (AudioRefFields.Contains(columnName))
            {
                // For sound records, an audio column becomes the assign button from
                // AddAudioAssignField. Other record types get a generic audio picker.
                if (data is SoundData soundData)
                {
                    AddAudioAssignField(soundData);
                    return;
                }

                string storedId = GetStringFieldValue(data, columnName);
                string display = ResolveAudioName(storedId);
                AddPickerField(label, display, () =>
                {
                    ListenManagerPanel.Instance?.OpenPickMode(selectedAudioId =>
                    {
                        SetFieldValue(data, columnName, selectedAudioId ?? "");
                        SaveAndRefresh();
                    });
                });
                return;
            }

            // sound fades get slider widget
            var csvFieldInfo = data.GetType().GetField(columnName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            // A column with no public instance field of that name (ignoring case) adds no row.
            if (csvFieldInfo == null) return;
            object elementValue = csvFieldInfo.GetValue(data);

            // Fade columns only get a slider on SoundData, where the stored value is read as a
            // float and a null becomes 0. The same columns on any other record type fall through
            // to the typed field below.
            if (columnName == "fade_in" || columnName == "fade_out")
            {
                if (data is Data.Banks.SoundData soundDataFade)
                {
                    float currentFade = elementValue != null ? (float)elementValue : 0f;
                    AddSoundFadeSlider(soundDataFade, columnName, label, currentFade);
                    return;
                }
            }

            // default typed rendering
            AddTypedField(columnName, elementValue, csvFieldInfo.FieldType, data);
        }

        /// <summary>
        /// A picker is a read-only text row with a Button added to it. The button has no
        /// transition, so the row's look does not change on click, and each click runs onPick.
        /// </summary>
        private void AddPickerField(string label, string displayValue, Action onPick)
        {
            var field = DeetsTextField.Create(contentContainer, label, displayValue, true, null, this);
            activeFields.Add(field);

            if (field != null && field.gameObject != null)
            {
                // The button is only added when the row widget was actually created.
                var btn = field.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;

                btn.onClick.AddListener(() => onPick?.Invoke());
            }
        }

        /// <summary>
        /// Reads a public instance field by name, ignoring case, as a string. A missing field and a
        /// null value both give "".
        /// </summary>
        private string GetStringFieldValue(Data.Banks.IBankData data, string fieldName)
        {
            var fi = data.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            return fi?.GetValue(data)?.ToString() ?? "";
        }

        /// <summary>
        /// Returns "(none)" for an empty id and the global's description when it has one. Otherwise
        /// it returns the raw id, so an unknown id or an empty description still shows something
        /// readable.
        /// </summary>
        private string ResolveVariableName(string varId)
        {
            if (string.IsNullOrEmpty(varId)) return "(none)";

            var gv = Data.Banks.BankManager.Instance?.Globals.Get(varId);
            if (gv != null && !string.IsNullOrEmpty(gv.description))
                return gv.description;

            return varId; // fallback to id
        }

        /// <summary>
        /// Resolves audio ids the same way as ResolveVariableName, using the AudioManager bank.
        /// </summary>
        private string ResolveAudioName(string audioId)
        {
            if (string.IsNullOrEmpty(audioId)) return "(none)";

            var am = Data.Banks.BankManager.Instance?.AudioManager.Get(audioId);
            if (am != null && !string.IsNullOrEmpty(am.description))
                return am.description;

            return audioId; // fallback to id
        }

        /// <summary>
        /// Maps a field's type to a widget: bool gets a toggle, enums get an enum field, int and
        /// float get number fields, and anything else is shown as text from ToString. Each edit
        /// writes the field by reflection and then saves.
        /// </summary>
        private void AddTypedField(string fieldName, object value, Type fieldType, Data.Banks.IBankData data)
        {
            if (fieldType == typeof(bool))
            {
                // Null values fall back to the widget's default: false, 0, 0 or "" in the branches
                // below.
                bool val = value != null && (bool)value;
                AddBoolField(fieldName, val, (newVal) => { SetFieldValue(data, fieldName, newVal); SaveAndRefresh(); });
            }
            else if (fieldType.IsEnum)
            {
                string enumStr = value?.ToString() ?? "";
                AddEnumField(fieldName, enumStr, fieldType, (newVal) =>
                {
                    // The chosen name is parsed back into the field's enum type before being
                    // stored, so the field keeps its enum type rather than holding a string.
                    object enumVal = Enum.Parse(fieldType, newVal);
                    SetFieldValue(data, fieldName, enumVal);
                    SaveAndRefresh();
                });
            }
            else if (fieldType == typeof(int))
            {
                // The value is unboxed straight to int, which matches the branch because fieldType
                // is exactly typeof(int).
                int val = value != null ? (int)value : 0;
                AddNumberField(fieldName, val, (newVal) => { SetFieldValue(data, fieldName, newVal); SaveAndRefresh(); });
            }
            else if (fieldType == typeof(float))
            {
                float val = value != null ? (float)value : 0;
                AddNumberField(fieldName, val, (newVal) => { SetFieldValue(data, fieldName, newVal); SaveAndRefresh(); });
            }
            else
            {
                string strVal = value?.ToString() ?? "";
                AddTextField(fieldName, strVal, false, (newVal) => { SetFieldValue(data, fieldName, newVal); SaveAndRefresh(); });
            }
        }

        /// <summary>
        /// Every row helper adds its widget to activeFields so ClearFields and the entrance
        /// animation can find it.
        /// </summary>
        private void AddTextField(string label, string value, bool readOnly, Action<string> onChanged = null)
        {
            var field = DeetsTextField.Create(contentContainer, label, value, readOnly, onChanged, this);
            activeFields.Add(field);
        }

        private void AddBoolField(string label, bool value, Action<bool> onChanged)
        {
            var field = DeetsBoolField.Create(contentContainer, label, value, onChanged, this);
            activeFields.Add(field);
        }

        private void AddEnumField(string label, string value, Type enumType, Action<string> onChanged)
        {
            var field = DeetsEnumField.Create(contentContainer, label, value, enumType, onChanged, this);
            activeFields.Add(field);
        }

        /// <summary>
        /// Two overloads keep int and float values apart, so an int field is edited through an int
        /// widget and written back as an int.
        /// </summary>
        private void AddNumberField(string label, float value, Action<float> onChanged)
        {
            var field = DeetsNumberField.CreateFloat(contentContainer, label, value, onChanged, this);
            activeFields.Add(field);
        }

        private void AddNumberField(string label, int value, Action<int> onChanged)
        {
            var field = DeetsNumberField.CreateInt(contentContainer, label, value, onChanged, this);
            activeFields.Add(field);
        }

        /// <summary>
        /// Shows the sound's audio as a clickable row. Clicking opens the audio picker, assigns the
        /// result to audio_id, updates the Sounds bank, schedules a save, and rebuilds the panel so
        /// the label changes.
        /// </summary>
        private void AddAudioAssignField(Data.Banks.SoundData soundData)
        {
            string display = "Assign Audio";
            // An empty audio_id shows "Assign Audio". A known audio entry shows its description,
            // or the raw id when it has no description. An id with no matching AudioManager entry
            // keeps "Assign Audio".
            if (!string.IsNullOrEmpty(soundData.audio_id))
            {
                var am = Data.Banks.BankManager.Instance.AudioManager.Get(soundData.audio_id);
                if (am != null && !string.IsNullOrEmpty(am.description))
                    display = am.description;
                else if (am != null)
                    display = soundData.audio_id;
            }

            var field = DeetsTextField.Create(contentContainer, "audio_id", display, true, null, this);
            activeFields.Add(field);

            if (field != null && field.gameObject != null)
            {
                var btn = field.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;

                btn.onClick.AddListener(() =>
                {
                    ListenManagerPanel.Instance?.OpenPickMode(selectedAudioId =>
                    {
                        // The picked id is stored as returned, without the null-to-"" change the
                        // generic pickers make.
                        soundData.audio_id = selectedAudioId;
                        Data.Banks.BankManager.Instance.Sounds.Update(soundData);
                        Data.Banks.BankManagerBehaviour.Instance?.ScheduleSave();
                        RebuildFields();
                        UpdateHeader();
                    });
                });
            }
        }

        /// <summary>
        /// Builds a raw slider row for a sound's fade_in or fade_out with a range of 0 to 5 and
        /// format "F1". Changes write straight to the SoundData and schedule a save.
        /// </summary>
        private void AddSoundFadeSlider(Data.Banks.SoundData soundData, string fieldName, string label, float currentValue)
        {
            // row container
            var rowObj = new GameObject("FadeSlider_" + fieldName);
            rowObj.transform.SetParent(contentContainer, false);
            // The row is not a DeetsFieldBase, so it is tracked in _rawFieldObjects so ClearFields
            // can destroy it.
            _rawFieldObjects.Add(rowObj);

            var rowRect = rowObj.AddComponent<RectTransform>();
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(0f, 28f);

            Color sliderFillColor = Palette.WithAlpha(Palette.WarmTan, 0.8f);

            // Asset-free slider
            var fontAsset = MiroRo.Core.FontConfig.GetTMPFontAsset();
            // This slider does not call SaveAndRefresh; it only updates the Sounds bank and
            // schedules a save through BankManagerBehaviour.
            UIWidgets.CreateSlider(
                parent: rowObj.transform,
                min: 0f, max: 5f,
                startValue: currentValue,
                step: 0.1f,
                font: fontAsset,
                leftInset: 4f,
                initialWidth: 200f,
                fillColor: sliderFillColor,
                onChanged: (newValue) =>
                {
                    if (fieldName == "fade_in")
                        soundData.fade_in = newValue;
                    else
                        soundData.fade_out = newValue;

                    Data.Banks.BankManager.Instance.Sounds.Update(soundData);
                    Data.Banks.BankManagerBehaviour.Instance?.ScheduleSave();
                },
                format: "F1",
                label: label,
                useSnapping: false
            );
        }

        // Section collapse state
        private DeetsSectionHeader AddSectionHeader(string title, string sectionKey, Action drawContent)
        {
            // Adds a collapsible header and, only when the section is expanded, runs drawContent
            // to add its rows. Toggling stores the new state under sectionKey and rebuilds the
            // whole panel. The caller gets the header back so it can attach a CSV hint.
            if (!collapsedSections.ContainsKey(sectionKey))
                collapsedSections[sectionKey] = false;

            bool isCollapsed = collapsedSections[sectionKey];

            // The toggle calls RebuildFields and then UpdateHeader, in the same order and for the
            // same reason as OnSelectionChanged.
            var header = DeetsSectionHeader.Create(contentContainer, title, isCollapsed, (collapsed) =>
            {
                collapsedSections[sectionKey] = collapsed;
                RebuildFields();
                UpdateHeader();
            }, this);
            activeFields.Add(header);

            // A collapsed section adds only its header, so none of its row callbacks exist until
            // it is expanded again.
            if (!isCollapsed)
                drawContent?.Invoke();

            return header;
        }

        // csv file name shown in the header
        private static string GetCsvFileName(Data.ElementType type)
        {
            // Maps an element type to the CSV file shown in the header tag. Types not listed
            // return null and get no tag.
            switch (type)
            {
                case Data.ElementType.Frame: return "frames.csv";
                case Data.ElementType.Dialogue: return "dialogues.csv";
                case Data.ElementType.Sound: return "sounds.csv";
                case Data.ElementType.Action: return "actions.csv";
                case Data.ElementType.Description: return "descriptions.csv";
                case Data.ElementType.Choice: return "choices.csv";
                case Data.ElementType.Evaluate: return "evaluates.csv";
                case Data.ElementType.Risk: return "risks.csv";
                case Data.ElementType.Homecoming: return "homecomings.csv";
                case Data.ElementType.Beginning: return "beginnings.csv";
                case Data.ElementType.Turn: return "turns.csv";
                case Data.ElementType.EndOfChapter: return "eocs.csv";
                case Data.ElementType.ChoiceCase: return "choice_cases.csv";
                case Data.ElementType.EvaluateCase: return "evaluate_cases.csv";
                case Data.ElementType.RiskCase: return "risk_cases.csv";
                default: return null;
            }
        }

        /// <summary>
        /// Adds the extra section for fork-style and child types. Description, RiskCase and
        /// unlisted types get nothing extra.
        /// </summary>
        private void AddChildArrays()
        {
            if (!selectedElementType.HasValue) return;

            switch (selectedElementType.Value)
            {
                case Data.ElementType.Action:
                    AddActionOperationsSection();
                    break;

                case Data.ElementType.Choice:
                    AddChoiceOptionsSection();
                    break;

                case Data.ElementType.Evaluate:
                    AddEvaluateCasesSection();
                    break;

                case Data.ElementType.Risk:
                    AddRiskWeightsSection();
                    break;

                case Data.ElementType.EvaluateCase:
                    AddEvaluateCaseConditionsSection();
                    break;

                case Data.ElementType.ChoiceCase:
                    AddChoiceCaseGateSection();
                    break;

                case Data.ElementType.Description:
                    break;

                case Data.ElementType.RiskCase:
                    break;
            }
        }

        /// <summary>
        /// Lists each operation of the selected action as an operator enum field and a value text
        /// field. Edits set the property on that operation and pass it to UpdateChildData.
        /// </summary>
        private void AddActionOperationsSection()
        {
            var ops = BankManager.Instance?.ActionOperations.GetByParent(selectedElementId);
            if (ops == null) return;

            var opList = new List<ActionOperationData>(ops); // snapshot so closures capture concrete items

            AddSectionHeader($"Operations ({opList.Count})", "action_operations", () =>
            {
                foreach (var op in opList)
                {
                    // The enum field returns the operator's name as a string, and that string is
                    // assigned straight to the operation's string property.
                    AddEnumField("operator", op.@operator, typeof(Data.Banks.OperatorType), (v) => { op.@operator = v; UpdateChildData(op); });
                    AddTextField("value", op.value, false, (v) => { op.value = v; UpdateChildData(op); });
                }
            }).SetCsvHint("action_operations.csv");
        }

        /// <summary>
        /// Choice options are drawn by the shared fork-case builder, with the element's outgoing
        /// connection count passed to each row.
        /// </summary>
        private void AddChoiceOptionsSection()
        {
            var opts = BankManager.Instance?.ChoiceOptions.GetByParent(selectedElementId);
            if (opts == null) return;

            // The typed option list is copied into a list of the shared child interface, which is
            // the type AddForkCasesSection expects.
            var children = new List<IChildBankData>(new List<ChoiceOptionData>(opts));
            AddForkCasesSection($"Options ({children.Count})", "choice_options", Data.ElementType.Choice, children, selectedElement?.outgoingConnections?.Count ?? 0, "choice_options.csv");
        }

        /// <summary>
        /// Evaluate cases are separate registry elements, not bank children. This method finds them
        /// by forkId, sorts them, and shows each with its conditions as a case row that cannot be
        /// reordered or deleted.
        /// </summary>
        private void AddEvaluateCasesSection()
        {
            // evaluate cases exist as their own elements with forkid = evaluate's id
            var allElements = StoryRegistry.Instance?.GetAllElements();
            if (allElements == null) return;

            var caseElements = new List<Element>();
            foreach (var el in allElements)
            {
                // An element is a case of this evaluate when its type is EvaluateCase and its
                // forkId equals the selected id.
                if (el.elementType == ElementType.EvaluateCase && el.forkId == selectedElementId)
                    caseElements.Add(el);
            }

            // Ascending y puts the case with the smallest y first. That order gives each row its
            // index i and its place in the list.
            caseElements.Sort((a, b) => a.position.y.CompareTo(b.position.y));
            int connCount = selectedElement?.outgoingConnections?.Count ?? 0;

            _forkHeader = AddSectionHeader($"Cases ({caseElements.Count})", "evaluate_cases", () =>
            {
                // The fork type is set inside the draw callback, so it only changes when the
                // section is expanded.
                _currentForkType = Data.ElementType.Evaluate;
                int siblingCount = caseElements.Count;

                for (int i = 0; i < caseElements.Count; i++)
                {
                    var caseEl = caseElements[i];
                    var caseData = BankManager.Instance?.EvaluateCases.Get(caseEl.id);
                    // A case element with no record in the EvaluateCases bank is skipped, but it
                    // still counts toward the title and siblingCount.
                    if (caseData == null) continue;

                    bool isElse = caseData.is_else;

                    // load conditions for this case
                    var condData = BankManager.Instance?.EvaluateConditions.GetByParent(caseEl.id);
                    var condList = condData != null ? new List<EvaluateConditionData>(condData) : new List<EvaluateConditionData>();

                    // Both null arguments fill the reorder and delete handler slots, so these rows
                    // offer neither action. Edits and the redundant-checkbox action both just save
                    // and refresh.
                    var row = DeetsCaseRow.CreateEvaluateCaseRow(
                        contentContainer, caseEl.id, caseData, condList,
                        i, isElse, connCount, siblingCount,
                        null, null, // eval cases don't reorder or delete directly
                        onChanged: () => SaveAndRefresh(),
                        onRedundantCheckbox: () => SaveAndRefresh(),
                        panel: this);

                    if (row != null) activeFields.Add(row);
                }
            }).SetCsvHint("evaluate_cases.csv");
        }

        /// <summary>
        /// Risk cases come from the fork that ForkManager returns for this entity, in the order of
        /// its caseIds. Only cases that exist in the RiskCases bank and are active get a row.
        /// </summary>
        private void AddRiskWeightsSection()
        {
            var fork = ForkManager.Instance?.GetForkByEntity(selectedElementId);
            if (fork == null) return;

            int connCount = selectedElement?.outgoingConnections?.Count ?? 0;
            // The title and siblingCount use every id in caseIds, including cases skipped below
            // because they are missing or inactive.
            int siblingCount = fork.caseIds.Count;
            _currentForkType = Data.ElementType.Risk;

            _forkHeader = AddSectionHeader($"Cases ({siblingCount})", "risk_cases", () =>
            {
                for (int i = 0; i < fork.caseIds.Count; i++)
                {
                    string caseId = fork.caseIds[i];
                    var caseData = BankManager.Instance?.RiskCases.Get(caseId);
                    // Each row gets its index in caseIds, so with a skipped case the numbering has
                    // a gap: an inactive second case leaves rows numbered 0 and 2.
                    if (caseData == null || !caseData.active) continue;

                    var row = DeetsCaseRow.CreateRiskCaseRow(
                        contentContainer, caseData, i, connCount, siblingCount,
                        () => SaveAndRefresh(),
                        panel: this);

                    if (row != null) activeFields.Add(row);
                }
            }).SetCsvHint("risk_cases.csv");
        }

        /// <summary>
        /// For an evaluate case, shows a read-only sentence for the else case. Otherwise it shows
        /// an editable variable, operator and value for each condition, and each edit updates that
        /// condition in the EvaluateConditions bank.
        /// </summary>
        private void AddEvaluateCaseConditionsSection()
        {
            var caseData = BankManager.Instance?.EvaluateCases.Get(selectedElementId);
            // An else case has no conditions to edit, so it gets only the fixed text and no
            // section.
            if (caseData != null && caseData.is_else)
            {
                AddTextField("condition", "If none of the others are true", readOnly: true);
                return;
            }

            var conds = BankManager.Instance?.EvaluateConditions.GetByParent(selectedElementId);
            if (conds == null) return;

            // snapshot into list so closures capture concrete items
            var condList = new List<EvaluateConditionData>(conds);

            AddSectionHeader($"Conditions ({condList.Count})", "evaluate_case_conditions", () =>
            {
                foreach (var cond in condList)
                {
                    // capture which condition
                    var currentCond = cond;

                    string globalDisplay = ResolveVariableName(currentCond.global);
                    AddPickerField("Variable", globalDisplay, () =>
                    {
                        LogicManagerPanel.Instance?.OpenPickMode(selectedId =>
                        {
                            currentCond.global = selectedId ?? "";
                            BankManager.Instance?.EvaluateConditions.Update(currentCond);
                            SaveAndRefresh();
                        });
                    });

                    // The operator is shown by its display name when one exists, falling back to
                    // the raw stored value.
                    string opDisplay = FieldLabels.OperatorDisplayNames.TryGetValue(currentCond.@operator, out var friendly) ? friendly : currentCond.@operator;
                    AddPickerField("Operator", opDisplay, () =>
                    {
                        // The popup lists every entry of the operator list in FieldLabels, each
                        // translated to its display name where one exists.
                        string[] friendlyOptions = new string[FieldLabels.EnumLikeFields["operator"].Length];
                        string[] rawOptions = FieldLabels.EnumLikeFields["operator"];
                        for (int i = 0; i < rawOptions.Length; i++)
                            friendlyOptions[i] = FieldLabels.OperatorDisplayNames.TryGetValue(rawOptions[i], out var f) ? f : rawOptions[i];

                        Vector2 popupScreenPos = new Vector2(Screen.width * 0.75f, Screen.height * 0.5f);
                        EnumPopup.Instance?.Show(popupScreenPos, friendlyOptions, opDisplay, (selected) =>
                        {
                            foreach (var kvp in FieldLabels.OperatorDisplayNames)
                            {
                                // The selection is mapped back to a raw key. If no display name
                                // matches, the condition's operator is left as it was.
                                if (kvp.Value == selected) { currentCond.@operator = kvp.Key; break; }
                            }
                            BankManager.Instance?.EvaluateConditions.Update(currentCond);
                            SaveAndRefresh();
                        });
                    });

                    AddTextField("Value", currentCond.value ?? "", false, (newVal) =>
                    {
                        currentCond.value = newVal;
                        BankManager.Instance?.EvaluateConditions.Update(currentCond);
                        SaveAndRefresh();
                    });
                }
            }).SetCsvHint("evaluate_conditions.csv");
        }

        /// <summary>
        /// Shows a choice case's gate. A skip case gets a fixed read-only line. Otherwise there is
        /// an editable primary gate stored on the case record, then one editable row set per extra
        /// AND condition, then a button that adds another condition.
        /// </summary>
        private void AddChoiceCaseGateSection()
        {
            var ccData = BankManager.Instance?.ChoiceCases.Get(selectedElementId);

            // The skip case is checked before the null check, so a missing record falls through to
            // the plain return below.
            if (ccData != null && ccData.is_skip)
            {
                AddTextField("condition", "Skip ahead", readOnly: true);
                return;
            }

            if (ccData == null) return;

            // extra AND conditions beyond the primary gate
            var andGates = BankManager.Instance?.ChoiceGateConditions.GetByParent(selectedElementId);
            var andList = andGates != null ? new List<ChoiceGateConditionData>(andGates) : new List<ChoiceGateConditionData>();

            // The count shown in the title is the primary gate (1 when gate_global is set) plus
            // each extra condition. A set global with two extra conditions gives "Gate (3)"; an
            // empty global with none gives "Gate (0)".
            int totalGateCount = (string.IsNullOrEmpty(ccData.gate_global) ? 0 : 1) + andList.Count;

            AddSectionHeader($"Gate ({totalGateCount})", "choice_gate", () =>
            {
                // primary gate
                {
                    // The primary gate's editors are drawn even when gate_global is empty, so a
                    // gate can be set up from nothing.
                    string primaryGlobalDisplay = ResolveVariableName(ccData.gate_global);
                    AddPickerField("Variable", primaryGlobalDisplay, () =>
                    {
                        LogicManagerPanel.Instance?.OpenPickMode(selectedId =>
                        {
                            ccData.gate_global = selectedId ?? "";
                            BankManager.Instance?.ChoiceCases.Update(ccData);
                            SaveAndRefresh();
                        });
                    });

                    string primaryOpDisplay = FieldLabels.OperatorDisplayNames.TryGetValue(ccData.gate_operator, out var f) ? f : ccData.gate_operator;
                    AddPickerField("Operator", primaryOpDisplay, () =>
                    {
                        string[] friendlyOptions = new string[FieldLabels.EnumLikeFields["operator"].Length];
                        string[] rawOptions = FieldLabels.EnumLikeFields["operator"];
                        for (int i = 0; i < rawOptions.Length; i++)
                            friendlyOptions[i] = FieldLabels.OperatorDisplayNames.TryGetValue(rawOptions[i], out var fv) ? fv : rawOptions[i];

                        Vector2 popupScreenPos = new Vector2(Screen.width * 0.75f, Screen.height * 0.5f);
                        EnumPopup.Instance?.Show(popupScreenPos, friendlyOptions, primaryOpDisplay, (selected) =>
                        {
                            foreach (var kvp in FieldLabels.OperatorDisplayNames)
                            {
                                if (kvp.Value == selected) { ccData.gate_operator = kvp.Key; break; }
                            }
                            BankManager.Instance?.ChoiceCases.Update(ccData);
                            SaveAndRefresh();
                        });
                    });

                    AddTextField("Value", ccData.gate_value ?? "", false, (newVal) =>
                    {
                        ccData.gate_value = newVal;
                        BankManager.Instance?.ChoiceCases.Update(ccData);
                        SaveAndRefresh();
                    });
                }

                // Each extra condition gets the same three editors as the primary gate, but its
                // edits go to the ChoiceGateConditions bank instead of ChoiceCases.
                for (int i = 0; i < andList.Count; i++)
                {
                    var cond = andList[i];

                    string globalDisplay = ResolveVariableName(cond.global);
                    AddPickerField("Variable", globalDisplay, () =>
                    {
                        LogicManagerPanel.Instance?.OpenPickMode(selectedId =>
                        {
                            cond.global = selectedId ?? "";
                            BankManager.Instance?.ChoiceGateConditions.Update(cond);
                            SaveAndRefresh();
                        });
                    });

                    string opDisplay = FieldLabels.OperatorDisplayNames.TryGetValue(cond.@operator, out var f) ? f : cond.@operator;
                    AddPickerField("Operator", opDisplay, () =>
                    {
                        string[] friendlyOptions = new string[FieldLabels.EnumLikeFields["operator"].Length];
                        string[] rawOptions = FieldLabels.EnumLikeFields["operator"];
                        for (int j = 0; j < rawOptions.Length; j++)
                            friendlyOptions[j] = FieldLabels.OperatorDisplayNames.TryGetValue(rawOptions[j], out var friendly) ? friendly : rawOptions[j];

                        Vector2 popupScreenPos = new Vector2(Screen.width * 0.75f, Screen.height * 0.5f);
                        EnumPopup.Instance?.Show(popupScreenPos, friendlyOptions, opDisplay, (selected) =>
                        {
                            foreach (var kvp in FieldLabels.OperatorDisplayNames)
                            {
                                if (kvp.Value == selected) { cond.@operator = kvp.Key; break; }
                            }
                            BankManager.Instance?.ChoiceGateConditions.Update(cond);
                            SaveAndRefresh();
                        });
                    });

                    AddTextField("Value", cond.value ?? "", false, (newVal) =>
                    {
                        cond.value = newVal;
                        BankManager.Instance?.ChoiceGateConditions.Update(cond);
                        SaveAndRefresh();
                    });
                }

                // Adding a condition creates it in the bank and saves. The visible rows are not
                // rebuilt here, so the new condition appears after the next rebuild.
                var addBtn = DeetsCaseAddButton.Create(contentContainer, "Add condition", () =>
                {
                    BankManager.Instance?.ChoiceGateConditions.CreateForParent(selectedElementId);
                    SaveAndRefresh();
                }, this);

                if (addBtn != null) activeFields.Add(addBtn);
            }).SetCsvHint("choice_gate_conditions.csv");
        }

        // shared section builder for fork child elements.
        // draws a header with the case count followed by one row per child, plus an add button.
        private void AddForkCasesSection(
            string title,
            string sectionKey,
            Data.ElementType forkType,
            List<IChildBankData> children,
            int connectionCount,
            string csvHint = null)
        {
            // The fork type is stored before the header is built, so the swap, delete and add
            // handlers can tell which bank they are working on.
            _currentForkType = forkType;
            _forkHeader = AddSectionHeader(title, sectionKey, () =>
            {
                int siblingCount = children.Count;

                for (int i = 0; i < children.Count; i++)
                {
                    var child = children[i];

                    // Each row gets its child's stored Order as its index and the number of
                    // siblings, and routes swap, delete, value edit and drag end back to this
                    // panel.
                    var row = DeetsCaseRow.Create(
                        contentContainer, child, child.Order, forkType,
                        false, connectionCount, siblingCount,
                        onSwap: (childId, newOrder) => HandleCaseSwap(childId, newOrder),
                        onDelete: (childId) => HandleCaseDelete(childId),
                        onValueChanged: () => SaveAndRefresh(),
                        onDragComplete: () => HandleDragComplete(),
                        panel: this);

                    activeFields.Add(row);
                }

                // The add button is the last child of the section, and new rows are inserted at
                // its sibling index so they appear just above it.
                _forkAddButton = DeetsCaseAddButton.Create(contentContainer, "Add Case", () =>
                {
                    HandleCaseAdd();
                }, this);

                activeFields.Add(_forkAddButton);
            });

            // The hint is set outside the draw callback, so a collapsed section still shows its
            // CSV file name.
            if (csvHint != null)
                _forkHeader.SetCsvHint(csvHint);
        }

        /// <summary>
        /// Runs when a case row is dropped at a new order. For choices the bank is reordered first.
        /// Then the rows are renumbered, restacked by their new Order values, and every moved row
        /// except the dropped one slides from its old height to its new one.
        /// </summary>
        private void HandleCaseSwap(string childId, int newOrder)
        {
            // choice options are reordered in the bank before the rows are re-laid out
            if (_currentForkType == Data.ElementType.Choice)
                BankManager.Instance?.ChoiceOptions.MoveChild(childId, newOrder);

            // Saving happens before the rows are touched, so the reordered bank is already saved
            // when the rows are restacked.
            SaveAndRefresh();
            // collect active case rows and sort by current order
            var caseRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<DeetsCaseRow>(activeFields));
            // total is the number of case rows. The lowest sibling index among them is where the
            // restacked block starts, so rows stay below whatever precedes them in the content
            // container.
            int total = caseRows.Count;

            // lowest sibling index among the case rows
            int minSibIdx = System.Linq.Enumerable.Min(caseRows, r => r.transform.GetSiblingIndex());

            // snapshot positions to compute deltas for animation.
            var oldPositions = new Dictionary<string, float>();
            // Heights are recorded before restacking so each row's movement can be measured
            // afterwards.
            foreach (var r in caseRows)
                oldPositions[r.ChildId] = r.GetComponent<RectTransform>().anchoredPosition.y;

            // update all numbers first while rows are still alive
            foreach (var r in caseRows)
                r.UpdateOrderData(total);

            // reposition unity siblings to match new order values
            var sortedRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(caseRows, r => r.ChildData.Order));
            // For rows at siblings 5, 6 and 7 whose Orders are now 2, 0 and 1, sorting places
            // Order 0 at index 5, Order 1 at 6 and Order 2 at 7.
            for (int i = 0; i < sortedRows.Count; i++)
                sortedRows[i].transform.SetSiblingIndex(minSibIdx + i);

            // force layout
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentContainer);

            // cascading slide for displaced rows only
            foreach (var r in caseRows)
            {
                if (r.ChildId == childId) continue; // dropped item snaps
                float newY = r.GetComponent<RectTransform>().anchoredPosition.y;
                // delta is the old height minus the new one; a row that moved from y=-100 to
                // y=-134 gets 34. A row with no recorded height gets 0, and moves of 0.5 pixels or
                // less are not animated.
                float delta = (oldPositions.ContainsKey(r.ChildId) ? oldPositions[r.ChildId] : newY) - newY;
                if (Mathf.Abs(delta) > 0.5f)
                    r.StartSwapAnimation(delta);
            }
        }

        /// <summary>
        /// Recomputes every case row's number from its current position once a drag finishes.
        /// </summary>
        private void HandleDragComplete()
        {
            // after a drag ends, recalculate all number displays from current visual positions
            var caseRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<DeetsCaseRow>(activeFields));
            foreach (var row in caseRows)
            {
                row.RefreshNumberDisplay();
            }
        }

        /// <summary>
        /// Removes one case row. The last remaining row cannot be deleted, and an unknown id does
        /// nothing. Otherwise the data is removed, choice orders are compacted, the row is
        /// destroyed, and the remaining rows and the title are updated to the new count.
        /// </summary>
        private void HandleCaseDelete(string childId)
        {
            var caseRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<DeetsCaseRow>(activeFields));
            // A fork keeps at least one case: with one row, deletion is ignored.
            if (caseRows.Count <= 1) return;

            var deleteRow = System.Linq.Enumerable.FirstOrDefault(caseRows, r => r.ChildId == childId);
            if (deleteRow == null) return;

            // The child's data is removed through the registry. For choices, RecompactOrders on
            // the parent then renumbers the remaining options.
            StoryRegistry.Instance?.RemoveChildData(deleteRow.ChildData);

            if (_currentForkType == Data.ElementType.Choice)
                BankManager.Instance?.ChoiceOptions.RecompactOrders(selectedElementId);

            SaveAndRefresh();

            // The row is removed from the list before the remaining rows are collected, because
            // Destroy only takes effect at the end of the frame and the row would otherwise still
            // be counted.
            activeFields.Remove(deleteRow);
            Destroy(deleteRow.gameObject);

            // update remaining rows
            var remainingRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<DeetsCaseRow>(activeFields));
            // With three rows and one deleted, the two remaining rows get a total of 2 and the
            // title becomes "Cases (2)".
            int newTotal = remainingRows.Count;
            foreach (var row in remainingRows)
            {
                row.UpdateAfterReorder(newTotal);
            }

            if (_forkHeader != null)
                _forkHeader.UpdateTitle($"Cases ({newTotal})");
        }

        /// <summary>
        /// Appends a new case row without a full rebuild. The new data comes from the registry, the
        /// row is created and inserted above the add button, and the existing rows and the title
        /// are updated to the larger count.
        /// </summary>
        private void HandleCaseAdd()
        {
            IChildBankData newData = null;

            // Only the Choice fork type creates data here. For every other type newData stays null
            // and the method returns without changes.
            if (_currentForkType == Data.ElementType.Choice)
                newData = StoryRegistry.Instance?.AddChoiceOption(selectedElementId);

            if (newData == null) return;

            SaveAndRefresh();

            var existingRows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<DeetsCaseRow>(activeFields));
            // The new row makes the count one higher: with three rows the new total is 4, which
            // goes to the new row, the existing rows and the title.
            int newSiblingCount = existingRows.Count + 1;
            int connCount = selectedElement?.outgoingConnections?.Count ?? 0;

            var newRow = DeetsCaseRow.Create(
                contentContainer, newData, newData.Order, _currentForkType,
                false, connCount, newSiblingCount,
                onSwap: (childId, newOrder) => HandleCaseSwap(childId, newOrder),
                onDelete: (childId) => HandleCaseDelete(childId),
                onValueChanged: () => SaveAndRefresh(),
                onDragComplete: () => HandleDragComplete(),
                panel: this);

            // Taking the add button's sibling index pushes the button down by one, so the new row
            // sits just above it.
            if (_forkAddButton != null)
                newRow.transform.SetSiblingIndex(_forkAddButton.transform.GetSiblingIndex());

            activeFields.Add(newRow);

            foreach (var row in existingRows)
                row.UpdateAfterReorder(newSiblingCount);

            if (_forkHeader != null)
                _forkHeader.UpdateTitle($"Cases ({newSiblingCount})");
        }

        /// <summary>
        /// Sets a public instance field by name, ignoring case, then passes the record to its bank.
        /// When no such field exists, nothing is written and the bank is not updated.
        /// </summary>
        private void SetFieldValue(Data.Banks.IBankData data, string fieldName, object value)
        {
            var field = data.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (field != null)
            {
                field.SetValue(data, value);

                UpdateDataInBank(data);
            }
        }

        /// <summary>
        /// Passes a changed record to the bank for its concrete type. Record types not listed in
        /// the switch match no case, and no bank Update is called for them.
        /// </summary>
        private void UpdateDataInBank(Data.Banks.IBankData data)
        {
            var bankManager = Data.Banks.BankManager.Instance;
            if (bankManager == null) return;

            switch (data)
            {
                case Data.Banks.FrameData frameData:
                    bankManager.Frames.Update(frameData);
                    break;
                case Data.Banks.DialogueData dialogueData:
                    bankManager.Dialogues.Update(dialogueData);
                    break;
                case Data.Banks.SoundData soundData:
                    bankManager.Sounds.Update(soundData);
                    break;
                case Data.Banks.ActionData actionData:
                    bankManager.Actions.Update(actionData);
                    break;
                case Data.Banks.ChoiceData choiceData:
                    bankManager.Choices.Update(choiceData);
                    break;
                case Data.Banks.EvaluateData evaluateData:
                    bankManager.Evaluates.Update(evaluateData);
                    break;
                case Data.Banks.RiskData riskData:
                    bankManager.Risks.Update(riskData);
                    break;
                case Data.Banks.HomecomingData homecomingData:
                    bankManager.Homecomings.Update(homecomingData);
                    break;
                case Data.Banks.BeginningData beginningData:
                    bankManager.Beginnings.Update(beginningData);
                    break;
                case Data.Banks.TurnData turnData:
                    bankManager.Turns.Update(turnData);
                    break;
                case Data.Banks.EocData eocData:
                    bankManager.Eocs.Update(eocData);
                    break;
                case Data.Banks.ChoiceCaseData choiceCaseData:
                    bankManager.ChoiceCases.Update(choiceCaseData);
                    break;
                case Data.Banks.EvaluateCaseData evaluateCaseData:
                    bankManager.EvaluateCases.Update(evaluateCaseData);
                    break;
                case Data.Banks.RiskCaseData riskCaseData:
                    bankManager.RiskCases.Update(riskCaseData);
                    break;
            }
        }

        /// <summary>
        /// Passes a child record to its bank by type, then saves and refreshes in every case,
        /// including child types that match no branch.
        /// </summary>
        private void UpdateChildData(Data.Banks.IChildBankData child)
        {
            if (child == null) return;

            switch (child)
            {
                case Data.Banks.ActionOperationData op:
                    Data.Banks.BankManager.Instance?.ActionOperations.Update(op);
                    break;
                case Data.Banks.ChoiceOptionData opt:
                    Data.Banks.BankManager.Instance?.ChoiceOptions.Update(opt);
                    break;
                case Data.Banks.EvaluateConditionData cond:
                    Data.Banks.BankManager.Instance?.EvaluateConditions.Update(cond);
                    break;
            }

            SaveAndRefresh();
        }

        /// <summary>
        /// Returns "(no text)" for an empty id and the id in square brackets when the language bank
        /// or its entry is missing. Otherwise it returns the text for the current language from
        /// GetEffectiveText, or "(empty)" when that text is empty.
        /// </summary>
        private string GetTextFromLanguageBank(string textId)
        {
            if (string.IsNullOrEmpty(textId)) return "(no text)";

            string language = GetCurrentLanguage();
            var langBank = BankManager.Instance?.GetLanguageBank(language);
            if (langBank == null) return $"[{textId}]";

            var entry = langBank.Get(textId);
            if (entry == null) return $"[{textId}]";

            // resolve lang specific coords if flagged
            string effectiveText = Data.Banks.LanguageBankHelper.GetEffectiveText(entry, textId);
            return !string.IsNullOrEmpty(effectiveText) ? effectiveText : "(empty)";
        }

        // adds language bank fields in a foldout after the element data fields
        private void AddLanguageBankFields(IBankData data)
        {
            // The Text section appears only when the record has a public text_id field with a
            // value and the current language bank has an entry for it.
            if (data == null) return;

            // Unlike the column lookups, this match is case-sensitive, so only a field named
            // exactly "text_id" counts.
            var textRefField = data.GetType().GetField("text_id",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (textRefField == null) return;

            string textId = textRefField.GetValue(data) as string;
            if (string.IsNullOrEmpty(textId)) return;

            string currentLang = GetCurrentLanguage();
            var langBank = BankManager.Instance?.GetLanguageBank(currentLang);
            if (langBank == null) return;

            var langEntry = langBank.Get(textId);
            if (langEntry == null) return;

            // Dialogue also gets a character field. Text and character edits on dialogue run the
            // collision scanner for the selected element before saving.
            bool isDialogue = selectedElementType == Data.ElementType.Dialogue;
            AddSectionHeader("Text", "text_content", () =>
            {
                if (isDialogue)
                {
                    // The character is written to the current language's entry, which is created
                    // if missing, before the collision check runs.
                    AddTextField("character", langEntry.character ?? "", false, (newVal) =>
                    {
                        SetCharacterInLanguageBank(textId, newVal);
                        Data.DialogueCollisionScanner.CheckAndResolve(selectedElementId);
                        SaveAndRefresh();
                    });
                }

                AddTextField("text", langEntry.text ?? "", false, (newVal) =>
                {
                    SetTextInLanguageBank(textId, newVal);
                    if (isDialogue)
                        Data.DialogueCollisionScanner.CheckAndResolve(selectedElementId);
                    SaveAndRefresh();
                });

                var langs = BankManager.Instance?.SupportedLanguages;
                // The lang-specific position toggle only appears when more than one language is
                // supported.
                if (langs != null && langs.Count > 1)
                {
                    AddBoolField("lang-specific position", langEntry.use_lang_coords, (newVal) =>
                    {
                        if (newVal)
                        {
                            // Turning it on copies the entry's shared x, y and width into its
                            // lang_ fields, so the language-specific position starts where the
                            // shared one is.
                            langEntry.use_lang_coords = true;
                            langEntry.lang_x = langEntry.x;
                            langEntry.lang_y = langEntry.y;
                            langEntry.lang_width = langEntry.width;
                            langBank.Update(langEntry);
                        }
                        else
                        {
                            // Turning it off clears the flag, then passes this entry's lang_
                            // position and align to UpdatePositioningAllLanguages for the text id.
                            langEntry.use_lang_coords = false;
                            langBank.Update(langEntry);
                            Data.Banks.LanguageBankHelper.UpdatePositioningAllLanguages(textId, langEntry.lang_x, langEntry.lang_y, langEntry.lang_width, langEntry.align);
                        }
                        SaveAndRefresh();
                    });
                }
            }).SetCsvHint("language_bank_" + (GetCurrentLanguage()?.ToLower() ?? "en") + ".csv");
        }

        /// <summary>
        /// Writes text into the current language's entry for the id, creating the entry first when
        /// the bank has none, then passes it to the bank's Update.
        /// </summary>
        private void SetTextInLanguageBank(string textId, string newText)
        {
            if (string.IsNullOrEmpty(textId)) return;

            string language = GetCurrentLanguage();
            var langBank = BankManager.Instance?.GetLanguageBank(language);
            if (langBank == null) return;

            var entry = langBank.Get(textId);
            // CreateWithId means editing text for a language with no entry yet creates the entry
            // instead of dropping the edit.
            if (entry == null) entry = langBank.CreateWithId(textId);
            entry.text = newText;
            langBank.Update(entry);
        }

        /// <summary>
        /// Same flow as SetTextInLanguageBank, but it sets the character.
        /// </summary>
        private void SetCharacterInLanguageBank(string textId, string character)
        {
            if (string.IsNullOrEmpty(textId)) return;

            string language = GetCurrentLanguage();
            var langBank = BankManager.Instance?.GetLanguageBank(language);
            if (langBank == null) return;

            var entry = langBank.Get(textId);
            if (entry == null) entry = langBank.CreateWithId(textId);
            entry.character = character;
            langBank.Update(entry);
        }


        /// <summary>
        /// Chooses the language key used for language-bank lookups and the Text section's CSV hint.
        /// </summary>
        private string GetCurrentLanguage()
        {
            // With a registry, its selected language is lowercased; a null selection gives
            // "english".
            if (StoryRegistry.Instance != null)
                return StoryRegistry.Instance.SelectedLanguage?.ToLower() ?? "english";
            // Without a registry, the first supported language is used as stored, not lowercased,
            // and "english" is the fallback when the list is missing or empty.
            var langs = BankManager.Instance?.SupportedLanguages;
            return (langs != null && langs.Count > 0) ? langs[0] : "english";
        }

        /// <summary>
        /// Saves whatever banks are marked dirty, then rebuilds the grid card visuals. It does not
        /// rebuild this panel's rows; callers that need fresh rows call RebuildFields themselves.
        /// </summary>
        private void SaveAndRefresh()
        {
            BankManager.Instance?.SaveDirty();
            Grid.CardManager.Instance?.RebuildVisuals();
        }
    }
}
