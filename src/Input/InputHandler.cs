using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Grid;
using MiroRo.Core;
using MiroRo.Flow;
using MiroRo.UI;
using MiroRo.UI.Quiz;

namespace MiroRo.Input
{
    public class InputHandler : MonoBehaviour
    {
        public static InputHandler Instance { get; private set; }
        private HashSet<string> selectedElementIds = new HashSet<string>();
        private string _lastSelectedElementId;

        private StoryRegistry registry;
        private CardManager cardManager;
        private CameraController cameraController;
        private Camera mainCamera;

        /// <summary>
        /// The element creator behaviour, exposed so other components can check
        /// and change its pending state.
        /// </summary>
        public ElementCreator ElementCreator => elementCreator;

        /// <summary>
        /// The set of currently-selected element ids.
        /// </summary>
        public HashSet<string> SelectedCardIds => selectedElementIds;

        /// <summary>
        /// The currently-pending element type, or null.
        /// </summary>
        public ElementType? PendingCardType => elementCreator?.PendingType;

        /// <summary>
        /// Active quiz element type, or null when no quiz is active.
        /// </summary>
        public ElementType? QuizElementType => elementCreator?.ActiveQuizType;

        /// <summary>
        /// An empty or null id clears the selection without moving the camera.
        /// </summary>
        public void SetSelection(string elementId)
        {
            selectedElementIds.Clear();
            if (!string.IsNullOrEmpty(elementId))
            {
                selectedElementIds.Add(elementId);
                // The last-selected id is kept for Enter and walk start, even after that element
                // leaves the selection.
                _lastSelectedElementId = elementId;
            }
            cardManager?.UpdateSelection(selectedElementIds, true);

            // If the layout maker is open, do NOT move the camera (its own
            // camera keeps framing). Otherwise nudge the camera so that the
            // selected element is in view.
            bool layoutActive = LayoutMakerViewMode.Instance != null
                && LayoutMakerViewMode.Instance.IsActive;
            if (!string.IsNullOrEmpty(elementId) && !layoutActive)
            {
                var el = StoryRegistry.Instance?.GetElement(elementId);
                if (el != null) CameraController.Instance?.EnsureVisible(el.position);
            }
        }
        
        public bool IsPendingTurn => turnController != null && turnController.IsPending;

        public bool IsAwaitingSecondTurnPin =>
            turnController != null && turnController.IsAwaitingSecondPin;

        // Mouse state passed to behaviours on MouseUp (single click vs drag)
        private Vector2 mouseDownWorldPos;
        private Vector2 mouseDownScreenPos;
        /// <summary>Captured at mouse-down for camera pan.</summary>
        private Vector2 mouseDownCameraPos;

        private const float PinchZoomMultiplier = 15f;
        private bool mouseDownOnBubble = false;
        private Flow.Bubble mouseDownBubble = null;

        /// <summary>
        /// A press+release within this many screen pixels counts as a click
        /// rather than a drag.
        /// </summary>
        private const float MicroDragThresholdPixels = 5f;

        // Double-click detection state: two clicks on the same element (or the
        // same bubble) within DoubleClickThreshold seconds.
        private float _lastClickTime;
        private string _lastClickElementId;
        private string _lastClickBubbleRootId;
        // Element (if any) hit by the press currently being released.
        private string _mouseDownClickedElementId;
        private const float DoubleClickThreshold = 0.3f;

        // Shift-click deselect state
        private string _shiftClickElementId = null;
        private bool _shiftClickWasSelected = false;

        // Post-drop Sheet naming
        /// <summary>
        /// Element id awaiting deferred Sheet naming quiz.
        /// Set when a Sheet is dropped; checked in Update after a short delay
        /// so the drop commit is fully processed first.
        /// </summary>
        private string _pendingSheetNamingElementId = null;
        private float _pendingSheetNamingTime;

        // One-shot auto-entry to the Writers' Room when the story opens.
        private bool _autoEnteredWriter = false;

        // Whether an editor owned input last frame. A quiz or text entry reads its keys before this
        // Update, so the Enter that has just closed it is still down here: it was theirs, not a hotkey.
        private bool _editorOwnedInput;

        // Shared infrastructure injected into behaviours on RefreshDependencies
        private TurnCreationController turnController;
        private MarqueeController marqueeController;
        private DragController dragController;
        private ElementCreator elementCreator;

        /// <summary>
        /// Edge-pan band thickness in screen pixels. A cursor within this band
        /// pans the camera toward that edge.
        /// </summary>
        private const float EdgePanBandPx = 14f;

        /// <summary>
        /// Slack around the story's bubble bounds, as a multiple of the card
        /// width, used for the camera's content fence.
        /// </summary>
        private const float FenceMarginCardWidths = 8f;

        private void Start()
        {
            // Instance is assigned in Start, not Awake, so callers that run earlier see null.
            Instance = this;
            registry = StoryRegistry.Instance;
            cardManager = CardManager.Instance;
            // Both lookups go through Camera.main. Without a main camera, the camera controller
            // stays null and camera features are skipped.
            cameraController = Camera.main?.GetComponent<CameraController>();
            mainCamera = Camera.main;

            // The helpers are built once here; later frames only refresh their dependencies.
            turnController = new TurnCreationController(registry, cardManager, mainCamera);
            marqueeController = new MarqueeController(registry, cardManager);
            dragController = new DragController(registry, cardManager);
            elementCreator = new ElementCreator(registry, cardManager, turnController);
        }

