using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Flow;
using MiroRo.Grid;
using MiroRo.UI.Quiz;

namespace MiroRo.UI
{
    /// <summary>
    /// The start screen and, once a project is loaded, the pause menu, drawn in IMGUI. One instance
    /// is kept per scene. While the screen is shown it disables every uGUI EventSystem so clicks
    /// never reach the editor underneath.
    /// </summary>
    public class ProjectLaunchUI : MonoBehaviour
    {
        /// <summary>
        /// Sub-screens of the window. The migration-failure modal is not one of them: it is drawn
        /// instead of any of these while PendingMigrationFailure has a value.
        /// </summary>
        private enum Screen
        {
            Main = 0,
            CreateNew = 1,
            LoadExisting = 2,
            ConfirmDelete = 3,
        }

        private const int MaxSeriesNameLength = 40;
        /// <summary>
        /// Two clicks on the same row within this many seconds of real time count as a double
        /// click, which loads the project.
        /// </summary>
        private const double DOUBLE_CLICK_S = 0.45;
        /// <summary>
        /// The Load screen re-scans the project folders at most once per this many seconds.
        /// </summary>
        private const double LIST_REFRESH_SECONDS = 1d;
        private const float WINDOW_WIDTH = 740f;
        private const float WINDOW_HEIGHT = 880f;
        private const float LOGO_HEIGHT = 240f;
        private const float BUTTON_HEIGHT = 84f;
        private const float VIEW_PICKER_PAD = 34f;
        private const float VIEW_PICKER_W = 340f;
        private const float VIEW_ROW_H = 48f;

        // Label, persona, optional note shown after the label.
        private static readonly (string label, WriterViewMode.Persona persona, string note)[] VIEWS =
        {
            ("Writer", WriterViewMode.Persona.Writer, null),
            ("Illustrator", WriterViewMode.Persona.Illustrator, "(Under Construction)"),
            ("Voice Actor", WriterViewMode.Persona.VoiceActor, "(Under Construction)"),
        };

        private Screen currentScreen;

        private bool _showUpdateOffer;
        private bool _updateDeclined;
        private bool _updateQuitting;
        private GUIStyle _updateStyle;

        private Texture2D errorButtonBackground;
        private GUIStyle errorButtonStyle;
        private GUIStyle modalBodyStyle;

        private string newProjectName = "";
        private string newSeriesLanguage = "";
        private bool projectNameExists;

        private string[] yoursList;
        private string[] importedList;
        private string selectedProject;
        private ProjectFolderManager.ProjectRoot selectedRoot;
        private Vector2 scrollPosition;
        private Vector2 languageScroll;
        /// <summary>
        /// Starts far in the past so the very first row click can never count as a double click.
        /// </summary>
        private double lastRowClickTime = -10d;

        private string deleteTarget;
        private ProjectFolderManager.ProjectRoot deleteTargetRoot;
        private string deleteTypedWord = "";
        private string deleteError;
        private bool deleteFocusPending;
        private bool deletePending;
        /// <summary>
        /// Starts far in the past so the first Layout pass on the Load screen refreshes the lists
        /// at once.
        /// </summary>
        private double lastListRefresh = -10d;

        private Font fixedFont;
        private Font variableFont;

        private Texture2D windowBackground;
        private Texture2D buttonBackground;
        private Texture2D buttonHoverBackground;
        private Texture2D fileBackground;
        private Texture2D fileSelectedBackground;
        private Texture2D logoTexture;
        private Texture2D _escQrTex;
        private string _escQrUrl;

        private GUIStyle windowStyle;
        private GUIStyle headerStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        private GUIStyle textFieldStyle;
        private GUIStyle warningStyle;
        private GUIStyle fileStyle;
        private GUIStyle fileSelectedStyle;
        private GUIStyle italicStyle;
        private GUIStyle sectionHeaderStyle;
        private GUIStyle versionStyle;
        private GUIStyle personaHeaderStyle;
        private GUIStyle personaStyle;
        private GUIStyle personaActiveStyle;
        private GUIStyle langHeaderStyle;
        private GUIStyle langStyle;
        private GUIStyle langActiveStyle;
        private bool stylesInitialized;

        /// <summary>
        /// Placeholder until the first Repaint measures the Main screen. Until then the Main screen
        /// is drawn invisibly.
        /// </summary>
        private float mainScreenHeight = 880f;
        private bool _mainHeightMeasured;

        // EventSystems switched off while the welcome screen is up, so uGUI
        // underneath never takes its clicks.
        private readonly List<EventSystem> _held = new List<EventSystem>();
        /// <summary>
        /// The frame on which the held EventSystems are released. -1 means no release is scheduled.
        /// </summary>
        private int _unblockAtFrame = -1;

        public static ProjectLaunchUI Instance { get; private set; }
        // Set when migrating legacy projects failed: the user sees a modal
        // with Quit instead of the menu. Null in the normal menu flow.
        public static LegacyProjectMigrator.Outcome? PendingMigrationFailure { get; set; }
        // True once any project has actually been opened this session. Makes
        // the welcome screen usable as an "Open a different project" menu
        // mid-flow — until then the screen is being shown to a user who
        // hasn't picked anything yet, so the menu-mode options stay hidden.
        private bool _projectLoaded;
        // The menu is open over a project that is already loaded. On first
        // launch the menu is open but no project exists yet, so this stays false.
        public bool IsInProjectMenu => _projectLoaded && IsActive;
        // Whether the welcome screen / menu is currently shown.
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// True when a project is loaded and the menu is closed, so OpenAsMenu would actually show
        /// something.
        /// </summary>
        public bool CanOpenAsMenu => _projectLoaded && !IsActive;

