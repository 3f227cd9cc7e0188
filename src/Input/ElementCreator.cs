/*
 * Drives every way a new story element is created on the map: hotkeys and SetPendingElementType
 * send each element type to its own quiz, to the preview panel, or to plain click placement. Most
 * quiz flows create the element at OffscreenPosition when the quiz is confirmed, store its id in
 * _previewCommittedId, re-arm pendingType and show the placement ghost. The next accepted map
 * click in TryHandleClick then moves that existing element instead of creating another, while
 * ClearAllPending unregisters anything created but not yet placed. Forks are authored as a run of
 * cases collected in _forkCaseIds, with the fork's prompt stashed until a case is placed.
 * History-check cases loop through condition quizzes that write condition rows into the bank.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;
using System.Globalization;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Flow;
using MiroRo.Grid;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using TMPro;

namespace MiroRo.Input
{
    public class ElementCreator
    {
        /// <summary>
        /// RefreshDependencies replaces registry and cardManager, so every later registry call,
        /// including the removals in ClearAllPending, goes to whichever registry was set last.
        /// turnController is set only by the constructor and is cancelled whenever another creation
        /// mode starts.
        /// </summary>
        private StoryRegistry registry;
        private CardManager cardManager;
        private TurnCreationController turnController;

        // Pending state for placing a new element on the map (click-to-place)
        private ElementType? pendingType = null;
        private bool pendingBeginning = false;

        public ElementType? PendingType
        {
            get { return pendingType; }
        }

        public bool IsPendingBeginning
        {
            get { return pendingBeginning; }
        }

        /// <summary>
        /// True while a click-placement type is armed or the beginning flag is set. Quiz flows that
        /// have already created an element offscreen re-arm pendingType, so this stays true until
        /// the placement click or a cancel clears it.
        /// </summary>
        public bool HasAnyPending
        {
            get { return pendingType.HasValue || pendingBeginning; }
        }

        /// <summary>
        /// Lets callers see which element type the open quiz belongs to; TickQuizState resets it
        /// once the quiz runner is idle.
        /// </summary>
        public ElementType? ActiveQuizType => _activeQuizType;

        /// <summary>The type of the element the pending quiz is authoring, or null when no quiz is live.</summary>
        private ElementType? _activeQuizType = null;

        // Element types whose creation goes through the preview panel when no quiz handles them.
        private static readonly HashSet<ElementType> PreviewTypes = new HashSet<ElementType>
        {
            ElementType.Frame,
            ElementType.Dialogue,
            ElementType.Description,
            ElementType.Action,
            ElementType.ChoiceCase,
            ElementType.EvaluateCase,
            ElementType.RiskCase
        };

        // Quiz-authored elements are created here and moved to the clicked position on placement.
        private static readonly Vector2 OffscreenPosition = new Vector2(-9999f, -9999f);

        // Which element the in-flight placement preview belongs to. Used on cancel
        // to unregister the preview element.
        private string _previewCommittedId = null;
        /// <summary>
        /// When non-null, PlacePreviewElement stacks these elements below the placed one and gives
        /// them its sheet, and ClearAllPending unregisters them; both of those paths set the field
        /// back to null.
        /// </summary>
        private List<string> _additionalPlacementIds = null;

        // Fork prompt text written before the case is placed; applied to the fork
        // entity once placement completes (see ApplyPendingForkPrompt).
        private string _pendingRiskPrompt = null;
        /// <summary>
        /// Each stashed prompt is consumed by its SetPending…PromptOnForkEntity method, which
        /// resets the field to null whether or not a fork entity was found to receive it.
        /// </summary>
        private string _pendingChoicePrompt = null;
        private string _pendingEvaluatePrompt = null;

        // A quoted line taken from a choice's button text; after placement the
        // dialogue quiz opens prefilled with it.
        private string _pendingSpokenLine = null;

        /// <summary>
        /// These labels are both the options shown in the check-type step and the values the
        /// confirm code compares answers against, so rewording one changes the matching as well as
        /// the display.
        /// </summary>
        private const string EvalCheckHappened = "whether a key event happened";
        private const string EvalCheckStatus = "a value I've been tracking";
        private const string EvalCheckAlways = "nothing... I just need an \"always true\" option";
        private const string EvalCheckRemove = "nothing... take this condition off the case";

        /// <summary>
        /// True while a history-check case is being filled outside a fork run. ClearAllPending uses
        /// it to decide whether _loneEvaluateCaseId still needs removing, and IsAuthoringFork
        /// reports it.
        /// </summary>
        private bool _authoringEvaluateCase;
        /// <summary>
        /// Set by OpenEvaluateQuiz for the duration of its condition quiz and cleared when that
        /// quiz finishes or is cancelled, so while set it names a case that exists only offscreen.
        /// </summary>
        private string _loneEvaluateCaseId;

        /// <summary>
        /// Shown as the show-type options and compared against the answer in RunShowIfQuiz's
        /// confirm, so the wording and the matching must stay in step.
        /// </summary>
        private const string ShowIfAlways = "always shown";
        private const string ShowIfValue = "shown only if a value is right";
        private const string ShowIfHappened = "shown only if a key event happened";

        /// <summary>
        /// Used both as the stored modType answers and, through the translation call, as their
        /// shown labels; Varies compares against WeightVaries.
        /// </summary>
        private const string WeightFixed = "ready to go";
        private const string WeightVaries = "needs to be adjusted by a tracked value";

        /// <summary>
        /// IsOriginName accepts either name, ignoring case and surrounding whitespace. A beginning
        /// created while there is no active origin is named ORIGIN_NAME without asking.
        /// </summary>
        private const string ORIGIN_NAME = "series beginning";
        private const string LEGACY_ORIGIN_NAME = "origin";

        /// <summary>
        /// Slider notch values paired index by index with FadeNotchLabels, so both must keep six
        /// entries in the same order. The chosen value comes back as text and is parsed with the
        /// invariant culture in OpenSoundQuiz.
        /// </summary>
        private static readonly float[] FadeNotchValues = { 0f, 1f, 2f, 3f, 4f, 5f };

        /// <summary>
        /// Upper bound on the cases of one fork run: AskForAnotherForkCase finishes without asking
        /// once this many exist, and AskForAnotherCondition leaves out its add-another-case option
        /// at this count.
        /// </summary>
        public const int MAX_FORK_CASES = 10;

        /// <summary>
        /// True from the confirm of the fork kind quiz until FinishForkCreation or
        /// AbortForkCreation; IsAuthoringFork reports it.
        /// </summary>
        private bool _authoringForkRun;

        /// <summary>
        /// Both shown as the kind options and compared in the fork quiz's step conditions and
        /// confirm code; any other or missing answer is treated as a choice fork.
        /// </summary>
        private const string ForkKindChoice = "giving the reader a choice";
        private const string ForkKindRandom = "setting up random outcomes";
        private const string ForkKindEvaluate = "checking what happened earlier";

        // Vertical gap between the staged cases of a fork being authored.
        private const float FORK_CASE_STAGING_SPREAD = 3f;

        /// <summary>
        /// CaseOrdinal indexes this by zero-based case position. Positions from 10 upward fall back
        /// to the one-based number, so index 10 gives "11".
        /// </summary>
        private static readonly string[] SPELLED_ORDINALS =
        {
            "first", "second", "third", "fourth", "fifth",
            "sixth", "seventh", "eighth", "ninth", "tenth"
        };

        /// <summary>
        /// Cases of the fork being authored, in creation order. Index 0 is handed to the placement
        /// ghost and the rest are returned by ConsumeForkExtraCases. The count also sets each new
        /// case's staging offset and the "again_" slot key.
        /// </summary>
        private readonly List<string> _forkCaseIds = new List<string>();
        /// <summary>
        /// Case type that AuthorNextForkCase creates; chosen once per fork run in the fork quiz's
        /// confirm and kept for every case of that run.
        /// </summary>
        private ElementType _forkCaseType = ElementType.ChoiceCase;

        /// <summary>
        /// Clears the active quiz type once the quiz it belonged to has closed.
        /// Called once per frame by <see cref="EditorController"/>.
        /// </summary>
        public void TickQuizState()
        {
            // The type is kept while the runner reports an active quiz and dropped on the first
            // tick after the runner is missing or inactive.
            if (_activeQuizType.HasValue && (QuizRunner.Instance == null || !QuizRunner.Instance.IsActive))
            {
                _activeQuizType = null;
            }
        }

        public ElementCreator(StoryRegistry registry, CardManager cardManager, TurnCreationController turnController)
        {
            this.registry = registry;
            this.cardManager = cardManager;
            this.turnController = turnController;
        }

        /// <summary>
        /// Swaps in a new registry and card manager but keeps the turn controller. Pending ids held
        /// in fields are plain strings, so later lookups and removals for them go to the new
        /// registry.
        /// </summary>
        public void RefreshDependencies(StoryRegistry registry, CardManager cardManager)
        {
            this.registry = registry;
            this.cardManager = cardManager;
        }

        /// <summary>Process keyboard hotkeys for element creation.</summary>
        public void ProcessHotkeys()
        {
            // While a TMP input field has focus the letter keys are text, so no creation mode may
            // start.
            if (EventSystem.current != null)
            {
                GameObject selected = EventSystem.current.currentSelectedGameObject;
                if (selected != null && selected.GetComponent<TMP_InputField>() != null)
                    return; // User is typing in a text field — skip hotkeys
            }

            // The keys are tested in this else-if order, so at most one creation mode starts per
            // frame even if several keys go down together. Most keys go through SetPending; B and
            // T are handled here because they bypass it.
            if (UnityEngine.Input.GetKeyDown(KeyCode.F))
                SetPending(ElementType.Frame);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.D))
                SetPending(ElementType.Dialogue);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.S))
                SetPending(ElementType.Sound);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.A))
                SetPending(ElementType.Action);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.R))
                SetPending(ElementType.RiskCase);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.E))
                SetPending(ElementType.EvaluateCase);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.C))
                SetPending(ElementType.ChoiceCase);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.M))
                SetPending(ElementType.Homecoming);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.Z))
                SetPending(ElementType.EndOfChapter);
            else if (UnityEngine.Input.GetKeyDown(KeyCode.B))
            {
                // When CanCreateBeginning refuses, the key does nothing and any current pending
                // state stays as it was. Otherwise click placement and any turn being drawn are
                // cleared before the beginning flow opens.
                if (CanCreateBeginning())
                {
                    pendingType = null;
                    pendingBeginning = false;
                    turnController.Cancel();
                    OpenBeginningQuiz();
                }
            }
            else if (UnityEngine.Input.GetKeyDown(KeyCode.T))
            {
                // Turn creation is started on the turn controller itself, so unlike every other
                // mode it is not cancelled here; only the click-placement state is cleared.
                turnController.StartCreation();
                pendingType = null;
                pendingBeginning = false;
            }
        }


        /// <summary>
        /// Attempt to place the pending element at the clicked location.
        /// The mouse position is in data-space (before pan/zoom transform).
        /// Returns list of created element IDs, or null if no pending state.
        /// </summary>
        public List<string> TryHandleClick(Vector2 mouseWorld)
        {
            // Three outcomes: null when nothing is armed, an empty list when the click is refused
            // and the ghost stays up, or the ids that were placed.
            if (pendingType.HasValue)
            {
                // A click where the ghost is blocked is ignored, keeping the ghost up
                // so it can be placed somewhere else.
                if (!WouldCreateConnection(pendingType.Value, mouseWorld))
                    return new List<string>();

                // If a quiz already authored the element, it exists in the registry —
                // just reposition it instead of creating a duplicate at the click site.
                if (!string.IsNullOrEmpty(_previewCommittedId))
                    return PlacePreviewElement(mouseWorld);

                // Types armed without a pre-created element, such as those with no quiz or preview
                // path, are created fresh at the click.
                return CreateElementAtPosition(pendingType.Value, mouseWorld);
            }

            return null; // No pending state
        }

        /// <summary>Would a new element of this type be allowed at this position?</summary>
        private bool WouldCreateConnection(ElementType type, Vector2 dataPos)
        {
            // Only the allowed flag matters for a click; the probe and the connection list are
            // used by UpdateGhostBlock to draw the preview.
            bool allowed;
            Element probe;
            List<Connection> connections;
            ProbePlacement(type, dataPos, out allowed, out probe, out connections);
            return allowed;
        }

        /// <summary>
        /// Resolve what a placement at this position would connect to. Beginnings
        /// are always allowed; a fork case dropped onto another case of the same
        /// type is allowed without a probe. Everything else is probed as a
        /// tile-sized element and allowed only if it would get connections.
        /// </summary>
        private void ProbePlacement(ElementType type, Vector2 dataPos, out bool allowed, out Element probe, out List<Connection> connections)
        {
            // Defaults are allowed with no probe and no connections, and each early return below
            // keeps them.
            probe = null;
            connections = null;
            allowed = true;
            // Beginnings skip every check, so they can be placed anywhere.
            if (type == ElementType.Beginning) return;
            // Without a registry or card manager nothing can be probed, so the placement is
            // allowed and the outputs stay null.
            if (registry == null || cardManager == null) return;

            var existing = registry.GetAllElements();
            // The three fork case types count as wide; they get the sibling test below and are
            // probed as a Frame.
            bool isWide = type == ElementType.ChoiceCase
                       || type == ElementType.EvaluateCase
                       || type == ElementType.RiskCase;

            if (isWide)
            {
                foreach (var other in existing)
                {
                    if (other.elementType != type) continue;
                    // A wide case dropped within 1.79 horizontally and 8.8 vertically of an
                    // existing case of the same type is allowed at once, without a probe. For
                    // example a ChoiceCase at (10, 5) beside one at (11, 12) passes, since 1 ≤
                    // 1.79 and 7 ≤ 8.8, while one at (12, 12) does not.
                    if (Mathf.Abs(dataPos.x - other.position.x) > 1.79f) continue;
                    if (Mathf.Abs(dataPos.y - other.position.y) > 8.8f) continue;
                    return;
                }
            }

            // Wide cases are probed as if they were a Frame rather than as their own type; other
            // types are probed as themselves at the data position.
            probe = ConnectionResolver.MakeProbe(isWide ? ElementType.Frame : type, dataPos);
            connections = ConnectionResolver.ResolveWithProbe(probe, existing, cardManager.CardWidth);
            // Allowed only when the probe would get at least one connection; an empty list blocks
            // the placement and tints the ghost.
            allowed = connections.Count > 0;
        }

        /// <summary>
        /// Tint the pending placement's ghost red where it can't be placed, and
        /// preview the connections it would get. No pending element means no ghost.
        /// </summary>
        public void UpdateGhostBlock(Vector2 dataPos)
        {
            // With nothing armed this returns before touching the ghost, so its tint and
            // connection preview stay as they were last set.
            if (!pendingType.HasValue) return;
            bool allowed;
            Element probe;
            List<Connection> preview;
            ProbePlacement(pendingType.Value, dataPos, out allowed, out probe, out preview);
            // For a beginning or a wide case stacked on a sibling the probe and preview are null,
            // and ShowFor receives those nulls.
            PlacementGhost.Instance?.SetBlocked(!allowed);
            GhostConnectionPreview.Instance?.ShowFor(probe, preview);
        }

        public void SetPendingElementType(ElementType type)
        {
            // Beginning and Turn have their own routes that never arm pendingType; every other
            // type goes through SetPending.
            if (type == ElementType.Beginning)
            {
                // A refused beginning returns before anything is cleared, so an armed placement or
                // a turn in progress survives.
                if (!CanCreateBeginning()) return;
                pendingBeginning = false;
                pendingType = null;
                turnController.Cancel();
                OpenBeginningQuiz();
            }
            else if (type == ElementType.Turn)
            {
                turnController.StartCreation();
                pendingType = null;
                pendingBeginning = false;
            }
            else
            {
                SetPending(type);
            }
        }

        /// <summary>
        /// Whether "new beginning" is allowed. Outside the chapter that holds the
        /// start element it always is; inside it, only while no beginning exists.
        /// </summary>
        public bool CanCreateBeginning()
        {
            // With no registry nothing can be checked, so a beginning is allowed.
            if (registry == null) return true;
            // The chapter holding the start element is compared with the current chapter; outside
            // it, any number of beginnings may be added.
            string chapterId = registry.ChapterOf(registry.StartElementId);
            if (registry.CurrentChapterId != chapterId)
                return true;
            // Inside the start element's chapter a single existing Beginning blocks a new one;
            // every element the registry returns is scanned.
            foreach (var el in registry.GetAllElements())
            {
                if (el.elementType != ElementType.Beginning) continue;
                return false; // a beginning already exists
            }
            return true;
        }

        /// <summary>
        /// Clear all pending state — frame, dialogue, and beginning. Also backs out
        /// of any fork or history check still being authored and closes open quizzes.
        /// </summary>
        public void ClearAllPending()
        {
            // A quiz-authored element is already registered — unregister it so
            // canceling doesn't leave a stray element behind.
            if (!string.IsNullOrEmpty(_previewCommittedId))
            {
                // The id is cleared right after removal so later steps, such as a quiz cancel
                // callback, have nothing left to remove or place.
                registry?.RemoveElement(_previewCommittedId);
                _previewCommittedId = null;
            }

            // Extra elements waiting to be stacked under the preview are unregistered too, then
            // the list is dropped.
            if (_additionalPlacementIds != null)
            {
                foreach (string extraId in _additionalPlacementIds)
                    registry?.RemoveElement(extraId);
                _additionalPlacementIds = null;
            }

            // Stashed prompts and the spoken line are dropped so they can't be applied to a later,
            // unrelated placement.
            _pendingRiskPrompt = null;
            _pendingChoicePrompt = null;
            _pendingEvaluatePrompt = null;
            _pendingSpokenLine = null;

            // Take the unfinished cases of a fork in progress back out of the map.
            if (_forkCaseIds.Count > 0)
            {
                // Every case of the fork in progress is removed, whether or not its quiz was
                // completed.
                foreach (string caseId in _forkCaseIds)
                    registry?.RemoveElement(caseId);
                _forkCaseIds.Clear();
            }
            _authoringForkRun = false;

            // A lone history check still being authored is removed again.
            if (_authoringEvaluateCase && !string.IsNullOrEmpty(_loneEvaluateCaseId))
                registry?.RemoveElement(_loneEvaluateCaseId);
            // The id and flag are reset whether or not a removal happened; a case owned by a fork
            // run was already removed through _forkCaseIds above.
            _loneEvaluateCaseId = null;
            _authoringEvaluateCase = false;

            // Open quizzes and the preview panel are cancelled after the pending elements are
            // gone, then the ghost is hidden.
            if (QuizRunner.Instance != null && QuizRunner.Instance.IsActive)
                QuizRunner.Instance.Cancel();
            if (ElementPreviewPanel.Instance != null && ElementPreviewPanel.Instance.IsOpen)
                ElementPreviewPanel.Instance.Cancel();

            PlacementGhost.Instance?.Hide();

            // The turn controller is cancelled as well, so after this call no creation mode of any
            // kind is active.
            pendingType = null;
            pendingBeginning = false;
            turnController.Cancel();
        }

        /// <summary>
        /// Returns the id of an element whose placement was provided by a
        /// pick-first quiz and clears that pending state. Returns null if there
        /// is none.
        /// </summary>
        public string ConsumeCommittedPlacement()
        {
            // Unlike ClearAllPending this keeps the element registered; the caller takes over its
            // placement. The spoken line is dropped, so the follow-up dialogue quiz that
            // PlacePreviewElement would open does not run on this path.
            string id = _previewCommittedId;
            _previewCommittedId = null;
            _pendingSpokenLine = null;
            PlacementGhost.Instance?.Hide();
            pendingType = null;
            pendingBeginning = false;
            return id;
        }

        /// <summary>
        /// Apply the still-pending fork prompt text to the fork entity of a case
        /// that has just been placed.
        /// </summary>
        public void ApplyPendingForkPrompt(string placedCaseId)
        {
            // All three setters run. Each one only resets its own stash when that stash is empty,
            // so only the prompt of the fork kind being authored is written.
            SetPendingChoicePromptOnForkEntity(placedCaseId);
            SetPendingRiskPromptOnForkEntity(placedCaseId);
            SetPendingEvaluatePromptOnForkEntity(placedCaseId);
        }

        private void SetPending(ElementType type)
        {
            // Frame: open its own quiz
            if (type == ElementType.Frame && QuizRunner.Instance != null)
            {
                // Each quiz branch clears the armed type and cancels the turn controller before
                // opening its flow; the quiz's confirm callback is what arms pendingType again.
                // When QuizRunner is missing, a type falls through to later branches and possibly
                // to plain click placement.
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenFrameQuiz();
                return;
            }

            // Dialogue: open its own authoring quiz (line -> character)
            if (type == ElementType.Dialogue && QuizRunner.Instance != null)
            {
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenDialogueQuiz();
                return;
            }

            if (type == ElementType.Sound && QuizRunner.Instance != null)
            {
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenSoundQuiz();
                return;
            }

            // Evaluate: condition quiz loops to add conditions
            if (type == ElementType.EvaluateCase
                && LogicManagerPanel.Instance != null
                && QuizRunner.Instance != null)
            {
                // This branch also needs LogicManagerPanel; without it an EvaluateCase falls
                // through to the preview panel, since it is in PreviewTypes.
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenEvaluateQuiz();
                return;
            }

            // Choice: prompt → button text
            if (type == ElementType.ChoiceCase
                && QuizRunner.Instance != null)
            {
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenChoiceQuiz();
                return;
            }

            // Action: tracked value picker + operation before placing
            if (type == ElementType.Action
                && LogicManagerPanel.Instance != null
                && QuizRunner.Instance != null)
            {
                // Like the Evaluate branch this needs LogicManagerPanel too; otherwise Action
                // falls through to the preview panel.
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenActionQuiz();
                return;
            }

            if (type == ElementType.Description
                && QuizRunner.Instance != null)
            {
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenDescriptionQuiz();
                return;
            }

            // End of Chapter: name quiz.
            if (type == ElementType.EndOfChapter
                && QuizRunner.Instance != null)
            {
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenEndOfChapterQuiz();
                return;
            }

            // Random: outcome + color quiz, then goes to map
            if (type == ElementType.RiskCase
                && QuizRunner.Instance != null)
            {
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenRiskQuiz();
                return;
            }

            // Homecoming: no quiz up front — the writer places the card, and its
            // arc is generated on placement (see FormalizeHomecomingArc).
            if (type == ElementType.Homecoming)
            {
                // Homecoming needs no quiz runner, so it is the one branch that runs even when
                // QuizRunner is missing.
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                StartHomecomingPlacement();
                return;
            }

            // Preview panel: writer picks/types a row first, then clicks the map to place.
            if (PreviewTypes.Contains(type) && ElementPreviewPanel.Instance != null)
            {
                // Reached by a PreviewTypes member whose quiz branch above did not apply, such as
                // a Frame or Dialogue while QuizRunner is missing.
                pendingType = null;
                pendingBeginning = false;
                turnController.Cancel();
                OpenPreview(type);
                return;
            }

            // Any remaining creatable types — place by click only.
            pendingType = type;
            // Types with no quiz or preview path, for example Sound while QuizRunner is missing,
            // stay armed here and are created by CreateElementAtPosition on the next accepted
            // click.
            pendingBeginning = false;
            turnController.Cancel();
        }

        // ── Frame ──

        private void OpenFrameQuiz()
        {
            // The active quiz type is set before Run so TickQuizState can reset it once this quiz
            // closes.
            _activeQuizType = ElementType.Frame;
            var quiz = new QuizDefinition
            {
                Title = Loc.T("Frame"),
                AccentColor = Palette.GetElementColor(ElementType.Frame),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "caption",
                        Prompt = Loc.T("Describe what you want to draw in this frame."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion
                    },
                    new QuizStep
                    {
                        Id = "nickname",
                        Prompt = Loc.T("What do we call this one?"),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Placeholder = Loc.T("A short, memorable name.")
                    }
                }
            };

            // Only the confirm creates anything; the cancel callback resets the pending id, the
            // armed type and the ghost.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The checkpoint is taken before the element is created, so the recorded state
                    // precedes every change below.
                    UndoSystem.Instance?.Checkpoint("create a frame");

                    string caption = answers.ContainsKey("caption") ? answers["caption"] : "";
                    string nickname = answers.ContainsKey("nickname") ? answers["nickname"] : "";
                    // A blank nickname falls back to "Description". Such a name skips FrameNaming
                    // and is instead made unique against this element and written as its stencil
                    // name, provided sanitising leaves something.
                    bool named = !string.IsNullOrWhiteSpace(nickname);
                    if (!named) nickname = "Description";
                    string stencilName = FrameSketchCanvas.SanitizeStencilName(nickname);

                    // Created offscreen; the placement click moves it to the map.
                    Element element = registry.CreateElementAt(ElementType.Frame, OffscreenPosition);
                    if (element != null)
                    {
                        if (named)
                        {
                            FrameNaming.Apply(element.id, stencilName);
                        }
                        else if (!string.IsNullOrEmpty(stencilName))
                        {
                            stencilName = FrameSketchCanvas.EnsureUniqueStencilName(stencilName, element.id);
                            element.stencilName = stencilName;
                            LookManagerPanel.OnStencilNameChanged(element.id, "", stencilName);
                        }

                        // A frame with no quad gets the default centred rectangle before its row
                        // is saved.
                        var frameData = BankManager.Instance?.Frames.Get(element.id);
                        if (frameData != null)
                        {
                            ParkFrameQuad(frameData);
                            BankManager.Instance.Frames.Update(frameData);

                            // The caption goes into the first supported language's entry and is
                            // centred in the quad set just above; SeatCaptionInQuad returns
                            // without changes when the quad is empty, so ParkFrameQuad must run
                            // first.
                            if (!string.IsNullOrEmpty(frameData.text_id))
                            {
                                string lang = BankManager.Instance.SupportedLanguages[0];
                                var bank = BankManager.Instance.GetLanguageBank(lang);
                                var entry = bank?.Get(frameData.text_id);
                                if (entry != null)
                                {
                                    // A null caption is stored as an empty string before it is
                                    // sized.
                                    entry.text = caption ?? "";
                                    SeatCaptionInQuad(entry, frameData.quad);
                                    bank.Update(entry);
                                }
                            }
                        }

                        // Arming pendingType with a committed id makes the next accepted click
                        // move this frame rather than create another.
                        _previewCommittedId = element.id;
                        pendingType = ElementType.Frame;
                        PlacementGhost.Instance?.Show(element.id, ElementType.Frame);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateFrame);
        }

        // ── Describe ──

        /// <summary>
        /// Authoring flow for a Description card: a single text field holding what
        /// we see and hear. Editing an existing description opens the same quiz
        /// with its text prefilled.
        /// </summary>
        public void OpenDescriptionQuiz(string editElementId = null)
        {
            // The same quiz creates or edits: a non-empty editElementId switches to edit mode,
            // which writes the text back and never arms placement.
            bool isEdit = !string.IsNullOrEmpty(editElementId);
            _activeQuizType = ElementType.Description;

            // Edit mode: prefill with the existing row's text. Creation mode: empty field.
            string prefillText = "";
            // Edit mode reads the current text from the first supported language; a missing row,
            // text_id or entry leaves the field empty.
            if (isEdit)
            {
                var data = BankManager.Instance?.Descriptions.Get(editElementId);
                if (data != null && !string.IsNullOrEmpty(data.text_id))
                {
                    prefillText = BankManager.Instance.GetLanguageBank(
                        BankManager.Instance.SupportedLanguages[0])?.Get(data.text_id)?.text ?? "";
                }
            }

            var textSteps = new List<QuizStep>
            {
                new QuizStep
                {
                    Id = "description",
                    Prompt = "Describe what we see and hear.",
                    InputType = QuizInputType.Text,
                    DisplayMode = QuizDisplayMode.Accordion,
                    DefaultValue = prefillText,
                    ShowLineBudget = true
                },
            };

            var quiz = new QuizDefinition
            {
                Title = "Description",
                AccentColor = Palette.GetElementColor(ElementType.Description),
                FillColor = Palette.OffWhite,
                Steps = textSteps
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The checkpoint label is chosen before any write, so the recorded state is
                    // from before the edit or creation.
                    UndoSystem.Instance?.Checkpoint(editElementId != null ?
                        "edit the description": "create a description");

                    string text = answers.ContainsKey("description") ? answers["description"] : "";

                    // Editing changes only the text entry. A description with no text_id or entry
                    // keeps its old state, though listeners are still notified.
                    if (isEdit)
                    {
                        var data = BankManager.Instance?.Descriptions.Get(editElementId);
                        if (data != null && !string.IsNullOrEmpty(data.text_id))
                        {
                            string lang = BankManager.Instance.SupportedLanguages[0];
                            var bank = BankManager.Instance.GetLanguageBank(lang);
                            var entry = bank?.Get(data.text_id);
                            if (entry != null)
                            {
                                entry.text = text;
                                bank.Update(entry);
                            }
                        }
                        // Notification and return end the edit; no element is created and the
                        // ghost is not touched.
                        StoryRegistry.Instance?.NotifyChanged();
                        return;
                    }

                    // New descriptions are created offscreen and moved by the placement click.
                    Vector2 createPos = OffscreenPosition;
                    Element element = registry.CreateElementAt(ElementType.Description, createPos);
                    if (element != null)
                    {
                        // Blank kind
                        var descData = BankManager.Instance?.Descriptions.Get(element.id);
                        if (descData != null)
                        {
                            // Every new description starts with its kind cleared to null.
                            descData.kind = null;
                            BankManager.Instance.Descriptions.Update(descData);
                        }

                        // Save the text entry.
                        if (!string.IsNullOrEmpty(text))
                        {
                            // The row is fetched again for its text_id. An empty answer skips this
                            // block, leaving whatever text the new entry already had.
                            var data = BankManager.Instance?.Descriptions.Get(element.id);
                            if (data != null && !string.IsNullOrEmpty(data.text_id))
                            {
                                string lang = BankManager.Instance.SupportedLanguages[0];
                                var bank = BankManager.Instance.GetLanguageBank(lang);
                                var entry = bank?.Get(data.text_id);
                                if (entry != null)
                                {
                                    entry.text = text;
                                    bank.Update(entry);
                                }
                            }
                        }

                        _previewCommittedId = element.id;
                        pendingType = ElementType.Description;
                        PlacementGhost.Instance?.Show(element.id, ElementType.Description);
                    }
                },
                onCancel: () => {
                    // Returning before the resets keeps any other placement that is armed, since
                    // an edit never set one.
                    if (isEdit)
                    {
                        // Cancelling an edit leaves the description exactly as it was.
                        return;
                    }
                    _previewCommittedId = null;
                    pendingType = null;
                    PlacementGhost.Instance?.Hide();
                },
                QuizKind.CreateDescription, editElementId, null, null, null
            );
        }

        /// <summary>
        /// Open the dialogue authoring quiz, optionally prefilled with a spoken line
        /// taken from the choice quiz that called it.
        /// </summary>
        private void OpenDialogueQuiz(string prefilledLine = null)
        {
            // The registry's selected language wins; otherwise the first supported language, and
            // "english" when there is no bank or no languages.
            string CurrentLanguage()
            {
                string language = StoryRegistry.Instance?.SelectedLanguage;
                if (language == null)
                {
                    if (BankManager.Instance == null || BankManager.Instance.SupportedLanguages.Count <= 0)
                        return "english";
                    language = BankManager.Instance.SupportedLanguages[0];
                }
                return language;
            }

            // The active quiz type is set before Run so TickQuizState can reset it once this quiz
            // closes.
            _activeQuizType = ElementType.Dialogue;
            // The color step's Condition is a predicate on the answers so far: it shows only while
            // a non-blank typed name is not already in use in CurrentLanguage.
            var quiz = new QuizDefinition
            {
                Title = "Dialogue",
                AccentColor = Palette.GetElementColor(ElementType.Dialogue),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "line",
                        Prompt = "What does the character say?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        // Toggleable; writes bubble_type = "thought" when on.
                        CheckboxId = "thought",
                        CheckboxLabel = "thought",
                        ShowLineBudget = true
                    },
                    new QuizStep
                    {
                        Id = "character",
                        Prompt = "Which character says it?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        SuggestCharacters = true
                    },
                    new QuizStep
                    {
                        Id = "charColor",
                        Prompt = "This is a new character. What color is their nametag?",
                        InputType = QuizInputType.Color,
                        DisplayMode = QuizDisplayMode.Accordion,
                        // Only shown while the typed character is still unknown.
                        Condition = (answers) =>
                            answers.ContainsKey("character") &&
                            !string.IsNullOrWhiteSpace(answers["character"]) &&
                            !LegendCharacterScanner.NameInUse(
                                CurrentLanguage(),
                                answers["character"].Trim(), null)
                    }
                }
            };

            // When a spoken line is passed in, the quiz is started at the "spoken" slot with the
            // line step prefilled; otherwise both of those arguments are null.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    UndoSystem.Instance?.Checkpoint("create a dialogue");

                    // Missing answers become empty strings; charColor is empty whenever its step
                    // stayed hidden.
                    string character = answers.ContainsKey("character") ? answers["character"] : "";
                    string line = answers.ContainsKey("line") ? answers["line"] : "";
                    string charColor = answers.ContainsKey("charColor") ? answers["charColor"] : "";

                    Element element = registry.CreateElementAt(ElementType.Dialogue, OffscreenPosition);
                    if (element != null)
                    {
                        // A thought line is shown in a thought balloon rather than a speech bubble.
                        DialogueData dlgData =
                            BankManager.Instance?.Dialogues.Get(element.id);
                        // The checkbox answer arrives as the string "true" when ticked; anything
                        // else leaves the default bubble type.
                        if (dlgData != null
                            && answers.TryGetValue("thought", out string thought)
                            && thought == "true")
                        {
                            dlgData.bubble_type = "thought";
                            BankManager.Instance.Dialogues.Update(dlgData);
                        }

                        // Save the text entry through the language bank.
                        if (dlgData != null && !string.IsNullOrEmpty(dlgData.text_id))
                        {
                            // Text is saved into the first supported language's entry. An empty
                            // character or line leaves that field as the new entry already had it.
                            string lang = BankManager.Instance.SupportedLanguages[0];
                            var bank = BankManager.Instance.GetLanguageBank(lang);
                            var entry = bank?.Get(dlgData.text_id);
                            if (entry != null)
                            {
                                if (!string.IsNullOrEmpty(character)) entry.character = character;
                                // After the text is set, the bubble width is recomputed with 600
                                // passed as the maximum width and re-centred by ReseatForWidth
                                // before the entry is saved.
                                if (!string.IsNullOrEmpty(line)) entry.text = line;
                                // Fit the bubble to what it now says.
                                ReseatForWidth(entry, LayoutMakerDialogueBubble.ComputeAutoFitWidthPx(
                                    entry.text, FontConfig.GetTMPFontAsset(), 600, false, true));
                                bank.Update(entry);
                            }
                        }

                        // Register a brand-new character with the Legend, carrying the
                        // color the writer just picked.
                        if (!string.IsNullOrEmpty(character)
                            && !LegendCharacterScanner.NameInUse(CurrentLanguage(), character.Trim(), null))
                        {
                            // NameInUse is checked again here, so a name that already exists is
                            // never registered a second time with the picked color.
                            LegendCharacterScanner.RegisterNewCharacter(CurrentLanguage(), character, charColor);
                        }

                        DialogueCollisionScanner.CheckAndResolve(element.id);

                        // Holding the id and the armed type hands the offscreen dialogue to the
                        // next accepted click.
                        _previewCommittedId = element.id;
                        // Keep pendingType set so the placement ghost follows the
                        // cursor until the writer clicks the map.
                        pendingType = ElementType.Dialogue;
                        PlacementGhost.Instance?.Show(element.id, ElementType.Dialogue);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateDialogue,
                null,
                string.IsNullOrEmpty(prefilledLine) ? null : "spoken",
                string.IsNullOrEmpty(prefilledLine)
                    ? null : new Dictionary<string, string> { ["line"] = prefilledLine },
                null
            );
        }

        /// <summary>Open the preview panel for a type; on confirm the element waits for a map click.</summary>
        private void OpenPreview(ElementType type)
        {
            // By the time onConfirm passes an id, the panel's element exists, so this only arms
            // the click that moves it and shows the ghost.
            ElementPreviewPanel.Instance.Open(type,
                onConfirm: (elementId) => {
                    _previewCommittedId = elementId;
                    // Keep pendingType armed so the click-to-place flow runs.
                    pendingType = type;
                    PlacementGhost.Instance?.Show(elementId, type);
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); }
            );
        }

        /// <summary>
        /// Finalize a pick-first element at the clicked map position. The element
        /// already exists in the registry — we just reposition it here.
        /// </summary>
        private List<string> PlacePreviewElement(Vector2 position)
        {
            // The id is copied to a local because the ghost's drop callback runs later, after
            // _previewCommittedId has been reset below.
            List<string> createdIds = new List<string>();
            string previewId = _previewCommittedId;

            // If the element has vanished, nothing is moved, but the pending state is still reset
            // and an empty list is returned.
            Element el = registry?.GetElement(previewId);
            if (el != null)
            {
                el.position = position;

                // A beginning roots its own sheet named "sheet_" plus its id, e.g. element b12
                // gets "sheet_b12"; an existing sheetId is kept.
                if (el.elementType == ElementType.Beginning)
                {
                    // Beginnings are sheet roots.
                    if (string.IsNullOrEmpty(el.sheetId))
                        el.sheetId = "sheet_" + el.id;
                }
                else if (string.IsNullOrEmpty(el.sheetId))
                {
                    // Take the sheet of whatever bubble is under the click.
                    var clickBubble = BubbleManager.Instance?.GetBubbleAtPosition(position);
                    // An element with no sheet joins the sheet of the bubble under the click, or
                    // gets an empty sheet id in open space.
                    el.sheetId = clickBubble != null ? clickBubble.syntheticSheetId : "";
                }

                // The stored position row is written only when it differs from the click, avoiding
                // a bank write when nothing moved.
                var placedPos = BankManager.Instance?.ElementPositions.Get(previewId);
                if (placedPos != null && (placedPos.position_x != position.x || placedPos.position_y != position.y))
                {
                    placedPos.position_x = position.x;
                    placedPos.position_y = position.y;
                    BankManager.Instance.ElementPositions.Update(placedPos);
                }

                // Additional elements that arrive with this one land stacked below it.
                if (_additionalPlacementIds != null)
                {
                    // Extras step down 3 units each: with the click at (4, 10), the first goes to
                    // (4, 7) and the second to (4, 4).
                    float step = -3f;
                    for (int i = 0; i < _additionalPlacementIds.Count; i++)
                    {
                        Element extra = registry?.GetElement(_additionalPlacementIds[i]);
                        // A missing extra is skipped but still uses its slot, so the later extras
                        // keep their spacing.
                        if (extra == null) continue;

                        Vector2 seat =
                            new Vector2(position.x, position.y + step * (i + 1));
                        extra.position = seat;
                        // Extras without a sheet inherit the placed element's sheet, which was
                        // settled above.
                        if (string.IsNullOrEmpty(extra.sheetId))
                            extra.sheetId = el.sheetId;

                        var extraPos =
                            BankManager.Instance?.ElementPositions.Get(
                                _additionalPlacementIds[i]);
                        if (extraPos != null
                            && (extraPos.position_x != seat.x
                                || extraPos.position_y != seat.y))
                        {
                            extraPos.position_x = seat.x;
                            extraPos.position_y = seat.y;
                            BankManager.Instance.ElementPositions.Update(extraPos);
                        }
                    }
                }


                // The id is recorded before the homecoming arc and the visual rebuild run; a
                // Homecoming's arc is formed here, from the position just committed.
                createdIds.Add(previewId);

                // A Homecoming brings its arc once its position is committed.
                if (el.elementType == ElementType.Homecoming)
                    FormalizeHomecomingArc(el);

                // Let the ghost land before rebuilding visuals.
                if (PlacementGhost.Instance != null && PlacementGhost.Instance.IsActive)
                {
                    // While the ghost is showing, the rebuild and the random-outcome prompt write
                    // wait for its DropToPosition callback; otherwise they run at once. Only the
                    // risk prompt is applied on this path.
                    PlacementGhost.Instance.DropToPosition(position, () =>
                    {
                        cardManager?.RebuildVisuals();
                        SetPendingRiskPromptOnForkEntity(previewId);
                    });
                }
                else
                {
                    cardManager?.RebuildVisuals();
                    SetPendingRiskPromptOnForkEntity(previewId);
                }
            }

            // These resets happen at once, before any deferred drop callback fires, which is why
            // the callback uses the local previewId.
            _previewCommittedId = null;
            pendingType = null; // mode exits after placing a single element
            _additionalPlacementIds = null;

            // A quoted button text stashed by OpenChoiceQuiz opens a dialogue quiz prefilled with
            // it once the choice is placed. The stash is cleared first, so the dialogue's own
            // placement does not reopen it.
            if (!string.IsNullOrEmpty(_pendingSpokenLine))
            {
                string line = _pendingSpokenLine;
                _pendingSpokenLine = null;
                OpenDialogueQuiz(line);
            }

            return createdIds;
        }

        /// <summary>
        /// Link a placed Homecoming to each candidate node it touches, unless that
        /// node is already linked to another existing Homecoming.
        /// </summary>
        private void FormalizeHomecomingArc(Element homecoming)
        {
            // Does nothing when the bank, registry, card manager or element is missing.
            var bm = BankManager.Instance;
            if (bm == null || registry == null || cardManager == null || homecoming == null) return;

            // The map gives, for each linked node, the id of the Homecoming it is linked to.
            var links = bm.GetHomecomingLinkMap();
            var candidates = ConnectionResolver.GetHomecomingArcCandidates(
                homecoming, registry.GetAllElements(), cardManager.CardWidth);

            foreach (string nodeId in candidates)
            {
                // A node is skipped only when it is linked to a different Homecoming that still
                // exists. A link to this Homecoming, or to one that has been removed, is
                // formalized again for this one.
                if (links.TryGetValue(nodeId, out string linked)
                    && linked != homecoming.id
                    && registry.GetElement(linked) != null)
                    continue;                                   // the link already exists

                // Each remaining candidate node is linked to this Homecoming, one call per node.
                bm.FormalizeHomecomingLink(nodeId, homecoming.id);
            }
        }


        /// <summary>
        /// Creates straight at the click for types armed without a pre-created element; sheetId is
        /// assigned unconditionally by the same rule as in PlacePreviewElement.
        /// </summary>
        private List<string> CreateElementAtPosition(ElementType elementType, Vector2 position)
        {
            List<string> createdIds = new List<string>();

            // The registry creates the element at the click position itself, so no position row
            // needs correcting afterwards.
            Element element = registry.CreateElementAt(elementType, position);

            if (element != null)
            {
                if (elementType == ElementType.Beginning)
                {
                    element.sheetId = "sheet_" + element.id;
                }
                else
                {
                    var clickBubble = BubbleManager.Instance?.GetBubbleAtPosition(position);
                    element.sheetId = clickBubble != null ? clickBubble.syntheticSheetId : "";
                }

                cardManager?.RebuildVisuals();
                createdIds.Add(element.id);
            }

            // The mode exits even when creation failed, so a failed click still disarms the type
            // and returns an empty list.
            pendingType = null; // mode exits after placing single element
            return createdIds;
        }

        // ==================== EVALUATE: CONDITION QUIZ ====================

        /// <summary>
        /// Wraps a case run's completion so the authoring flag is cleared before
        /// the caller's callback runs.
        /// </summary>
        private Action<bool> EndCaseRun(Action<bool> onDone)
        {
            // Every case-level flow wraps its callback this way so IsAuthoringFork turns false
            // before onDone runs, letting onDone start a new run that sets the flag again.
            return (another) =>
            {
                _authoringEvaluateCase = false;
                onDone?.Invoke(another);
            };
        }

        /// <summary>
        /// A lone history check: create the case, fill its conditions, then hand it
        /// to the placement ghost. Cancelling removes the case again.
        /// </summary>
        private void OpenEvaluateQuiz()
        {
            // The checkpoint precedes creation of the case, so the recorded state is from before
            // it.
            UndoSystem.Instance?.Checkpoint("create a history check");

            Element created = registry?.CreateElementAt(ElementType.EvaluateCase, OffscreenPosition);
            // If the registry is missing or refuses, the method stops and no quiz opens.
            if (created == null) return;

            string caseId = created.id;
            // During the quiz the case is tracked only through _loneEvaluateCaseId, which
            // ClearAllPending uses to remove it; ownership passes to _previewCommittedId when the
            // quiz finishes.
            _previewCommittedId = null;
            _loneEvaluateCaseId = caseId;

            // Not a fork run and no check-type choice offered, so the condition quiz goes straight
            // to picking a tracked value.
            RunEvaluateCaseQuiz(caseId, false, false,
                onDone: (_) =>
                {
                    // The add-another-case flag is ignored for a lone case; the case is handed to
                    // the ghost for placement.
                    _loneEvaluateCaseId = null;
                    _previewCommittedId = caseId;
                    pendingType = ElementType.EvaluateCase;
                    PlacementGhost.Instance?.Show(caseId, ElementType.EvaluateCase);
                },
                onCancel: () =>
                {
                    // Cancelling removes the offscreen case and resets the placement state.
                    _loneEvaluateCaseId = null;
                    registry?.RemoveElement(caseId);
                    _previewCommittedId = null;
                    pendingType = null;
                    PlacementGhost.Instance?.Hide();
                });
        }

        /// <summary>
        /// Fill a history check case with conditions. Backing out of the first
        /// condition of an empty case cancels it; otherwise the case is kept.
        /// </summary>
        public void RunEvaluateCaseQuiz(string caseId, bool inForkRun, bool offerCheckTypes, Action<bool> onDone, Action onCancel)
        {
            // The authoring flag is set only outside a fork run; a fork run keeps its own flag and
            // removes its own cases.
            _authoringEvaluateCase = !inForkRun;
            Action<bool> done = EndCaseRun(onDone);

            // Passing null as the condition id means this pass adds a new condition row rather
            // than editing one.
            RunEvaluateConditionQuiz(caseId, null, offerCheckTypes,
                (added) => AfterEvaluateCondition(caseId, inForkRun, offerCheckTypes, added, done),
                () =>
                {
                    // On cancel the flag is reset directly. A case with no conditions is handed to
                    // onCancel, while one already holding conditions finishes through onDone with
                    // no further case requested.
                    _authoringEvaluateCase = false;
                    if (ForkComputer.IsCaseEmpty(caseId))
                    {
                        onCancel?.Invoke();
                        return;
                    }
                    onDone?.Invoke(false);
                });
        }

        /// <summary>Change one existing condition of a case.</summary>
        public void EditEvaluateCondition(string caseId, string conditionId, Action onDone)
        {
            // Check types are always offered, including removal once the case has two or more
            // conditions; cancelling ends the run without changes.
            _authoringEvaluateCase = true;
            Action<bool> done = EndCaseRun((_) => onDone?.Invoke());

            RunEvaluateConditionQuiz(caseId, conditionId, true,
                (added) => AfterEvaluateCondition(caseId, false, true, added, done),
                () => done(false));
        }

        /// <summary>Add a further condition to an existing case.</summary>
        public void AddEvaluateCondition(string caseId, Action onDone)
        {
            // A null condition id adds a row; cancelling ends the run through the same wrapped
            // callback, so the flag is reset.
            _authoringEvaluateCase = true;
            Action<bool> done = EndCaseRun((_) => onDone?.Invoke());

            RunEvaluateConditionQuiz(caseId, null, true,
                (added) => AfterEvaluateCondition(caseId, false, true, added, done),
                () => done(false));
        }

        /// <summary>
        /// After a condition is written: once a case has exactly two conditions,
        /// ask whether all or any must hold, then offer to add more.
        /// </summary>
        private void AfterEvaluateCondition(string caseId, bool inForkRun, bool offerCheckTypes, bool added, Action<bool> onDone)
        {
            // The all-or-any question comes only when the new condition made the count exactly
            // two, so a third condition never asks again. Edits report added as false and skip it.
            if (added && ForkComputer.ConditionsOf(caseId).Count == 2)
            {
                AskEvaluateMatch(caseId, () => AskForAnotherCondition(caseId, inForkRun, offerCheckTypes, onDone));
                return;
            }

            AskForAnotherCondition(caseId, inForkRun, offerCheckTypes, onDone);
        }

        private void AskForAnotherCondition(string caseId, bool inForkRun, bool offerCheckTypes, Action<bool> onDone)
        {
            var options = new List<string>();
            // An always-true case can't take further conditions, so that option is left out.
            if (!IsAlwaysTrue(caseId))
                options.Add("add another condition to this case");

            // Inside a fork run the writer can add a case while fewer than MAX_FORK_CASES exist,
            // or place the fork. Outside it, a keep-as-is option is added only when adding a
            // condition is on offer.
            if (inForkRun)
            {
                if (_forkCaseIds.Count < MAX_FORK_CASES)
                    options.Add("add another case");
                options.Add("place this fork in my story");
            }
            else if (options.Count > 0)
            {
                options.Add("leave this case as it is");
            }

            // With nothing to offer, e.g. an always-true case outside a fork, or with no runner,
            // the run ends at once as done without another case.
            if (options.Count == 0 || QuizRunner.Instance == null)
            {
                onDone?.Invoke(false);
                return;
            }

            // The active quiz type is set before Run so TickQuizState can reset it once the
            // question closes.
            _activeQuizType = ElementType.EvaluateCase;
            var quiz = new QuizDefinition
            {
                Title = "Evaluate",
                AccentColor = Palette.GetElementColor(ElementType.EvaluateCase),
                FillColor = Palette.OffWhite,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "again",
                        Prompt = "I want to {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = options.ToArray()
                    }
                }
            };

            // The slot key carries the condition count, e.g. "again_2" after two conditions.
            // Cancelling ends as done without another case.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (a) =>
                {
                    // Adding a condition loops back through the condition quiz with the same
                    // settings. Any other pick ends the run, with true only for "add another
                    // case".
                    string picked = a.TryGetValue("again", out string v) ? v : "";
                    if (picked == "add another condition to this case")
                    {
                        RunEvaluateConditionQuiz(caseId, null, offerCheckTypes,
                            (added) => AfterEvaluateCondition(caseId, inForkRun, offerCheckTypes, added, onDone),
                            () => onDone?.Invoke(false));
                        return;
                    }
                    // Both "leave this case as it is" and "place this fork in my story" end with
                    // false.
                    onDone?.Invoke(picked == "add another case");
                },
                onCancel: () => onDone?.Invoke(false),
                QuizKind.CreateEvaluate, caseId,
                "again_" + ForkComputer.ConditionsOf(caseId).Count.ToString(), null, null);
        }

        private void AskEvaluateMatch(string caseId, Action then)
        {
            // Without a runner the question is skipped and the case keeps its current match.
            if (QuizRunner.Instance == null)
            {
                then?.Invoke();
                return;
            }

            _activeQuizType = ElementType.EvaluateCase;
            var quiz = new QuizDefinition
            {
                Title = "Evaluate",
                AccentColor = Palette.GetElementColor(ElementType.EvaluateCase),
                FillColor = Palette.OffWhite,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "match",
                        Prompt = "For the story to continue with this case, {0} of these conditions need to be met.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "all", "any" }
                    }
                }
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (a) =>
                {
                    UndoSystem.Instance?.Checkpoint("decide all or any");
                    // Anything but "any" is stored as "all". Cancelling also continues to the next
                    // question without changing the match.
                    SetCaseMatch(caseId, a.TryGetValue("match", out string m) && m == "any" ? "any" : "all");
                    then?.Invoke();
                },
                onCancel: () => then?.Invoke(),
                QuizKind.CreateEvaluate, caseId, "match", null, null);
        }

        public void SetCaseMatch(string caseId, string match)
        {
            var evalCase = BankManager.Instance?.EvaluateCases.Get(caseId);
            // No write or notification when the case row is missing or already holds this value.
            if (evalCase == null || evalCase.match == match) return;
            evalCase.match = match;
            BankManager.Instance.EvaluateCases.Update(evalCase);
            registry?.NotifyChanged();
        }

        /// <summary>
        /// Ask for one condition of a history check — a tracked value, a key event,
        /// "always true", or removing the condition — and write it to the case.
        /// onDone receives whether a new condition was added.
        /// </summary>
        private void RunEvaluateConditionQuiz(string caseId, string conditionId, bool offerCheckTypes, Action<bool> onDone, Action onCancel)
        {
            // The picked tracked value's id, or an empty string before one is picked.
            string GlobalRef(Dictionary<string, string> answers)
            {
                return answers.TryGetValue("globalId", out string id) ? id : "";
            }

            GlobalType GlobalTypeOf(Dictionary<string, string> answers)
            {
                GlobalType? type = BankManager.Instance?.Globals.Get(GlobalRef(answers))?.type;
                // The cast value matches none of Number, Switch or Word, so every type-specific
                // step stays hidden until a known value is picked.
                return type ?? (GlobalType)(-1); // no known value picked
            }

            _activeQuizType = ElementType.EvaluateCase;
            bool editing = conditionId != null;
            int conditionCount = ForkComputer.ConditionsOf(caseId).Count;
            // True for an empty case, or when editing the only condition. Editing in a
            // one-condition case therefore offers "always true", while editing in a case with
            // three offers removal.
            bool firstCondition = conditionCount == 0 || (editing && conditionCount == 1);
            string ordinal = CaseOrdinal(caseId);

            // The third check option depends on the case: removal when editing one of two or more
            // conditions, "always true" for a first condition, and none when adding a later
            // condition.
            string extraCheck = editing && conditionCount >= 2 ? EvalCheckRemove
                : firstCondition ? EvalCheckAlways
                : null;
            string[] checkOptions = extraCheck != null
                ? new string[] { EvalCheckStatus, EvalCheckHappened, extraCheck }
                : new string[] { EvalCheckStatus, EvalCheckHappened };

            string checkPrompt = editing ? "I want this condition to check {0}."
                : !firstCondition ? "For this case, I also want to check {0}."
                : ordinal != null ? "This is the " + ordinal + " " + CaseNoun(ElementType.Evaluate) + ". I want to check {0}."
                : "I want to check {0}.";

            // Declared before assignment so the Condition lambda can refer to the step and rewrite
            // its Prompt with the picked value's description each time it is evaluated.
            QuizStep numberOperatorStep = null;
            numberOperatorStep = new QuizStep
            {
                Id = "operator",
                Prompt = "",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new string[] { "equal to", "greater than", "less than", "anything besides" },
                Condition = (answers) =>
                {
                    // The prompt quotes the picked value's description, falling back to its id;
                    // the step shows only for Number values.
                    numberOperatorStep.Prompt = "The story will continue down this route if \""
                        + GetGlobalDescription(GlobalRef(answers)) + "\" is {0} another amount.";
                    return GlobalTypeOf(answers) == GlobalType.Number;
                }
            };

            // Several steps share the ids "precision" and "value". Their Conditions exclude each
            // other (greater than versus less than; word versus typed number versus picked
            // variable), so at most one of each writes the answer.
            var quiz = new QuizDefinition
            {
                Title = "Evaluate",
                AccentColor = Palette.GetElementColor(ElementType.EvaluateCase),
                FillColor = Palette.OffWhite,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "checkType",
                        Prompt = checkPrompt,
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = checkOptions,
                        Condition = (answers) => offerCheckTypes
                    },
                    new QuizStep
                    {
                        Id = "globalId",
                        Prompt = "I want to check {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "this value" },
                        AutoLaunchInterceptor = true,
                        Condition = (answers) =>
                            !offerCheckTypes
                            || (answers.TryGetValue("checkType", out string check) && check == EvalCheckStatus),
                        OptionInterceptor = (selected, resume) =>
                        {
                            // An empty pick resumes with nulls; otherwise the id is stored and the
                            // quoted description is shown.
                            ValuePickerPanel.EnsureExists().OpenPickMode((pickedId) =>
                            {
                                if (string.IsNullOrEmpty(pickedId))
                                {
                                    resume(null, null);
                                    return;
                                }
                                resume(pickedId, "\"" + GetGlobalDescription(pickedId) + "\"");
                            });
                        }
                    },
                    numberOperatorStep,
                    new QuizStep
                    {
                        Id = "precision",
                        Prompt = "To be precise... {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "greater than or equal to", "greater than and not equal to" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("operator")
                            && answers["operator"] == "greater than"
                    },
                    new QuizStep
                    {
                        Id = "precision",
                        Prompt = "To be precise... {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "less than or equal to", "less than and not equal to" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("operator")
                            && answers["operator"] == "less than"
                    },
                    new QuizStep
                    {
                        Id = "switchValue",
                        Prompt = "If it’s {0}, then the story will continue down this road.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "on", "off" },
                        Condition = (answers) => GlobalTypeOf(answers) == GlobalType.Switch
                    },
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = "The story will go down this road if the word is...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Placeholder = "",
                        Condition = (answers) => GlobalTypeOf(answers) == GlobalType.Word
                    },
                    new QuizStep
                    {
                        Id = "numValueSource",
                        Prompt = "...{0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "a number", "a variable" },
                        Condition = (answers) => GlobalTypeOf(answers) == GlobalType.Number
                    },
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = "Which is...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        NumericOnly = true,
                        Placeholder = "0",
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("numValueSource")
                            && answers["numValueSource"] == "a number"
                    },
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = "Which is {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "this variable" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("numValueSource")
                            && answers["numValueSource"] == "a variable",
                        OptionInterceptor = (selected, resume) =>
                        {
                            // The second value picker is limited to Number values, so a number is
                            // only compared with another number.
                            OpenNumberVariablePicker(resume);
                        }
                    }
                }
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The checkpoint is taken on every confirm, even when the chosen path ends up
                    // writing nothing.
                    UndoSystem.Instance?.Checkpoint(editing ? "change the check" : "set up the check");

                    // When the check-type step is hidden (offerCheckTypes false), the answer
                    // defaults to a tracked-value check.
                    string checkType = answers.TryGetValue("checkType", out string chosen) ? chosen : EvalCheckStatus;

                    if (checkType == EvalCheckAlways)
                    {
                        // Always-true ends without adding a condition, so no all-or-any question
                        // follows.
                        MakeCaseAlwaysTrue(caseId);
                        onDone?.Invoke(false);
                        return;
                    }

                    if (checkType == EvalCheckRemove)
                    {
                        // Removal of the edited condition also reports nothing added.
                        RemoveEvaluateCondition(caseId, conditionId);
                        onDone?.Invoke(false);
                        return;
                    }

                    if (checkType == EvalCheckHappened)
                    {
                        // Without WriterViewMode no key event can be picked, and the run ends with
                        // nothing written.
                        var viewMode = WriterViewMode.Instance;
                        if (viewMode == null)
                        {
                            onDone?.Invoke(false);
                            return;
                        }

                        // The flag is captured by both callbacks, so the end callback reports a
                        // new condition only when a key event was picked and this was not an edit.
                        bool wrote = false;
                        viewMode.BeginKeyEventPick(caseId,
                            (picked) =>
                            {
                                WriteKeyEventCondition(caseId, conditionId, picked);
                                wrote = true;
                            },
                            () => onDone?.Invoke(wrote && !editing));
                        return;
                    }

                    // The refinement wins over the operator, so "greater than" refined to "greater
                    // than and not equal to" becomes ">". A value with neither answer stays "==",
                    // which covers every switch and word check.
                    string op = "==";
                    if (answers.ContainsKey("precision"))
                        op = OperatorFromPrecision(answers["precision"]);
                    else if (answers.ContainsKey("operator"))
                        op = OperatorFromComparison(answers["operator"]);

                    string val = "";
                    bool isGlobal = false;

                    // A switch stores "true" only for "on"; "off" or a missing answer gives
                    // "false".
                    if (GlobalTypeOf(answers) == GlobalType.Switch)
                    {
                        val = answers.ContainsKey("switchValue")
                              && answers["switchValue"] == "on"
                              ? "true"
                              : "false";
                    }
                    else
                    {
                        // Word and number checks take the typed or picked value; isGlobal marks a
                        // picked variable, whose id is stored as the value.
                        val = answers.ContainsKey("value") ? answers["value"] : "";
                        isGlobal = answers.ContainsKey("numValueSource")
                                   && answers["numValueSource"] == "a variable";
                    }

                    // With no value picked, nothing is written and the run continues as if no
                    // condition were added.
                    if (string.IsNullOrEmpty(GlobalRef(answers)))
                    {
                        onDone?.Invoke(false);
                        return;
                    }

                    // Reports a new condition only when adding, which is what triggers the
                    // all-or-any question at two conditions.
                    WriteValueCondition(caseId, conditionId, GlobalRef(answers), op, val, isGlobal);
                    onDone?.Invoke(!editing);
                },
                onCancel: () => onCancel?.Invoke(),
                QuizKind.CreateEvaluate, caseId, conditionId ?? "add_" + conditionCount.ToString(), null, null);
        }

        /// <summary>Operator for a "to be precise" answer.</summary>
        private static string OperatorFromPrecision(string precision)
        {
            // Unknown labels fall back to "==".
            switch (precision)
            {
                case "greater than or equal to":      return ">=";
                case "greater than and not equal to": return ">";
                case "less than or equal to":         return "<=";
                case "less than and not equal to":    return "<";
                default:                              return "==";
            }
        }

        /// <summary>Operator for a plain comparison answer.</summary>
        private static string OperatorFromComparison(string comparison)
        {
            // Only "equal to" and "anything besides" map here; "greater than" and "less than" are
            // refined by the precision step, and if no refinement came back they fall back to
            // "==".
            switch (comparison)
            {
                case "equal to":         return "==";
                case "anything besides": return "!=";
                default:                 return "==";
            }
        }

        /// <summary>The row to write a condition into: the edited one if still active, else a new row.</summary>
        private EvaluateConditionData ConditionRow(string caseId, string conditionId)
        {
            // Returns null when the bank or case id is missing, so the write methods then do
            // nothing.
            var conditions = BankManager.Instance?.EvaluateConditions;
            if (conditions == null || string.IsNullOrEmpty(caseId)) return null;

            var row = conditionId != null ? conditions.Get(conditionId) : null;
            // An edited row that was deactivated meanwhile is not revived; a fresh row under the
            // case takes its place.
            if (row == null || !row.active)
                return conditions.CreateForParent(caseId);
            return row;
        }

        private void WriteValueCondition(string caseId, string conditionId, string globalId, string op, string value, bool isGlobal)
        {
            var row = ConditionRow(caseId, conditionId);
            if (row == null) return;
            // Every field is overwritten, so a row that was a key-event check becomes a plain
            // value check.
            row.key_event = false;
            row.@global = globalId;
            row.@operator = op;
            row.value = value;
            row.is_global = isGlobal;
            BankManager.Instance.EvaluateConditions.Update(row);
            // A real condition means the case is no longer always true, so that flag is cleared
            // before listeners are notified.
            ClearAlwaysTrue(caseId);
            registry?.NotifyChanged();
        }

        public void WriteKeyEventCondition(string caseId, string conditionId, string elementId)
        {
            // An empty pick leaves the case untouched.
            if (string.IsNullOrEmpty(elementId)) return;
            var row = ConditionRow(caseId, conditionId);
            if (row == null) return;
            row.key_event = true;
            row.@global = elementId;
            // A key event is stored as the picked element id compared "==" to "true", with
            // is_global off.
            row.@operator = "==";
            row.value = "true";
            row.is_global = false;
            BankManager.Instance.EvaluateConditions.Update(row);
            ClearAlwaysTrue(caseId);
            registry?.NotifyChanged();
        }

        private void RemoveEvaluateCondition(string caseId, string conditionId)
        {
            var conditions = BankManager.Instance?.EvaluateConditions;
            if (conditions == null || string.IsNullOrEmpty(conditionId)) return;
            // The row is deactivated rather than deleted, then the remaining conditions' orders
            // are renumbered.
            conditions.Deactivate(conditionId);
            conditions.RecompactOrders(caseId);
            registry?.NotifyChanged();
        }

        private static bool IsAlwaysTrue(string caseId)
        {
            var bm = BankManager.Instance;
            if (bm == null) return false;
            // The is_else flag on the case row is what marks a case as always true.
            return bm.EvaluateCases.Get(caseId)?.is_else == true;
        }

        private void MakeCaseAlwaysTrue(string caseId)
        {
            // Every condition under the case is deactivated before is_else is set, so an
            // always-true case holds no active conditions.
            BankManager.Instance?.EvaluateConditions.DeactivateByParent(caseId);
            var evalCase = BankManager.Instance?.EvaluateCases.Get(caseId);
            if (evalCase == null) return;
            evalCase.is_else = true;
            BankManager.Instance.EvaluateCases.Update(evalCase);
            StoryRegistry.Instance?.NotifyChanged();
        }

        private void ClearAlwaysTrue(string caseId)
        {
            var evalCase = BankManager.Instance?.EvaluateCases.Get(caseId);
            // No write when the case is missing or already not always true.
            if (evalCase == null || !evalCase.is_else) return;
            evalCase.is_else = false;
            BankManager.Instance.EvaluateCases.Update(evalCase);
        }

        /// <summary>Map a comparison label to its operator.</summary>
        private static string ResolveOperatorFromLabel(string label)
        {
            // Unrecognised labels map to "=="; for example "is at least" gives ">=".
            switch (label)
            {
                case "is equal to": return "==";
                case "is not equal to": return "!=";
                case "is less than": return "<";
                case "is greater than": return ">";
                case "is at most": return "<=";
                case "is at least": return ">=";
                default: return "==";
            }
        }

        // ==================== CHOICE: SHOW IF ====================

        /// <summary>
        /// Decide when a choice option is shown: always, when a tracked value is
        /// right, or when a key event happened.
        /// </summary>
        public void RunShowIfQuiz(
            string caseId,
            Action onDone)
        {
            bool ValueRoute(
                Dictionary<string, string> answers)
            {
                return answers.TryGetValue(
                        "showType",
                        out string showType)
                    && showType == ShowIfValue;
            }

            string GlobalRef(Dictionary<string, string> answers)
            {
                return answers.TryGetValue("globalId", out string id) ? id : "";
            }

            GlobalType GlobalTypeOf(Dictionary<string, string> answers)
            {
                GlobalType? type = BankManager.Instance?.Globals.Get(GlobalRef(answers))?.type;
                return type ?? (GlobalType)(-1); // no known value picked
            }

            // Nothing opens without a runner or a case id.
            if (QuizRunner.Instance == null ||
                string.IsNullOrEmpty(caseId))
            {
                return;
            }

            // The active quiz type is set before Run so TickQuizState can reset it once this quiz
            // closes.
            _activeQuizType =
                ElementType.ChoiceCase;

            QuizStep numberOperatorStep =
                null;
            // Declared before assignment so its Condition can rewrite the prompt with the picked
            // value's description.
            numberOperatorStep = new QuizStep
            {
                Id = "operator",
                Prompt = "",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new string[] { "equal to", "greater than", "less than", "anything besides" },
                Condition = (answers) =>
                {
                    numberOperatorStep.Prompt =
                        "This choice appears if \"" + GetGlobalDescription(GlobalRef(answers)) + "\" is {0} another amount.";
                    return GlobalTypeOf(answers) == GlobalType.Number;
                }
            };

            // The steps mirror the history-check quiz, except that the second number source is
            // labelled "another value" and the confirm code tests that label. The shared
            // "precision" and "value" ids again have mutually exclusive Conditions.
            var quiz = new QuizDefinition
            {
                Title = "Show If",
                AccentColor = Palette.GetElementColor(
                    ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "showType",
                        Prompt = "This choice is {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { ShowIfAlways, ShowIfValue, ShowIfHappened },
                        Condition = (answers) => true
                    },
                    new QuizStep
                    {
                        Id = "globalId",
                        Prompt = "It hinges on {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "this value" },
                        AutoLaunchInterceptor = true,
                        Condition = ValueRoute,
                        OptionInterceptor = (selected, resume) =>
                        {
                            // Any tracked value can be picked here; its type then decides which of
                            // the following steps appear.
                            ValuePickerPanel.EnsureExists().OpenPickMode(
                                (pickedId) =>
                                {
                                    if (string.IsNullOrEmpty(pickedId))
                                    {
                                        resume(null, null);
                                        return;
                                    }

                                    resume(pickedId,
                                        "\"" + GetGlobalDescription(pickedId) + "\"");
                                });
                        }
                    },
                    numberOperatorStep,
                    new QuizStep
                    {
                        Id = "precision",
                        Prompt = "To be precise... {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "greater than or equal to", "greater than and not equal to" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("operator")
                            && answers["operator"] == "greater than"
                    },
                    new QuizStep
                    {
                        Id = "precision",
                        Prompt = "To be precise... {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "less than or equal to", "less than and not equal to" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("operator")
                            && answers["operator"] == "less than"
                    },
                    new QuizStep
                    {
                        Id = "switchValue",
                        Prompt = "If it’s {0}, the choice appears.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "on", "off" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Switch
                    },
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = "The choice appears if the word is...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Placeholder = "",
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Word
                    },
                    new QuizStep
                    {
                        Id = "numValueSource",
                        Prompt = "...{0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "a number", "another value" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                    },
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = "Which is...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        NumericOnly = true,
                        Placeholder = "0",
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("numValueSource")
                            && answers["numValueSource"] == "a number"
                    },
                    new QuizStep
                    {
                        Id = "value",
                        Prompt = "Which is {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "this value" },
                        Condition = (answers) =>
                            GlobalTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("numValueSource")
                            && answers["numValueSource"] == "another value",
                        OptionInterceptor = (selected, resume) =>
                        {
                            OpenNumberVariablePicker(resume);
                        }
                    }
                }
            };

            // Cancelling does nothing and does not call onDone.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The checkpoint is taken on confirm, before any write, including the
                    // key-event path.
                    UndoSystem.Instance?.Checkpoint("edit when this option shows");

                    string showType =
                        answers.TryGetValue(
                            "showType",
                            out string chosen)
                            ? chosen
                            : ShowIfAlways;

                    // A key-event gate is written only if a key event is picked; onDone is handed
                    // to the pick and runs when the pick ends.
                    if (showType == ShowIfHappened)
                    {
                        WriterViewMode.Instance?.BeginKeyEventPick(
                            caseId,
                            (pickedId) =>
                                SetChoiceGateKeyEvent(caseId, pickedId),
                            onDone);
                        return;
                    }

                    // Without the choice case row nothing can be written, so the flow just ends.
                    var cc =
                        BankManager.Instance?
                            .ChoiceCases.Get(caseId);

                    if (cc == null)
                    {
                        onDone?.Invoke();
                        return;
                    }

                    // "always shown", or a value route with nothing picked, clears the gate.
                    if (showType == ShowIfAlways ||
                        string.IsNullOrEmpty(GlobalRef(answers)))
                    {
                        ClearChoiceGate(cc);
                    }
                    else
                    {
                        // The refinement wins over the operator, as in the history check; a switch
                        // or word gate stays "==".
                        string op = "==";

                        if (answers.ContainsKey("precision"))
                        {
                            op = OperatorFromPrecision(answers["precision"]);
                        }
                        else if (answers.ContainsKey("operator"))
                        {
                            op = OperatorFromComparison(answers["operator"]);
                        }

                        string val = "";
                        bool isGlobal = false;

                        if (GlobalTypeOf(answers) == GlobalType.Switch)
                        {
                            val = answers.ContainsKey("switchValue")
                                  && answers["switchValue"] == "on"
                                  ? "true"
                                  : "false";
                        }
                        else
                        {
                            val = answers.ContainsKey("value")
                                  ? answers["value"]
                                  : "";

                            isGlobal =
                                answers.ContainsKey("numValueSource")
                                && answers["numValueSource"] == "another value";
                        }

                        // A value gate turns gate_key_event off and overwrites every gate field,
                        // so no part of an earlier gate is left behind.
                        cc.gate_global = GlobalRef(answers);
                        cc.gate_operator = op;
                        cc.gate_value = val;
                        cc.gate_is_global = isGlobal;
                        cc.gate_key_event = false;

                        // After the row is saved, any separate gate-condition rows under the case
                        // are deactivated, so only these fields describe the gate.
                        BankManager.Instance.ChoiceCases.Update(cc);
                        BankManager.Instance.ChoiceGateConditions
                            ?.DeactivateByParent(caseId);
                        registry?.NotifyChanged();
                    }

                    onDone?.Invoke();
                },
                onCancel: () => { },
                QuizKind.CreateChoice, caseId, "showif", null, null);
        }

        /// <summary>Remove a choice's gate so it is always shown.</summary>
        private void ClearChoiceGate(ChoiceCaseData cc)
        {
            // Every gate field goes back to its no-gate value: empty global and value, "=="
            // operator, both flags off.
            cc.gate_global = "";
            cc.gate_operator = "==";
            cc.gate_value = "";
            cc.gate_is_global = false;
            cc.gate_key_event = false;
            BankManager.Instance.ChoiceCases.Update(cc);
            BankManager.Instance.ChoiceGateConditions
                ?.DeactivateByParent(cc.id);
            registry?.NotifyChanged();
        }

        /// <summary>Gate a choice on a key event having happened.</summary>
        public void SetChoiceGateKeyEvent(string caseId, string elementId)
        {
            var cc = BankManager.Instance?.ChoiceCases.Get(caseId);
            // A missing case or empty pick leaves the gate unchanged.
            if (cc == null || string.IsNullOrEmpty(elementId)) return;
            cc.gate_global = elementId;
            cc.gate_operator = "==";
            cc.gate_value = "true";
            cc.gate_is_global = false;
            cc.gate_key_event = true;
            BankManager.Instance.ChoiceCases.Update(cc);
            BankManager.Instance.ChoiceGateConditions?.DeactivateByParent(caseId);
            registry?.NotifyChanged();
        }

        /// <summary>
        /// Set a random outcome's weight, optionally adjusted by a tracked value.
        /// </summary>
        public void RunWeightQuiz(string caseId, Action onDone)
        {
            // The picked tracked value's id, or an empty string before one is picked.
            string ModGlobal(Dictionary<string, string> answers)
            {
                return answers.TryGetValue("modGlobal", out string id) ? id : "";
            }

            bool Varies(Dictionary<string, string> answers)
            {
                return answers.TryGetValue("modType", out string modType) && modType == WeightVaries;
            }

            // Nothing opens without a runner or a case id.
            if (QuizRunner.Instance == null || string.IsNullOrEmpty(caseId)) return;
            _activeQuizType = ElementType.RiskCase;

            // The existing weight is rounded for the prefill, so 2.6 shows as "3"; a missing row
            // prefills "1".
            var existing = BankManager.Instance?.RiskCases.Get(caseId);

            QuizStep operatorStep = null;
            // Declared before assignment so its Condition can fill the prompt. The Options are the
            // stored answers and the OptionLabels are what is shown, so "goes down by" is
            // displayed as "combined with the opposite of".
            operatorStep = new QuizStep
            {
                Id = "modOperator",
                Prompt = "",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new string[] { "goes up by", "goes down by", "is multiplied by", "is divided by" },
                OptionLabels = new string[] {
                    Loc.T("combined with"),
                    Loc.T("combined with the opposite of"),
                    Loc.T("is multiplied by"),
                    Loc.T("is divided by")
                },
                Condition = (answers) =>
                {
                    // Hidden until a varying weight has a picked value. {1} is replaced with that
                    // value's description while {0} is left for the runner to fill with the picked
                    // option.
                    if (!Varies(answers) ||
                        string.IsNullOrEmpty(ModGlobal(answers)))
                    {
                        return false;
                    }

                    operatorStep.Prompt =
                        Loc.T("The weight {0} \"{1}\".")
                            .Replace("{1}", GetGlobalDescription(ModGlobal(answers)));

                    return true;
                }
            };

            var quiz = new QuizDefinition
            {
                Title = Loc.T("Weight"),
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "weight",
                        Prompt = Loc.T("A weight of 2 is twice as likely to happen as a weight of 1."),
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        NumericOnly = true,
                        Placeholder = "1",
                        DefaultValue = existing != null ? Mathf.RoundToInt(existing.weight).ToString() : "1",
                        Condition = (answers) => true
                    },
                    new QuizStep
                    {
                        Id = "modType",
                        Prompt = Loc.T("This weight is {0}."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { WeightFixed, WeightVaries },
                        OptionLabels = new string[] { Loc.T(WeightFixed), Loc.T(WeightVaries) },
                        Condition = (answers) => true
                    },
                    new QuizStep
                    {
                        Id = "modGlobal",
                        Prompt = Loc.T("It leans on {0}."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "this value" },
                        OptionLabels = new string[] { Loc.T("this value") },
                        AutoLaunchInterceptor = true,
                        Condition = Varies,
                        OptionInterceptor = (selected, resume) =>
                        {
                            // The picker is limited to Number values, so a weight is only adjusted
                            // by a number.
                            OpenNumberVariablePicker(resume);
                        }
                    },
                    operatorStep
                }
            };

            // The slot is "weight". Cancelling does nothing and does not call onDone.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    UndoSystem.Instance?.Checkpoint("set an outcome's weight");

                    // With no row, onDone still runs so the caller's flow continues.
                    var cc = BankManager.Instance?.RiskCases.Get(caseId);
                    if (cc == null) { onDone?.Invoke(); return; }

                    // Non-numeric weight text leaves the current weight alone; values below 1 are
                    // raised to 1, so 0 or -3 become 1.
                    if (answers.TryGetValue("weight", out string weightText)
                        && int.TryParse(weightText, out int weight))
                    {
                        cc.weight = Mathf.Max(1, weight);
                    }

                    // "goes down by" maps to "-", "is multiplied by" to "*", "is divided by" to
                    // "/", and anything else, including "goes up by" or no answer, to "+".
                    if (Varies(answers)
                        && !string.IsNullOrEmpty(ModGlobal(answers)))
                    {
                        cc.mod = ModGlobal(answers);
                        cc.mod_operator = answers.TryGetValue("modOperator", out string modOp)
                            ? (modOp == "goes down by" ? "-"
                              : modOp == "is multiplied by" ? "*"
                              : modOp == "is divided by" ? "/"
                              : "+")
                            : "+";
                    }
                    else
                    {
                        // A fixed weight, or a varying one with nothing picked, clears both
                        // modifier fields.
                        cc.mod = "";
                        cc.mod_operator = "";
                    }

                    BankManager.Instance.RiskCases.Update(cc);
                    registry?.NotifyChanged();
                    onDone?.Invoke();
                },
                onCancel: () => { },
                QuizKind.RiskDeets, caseId, "weight", null, null);
        }

        private void OpenChoiceQuiz()
        {
            // The active quiz type is set before Run so TickQuizState can reset it once this quiz
            // closes.
            _activeQuizType = ElementType.ChoiceCase;
            var quiz = new QuizDefinition
            {
                Title = "Choice",
                AccentColor = Palette.GetElementColor(ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "prompt",
                        Prompt = "What's the choice prompt?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion
                    },
                    new QuizStep
                    {
                        Id = "buttonText",
                        Prompt = "What's the button text for the first option?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion
                    }
                }
            };

            // The prompt is stashed rather than written, since the fork entity it belongs to is
            // looked up only after the case is placed.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    string prompt = answers.ContainsKey("prompt") ? answers["prompt"] : "";
                    string bt = answers.ContainsKey("buttonText") ? answers["buttonText"] : "";

                    // Stash the prompt; it is applied to the fork entity after placement.
                    _pendingChoicePrompt = string.IsNullOrEmpty(prompt) ? null : prompt;

                    // Created offscreen; the placement click moves it.
                    Element el = registry.CreateElementAt(ElementType.ChoiceCase, OffscreenPosition);
                    if (el != null)
                    {
                        // Apply the writer's button text at authoring time.
                        var cc = BankManager.Instance?.ChoiceCases.Get(el.id);
                        // Button text is written only when it is non-empty and the case already
                        // has a text entry.
                        if (!string.IsNullOrEmpty(bt) && cc != null && !string.IsNullOrEmpty(cc.text_id))
                        {
                            string lang = BankManager.Instance.SupportedLanguages[0];
                            var bank = BankManager.Instance.GetLanguageBank(lang);
                            var entry = bank?.Get(cc.text_id);
                            if (entry != null)
                            {
                                // After the text is set, the button is refitted with 384 as the
                                // width argument and re-centred by ReseatForWidth.
                                entry.text = bt;
                                // Fit it as a button (384 px cap).
                                ReseatForWidth(entry, LayoutMakerDialogueBubble.ComputeAutoFitWidthPx(
                                    entry.text, FontConfig.GetTMPFontAsset(), 384, true, false));
                                bank.Update(entry);
                            }
                        }

                        // Quoted button text, e.g. "Run!" with its quotes, stashes Run! so a
                        // dialogue quiz opens with it after placement; unquoted text stashes null.
                        _pendingSpokenLine = ExtractQuotedLine(bt);
                        _previewCommittedId = el.id;
                        pendingType = ElementType.ChoiceCase;
                        PlacementGhost.Instance?.Show(el.id, ElementType.ChoiceCase);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; _pendingChoicePrompt = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateChoice);
        }

        /// <summary>
        /// The text inside a fully quoted line (straight or curly quotes), or null
        /// when there is none.
        /// </summary>
        private static string ExtractQuotedLine(string s)
        {
            // Null or empty input has no quoted line.
            if (string.IsNullOrEmpty(s)) return null;

            string t = s.Trim();
            if (t.Length < 2) return null;

            // Opening and closing marks are tested separately, so mixed styles such as a straight
            // opening quote with a curly closing one are accepted.
            bool open = t[0] == '"' || t[0] == '\u201C';
            bool close = t[t.Length - 1] == '"' || t[t.Length - 1] == '\u201D';
            if (!open || !close) return null;

            // The inner text is trimmed; a pair of quotes with nothing or only spaces between them
            // gives null, as does a single quote mark.
            string inner = t.Substring(1, t.Length - 2).Trim();
            return string.IsNullOrEmpty(inner) ? null : inner;
        }

        // ── Homecoming: place the card first ──

        /// <summary>
        /// Start a Homecoming: the writer places the card; the arc is generated at
        /// that placement (see <see cref="FormalizeHomecomingArc"/>).
        /// </summary>
        private void StartHomecomingPlacement()
        {
            // No quiz: the card is created offscreen and handed to the ghost at once, and
            // PlacePreviewElement forms its arc on the click.
            Element el = registry.CreateElementAt(ElementType.Homecoming, OffscreenPosition);
            if (el == null) return;

            _previewCommittedId = el.id;
            pendingType = ElementType.Homecoming;
            pendingBeginning = false;
            PlacementGhost.Instance?.Show(el.id, ElementType.Homecoming);
        }

        // ── Beginning ──

        /// <summary>
        /// Without an active origin the new beginning becomes the series beginning
        /// directly; otherwise the writer names it first.
        /// </summary>
        private void OpenBeginningQuiz()
        {
            // The active quiz type is set first, even on the path that creates the origin without
            // a quiz.
            _activeQuizType = ElementType.Beginning;

            // With no active origin the new beginning becomes the start element and is named
            // ORIGIN_NAME without asking, after any other beginning holding an origin name is
            // renamed.
            if (!HasActiveOrigin())
            {
                Element origin = registry.CreateElementAt(ElementType.Beginning, OffscreenPosition);
                if (origin != null)
                {
                    DisplaceNamedOrigin(origin.id);
                    SetBeginningName(origin.id, ORIGIN_NAME);
                    StoryRegistry.Instance?.SetStartElement(origin.id);
                    _previewCommittedId = origin.id;
                    pendingType = ElementType.Beginning;
                    PlacementGhost.Instance?.Show(origin.id, ElementType.Beginning);
                }
                return;
            }

            var quiz = new QuizDefinition
            {
                Title = "Beginning",
                AccentColor = Palette.GetElementColor(ElementType.Beginning),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "name",
                        Prompt = "Name this beginning.",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = ""
                    }
                }
            };

            // Only the confirm creates the beginning; the cancel callback resets the pending id,
            // the armed type and the ghost.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The name is trimmed and a null answer becomes empty.
                    string name = answers.ContainsKey("name") ? (answers["name"] ?? "").Trim() : "";
                    bool claimsOrigin = IsOriginName(name);

                    Element el = registry.CreateElementAt(ElementType.Beginning, OffscreenPosition);
                    if (el != null)
                    {
                        // Typing an origin name takes over the start element: the other holder of
                        // that name is renamed and this beginning becomes the start. The typed
                        // spelling is kept, e.g. "Origin".
                        if (claimsOrigin)
                        {
                            DisplaceNamedOrigin(el.id);
                            SetBeginningName(el.id, name);
                            StoryRegistry.Instance?.SetStartElement(el.id);
                        }
                        else if (!string.IsNullOrEmpty(name))
                        {
                            // Taken names get a suffix from 2 upward, compared case-insensitively:
                            // with "Forest" and "forest 2" taken, "Forest" becomes "Forest 3". An
                            // empty name leaves the beginning unnamed.
                            string baseName = name;
                            int suffix = 2;
                            while (IsBeginningNameTaken(name))
                            {
                                name = string.Format("{0} {1}", baseName, suffix);
                                suffix++;
                            }
                            SetBeginningName(el.id, name);
                        }

                        _previewCommittedId = el.id;
                        pendingType = ElementType.Beginning;
                        PlacementGhost.Instance?.Show(el.id, ElementType.Beginning);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateBeginning);
        }

        private bool HasActiveOrigin()
        {
            // An origin exists only when the start element id resolves to an active Beginnings
            // row.
            string startId = StoryRegistry.Instance?.StartElementId;
            if (string.IsNullOrEmpty(startId)) return false;
            var beginning = BankManager.Instance?.Beginnings.Get(startId);
            return beginning != null && beginning.active;
        }

        private static bool IsOriginName(string name)
        {
            // Blank names never count, so an unnamed beginning is never displaced.
            if (string.IsNullOrWhiteSpace(name)) return false;
            string trimmed = name.Trim();
            return trimmed.Equals(ORIGIN_NAME, StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals(LEGACY_ORIGIN_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Rename any other beginning that holds the origin name to "old ...".</summary>
        private void DisplaceNamedOrigin(string claimantId)
        {
            // Without the bank there is nothing to rename.
            var beginnings = BankManager.Instance?.Beginnings.GetActive();
            if (beginnings == null) return;

            foreach (var beginning in beginnings)
            {
                if (beginning.id == claimantId || !IsOriginName(beginning.name)) continue;

                // Each other active beginning with an origin name becomes "old" plus its trimmed
                // name, suffixed like new names: "origin" becomes "old origin", or "old origin 2"
                // if that is taken.
                string baseName = "old " + beginning.name.Trim();
                string newName = baseName;
                int suffix = 2;
                while (IsBeginningNameTaken(newName))
                {
                    newName = string.Format("{0} {1}", baseName, suffix);
                    suffix++;
                }
                beginning.name = newName;
                BankManager.Instance.Beginnings.Update(beginning);
            }
        }

        private void SetBeginningName(string elementId, string name)
        {
            // A missing row leaves the name unset without error.
            var beginning = BankManager.Instance?.Beginnings.Get(elementId);
            if (beginning != null)
            {
                beginning.name = name;
                BankManager.Instance.Beginnings.Update(beginning);
            }
        }

        // ── End of Chapter ──

        private void OpenEndOfChapterQuiz()
        {
            // The active quiz type is set before Run so TickQuizState can reset it once this quiz
            // closes.
            _activeQuizType = ElementType.EndOfChapter;
            var quiz = new QuizDefinition
            {
                Title = "End of Chapter",
                AccentColor = Palette.GetElementColor(ElementType.EndOfChapter),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "name",
                        Prompt = "Name this ending",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true
                    }
                }
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The name is used as typed, without trimming.
                    string name = answers.ContainsKey("name") ? answers["name"] : "";

                    Element el = registry.CreateElementAt(ElementType.EndOfChapter, OffscreenPosition);
                    if (el != null)
                    {
                        // The name is made unique among active endings with suffixes from 2,
                        // compared case-insensitively; an empty name leaves the row unnamed.
                        if (!string.IsNullOrEmpty(name))
                        {
                            string baseName = name;
                            int suffix = 2;
                            while (IsEocNameTaken(name))
                            {
                                name = string.Format("{0} {1}", baseName, suffix);
                                suffix++;
                            }

                            var eoc = BankManager.Instance?.Eocs.Get(el.id);
                            if (eoc != null)
                            {
                                eoc.name = name;
                                BankManager.Instance.Eocs.Update(eoc);
                            }
                        }

                        _previewCommittedId = el.id;
                        pendingType = ElementType.EndOfChapter;
                        PlacementGhost.Instance?.Show(el.id, ElementType.EndOfChapter);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateEndOfChapter);
        }

        private bool IsEocNameTaken(string name)
        {
            // Without the bank no name counts as taken; unnamed endings never match.
            var eocs = BankManager.Instance?.Eocs.GetActive();
            if (eocs == null) return false;
            foreach (var eoc in eocs)
            {
                if (!string.IsNullOrEmpty(eoc.name) && eoc.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ── Sound ──

        private static string[] FadeNotchLabels
        {
            get
            {
                // A new array is built on each access; it must stay index-aligned with
                // FadeNotchValues.
                return new string[]
                {
                    Loc.T("Instant"), Loc.T("1 second"), Loc.T("2 seconds"),
                    Loc.T("3 seconds"), Loc.T("4 seconds"), Loc.T("5 seconds")
                };
            }
        }

        private string GetAudioDescription(string audioId)
        {
            var audio = BankManager.Instance?.AudioManager.Get(audioId);
            // Falls back to the id when the audio is missing or undescribed.
            if (audio == null || string.IsNullOrEmpty(audio.description)) return audioId;
            return audio.description;
        }

        /// <summary>Resume a quiz step with an audio the writer picks in the listen manager.</summary>
        private void PickAudio(Action<string, string> resume)
        {
            // An empty pick resumes with nulls; otherwise the id is stored and its quoted
            // description is shown.
            if (ListenManagerPanel.Instance == null) return;
            ListenManagerPanel.Instance.OpenPickMode((pickedId) =>
            {
                if (string.IsNullOrEmpty(pickedId))
                {
                    resume(null, null);
                    return;
                }
                resume(pickedId, "\"" + GetAudioDescription(pickedId) + "\"");
            });
        }

        private void OpenSoundQuiz()
        {
            // Starting and Stopping read the first answer, so switching intent swaps which audio
            // and fade steps appear.
            bool Starting(Dictionary<string, string> answers) =>
                answers.ContainsKey("intent") && answers["intent"] == "start";
            bool Stopping(Dictionary<string, string> answers) =>
                answers.ContainsKey("intent") && answers["intent"] == "stop";

            _activeQuizType = ElementType.Sound;
            // Two steps share the id "audioId": the start path always picks a specific audio,
            // while the stop path can store "music" or "sfx" for a whole group instead of an id.
            var quiz = new QuizDefinition
            {
                Title = Loc.T("Sound"),
                AccentColor = Palette.GetElementColor(ElementType.Sound),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "intent",
                        Prompt = Loc.T("I want to {0} a sound."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "start", "stop" },
                        OptionLabels = new string[] { Loc.T("start"), Loc.T("stop") }
                    },
                    new QuizStep
                    {
                        Id = "audioId",
                        Prompt = Loc.T("The sound is {0}."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "a specific audio" },
                        OptionLabels = new string[] { Loc.T("a specific audio") },
                        AutoLaunchInterceptor = true,
                        Condition = Starting,
                        OptionInterceptor = (selected, resume) => PickAudio(resume)
                    },
                    new QuizStep
                    {
                        Id = "audioId",
                        Prompt = Loc.T("I want to stop playing {0}."),
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "all music", "all sound effects", "a specific audio" },
                        OptionLabels = new string[] { Loc.T("all music"), Loc.T("all sound effects"), Loc.T("a specific audio") },
                        Condition = Stopping,
                        OptionInterceptor = (selected, resume) =>
                        {
                            // Group stops resume at once without opening the listen manager; only
                            // "a specific audio" goes to the picker.
                            if (selected == "all music")
                            {
                                resume("music", Loc.T("all music"));
                                return;
                            }
                            if (selected == "all sound effects")
                            {
                                resume("sfx", Loc.T("all sound effects"));
                                return;
                            }
                            PickAudio(resume);
                        }
                    },
                    new QuizStep
                    {
                        Id = "fadeIn",
                        Prompt = Loc.T("And the fade-in will be..."),
                        InputType = QuizInputType.Slider,
                        DisplayMode = QuizDisplayMode.Accordion,
                        SliderNotchValues = FadeNotchValues,
                        SliderNotchLabels = FadeNotchLabels,
                        SliderDefaultIndex = 0,
                        Condition = Starting
                    },
                    new QuizStep
                    {
                        Id = "fadeOut",
                        Prompt = Loc.T("And the fade-out will be..."),
                        InputType = QuizInputType.Slider,
                        DisplayMode = QuizDisplayMode.Accordion,
                        SliderNotchValues = FadeNotchValues,
                        SliderNotchLabels = FadeNotchLabels,
                        SliderDefaultIndex = 0,
                        Condition = Stopping
                    }
                }
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The checkpoint is taken before the element is created.
                    UndoSystem.Instance?.Checkpoint("create a sound");

                    Element element = registry.CreateElementAt(ElementType.Sound, OffscreenPosition);
                    if (element != null)
                    {
                        var sound = BankManager.Instance?.Sounds.Get(element.id);
                        if (sound != null)
                        {
                            // A missing audioId answer leaves the sound's audio_id as created.
                            if (answers.ContainsKey("audioId"))
                                sound.audio_id = answers["audioId"];

                            // The nickname is seeded from the audio id set just above, so the two
                            // steps must stay in this order.
                            element.stencilName = ElementArt.UniqueNickname(
                                ArtKind.Sound, ElementArt.SoundSeedName(sound.audio_id), element.id);

                            // Only the chosen intent's fade step appears, so a start writes
                            // fade_in and a stop writes fade_out. Unparsable text stores 0, since
                            // TryParse sets its output to 0 on failure.
                            if (answers.ContainsKey("fadeIn"))
                            {
                                float.TryParse(answers["fadeIn"], NumberStyles.Float, CultureInfo.InvariantCulture, out float fadeIn);
                                sound.fade_in = fadeIn;
                            }
                            if (answers.ContainsKey("fadeOut"))
                            {
                                float.TryParse(answers["fadeOut"], NumberStyles.Float, CultureInfo.InvariantCulture, out float fadeOut);
                                sound.fade_out = fadeOut;
                            }
                            BankManager.Instance.Sounds.Update(sound);
                        }

                        _previewCommittedId = element.id;
                        pendingType = ElementType.Sound;
                        PlacementGhost.Instance?.Show(element.id, ElementType.Sound);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateSound);
        }

        // ── Tracked values ──

        private string GetGlobalDescription(string globalId)
        {
            var global = BankManager.Instance?.Globals.Get(globalId);
            if (global == null || string.IsNullOrEmpty(global.description)) return globalId;
            return global.description;
        }

        /// <summary>Resume a quiz step with a number value the writer picks.</summary>
        private void OpenNumberVariablePicker(Action<string, string> resume)
        {
            // The picker is limited to Number values; an empty pick resumes with nulls.
            ValuePickerPanel.EnsureExists().OpenPickMode((pickedId) =>
            {
                if (string.IsNullOrEmpty(pickedId))
                {
                    resume(null, null);
                    return;
                }
                resume(pickedId, "\"" + GetGlobalDescription(pickedId) + "\"");
            }, GlobalType.Number, false);
        }

        /// <summary>
        /// Create (or edit) an Action: which tracked value it changes, how, and
        /// whether the change is announced to the reader.
        /// </summary>
        public void OpenActionQuiz(string editElementId = null, string jumpToSlot = null)
        {
            // The same quiz creates or edits; in edit mode the value pick and announcement steps
            // are hidden and no placement is armed.
            bool isEdit = !string.IsNullOrEmpty(editElementId);
            _activeQuizType = ElementType.Action;

            // In edit mode the type comes from the action's current tracked value, defaulting to
            // Number; it is the fallback whenever the answers don't point at a value.
            GlobalType capturedVarType = GlobalType.Number;
            ActionData existing = isEdit ? BankManager.Instance?.Actions.Get(editElementId) : null;
            if (existing != null && !string.IsNullOrEmpty(existing.@global))
                capturedVarType = BankManager.Instance?.Globals.Get(existing.@global)?.type ?? GlobalType.Number;

            // The type of the value the answers so far point at.
            GlobalType VarTypeOf(Dictionary<string, string> answers)
            {
                if (answers != null)
                {
                    // A picked existing value's own type wins; the "__new_value__" marker is
                    // skipped so the nickname decides instead.
                    if (answers.TryGetValue("globalId", out string id) && !string.IsNullOrEmpty(id) && id != "__new_value__")
                    {
                        var picked = BankManager.Instance?.Globals.Get(id);
                        if (picked != null) return picked.type;
                    }
                    // For a typed nickname, a matching existing value's type wins, else the type
                    // chosen in varType; before either is known the captured type is used.
                    if (answers.TryGetValue("nickname", out string nick))
                    {
                        var known = FindTrackedValue(nick);
                        if (known != null) return known.type;
                        if (answers.TryGetValue("varType", out string label))
                            return VarTypeFromLabel(label);
                    }
                }
                return capturedVarType;
            }

            // True only for Number values when both the value source and the operation match, so
            // exactly one of the generated input steps appears.
            bool NumberStep(Dictionary<string, string> answers, string valueSource, string numOp)
            {
                return VarTypeOf(answers) == GlobalType.Number
                    && answers.ContainsKey("numValue") && answers["numValue"] == valueSource
                    && answers.ContainsKey("numOp") && answers["numOp"] == numOp;
            }

            QuizStep NumberInputStep(string prompt, string numOp)
            {
                // Five input steps and five pick steps are generated, one per operation; all input
                // steps write "numberInput" and all pick steps write "valueVarId".
                return new QuizStep
                {
                    Id = "numberInput",
                    Prompt = prompt,
                    InputType = QuizInputType.Text,
                    DisplayMode = QuizDisplayMode.Accordion,
                    CompactInput = true,
                    NumericOnly = true,
                    Placeholder = "0",
                    Condition = (answers) => NumberStep(answers, "a number", numOp)
                };
            }

            QuizStep ValuePickStep(string prompt, string numOp)
            {
                return new QuizStep
                {
                    Id = "valueVarId",
                    Prompt = prompt,
                    InputType = QuizInputType.Options,
                    DisplayMode = QuizDisplayMode.Accordion,
                    Options = new string[] { "this value" },
                    Condition = (answers) => NumberStep(answers, "another value", numOp),
                    OptionInterceptor = (selected, resume) => OpenNumberVariablePicker(resume)
                };
            }

            QuizStep varTypeStep = null;
            // Declared before assignment so its Condition can quote the nickname in its prompt.
            varTypeStep = new QuizStep
            {
                Id = "varType",
                Prompt = "It's going to be a {0}.",
                InputType = QuizInputType.Options,
                DisplayMode = QuizDisplayMode.Accordion,
                Options = new string[] { "number", "word", "on/off switch" },
                // Only asked for a brand-new value.
                Condition = (answers) =>
                {
                    // Asked only when creating, after "new value" was picked and a nickname typed
                    // that matches no existing value; the prompt quotes the trimmed nickname.
                    if (isEdit) return false;
                    if (!answers.TryGetValue("globalId", out string id) || id != "__new_value__") return false;
                    if (!answers.TryGetValue("nickname", out string nick) || string.IsNullOrWhiteSpace(nick)) return false;
                    if (FindTrackedValue(nick) != null) return false;
                    varTypeStep.Prompt = "\"" + nick.Trim() + "\" is going to be a {0}.";
                    return true;
                }
            };

            // Two steps share "numValue", split by whether numOp is "set", and two share
            // "switchOp": an existing switch also offers "flip it", a brand-new one only on or
            // off. Division rounding is asked once a divisor is answered.
            var quiz = new QuizDefinition
            {
                Title = "Track a value",
                AccentColor = Palette.GetElementColor(ElementType.Action),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "globalId",
                        Prompt = "I want to keep track of a {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "value" },
                        Condition = (answers) => !isEdit,
                        OptionInterceptor = (selected, resume) =>
                        {
                            // This picker allows every type and can return the "__new_value__"
                            // marker, which the nickname step then follows.
                            ValuePickerPanel.EnsureExists().OpenPickMode((pickedId) =>
                            {
                                if (string.IsNullOrEmpty(pickedId))
                                {
                                    resume(null, null);
                                    return;
                                }
                                // The marker is kept as the answer while "new value" is shown.
                                if (pickedId == "__new_value__")
                                {
                                    resume(pickedId, "new value");
                                    return;
                                }
                                resume(pickedId, "value called \"" + GetGlobalDescription(pickedId) + "\"");
                            }, null, true);
                        }
                    },
                    new QuizStep
                    {
                        Id = "nickname",
                        Prompt = "The value (like money, hair color, in a relationship) will be nicknamed...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Condition = (answers) =>
                            !isEdit && answers.TryGetValue("globalId", out string id) && id == "__new_value__",
                        Validate = (val, _) => string.IsNullOrWhiteSpace(val) ? "nickname required" : null
                    },
                    varTypeStep,
                    new QuizStep
                    {
                        Id = "numOp",
                        Prompt = "I will {0} this value.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "add to", "subtract from", "multiply", "divide", "set" },
                        Condition = (answers) => VarTypeOf(answers) == GlobalType.Number
                    },
                    new QuizStep
                    {
                        Id = "numValue",
                        Prompt = "To {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "a number", "another value" },
                        Condition = (answers) =>
                            VarTypeOf(answers) == GlobalType.Number
                            && answers.TryGetValue("numOp", out string op) && op == "set"
                    },
                    new QuizStep
                    {
                        Id = "numValue",
                        Prompt = "With {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "a number", "another value" },
                        Condition = (answers) =>
                            VarTypeOf(answers) == GlobalType.Number
                            && (!answers.TryGetValue("numOp", out string op) || op != "set")
                    },
                    NumberInputStep("Set to...", "set"),
                    NumberInputStep("Add...", "add to"),
                    NumberInputStep("Subtract...", "subtract from"),
                    NumberInputStep("Multiply by...", "multiply"),
                    NumberInputStep("Divide by...", "divide"),
                    ValuePickStep("Set it to {0}.", "set"),
                    ValuePickStep("Add {0} to it.", "add to"),
                    ValuePickStep("Subtract {0} from it.", "subtract from"),
                    ValuePickStep("Multiply it by {0}.", "multiply"),
                    ValuePickStep("Divide it by {0}.", "divide"),
                    new QuizStep
                    {
                        Id = "divideMode",
                        Prompt = "When I divide, I want to {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "round up", "round down", "round exactly" },
                        Condition = (answers) =>
                            VarTypeOf(answers) == GlobalType.Number
                            && answers.ContainsKey("numOp") && answers["numOp"] == "divide"
                            && (answers.ContainsKey("numberInput") || answers.ContainsKey("valueVarId"))
                    },
                    new QuizStep
                    {
                        Id = "wordValue",
                        Prompt = "The word will now be...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Placeholder = "",
                        Condition = (answers) => VarTypeOf(answers) == GlobalType.Word
                    },
                    new QuizStep
                    {
                        Id = "switchOp",
                        Prompt = "I want to {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "turn it on", "turn it off", "flip it" },
                        Condition = (answers) =>
                            VarTypeOf(answers) == GlobalType.Switch && !IsBrandNewValue(answers)
                    },
                    new QuizStep
                    {
                        Id = "switchOp",
                        Prompt = "I want to {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "turn it on", "turn it off" },
                        Condition = (answers) =>
                            VarTypeOf(answers) == GlobalType.Switch && IsBrandNewValue(answers)
                    },
                    new QuizStep
                    {
                        Id = "announced",
                        Prompt = "I want this change to be {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { "announced to the reader", "changed quietly" },
                        Condition = (answers) => !isEdit
                    },
                    new QuizStep
                    {
                        Id = "announcement",
                        Prompt = "We will announce this change by telling the reader...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Condition = (answers) =>
                            !isEdit && answers.TryGetValue("announced", out string announced)
                            && announced == "announced to the reader"
                    }
                }
            };

            // Edit mode prefills the current value; when jumping to the value slot of a Number
            // action it also prefills the operation and its source, so an active "divideCeil"
            // operation prefills "divide".
            Dictionary<string, string> prefillAnswers = null;
            Dictionary<string, string> prefillDisplays = null;
            if (isEdit && existing != null)
            {
                prefillAnswers = new Dictionary<string, string>();
                prefillDisplays = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(existing.@global))
                {
                    prefillAnswers["globalId"] = existing.@global;
                    prefillDisplays["globalId"] =
                        BankManager.Instance?.Globals.Get(existing.@global)?.description ?? existing.@global;
                }
                // The source is "another value" when the stored operation reads a tracked value,
                // otherwise "a number".
                if (jumpToSlot == "value" && capturedVarType == GlobalType.Number)
                {
                    var activeOp = GetActiveActionOp(editElementId);
                    if (activeOp != null)
                    {
                        prefillAnswers["numOp"] = NumOpLabel(activeOp.@operator);
                        prefillAnswers["numValue"] = activeOp.is_global ? "another value" : "a number";
                    }
                }
            }

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The checkpoint is taken before any value, element or row is created.
                    UndoSystem.Instance?.Checkpoint(isEdit ? "edit the action" : "create an action");

                    // The "__new_value__" marker and an empty answer both count as no pick.
                    string globalId = answers.TryGetValue("globalId", out string picked)
                        && !string.IsNullOrEmpty(picked) && picked != "__new_value__" ? picked : null;

                    // A typed nickname resolves to the tracked value of that name,
                    // or creates a new one.
                    if (globalId == null && answers.TryGetValue("nickname", out string nickname))
                    {
                        // A typed nickname that matches an existing value reuses it instead of
                        // creating a duplicate.
                        var known = FindTrackedValue(nickname);
                        if (known != null)
                        {
                            globalId = known.Id;
                        }
                        else
                        {
                            var globals = BankManager.Instance?.Globals;
                            // A new value starts at "false" for a switch, "default" for a word and
                            // "0" for a number; a missing varType answer means number.
                            var created = globals?.Create();
                            if (created != null)
                            {
                                created.description = nickname.Trim();
                                created.type = VarTypeFromLabel(answers.TryGetValue("varType", out string label) ? label : "number");
                                // The default is chosen from the type just set, so the type must
                                // be assigned first.
                                created.value = created.type == GlobalType.Switch ? "false"
                                    : created.type == GlobalType.Word ? "default"
                                    : "0";
                                globals.Update(created);
                                BankManagerBehaviour.Instance?.ScheduleSave();
                                globalId = created.Id;
                            }
                        }
                    }

                    string actionId = editElementId;
                    if (!isEdit)
                    {
                        // If creation fails the confirm ends here, before any operation row is
                        // made.
                        Element element = registry.CreateElementAt(ElementType.Action, OffscreenPosition);
                        if (element == null) return;
                        actionId = element.id;
                    }

                    var action = BankManager.Instance?.Actions.Get(actionId);
                    if (action != null)
                    {
                        // An empty globalId leaves the action's current value in place.
                        if (!string.IsNullOrEmpty(globalId))
                            action.@global = globalId;

                        if (!isEdit)
                        {
                            // Announcement settings are written only on creation. An empty or
                            // whitespace announcement turns announced off even if the writer chose
                            // to announce.
                            action.announced = answers.ContainsKey("announced")
                                && answers["announced"] == "announced to the reader";
                            if (answers.ContainsKey("announcement"))
                                action.announcement = (answers["announcement"] ?? "").Trim();
                            if (string.IsNullOrEmpty(action.announcement))
                                action.announced = false;
                        }
                        BankManager.Instance.Actions.Update(action);
                    }

                    // Creation always adds a new operation row; editing rewrites the first active
                    // one, or adds one if none is active.
                    var operation = !isEdit
                        ? BankManager.Instance?.ActionOperations.CreateForParent(actionId)
                        : GetActiveActionOp(actionId) ?? BankManager.Instance?.ActionOperations.CreateForParent(actionId);
                    if (operation != null)
                    {
                        // VarTypeOf is evaluated on the final answers, so a new value's chosen
                        // type decides the mapping.
                        var (op, value, isGlobal) = ResolveActionOperation(answers, VarTypeOf(answers));
                        operation.@operator = op;
                        operation.value = value;
                        operation.is_global = isGlobal;
                        BankManager.Instance.ActionOperations.Update(operation);
                    }

                    // An edit only notifies listeners; no placement is armed.
                    if (isEdit)
                    {
                        StoryRegistry.Instance?.NotifyChanged();
                        return;
                    }

                    _previewCommittedId = actionId;
                    pendingType = ElementType.Action;
                    PlacementGhost.Instance?.Show(actionId, ElementType.Action);
                },
                onCancel: () =>
                {
                    // Cancelling an edit leaves any other armed placement alone.
                    if (isEdit) return;
                    _previewCommittedId = null;
                    pendingType = null;
                    PlacementGhost.Instance?.Hide();
                },
                QuizKind.CreateAction, editElementId, jumpToSlot, prefillAnswers, prefillDisplays);
        }

        /// <summary>Edit the text an Action announces to the reader.</summary>
        public void OpenActionAnnouncementQuiz(string elementId)
        {
            // Nothing opens without the action or a runner.
            var action = BankManager.Instance?.Actions.Get(elementId);
            if (action == null || QuizRunner.Instance == null) return;

            var quiz = new QuizDefinition
            {
                Title = "Track a value",
                AccentColor = Palette.GetElementColor(ElementType.Action),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "announcement",
                        Prompt = "We will announce this change by telling the reader...",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = action.announcement ?? ""
                    }
                }
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // The action is fetched again at confirm; if it has gone, nothing is written
                    // and no checkpoint is taken.
                    var current = BankManager.Instance?.Actions.Get(elementId);
                    if (current == null) return;

                    UndoSystem.Instance?.Checkpoint("edit the announcement");
                    string text = (answers.TryGetValue("announcement", out string v) ? v : "").Trim();
                    current.announcement = text;
                    // Announced follows whether the trimmed text is non-empty, so clearing the
                    // text turns the announcement off.
                    current.announced = text.Length > 0;
                    BankManager.Instance.Actions.Update(current);
                    StoryRegistry.Instance?.NotifyChanged();
                },
                onCancel: null,
                QuizKind.CreateAction, elementId, "announcement", null, null);
        }

        /// <summary>Find a tracked value by its nickname.</summary>
        private static GlobalVariableData FindTrackedValue(string nickname)
        {
            // Blank names and a missing bank give null.
            if (string.IsNullOrWhiteSpace(nickname)) return null;
            var globals = BankManager.Instance?.Globals?.GetActive();
            if (globals == null) return null;
            foreach (var g in globals)
            {
                // The first active value whose description matches through
                // VariationFilename.Matches is returned.
                if (VariationFilename.Matches(g.description, nickname))
                    return g;
            }
            return null;
        }

        private static bool IsBrandNewValue(Dictionary<string, string> answers)
        {
            // True only for a non-blank nickname that matches no existing value.
            return answers != null
                && answers.TryGetValue("nickname", out string nick)
                && !string.IsNullOrWhiteSpace(nick)
                && FindTrackedValue(nick) == null;
        }

        private static GlobalType VarTypeFromLabel(string label)
        {
            // Unknown or missing labels, including "number", give Number.
            switch (label)
            {
                case "word": return GlobalType.Word;
                case "on/off switch": return GlobalType.Switch;
                default: return GlobalType.Number;
            }
        }

        private static string NumOpLabel(string op)
        {
            // The reverse of the numOp mapping in ResolveActionOperation: all three divide
            // variants become "divide", and unknown operators, including "set" and "flip", become
            // "set".
            switch (op)
            {
                case "increase": return "add to";
                case "decrease": return "subtract from";
                case "multiply": return "multiply";
                case "divideCeil":
                case "divideFloor":
                case "divideExact": return "divide";
                default: return "set";
            }
        }

        /// <summary>The Action's first active operation, or null when it has none.</summary>
        private static ActionOperationData GetActiveActionOp(string actionId)
        {
            // Operations are scanned in the order GetByParent returns them, and inactive rows are
            // skipped.
            var ops = BankManager.Instance?.ActionOperations.GetByParent(actionId);
            if (ops != null)
                foreach (var o in ops)
                    if (o.active) return o;
            return null;
        }

        /// <summary>
        /// Map the Action wizard's answers to the (operator, value, isGlobal) an
        /// operation row takes.
        /// </summary>
        private static (string op, string value, bool isGlobal) ResolveActionOperation(
            Dictionary<string, string> answers, GlobalType capturedVarType)
        {
            // These defaults are returned unchanged for a type that is none of Number, Word or
            // Switch.
            string op = "set";

            string val = "";
            bool isGlobal = false;

            if (capturedVarType == GlobalType.Number)
            {
                // A missing numOp answer counts as "set".
                string numOp = answers.ContainsKey("numOp") ? answers["numOp"] : "set";
                switch (numOp)
                {
                    case "set":           op = "set";      break;
                    case "add to":        op = "increase"; break;
                    case "subtract from": op = "decrease"; break;
                    case "multiply":      op = "multiply"; break;
                    case "divide":
                        // Division without a rounding answer, or with an unknown one, becomes
                        // "divideFloor".
                        if (answers.ContainsKey("divideMode"))
                        {
                            switch (answers["divideMode"])
                            {
                                case "round up":      op = "divideCeil";  break;
                                case "round down":    op = "divideFloor"; break;
                                case "round exactly": op = "divideExact"; break;
                                default:              op = "divideFloor"; break;
                            }
                        }
                        else op = "divideFloor";
                        break;
                    default:              op = "set";      break;
                }

                // "a number" answers fill numberInput; "another value" fills valueVarId.
                if (answers.ContainsKey("numberInput"))
                {
                    // numberInput is checked before valueVarId; a picked value stores its id with
                    // isGlobal true.
                    val = answers["numberInput"];
                    isGlobal = false;
                }
                else if (answers.ContainsKey("valueVarId"))
                {
                    val = answers["valueVarId"];
                    isGlobal = true;
                }
            }
            else if (capturedVarType == GlobalType.Word)
            {
                op = "set";
                // Words are always set outright; a missing answer stores an empty word.
                val = answers.ContainsKey("wordValue") ? answers["wordValue"] : "";
                isGlobal = false;
            }
            else if (capturedVarType == GlobalType.Switch)
            {
                // A missing switch answer counts as "turn it on"; an unknown label keeps "set"
                // with an empty value.
                string switchOp = answers.ContainsKey("switchOp") ? answers["switchOp"] : "turn it on";
                switch (switchOp)
                {
                    case "turn it on":  op = "set";  val = "true";  break;
                    case "turn it off": op = "set";  val = "false"; break;
                    case "flip it":     op = "flip"; val = "";      break;
                }
                isGlobal = false;
            }

            return (op, val, isGlobal);
        }

        // ── Random ──

        private void OpenRiskQuiz()
        {
            // The active quiz type is set before Run so TickQuizState can reset it once this quiz
            // closes.
            _activeQuizType = ElementType.RiskCase;
            var quiz = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "outcome",
                        Prompt = "Describe a possible outcome",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion
                    },
                    new QuizStep
                    {
                        Id = "color",
                        Prompt = "Give this outcome a color (optional).",
                        InputType = QuizInputType.Color,
                        DisplayMode = QuizDisplayMode.Accordion
                    }
                }
            };

            // Only the confirm creates the case; the cancel callback resets the pending id, the
            // armed type and the ghost.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    // No undo checkpoint is taken before this case is created.
                    string outcome = answers.ContainsKey("outcome") ? answers["outcome"] : "";

                    // Created offscreen; moved on placement.
                    Vector2 createPos = OffscreenPosition;
                    Element element = registry.CreateElementAt(ElementType.RiskCase, createPos);

                    if (element != null)
                    {
                        // Set the outcome text
                        if (!string.IsNullOrEmpty(outcome))
                        {
                            SetRiskCaseOutcomeText(element.id, outcome);
                        }

                        // Set default weight to 1
                        var riskData = BankManager.Instance?.RiskCases.Get(element.id);
                        if (riskData != null)
                        {
                            // Color text is parsed by NamedColors; on success each channel is
                            // scaled to 0–255 and rounded, so (1, 0.2, 0) becomes "#FF3300". Empty
                            // or unparsable input leaves the color unchanged.
                            string colorInput = answers.ContainsKey("color") ? (answers["color"] ?? "").Trim() : "";
                            if (NamedColors.TryParse(colorInput, out UnityEngine.Color parsed))
                            {
                                byte r = (byte)Mathf.RoundToInt(parsed.r * 255f);
                                byte g = (byte)Mathf.RoundToInt(parsed.g * 255f);
                                byte b = (byte)Mathf.RoundToInt(parsed.b * 255f);
                                riskData.color = string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
                            }
                            // Every new outcome starts at weight 1, written together with any
                            // color.
                            riskData.weight = 1f;
                            BankManager.Instance.RiskCases.Update(riskData);
                        }

                        _previewCommittedId = element.id;
                        pendingType = ElementType.RiskCase;
                        PlacementGhost.Instance?.Show(element.id, ElementType.RiskCase);
                    }
                },
                onCancel: () => { _previewCommittedId = null; pendingType = null; PlacementGhost.Instance?.Hide(); },
                QuizKind.CreateRisk
            );
        }

        /// <summary>
        /// Save the outcome text of a Random case into the first language bank,
        /// creating the text entry when the case has none yet.
        /// </summary>
        private void SetRiskCaseOutcomeText(string caseId, string text)
        {
            // Nothing happens when the case row is missing.
            var riskData = BankManager.Instance?.RiskCases.Get(caseId);
            if (riskData == null) return;

            string trimmed = (text ?? "").Trim();

            // Blank text clears an existing entry's text but creates no entry when the case has
            // none.
            if (trimmed.Length == 0)
            {
                if (string.IsNullOrEmpty(riskData.text_id)) return;
                var lb = BankManager.Instance.GetLanguageBank(BankManager.Instance.SupportedLanguages[0]);
                var entry = lb?.Get(riskData.text_id);
                if (entry != null)
                {
                    entry.text = "";
                    lb.Update(entry);
                }
                return;
            }

            // A case with no entry gets one created through LanguageBankHelper with the arguments
            // 384 and "center", and its id is stored on the case.
            if (string.IsNullOrEmpty(riskData.text_id))
            {
                string newId = LanguageBankHelper.CreateRiskWeightEntry(trimmed, 384, "center");
                if (!string.IsNullOrEmpty(newId))
                {
                    riskData.text_id = newId;
                    BankManager.Instance.RiskCases.Update(riskData);
                }
            }
            else
            {
                // An existing entry takes the trimmed text in the first supported language.
                string lang = BankManager.Instance.SupportedLanguages[0];
                var lb = BankManager.Instance.GetLanguageBank(lang);
                var entry = lb?.Get(riskData.text_id);
                if (entry != null)
                {
                    entry.text = trimmed;
                    lb.Update(entry);
                }
            }
        }

        /// <summary>
        /// Give a bubble a new on-screen width, keeping its centre where it was.
        /// </summary>
        private static void ReseatForWidth(LanguageBankData entry, int width)
        {
            // Width is clamped to 1–1920 and x to 0–(1920 − width), keeping the centre where
            // possible: an entry at x 100 with width 200 (centre 200) resized to 300 gets x 50,
            // while resized to 500 it would need −50 and is pushed to 0.
            if (entry == null) return;
            // Hold the middle, not the left edge.
            int center = entry.x + entry.width / 2;
            // Integer halving is used, so odd widths shift the left edge by up to one pixel.
            entry.width = Mathf.Clamp(width, 1, 1920);
            entry.x = Mathf.Clamp(center - entry.width / 2, 0, 1920 - entry.width);
        }

        // ── Frame: quad and caption placement ──

        /// <summary>
        /// Give a frame without a quad a default centred rectangle, coloured with
        /// the toolbar's selected color (or the first brush).
        /// </summary>
        public static void ParkFrameQuad(FrameData frame)
        {
            // A frame that already has a quad is left alone.
            if (frame == null || !string.IsNullOrEmpty(frame.quad)) return;

            // The quad lists four corners in fractions, as (left, low), (right, low), (right,
            // high), (left, high), followed by an RGB hex color, e.g.
            // "0.32,0.15,0.68,0.15,0.68,0.85,0.32,0.85,RRGGBB".
            float left = 0.32f;
            float right = 0.68f;
            float low = 0.15f;
            float high = 0.85f;
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Numbers use the invariant culture with up to six decimals, so no comma can appear
            // inside a coordinate of the comma-joined list.
            string F(float v) => v.ToString("0.######", culture);

            // The toolbar's selected color is used when the toolbar exists, otherwise the color of
            // the first brush.
            UnityEngine.Color color = LayoutMakerToolbar.Instance != null
                ? LayoutMakerToolbar.Instance.SelectedColor
                : Palette.Brush.All[0].Item2;

            frame.quad = string.Join(",", new string[]
            {
                F(left), F(low), F(right), F(low), F(right), F(high), F(left), F(high),
                ColorUtility.ToHtmlStringRGB(color)
            });
        }

        /// <summary>
        /// Centre a caption inside a frame's quad and fit its width to the quad.
        /// </summary>
        public static void SeatCaptionInQuad(LanguageBankData entry, string quad)
        {
            // Needs at least nine comma-separated parts, eight coordinates then the color; any
            // unparsable coordinate aborts without changes.
            if (entry == null || string.IsNullOrEmpty(quad)) return;

            string[] parts = quad.Split(',');
            if (parts.Length < 9) return;

            CultureInfo culture = CultureInfo.InvariantCulture;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            // The bounding box of the four corners is collected, so corner order doesn't matter.
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(parts[i * 2], NumberStyles.Float, culture, out float x)) return;
                if (!float.TryParse(parts[i * 2 + 1], NumberStyles.Float, culture, out float y)) return;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // The caption may span 84% of the quad's width in pixels, and at least 80: the default
            // quad spans 0.36, giving 0.36 × 0.84 × 1920 ≈ 580.6, rounded to 581.
            int maxWidth = Mathf.Max(80, Mathf.RoundToInt((maxX - minX) * 0.84f * 1920f));
            entry.width = LayoutMakerDialogueBubble.ComputeAutoFitWidthPx(
                entry.text, FontConfig.GetTMPFontAsset(), maxWidth, false, false);

            // The entry is centred horizontally on the quad: with the default quad's centre at
            // 0.5, x becomes 960 minus half the fitted width.
            float centerX = (minX + maxX) * 0.5f;
            float centerY = (minY + maxY) * 0.5f;
            entry.x = Mathf.RoundToInt(centerX * 1920f) - entry.width / 2;
            // y is flipped with 1 − centreY before scaling by 1080, so the default centre of 0.5
            // gives y 540.
            entry.y = Mathf.RoundToInt((1f - centerY) * 1080f);
            entry.align = "center";
        }

        private bool IsBeginningNameTaken(string name)
        {
            // Names are compared case-insensitively against active beginnings only; unnamed ones
            // never match.
            var beginnings = BankManager.Instance?.Beginnings.GetActive();
            if (beginnings == null) return false;
            foreach (var beginning in beginnings)
            {
                if (!string.IsNullOrEmpty(beginning.name) && beginning.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void SetRiskCaseWeight(string caseId, int weight)
        {
            var riskData = BankManager.Instance?.RiskCases.Get(caseId);
            if (riskData != null)
            {
                riskData.weight = weight;
                BankManager.Instance.RiskCases.Update(riskData);
            }
        }

        // ── Fork prompts, applied once the case is placed ──

        private void SetPendingChoicePromptOnForkEntity(string placedCaseId)
        {
            // The stash is consumed in every case, so a prompt is applied at most once. It is
            // written only when the placed case belongs to a fork whose entity has no prompt yet,
            // so an existing prompt is never overwritten.
            if (string.IsNullOrEmpty(_pendingChoicePrompt) || string.IsNullOrEmpty(placedCaseId))
            {
                _pendingChoicePrompt = null;
                return;
            }

            // The fork is looked up from the placed case, so this works only after placement has
            // linked the case into a fork.
            var fork = ForkManager.Instance?.GetForkForCase(placedCaseId);
            if (fork != null && !string.IsNullOrEmpty(fork.forkEntityId))
            {
                var choice = BankManager.Instance?.Choices.Get(fork.forkEntityId);
                if (choice != null && string.IsNullOrEmpty(choice.prompt_text_id))
                {
                    // The entry is created through LanguageBankHelper with fixed layout arguments,
                    // and its id is stored on the choice only when creation returned one.
                    string textId = LanguageBankHelper.CreateChoicePromptEntry(_pendingChoicePrompt, 300, 400, 400, "center");
                    if (!string.IsNullOrEmpty(textId))
                    {
                        choice.prompt_text_id = textId;
                        BankManager.Instance.Choices.Update(choice);
                    }
                }
            }
            // Reached on both the found and not-found paths, so a case outside any fork still
            // discards the prompt.
            _pendingChoicePrompt = null;
        }

        private void SetPendingRiskPromptOnForkEntity(string placedCaseId)
        {
            // Same flow as the choice prompt, writing into the fork's Risks row.
            if (string.IsNullOrEmpty(_pendingRiskPrompt) || string.IsNullOrEmpty(placedCaseId))
            {
                _pendingRiskPrompt = null;
                return;
            }

            var fork = ForkManager.Instance?.GetForkForCase(placedCaseId);
            if (fork != null && !string.IsNullOrEmpty(fork.forkEntityId))
            {
                var risk = BankManager.Instance?.Risks.Get(fork.forkEntityId);
                if (risk != null && string.IsNullOrEmpty(risk.prompt_text_id))
                {
                    string textId = LanguageBankHelper.CreateRiskPromptEntry(_pendingRiskPrompt, 300, 400, 400, "center");
                    if (!string.IsNullOrEmpty(textId))
                    {
                        risk.prompt_text_id = textId;
                        BankManager.Instance.Risks.Update(risk);
                    }
                }
            }
            _pendingRiskPrompt = null;
        }

        private void SetPendingEvaluatePromptOnForkEntity(string placedCaseId)
        {
            // Same flow as the choice prompt, writing into the fork's Evaluates row.
            if (string.IsNullOrEmpty(_pendingEvaluatePrompt) || string.IsNullOrEmpty(placedCaseId))
            {
                _pendingEvaluatePrompt = null;
                return;
            }

            var fork = ForkManager.Instance?.GetForkForCase(placedCaseId);
            if (fork != null && !string.IsNullOrEmpty(fork.forkEntityId))
            {
                var evaluate = BankManager.Instance?.Evaluates.Get(fork.forkEntityId);
                if (evaluate != null && string.IsNullOrEmpty(evaluate.prompt_text_id))
                {
                    string textId = LanguageBankHelper.CreateEvaluatePromptEntry(_pendingEvaluatePrompt, 300, 400, 400, "center");
                    if (!string.IsNullOrEmpty(textId))
                    {
                        evaluate.prompt_text_id = textId;
                        BankManager.Instance.Evaluates.Update(evaluate);
                    }
                }
            }
            _pendingEvaluatePrompt = null;
        }

        // ── Forks ──

        /// <summary>
        /// Begin authoring a fork: choose what kind of split this is once, then
        /// create however many options the writer goes on to ask for.
        /// </summary>
        public void BeginForkCreation()
        {
            // Without a runner nothing changes, not even the armed placement.
            if (QuizRunner.Instance == null) return;

            pendingType = null;
            pendingBeginning = false;
            turnController.Cancel();
            OpenForkQuiz();
        }

        /// <summary>
        /// Whether a fork or a history check is being authored right now.
        /// </summary>
        public bool IsAuthoringFork { get { return _authoringForkRun || _authoringEvaluateCase; } }

        private void OpenForkQuiz()
        {
            // ChoiceCase is used as the active type and accent whatever kind is picked later.
            _activeQuizType = ElementType.ChoiceCase;
            var quiz = new QuizDefinition
            {
                Title = "Fork",
                AccentColor = Palette.GetElementColor(ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "kind",
                        Prompt = "I want to split the story by…",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { ForkKindChoice, ForkKindRandom, ForkKindEvaluate }
                    },
                    new QuizStep
                    {
                        Id = "prompt_choice",
                        Prompt = "What question are you asking the reader?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Condition = (a) => a.TryGetValue("kind", out string k) && k == ForkKindChoice
                    },
                    new QuizStep
                    {
                        Id = "prompt_risk",
                        Prompt = "Write some text to set up your random outcomes.",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Condition = (a) => a.TryGetValue("kind", out string k) && k == ForkKindRandom
                    },
                    new QuizStep
                    {
                        Id = "prompt_evaluate",
                        Prompt = "What question do you want answered about the playthrough so far?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Condition = (a) => a.TryGetValue("kind", out string k) && k == ForkKindEvaluate
                    }
                }
            };

            // The cancel callback only resets pending state and the stashes; no case exists yet at
            // that point.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    UndoSystem.Instance?.Checkpoint("create a fork");

                    // A missing kind answer counts as a choice fork.
                    string kind = answers.TryGetValue("kind", out string k) ? k : ForkKindChoice;

                    // Each kind sets the case type for the whole run and stashes only its own
                    // prompt; an empty prompt is stored as null, so nothing is written later.
                    if (kind == ForkKindRandom)
                    {
                        _forkCaseType = ElementType.RiskCase;
                        _pendingRiskPrompt = NullIfEmpty(answers.TryGetValue("prompt_risk", out string pr) ? pr : "");
                    }
                    else if (kind == ForkKindEvaluate)
                    {
                        _forkCaseType = ElementType.EvaluateCase;
                        _pendingEvaluatePrompt = NullIfEmpty(answers.TryGetValue("prompt_evaluate", out string pe) ? pe : "");
                    }
                    else
                    {
                        _forkCaseType = ElementType.ChoiceCase;
                        _pendingChoicePrompt = NullIfEmpty(answers.TryGetValue("prompt_choice", out string pc) ? pc : "");
                    }

                    // The list is cleared before the run flag is set and the first case is
                    // authored.
                    _forkCaseIds.Clear();
                    _authoringForkRun = true;
                    AuthorNextForkCase();
                },
                onCancel: () =>
                {
                    // Cancelling the kind question drops every stash and hides the ghost.
                    _previewCommittedId = null;
                    pendingType = null;
                    _pendingChoicePrompt = null;
                    _pendingRiskPrompt = null;
                    _pendingEvaluatePrompt = null;
                    PlacementGhost.Instance?.Hide();
                },
                QuizKind.CreateFork);
        }

        /// <summary>
        /// Turns an empty answer into null.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// Create one option of a fork at a time, and let the writer decide how many
        /// there are.
        /// </summary>
        private void AuthorNextForkCase()
        {
            // Each option lands slightly below the last.
            Element created = registry?.CreateElementAt(_forkCaseType,
                OffscreenPosition + new Vector2(0f, _forkCaseIds.Count * FORK_CASE_STAGING_SPREAD));
            // Cases are staged offscreen 3 units apart by count: the first at the offscreen y, the
            // third at that y plus 6. If creation fails, the run ends with the cases that already
            // exist.
            if (created == null)
            {
                FinishForkCreation();
                return;
            }

            // Start the case with no text at all.
            if (_forkCaseType == ElementType.ChoiceCase)
                SetChoiceCaseText(created.id, "");
            else if (_forkCaseType == ElementType.RiskCase)
                SetRiskCaseOutcomeText(created.id, "");

            // The id is recorded before any quiz runs, so CaseOrdinal can find it and cancelling
            // can remove it.
            _forkCaseIds.Add(created.id);

            string caseId = created.id;

            // A history check runs its own condition quiz, which also asks whether
            // to add another case.
            if (_forkCaseType == ElementType.EvaluateCase)
            {
                // The history-check flow asks itself whether to add another case, so its flag
                // drives the next step directly.
                RunEvaluateCaseQuiz(caseId, inForkRun: true, offerCheckTypes: true,
                    onDone: (another) =>
                    {
                        if (another) AuthorNextForkCase();
                        else FinishForkCreation();
                    },
                    onCancel: () => AbandonForkCase(caseId));
                return;
            }

            // Choice and random cases run their own quiz, then AskForAnotherForkCase decides
            // whether to continue.
            FillForkCase(caseId,
                ForkComputer.CaseTypeToForkType(_forkCaseType),
                onDone: AskForAnotherForkCase,
                onCancel: () => AbandonForkCase(caseId));
        }

        /// <summary>
        /// The writer backed out of a new case, so it is removed. The fork stands if
        /// at least one case completed; otherwise the whole fork is aborted.
        /// </summary>
        private void AbandonForkCase(string caseId)
        {
            // The abandoned case is removed from both the list and the registry before the
            // remaining count is checked.
            _forkCaseIds.Remove(caseId);
            registry?.RemoveElement(caseId);

            // With no completed cases left the fork is thrown away; otherwise the cases already
            // made go on to placement.
            if (_forkCaseIds.Count == 0)
            {
                AbortForkCreation();
            }
            else
            {
                FinishForkCreation();
            }
        }

        /// <summary>Offer another option, or placing the fork, up to MAX_FORK_CASES options.</summary>
        private void AskForAnotherForkCase()
        {
            // At MAX_FORK_CASES, e.g. after the tenth case, the fork is finished without asking.
            if (QuizRunner.Instance == null || _forkCaseIds.Count >= MAX_FORK_CASES)
            {
                FinishForkCreation();
                return;
            }

            // The add-another wording and the title follow the fork kind, e.g. "add another
            // possible outcome" for a random fork.
            ElementType forkType = ForkComputer.CaseTypeToForkType(_forkCaseType);
            string another = AddAnotherOptionPhrase(forkType);

            _activeQuizType = _forkCaseType;
            var quiz = new QuizDefinition
            {
                Title = ForkQuizTitle(forkType),
                AccentColor = Palette.GetElementColor(_forkCaseType),
                FillColor = Palette.OffWhite,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "again",
                        Prompt = "I want to {0}.",
                        InputType = QuizInputType.Options,
                        DisplayMode = QuizDisplayMode.Accordion,
                        Options = new string[] { another, "place this fork in my story" }
                    }
                }
            };

            // Cancelling this question keeps the cases and finishes the fork. The slot key counts
            // cases, e.g. "again_3".
            QuizRunner.Instance.Run(quiz,
                onConfirm: (a) =>
                {
                    if (a.TryGetValue("again", out string v) && v == another)
                    {
                        AuthorNextForkCase();
                    }
                    else
                    {
                        FinishForkCreation();
                    }
                },
                onCancel: () => FinishForkCreation(),
                QuizKind.CreateFork,
                null, "again_" + _forkCaseIds.Count.ToString(), null, null);
        }

        private void FinishForkCreation()
        {
            // An empty run is aborted rather than placed.
            _authoringForkRun = false;

            if (_forkCaseIds.Count == 0)
            {
                AbortForkCreation();
                return;
            }

            // The first case goes to the ghost; the rest stay in _forkCaseIds for
            // ConsumeForkExtraCases.
            _previewCommittedId = _forkCaseIds[0];
            pendingType = _forkCaseType;
            PlacementGhost.Instance?.Show(_forkCaseIds[0], _forkCaseType);
        }

        /// <summary>Throw away a fork the writer backed out of part-way through.</summary>
        private void AbortForkCreation()
        {
            // Every case of the run is unregistered and every stashed prompt dropped.
            _authoringForkRun = false;
            foreach (string caseId in _forkCaseIds)
                registry?.RemoveElement(caseId);
            _forkCaseIds.Clear();

            _previewCommittedId = null;
            pendingType = null;
            _pendingChoicePrompt = null;
            _pendingRiskPrompt = null;
            _pendingEvaluatePrompt = null;
            PlacementGhost.Instance?.Hide();
        }

        /// <summary>
        /// The cases after the first one, for the caller to place; the first case
        /// is placed through the ghost. Clears the fork's case list.
        /// </summary>
        public List<string> ConsumeForkExtraCases()
        {
            // Cases [a, b, c] return [b, c] and a single case returns an empty list. After the
            // list is cleared, ClearAllPending no longer removes these cases.
            var extras = _forkCaseIds.Count > 1
                ? _forkCaseIds.GetRange(1, _forkCaseIds.Count - 1)
                : new List<string>();
            _forkCaseIds.Clear();
            return extras;
        }

        /// <summary>The wording of the add-another option for each kind of fork.</summary>
        public static string AddAnotherOptionPhrase(ElementType forkType)
        {
            // The Evaluate wording matches the option AskForAnotherCondition offers.
            switch (forkType)
            {
                case ElementType.Risk:     return "add another possible outcome";
                case ElementType.Evaluate: return "add another case";
                default:                   return "add another option";
            }
        }

        private static string ForkQuizTitle(ElementType forkType)
        {
            switch (forkType)
            {
                case ElementType.Risk:     return "Random";
                case ElementType.Evaluate: return "Evaluate";
                default:                   return "Choice";
            }
        }

        /// <summary>
        /// Fill an already-created fork option case via its own quiz.
        /// </summary>
        public void FillForkCase(string caseId, ElementType forkType, Action onDone, Action onCancel = null)
        {
            // Nothing opens without a runner or a case id.
            if (QuizRunner.Instance == null || string.IsNullOrEmpty(caseId)) return;

            // The switch is on the fork type, not the case type; any other type runs no quiz and
            // never calls onDone. The Evaluate route runs outside a fork run, so it sets the
            // history-check flag.
            switch (forkType)
            {
                case ElementType.Choice:   RunChoiceCaseQuiz(caseId, onDone, onCancel); break;
                case ElementType.Risk:     RunRiskCaseQuiz(caseId, onDone, onCancel);   break;
                case ElementType.Evaluate:
                    RunEvaluateCaseQuiz(caseId, inForkRun: false, offerCheckTypes: true,
                        onDone: (_) => onDone?.Invoke(),
                        onCancel: onCancel);
                    break;
            }
        }

        /// <summary>Edit a fork's question after the fact.</summary>
        public void EditForkPrompt(string forkId, ElementType forkType, Action onDone)
        {
            // Nothing opens without a runner or a fork id.
            if (QuizRunner.Instance == null || string.IsNullOrEmpty(forkId)) return;

            // The current text prefills the field; the prompt wording and compact input follow the
            // fork type.
            string current = registry?.GetLocalizedText(forkId) ?? "";
            string prompt = forkType == ElementType.Risk
                ? "Write some text to set up your random outcomes."
                : forkType == ElementType.Evaluate
                    ? "What are you checking here?"
                    : "What question is the reader answering?";

            _activeQuizType = forkType;
            var quiz = new QuizDefinition
            {
                Title = "Prompt",
                AccentColor = Palette.GetElementColor(forkType),
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "prompt",
                        Prompt = prompt,
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = forkType == ElementType.Risk,
                        DefaultValue = current
                    }
                }
            };

            // Confirm writes the text through the registry even when it is empty; cancelling
            // changes nothing.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (a) =>
                {
                    UndoSystem.Instance?.Checkpoint("edit the question");
                    registry.SetLocalizedText(forkId, a.TryGetValue("prompt", out string v) ? v : "");
                    registry.NotifyChanged();
                    onDone?.Invoke();
                },
                onCancel: () => { },
                QuizKind.CreateFork);
        }

        /// <summary>
        /// Which of the fork's options this is — "first" .. "tenth", then a number —
        /// or null when the case can't be located in a fork.
        /// </summary>
        private string CaseOrdinal(string caseId)
        {
            // The fork being authored is checked first by position in _forkCaseIds.
            int index = _forkCaseIds.IndexOf(caseId);
            if (index < 0)
            {
                // Not part of the fork being authored — resolve through the fork's own record.
                var element = registry?.GetElement(caseId);
                // Otherwise the case's position among its fork's outgoing connections is used, so
                // a case third in that list reads "third".
                var fork = element != null ? registry?.GetElement(element.forkId) : null;
                if (fork == null) return null;
                index = fork.outgoingConnections.IndexOf(caseId);
            }
            if (index < 0) return null;

            // Ten spelled ordinals cover indexes 0–9; later cases get their one-based number.
            if (index < SPELLED_ORDINALS.Length) return SPELLED_ORDINALS[index];
            return (index + 1).ToString();
        }

        private static string CaseNoun(ElementType forkType)
        {
            switch (forkType)
            {
                case ElementType.Risk:     return "possible outcome";
                case ElementType.Evaluate: return "case";
                default:                   return "button";
            }
        }

        private void RunChoiceCaseQuiz(string caseId, Action onDone, Action onCancel = null)
        {
            // The ordinal decides which prompt wording is shown, and the current button text
            // prefills the field.
            _activeQuizType = ElementType.ChoiceCase;
            string ordinal = CaseOrdinal(caseId);

            var quiz = new QuizDefinition
            {
                Title = "Choice",
                AccentColor = Palette.GetElementColor(ElementType.ChoiceCase),
                FillColor = Palette.OffWhite,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        // The ordinal form reads, for example, "What's the button text for the
                        // second option?".
                        Id = "buttonText",
                        Prompt = ordinal != null
                            ? $"What's the button text for the {ordinal} option?"
                            : "What's the button text for this option?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = registry?.GetLocalizedText(caseId) ?? ""
                    }
                }
            };

            // Confirm writes the trimmed text and calls onDone; cancelling hands over to onCancel.
            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    UndoSystem.Instance?.Checkpoint("name the choice");
                    SetChoiceCaseText(caseId, answers.TryGetValue("buttonText", out string bt) ? bt : "");
                    onDone?.Invoke();
                },
                onCancel: () => onCancel?.Invoke(),
                QuizKind.CreateChoice, caseId, null, null, null);
        }

        private void RunRiskCaseQuiz(string caseId, Action onDone, Action onCancel = null)
        {
            // The ordinal decides which prompt wording is shown, and the current outcome text
            // prefills the field.
            _activeQuizType = ElementType.RiskCase;
            string ordinal = CaseOrdinal(caseId);

            var quiz = new QuizDefinition
            {
                Title = "Random",
                AccentColor = Palette.GetElementColor(ElementType.RiskCase),
                FillColor = Palette.OffWhite,
                NeverParks = true,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        // The ordinal form reads, for example, "What's the third possible outcome
                        // of this randomized story split?".
                        Id = "outcome",
                        Prompt = ordinal != null
                            ? $"What's the {ordinal} {CaseNoun(ElementType.Risk)} of this randomized story split?"
                            : $"What's a {CaseNoun(ElementType.Risk)} of this randomized story split?",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        DefaultValue = registry?.GetLocalizedText(caseId) ?? ""
                    }
                }
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: (answers) =>
                {
                    UndoSystem.Instance?.Checkpoint("name the outcome");
                    SetRiskCaseOutcomeText(caseId, answers.TryGetValue("outcome", out string o) ? o : "");
                    onDone?.Invoke();
                },
                onCancel: () => onCancel?.Invoke(),
                QuizKind.CreateRisk, caseId, null, null, null);
        }

        private void SetChoiceCaseText(string caseId, string buttonText)
        {
            // Nothing is written when the case row or its text entry is missing.
            var cc = BankManager.Instance?.ChoiceCases.Get(caseId);
            if (cc == null || string.IsNullOrEmpty(cc.text_id)) return;

            string lang = BankManager.Instance.SupportedLanguages[0];
            var bank = BankManager.Instance.GetLanguageBank(lang);
            var entry = bank?.Get(cc.text_id);
            if (entry == null) return;

            string trimmed = (buttonText ?? "").Trim();
            // Blank text clears the entry without refitting its width.
            if (trimmed.Length == 0)
            {
                entry.text = "";
                bank.Update(entry);
                return;
            }

            // Other text is trimmed, refitted with 384 as the width argument and re-centred before
            // saving.
            entry.text = trimmed;
            ReseatForWidth(entry, LayoutMakerDialogueBubble.ComputeAutoFitWidthPx(
                entry.text, FontConfig.GetTMPFontAsset(), 384, true, false));
            bank.Update(entry);
        }
    }
}