        private void Update()
        {
            // While the project launcher is up, the story editor is suspended.
            if (ProjectLaunchUI.Instance != null && ProjectLaunchUI.Instance.IsActive)
            {
                // While the launcher is up, Escape only resumes from the project menu. Every other
                // editor input is dropped.
                if (ProjectLaunchUI.Instance.IsInProjectMenu && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                    ProjectLaunchUI.Instance.ResumeProject();
                return;
            }

            // The Dev Pointer overlay owns input while it is armed.
            if (DevPointer.IsArmed) return;

            // Enter the Writers' Room once, as soon as the story has bubbles. The launch screen
            // entering it counts as that once, so leaving it later isn't undone here.
            if (WriterViewMode.Instance != null && WriterViewMode.Instance.IsActive) _autoEnteredWriter = true;
            if (!_autoEnteredWriter
                && WriterViewMode.Instance != null && !WriterViewMode.Instance.IsActive
                && BubbleManager.Instance != null && BubbleManager.Instance.GetAllBubbles().Count > 0)
            {
                _autoEnteredWriter = true;
                WriterViewMode.Instance.Enter(skipEntryAnimation: false);
                return;
            }

            // Wait for post-drop deferred actions (like sheet naming) to complete
            if (_pendingSheetNamingElementId != null
                && Time.unscaledTime < _pendingSheetNamingTime)
            {
                return;
            }

            // The toggles run before the undo and mode checks, so Escape and the number keys are
            // seen in every mode that gets this far.
            HandleUIToggle();

            // Undo/Redo hotkey handling (must be before UI input blocking)
            if (HandleUndoRedoHotkey())
            {
                // Undo/Redo consumed input, skip other processing
                return;
            }

            // If text input is active, allow only specific keys to pass through
            if (SimpleTextInput.Instance != null && SimpleTextInput.Instance.IsEditing)
            {
                HandleBubbleNavigation();
                HandleScrollInput();
                // Don't process element deletion, mouse interaction, or other input
                // while text is being edited
                return;
            }

            // Element preview panel is open: route hotkeys to the element creator
            // unless a sheet-naming step is active.
            if (ElementPreviewPanel.Instance != null && ElementPreviewPanel.Instance.IsOpen)
            {
                // While a sheet is being named, the creator hotkeys are held back so typing a name
                // does not arm placements. Scrolling still goes through.
                if (!ElementPreviewPanel.Instance.IsSheetNaming)
                {
                    if (registry == null) registry = StoryRegistry.Instance;
                    if (cardManager == null) cardManager = CardManager.Instance;
                    elementCreator?.RefreshDependencies(registry, cardManager);
                    elementCreator?.ProcessHotkeys();
                }
                HandleScrollInput();
                return;
            }

            // Story Walk dedicated input handler
            if (StoryWalkMode.Instance != null && StoryWalkMode.Instance.IsActive)
            {
                StoryWalkMode.Instance.HandleInput();
                return;
            }

            // Writers' Room handles its own input.
            if (WriterViewMode.Instance != null && WriterViewMode.Instance.IsActive)
            {
                WriterViewMode.Instance.HandleInput();

                // The embedded layout maker receives input while the illustrator
                // is active and no text is being edited.
                if (WriterViewMode.Instance.IsIllustrator
                    && !WriterViewMode.Instance.IsEditingText
                    && LayoutMakerViewMode.Instance != null
                    && LayoutMakerViewMode.Instance.IsEmbedded)
                {
                    LayoutMakerViewMode.Instance.HandleInput();
                }
                return;
            }

            // Layout Maker View takes precedence over normal editor input.
            if (LayoutMakerViewMode.Instance != null && LayoutMakerViewMode.Instance.IsActive)
            {
                HandleScrollInput();
                LayoutMakerViewMode.Instance.HandleInput();
                // A running quiz owns the rest of the input.
                if (UI.Quiz.QuizRunner.Instance?.IsActive ?? false) return;
                if (registry == null) registry = StoryRegistry.Instance;
                if (cardManager == null) cardManager = CardManager.Instance;
                if (mainCamera == null) mainCamera = Camera.main;
                turnController?.RefreshDependencies(registry, cardManager, mainCamera);
                marqueeController?.RefreshDependencies(registry, cardManager);
                dragController?.RefreshDependencies(registry, cardManager);
                elementCreator?.RefreshDependencies(registry, cardManager);
                // Without a registry, none of the fence, naming, placement, mouse or deletion
                // steps can run.
                if (registry == null) return;
                TickCameraFenceAndEdgePan();
                CheckPendingSheetNaming();
                elementCreator.TickQuizState();
                elementCreator.ProcessHotkeys();
                if (turnController.IsPending)
                    turnController.UpdateGhostBlock(
                        ScreenToWorldOnPlane(UnityEngine.Input.mousePosition));
                else if (elementCreator.HasAnyPending)
                    elementCreator.UpdateGhostBlock(
                        ScreenToWorldOnPlane(UnityEngine.Input.mousePosition));
                HandleMouseInteraction();
                HandleDeletion();
                return;
            }

            // A running quiz only lets scrolling through.
            if (UI.Quiz.QuizRunner.Instance?.IsActive ?? false)
            {
                HandleScrollInput();
                return;
            }

            // Re-resolve dependencies in case the singletons were recreated
            if (registry == null) registry = StoryRegistry.Instance;
            if (cardManager == null) cardManager = CardManager.Instance;
            if (mainCamera == null) mainCamera = Camera.main;
            turnController?.RefreshDependencies(registry, cardManager, mainCamera);
            marqueeController?.RefreshDependencies(registry, cardManager);
            dragController?.RefreshDependencies(registry, cardManager);
            elementCreator?.RefreshDependencies(registry, cardManager);

            if (registry == null)
            {
                return;
            }

            // Both helpers are created in Start. Until then, Update stops here.
            if (elementCreator == null || turnController == null) return;

            CheckPendingSheetNaming();
            TickCameraFenceAndEdgePan();
            HandleBubbleNavigation();
            HandleScrollInput();
            elementCreator.TickQuizState();
            elementCreator.ProcessHotkeys();
            
            // Update ghost preview
            if (turnController.IsPending)
                turnController.UpdateGhostBlock(ScreenToWorldOnPlane(UnityEngine.Input.mousePosition));
            else if (elementCreator.HasAnyPending)
                elementCreator.UpdateGhostBlock(ScreenToWorldOnPlane(UnityEngine.Input.mousePosition));

            HandleMouseInteraction();
            HandleDeletion();
        }

        // MARK: - Keyboard routing

        private void HandleUIToggle()
        {
            bool textEditing = SimpleTextInput.Instance?.IsEditing ?? false;
            bool previewOpen = ElementPreviewPanel.Instance?.IsOpen ?? false;
            bool quizActive = UI.Quiz.QuizRunner.Instance?.IsActive ?? false;
            bool writerActive = WriterViewMode.Instance?.IsActive ?? false;
            bool writerEditing = writerActive && WriterViewMode.Instance.IsEditingText;
            // Any of these editors owning input suppresses all later hotkeys. Escape is checked
            // before this point, so it can still cancel them.
            bool editorNow = textEditing || previewOpen || quizActive || writerEditing;
            bool anyEditor = editorNow || _editorOwnedInput;
            _editorOwnedInput = editorNow;

            // Esc routes to the in-app cancel cascade.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape) && TryHandleEscape()) return;

            // All editor hotkeys are suppressed while any text/panel editor owns input.
            if (anyEditor) return;

            // 1-5 = manager panel hotkeys.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha1)) { SwitchToManager(1); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha2)) { SwitchToManager(2); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha3)) { SwitchToManager(3); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha4)) { SwitchToManager(4); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha5)) { SwitchToManager(5); return; }

            // Tab: leave the Layout Maker if it is open, otherwise start the story walk.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Tab))
            {
                if (LayoutMakerViewMode.Instance != null && LayoutMakerViewMode.Instance.IsActive)
                {
                    LayoutMakerViewMode.Instance.Exit();
                    return;
                }
                // Tab starts the walk only when some start id resolves. An empty story does
                // nothing.
                string startId = ResolveWalkerStartId();
                if (!string.IsNullOrEmpty(startId))
                    StoryWalkMode.Instance?.Enter(startId);
                return;
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.W))
            {
                if (StoryWalkMode.Instance != null && StoryWalkMode.Instance.IsActive)
                {
                    StoryWalkMode.Instance.Exit();
                    return;
                }
                if (StoryWalkMode.Instance != null)
                {
                    string activeId = null;
                    // The walk starts from the selected element only when exactly one is selected;
                    // otherwise it gets null.
                    if (selectedElementIds.Count == 1)
                        foreach (var id in selectedElementIds) { activeId = id; break; }
                    // If the walk refuses to start, the W key falls through to the Enter-key
                    // check.
                    if (StoryWalkMode.Instance.Enter(activeId)) return;
                }
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                string targetId = null;
                // Enter targets the most recently selected element if it is still selected, and
                // otherwise any selected one.
                if (!string.IsNullOrEmpty(_lastSelectedElementId)
                    && selectedElementIds.Contains(_lastSelectedElementId))
                {
                    targetId = _lastSelectedElementId;
                }
                else if (selectedElementIds.Count > 0)
                {
                    foreach (var id in selectedElementIds) { targetId = id; break; }
                }
                if (!string.IsNullOrEmpty(targetId))
                {
                    var reg = registry ?? StoryRegistry.Instance;
                    var curEl = reg?.GetElement(targetId);
                    if (curEl != null)
                    {
                        EnterLayoutMakerForDoubleClick(curEl, null);
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Best start element for story mode: last selected element if valid,
        /// else any selected element, else _lastSelectedElementId, else a
        /// Beginning page, else any random element. Returns null if there's no
        /// content at all.
        /// </summary>
        private string ResolveWalkerStartId()
        {
            var reg = StoryRegistry.Instance;
            if (reg == null) return null;
            // An element id is used only if the registry still holds it, so deleted ids are
            // skipped.
            if (!string.IsNullOrEmpty(_lastSelectedElementId)
                && selectedElementIds.Contains(_lastSelectedElementId)
                && reg.GetElement(_lastSelectedElementId) != null)
                return _lastSelectedElementId;
            foreach (var id in selectedElementIds)
                if (reg.GetElement(id) != null) return id;
            if (!string.IsNullOrEmpty(_lastSelectedElementId)
                && reg.GetElement(_lastSelectedElementId) != null)
                return _lastSelectedElementId;
            string startId = reg.StartElementId;
            if (!string.IsNullOrEmpty(startId))
            {
                var startEl = reg.GetElement(startId);
                // The registry's start id is used only if it still points at a Beginning card.
                // Otherwise any Beginning card is used, and failing that a random element.
                if (startEl != null && startEl.elementType == ElementType.Beginning)
                    return startId;
            }
            foreach (var el in reg.GetAllElements())
                if (el.elementType == ElementType.Beginning) return el.id;
            var all = reg.GetAllElements();
            // The random pick uses Unity's Random, whose int range excludes the upper bound, so
            // the index is always valid.
            return all.Count > 0 ? all[Random.Range(0, all.Count)].id : null;
        }

        private void SwitchToManager(int n)
        {
            // Close the other managers, then toggle the requested one.
            if (n != 1) LookManagerPanel.Instance?.Close();
            if (n != 2) ListenManagerPanel.Instance?.Close();
            if (n != 3) LogicManagerPanel.Instance?.Close();
            if (n != 4) LanguageManagerPanel.Instance?.Close();
            if (n != 5) LegendManagerPanel.Instance?.Close();

            switch(n) {
                case 1: LookManagerPanel.Instance?.Toggle(); break;
                case 2: ListenManagerPanel.Instance?.Toggle(); break;
                case 3: LogicManagerPanel.Instance?.Toggle(); break;
                case 4: LanguageManagerPanel.Instance?.Toggle(); break;
                case 5: LegendManagerPanel.Instance?.Toggle(); break;
            }
        }

        // MARK: - Escape cascade (modal-first)

        /// <summary>
        /// Routes Esc out of the innermost open overlay / modal first. Returns true
        /// if anything was cancelled.
        /// </summary>
        private bool TryHandleEscape()
        {
            // Text input first - closes the modal without saving.
            if (SimpleTextInput.Instance?.IsEditing ?? false)
            {
                SimpleTextInput.Instance.Hide();
                return true;
            }
            // Quiz dialogs cancel before the element preview / managers.
            if (UI.Quiz.QuizRunner.Instance?.IsActive ?? false)
            {
                UI.Quiz.QuizRunner.Instance.Cancel();
                return true;
            }
            if (ReferencesPanel.Instance?.IsOpen ?? false)
            {
                ReferencesPanel.Instance.Close();
                return true;
            }
            if (ElementPreviewPanel.Instance?.IsOpen ?? false)
            {
                ElementPreviewPanel.Instance.Cancel();
                return true;
            }
            if (LogicManagerPanel.Instance?.IsOpen ?? false)
            {
                LogicManagerPanel.Instance.Close();
                return true;
            }
            if (ListenManagerPanel.Instance?.IsOpen ?? false)
            {
                ListenManagerPanel.Instance.Close();
                return true;
            }
            if (LookManagerPanel.Instance?.IsOpen ?? false)
            {
                LookManagerPanel.Instance.Close();
                return true;
            }
            if (LanguageManagerPanel.Instance?.IsOpen ?? false)
            {
                LanguageManagerPanel.Instance.Close();
                return true;
            }
            if (LegendManagerPanel.Instance?.IsOpen ?? false)
            {
                LegendManagerPanel.Instance.Close();
                return true;
            }
            if (ManagersLineupPanel.Instance?.IsOpen ?? false)
            {
                ManagersLineupPanel.Instance.Close();
                return true;
            }
            // Pending placement armed but not yet placed.
            if (elementCreator.HasAnyPending || turnController.IsPending)
            {
                elementCreator.ClearAllPending();
                return true;
            }
            // WriterViewMode owns its own Esc cascade; let it try first.
            if (WriterViewMode.Instance != null && WriterViewMode.Instance.IsActive)
            {
                // The Writers' Room cascade runs before the selection clears below. When it has
                // nothing left, Escape opens the project menu instead of falling through.
                if (WriterViewMode.Instance.TryHandleEscape()) return true;
                // Nothing left for Esc to cancel: reopen the project chooser.
                if (ProjectLaunchUI.Instance != null && ProjectLaunchUI.Instance.CanOpenAsMenu)
                {
                    ProjectLaunchUI.Instance.OpenAsMenu();
                    return true;
                }
                return false;
            }
            if (StoryWalkMode.Instance != null && StoryWalkMode.Instance.IsActive)
            {
                StoryWalkMode.Instance.Exit();
                return true;
            }
            // A non-embedded Layout Maker exits.
            if (LayoutMakerViewMode.Instance != null && LayoutMakerViewMode.Instance.IsActive
                && !LayoutMakerViewMode.Instance.IsEmbedded)
            {
                LayoutMakerViewMode.Instance.Exit();
                return true;
            }
            // Bubble selection clear.
            if (Flow.BubbleManager.Instance?.SelectedBubble != null)
            {
                Flow.BubbleManager.Instance.SelectBubble(null);
                return true;
            }
            // Selection clear.
            if (selectedElementIds.Count > 0)
            {
                selectedElementIds.Clear();
                cardManager?.UpdateSelection(selectedElementIds, true);
                return true;
            }
            // Nothing left for Esc to cancel: reopen the launch card as the project menu.
            if (ProjectLaunchUI.Instance != null && ProjectLaunchUI.Instance.CanOpenAsMenu)
            {
                ProjectLaunchUI.Instance.OpenAsMenu();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Navigation with arrow keys, relative to the camera's orientation.
        /// </summary>
        private void HandleBubbleNavigation()
        {
            // Don't handle navigation when text input is active
            if (SimpleTextInput.Instance != null && SimpleTextInput.Instance.IsEditing) return;
            if (BubbleManager.Instance == null) return;

            // Alt+Arrow sets the flow orientation.
            if (UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt))
            {
                if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow)) { cameraController?.SetFlowOrientation(0f); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.RightArrow)) { cameraController?.SetFlowOrientation(90f); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow)) { cameraController?.SetFlowOrientation(180f); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow)) { cameraController?.SetFlowOrientation(270f); return; }
            }

            // Arrow keys are relative to the camera's roll.
            int quarterTurns = cameraController != null
                ? Mathf.RoundToInt(cameraController.OrientationRoll / 90f) & 3
                : 0;
            KeyCode forwardKey, backwardKey, rightKey, leftKey;
            switch (quarterTurns)
            {
                // Each rotated case remaps forward, backward, left and right so an arrow press
                // keeps its on-screen direction after the camera has rolled by that many quarter
                // turns.
                case 1: forwardKey = KeyCode.RightArrow; backwardKey = KeyCode.LeftArrow; rightKey = KeyCode.DownArrow; leftKey = KeyCode.UpArrow; break;
                case 2: forwardKey = KeyCode.DownArrow; backwardKey = KeyCode.UpArrow; rightKey = KeyCode.LeftArrow; leftKey = KeyCode.RightArrow; break;
                case 3: forwardKey = KeyCode.LeftArrow; backwardKey = KeyCode.RightArrow; rightKey = KeyCode.UpArrow; leftKey = KeyCode.DownArrow; break;
                default: forwardKey = KeyCode.UpArrow; backwardKey = KeyCode.DownArrow; rightKey = KeyCode.RightArrow; leftKey = KeyCode.LeftArrow; break;
            }
            // Each direction is tested on its own, so pressing several arrows in one frame runs
            // several steps.
            if (UnityEngine.Input.GetKeyDown(forwardKey) && StoryWalkMode.Instance != null)
                StoryWalkMode.Instance.OverheadStepForward();
            if (UnityEngine.Input.GetKeyDown(backwardKey) && StoryWalkMode.Instance != null)
                StoryWalkMode.Instance.OverheadStepBack();
            if (UnityEngine.Input.GetKeyDown(leftKey) && StoryWalkMode.Instance != null)
                StoryWalkMode.Instance.OverheadSelectBranch(-1, true);
            if (UnityEngine.Input.GetKeyDown(rightKey) && StoryWalkMode.Instance != null)
                StoryWalkMode.Instance.OverheadSelectBranch(+1, true);
        }