        private void Awake()
        {
            // A second copy destroys its own GameObject so Instance keeps pointing at the first.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        // OnGUI is defined further down so one GUI.matrix wraps the whole welcome UI.

        private void LateUpdate()
        {
            if (IsActive && !LicenceCard.IsBlockingLaunch)
            {
                _unblockAtFrame = -1;
                // The scene-wide search runs only when some EventSystem is current. Otherwise the
                // list is empty and nothing is held.
                var everyEs = EventSystem.current != null ? FindObjectsOfType<EventSystem>() : Array.Empty<EventSystem>();
                foreach (var es in everyEs)
                {
                    // Each EventSystem is held once. One that is already disabled is left alone,
                    // so releasing never turns on something this class did not turn off.
                    if (es == null || !es.enabled || _held.Contains(es)) continue;
                    // The selection is cleared before disabling, so no uGUI control keeps keyboard
                    // focus behind the menu.
                    es.SetSelectedGameObject(null);
                    es.enabled = false;
                    _held.Add(es);
                }
                return;
            }
            // Popup closed this frame: release the EventSystems only on the
            // next frame, so the click that closed it isn't passed on.
            if (_held.Count == 0) return;
            // The first frame after the screen closes only schedules the release for the next
            // frame. Releasing immediately would let the closing click reach uGUI.
            if (_unblockAtFrame < 0) { _unblockAtFrame = Time.frameCount + 1; return; }
            if (Time.frameCount < _unblockAtFrame) return;
            ReleaseEventSystems();
            _unblockAtFrame = -1;
        }

        private void ReleaseEventSystems()
        {
            foreach (var es in _held)
                if (es != null) es.enabled = true;
            _held.Clear();
        }


        private void OnEnable()
        {
            Loc.OnChanged += OnEditorLanguageChanged;
        }

        private void OnDisable()
        {
            Loc.OnChanged -= OnEditorLanguageChanged;
            // EventSystems are released when this component is disabled, so the scene is never
            // left without input.
            ReleaseEventSystems();
        }

        // Idempotent: runs once at Start, then again whenever the language changes.
        private void LoadChromeFonts()
        {
            variableFont = Resources.Load<Font>("KleeOne-Regular");

            // The editor language may name a font of its own. Empty path → fall
            // back below (don't Resources.Load "").
            string fixedPath = Loc.FontFor(Loc.Current);
            fixedFont = string.IsNullOrEmpty(fixedPath) ? null : Resources.Load<Font>(fixedPath);

            // Any language without a font of its own still gets the shared Latin face.
            if (fixedFont == null)
                fixedFont = Resources.Load<Font>("Federo-Regular");
        }

        private void OnEditorLanguageChanged()
        {
            LoadChromeFonts();
            // Rebuilding is deferred to InitStyles on the next OnGUI, where GUI.skin is available.
            stylesInitialized = false;   // buttonStyle caches fixedFont — must rebuild
            errorButtonStyle  = null;    // same cache in the migration modal
            _mainHeightMeasured = false; // translated labels may reflow to a new height
        }

        private void Start()
        {
            // The screen starts visible on every launch, before any project exists.
            IsActive = true;
            currentScreen = Screen.Main;
            CreateTextures();
            
            logoTexture = Resources.Load<Texture2D>("MiriRoLogoWhite");
            LoadChromeFonts();

            // PT_DRIVE_PROJECT auto-loads a project at startup.
            // PT_DRIVE_ROOT=imported says the project lives under the imported root.
            string pt = System.Environment.GetEnvironmentVariable("PT_DRIVE_PROJECT");
            if (!string.IsNullOrEmpty(pt))
            {
                // Only the exact value "imported" (in any letter case) selects the imported root.
                // Any other value, or none, means Yours.
                var r = string.Equals(System.Environment.GetEnvironmentVariable("PT_DRIVE_ROOT"), "imported", StringComparison.OrdinalIgnoreCase)
                    ? ProjectFolderManager.ProjectRoot.Imported
                    : ProjectFolderManager.ProjectRoot.Yours;
                Debug.Log($"[ProjectLaunchUI] PT_DRIVE_PROJECT set — auto-loading '{pt}' from {r}");
                // This runs the full load, backup excluded (see LoadAndLaunchProject), so the menu
                // closes before the first frame is drawn.
                LoadAndLaunchProject(pt, r);
            }
        }

        private void CreateTextures()
        {
            // One-pixel textures stretched as flat colour backgrounds. They are released in
            // OnDestroy.
            windowBackground = new Texture2D(1, 1);
            windowBackground.SetPixel(0, 0, Palette.WithAlpha(Palette.Surface.Shadow, 0.98f));
            windowBackground.Apply();

            buttonBackground = new Texture2D(1, 1);
            buttonBackground.SetPixel(0, 0, Palette.Surface.Standard);
            buttonBackground.Apply();

            buttonHoverBackground = new Texture2D(1, 1);
            buttonHoverBackground.SetPixel(0, 0, Palette.Surface.Highlight);
            buttonHoverBackground.Apply();

            fileBackground = new Texture2D(1, 1);
            fileBackground.SetPixel(0, 0, Palette.Surface.Standard);
            fileBackground.Apply();

            fileSelectedBackground = new Texture2D(1, 1);
            fileSelectedBackground.SetPixel(0, 0, Palette.Selection.Standard);
            fileSelectedBackground.Apply();
        }

        private void InitStyles()
        {
            // Styles are built lazily inside OnGUI because GUI.skin can only be read there.
            // Clearing stylesInitialized forces a rebuild with the current fonts.
            if (stylesInitialized) return;

            windowStyle = new GUIStyle(GUI.skin.box);
            windowStyle.normal.background = windowBackground;
            windowStyle.padding = new RectOffset(28, 28, 28, 28);

            headerStyle = new GUIStyle(GUI.skin.label);
            headerStyle.font = fixedFont;
            headerStyle.fontSize = 46;
            headerStyle.normal.textColor = Palette.OffWhite;
            headerStyle.alignment = TextAnchor.MiddleCenter;

            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.font = fixedFont;
            labelStyle.fontSize = 28;
            labelStyle.normal.textColor = Palette.OffWhite;

            buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.font = fixedFont;
            buttonStyle.normal.background = buttonBackground;
            buttonStyle.normal.textColor = Palette.OffWhite;
            buttonStyle.hover.background = buttonHoverBackground;
            buttonStyle.hover.textColor = Palette.OffWhite;
            buttonStyle.active.background = buttonHoverBackground;
            buttonStyle.fontSize = 34;
            buttonStyle.alignment = TextAnchor.MiddleCenter;

            textFieldStyle = new GUIStyle(GUI.skin.textField);
            textFieldStyle.font = variableFont;
            textFieldStyle.normal.textColor = Palette.OffWhite;
            textFieldStyle.fontSize = 30;
            textFieldStyle.padding = new RectOffset(14, 14, 10, 10);
            textFieldStyle.alignment = TextAnchor.MiddleLeft;

            warningStyle = new GUIStyle(GUI.skin.label);
            warningStyle.font = fixedFont;
            warningStyle.normal.textColor = Palette.Choice.Standard;
            warningStyle.fontSize = 22;
            warningStyle.fontStyle = FontStyle.Italic;
            warningStyle.wordWrap = true;

            fileStyle = new GUIStyle(GUI.skin.button);
            fileStyle.font = variableFont;
            fileStyle.normal.background = fileBackground;
            fileStyle.normal.textColor = Palette.OffWhite;
            fileStyle.hover.background = buttonHoverBackground;
            fileStyle.hover.textColor = Palette.OffWhite;
            fileStyle.alignment = TextAnchor.MiddleLeft;
            fileStyle.fontSize = 26;
            fileStyle.padding = new RectOffset(18, 18, 15, 15);
            fileStyle.margin = new RectOffset(0, 0, 5, 5);

            // Copied from fileStyle, so it shares its font, padding and margin and only the
            // background differs.
            fileSelectedStyle = new GUIStyle(fileStyle);
            fileSelectedStyle.normal.background = fileSelectedBackground;
            fileSelectedStyle.normal.textColor = Palette.OffWhite;

            italicStyle = new GUIStyle(GUI.skin.label);
            italicStyle.font = fixedFont;
            italicStyle.normal.textColor = Palette.DimTextOnDark;
            italicStyle.fontStyle = FontStyle.Italic;
            italicStyle.fontSize = 24;
            italicStyle.alignment = TextAnchor.MiddleCenter;

            sectionHeaderStyle = new GUIStyle(GUI.skin.label);
            sectionHeaderStyle.font = fixedFont;
            sectionHeaderStyle.fontSize = 32;
            sectionHeaderStyle.normal.textColor = Palette.OffWhite;
            sectionHeaderStyle.alignment = TextAnchor.MiddleLeft;
            sectionHeaderStyle.margin = new RectOffset(0, 0, 14, 9);

            versionStyle = new GUIStyle(GUI.skin.label);
            versionStyle.font = fixedFont;
            versionStyle.fontSize = 34;
            versionStyle.normal.textColor = Palette.DimTextOnDark;
            versionStyle.alignment = TextAnchor.LowerLeft;

            personaHeaderStyle = new GUIStyle(GUI.skin.label);
            personaHeaderStyle.font = fixedFont;
            personaHeaderStyle.fontSize = 24;
            personaHeaderStyle.normal.textColor = Palette.DimTextOnDark;
            personaHeaderStyle.alignment = TextAnchor.MiddleLeft;

            personaStyle = new GUIStyle(GUI.skin.label);
            personaStyle.font = fixedFont;
            personaStyle.fontSize = 34;
            personaStyle.alignment = TextAnchor.MiddleLeft;
            personaStyle.normal.textColor = Palette.DimTextOnDark;
            personaStyle.hover.textColor = Palette.OffWhite;
            personaStyle.active.textColor = Palette.OffWhite;

            personaActiveStyle = new GUIStyle(personaStyle);
            personaActiveStyle.normal.textColor = Palette.OffWhite;

            langHeaderStyle = new GUIStyle(personaHeaderStyle);
            langHeaderStyle.font = variableFont;
            langHeaderStyle.alignment = TextAnchor.MiddleRight;

            langStyle = new GUIStyle(personaStyle);
            langStyle.font = variableFont;
            langStyle.alignment = TextAnchor.MiddleRight;

            langActiveStyle = new GUIStyle(langStyle);
            langActiveStyle.normal.textColor = Palette.OffWhite;

            stylesInitialized = true;
        }

        private void OnGUI()
        {
            // The closed menu draws nothing, not even the black backdrop.
            if (!IsActive) return;
            // A licence popup outranks the welcome screen: it sits over any
            // state the editor is in, including a failed migration.
            if (LicenceCard.IsBlockingLaunch) return;

            InitStyles();
            // The user's UI scale applies to the welcome menu too, capped so
            // the window (plus 40px slack) and a 780px width still fit.
            var mainScreen = !PendingMigrationFailure.HasValue && currentScreen == Screen.Main;
            // The scale cap uses the measured Main height only on Main. Every other screen, and
            // the migration modal, uses the fixed 880.
            float needH = mainScreen ? mainScreenHeight : WINDOW_HEIGHT;
            // The user's scale, capped so the window fits. Example: ScaleFactor 1.5 on a 1920×1080
            // screen with needH 880 gives min(1.5, 1080/920≈1.17, 1920/780≈2.46) = 1.17.
            float uiScale = Mathf.Min(HUDLayout.ScaleFactor,
                UnityEngine.Screen.height / (needH + 40f), UnityEngine.Screen.width / 780f);
            var prevMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f)) * prevMatrix;
            // Screen size in scaled GUI units. With scale 1.17, 1920×1080 becomes about 1641×923,
            // and all layout below uses these units.
            float guiW = UnityEngine.Screen.width / uiScale, guiH = UnityEngine.Screen.height / uiScale;

