using System;
using System.Collections.Generic;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Undo;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// The Writer view's state: its constants, fields, persona properties, art, nested helper
    /// types and the enter/exit lifecycle. The other pieces of the class build and drive it.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        // ───────────────────────── CONSTANTS ─────────────────────────

        // Blackboard card geometry (content units). The name tag is 0.82 of the card width.
        private const float BLACKBOARD_CARD_W = 240f;
        private const float BLACKBOARD_ARROW_HEAD = 15f;
        private const float BLACKBOARD_POKE_LEN = 42f;
        private const float BLACKBOARD_EXIT_ROW_H = 32f;
        /// <summary>Half a card: where arrow tips leave a card and how wide a card's hit box is.</summary>
        private const float FORK_TAB_ROOM = 120f;
        private const float DELETE_W = 92f;
        private const float ARROW_HOVER_SCALE = 1.40f;
        private const float DELETE_HOVER_SCALE = 1.18f;
        /// <summary>Glide speed of a board pan, in content units per second.</summary>
        private const float BLACKBOARD_PAN_SPEED = 1800f;
        private const float BLACKBOARD_PAN_MAX_S = 1.2f;
        /// <summary>How long a carried unit must hover a card before that sheet springs open.</summary>
        private const float BLACKBOARD_SPRING_S = 0.8f;
        private const float BLACKBOARD_SPRING_FLASH_S = 0.1f;
        /// <summary>Air kept between blackboard cards; also the paper left below a receipt.</summary>
        private const float BLACKBOARD_REPEL_BUFFER = 24f;
        /// <summary>Cards glide to a new layout over this many seconds.</summary>
        private const float BLACKBOARD_GLIDE_S = 1.5f;
        /// <summary>The longest step a glide takes in one frame, so a slow frame can't jump it.</summary>
        private const float GLIDE_MAX_STEP = 1f / 30f;
        private const float DRAG_HINT_BEAT = 1.1f;
        private const float MIN_ARROW_SPAN_SQR = 0.0001f;
        private const float SEAT_TOL = 0.001f;

        // The page: a 720×1200 stage in page pixels (x right, y down from the top).
        private const float STACK_W = 720f;
        private const float STACK_H = 1200f;
        private const float STACK_X_OFFSET = 64f;
        /// <summary>The page sits in the desk's right-hand well, this far right of the strip position.</summary>
        private const float PAGE_WELL_X = 394f;
        private const float ZOOM_BTN_SIZE = 52f;
        private const int GRID_ROWS = 20;
        private const int GRID_COLS = 12;
        private const int PAGE_TEXT_WIDTH_COLS = 10;
        private const float BODY_FONT = 34f;
        private const float CHOICE_ADD_FONT = 26f;
        private const float CLIPPING_WIDTH_PX = 560f;
        private const float RECEIPT_WIDTH_PX = 420f;
        private const float CARET_WIDTH_PX = 560f;
        private const float DEBUG_LINE_PX = 6f;
        private const float CROWN_HIT_PX = 48f;
        // The six jars end 200 above the bottom edge. The bin, centred under them with its bottom 259.2
        // below that edge, stays under the last jar and right of the page, so it takes no click of theirs.
        private const float JAR_BUTTON_H = 120f;
        private const float JAR_SLOT_H = 136f;
        private const float BIN_W = 325f;
        private const float BIN_H = 440f;
        private const float BIN_CONTENT_SCALE = 0.3f;
        private const float NEW_SHEET_SPAWN_DX = 64f;
        /// <summary>The deck card height when a case has none of its own.</summary>
        private const float CASE_CARD_H = 360f;
        private const float CASE_CARD_MIN_H = 200f;
        private const float CASE_CARD_MAX_H = 1000f;

        // Where the text sits inside the bubble sprite, as fractions of the sprite.
        private const float BUBBLE_IN_L = 0.11f;
        private const float BUBBLE_IN_T = 0.14f;
        private const float BUBBLE_IN_H = 0.66f;
        private const float BUBBLE_IN_W = 1f - BUBBLE_IN_L - 0.134f;

        private const float FADE_DURATION = 0.25f;
        private const float CARET_PULSE_SPEED = 4f;
        private const float CARET_PULSE_DEPTH = 0.2f;
        private const float DESK_GRADIENT_ALPHA = 0.28f;
        private const float PAN_KEY_SPEED_PX = 900f;
        /// <summary>Below the embedded layout maker (120), the chapters popup (135) and the crown cursor (990).</summary>
        private const int SORTING_ORDER = 115;

        /// <summary>The blackboard's explicit "no sheet": distinct from null, which means no pick.</summary>
        private const string NO_SHEET_SELECTED = "\u0000none";
        /// <summary>Span ids with this prefix stand for a dialogue's speaker tag, not its line.</summary>
        private const string SPEAKER_SPAN = "speaker:";
        private const float WRITER_ELEMENT_FLOW_GAP = 1f;

        // Reading order in flow units: one step between units read in turn, the slack under
        // which two units count as tied, and how far past the page a cut unit reads.
        private const float RouteTimeUnit = 0.1f;
        private const float RouteTimeMargin = 0.001f;
        private const float DropExceedsMargin = 1f;

        // The page box in page pixels.
        private const float PageBoxLeft = 0f;
        private const float PageBoxRight = STACK_W;
        private const float PageBoxTop = 0f;
        private const float PageBoxBottom = GRID_ROWS * 60f;

        /// <summary>The jars on the shelf: what each creates, its paper and its size.</summary>
        private static readonly (ElementType type, string paper, float scale)[] JARS =
        {
            (ElementType.Dialogue, "JarDialogue", 1f),
            (ElementType.Description, "JarDescription", 1f),
            (ElementType.Action, "JarAction", 1f),
            (ElementType.Choice, "JarChoice", 1f),
            (ElementType.Risk, "JarRisk", 1f),
            (ElementType.Evaluate, "JarEvaluate", 1f),
        };

        private static readonly WhatsNextOption[] WHATS_NEXT_OPTIONS =
        {
            new WhatsNextOption { Type = ElementType.Dialogue, Label = "Someone speaks" },
            new WhatsNextOption { Type = ElementType.Description, Label = "Describe the scene" },
            new WhatsNextOption { Type = ElementType.Action, Label = "Track a value" },
            new WhatsNextOption { Type = ElementType.Choice, Label = "The reader chooses" },
            new WhatsNextOption { Type = ElementType.Turn, Label = "Turn the page" },
        };

        // ───────────────────────── STATE ─────────────────────────

        public static WriterViewMode Instance { get; private set; }
        /// <summary>True while the Writer view is shown: the world behind it does not react.</summary>
        public static bool WorldAsleep { get; private set; }

        public bool IsActive { get; private set; }
        public Persona ActivePersona { get; private set; } = Persona.Writer;
        public bool IsIllustrator => ActivePersona == Persona.Illustrator;
        public bool IsVoiceActor => ActivePersona == Persona.VoiceActor;
        public bool IsEditingText => _editingElementId != null || IsInputFieldFocused();
        public bool ChaptersBoardUp => _chaptersBoardUp;
        /// <summary>The sheet on the page, else the blackboard's current sheet.</summary>
        public string CurrentSheetId => _renderBubble != null ? _renderBubble.syntheticSheetId : _blackboardCurrentSheetId;

        // Chrome.
        private Canvas _canvas;
        private CanvasGroup _canvasGroup;
        private GameObject _writerBackdrop, _leftTray, _feedbackCorner;
        private RectTransform _filmstrip;
        private TextMeshProUGUI _playLabel;
        private readonly List<RectTransform> _zoomBtnRects = new List<RectTransform>();
        private float _zoomHoldDir;
        private ChaptersBoard _chaptersBoard;
        private bool _chaptersBoardUp;
        private RectTransform _chaptersBtnRect;
        private string _chaptersSelection;
        private string _enteredProject;

        // Build state.
        private float _pan, _maxPan, _pageScreenWidth;
        private bool _dragging;
        private Vector3 _dragLastMouse, _dragDownMouse;
        private bool _building, _buildingForReconcile, _rebuildAfterReconcile, _reconcileBreakerTripped;
        // The registry changed since the last build (a CSV edited outside, say): HandleInput
        // redraws once nothing is held.
        private bool _registryChanged;
        private void MarkRegistryChanged() => _registryChanged = true;
        // A rebuild destroys the blackboard and its drag and edit state (see ClearFilmstrip).
        private bool NothingHeld => _draggingElementId == null && _editingElementId == null
            && _blackboardCardDrag == null && _blackboardDragHandle == null;
        private int _reconcileRebuilds;
        private Bubble _renderBubble;
        private RectTransform _stage, _pageStage;
        private string _lastSheetRestoredFor, _authoringCaseId, _lastOrderSignature;
        private static float _gridFontSize;

        // Units on the page, keyed by element id. Visual and tape boxes are unit-local, y down.
        private readonly Dictionary<string, RectTransform> _unitRT = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, Rect> _unitVisual = new Dictionary<string, Rect>();
        private readonly Dictionary<string, Rect> _unitTapeBox = new Dictionary<string, Rect>();
        private readonly Dictionary<string, GameObject> _unitTape = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, TextMeshProUGUI> _unitOrderLabel = new Dictionary<string, TextMeshProUGUI>();
        private readonly Dictionary<string, List<RectTransform>> _deckCards = new Dictionary<string, List<RectTransform>>();
        private readonly HashSet<string> _deckAnimating = new HashSet<string>();
        private readonly HashSet<string> _deckPendingAdvance = new HashSet<string>();
        private readonly Dictionary<string, float> _writerZ = new Dictionary<string, float>();
        private readonly Dictionary<string, int> _forkBranchSel = new Dictionary<string, int>();
        /// <summary>The z a unit had before a drag bumped it, so the bump can be let go.</summary>
        private readonly Dictionary<string, float> _bumpedFromZ = new Dictionary<string, float>();
        private string _draggingElementId, _editingElementId;
        private WriterDraggable _dragCarry;
        private readonly List<GameObject> _silhouettes = new List<GameObject>();

        // The cover over what lies past a turning case.
        private RectTransform _turnCover;
        private CanvasGroup _coverGroup;
        private Coroutine _coverAnim;
        private float _coverAlpha;
        private float _coverTopPx = float.PositiveInfinity, _coverBottomPx;

        // Caret and placement.
        private Caret? _activeCaret;
        private Image _activeCaretImage;
        private RectTransform _activeCaretRt;
        private ElementType? _armedType;
        private GameObject _whatsNextMenu;
        private float _pendingWriterLeft;
        private string _pendingPlacementId;
        private bool _pendingIsMove;
        private List<string> _pendingForkExtras = new List<string>();
        private RectTransform _placementPreview;
        private float _placementCenterX = -1f;
        private GameObject _placementOverlay;

        // Key-event (crown) pick.
        private string _crownCaseId, _crownReturnSheet;
        private Action<string> _crownOnPicked;
        private Action _crownDone;
        private GameObject _crownOverlay, _crownCursor;
        private readonly HashSet<string> _crownedIds = new HashSet<string>();

        // The recycle bin: newest last, with where each item lived.
        private RectTransform _binRoot, _binContentRt, _binUnitRt;
        private List<string> _recycled = new List<string>();
        private Dictionary<string, Vector2> _recycledHome = new Dictionary<string, Vector2>();

        // Voice actor.
        private VoiceTheater _voiceTheater;
        private VoiceBooth _voiceBooth;
        private string _voiceStoryKey;

        // Blackboard objects.
        private GameObject _blackboardFrame, _blackboardDragVisual;
        private RectTransform _blackboardViewport, _blackboardContent, _blackboardArrowLayer;
        private RawImage _blackboardParchment;
        private readonly PanZoomGestures.Navigation _blackboardNav = new PanZoomGestures.Navigation { MinZoom = 0.3f, MaxZoom = 2.5f };
        private PanZoomGestures _blackboardGestures;

        // Blackboard state.
        private List<SheetNode> _blackboardNodes;
        private string _blackboardCurrentSheetId, _blackboardSheetOverride;
        private readonly List<BlackboardHandle> _blackboardHandles = new List<BlackboardHandle>();
        private BlackboardHandle _blackboardDragHandle;
        private Vector2 _blackboardHandleGrab;
        private SheetNode _blackboardCardDrag;
        private Vector2 _blackboardCardGrabOffset, _blackboardDownScreen, _blackboardDragLastLocal;
        private bool _blackboardDragging, _blackboardMidPanning, _blackboardPanReported, _blackboardSpringFlashing;
        private bool _blackboardHandleMoved;

        // Per-card maps, keyed by sheet (exit rows and arrows by exit key).
        private readonly Dictionary<string, RectTransform> _blackboardCardRT = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, RectTransform> _blackboardDeleteRT = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, RectTransform> _blackboardExitRow = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, RectTransform> _blackboardArrowRoot = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, RectTransform> _blackboardArrowHead = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, Image> _blackboardCardFill = new Dictionary<string, Image>();
        private readonly Dictionary<string, Color> _blackboardCardFillBase = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _blackboardCardBodyH = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _blackboardTagW = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _blackboardExitRowY = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _blackboardZoneAlpha = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _arrowHoverT = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _deleteHoverT = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _blackboardCardBorn = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _blackboardCardGone = new Dictionary<string, float>();
        private readonly Dictionary<string, List<ProseRun>> _blackboardProse = new Dictionary<string, List<ProseRun>>();
        private readonly Dictionary<string, List<(float, float, string)>> _blackboardCaseBands = new Dictionary<string, List<(float, float, string)>>();
        private readonly Dictionary<string, List<(float, float, string)>> _blackboardEndingBands = new Dictionary<string, List<(float, float, string)>>();
        private readonly Dictionary<string, Rect> _blackboardZoneRects = new Dictionary<string, Rect>();
        private readonly Dictionary<string, CanvasGroup> _blackboardZoneGroups = new Dictionary<string, CanvasGroup>();
        private readonly Dictionary<string, Image> _blackboardZoneFills = new Dictionary<string, Image>();
        private readonly HashSet<string> _blackboardDismissible = new HashSet<string>();
        private readonly HashSet<string> _blackboardShownSheets = new HashSet<string>();
        private readonly List<string> _blackboardFadeScratch = new List<string>();
        private readonly Dictionary<string, Vector2> _blackboardCardTargetPos = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> _blackboardCardShownPos = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> _blackboardRepelVel = new Dictionary<string, Vector2>();
        /// <summary>Cards gliding to a new layout: seconds into the glide, with where each began.</summary>
        private readonly Dictionary<string, float> _blackboardGlide = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector2> _blackboardGlideFrom = new Dictionary<string, Vector2>();

        // Hover, pan glide and click pairing.
        private string _blackboardHoverSheetId;
        private float _blackboardHoverSince;
        private Vector2? _blackboardPanTarget;
        private Vector2 _blackboardPanFrom, _blackboardPanOffset;
        private float _blackboardPanElapsed, _blackboardPanDuration;
        private string _blackboardPanSheet;
        private string _blackboardTagClickSheet, _blackboardProseClickSheet;
        private float _blackboardTagClickTime, _blackboardProseClickTime;
        private string _dragHintKey;
        private float _dragHintAlpha, _dragHintBeat;
        private RectTransform _dragHintArrow;
        private CanvasGroup _dragHintGroup;
        private readonly List<RaycastResult> _pointerRaycastScratch = new List<RaycastResult>();

        // Timing of a new sheet, logged as [Mint].
        private bool _mintWatch;
        private float _mintWatchStart, _mintWatchWorstDt, _mintWatchFirstDt, _mintWatchFirstStep;
        private int _mintWatchFrames;
        private Vector2 _mintWatchPanFrom;
        private long _mintCheckMs, _mintNotifyMs, _mintGraphMs, _mintBubbleMs, _mintFilmMs;

        private static Sprite _handleDiscSprite;
        private static Material _inkMultiplyMat;

        /// <summary>The blackboard's pan and zoom gestures, driving <see cref="_blackboardNav"/>.</summary>
        private PanZoomGestures BlackboardGestures =>
            _blackboardGestures ??= new PanZoomGestures(_blackboardNav) { PanVerb = "pan the blackboard", OnChanged = ApplyBlackboardNav };

        // ───────────────────────── ART ─────────────────────────
        // Loaded from Resources/Writer once and kept; a missing file reads as null.

        private static readonly Dictionary<string, UnityEngine.Object> _art = new Dictionary<string, UnityEngine.Object>();

        private static T Art<T>(string name) where T : UnityEngine.Object
        {
            if (_art.TryGetValue(name, out UnityEngine.Object o) && o != null) return o as T;
            T loaded = Resources.Load<T>("Writer/" + name);
            _art[name] = loaded;
            return loaded;
        }

        private static Sprite TableSprite => Art<Sprite>("Table");
        private static Sprite FrameSprite => WriterArt.Frame;
        private static Texture2D ParchmentTex => WriterArt.Parchment;
        private static Texture2D DeskGradientTex => Art<Texture2D>("DeskGradient");
        private static Texture2D DeskVignetteTex => Art<Texture2D>("DeskVignette");
        private static Sprite BinLowerSprite => Art<Sprite>("BinLower");
        private static Sprite BinUpperSprite => Art<Sprite>("BinUpper");
        private static Sprite IndexCardBackSprite => Art<Sprite>("IndexCardBack");
        private static Sprite LineHighlightSprite => Art<Sprite>("LineHighlight");
        private static Sprite DialogueBubbleSprite => Art<Sprite>("DialogueBubble");
        private static Sprite TapeSprite => Art<Sprite>("Tape");
        private static Sprite ScribbleSprite => Art<Sprite>("Scribble");
        private static Sprite PencilCircleSprite => Art<Sprite>("PencilCircle");
        private static Sprite CrownSprite => Art<Sprite>("Crown");
        private static Texture2D NewspaperTexture => Art<Texture2D>("Newspaper");
        /// <summary>The full-height card photo a resized card face is cropped from.</summary>
        private static Sprite ResizeBaseCardSprite => Art<Sprite>("IndexCard");

        /// <summary>The index card front. One photo serves every row count; the face is cropped to fit.</summary>
        private static Sprite IndexCardSprite(int rows) => Art<Sprite>("IndexCard");

        /// <summary>A jar's paper label on the shelf.</summary>
        private static Sprite LoadPaper(string paper) => string.IsNullOrEmpty(paper) ? null : Art<Sprite>("Papers/" + paper);

        // ───────────────────────── LIFECYCLE ─────────────────────────

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            if (StoryRegistry.Instance != null) StoryRegistry.Instance.OnRegistryChanged -= MarkRegistryChanged;
            if (IsActive) WorldAsleep = false;
        }

        /// <summary>
        /// Shows the view and builds the blackboard and the page. Called again while active (a
        /// project was loaded), it rebuilds for the story now open.
        /// </summary>
        public void Enter(bool skipEntryAnimation)
        {
            BuildCanvas();
            string project = ProjectFolderManager.CurrentProjectPath ?? "";
            if (project != _enteredProject)
            {
                // Another story: what the view remembered belongs to the last one.
                _enteredProject = project;
                ForgetStoryState();
            }
            bool wasActive = IsActive;
            _canvas.gameObject.SetActive(true);
            IsActive = true;
            WorldAsleep = true;
            if (!wasActive) PulseLedger.Note("enter writer view");
            SyncVoiceStory(false);
            if (StoryRegistry.Instance != null)
            {
                StoryRegistry.Instance.OnRegistryChanged -= MarkRegistryChanged;
                StoryRegistry.Instance.OnRegistryChanged += MarkRegistryChanged;
            }
            BuildFilmstrip();
            if (skipEntryAnimation || wasActive)
            {
                _canvasGroup.alpha = 1f;
            }
            else
            {
                _canvasGroup.alpha = 0f;
                StartCoroutine(FadeCanvasGroup(_canvasGroup, 1f));
            }
            if (IsIllustrator) LayoutMakerViewMode.Instance?.EnterEmbedded(_blackboardCurrentSheetId);
            Debug.Log($"[WriterView] Entered (sheet {CurrentSheetId ?? "none"}, persona {ActivePersona})");
        }

        /// <summary>Hides the view, unwinding every gesture and edit in flight first.</summary>
        public void Exit()
        {
            if (!IsActive) return;
            if (_crownCaseId != null) EndKeyEventPick(null);
            if (_editingElementId != null) CancelInlineEdit();
            CancelPendingPlacement(false);
            ClearActiveCaret();
            _armedType = null;
            _draggingElementId = null;
            _dragCarry = null;
            _blackboardDragHandle = null;
            _blackboardHandleMoved = false;
            _blackboardCardDrag = null;
            if (IsIllustrator) LayoutMakerViewMode.Instance?.Exit();
            _voiceBooth?.StopPlayback();
            ListenManagerPanel.StopPreview();
            // Each entry starts as the writer; the personas are a lens on one visit.
            ActivePersona = Persona.Writer;
            ClearFilmstrip();
            if (StoryRegistry.Instance != null) StoryRegistry.Instance.OnRegistryChanged -= MarkRegistryChanged;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            IsActive = false;
            WorldAsleep = false;
            PulseLedger.Note("exit writer view");
            Debug.Log("[WriterView] Exited");
        }

        private void ForgetStoryState()
        {
            _blackboardSheetOverride = null;
            _blackboardCurrentSheetId = null;
            _renderBubble = null;
            _recycled.Clear();
            _recycledHome.Clear();
            _forkBranchSel.Clear();
            _writerZ.Clear();
            _blackboardCardTargetPos.Clear();
            _blackboardCardShownPos.Clear();
            _blackboardGlide.Clear();
            _blackboardGlideFrom.Clear();
            _blackboardShownSheets.Clear();
            _blackboardCardBorn.Clear();
            _blackboardCardGone.Clear();
            _blackboardPanTarget = null;
            // Zero pan at zoom 1 lets the first board place itself for reading.
            _blackboardNav.Pan = Vector2.zero;
            _blackboardNav.Zoom = 1f;
            _lastOrderSignature = null;
            _chaptersBoardUp = false;
        }

        // ───────────────────────── UNDO ─────────────────────────

        /// <summary>The view state an undo step carries besides the banks.</summary>
        public WriterUiState CaptureUndoUiState()
        {
            return new WriterUiState
            {
                BlackboardSheetOverride = _blackboardSheetOverride,
                Recycled = new List<string>(_recycled),
                RecycledHome = new Dictionary<string, Vector2>(_recycledHome),
                ForkBranchSel = new Dictionary<string, int>(_forkBranchSel),
            };
        }

        public void RestoreUndoUiState(WriterUiState state)
        {
            if (state == null) return;
            _blackboardSheetOverride = state.BlackboardSheetOverride;
            _recycled = state.Recycled != null ? new List<string>(state.Recycled) : new List<string>();
            _recycledHome = state.RecycledHome != null ? new Dictionary<string, Vector2>(state.RecycledHome) : new Dictionary<string, Vector2>();
            _forkBranchSel.Clear();
            if (state.ForkBranchSel != null)
                foreach (var kv in state.ForkBranchSel) _forkBranchSel[kv.Key] = kv.Value;
        }

        public void RefreshRecycleBin() => RenderRecycleBinTop();

        // ───────────────────────── SHEET NAMES ─────────────────────────

        /// <summary>The sheet's own name, else "Sheet N" by reading order (N given, or looked up).</summary>
        public static string SheetTitleText(string sheetId, int sheetNum = 0)
        {
            string name = SheetOwnName(sheetId);
            if (name != null) return name;
            int n = sheetNum > 0 ? sheetNum : RouteNumbering.GetSheetIndex(sheetId);
            return n > 0 ? Loc.F("Sheet {0}", n) : Loc.T("New sheet");
        }

        /// <summary>The sheet's own name, or null when it has none. A name equal to the sheet's id is no name:
        /// new sheets are stored so.</summary>
        private static string SheetOwnName(string sheetId)
        {
            string name = StoryRegistry.Instance?.GetSheet(sheetId)?.name;
            return !string.IsNullOrWhiteSpace(name) && name != sheetId ? name.Trim() : null;
        }

        private static bool SheetIsNamed(string sheetId) => SheetOwnName(sheetId) != null;

        private static string SheetNumberOf(string sheetId) =>
            RouteNumbering.GetSheetNumber(sheetId) ?? SheetTitleText(sheetId);

        // ───────────────────────── NESTED TYPES ─────────────────────────

        private partial class LineTag
        {
            public string ElementId;
        }

        /// <summary>A grabbable arrow on the blackboard: its grab tip, its drawn end and where it leaves.</summary>
        private sealed class BlackboardHandle
        {
            public Vector2 tip, arrowEnd, fromPoint;
            public string departureTurnId, fromSheetId;
        }

        /// <summary>One block of a blackboard card, laid out top to bottom.</summary>
        private abstract class BlackboardBlock
        {
            public float h;
            public string caseId;
            public bool halfGapBefore;
        }

        private sealed class BlackboardTextBlock : BlackboardBlock
        {
            public string text;
            public Color ink;
            public bool rich, noTuck, breakBefore;
            /// <summary>(element id, start, end) over the raw text, so a click finds its element.</summary>
            public List<(string, int, int)> spans;
            public TextMeshProUGUI tmp;
        }

        private sealed class BlackboardExitBlock : BlackboardBlock
        {
            public SheetExit exit;
            public RectTransform rt;
            public float w;
        }

        private sealed class ProseRun
        {
            public TextMeshProUGUI tmp;
            public List<(string, int, int)> spans;
        }

        private struct WhatsNextOption
        {
            public ElementType Type;
            public string Label;
        }

        /// <summary>A left click on a graphic, handed to an action (with the screen point if wanted).</summary>
        private class ClickProxy : MonoBehaviour, IPointerClickHandler
        {
            public Action OnClick;
            public Action<Vector2> OnClickAt;
            /// <summary>When set, a release that ends a drag is not a click.</summary>
            public bool IgnoreDrags;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                if (IgnoreDrags && e.dragging) return;
                OnClick?.Invoke();
                OnClickAt?.Invoke(e.position);
            }
        }

        /// <summary>A ± zoom button: reports its direction while held and 0 once let go.</summary>
        private class ZoomHoldProxy : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public float dir;
            public Action<float> setHeld;
            public void OnPointerDown(PointerEventData e) => setHeld?.Invoke(dir);
            public void OnPointerUp(PointerEventData e) => setHeld?.Invoke(0f);
            public void OnPointerExit(PointerEventData e) => setHeld?.Invoke(0f);
            private void OnDisable() => setHeld?.Invoke(0f);
        }

        /// <summary>
        /// The header of a History Check card with two or more conditions: a click on a clause
        /// edits that condition, on the joining word flips all/any, anywhere else edits the case.
        /// </summary>
        private class EvaluateHeaderProxy : MonoBehaviour, IPointerClickHandler
        {
            public TextMeshProUGUI Text;
            public Action OnFlip;
            public Action<string> OnEditCondition;
            public Action OnEditCase;

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left || e.dragging) return;
                if (WriterViewMode.Instance != null && !WriterViewMode.Instance.CanOpenEditQuiz()) return;
                int link = Text != null ? TMP_TextUtilities.FindIntersectingLink(Text, e.position, null) : -1;
                string id = link >= 0 ? Text.textInfo.linkInfo[link].GetLinkID() : null;
                if (id == FLIP_LINK) OnFlip?.Invoke();
                else if (id != null && id.StartsWith(CONDITION_LINK, StringComparison.Ordinal))
                    OnEditCondition?.Invoke(id.Substring(CONDITION_LINK.Length));
                else OnEditCase?.Invoke();
            }
        }

        private const string FLIP_LINK = "flip";
        private const string CONDITION_LINK = "cond:";

        /// <summary>Marks a case card as a key event the crown pick can choose.</summary>
        private class CrownTarget : MonoBehaviour
        {
            public string Id;
        }
    }
}