        private void HandleScrollInput()
        {
            if (cameraController == null) return;
            // Open manager panels own the scroll wheel.
            if (ListenManagerPanel.Instance?.IsOpen ?? false) return;
            if (LogicManagerPanel.Instance?.IsOpen ?? false) return;
            if (LanguageManagerPanel.Instance?.IsOpen ?? false) return;
            if (LegendManagerPanel.Instance?.IsOpen ?? false) return;

            // Outside the Layout Maker, scrolling over UI does not reach the camera.
            if (!(LayoutMakerViewMode.Instance != null
                && LayoutMakerViewMode.Instance.IsActive)
                && EventSystem.current != null
                && EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            // Trackpad pinch-zoom. While pinching, the scroll delta is not read.
            float plugin = TrackpadPinchInterop.ConsumePinchDelta();
            if (plugin != 0f)
            {
                Vector2 planePointer = ScreenToWorldOnPlane(UnityEngine.Input.mousePosition);
                cameraController.ZoomTowardPoint(
                    plugin * PinchZoomMultiplier, planePointer, false);
            }
            // While a pinch is in progress the wheel delta is ignored, so trackpad scroll events
            // cannot add a pan on top of the zoom.
            if (TrackpadPinchInterop.IsPinching()) return;

            Vector2 delta = UnityEngine.Input.mouseScrollDelta;
            if (delta == Vector2.zero) return;

            // Without the trackpad plugin the wheel zooms toward the cursor;
            // with it, two-finger scrolling pans the camera.
            if (!TrackpadPinchInterop.IsAvailable)
            {
                // Only the wheel path reports scroll activity. Trackpad panning below does not.
                cameraController.ReportScrollActivity(delta.magnitude);
                Vector2 wheelPointer = ScreenToWorldOnPlane(UnityEngine.Input.mousePosition);
                cameraController.ZoomTowardPoint(
                    delta.y, wheelPointer, true);
                return;
            }

            // x is negated when passed to PanByScroll, while y is passed unchanged.
            cameraController.PanByScroll(-delta.x, delta.y);
        }
        
        private bool HandleMiddleMousePan(Vector2 mouseScreen)
        {
            // A middle press starts a pan only when no other drag is active. It returns true so
            // the left-button logic is skipped that frame.
            if (UnityEngine.Input.GetMouseButtonDown(2) && dragController.CurrentMode == DragMode.None)
            {
                mouseDownScreenPos = mouseScreen;
                mouseDownCameraPos = cameraController?.TargetPosition ?? Vector2.zero;
                dragController.SetMode(DragMode.CameraPan);
                return true;
            }

            if (UnityEngine.Input.GetMouseButton(2) && dragController.CurrentMode == DragMode.CameraPan)
            {
                ApplyPanFromScreenDelta();
                return true;
            }

            if (UnityEngine.Input.GetMouseButtonUp(2) && dragController.CurrentMode == DragMode.CameraPan)
            {
                dragController.Reset();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the camera's content fence around the story's bubbles and
        /// runs edge panning.
        /// </summary>
        private void TickCameraFenceAndEdgePan()
        {
            if (cameraController == null || registry == null) return;

            // Content bounds = union of every bubble's planar extents.
            List<Bubble> bubbles = BubbleManager.Instance?.GetAllBubbles();
            bool any = false;
            float boundMinX = 0f, boundMaxX = 0f, boundMinY = 0f, boundMaxY = 0f;
            if (bubbles != null)
            {
                foreach (var b in bubbles)
                {
                    if (b == null) continue;
                    float minX = b.center.x - b.extents.x;
                    float maxX = b.center.x + b.extents.x;
                    float minY = b.center.y - b.extents.y;
                    float maxY = b.center.y + b.extents.y;
                    // The first non-null bubble seeds the bounds. Starting from zeros instead
                    // would wrongly pull the origin into every union.
                    if (!any)
                    {
                        boundMinX = minX; boundMaxX = maxX;
                        boundMinY = minY; boundMaxY = maxY;
                        any = true;
                    }
                    else
                    {
                        if (minX < boundMinX) boundMinX = minX;
                        if (maxX > boundMaxX) boundMaxX = maxX;
                        if (minY < boundMinY) boundMinY = minY;
                        if (maxY > boundMaxY) boundMaxY = maxY;
                    }
                }
            }

            // With no bubbles there is nothing to fence, so any earlier fence is removed rather
            // than left stale.
            if (!any)
            {
                cameraController.ClearContentFence();
                return;
            }

            // Expand by a few card widths of slack.
            float cw = cardManager != null ? cardManager.CardWidth : 1f;
            float margin = cw * FenceMarginCardWidths;
            // The fence is the bubble bounds grown by the margin on every side, so width and
            // height gain 2 * margin. Example: bubbles spanning x 0..10 with card width 1 give a
            // margin of 8, so the rect starts at x = -8 and is 26 wide.
            cameraController.SetContentFence(new Rect(
                boundMinX - margin, boundMinY - margin,
                boundMaxX - boundMinX + 2f * margin,
                boundMaxY - boundMinY + 2f * margin));

            HandleEdgePan();
        }

        /// <summary>
        /// A cursor near a screen edge pans the camera in that direction.
        /// </summary>
        private void HandleEdgePan()
        {
            // Only while the application has focus.
            if (!Application.isFocused) return;

            // Not during a camera pan drag or a Layout Maker transition.
            if (dragController != null
                && dragController.CurrentMode == DragMode.CameraPan)
            {
                return;
            }
            if (LayoutMakerViewMode.Instance != null
                && LayoutMakerViewMode.Instance.IsTransitioning)
            {
                return;
            }

            // Not while a manager panel is open.
            if (ListenManagerPanel.Instance?.IsOpen ?? false) return;
            if (LogicManagerPanel.Instance?.IsOpen ?? false) return;
            if (LanguageManagerPanel.Instance?.IsOpen ?? false) return;
            if (LegendManagerPanel.Instance?.IsOpen ?? false) return;

            Vector2 mouse = UnityEngine.Input.mousePosition;
            // Ignore a cursor that is well outside the window.
            if (mouse.x < -120f || mouse.y < -120f
                || mouse.x > Screen.width + 120f
                || mouse.y > Screen.height + 120f) return;
            mouse.x = Mathf.Clamp(mouse.x, 0f, Screen.width);
            mouse.y = Mathf.Clamp(mouse.y, 0f, Screen.height);

            float xAxis = 0f, yAxis = 0f;
            // Edge strength grows linearly from 0 at the inner edge of the band to 1 at the screen
            // edge. Example with the 14 px band: x = 7 gives -(1 - 7/14) = -0.5, and x = 0 gives
            // -1.
            if (mouse.x <= EdgePanBandPx) xAxis = -(1f - mouse.x / EdgePanBandPx);
            else if (mouse.x >= Screen.width - EdgePanBandPx)
                xAxis = 1f - (Screen.width - mouse.x) / EdgePanBandPx;
            if (mouse.y <= EdgePanBandPx) yAxis = -(1f - mouse.y / EdgePanBandPx);
            else if (mouse.y >= Screen.height - EdgePanBandPx)
                yAxis = 1f - (Screen.height - mouse.y) / EdgePanBandPx;

            if (xAxis == 0f && yAxis == 0f) return;
            cameraController.EdgePan(new Vector2(xAxis, yAxis));
        }

        private void ApplyPanFromScreenDelta()
        {
            if (cameraController == null || mainCamera == null) return;
            // The pan uses the total offset from the press point, applied to the camera position
            // saved at press time. Per-frame deltas would build up drift; this way the point under
            // the cursor stays put.
            Vector2 screenDelta = (Vector2)UnityEngine.Input.mousePosition - mouseDownScreenPos;
            Vector2 dataDelta = cameraController.ScreenDeltaToData(screenDelta);
            cameraController.SetPositionImmediate(mouseDownCameraPos - dataDelta);
        }
        
        // MARK: - Explicit creation lifecycle

        /// <summary>
        /// Arm a pending element type. Delegates to ElementCreator.
        /// </summary>
        public void SetPendingElementType(ElementType type)
        {
            elementCreator.SetPendingElementType(type);
        }

        /// <summary>
        /// Clear any in-progress pending state.
        /// </summary>
        public void ClearPendingState()
        {
            elementCreator.ClearAllPending();
        }

        // MARK: - Undo/Redo Hotkeys

        private bool IsShiftHeld()
        {
            return UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
        }

        private bool IsCommandOrControlHeld()
        {
            return UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl)
                || UnityEngine.Input.GetKey(KeyCode.LeftCommand) || UnityEngine.Input.GetKey(KeyCode.RightCommand);
        }

        private bool HandleUndoRedoHotkey()
        {
            if (UndoSystem.Instance == null) return false;
            // Ctrl and Cmd are both accepted, so the same shortcut works on every desktop
            // platform.
            if (!IsCommandOrControlHeld()) return false;
            if (!UnityEngine.Input.GetKeyDown(KeyCode.Z)) return false;

            // A running quiz blocks project undo.
            if (UI.Quiz.QuizRunner.Instance?.IsActive ?? false) return false;

            // Don't steal Cmd+Z from a focused text input field.
            var es = EventSystem.current;
            if (es != null)
            {
                var sel = es.currentSelectedGameObject;
                if (sel != null && sel.GetComponent<TMP_InputField>() != null)
                    return false;
            }

            // Shift with Ctrl/Cmd+Z redoes; without Shift it undoes.
            if (IsShiftHeld())
                UndoSystem.Instance.Redo();
            else
                UndoSystem.Instance.Undo();

            return true;
        }

        /// <summary>Project a screen point onto the z=0 plane and map it to data space.</summary>
        private Vector2 ScreenToWorldOnPlane(Vector3 screenPos)
        {
            Ray ray = mainCamera.ScreenPointToRay(screenPos);
            // A ray almost parallel to the plane (|z| of 0.0001 or less) never meets it usefully,
            // so the ray origin is mapped instead.
            if (Mathf.Abs(ray.direction.z) > 0.0001f)
            {
                // Solve origin.z + t * direction.z = 0 to find where the ray meets the z=0 plane.
                // A negative t means the plane is behind the camera, and that case returns the
                // data-space origin.
                float t = -ray.origin.z / ray.direction.z;
                if (t < 0) return Vector2.zero;
                return CoordinateMapper.WorldToData(ray.origin + ray.direction * t);
            }
            return CoordinateMapper.WorldToData(ray.origin);
        }

        // MARK: - Mouse Interaction (dispatcher behind behaviours)

        private void HandleMouseInteraction()
        {
            if (mainCamera == null) return;

            Vector2 mouseWorld = ScreenToWorldOnPlane(UnityEngine.Input.mousePosition);
            Vector2 mouseScreen = (Vector2)UnityEngine.Input.mousePosition;

            // A middle-button pan takes the whole frame, even over UI, because it is checked
            // before the UI-hover test.
            if (HandleMiddleMousePan(mouseScreen))
                return;

            // Clicks over UI are not handled here.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            // Right click: enter the Layout Maker for the element, or else the bubble,
            // under the cursor.
            if (UnityEngine.Input.GetMouseButtonDown(1))
            {
                // A right click prefers an element over the bubble behind it. With neither,
                // nothing happens.
                var clickedElement = GetElementAtPosition(mouseWorld);
                if (clickedElement != null)
                {
                    EnterLayoutMakerForDoubleClick(clickedElement, null);
                    return;
                }
                var clickedBubble = Flow.BubbleManager.Instance?.GetBubbleAtPosition(mouseWorld);
                if (clickedBubble != null)
                {
                    EnterLayoutMakerForDoubleClick(null, clickedBubble);
                    return;
                }
            }

            // Mouse Down - start drag operations (only on left click)
            if (UnityEngine.Input.GetMouseButtonDown(0))
            {
                mouseDownWorldPos = mouseWorld;
                mouseDownScreenPos = mouseScreen;
                mouseDownCameraPos = cameraController?.TargetPosition ?? Vector2.zero;
                mouseDownOnBubble = false;
                mouseDownBubble = null;

                // Behaviour 1: pending placement
                List<string> created = elementCreator.TryHandleClick(mouseWorld);
                // Null means no placement was pending, and the press falls through to the other
                // behaviours. A non-null list, even an empty one, ends handling of this press.
                if (created != null)
                {
                    selectedElementIds.Clear();
                    foreach (var cid in created) selectedElementIds.Add(cid);
                    cardManager?.UpdateSelection(selectedElementIds, true);
                    // Bubble selection
                    foreach (var cid in created)
                        Flow.BubbleManager.Instance?.SelectBubbleForElement(cid);

                    // Focus the Layout Maker on the first created element's sheet.
                    if (created.Count > 0)
                    {
                        LayoutMakerViewMode.Instance?.RequestFocusElementSheet(created[0]);
                    }

                    // Check if we just created a new Beginning sheet - schedule deferred naming
                    foreach (var cid in created)
                    {
                        var el = registry?.GetElement(cid);
                        if (el != null && el.elementType == ElementType.Beginning)
                        {
                            _pendingSheetNamingElementId = cid;
                            // Naming is put off 0.45 s of unscaled time so the placement commit
                            // finishes first. Only the first Beginning among the created ids is
                            // scheduled.
                            _pendingSheetNamingTime = Time.unscaledTime + 0.45f;
                            break;
                        }
                    }

                    return;
                }

                // Behaviour 2: pending turn (two-click placement).
                if (turnController.IsPending)
                {
                    // Read before HandleClick, because that call records the first pin and changes
                    // FirstTurnId.
                    bool wasFirstTurnPin = turnController.FirstTurnId == null;
                    List<string> turnCards = turnController.HandleClick(mouseWorld);
                    // Selection is replaced only when the click produced cards. A first pin that
                    // creates nothing keeps the current selection.
                    if (turnCards.Count > 0)
                    {
                        selectedElementIds.Clear();
                        foreach (var cid in turnCards) selectedElementIds.Add(cid);
                        cardManager?.UpdateSelection(selectedElementIds, true);
                        foreach (var cid in turnCards)
                            Flow.BubbleManager.Instance?.SelectBubbleForElement(cid);
                    }
                    // On the second pin, schedule sheet naming for the completed
                    // turn and focus the Layout Maker on its sheet.
                    if (!wasFirstTurnPin)
                    {
                        // The completed turn id is consumed here, so it is scheduled for naming
                        // and focus only once.
                        string pairId = turnController.ConsumeCompletedSecondTurnId();
                        if (!string.IsNullOrEmpty(pairId))
                        {
                            _pendingSheetNamingElementId = pairId;
                            _pendingSheetNamingTime = Time.unscaledTime + 0.45f;
                            LayoutMakerViewMode.Instance?.RequestFocusElementSheet(pairId);
                        }
                    }
                    return;
                }

                // Check for Shift+Click deselect behavior
                if (IsShiftHeld())
                {
                    // Start marquee without clearing selection
                    marqueeController.Start(mouseWorld, selectedElementIds);
                    dragController.SetMode(DragMode.Marquee);

                    // Check if we clicked on an existing card
                    var clickedElement = GetElementAtPosition(mouseWorld);
                    _shiftClickElementId = clickedElement?.id;
                    // Whether the card was selected before this press decides, on release, if a
                    // shift-click removes it from the selection.
                    _shiftClickWasSelected = clickedElement != null && selectedElementIds.Contains(clickedElement.id);

                    // Add clicked card to selection (for potential deselect later)
                    if (clickedElement != null)
                    {
                        // The card is added at once so it shows as selected during the press. On a
                        // micro-click release it is removed again only if it was already selected.
                        selectedElementIds.Add(clickedElement.id);
                        cardManager?.UpdateSelection(selectedElementIds, true);
                        Flow.BubbleManager.Instance?.SelectBubbleForElement(clickedElement.id);
                    }

                    return;
                }

                // Capture the element under the cursor for click / double-click handling.
                _mouseDownClickedElementId = GetElementAtPosition(mouseWorld)?.id;

                // Link hit areas are checked after the element pick so a card
                // under the cursor always wins.
                if (string.IsNullOrEmpty(_mouseDownClickedElementId)
                    && HomecomingLinkRenderer.Instance != null
                    && HomecomingLinkRenderer.Instance.TryHandleClick(mouseWorld))
                {
                    return;
                }

                bool dragConsumed = dragController.HandleClickDown(
                    mouseWorld, IsCommandOrControlHeld(), selectedElementIds, GetElementAtPosition);

                // A press that started a drag on a selected element makes that element the
                // Enter-key and walk-start target.
                if (dragConsumed && !string.IsNullOrEmpty(_mouseDownClickedElementId)
                    && selectedElementIds.Contains(_mouseDownClickedElementId))
                {
                    _lastSelectedElementId = _mouseDownClickedElementId;
                }

                // Not on an element: try a fork, then a bubble, else pan the camera.
                if (!dragConsumed && !IsCommandOrControlHeld())
                {
                    string forkId = Flow.ForkManager.Instance?.GetForkAtPosition(mouseWorld);
                    if (!string.IsNullOrEmpty(forkId))
                    {
                        // A fork press starts the fork drag and keeps the current selection.
                        dragController.HandleForkClickDown(forkId, mouseWorld);
                        cardManager?.UpdateSelection(selectedElementIds, true);
                        return;
                    }

                    var bubble = Flow.BubbleManager.Instance?.GetBubbleAtPosition(mouseWorld);
                    if (bubble != null)
                    {
                        mouseDownOnBubble = true;
                        mouseDownBubble = bubble;
                        // Mode stays None so the bubble drag does not start until the cursor moves
                        // past the threshold below.
                        dragController.SetMode(DragMode.None);
                    }
                    else
                    {
                        // Clicking on empty canvas clears the selection and starts a camera pan.
                        selectedElementIds.Clear();
                        dragController.SetMode(DragMode.CameraPan);
                    }
                }

                cardManager?.UpdateSelection(selectedElementIds, true);
            }
            
            // Continue drag (left button or camera pan)
            if (UnityEngine.Input.GetMouseButton(0) && dragController.CurrentMode != DragMode.None)
            {
                if (dragController.CurrentMode == DragMode.Marquee)
                {
                    selectedElementIds = marqueeController.Update(mouseWorld);
                    cardManager?.UpdateSelection(selectedElementIds, true);
                }
                else if (dragController.CurrentMode == DragMode.CameraPan)
                {
                    ApplyPanFromScreenDelta();
                }
                else
                {
                    dragController.UpdateDrag(mouseWorld);
                }
            }

            // Bubble drag detection with micro-drag threshold
            if (mouseDownOnBubble && dragController.CurrentMode == DragMode.None 
                && UnityEngine.Input.GetMouseButton(0))
            {
                // Once the cursor moves more than 5 screen pixels from the press, the press
                // becomes a bubble drag starting at the original press point, and the bubble-click
                // path on release is skipped.
                float distSq = Vector2.Distance(mouseScreen, mouseDownScreenPos);
                if (distSq > 5f) // Threshold for drag
                {
                    mouseDownOnBubble = false;
                    if (mouseDownBubble != null)
                    {
                        dragController.HandleBubbleClickDown(mouseDownWorldPos);
                    }
                }
            }

            // Mouse Up - end drag operations
            if (UnityEngine.Input.GetMouseButtonUp(0))
            {
                // A press+release within MicroDragThresholdPixels is a click, not a drag.
                bool isMicroClickUp =
                    Vector2.Distance(mouseScreen, mouseDownScreenPos) <= MicroDragThresholdPixels;

                // Double-click = two plain clicks on the SAME element (or bubble)
                // within DoubleClickThreshold seconds.
                bool isClickGesture = isMicroClickUp
                    && !IsCommandOrControlHeld() && !IsShiftHeld();
                // Unscaled time is used, so a changed time scale does not stretch or shrink the
                // 0.3 s double-click window.
                if (isClickGesture && Time.unscaledTime - _lastClickTime < DoubleClickThreshold)
                {
                    bool onSameElement = !string.IsNullOrEmpty(_mouseDownClickedElementId)
                        && _mouseDownClickedElementId == _lastClickElementId;
                    bool onSameBubble = mouseDownOnBubble && mouseDownBubble != null
                        && mouseDownBubble.rootId == _lastClickBubbleRootId;
                    if (onSameElement || onSameBubble)
                    {
                        EnterLayoutMakerForDoubleClick(
                            onSameElement ? registry?.GetElement(_mouseDownClickedElementId) : null,
                            onSameBubble ? mouseDownBubble : null);
                        // The click memory is cleared after a double-click so a third quick click
                        // cannot trigger a second one.
                        _lastClickTime = 0f;
                        _lastClickElementId = null;
                        _lastClickBubbleRootId = null;
                        _mouseDownClickedElementId = null;
                        mouseDownOnBubble = false;
                        mouseDownBubble = null;
                        dragController.Reset(); // reset + selection unchanged
                        return;
                    }
                }

                // The branches are exclusive and checked in this order: marquee, camera pan,
                // bubble click, then any other drag, which is ended.
                if (dragController.CurrentMode == DragMode.Marquee)
                {
                    selectedElementIds = marqueeController.Finalize(mouseWorld);
                    // A shift-click on an already-selected card deselects it.
                    if (isMicroClickUp && !string.IsNullOrEmpty(_shiftClickElementId)
                        && _shiftClickWasSelected)
                    {
                        selectedElementIds.Remove(_shiftClickElementId);
                    }
                    _shiftClickElementId = null;
                    cardManager?.UpdateSelection(selectedElementIds, true);
                }
                else if (dragController.CurrentMode == DragMode.CameraPan)
                {
                    if (isMicroClickUp)
                    {
                        // A click on plain canvas clears the bubble selection.
                        Flow.BubbleManager.Instance?.SelectBubble(null);
                    }
                }
                else if (mouseDownOnBubble && isMicroClickUp)
                {
                    // A click on a bubble selects it; a click on its name tag
                    // also opens the rename quiz.
                    string bubbleNameSheetId = Flow.BubbleManager.Instance
                        ?.GetSheetIdAtNameTag(mouseDownWorldPos);
                    selectedElementIds.Clear();
                    cardManager?.UpdateSelection(selectedElementIds, true);
                    Flow.BubbleManager.Instance?.SelectBubble(mouseDownBubble);
                    if (!string.IsNullOrEmpty(bubbleNameSheetId))
                        OpenSheetRenameQuiz(bubbleNameSheetId);
                }
                else if (dragController.CurrentMode != DragMode.None)
                {
                    dragController.EndDrag(mouseWorld);
                }

                // Tell the layout maker which element was just clicked.
                if (isClickGesture && !string.IsNullOrEmpty(_mouseDownClickedElementId)
                    && LayoutMakerViewMode.Instance != null
                    && LayoutMakerViewMode.Instance.IsActive)
                {
                    LayoutMakerViewMode.Instance.OnElementClicked(_mouseDownClickedElementId, false);
                }

                // Remember this click as the possible first half of a double-click.
                if (isClickGesture)
                {
                    _lastClickTime = Time.unscaledTime;
                    _lastClickElementId = _mouseDownClickedElementId;
                    _lastClickBubbleRootId = mouseDownBubble?.rootId;
                }
                else
                {
                    _lastClickTime = 0f;
                    _lastClickElementId = null;
                    _lastClickBubbleRootId = null;
                }

                // Reset state after mouse up
                _mouseDownClickedElementId = null;
                mouseDownOnBubble = false;
                mouseDownBubble = null;
                dragController.Reset();
            }
        }

        private void EnterLayoutMakerForDoubleClick(Element element, Flow.Bubble sheetBubble)
        {
            if (LayoutMakerViewMode.Instance == null) return;
            // Entering again while the Layout Maker is active is a no-op.
            if (LayoutMakerViewMode.Instance.IsActive) return;
            var bubble = sheetBubble;
            if (bubble == null && element != null)
            {
                // Find the bubble for this element.
                var allBubbles = Flow.BubbleManager.Instance?.GetAllBubbles();
                if (allBubbles != null)
                {
                    foreach (var b in allBubbles)
                    {
                        // The first bubble whose element list holds the id wins. An element that
                        // is in no bubble means the Layout Maker is not entered.
                        if (b.elementIds.Contains(element.id)) { bubble = b; break; }
                    }
                }
            }
            if (bubble == null) return;
            // A non-root element enters as a variation of the bubble.
            bool variation = element != null && element.id != bubble.rootId;
            LayoutMakerViewMode.Instance.Enter(
                bubble,
                variation,
                false);
            // The clicked element is forwarded only if Enter actually made the Layout Maker
            // active.
            if (element != null && LayoutMakerViewMode.Instance.IsActive)
                LayoutMakerViewMode.Instance.OnElementClicked(element.id, false);
        }

        private Element GetElementAtPosition(Vector2 worldPos)
        {
            if (registry == null) return null;
            // The first element in registry order that contains the point wins when cards overlap.
            foreach (var element in registry.GetAllElements())
            {
                // Fork cards are skipped so they don't swallow clicks.
                if (element.IsFork) continue;
                // Without a card manager every card is hit-tested with a 1.0 x 0.7 size.
                Vector2 size = cardManager?.GetElementSize(element.id) ?? new Vector2(1.0f, 0.7f);
                float halfHeight = size.y / 2.0f;
                float halfWidth = size.x / 2.0f;

                if (worldPos.x >= element.position.x - halfHeight &&
                    worldPos.x <= element.position.x + halfHeight &&
                    worldPos.y >= element.position.y - halfWidth &&
                    worldPos.y <= element.position.y + halfWidth)
                {
                    return element;
                }
            }
            return null;
        }

        // MARK: - Post-drop sheet naming

        private void CheckPendingSheetNaming()
        {
            if (_pendingSheetNamingElementId == null) return;
            if (Time.unscaledTime < _pendingSheetNamingTime) return;

            // The deferred naming check fires exactly once.
            string elementId = _pendingSheetNamingElementId;
            // The pending id is cleared before any check, so the naming attempt runs once even
            // when it bails out early below.
            _pendingSheetNamingElementId = null;

            var element = registry?.GetElement(elementId);
            if (element == null || string.IsNullOrEmpty(element.sheetId)) return;

            // Check if sheet has no nickname
            var sheetData = BankManager.Instance?.Sheets.Get(element.sheetId);
            if (sheetData == null) return;
            // A sheet whose name is empty or equal to its own id counts as unnamed. Any other name
            // skips the prompt.
            if (!string.IsNullOrEmpty(sheetData.name) && sheetData.name != element.sheetId) return;

            // Open naming quiz.
            if (QuizRunner.Instance == null) return;

            var definition = new QuizDefinition
            {
                Title = "Sheet",
                AccentColor = Palette.OffWhite,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "nickname",
                        Prompt = "Give this sheet a name.",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true
                    }
                }
            };

            QuizRunner.Instance.Run(
                definition,
                answers =>
                {
                    // A missing "nickname" answer is treated like an empty one, so nothing is
                    // renamed.
                    string nickname = answers.ContainsKey("nickname") ? answers["nickname"] : null;
                    if (!string.IsNullOrWhiteSpace(nickname))
                    {
                        // The checkpoint is taken before the name changes, so undo brings back the
                        // previous name.
                        UndoSystem.Instance?.Checkpoint("name the sheet");
                        sheetData.name = nickname.Trim();
                        BankManager.Instance?.Sheets.Update(sheetData);

                        BankManagerBehaviour.Instance?.ScheduleSave();
                        Flow.BubbleManager.Instance?.RecomputeBubbles();
                    }
                },
                () =>
                {
                    // No rename applied.
                },
                QuizKind.SheetName,
                element.sheetId,
                null, null, null);
        }