            // Plain black across the whole welcome surface, so nothing behind it
            // shows through.
            Color prevColor = GUI.color;
            GUI.color = Palette.TrueBlack;
            // whiteTexture tinted by GUI.color gives a solid fill with no allocated texture. The
            // previous colour is restored right after.
            GUI.DrawTexture(new Rect(0f, 0f, guiW, guiH), Texture2D.whiteTexture);
            GUI.color = prevColor;

            // The Main screen uses its measured height, clamped to the screen;
            // every other screen uses the fixed window height. Centred.
            float h = mainScreen
                ? Mathf.Min(mainScreenHeight, guiH - 40f)
                : WINDOW_HEIGHT;
            // Centred horizontally. Example: guiW 1641 gives x = (1641 − 740) / 2 = 450.5.
            float x = (guiW - WINDOW_WIDTH) / 2f;
            float y = (guiH - h) / 2f;
            var area = new Rect(x, y, WINDOW_WIDTH, h);

            // Until the Main screen's height has been measured, it is drawn
            // invisibly so the user never sees it at the wrong size.
            bool measureMain = mainScreen && !_mainHeightMeasured;
            var prevLayoutColor = GUI.color;
            // While measuring, the Main screen is laid out and drawn fully transparent. Its size
            // is still computed, but nothing shows at the wrong height.
            if (measureMain) GUI.color = Palette.Transparent;
            GUILayout.BeginArea(area, windowStyle);
            GUILayout.BeginVertical();

            if (PendingMigrationFailure.HasValue)
            {
                // Migration modal owns the frame — no nav buttons render, the
                // user can only Quit. Picking a project past this point would
                // load data into a half-migrated editor state.
                DrawMigrationFailureModal(PendingMigrationFailure.Value);
            }
            else
            {
                // The confirmed delete runs at the start of a Layout pass, not
                // in the middle of drawing the screen it changes.
                if (Event.current.type == EventType.Layout && deletePending)
                {
                    // The flag is cleared before the delete runs, so one confirmation triggers
                    // exactly one delete even if PerformDelete returns early.
                    deletePending = false;
                    PerformDelete();
                }
                // The update-offer latch runs on Layout only, so the layout
                // never changes between a Layout pass and its Repaint.
                if (Event.current.type == EventType.Layout)
                    LatchUpdateOffer();
                switch (currentScreen)
                {
                    case Screen.Main:
                        DrawMainScreen();
                        break;
                    case Screen.CreateNew:
                        DrawCreateNewScreen();
                        break;
                    case Screen.LoadExisting:
                        DrawLoadExistingScreen();
                        break;
                    case Screen.ConfirmDelete:
                        DrawConfirmDeleteScreen();
                        break;
                }
            }

