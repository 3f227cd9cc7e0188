/*
 * Builds a modal export screen entirely in code and runs a PSD export from it. Show creates a
 * GameObject, and adding this component runs Awake, which builds an overlay canvas with a
 * backdrop, a centered panel with one row per supported language, and Cancel and Export buttons.
 * Each row's Include box, artist radio and language name go into three parallel lists at the same
 * index. OnExportClicked reads those lists back, checks the registry and bank manager, derives the
 * output folder and version, and has PsdExporter walk the story into sheets and write the file. It
 * reports each stage in one status label.
 */
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MiroRo.Export
{
    using Input = UnityEngine.Input;

    /// <summary>
    /// Modal dialog for exporting the story to PSD.
    /// Shows language/artist checkboxes and Export button.
    /// </summary>
    public class ExportDialog : MonoBehaviour
    {
        /// <summary>
        /// Parented under the dialog's own GameObject, so the single Destroy in Close removes the
        /// whole canvas with it.
        /// </summary>
        private GameObject _canvasRoot;
        private RectTransform _panel;
        private TextMeshProUGUI _statusLabel;
        private Button _exportButton;
        private Button _cancelButton;
        private ToggleGroup _artistGroup;
        /// <summary>
        /// Set by Show after AddComponent. Awake has already built the UI by then, which is
        /// harmless because only Close reads it.
        /// </summary>
        private System.Action _onClose;

        // Per-language checkbox state (populated in BuildUI())
        private List<Toggle> _languageToggles = new List<Toggle>();
        /// <summary>
        /// Parallel to _languageToggles and _languageNames: index i in all three lists describes
        /// the same language, and OnExportClicked depends on their counts matching.
        /// </summary>
        private List<Toggle> _artistToggles = new List<Toggle>();
        private List<string> _languageNames = new List<string>();

        // Cached circle sprite for the round radio markers (Artist's Language column).
        private static Sprite _circleSprite;

        /// <summary>Create and show the export dialog. Optional callback fires when the dialog is dismissed.</summary>
        public static ExportDialog Show(System.Action onClose = null)
        {
            Debug.Log("[ExportDialog] Show() called");

            var go = new GameObject("ExportDialog");
            var dialog = go.AddComponent<ExportDialog>();
            // AddComponent on an active object runs Awake immediately, so BuildUI has finished
            // before the callback is stored here.
            dialog._onClose = onClose;

            Debug.Log("[ExportDialog] Dialog created");
            return dialog;
        }

        private void Awake()
        {
            // Building in Awake means the dialog is complete the moment Show returns, with no wait
            // for Start.
            BuildUI();
        }

        private void Update()
        {
            // Escape to close
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape is polled every frame and takes the same path as Cancel and the backdrop.
                Close();
            }
        }

        public void Close()
        {
            // The callback runs before Destroy, and Destroy only takes effect at the end of the
            // frame, so the dialog still exists while the callback runs.
            _onClose?.Invoke();
            Destroy(gameObject);
        }

        private void BuildUI()
        {
            // Root canvas
            _canvasRoot = new GameObject("ExportDialogCanvas");
            // Passing false keeps local position and scale rather than preserving a world pose
            // under the new parent.
            _canvasRoot.transform.SetParent(transform, false);
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay canvas with a high sorting order draws above overlay canvases
            // that have lower orders.
            canvas.sortingOrder = 300;

            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            HUDLayout.ConfigureScaler(scaler);

            // Without a GraphicRaycaster, nothing on this canvas would receive clicks: not the
            // backdrop, the toggles or the buttons.
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // Dimmed background (click to close)
            var bgGo = new GameObject("Backdrop");
            bgGo.transform.SetParent(_canvasRoot.transform, false);
            var bgRect = bgGo.AddComponent<RectTransform>();
            // Stretching the anchors with zero offsets makes the backdrop cover the whole screen
            // and catch clicks anywhere the panel does not.
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero;
            bgRect.offsetMax = Vector2.zero;
            var bgImg = bgGo.AddComponent<Image>();
            bgImg.color = Core.Palette.Scrim.Heavy;

            // Add button component for click-to-close
            var bgButton = bgGo.AddComponent<Button>();
            // With no transition, the backdrop keeps its scrim color instead of tinting on hover
            // or press.
            bgButton.transition = Selectable.Transition.None;
            // The panel is a later sibling with its own Image, so it sits on top and absorbs
            // clicks. Only clicks outside the panel reach this listener.
            bgButton.onClick.AddListener(Close);

            // Panel
            var panelGo = new GameObject("Panel");
            panelGo.transform.SetParent(_canvasRoot.transform, false);
            _panel = panelGo.AddComponent<RectTransform>();
            // Center anchors and a center pivot keep the panel centered as ContentSizeFitter
            // changes its height.
            _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.sizeDelta = new Vector2(400, 0); // Height auto-sized by ContentSizeFitter

            var panelImg = panelGo.AddComponent<Image>();
            panelImg.color = Core.Palette.Surface.Shadow;

            // Children stack in creation order: title, header, the ignored group host, one row per
            // language, spacer, buttons, then the status label.
            var vertGrid = panelGo.AddComponent<VerticalLayoutGroup>();
            vertGrid.padding = new RectOffset(20, 20, 20, 20);
            vertGrid.spacing = 12;
            vertGrid.childForceExpandWidth = true;
            vertGrid.childForceExpandHeight = false;
            // Controlling child heights lets each child's LayoutElement heights decide its size in
            // the stack.
            vertGrid.childControlHeight = true;
            vertGrid.childControlWidth = true;

            var csf = panelGo.AddComponent<ContentSizeFitter>();
            // Only the vertical fit is set, so the height grows with the rows while the width
            // stays at the 400 set above.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Title
            CreateLabel(_panel, Core.Loc.T("Export"), 22, FontStyles.Bold, Core.Palette.OffWhite);

            // Two columns directly beneath the title:
            //   Include        Artist's Language   (radios)
            CreateLanguageHeader(_panel);

            // Artist's Language toggles share one ToggleGroup so at most one is on
            var artistGroupGo = new GameObject("ArtistGroupHost");
            // This object exists only to hold the ToggleGroup. The ignoreLayout flag below keeps
            // it out of the vertical stack, so it takes no space.
            artistGroupGo.transform.SetParent(_panel, false);
            artistGroupGo.AddComponent<RectTransform>();
            _artistGroup = artistGroupGo.AddComponent<ToggleGroup>();
            // With switch-off disallowed, clicking the radio that is already on does not turn it
            // off.
            _artistGroup.allowSwitchOff = false;
            artistGroupGo.AddComponent<LayoutElement>().ignoreLayout = true;

            // Get languages from the loaded story data
            var registry = StoryRegistry.Instance;

            // With no registry, no rows are made and the lists stay empty, so Export can only
            // report that no language was chosen.
            if (registry != null)
            {
                var languages = registry.SupportedLanguages;
                var selectedLang = registry.SelectedLanguage;
                Debug.Log($"[ExportDialog] Found {languages.Count} languages: [{string.Join(", ", languages)}], selected: {selectedLang}");

                // Default: include the selected language; the first language is the artist's
                bool foundDefault = false;
                // Example: languages [en, fr, de] with fr selected gives Include boxes off, on,
                // off, and the artist radio on for en only. Because en is not included,
                // OnExportClicked later drops it as the artist.
                foreach (var lang in languages)
                {
                    var (include, artist) = CreateLanguageRow(_panel, lang, lang == selectedLang, !foundDefault, _artistGroup);
                    _languageToggles.Add(include);
                    _artistToggles.Add(artist);
                    _languageNames.Add(lang);
                    // foundDefault becomes true after the first pass, so only the first row gets
                    // its artist radio on.
                    if (!foundDefault) foundDefault = true;
                }
            }
            else
            {
                Debug.LogWarning("[ExportDialog] StoryRegistry.Instance is null — no languages to show");
            }

            // Spacer between the language panel and the buttons
            var spacerGo = new GameObject("Spacer");
            spacerGo.transform.SetParent(_panel, false);
            var spacerLayout = spacerGo.AddComponent<LayoutElement>();
            // The 8-unit minimum adds to the 12-unit layout spacing on each side, which widens the
            // gap above the buttons.
            spacerLayout.minHeight = 8;

            // Buttons
            var buttonRowGo = new GameObject("ButtonRow");
            buttonRowGo.transform.SetParent(_panel, false);
            // Forcing and controlling width with no LayoutElements on the buttons splits the row
            // evenly between Cancel and Export.
            var buttonRow = buttonRowGo.AddComponent<HorizontalLayoutGroup>();
            buttonRow.spacing = 12;
            buttonRow.childForceExpandWidth = true;
            buttonRow.childForceExpandHeight = true;
            buttonRow.childControlHeight = true;
            buttonRow.childControlWidth = true;

            var btnLayout = buttonRowGo.AddComponent<LayoutElement>();
            // The minimum and preferred heights are both 40, so the vertical stack gives the row a
            // fixed 40-unit height.
            btnLayout.minHeight = 40;
            btnLayout.preferredHeight = 40;

            _cancelButton = CreateButton(buttonRowGo.transform, Core.Loc.T("Cancel"), Core.Palette.Surface.Highlight, Core.Palette.OffWhite);
            _cancelButton.onClick.AddListener(Close);

            _exportButton = CreateButton(buttonRowGo.transform, Core.Loc.T("Export"), Core.Palette.Selection.Standard, Core.Palette.OffWhite);
            _exportButton.onClick.AddListener(OnExportClicked);

            // Status label
            var statusGo = CreateLabel(_panel, "", 13, FontStyles.Italic, Core.Palette.DimTextOnDark);
            _statusLabel = statusGo;
            // Layout groups skip inactive children, so the panel leaves no room for the status
            // line until the first message appears.
            _statusLabel.gameObject.SetActive(false);
        }

        private void OnExportClicked()
        {
            Debug.Log("[ExportDialog] Export button clicked");

            // Collect selected languages
            var selectedLanguages = new List<string>();
            string selectedArtist = null;
            // Walks the three parallel lists together. If more than one artist radio were on, the
            // last one in list order would win.
            for (int i = 0; i < _languageToggles.Count; i++)
            {
                if (_languageToggles[i].isOn)
                    selectedLanguages.Add(_languageNames[i]);
                if (_artistToggles[i].isOn)
                    selectedArtist = _languageNames[i];
            }

            Debug.Log($"[ExportDialog] Selected languages: [{string.Join(", ", selectedLanguages)}], artist: {selectedArtist ?? "(none)"}");

            // This returns before the buttons are disabled, so the dialog stays usable for another
            // try.
            if (selectedLanguages.Count == 0)
            {
                Debug.LogWarning("[ExportDialog] No languages selected");
                _statusLabel.gameObject.SetActive(true);
                _statusLabel.text = Core.Loc.T("Choose a language to draw for.");
                _statusLabel.color = Core.Palette.Error.Standard;
                return;
            }

            // Artist language must be among the selected export languages
            if (!string.IsNullOrEmpty(selectedArtist) && !selectedLanguages.Contains(selectedArtist))
            {
                // Example: artist radio on en but only fr included gives a null artist, and
                // PsdExporter receives null rather than a language outside the export.
                selectedArtist = null;
            }

            // Both buttons stay disabled until the work ends. Every early return below re-enables
            // them itself, because it skips the re-enable at the end of the method.
            _exportButton.interactable = false;
            _cancelButton.interactable = false;
            _statusLabel.gameObject.SetActive(true);
            _statusLabel.text = Core.Loc.T("Getting your story ready...");
            _statusLabel.color = Core.Palette.DimTextOnDark;

            try
            {
                var registry = StoryRegistry.Instance;
                var banks = BankManager.Instance;

                Debug.Log($"[ExportDialog] Registry: {(registry != null ? "OK" : "NULL")}, BankManager: {(banks != null ? "OK" : "NULL")}, Initialized: {banks?.IsInitialized}");

                // A missing registry, a missing bank manager or an uninitialized bank manager all
                // stop the export here.
                if (registry == null || banks == null || !banks.IsInitialized)
                {
                    Debug.LogError("[ExportDialog] Story not loaded — registry or bank manager is null/uninitialized");
                    _statusLabel.text = Core.Loc.T("No story is open, so there is nothing to draw yet.");
                    _statusLabel.color = Core.Palette.Error.Standard;
                    _exportButton.interactable = true;
                    _cancelButton.interactable = true;
                    return;
                }

                if (ConnectionRenderer.Instance != null)
                {
                    Debug.Log("[ExportDialog] Computing connections...");
                    // Connections are recomputed before the walk whenever a renderer exists.
                    // Without one, this step is skipped silently.
                    ConnectionRenderer.Instance.ComputeConnectionsNow();
                }

                // Chapter name
                var firstChapter = banks.ChapterConfig?.GetAll()?.FirstOrDefault();
                // A missing config, a null list, an empty list or a null name all fall back to
                // "Chapter" before sanitizing.
                var chapterName = firstChapter?.name ?? "Chapter";
                var baseName = ExportUtils.SanitizeFilename(chapterName);

                // Artists always export to "PSD for Artists", a sibling of the story's own folder
                // (e.g. MiroRo/TheForestKingdom -> MiroRo/PSD for Artists). Version auto-increments
                // within that folder, so repeat exports never overwrite and never ask.
                var artistsRoot = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(banks.BasePath.TrimEnd(System.IO.Path.DirectorySeparatorChar)),
                    "PSD for Artists");
                // TrimEnd matters here. For ".../MiroRo/TheForestKingdom/", GetDirectoryName would
                // otherwise return the story folder itself, and the output would land inside it
                // instead of beside it.
                ExportUtils.EnsureDirectoryExists(artistsRoot);
                // The version comes from what already exists for this base name in the artists'
                // folder, and it is passed straight to Export.
                var version = ExportUtils.GetNextVersion(artistsRoot, baseName);
                Debug.Log($"[ExportDialog] Export folder: {artistsRoot}");

                // Walk the story — tell the artist, who might otherwise be waiting on silence
                _statusLabel.text = Core.Loc.T("Reading your story...");
                var exporter = new PsdExporter(registry, banks, selectedLanguages, selectedArtist);
                // The walk names every sheet. An empty result means there was nothing to draw,
                // which is reported as a missing Beginning.
                var sheets = exporter.WalkAndName();

                if (sheets.Count == 0)
                {
                    Debug.LogWarning("[ExportDialog] No sheets found. Is there a Beginning element?");
                    _statusLabel.text = Core.Loc.T("No pages to draw yet — a story starts from a Beginning.");
                    _statusLabel.color = Core.Palette.Error.Standard;
                    _exportButton.interactable = true;
                    _cancelButton.interactable = true;
                    return;
                }

                // Export PSD (the only export the artist gets)
                _statusLabel.text = Core.Loc.T("Drawing the .psd...");
                // Assigned after WalkAndName and before Export, so only Export's progress reaches
                // the label, formatted as step, total and description.
                exporter.OnProgress = (step, total, desc) =>
                {
                    _statusLabel.text = Core.Loc.F("PSD ({0}/{1}) {2}", step, total, desc);
                };

                Debug.Log("[ExportDialog] Starting PSD export...");
                // A null or empty path counts as failure. Only a non-empty path shows success and
                // opens the folder.
                var psdPath = exporter.Export(sheets, version, artistsRoot);

                if (!string.IsNullOrEmpty(psdPath))
                {
                    Debug.Log($"[ExportDialog] Export succeeded: {psdPath}");
                    // Only the file name is shown, because the message already names the folder.
                    var saved = System.IO.Path.GetFileName(psdPath);
                    _statusLabel.text = Core.Loc.F("Saved in PSD for Artists, as {0}.", saved);
                    _statusLabel.color = Core.Palette.Success.Standard;
                }
                else
                {
                    Debug.LogWarning("[ExportDialog] Export returned null path");
                    _statusLabel.text = Core.Loc.T("The .psd didn't get written. Nothing in your story changed.");
                    _statusLabel.color = Core.Palette.Error.Standard;
                }

                // The export folder IS the handoff. Reveal it and name a next move — without this the artist is
                // left staring at a tiny status line with no way to tell where the file went.
                if (!string.IsNullOrEmpty(psdPath))
                    ArtExchange.Show(System.IO.Path.GetDirectoryName(psdPath));
            }
            catch (System.Exception ex)
            {
                // Catches anything thrown after the buttons were disabled. Execution then falls
                // through to the re-enable below.
                Debug.LogError($"[ExportDialog] Export failed: {ex}");
                _statusLabel.text = Core.Loc.T("Something went wrong making the .psd. Nothing in your story changed.");
                _statusLabel.color = Core.Palette.Error.Standard;
            }

            // Reached after success, after a null path and after an exception. Only the early
            // returns inside the try skip it.
            _exportButton.interactable = true;
            _cancelButton.interactable = true;
        }

        private TextMeshProUGUI CreateLabel(RectTransform parent, string text, float fontSize,
            FontStyles style, Color color)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(parent, false);

            var layout = go.AddComponent<LayoutElement>();
            // The height tracks font size. The 22-point title gets at least 30 units and the
            // 13-point status line at least 21.
            layout.minHeight = fontSize + 8;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.fontStyle = style;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.enableWordWrapping = true;
            // Labels opt out of raycasts so they never catch clicks meant for the controls or the
            // backdrop.
            tmp.raycastTarget = false;
            return tmp;
        }

        private void CreateLanguageHeader(RectTransform parent)
        {
            var go = new GameObject("LangHeader");
            go.transform.SetParent(parent, false);

            var layout = go.AddComponent<LayoutElement>();
            layout.minHeight = 22;
            layout.preferredHeight = 22;

            // The spacing, padding and alignment repeat CreateLanguageRow's values so each header
            // cell sits above its column.
            var rowLayout = go.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;
            rowLayout.childControlHeight = true;
            rowLayout.childControlWidth = true;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.padding = new RectOffset(4, 0, 0, 0);

            // The empty flexible cell mirrors the row's language label. The 80 and 100 widths
            // match the column widths passed to BuildBoxToggle.
            HeaderCell(go.transform, "", 1f, true);
            HeaderCell(go.transform, Core.Loc.T("Include"), 80f, false);
            HeaderCell(go.transform, Core.Loc.T("Artist's Language"), 100f, false);
        }

        private void HeaderCell(Transform parent, string text, float width, bool flex)
        {
            var go = new GameObject($"HeaderCell_{text}");
            go.transform.SetParent(parent, false);

            var layout = go.AddComponent<LayoutElement>();
            // For a flexible cell, width is used as a flexible weight rather than a size.
            // Otherwise the cell is fixed at that width.
            if (flex) layout.flexibleWidth = width;
            else { layout.minWidth = width; layout.preferredWidth = width; }
            layout.minHeight = 22;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = 12;
            tmp.fontStyle = FontStyles.Bold;
            tmp.color = Core.Palette.DimTextOnDark;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
        }

        // One row = one language: a label, an Include box and an Artist's Language radio.
        private (Toggle include, Toggle artist) CreateLanguageRow(RectTransform parent, string label, bool isOn, bool isArtistDefault, ToggleGroup artistGroup)
        {
            // The language is part of the object name, which tells rows apart in the hierarchy.
            var go = new GameObject($"LangRow_{label}");
            go.transform.SetParent(parent, false);

            var layout = go.AddComponent<LayoutElement>();
            layout.minHeight = 30;
            layout.preferredHeight = 30;

            var rowLayout = go.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;
            rowLayout.childControlHeight = true;
            rowLayout.childControlWidth = true;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.padding = new RectOffset(4, 0, 0, 0);

            // Language column; the Label cell is flexibleWidth=1 and takes the remaining width.
            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(go.transform, false);
            var labelLayout = labelGo.AddComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;
            var tmp = labelGo.AddComponent<TextMeshProUGUI>();
            tmp.text = label;
            tmp.fontSize = 16;
            tmp.color = Core.Palette.OffWhite;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.raycastTarget = false;

            // Include boxes belong to no group, so any number of languages can be included at
            // once.
            var include = BuildBoxToggle(go.transform, isOn, square: true, fillColor: Core.Palette.Sound.Standard, columnWidth: 80f);
            var artist = BuildBoxToggle(go.transform, isArtistDefault, square: false, fillColor: Core.Palette.Warning.Standard, columnWidth: 100f);
            // Only the artist radios join the shared group, which keeps at most one artist
            // language on.
            artist.group = artistGroup;

            return (include, artist);
        }

        /// <summary>
        /// A toggle rendered as a small filled box (include) or circle (artist) instead of the
        /// default checkbox.
        /// </summary>
        private Toggle BuildBoxToggle(Transform parent, bool isOn, bool square, Color fillColor, float columnWidth)
        {
            // Narrow column wrapper that centers the toggle in its column.
            var columnGo = new GameObject(square ? "IncludeCol" : "ArtistCol");
            columnGo.transform.SetParent(parent, false);
            var columnLayout = columnGo.AddComponent<LayoutElement>();
            // A fixed column width lets the 22-unit marker sit centered under its header cell.
            columnLayout.minWidth = columnWidth;
            columnLayout.preferredWidth = columnWidth;
            columnLayout.minHeight = 30;
            var columnRow = columnGo.AddComponent<HorizontalLayoutGroup>();
            columnRow.childAlignment = TextAnchor.MiddleCenter;
            columnRow.childForceExpandWidth = false;
            columnRow.childForceExpandHeight = false;
            columnRow.childControlHeight = true;
            columnRow.childControlWidth = true;

            var toggleGo = new GameObject("Toggle");
            toggleGo.transform.SetParent(columnGo.transform, false);

            var layout = toggleGo.AddComponent<LayoutElement>();
            layout.minWidth = 22;
            layout.minHeight = 22;
            layout.preferredWidth = 22;
            layout.preferredHeight = 22;

            // Background = the marker itself; circles get the circle sprite.
            var bgImg = toggleGo.AddComponent<Image>();
            bgImg.color = Core.Palette.Surface.Standard;
            // Square markers keep no sprite and draw as plain filled rectangles.
            if (!square) bgImg.sprite = GetCircleSprite();

            // Checkmark = the fill; circles get the circle sprite.
            var checkGo = new GameObject("Mark");
            checkGo.transform.SetParent(toggleGo.transform, false);
            var checkRect = checkGo.AddComponent<RectTransform>();
            // The mark is inset to the middle 60 percent of the marker. On a 22-unit marker that
            // leaves a fill of about 13.2 units.
            checkRect.anchorMin = new Vector2(0.2f, 0.2f);
            checkRect.anchorMax = new Vector2(0.8f, 0.8f);
            checkRect.offsetMin = Vector2.zero;
            checkRect.offsetMax = Vector2.zero;
            var checkImg = checkGo.AddComponent<Image>();
            checkImg.color = fillColor;
            if (!square) checkImg.sprite = GetCircleSprite();

            var toggle = toggleGo.AddComponent<Toggle>();
            // isOn is set before CreateLanguageRow assigns the group.
            toggle.isOn = isOn;
            // The Toggle shows graphic only while it is on, and targetGraphic receives the
            // transition tint.
            toggle.graphic = checkImg;
            toggle.targetGraphic = bgImg;

            return toggle;
        }

        /// <summary>Anti-aliased circle sprite, generated and cached on first use.</summary>
        private static Sprite GetCircleSprite()
        {
            // The sprite is static, so every dialog after the first reuses it.
            if (_circleSprite != null) return _circleSprite;

            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float center = size / 2f;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Sampling at pixel centers (x + 0.5) keeps the circle symmetric about the
                    // texture center of 32.
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls off over one pixel at radius 32. The center pixel has dist ≈
                    // 0.71 and alpha 1, pixel (63, 32) has dist ≈ 31.5 and alpha ≈ 0.5, and corner
                    // (0, 0) has alpha 0.
                    float a = Mathf.Clamp01(center - dist);
                    pixels[y * size + x] = Core.Palette.WhiteAlpha(a);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();

            // The sprite covers the whole texture, with its pivot at the center.
            _circleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            return _circleSprite;
        }

        private Button CreateButton(Transform parent, string text, Color bgColor, Color textColor)
        {
            var go = new GameObject($"Button_{text}");
            go.transform.SetParent(parent, false);

            var bg = go.AddComponent<Image>();
            bg.color = bgColor;

            var btn = go.AddComponent<Button>();
            // ColorBlock is a struct, so the edits below affect only this copy until it is
            // assigned back.
            var colors = btn.colors;
            colors.normalColor = Core.Palette.OffWhite;
            colors.highlightedColor = Core.Palette.HighlightTint;
            colors.pressedColor = Core.Palette.PressedTint;
            btn.colors = colors;

            // Text
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            var textRect = textGo.AddComponent<RectTransform>();
            // Stretched anchors with zero offsets make the text fill the whole button.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = 16;
            tmp.fontStyle = FontStyles.Bold;
            tmp.color = textColor;
            tmp.alignment = TextAlignmentOptions.Center;
            // The text opts out of raycasts so clicks land on the button's Image.
            tmp.raycastTarget = false;

            return btn;
        }
    }
}