        /// <summary>
        /// Open the Sheet rename quiz, prefilled with the sheet's current name.
        /// </summary>
        public void OpenSheetRenameQuiz(string sheetId)
        {
            if (QuizRunner.Instance == null || string.IsNullOrEmpty(sheetId)) return;
            var sheetData = BankManager.Instance?.Sheets.Get(sheetId);
            if (sheetData == null) return;

            // A name equal to the sheet id counts as no name, so the field starts empty instead of
            // showing the id.
            string prefill = (!string.IsNullOrEmpty(sheetData.name) && sheetData.name != sheetId)
                ? sheetData.name : "";

            var definition = new QuizDefinition
            {
                Title = "Sheet",
                AccentColor = Palette.OffWhite,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "nickname",
                        Prompt = "Give this sheet a name.",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = prefill
                    }
                }
            };

            QuizRunner.Instance.Run(
                definition,
                answers =>
                {
                    string nickname = answers.ContainsKey("nickname") ? answers["nickname"] : null;
                    if (!string.IsNullOrWhiteSpace(nickname))
                    {
                        // The checkpoint is taken before the name changes, so undo brings back the
                        // previous name.
                        UndoSystem.Instance?.Checkpoint("rename the sheet");
                        sheetData.name = nickname.Trim();
                        BankManager.Instance?.Sheets.Update(sheetData);

                        BankManagerBehaviour.Instance?.ScheduleSave();
                        Flow.BubbleManager.Instance?.RecomputeBubbles();
                        registry?.NotifyChanged();
                        if (WriterViewMode.Instance != null && WriterViewMode.Instance.IsActive) WriterViewMode.Instance.BuildFilmstrip();
                    }
                },
                () =>
                {
                    // No rename applied.
                },
                QuizKind.SheetName,
                sheetId,
                null, null, null);
        }

        // MARK: - Deletion

        /// <summary>Cmd+Delete resets the registry; Delete/Backspace removes the selected elements.</summary>
        private void HandleDeletion()
        {
            // Ctrl/Cmd+Delete is checked first, so it resets the registry and never also runs the
            // per-element delete.
            if (IsCommandOrControlHeld() && UnityEngine.Input.GetKeyDown(KeyCode.Delete))
            {
                registry.ResetRegistry();
                cardManager?.RebuildVisuals();
                selectedElementIds.Clear();
            }
            else if (UnityEngine.Input.GetKeyDown(KeyCode.Delete) || UnityEngine.Input.GetKeyDown(KeyCode.Backspace))
            {
                // Delete selected elements
                if (selectedElementIds.Count > 0)
                {
                    // Taken before anything is removed, so Ctrl+Z brings the cards back.
                    UndoSystem.Instance?.Checkpoint("delete");
                    // The ids are snapshotted into a list before any removal starts.
                    var toDelete = new List<string>(selectedElementIds);
                    foreach (string id in toDelete)
                    {
                        var element = registry.GetElement(id);
                        if (element != null)
                        {
                            // Never delete the story's start Beginning card.
                            if (element.elementType == ElementType.Beginning && element.id == registry.StartElementId)
                                continue;

                            // Else and skip cases are protected.
                            if (element.elementType == ElementType.EvaluateCase
                                && BankManager.Instance?.EvaluateCases.Get(id)?.is_else == true)
                                continue;
                            if (element.elementType == ElementType.ChoiceCase
                                && BankManager.Instance?.ChoiceCases.Get(id)?.is_skip == true)
                                continue;

                            // Turns are removed together with their pair.
                            if (element.elementType == ElementType.Turn)
                            {
                                // A turn goes through RemoveTurnPair instead of RemoveElement so
                                // both halves of the pair are handled together.
                                registry.RemoveTurnPair(id);
                            }
                            else
                            {
                                registry.RemoveElement(id);
                            }
                        }
                    }
                    // Visuals are rebuilt once after the whole batch instead of after each
                    // removal.
                    cardManager?.RebuildVisuals();
                    selectedElementIds.Clear();
                    cardManager?.UpdateSelection(selectedElementIds, true);
                }
            }
        }
    }
}
