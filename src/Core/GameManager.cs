/*
 * Boots the editor scene and then paces its frame rate. Awake turns off vsync and anti-aliasing,
 * starts at the pointer rate, and calls SetupScene. SetupScene runs the legacy-project migration
 * and the story seeding first, then creates each manager, panel and renderer whose Instance (or
 * found component) is missing, and finally adjusts the scene light. Every frame, Update classifies
 * input as pointer, keyboard or none and picks one of three target frame rates; when the app goes
 * idle or loses focus it also renders only every eighth frame, and it exposes that idle flag
 * statically.
 */
using UnityEngine;

using MiroRo.Data;
using MiroRo.Data.Undo;
using MiroRo.Data.Banks;
using MiroRo.Grid;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using MiroRo.Flow;
using MiroRo.Export;
using MiroRo.Input;
using MiroRo.Analytics;

namespace MiroRo.Core
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Target frame rates for recent pointer input, keyboard-only input, and idle or unfocused.
        /// Awake turns vsync off, which lets Application.targetFrameRate take effect.
        /// </summary>
        private const int POINTER_FPS = 120;
        private const int KEYBOARD_FPS = 60;
        private const int IDLE_FPS = 30;
        /// <summary>
        /// Seconds after the last pointer activity during which the pointer rate still applies, and
        /// seconds without any input after which the app counts as idle.
        /// </summary>
        private const float POINTER_RECENT_SECONDS = 1.5f;
        private const float IDLE_AFTER_SECONDS = 5f;
        /// <summary>
        /// While idle, OnDemandRendering renders only every eighth frame, so at the 30 fps idle
        /// rate the screen redraws about 3.75 times a second while Update still runs 30 times.
        /// </summary>
        private const int IDLE_RENDER_INTERVAL = 8;

        /// <summary>
        /// Mouse position at the last pointer activity; a different position in a later frame
        /// counts as movement.
        /// </summary>
        private Vector3 _lastMousePosition;
        /// <summary>
        /// Unscaled times of the last input of any kind and of the last pointer-style input;
        /// pointer activity sets both, a key alone sets only the first.
        /// </summary>
        private float _lastActivityTime;
        private float _lastPointerTime;
        /// <summary>
        /// Rate last written to Application.targetFrameRate, so the frame rate and the render
        /// interval are written only when the wanted rate changes.
        /// </summary>
        private int _appliedFps;

        /// <summary>
        /// True while the render interval is raised for idling; only Update sets it.
        /// </summary>
        public static bool RenderingIdle { get; private set; }

        private void Awake()
        {
            QualitySettings.vSyncCount = 0;
            QualitySettings.antiAliasing = 0;
            Application.targetFrameRate = POINTER_FPS;
            _appliedFps = POINTER_FPS;
            SetupScene();
        }

        private void Update()
        {
            // Pointer activity means movement, any of the three mouse buttons held, a scroll, or
            // an active trackpad pinch.
            bool pointerActivity = UnityEngine.Input.mousePosition != _lastMousePosition
                || UnityEngine.Input.GetMouseButton(0) || UnityEngine.Input.GetMouseButton(1) || UnityEngine.Input.GetMouseButton(2)
                || UnityEngine.Input.mouseScrollDelta != Vector2.zero
                || MiroRo.Input.TrackpadPinchInterop.IsPinching();
            // While the Writer View's Voice Actor is active, any held key
            // counts as pointer activity.
            if (!pointerActivity && UnityEngine.Input.anyKey && Flow.WriterViewMode.Instance != null
                && Flow.WriterViewMode.Instance.IsActive && Flow.WriterViewMode.Instance.IsVoiceActor)
            {
                pointerActivity = true;
            }

            if (pointerActivity)
            {
                _lastMousePosition = UnityEngine.Input.mousePosition;
                _lastPointerTime = Time.unscaledTime;
                _lastActivityTime = Time.unscaledTime;
            }
            else if (UnityEngine.Input.anyKey)
            {
                // A key without pointer activity keeps the app from idling but leaves the pointer
                // time alone, so the rate falls to the keyboard rate 1.5 seconds after the pointer
                // stops.
                _lastActivityTime = Time.unscaledTime;
            }

            // Losing focus makes the app idle at once, whatever the input. Example: the pointer
            // moves at t=10, giving 120 fps through t=11.5; ordinary keys held until t=12 then
            // give 60 fps; with no input afterwards, t=17.1 is past the five-second limit and the
            // rate drops to 30.
            bool idle = !_hasFocus || Time.unscaledTime - _lastActivityTime > IDLE_AFTER_SECONDS;
            int wantFps = idle ? IDLE_FPS
                : Time.unscaledTime - _lastPointerTime <= POINTER_RECENT_SECONDS ? POINTER_FPS : KEYBOARD_FPS;
            if (wantFps != _appliedFps)
            {
                Application.targetFrameRate = wantFps;
                _appliedFps = wantFps;
                // Idle always maps to 30 fps and non-idle to 60 or 120, so every change of the
                // idle state also changes the rate and reaches this check; when activity resumes,
                // the interval goes back to rendering every frame.
                if (idle != RenderingIdle)
                {
                    UnityEngine.Rendering.OnDemandRendering.renderFrameInterval =
                        idle ? IDLE_RENDER_INTERVAL : 1;
                    RenderingIdle = idle;
                }
            }
        }

        /// <summary>
        /// Starts true so the app is not treated as unfocused before the first focus callback.
        /// </summary>
        private bool _hasFocus = true;

        private void OnApplicationFocus(bool hasFocus)
        {
            _hasFocus = hasFocus;
            // Regaining focus restarts the idle timer, which would otherwise still be old and keep
            // the app idle until new input. The pointer time is left as it was, so the rate comes
            // back at 60 until the pointer moves.
            if (hasFocus) _lastActivityTime = Time.unscaledTime;
        }

        private void SetupScene()
        {
            // Migration runs before any manager exists. Only a failed outcome is kept, on a static
            // property of ProjectLaunchUI because that panel is created later in this method; any
            // other result sets the property to null.
            var migrated = LegacyProjectMigrator.Run();
            ProjectLaunchUI.PendingMigrationFailure =
                migrated.Result == LegacyProjectMigrator.Code.Fail ? migrated : (LegacyProjectMigrator.Outcome?)null;

            Data.BundledStorySeeder.Run();

            // Each block below adds its component on a new GameObject only when that type's
            // Instance is null, so one that is already registered is kept and not duplicated.
            if (StoryRegistry.Instance == null)
            {
                var registryObj = new GameObject("StoryRegistry");
                registryObj.AddComponent<StoryRegistry>();
            }

            // Create CardManager
            if (CardManager.Instance == null)
            {
                var cardManagerObj = new GameObject("CardManager");
                cardManagerObj.AddComponent<CardManager>();
            }

            if (BankManagerBehaviour.Instance == null)
            {
                var bankObj = new GameObject("BankManagerBehaviour");
                bankObj.AddComponent<BankManagerBehaviour>();
                Debug.Log("[GameManager] Created BankManagerBehaviour");
            }

            // Show the licence card when it is due.
            if (LicenceCard.ShouldShow) LicenceCard.Show();

            // Analytics pulse; skipped when PT_DRIVE_PROJECT is set.
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PT_DRIVE_PROJECT")))
            {
                // An empty variable counts as unset here, so the runner is still created.
                var pulseObj = new GameObject("PulseRunner");
                pulseObj.AddComponent<PulseRunner>();
            }

            if (UndoSystem.Instance == null)
            {
                var undoObj = new GameObject("UndoSystem");
                undoObj.AddComponent<UndoSystem>();
                Debug.Log("[GameManager] Created UndoSystem");
            }

            if (TheaterExporter.Instance == null)
            {
                var theaterObj = new GameObject("TheaterExporter");
                theaterObj.AddComponent<TheaterExporter>();
                Debug.Log("[GameManager] Created TheaterExporter");
            }

            if (ProjectLaunchUI.Instance == null)
            {
                var launchUIObj = new GameObject("ProjectLaunchUI");
                launchUIObj.AddComponent<ProjectLaunchUI>();
                Debug.Log("[GameManager] Created ProjectLaunchUI");
            }

            if (SimpleTextInput.Instance == null)
            {
                var tiObj = new GameObject("SimpleTextInput");
                tiObj.AddComponent<SimpleTextInput>();
                Debug.Log("[GameManager] Created SimpleTextInput");
            }

            if (DeetsPanel.Instance == null)
            {
                var deetsObj = new GameObject("DeetsPanel");
                deetsObj.AddComponent<DeetsPanel>();
                Debug.Log("[GameManager] Created DeetsPanel");
            }

            if (ElementPreviewPanel.Instance == null)
            {
                var previewObj = new GameObject("ElementPreviewPanel");
                previewObj.AddComponent<ElementPreviewPanel>();
                Debug.Log("[GameManager] Created ElementPreviewPanel");
            }

            if (QuizRunner.Instance == null)
            {
                var quizObj = new GameObject("QuizRunner");
                quizObj.AddComponent<QuizRunner>();
                Debug.Log("[GameManager] Created QuizRunner");
            }

            if (PlacementGhost.Instance == null)
            {
                var ghostObj = new GameObject("PlacementGhost");
                ghostObj.AddComponent<PlacementGhost>();
                Debug.Log("[GameManager] Created PlacementGhost");
            }

            if (ElementHandHUD.Instance == null)
            {
                var handHudObj = new GameObject("ElementHandHUD");
                handHudObj.AddComponent<ElementHandHUD>();
                Debug.Log("[GameManager] Created ElementHandHUD");
            }

            // Setup camera controller
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Without a main camera no CameraController is added; one already on the main
                // camera is kept.
                if (cam.GetComponent<CameraController>() == null)
                {
                    cam.gameObject.AddComponent<CameraController>();
                }
            }

            // Ensure InputHandler singleton exists
            if (FindObjectOfType<InputHandler>() == null)
            {
                // InputHandler and, later, FpsCounter are looked for across the scene and, when
                // absent, added to this GameObject rather than to one of their own.
                gameObject.AddComponent<InputHandler>();
            }

            // Create ConnectionRenderer
            if (ConnectionRenderer.Instance == null)
            {
                var renderObj = new GameObject("ConnectionRenderer");
                renderObj.AddComponent<ConnectionRenderer>();
            }

            // Create HomecomingLinkRenderer
            if (HomecomingLinkRenderer.Instance == null)
            {
                var renderObj = new GameObject("HomecomingLinkRenderer");
                renderObj.AddComponent<HomecomingLinkRenderer>();
            }

            // Create GhostConnectionPreview for drag line visualization
            if (GhostConnectionPreview.Instance == null)
            {
                var ghostObj = new GameObject("GhostConnectionPreview");
                ghostObj.AddComponent<GhostConnectionPreview>();
            }

            // Create BackgroundSetup
            if (BackgroundSetup.Instance == null)
            {
                var bgObj = new GameObject("BackgroundSetup");
                bgObj.AddComponent<BackgroundSetup>();
            }

            // Create ForkManager
            if (ForkManager.Instance == null)
            {
                var forkObj = new GameObject("ForkManager");
                forkObj.AddComponent<ForkManager>();
            }

            // Create BubbleManager
            if (BubbleManager.Instance == null)
            {
                var bubbleObj = new GameObject("BubbleManager");
                bubbleObj.AddComponent<BubbleManager>();
            }

            if (TurnThreadRenderer.Instance == null)
            {
                var tracesObj = new GameObject("TurnThreadRenderer");
                tracesObj.AddComponent<TurnThreadRenderer>();
            }

            // Create MakeMode behaviour
            if (LayoutMakerViewMode.Instance == null)
            {
                var makeObj = new GameObject("LayoutMakerViewMode");
                makeObj.AddComponent<LayoutMakerViewMode>();
            }

            // Create StoryWalkMode for Walk playback animation
            if (StoryWalkMode.Instance == null)
            {
                var walkObj = new GameObject("StoryWalkMode");
                walkObj.AddComponent<StoryWalkMode>();
            }

            // Create WriterViewMode
            if (WriterViewMode.Instance == null)
            {
                var walkObj = new GameObject("WriterViewMode");
                walkObj.AddComponent<WriterViewMode>();
            }

            // LOGIC panel
            if (LogicManagerPanel.Instance == null)
            {
                var panelObj = new GameObject("LogicManagerPanel");
                panelObj.AddComponent<LogicManagerPanel>();
            }

            // LISTEN panel
            if (ListenManagerPanel.Instance == null)
            {
                var lmp = new GameObject("ListenManagerPanel");
                lmp.AddComponent<ListenManagerPanel>();
            }

            // LOOK panel
            if (LookManagerPanel.Instance == null)
            {
                var lookObj = new GameObject("LookManagerPanel");
                lookObj.AddComponent<LookManagerPanel>();
            }

            // LANGUAGE panel
            if (LanguageManagerPanel.Instance == null)
            {
                var lmp = new GameObject("LanguageManagerPanel");
                lmp.AddComponent<LanguageManagerPanel>();
            }

            // LEGEND panel
            if (LegendManagerPanel.Instance == null)
            {
                var lgp = new GameObject("LegendManagerPanel");
                lgp.AddComponent<LegendManagerPanel>();
            }

            // Managers' lineup panel
            if (ManagersLineupPanel.Instance == null)
            {
                var mlp = new GameObject("ManagersLineupPanel");
                mlp.AddComponent<ManagersLineupPanel>();
            }
            
            // Create FPS counter
            if (FindObjectOfType<FpsCounter>() == null)
            {
                gameObject.AddComponent<FpsCounter>();
            }

            // Setup scene lighting
            SetupLighting();
        }

        private void SetupLighting()
        {
            // Reuses the first Light the search returns, of whatever type, or creates a
            // directional one; the settings below are applied in both cases and overwrite what the
            // scene had.
            Light existing = FindObjectOfType<Light>();
            if (existing == null)
            {
                var lightObj = new GameObject("Directional Light");
                existing = lightObj.AddComponent<Light>();
                existing.type = LightType.Directional;
            }
            existing.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            existing.intensity = 1.2f;
            existing.color = Palette.SceneLight;
            existing.shadows = LightShadows.None;
        }
    }
}