            GUILayout.EndVertical();
            // Only the Main screen sizes the window to its content. Measured on
            // Repaint, where the last rect holds the real content height; the
            // window padding is added back.
            if (mainScreen && Event.current.type == EventType.Repaint)
            {
                // The last rect is the vertical group, which excludes the window padding. Example:
                // 780 of content plus 28+28 padding gives 836.
                float measured = GUILayoutUtility.GetLastRect().height + windowStyle.padding.vertical;
                // The stored height changes only on a real difference, so float noise does not
                // shift the window every frame.
                if (!Mathf.Approximately(measured, mainScreenHeight)) mainScreenHeight = measured;
                // Measured again after a language change, update-offer change or OpenAsMenu, all
                // of which clear this flag.
                _mainHeightMeasured = true;
            }
            GUILayout.EndArea();
            // The transparency is undone after EndArea, so the side pickers and the version label
            // below always draw visibly.
            if (measureMain) GUI.color = prevLayoutColor;
            DrawViewPicker();
            DrawLanguagePicker(guiW);

            // Version stamp parked in the bottom-left, outside the menu box, so
            // it never changes the window's height. Hidden in the project menu.
            if (!IsInProjectMenu)
            {
                GUI.Label(new Rect(VIEW_PICKER_PAD,
                    guiH - VIEW_PICKER_PAD - 52f, 360f, 52f),
                    Application.version, versionStyle);
            }
            DrawPhonePlayOption(guiW, guiH);
            // The scale is undone before the QR card, which is laid out in raw screen pixels.
            GUI.matrix = prevMatrix;
            DrawEscapeMenuQr();
        }

        // Top-left column of work roles, shown only in the project menu and
        // outside the window box, so its size never rearranges the window.
        private void DrawViewPicker()
        {
            if (!IsInProjectMenu) return;
            var vm = WriterViewMode.Instance;
            if (vm == null) return;

            float y = VIEW_PICKER_PAD;
            GUI.Label(new Rect(VIEW_PICKER_PAD, y, VIEW_PICKER_W, 32f), Loc.T("Working as"), personaHeaderStyle);
            y += 38f;

            foreach (var (label, persona, note) in VIEWS)
            {
                // A role is highlighted only when the writer view is active and that role is the
                // current one.
                var ps = vm.IsActive && vm.ActivePersona == persona ? personaActiveStyle : personaStyle;
                string entry = Loc.T(label);
                if (GUI.Button(new Rect(VIEW_PICKER_PAD, y, VIEW_PICKER_W, VIEW_ROW_H), entry, ps))
                    ChooseView(persona);
                // Unfinished roles carry a note such as "(Under Construction)"
                // right after their name.
                if (!string.IsNullOrEmpty(note))
                {
                    // The note is placed 14 units after the measured width of the translated name,
                    // so it follows names of any length.
                    float nameW = ps.CalcSize(new GUIContent(entry)).x;
                    GUI.Label(new Rect(VIEW_PICKER_PAD + nameW + 14f, y,
                        VIEW_PICKER_W, VIEW_ROW_H), Loc.T(note), personaHeaderStyle);
                }
                y += VIEW_ROW_H;
            }
        }

        // Top-right counterpart to the role column: the language the editor's
        // own interface speaks. Skipped with fewer than two available languages.
        private void DrawLanguagePicker(float guiW)
        {
            var langs = Loc.Available;
            // Showing a one-entry picker would offer no choice, so the picker is hidden.
            if (langs.Count < 2) return;

            // Right-aligned column. Example: guiW 1641 gives x = 1641 − 34 − 340 = 1267.
            float columnX = guiW - VIEW_PICKER_PAD - VIEW_PICKER_W;
            float rowY = VIEW_PICKER_PAD;
            GUI.Label(new Rect(columnX, rowY, VIEW_PICKER_W, 32f), Loc.T("Editor language"), langHeaderStyle);
            rowY += 38f;

            foreach (string code in langs)
            {
                var rs = code == Loc.Current ? langActiveStyle : langStyle;
                if (GUI.Button(new Rect(columnX, rowY, VIEW_PICKER_W, VIEW_ROW_H), Loc.DisplayName(code), rs))
                    Loc.Set(code);
                rowY += VIEW_ROW_H;
            }
        }

        // Switches into the writer view (leaving the layout maker first if it
        // is active), sets the chosen role and closes the menu.
        private void ChooseView(WriterViewMode.Persona persona)
        {
            var vm = WriterViewMode.Instance;
            if (vm == null) return;
            // A writer view that is already active is only given the new role. Otherwise the
            // layout maker is left first and the writer view entered.
            if (!vm.IsActive)
            {
                var lm = LayoutMakerViewMode.Instance;
                if (lm != null && lm.IsActive) lm.Exit();
                vm.Enter(false);
            }
            vm.SetPersona(persona);
            ResumeProject();
        }

        // Bottom-right button in the project menu that hands the story to a
        // phone while the phone-play server is up but not yet on the network.
        private void DrawPhonePlayOption(float screenW, float screenH)
        {
            var panel = LegendManagerPanel.Instance;
            // The button is shown only in the project menu, only while the panel is serving, and
            // only while the server is not yet on the network.
            if (!IsInProjectMenu || panel == null || !panel.IsServing || TheaterServer.IsOnNetwork) return;
            if (GUI.Button(new Rect(screenW - VIEW_PICKER_PAD - VIEW_PICKER_W, screenH - VIEW_PICKER_PAD - VIEW_ROW_H,
                VIEW_PICKER_W, VIEW_ROW_H), Loc.T("Play on your phone"), langStyle))
                panel.ServeToPhone();
        }

        // Escape-menu QR: the phone-play link while serving, in a white card at
        // the bottom-right. Regenerated only when the URL changes.
        private void DrawEscapeMenuQr()
        {
            // The QR code exists only in the project menu while serving. In every other state the
            // texture is destroyed and the cached URL cleared.
            string url = IsInProjectMenu && LegendManagerPanel.Instance != null && LegendManagerPanel.Instance.IsServing
                ? LegendManagerPanel.Instance.PhonePlayUrl() : null;
            if (url == null)
            {
                if (_escQrTex != null) { Destroy(_escQrTex); _escQrTex = null; _escQrUrl = null; }
                return;
            }
            // A new QR texture is made only when the URL changes, and the old one is destroyed
            // first so textures do not pile up.
            if (_escQrTex == null || _escQrUrl != url)
            {
                if (_escQrTex != null) Destroy(_escQrTex);
                try
                {
                    _escQrTex = QRCodeGenerator.Generate(url, 4);
                    _escQrTex.filterMode = FilterMode.Point;
                    _escQrUrl = url;
                }
                catch { _escQrTex = null; _escQrUrl = null; return; }
            }
            float size = 218f;
            // Raw pixels, since the GUI matrix was restored. Example: on 1920×1080 the 218-pixel
            // card sits at (1668, 828).
            var card = new Rect(UnityEngine.Screen.width - VIEW_PICKER_PAD - size, UnityEngine.Screen.height - VIEW_PICKER_PAD - size, size, size);
            Color prev = GUI.color;
            GUI.color = Palette.TrueWhite;
            GUI.DrawTexture(card, Texture2D.whiteTexture);
            // 14 + 190 + 14 = 218, so the code has an even white margin inside the card. Point
            // filtering keeps the modules sharp.
            GUI.DrawTexture(new Rect(card.x + 14f, card.y + 14f, 190f, 190f), _escQrTex);
            GUI.color = prev;
        }

        private void DrawMigrationFailureModal(LegacyProjectMigrator.Outcome outcome)
        {
            InitErrorStyles();

            GUILayout.FlexibleSpace();
            GUILayout.Label(Loc.T("Couldn't reorganize your projects"), headerStyle);
            GUILayout.Space(20);
            GUILayout.Label(outcome.Reason, modalBodyStyle);
            GUILayout.Space(8);
            GUILayout.Label(outcome.Suggestion, modalBodyStyle);
            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Quit is the only control in the modal. No navigation is drawn while the migration
            // failure is pending.
            if (GUILayout.Button(Loc.T("Quit"), errorButtonStyle, GUILayout.Height(BUTTON_HEIGHT), GUILayout.Width(160)))
                Application.Quit();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }

        private void InitErrorStyles()
        {
            // Built once and reused. Setting errorButtonStyle to null on a language change
            // rebuilds both styles with the new font.
            if (errorButtonStyle != null) return;

            errorButtonBackground = new Texture2D(1, 1);
            errorButtonBackground.SetPixel(0, 0, Palette.Error.Standard);
            errorButtonBackground.Apply();

            errorButtonStyle = new GUIStyle(GUI.skin.button);
            errorButtonStyle.font = fixedFont;
            errorButtonStyle.normal.background = errorButtonBackground;
            errorButtonStyle.normal.textColor = Palette.Error.Shadow;
            errorButtonStyle.hover.background = errorButtonBackground;
            errorButtonStyle.hover.textColor = Palette.Error.Shadow;
            errorButtonStyle.active.background = errorButtonBackground;
            errorButtonStyle.fontSize = 24;
            errorButtonStyle.alignment = TextAnchor.MiddleCenter;

            modalBodyStyle = new GUIStyle(GUI.skin.label);
            modalBodyStyle.font = fixedFont;
            modalBodyStyle.fontSize = 20;
            modalBodyStyle.normal.textColor = Palette.OffWhite;
            modalBodyStyle.wordWrap = true;
            modalBodyStyle.alignment = TextAnchor.MiddleCenter;
        }

        private void DrawMainScreen()
        {
            // Main is the only screen with the logo block; Create New / Load
            // start with their section label directly.
            DrawLogo();
            GUILayout.Space(40);
            // While an update is offered, the logo and the offer replace every other Main button,
            // Resume included.
            if (_showUpdateOffer) { DrawUpdateOffer(); return; }
            if (IsInProjectMenu)
            {
                if (GUILayout.Button(Loc.T("Resume"), buttonStyle,
                    GUILayout.Height(BUTTON_HEIGHT)))
                    ResumeProject();
                GUILayout.Space(15);
            }
            if (GUILayout.Button(Loc.T("Create a new series"), buttonStyle,
                GUILayout.Height(BUTTON_HEIGHT)))
            {
                newProjectName = "";
                // Starting with no language keeps Create disabled until the writer picks one.
                newSeriesLanguage = "";     // creator must pick — no default, no fallback
                languageScroll = Vector2.zero;
                projectNameExists = false;
                currentScreen = Screen.CreateNew;
            }
            GUILayout.Space(15);
            if (GUILayout.Button(Loc.T("Load an existing series"), buttonStyle,
                GUILayout.Height(BUTTON_HEIGHT)))
            {
                // Folders are read once when the Load screen is entered. After that the
                // once-a-second refresh keeps them current.
                var lists = ProjectFolderManager.GetProjectList();
                yoursList = lists.Item1;
                importedList = lists.Item2;
                selectedProject = null;
                selectedRoot = ProjectFolderManager.ProjectRoot.Yours;
                scrollPosition = Vector2.zero;
                currentScreen = Screen.LoadExisting;
            }
            GUILayout.Space(15);

            if (IsInProjectMenu)
            {
                if (StoryPublisher.CanPublishCurrentProject)
                {
                    if (GUILayout.Button(Loc.T("Publish online"), buttonStyle, GUILayout.Height(BUTTON_HEIGHT)))
                    {
                        // The menu is closed first so the tool opens over the project rather than
                        // behind the welcome screen.
                        ResumeProject();
                        StoryPublisher.Open();
                    }
                    GUILayout.Space(15);
                }
                // Account button: shows the signed-in e-mail when there is one.
                if (GUILayout.Button(MiriRoAccount.IsSignedIn
                    ? (string.IsNullOrEmpty(MiriRoAccount.Email)
                        ? Loc.T("Your account") : Loc.F("Signed in · {0}", MiriRoAccount.Email))
                    : Loc.T("Sign in"), buttonStyle, GUILayout.Height(BUTTON_HEIGHT)))
                {
                    ResumeProject();
                    MiriRoAccount.Open();
                }
                GUILayout.Space(15);
                if (GUILayout.Button(Loc.T("Feedback"), buttonStyle, GUILayout.Height(BUTTON_HEIGHT)))
                {
                    ResumeProject();
                    ComplaintBox.Open();
                }
                GUILayout.Space(15);
                if (GUILayout.Button(Loc.T("Rename series"), buttonStyle, GUILayout.Height(BUTTON_HEIGHT)))
                {
                    ResumeProject();
                    SeriesRenamer.Open();
                }
                GUILayout.Space(15);
                // Spelling belongs to the series, so it lives in the project menu
                // and opens its own session.
                if (GUILayout.Button(Loc.T("Spell check"), buttonStyle,
                    GUILayout.Height(BUTTON_HEIGHT)))
                {
                    ResumeProject();
                    MiroRo.Spell.SpellCheckSession.Open();
                }
                GUILayout.Space(15);
                // This is the only project-menu action that leaves the menu open.
                if (GUILayout.Button(Loc.T(".zip and share your project"), buttonStyle, GUILayout.Height(BUTTON_HEIGHT)))
                    StoryPublisher.ZipAndShare();
                GUILayout.Space(15);
            }
            if (GUILayout.Button(Loc.T("Import someone else's story"), buttonStyle,
                GUILayout.Height(BUTTON_HEIGHT)))
            {
                // Native picker + copy. Success and failure are
                // both reported as a toast.
                if (ProjectZipImporter.RunInteractive(out string projectName, out string error))
                {
                    // Only the last path segment is shown in the toast.
                    string name = System.IO.Path.GetFileName(projectName);
                    ZipShareToast.ShowSuccess(Loc.F("Imported {0}.", name));
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    ZipShareToast.ShowFailure(error);
                }
            }
            GUILayout.Space(15);
            if (GUILayout.Button(Loc.T("Exit to desktop"), buttonStyle,
                GUILayout.Height(BUTTON_HEIGHT)))
            {
                QuitToDesktop();
            }
        }

        // Update-offer latch, run on Layout passes only. Quits once the new
        // build is ready, reports a failed download once, and decides whether
        // the Main screen shows the update offer instead of its buttons.
        private void LatchUpdateOffer()
        {
            // Restart only once the new build is on hand.
            if (EditorUpdater.RestartWanted && EditorUpdater.ReadyVersion != null && !_updateQuitting)
            {
                _updateQuitting = true;
                Application.Quit();
            }
            // The download failed: show a toast once and return to the normal buttons.
            if (EditorUpdater.RestartWanted && EditorUpdater.Failed && !_updateDeclined)
            {
                _updateDeclined = true;
                MessageToast.Show(Loc.T("The new version didn't download."));
            }
            // Offered only before any project is loaded, and only until the writer declines or the
            // download fails.
            bool offer = !_projectLoaded && !_updateDeclined && !EditorUpdater.Failed
                && EditorUpdater.OfferedVersion != null;
            if (offer != _showUpdateOffer)
            {
                _showUpdateOffer = offer;
                // Switching between the offer and the buttons changes the Main screen's height, so
                // it is measured again.
                _mainHeightMeasured = false; // the Main screen changes height
            }
        }

        // Replaces the Main screen's buttons while a newer release is offered.
        // "Not now" sets _updateDeclined, which the next latch pass reads,
        // bringing the normal buttons back.
        private void DrawUpdateOffer()
        {
            if (_updateStyle == null)
                _updateStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            // Mid-install: the only thing that can happen now is the app
            // closing itself, so say exactly that and nothing else.
            if (EditorUpdater.RestartWanted)
            {
                // Progress is shown until a ready version exists. After that only "Updating..." is
                // shown until the quit.
                GUILayout.Label(
                    EditorUpdater.ReadyVersion != null ? Loc.T("Updating...")
                        : Loc.F("Updating... {0}%", EditorUpdater.DownloadProgress),
                    _updateStyle);
                return;
            }
            GUILayout.Label(Loc.T("A new version is ready."), _updateStyle);
            GUILayout.Space(40);
            if (GUILayout.Button(Loc.T("Update now"), buttonStyle,
                GUILayout.Height(BUTTON_HEIGHT)))
            {
                EditorUpdater.RestartWhenReady();
            }
            GUILayout.Space(15);
            if (GUILayout.Button(Loc.T("Not now"), buttonStyle,
                GUILayout.Height(BUTTON_HEIGHT)))
            {
                _updateDeclined = true;
            }
        }

        // Pops the welcome screen over a project being edited, for Resume /
        // different-project actions.
        public void OpenAsMenu()
        {
            // Before the first load the screen is the launcher itself, so there is nothing to
            // reopen it over.
            if (!_projectLoaded) return; // nothing loaded yet — welcome is a splash
            // Reset visited screens to Main so the menu-mode surface is
            // predictable each time the user reopens it.
            currentScreen = Screen.Main;
            _mainHeightMeasured = false;
            IsActive = true;
        }

        // Resume just closes the menu — the project keeps running, so the
        // launcher work (enter edit mode, rebuild visuals) is skipped.
        public void ResumeProject()
        {
            // Before any load there is no project to return to, so Resume does nothing.
            if (!_projectLoaded) return;
            IsActive = false;
        }

        // Saves the banks, then quits.
        private void QuitToDesktop()
        {
            // The banks are saved only when a bank manager exists. The quit happens either way.
            Data.Banks.BankManagerBehaviour.Instance?.SaveAll();
            // A drawing changed since its stencil was last written goes to disk with the banks.
            Data.Undo.FrameSketchCanvasRegistry.SaveAllDirty();
            Application.Quit();
        }

        private void DrawLogo()
        {
            if (logoTexture == null)
            {
                GUILayout.Label("MiriRo", headerStyle);
                return;
            }
            // The logo is scaled to a fixed height. Example: an 800×400 image gives aspect 2, so
            // it is drawn 480 wide and 240 high and centred.
            float aspect = (float)logoTexture.width / logoTexture.height;
            float width = LOGO_HEIGHT * aspect;
            var rect = GUILayoutUtility.GetRect(width, LOGO_HEIGHT, GUILayout.Height(LOGO_HEIGHT));
            GUI.DrawTexture(new Rect(rect.x + (rect.width - width) / 2, rect.y, width, LOGO_HEIGHT), logoTexture, ScaleMode.ScaleToFit);
        }

        private void DrawCreateNewScreen()
        {
            Event e = Event.current;
            // Enter is read and consumed before the text field is drawn, so the field never
            // receives it and it acts only as Create.
            bool enterPressed = e.type == EventType.KeyDown &&
                                (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            if (enterPressed) e.Use();

            GUILayout.Label(Loc.T("Create a new series"), headerStyle);
            GUILayout.Space(25);
            GUILayout.Label(Loc.T("Your language is:"), labelStyle);
            // Every language code in display order, in a fixed-height scroll list.
            languageScroll = GUILayout.BeginScrollView(languageScroll, GUILayout.Height(430));
            foreach (string code in LanguageCodes.DisplayOrder)
            {
                var rowStyle = code == newSeriesLanguage ? fileSelectedStyle : fileStyle;
                if (GUILayout.Button(code, rowStyle, GUILayout.ExpandWidth(true)))
                    newSeriesLanguage = code;
            }
            GUILayout.EndScrollView();
            GUILayout.Space(15);
            GUILayout.Label(Loc.T("Series name:"), labelStyle);
            string beforeName = newProjectName;
            // The text field itself stops input at 40 characters.
            newProjectName = GUILayout.TextField(newProjectName, MaxSeriesNameLength,
                textFieldStyle, GUILayout.Height(82));
            if (newProjectName != beforeName)
            {
                string trimmed = newProjectName.Trim();
                projectNameExists = !string.IsNullOrWhiteSpace(trimmed)
                    && System.IO.Directory.Exists(System.IO.Path.Combine(ProjectFolderManager.YourStoriesPath, trimmed));
            }
            if (projectNameExists)
            {
                GUILayout.Space(5);
                GUILayout.Label(Loc.F("You already have a series called {0}", newProjectName.Trim()), warningStyle);
            }
            GUILayout.FlexibleSpace();
            // Whitespace-only names or languages keep Create disabled. Creation proceeds even when
            // the name already exists, with only the warning shown.
            bool canCreate = !string.IsNullOrWhiteSpace(newProjectName)
                          && !string.IsNullOrWhiteSpace(newSeriesLanguage);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("Back"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(195)))
            {
                currentScreen = Screen.Main;
            }
            GUILayout.FlexibleSpace();
            // GUI.enabled is reset straight after the button, so Back and later controls stay
            // clickable.
            GUI.enabled = canCreate;
            bool clicked = GUILayout.Button(Loc.T("Create"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(195));
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if ((enterPressed || clicked) && canCreate)
            {
                // Both values are trimmed before use, so the folder name matches the one the
                // existence check tested.
                CreateAndLaunchProject(newProjectName.Trim(), newSeriesLanguage.Trim());
            }
        }

        private void DrawLoadExistingScreen()
        {
            // Re-scan the project folders once a second, so a project copied in
            // while this screen is open shows up without backing out and reopening.
            if (Event.current.type == EventType.Layout
                && Time.realtimeSinceStartupAsDouble - lastListRefresh > LIST_REFRESH_SECONDS)
                RefreshProjectLists();
            GUILayout.Label(Loc.T("Load an existing series"), headerStyle);
            GUILayout.Space(10);

            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.ExpandHeight(true));

            GUILayout.Label(Loc.T("Your Stories"), sectionHeaderStyle);
            if (yoursList == null || yoursList.Length == 0)
            {
                GUILayout.Label(Loc.T("Nothing here yet."), italicStyle);
            }
            else
            {
                foreach (var project in yoursList)
                {
                    // A row matches only when both name and root match, because the same name can
                    // exist under both roots.
                    var rowStyle = project == selectedProject && selectedRoot == ProjectFolderManager.ProjectRoot.Yours
                        ? fileSelectedStyle : fileStyle;
                    if (GUILayout.Button(project, rowStyle, GUILayout.ExpandWidth(true)))
                        OnRowClicked(project, ProjectFolderManager.ProjectRoot.Yours);
                }
            }

            GUILayout.Space(20);

            GUILayout.Label(Loc.T("Other People's Stories"), sectionHeaderStyle);
            if (importedList == null || importedList.Length == 0)
            {
                GUILayout.Label(Loc.T("Nothing imported yet."), italicStyle);
            }
            else
            {
                foreach (var project in importedList)
                {
                    var rowStyle = project == selectedProject && selectedRoot == ProjectFolderManager.ProjectRoot.Imported
                        ? fileSelectedStyle : fileStyle;
                    if (GUILayout.Button(project, rowStyle, GUILayout.ExpandWidth(true)))
                        OnRowClicked(project, ProjectFolderManager.ProjectRoot.Imported);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("Back"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(195)))
            {
                currentScreen = Screen.Main;
            }
            GUILayout.FlexibleSpace();
            // This disabled state covers both Delete and Load. Neither acts without a selection.
            GUI.enabled = !string.IsNullOrEmpty(selectedProject);
            if (GUILayout.Button(Loc.T("Delete"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(195)))
            {
                deleteTarget = selectedProject;
                deleteTargetRoot = selectedRoot;
                deleteTypedWord = "";
                deleteError = null;
                // Focus can only be given once the named field exists, which is on the confirm
                // screen's Repaint.
                deleteFocusPending = true; // focus is applied on the confirm screen's next repaint
                currentScreen = Screen.ConfirmDelete;
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Loc.T("Load"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(195)))
            {
                // A failed load leaves the menu open on this screen. The error only goes to the
                // log.
                LoadAndLaunchProject(selectedProject, selectedRoot);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        private void DrawConfirmDeleteScreen()
        {
            InitErrorStyles();
            GUILayout.Label(Loc.T("Delete a series"), headerStyle);
            GUILayout.Space(20);
            GUILayout.Label(Loc.F("Type \"delete\" to send {0} to your computer's recycle bin.",
                deleteTarget ?? ""), modalBodyStyle);
            GUILayout.Space(8);
            GUILayout.Label(Loc.T("It stays there until you empty it. A copy you have published online stays online."), italicStyle);
            GUILayout.Space(20);

            // Named so it can be focused on arrival: the typed word goes
            // straight into this field.
            GUI.SetNextControlName("DeleteWord");
            deleteTypedWord = GUILayout.TextField(deleteTypedWord, MaxSeriesNameLength,
                textFieldStyle, GUILayout.Height(60));
            // Focus is requested once, on the first Repaint after arrival, so the writer can click
            // away afterwards.
            if (deleteFocusPending && Event.current.type == EventType.Repaint)
            {
                deleteFocusPending = false;
                GUI.FocusControl("DeleteWord");
            }
            string typed = deleteTypedWord.Trim();
            // The typed word is translated ("delete" in the editor's language);
            // an English "delete" is still accepted so muscle memory keeps working.
            bool valid = string.Equals(typed, Loc.T("delete"), StringComparison.OrdinalIgnoreCase)
                      || string.Equals(typed, "delete", StringComparison.OrdinalIgnoreCase);
            bool enterPressed = Event.current.type == EventType.KeyDown &&
                                (Event.current.keyCode == KeyCode.Return ||
                                 Event.current.keyCode == KeyCode.KeypadEnter);
            // Enter is consumed only when it will delete. Otherwise it reaches the text field as
            // normal.
            if (enterPressed && valid) Event.current.Use();

            if (!string.IsNullOrEmpty(deleteError))
            {
                GUILayout.Space(10);
                GUILayout.Label(deleteError, warningStyle);
            }
            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("Never mind"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(260)))
            {
                // Backing out forgets the target and typed word, so the next delete starts empty.
                deleteTarget = null;
                deleteTypedWord = "";
                deleteError = null;
                currentScreen = Screen.LoadExisting;
            }
            GUILayout.FlexibleSpace();
            GUI.enabled = valid;
            bool confirm = GUILayout.Button(Loc.T("Delete"), buttonStyle,
                GUILayout.Height(68), GUILayout.Width(260));
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // The delete itself never runs in the middle of drawing this screen;
            // it runs at the top of the next Layout pass instead.
            if ((confirm || enterPressed) && valid) deletePending = true;
        }

        private void PerformDelete()
        {
            string name = deleteTarget;
            var root = deleteTargetRoot;
            // With no target there is nothing to delete, and the writer is returned to the list.
            if (string.IsNullOrEmpty(name)) { currentScreen = Screen.LoadExisting; return; }

            // Bin, not removed: the series stays recoverable until the user
            // empties the bin. Failure is shown here and changes nothing.
            if (!SeriesFiles.SendToBin(name, root, out string error))
                { deleteError = error; return; }

            // Same toast the rest of the app uses for "it's gone" — never a modal OK.
            ZipShareToast.ShowSuccess(Loc.F("{0} is in your bin.", name));

            deleteTarget = null;
            deleteTypedWord = "";
            deleteError = null;
            // The selection is dropped before the refresh, since the deleted row no longer exists.
            selectedProject = null;
            RefreshProjectLists();
            currentScreen = Screen.LoadExisting;
        }

        // Re-reads both project folders and drops a now-missing selection. Shared
        // by the delete action and the once-a-second folder watcher.
        private void RefreshProjectLists()
        {
            // The time is stamped first, so a refresh caused by a delete or focus change also
            // pushes back the periodic one.
            lastListRefresh = Time.realtimeSinceStartupAsDouble;
            var lists = ProjectFolderManager.GetProjectList();
            yoursList = lists.Item1;
            importedList = lists.Item2;

            // A selection that no longer exists in the list (e.g. the folder was
            // removed externally) would otherwise linger as a stale highlight.
            if (!string.IsNullOrEmpty(selectedProject))
            {
                var source = selectedRoot == ProjectFolderManager.ProjectRoot.Yours ? yoursList : importedList;
                // A missing list counts as empty, so the selection is dropped instead of the
                // lookup failing.
                if (source == null) source = new string[0];
                if (System.Array.IndexOf(source, selectedProject) < 0)
                    selectedProject = null;
            }
        }

        // Picks up external folder changes when the window regains focus while
        // the project list or the delete confirmation is shown.
        private void OnApplicationFocus(bool hasFocus)
        {
            // The lists are re-read only on gaining focus, only while visible, and only on the two
            // screens that show them.
            if (!hasFocus) return;
            if (!IsActive) return;
            if (currentScreen == Screen.LoadExisting || currentScreen == Screen.ConfirmDelete)
                RefreshProjectLists();
        }

        // Public entry for any tool that wants to reopen a specific project
        // without going through the launcher UI.
        public void ReopenProject(string projectName, ProjectFolderManager.ProjectRoot root)
        {
            LoadAndLaunchProject(projectName, root);
        }

        private void OnRowClicked(string project, ProjectFolderManager.ProjectRoot root)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // A double click needs the same name, the same root and less than 0.45 s between
            // clicks. Example: clicks at 10.00 and 10.30 open the project.
            bool isDouble = project == selectedProject && root == selectedRoot
                            && (now - lastRowClickTime) < DOUBLE_CLICK_S;
            selectedProject = project;
            selectedRoot    = root;
            // The time is recorded on every click, so a third fast click also counts as a double
            // click.
            lastRowClickTime = now;

            if (isDouble)
                LoadAndLaunchProject(project, root);
        }

        private void CreateAndLaunchProject(string projectName, string rawLanguage)
        {
            Debug.Log($"[ProjectLaunchUI] Creating series: {projectName}");

            // Canonicalize the language at creation; an unknown value is kept as typed.
            if (!LanguageCodes.TryCanonical(rawLanguage, out string language))
            {
                Debug.LogWarning($"[ProjectLaunchUI] Unknown language '{rawLanguage}' — " +
                                 "preserving as-is. Voice + Language overhaul will need this canonicalized eventually.");
                language = rawLanguage;
            }

            // The order matters: folders first, then chapters, then the registry at the new banks
            // path. The starting element needs all three.
            ProjectFolderManager.InitializeProject(null, projectName, ProjectFolderManager.ProjectRoot.Yours);
            ChapterFolderManager.InitializeForProject();
            StoryRegistry.Instance.InitializeNew(ProjectFolderManager.BanksPath, projectName, language);

            var element = StoryRegistry.Instance.CreateElementAt(ElementType.Beginning,
                Vector2.zero, null, null);
            if (element != null)
            {
                // The Beginning element gets a sheet id derived from its own id.
                element.sheetId = "sheet_" + element.id;
                var begBd = Data.Banks.BankManager.Instance?.Beginnings.Get(element.id);
                // The name is set only when the bank manager and the bank entry both exist.
                if (begBd != null)
                {
                    begBd.name = "series beginning";
                    Data.Banks.BankManager.Instance.Beginnings.Update(begBd);
                }
            }
            Core.CameraController.Instance?.ApplyDefaultOrientation();
            CardManager.Instance?.RebuildVisuals();
            // The project is marked loaded and the menu closed before connections, bubbles and the
            // writer view are computed. Create and Load do these steps in the same order.
            _projectLoaded = true;
            IsActive = false;
            Flow.ConnectionRenderer.Instance?.ComputeConnectionsNow();
            Flow.BubbleManager.Instance?.RecomputeBubbles();
            Flow.WriterViewMode.Instance?.Enter(true);
            Debug.Log($"[ProjectLaunchUI] Series created and loaded: {projectName} (language: {language})");
        }

        private void LoadAndLaunchProject(string projectName, ProjectFolderManager.ProjectRoot root)
        {
            Debug.Log($"[ProjectLaunchUI] Loading project: {projectName} (root: {root})");
            // Back up the project on load, except when it was auto-loaded through PT_DRIVE_PROJECT.
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PT_DRIVE_PROJECT")))
                ProjectBackup.CreateOnLoad(projectName, root);
            if (ProjectFolderManager.LoadProject(projectName, root))
            {
                // Quiz stashes from the previous project are cleared before the new project's
                // visuals are rebuilt.
                QuizRunner.Instance?.ClearAllStashes();
                ChapterFolderManager.InitializeForProject();
                Core.CameraController.Instance?.ApplyDefaultOrientation();
                CardManager.Instance?.RebuildVisuals();
                Flow.LayoutMakerViewMode.Instance?.ForgetBoard(); // a newly loaded project gets a fresh board
                WriterViewMode.EnforceSheetMarkersAllSheets();
                Flow.RiderSeating.Reconcile();
                _projectLoaded = true;
                IsActive = false;
                Flow.ConnectionRenderer.Instance?.ComputeConnectionsNow();
                Flow.BubbleManager.Instance?.RecomputeBubbles();
                Flow.WriterViewMode.Instance?.Enter(true);
                Debug.Log($"[ProjectLaunchUI] Project loaded: {projectName}");
                return;
            }
            // On failure the load state and the menu are left untouched, and only a log entry is
            // written.
            Debug.LogError($"[ProjectLaunchUI] Failed to load project: {projectName}");
        }

        private void OnDestroy()
        {
            // These textures are created in this class and are released when it is destroyed.
            if (windowBackground != null) Destroy(windowBackground);
            if (buttonBackground != null) Destroy(buttonBackground);
            if (buttonHoverBackground != null) Destroy(buttonHoverBackground);
            if (fileBackground != null) Destroy(fileBackground);
            if (fileSelectedBackground != null) Destroy(fileSelectedBackground);
            if (errorButtonBackground != null) Destroy(errorButtonBackground);
        }

    }
}
