/*
 * Waits for a project to finish loading and then drives the running app from outside. It either
 * plays back a JSON list of actions or takes one screenshot, and then quits with an exit code.
 * Bootstrap creates one persistent object only when PT_DRIVE_PROJECT is set. Its Start coroutine
 * waits for the launch UI to close, lets the UI settle, and hands each action from RunScript to
 * Dispatch. Dispatch calls the app's singletons, logs what happened, and after most actions
 * refreshes the whiteboard and pauses briefly. CaptureFrame renders every camera into one
 * offscreen texture; BeginOverlayCapture and EndOverlayCapture move overlay canvases onto the top
 * camera and back, sharing one static saved mask. Every PNG, TSV, text and WAV output goes into
 * the folder chosen by ResolveDir.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MiroRo.Analytics;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.Flow;
using MiroRo.Grid;
using MiroRo.Input;
using MiroRo.Spell;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Core
{
    /// <summary>
    /// Optional driving harness for self-guided UI testing.
    ///
    /// Dormant unless the PT_DRIVE_PROJECT environment variable is set.
    /// Normal exe launches are completely unaffected. When armed, this waits for
    /// the project to load, runs an optional JSON action script, and captures
    /// screenshots of the camera stack where the script asks for them. A
    /// supervising process reads the PNGs to exercise the actual UI and judge it.
    ///
    /// Env:
    ///   PT_DRIVE_PROJECT   required — arms the harness
    ///   PT_DRIVE_SCRIPT    optional — full path to a JSON action script
    ///   PT_DRIVE_DIR       optional — output dir (default %USERPROFILE%/.pt-drive)
    /// </summary>
    public class DriveHarness : MonoBehaviour
    {
        /// <summary>
        /// Captures are always rendered at this fixed size, whatever the game window size is, so
        /// every frame has the same dimensions.
        /// </summary>
        private const int CAPTURE_W = 1920;
        private const int CAPTURE_H = 1080;

        /// <summary>
        /// Seconds to let the UI settle after a project loads.
        /// </summary>
        private const float SETTLE_SECONDS = 3f;
        /// <summary>
        /// Real-time pause after every dispatched action except wait and screenshot, which return
        /// before reaching it. It gives the UI time to react before the next step.
        /// </summary>
        private const float ACTION_SETTLE = 0.3f;
        /// <summary>
        /// Upper bound, in unscaled seconds, on how long Start waits for the launch UI to go away.
        /// Past it, Start quits with code 1.
        /// </summary>
        private const float LOAD_TIMEOUT = 30f;

        /// <summary>
        /// Count of PNGs actually written. It numbers the file names and tells RunScript whether a
        /// final capture is still needed. It rises only after a successful write, so a failed
        /// capture does not count.
        /// </summary>
        private int _frameIndex;
        /// <summary>
        /// Output folder, set once at the top of Start from ResolveDir. Every capture and dump
        /// writes here and creates the folder on demand.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Id of the element made by the most recent create action. It is null if that create
        /// failed or there was no registry. settext falls back to it when given no id, and each
        /// later create overwrites it.
        /// </summary>
        private string _lastCreatedId;

        /// <summary>
        /// Runs once after the first scene loads. With the variable unset it returns before
        /// creating anything, so a normal launch gets no harness object.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PT_DRIVE_PROJECT"))) return;

            var go = new GameObject("DriveHarness");
            // Keeps the harness alive across scene loads, so the Start coroutine is not cut off if
            // the app changes scenes while loading the project.
            DontDestroyOnLoad(go);
            go.AddComponent<DriveHarness>();
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, which lets this wait across frames. It
        /// exits with 1 when the project never loads or the script file is missing, and with 0
        /// otherwise, even when single actions fail.
        /// </summary>
        private IEnumerator Start()
        {
            _dir = ResolveDir();
            Debug.Log($"[DriveHarness] Active — output dir {_dir}. Waiting for project to load.");

            float waited = 0f;
            // Loops until the launch UI exists and is no longer active. Unscaled delta time keeps
            // the timeout counting even when Time.timeScale is 0.
            while ((ProjectLaunchUI.Instance == null || ProjectLaunchUI.Instance.IsActive) && waited < LOAD_TIMEOUT)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // The loop can also end by timeout, so the state is checked again rather than assuming
            // the project loaded.
            if (ProjectLaunchUI.Instance == null || ProjectLaunchUI.Instance.IsActive)
            {
                Debug.LogError($"[DriveHarness] Project did not load within {LOAD_TIMEOUT}s — aborting.");
                Quit(1);
                yield break;
            }

            Debug.Log($"[DriveHarness] Project loaded after {waited:0.0}s — settling {SETTLE_SECONDS}s.");
            // A realtime wait, like every wait here, so a paused time scale cannot stall the
            // harness.
            yield return new WaitForSecondsRealtime(SETTLE_SECONDS);

            string script = Environment.GetEnvironmentVariable("PT_DRIVE_SCRIPT");
            if (!string.IsNullOrEmpty(script))
            {
                if (!File.Exists(script))
                {
                    Debug.LogError($"[DriveHarness] PT_DRIVE_SCRIPT not found: {script}");
                    Quit(1);
                    yield break;
                }
                yield return RunScript(script);
            }
            else
            {
                // Without a script the run is a single capture labelled default, written as
                // frame-00-default.png.
                CaptureFrame("default");
            }

            Quit(0);
        }

        #region Script

        /// <summary>
        /// JsonUtility needs [Serializable] classes with public fields. The JSON root must be an
        /// object holding an actions array, e.g.
        /// {"actions":[{"action":"screenshot","label":"start"}]}.
        /// </summary>
        [Serializable]
        private class DriveScript { public DriveAction[] actions; }

        /// <summary>
        /// One flat record serves every action, and each action reads only the fields it needs.
        /// Fields left out of the JSON keep their defaults, so numeric ones read as 0, which
        /// several actions treat as "use the default".
        /// </summary>
        [Serializable]
        private class DriveAction
        {
            public string action;   // action name, case-insensitive
            public string type;     // create / hover: ElementType
            public string id;       // target element, sheet or option id
            public float x;         // create / move: x
            public float y;         // create / move: y
            public float seconds;   // wait: duration
            public string label;    // screenshot: filename suffix
            public string text;     // settext: dialogue text
            public string speaker;  // settext: speaker name
            public string to;       // editcondition / renameseries: new value
            public string caseId;
            public string sheet;    // create: sheet id
            public float zoom;      // blackboardnav: zoom
        }

        /// <summary>
        /// Parse failures are logged, not thrown, and fall into the no-actions path below. A
        /// malformed script therefore still yields one noactions frame before Start quits with 0.
        /// </summary>
        private IEnumerator RunScript(string path)
        {
            DriveScript script = null;
            try { script = JsonUtility.FromJson<DriveScript>(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                Debug.LogError($"[DriveHarness] Could not parse script: {ex.Message}");
            }

            // Covers a failed parse (script null), a missing actions key and an empty array alike.
            if (script?.actions == null || script.actions.Length == 0)
            {
                Debug.LogError("[DriveHarness] Script has no actions.");
                CaptureFrame("noactions");
                yield break;
            }

            // Actions run strictly in order; each Dispatch, including its settle wait, finishes
            // before the next one starts.
            foreach (DriveAction a in script.actions)
                yield return Dispatch(a);

            // Capture a final state if the script didn't end with one.
            if (_frameIndex == 0) CaptureFrame("final");
        }

        /// <summary>
        /// Matches on the trimmed, lower-cased name, so "Screenshot " and "screenshot" are the same
        /// action. Most cases end with break and fall through to the Refresh and ACTION_SETTLE wait
        /// at the bottom; wait and screenshot use yield break and skip that tail. Targets are
        /// reached through singleton Instance properties. Most calls use ?., so a missing singleton
        /// turns the action into a no-op apart from its log line.
        /// </summary>
        private IEnumerator Dispatch(DriveAction a)
        {
            string action = (a.action ?? "").Trim().ToLowerInvariant();
            switch (action)
            {
                case "logsheet":
                    // Either instance can be null here; "(null)" is printed in its place.
                    Debug.Log($"[DriveHarness] logsheet {a.label}: sheet={WriterViewMode.Instance?.CurrentSheetId ?? "(null)"} chapter={StoryRegistry.Instance?.CurrentChapterId ?? "(null)"}");
                    break;

                case "serve":
                    TheaterServer.Start(8123, false);
                    Debug.Log("[DriveHarness] serve");
                    break;

                case "stopserve":
                    TheaterServer.Stop();
                    Debug.Log("[DriveHarness] stopserve");
                    break;

                case "valuepicker":
                    ValuePickerPanel vp1 = ValuePickerPanel.EnsureExists();
                    // The callback ignores the picked value. The action only opens the panel, so
                    // it can be captured or driven later by pickvalue.
                    Action<string> vp1done = delegate(string v) { };
                    vp1.OpenPickMode(vp1done, null, true);
                    Debug.Log("[DriveHarness] valuepicker");
                    break;

                case "hover":
                    // The parse ignores case, so any casing of an ElementType name matches;
                    // anything else is logged as an error and nothing changes.
                    if (Enum.TryParse(a.type, true, out ElementType hoverType))
                    {
                        ElementHandHUD.Instance?.SetHoverForCapture(hoverType);
                        Debug.Log($"[DriveHarness] hover {hoverType}");
                    }
                    else Debug.LogError($"[DriveHarness] Unknown hover type '{a.type}'");
                    break;

                case "unhover":
                    // Passing null clears the forced hover state set by the hover action.
                    ElementHandHUD.Instance?.SetHoverForCapture(null);
                    Debug.Log("[DriveHarness] unhover");
                    break;

                case "wait":
                    // Negative durations clamp to 0, which still yields once. yield break then
                    // skips the usual refresh and settle.
                    yield return new WaitForSecondsRealtime(Mathf.Max(0f, a.seconds));
                    yield break;

                case "screenshot":
                    // Refresh first, then wait one frame so rebuilt visuals and layout are drawn
                    // before the capture. Unlike other actions, no settle wait follows.
                    Refresh();
                    yield return null;
                    CaptureFrame(a.label);
                    yield break;

                case "create":
                {
                    // Create a real element through the registry and remember its id
                    // for a follow-up settext step.
                    if (!Enum.TryParse(a.type, true, out ElementType createType))
                    {
                        Debug.LogError($"[DriveHarness] Unknown element type '{a.type}'");
                        break;
                    }
                    // Without a registry instance, created stays null, which also clears
                    // _lastCreatedId for a following settext.
                    Element created = StoryRegistry.Instance?.CreateElementAt(
                        createType, new Vector2(a.x, a.y), a.sheet, null);
                    _lastCreatedId = created?.id;
                    Debug.Log($"[DriveHarness] create {createType} -> {created?.id} " +
                              $"at ({a.x},{a.y}) sheet='{a.sheet}'");
                    break;
                }

                case "select":
                    InputHandler.Instance?.SetSelection(a.id);
                    Debug.Log($"[DriveHarness] select {a.id}");
                    break;

                case "navelement":
                    // The log reads the cursor after navigation, showing which element ended up
                    // selected.
                    LayoutMakerViewMode.Instance?.NavigateToElement(a.id, true);
                    Debug.Log($"[DriveHarness] navElement {a.id} -> cursor=" +
                              $"{LayoutMakerViewMode.Instance?.SelectedElementId}");
                    break;

                case "arrow":
                    // Drive the real arrow handler.
                    LayoutMakerViewMode.Instance?.DriveArrow(a.id);
                    Debug.Log($"[DriveHarness] arrow {a.id} -> cursor=" +
                              $"{LayoutMakerViewMode.Instance?.SelectedElementId}");
                    break;

                case "sheetstrip":
                    // Empty id toggles the strip.
                    LayoutMakerViewMode.Instance?.DriveSheetStrip(a.id);
                    // The log shows <toggle> for a null or empty id.
                    Debug.Log($"[DriveHarness] sheetStrip {(string.IsNullOrEmpty(a.id) ? "<toggle>" : a.id)}");
                    break;

                case "drawframe":
                    LayoutMakerViewMode.Instance?.DriveDrawFrame();
                    break;

                case "addrider":
                    // id "sound" adds a sound rider.
                    LayoutMakerViewMode.Instance?.DriveAddRider(a.id == "sound");
                    break;

                case "removerider":
                    LayoutMakerViewMode.Instance?.DriveRemoveRider();
                    break;

                case "removeelement":
                    LayoutMakerViewMode.Instance?.DriveRemoveElement();
                    break;

                case "scrub":
                    // x is passed as the scrub value and logged to three decimals.
                    LayoutMakerViewMode.Instance?.DriveScrub(a.x);
                    Debug.Log($"[DriveHarness] scrub {a.x:0.###}");
                    break;

                case "route":
                    // dir -1 / 1.
                    LayoutMakerViewMode.Instance?.DriveRoute(a.x < 0f ? -1 : 1);
                    break;

                case "dumpat":
                {
                    // Diagnostic: every graphic whose rect contains a screen point.
                    Vector2 pt = new Vector2(a.x, a.y);
                    int nhit = 0;
                    // FindObjectsOfType without includeInactive returns only active graphics. The
                    // null camera in the hit test is the form used for overlay canvases.
                    foreach (Graphic g in FindObjectsOfType<Graphic>())
                    {
                        if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pt, null)) continue;
                        nhit++;
                        string path = g.name;
                        Transform tp = g.transform.parent;
                        // Walks up the parents to build a root-first path such as
                        // Canvas/Panel/Label.
                        while (tp != null) { path = tp.name + "/" + path; tp = tp.parent; }
                        // Text graphics also log their first 40 characters, with newlines turned
                        // into spaces, so each hit stays on one log line.
                        string txt = g is TMPro.TextMeshProUGUI tm && tm.text != null
                            ? " text='" + tm.text.Substring(0, Mathf.Min(40, tm.text.Length)).Replace('\n', ' ') + "'"
                            : "";
                        Debug.Log($"[DriveHarness] dumpat({a.x},{a.y}): {g.GetType().Name} {path}{txt}");
                    }
                    Debug.Log($"[DriveHarness] dumpat({a.x},{a.y}) -> {nhit} graphics");
                    break;
                }

                case "dumptext":
                {
                    // Diagnostic: every TMP whose text contains the probe, with its world
                    // corners and whether it's actually rendered. Lets a test confirm that
                    // a label exists but is scaled to zero (invisible).
                    foreach (TMPro.TextMeshProUGUI t in FindObjectsOfType<TMPro.TextMeshProUGUI>(true))
                    {
                        // With an empty probe the loop leaves on its first item, so nothing is
                        // logged.
                        if (string.IsNullOrEmpty(a.text)) break;
                        if (t.text == null || !t.text.Contains(a.text)) continue;
                        string path = t.name;
                        Transform tp = t.transform.parent;
                        while (tp != null) { path = tp.name + "/" + path; tp = tp.parent; }
                        Vector3[] c = new Vector3[4];
                        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                        // c[0]..c[2] spans bottom-left to top-right. A lossy scale near 0 together
                        // with active=True is the invisible-label case.
                        t.rectTransform.GetWorldCorners(c);
                        Debug.Log($"[DriveHarness] dumptext '{a.text}': {path} corners={c[0]}..{c[2]} lossy={t.rectTransform.lossyScale.x:F3} active={t.gameObject.activeInHierarchy} cull={t.canvasRenderer.cull}");
                    }
                    break;
                }

                case "move":
                    // Sets the position through the registry by element id; an unknown id is left
                    // to UpdateElementPosition.
                    StoryRegistry.Instance?.UpdateElementPosition(a.id, new Vector2(a.x, a.y));
                    Debug.Log($"[DriveHarness] move {a.id} -> ({a.x},{a.y})");
                    break;

                case "dragunit":
                    WriterViewMode.Instance?.DriveDragUnit(a.id, a.x);
                    break;

                case "dropunit":
                    WriterViewMode.Instance?.DriveDropUnitAt(a.id, a.x, a.y);
                    break;

                case "togglelayoutmaker":
                    ToggleLayoutMaker();
                    break;

                case "togglewriter":
                    ToggleWriter();
                    break;

                case "toggleillustrator":
                    ToggleIllustrator();
                    break;

                case "togglevoice":
                    ToggleVoice();
                    break;

                case "voicestep":
                    // Steps the voice theater selection by the sign of x, as route does.
                    WriterViewMode.Instance?.VoiceTheater?.StepSelection(a.x < 0f ? -1 : 1);
                    Debug.Log($"[DriveHarness] voiceStep {(a.x < 0f ? -1 : 1)}");
                    break;

                case "voicetake":
                    // Zero or missing seconds records for 2 seconds; the log still prints the raw
                    // value.
                    WriterViewMode.Instance?.DriveVoiceTake(a.seconds > 0f ? a.seconds : 2f);
                    Debug.Log($"[DriveHarness] voiceTake {a.seconds}s");
                    break;

                case "togglechapters":
                    ToggleChapters();
                    break;

                case "enterchapter":
                    // id: the chapter to enter.
                    WriterViewMode.Instance?.DriveEnterChapter(a.id, null);
                    break;

                case "chapterrow":
                {
                    // A missing writer view counts as false and logs "no such row".
                    bool fired = WriterViewMode.Instance?.DriveChapterRow(a.id) ?? false;
                    Debug.Log($"[DriveHarness] chapterRow {a.id} -> {(fired ? "pressed" : "no such row")}");
                    break;
                }

                case "dumpchapters":
                    WriterViewMode.Instance?.DriveDumpChapters();
                    break;

                case "spellcheck":
                    SpellCheckSession.Open();
                    Debug.Log("[DriveHarness] spellcheck");
                    break;

                case "spellaction":
                    Debug.Log($"[DriveHarness] spellaction '{a.text}' -> {SpellCheckSession.Drive(a.text)}");
                    break;

                case "dumpspell":
                    Debug.Log($"[DriveHarness] dumpspell {a.label}: {SpellCheckSession.Describe()}");
                    break;

                case "escapemenu":
                    // Drive the real escape path: ResumeProject when the menu is open,
                    // OpenAsMenu when shut.
                    ProjectLaunchUI lmb = ProjectLaunchUI.Instance;
                    if (lmb == null) { Debug.LogWarning("[DriveHarness] No ProjectLaunchUI."); break; }
                    // Acts as a toggle: an open menu resumes the project, a closed one opens as a
                    // menu. The log reads IsActive after the call, so it shows the resulting
                    // state.
                    if (lmb.IsActive) lmb.ResumeProject();
                    else lmb.OpenAsMenu();
                    Debug.Log($"[DriveHarness] escapeMenu -> open={lmb.IsActive}");
                    break;

                case "spawnfork":
                    WriterViewMode.Instance?.DriveSpawnFork();
                    Debug.Log("[DriveHarness] spawnfork");
                    break;

                case "forkquiz":
                    WriterViewMode.Instance?.DriveCreateForkViaQuiz();
                    Debug.Log("[DriveHarness] forkquiz");
                    break;

                case "droppending":
                    WriterViewMode.Instance?.DriveDropPending();
                    break;

                case "quizoption":
                    // Logs the current step before choosing, so the log shows which step the
                    // option was applied to.
                    Debug.Log($"[DriveHarness] quizoption '{a.text}' on {QuizRunner.Instance?.DriveDescribeStep()}");
                    QuizRunner.Instance?.DriveSelectOption(a.text);
                    break;

                case "quiztext":
                    Debug.Log($"[DriveHarness] quiztext '{a.text}' on {QuizRunner.Instance?.DriveDescribeStep()}");
                    QuizRunner.Instance?.SubmitTextValue(a.text, null);
                    break;

                case "quizstep":
                    Debug.Log($"[DriveHarness] quizstep: {QuizRunner.Instance?.DriveDescribeStep()}");
                    break;

                case "quizcancel":
                    QuizRunner.Instance?.Cancel();
                    Debug.Log("[DriveHarness] quizcancel");
                    break;

                case "deleteseries":
                    // text names the series and the project root is fixed to Yours. A refusal logs
                    // its reason instead of throwing.
                    bool binned = SeriesFiles.SendToBin(a.text, ProjectFolderManager.ProjectRoot.Yours, out string whyNot);
                    Debug.Log($"[DriveHarness] deleteseries '{a.text}' -> {(binned ? "binned" : "REFUSED: " + whyNot)}");
                    break;

                case "renameseries":
                    // Renames the series named by text to the value of to, under the same root; a
                    // refusal logs the reason.
                    bool renamed = SeriesFiles.Rename(a.text, ProjectFolderManager.ProjectRoot.Yours, a.to, out string why);
                    Debug.Log($"[DriveHarness] renameseries '{a.text}' -> '{a.to}' : {(renamed ? "done" : "REFUSED: " + why)}");
                    break;

                case "pickvalue":
                {
                    ValuePickerPanel panel = ValuePickerPanel.EnsureExists();
                    panel.DrivePick(a.id);
                    Debug.Log($"[DriveHarness] pickvalue {a.id}");
                    break;
                }

                case "addcondition":
                    WriterViewMode.Instance?.DriveAddCondition(a.id);
                    Debug.Log($"[DriveHarness] addcondition {a.id}");
                    break;

                case "editcondition":
                    WriterViewMode.Instance?.DriveEditCondition(a.id, a.to);
                    Debug.Log($"[DriveHarness] editcondition {a.id} / {a.to}");
                    break;

                case "flipmatch":
                    WriterViewMode.Instance?.DriveFlipMatch(a.id);
                    Debug.Log($"[DriveHarness] flipmatch {a.id}");
                    break;

                case "dumpcases":
                {
                    // One line per active evaluate case, with its conditions.
                    StoryRegistry reg = StoryRegistry.Instance;
                    BankManager bm = BankManager.Instance;
                    if (reg == null || bm == null) break;
                    // Sorted by id, so successive dumps list cases in the same order and can be
                    // diffed. Each condition prints as id:global operator value, with "ke "
                    // inserted after the colon when key_event is set.
                    foreach (EvaluateCaseData ev in bm.EvaluateCases.GetActive().OrderBy(e => e.id))
                    {
                        // The element lookup can miss; fork and sheet then print as "-".
                        Element e = reg.GetElement(ev.id);
                        List<EvaluateConditionData> cs = ForkComputer.ConditionsOf(ev.id);
                        string keys = string.Join("; ", cs.Select(c =>
                            c.id + ":" + (c.key_event ? "ke " : "") + c.@global + " " + c.@operator + " " + c.value));
                        Debug.Log($"[DriveHarness] case {ev.id} fork={e?.forkId ?? "-"} sheet={e?.sheetId ?? "-"} else={ev.is_else} match={ev.match} " +
                                  $"n={cs.Count} label=\"{SheetGraph.CaseLabel(reg, ev.id)}\" [{keys}]");
                    }
                    break;
                }

                case "cyclefork":
                    WriterViewMode.Instance?.DriveCycleFork();
                    Debug.Log("[DriveHarness] cyclefork");
                    break;

                case "addcontent":
                    WriterViewMode.Instance?.DriveAddContentToFork();
                    Debug.Log("[DriveHarness] addcontent");
                    break;

                case "dragfork":
                    WriterViewMode.Instance?.DriveDragFork(a.y);
                    Debug.Log($"[DriveHarness] dragfork dy={a.y}");
                    break;

                case "addstem":
                    WriterViewMode.Instance?.DriveAddStemContent(a.y);
                    Debug.Log($"[DriveHarness] addstem pageLoc={a.y}");
                    break;

                case "placeat":
                    WriterViewMode.Instance?.DrivePlaceAt(a.x, a.y);
                    Debug.Log($"[DriveHarness] placeat ({a.x},{a.y})");
                    break;

                case "blackboardnav":
                    // Pan to (x, y) and zoom; zoom defaults to 1.
                    WriterViewMode.Instance?.DriveBlackboardNav(
                        a.x, a.y, a.zoom <= 0f ? 1f : a.zoom);
                    break;

                case "settext":
                {
                    // Type directly into the dialogue element. `id` empty means the element
                    // just created by the last "create" action.
                    string target = string.IsNullOrEmpty(a.id) ? _lastCreatedId : a.id;
                    StoryRegistry.Instance?.SetLocalizedText(target, a.text ?? "");
                    if (!string.IsNullOrEmpty(a.speaker))
                    {
                        LanguageBankData bank = StoryRegistry.Instance?.GetLanguageBankForElement(target);
                        // The speaker is written onto the element's language bank only when a bank
                        // exists. An empty speaker leaves the bank untouched.
                        if (bank != null) bank.character = a.speaker;
                    }
                    // A single change notification after both edits.
                    StoryRegistry.Instance?.NotifyChanged();
                    Debug.Log($"[DriveHarness] settext {target} -> '{a.text}' speaker='{a.speaker}'");
                    break;
                }

                case "leaftoggle":
                    WriterViewMode.Instance?.DriveToggleLeafTurn();
                    Debug.Log("[DriveHarness] leaftoggle");
                    break;

                case "lingertosheet":
                    WriterViewMode.Instance?.DriveLingerToSheet(a.id, a.text);
                    break;

                case "gotosheet":
                    WriterViewMode.Instance?.DriveGoToSheet(a.id);
                    Debug.Log($"[DriveHarness] gotosheet {a.id}");
                    break;

                case "deletesheet":
                    WriterViewMode.Instance?.DriveDeleteSheet(a.id);
                    break;

                case "leafmode":
                    // The (int) cast truncates toward zero, so x 1.9 selects mode 1 and -0.5
                    // selects 0.
                    WriterViewMode.Instance?.DriveSetLeafMode((int)a.x);
                    Debug.Log($"[DriveHarness] leafmode {(int)a.x}");
                    break;

                case "stemend":
                    // The 0.5 threshold turns x into a flag: 1 gives true, while 0 or a missing x
                    // gives false.
                    WriterViewMode.Instance?.DriveSetStemEnding(a.x > 0.5f);
                    Debug.Log($"[DriveHarness] stemend {a.x > 0.5f}");
                    break;

                case "dumpgraph":
                {
                    // Every element's structure, as a TSV in the drive dir.
                    StringBuilder sb = new StringBuilder();
                    // The flow and lane columns hold position x and y to three decimals. outs
                    // joins outgoing connection ids with semicolons, and parked and suspended stay
                    // blank unless set.
                    sb.AppendLine("id\tsheet\touts\tflow\tlane\tbranch\tparked\tsuspended");
                    foreach (Element e in StoryRegistry.Instance.GetAllElements())
                        sb.AppendLine($"{e.id}\t{e.sheetId}\t{string.Join(";", e.outgoingConnections)}" +
                                      $"\t{e.position.x:0.###}\t{e.position.y:0.###}" +
                                      $"\t{e.branchId}\t{(e.parked ? "PARKED" : "")}\t{(e.suspended ? "SUSPENDED" : "")}");
                    // File name is graph-<label>.tsv, or graph-dump.tsv by default. Reusing a
                    // label overwrites the earlier file.
                    string path = Path.Combine(_dir, $"graph-{a.label ?? "dump"}.tsv");
                    Directory.CreateDirectory(_dir);
                    File.WriteAllText(path, sb.ToString());
                    Debug.Log($"[DriveHarness] dumpgraph -> {path}");
                    break;
                }

                case "dumpcards":
                {
                    // Every camera, then every card visual that is present and where it
                    // projects on the main camera.
                    Camera[] cams = Camera.allCameras;
                    // Each camera is logged before the cards, so the card layers below can be
                    // compared with the culling masks here.
                    for (int i = 0; i < cams.Length; i++)
                    {
                        Camera cm = cams[i];
                        Debug.Log($"[DriveHarness] camera {cm.name} enabled={cm.enabled} depth={cm.depth} mask={cm.cullingMask} pos={cm.transform.position} ortho={cm.orthographicSize}");
                    }
                    CardManager cmg = CardManager.Instance;
                    if (cmg == null) { Debug.Log("[DriveHarness] dumpcards: no CardManager"); break; }
                    int shown = 0;
                    foreach (var kv in cmg.DriveVisuals())
                    {
                        // shown counts every non-null visual, inactive ones included, but only
                        // active ones get a line. The total can therefore exceed the number of
                        // card lines.
                        if (kv.Value == null) continue;
                        shown++;
                        if (!kv.Value.activeInHierarchy) continue;
                        // Viewport coordinates run from 0 to 1 across the main camera; with no
                        // main camera they print as 0,0.
                        Vector3 vp = Camera.main != null
                            ? Camera.main.WorldToViewportPoint(kv.Value.transform.position)
                            : Vector3.zero;
                        Debug.Log($"[DriveHarness] card {kv.Key} layer={kv.Value.layer} world={kv.Value.transform.position} viewport=({vp.x:0.00},{vp.y:0.00})");
                    }
                    Debug.Log($"[DriveHarness] dumpcards: {shown} visuals");
                    break;
                }

                case "feedbackzip":
                    ComplaintBox.DriveDescribeProjectAttachment();
                    break;

                case "dumpexits":
                {
                    // Every exit of the open sheet.
                    string openId = WriterViewMode.Instance?.CurrentSheetId;
                    // Builds the whole sheet graph and keeps only the node whose sheet id matches
                    // the open one. The label prefixes each line, so dumps from different steps
                    // can be told apart.
                    foreach (SheetNode n in SheetGraph.Build(StoryRegistry.Instance).nodes)
                    {
                        if (n.sheetId != openId) continue;
                        foreach (SheetExit ex in n.exits)
                            Debug.Log($"[DriveHarness] exit {a.label ?? ""} {n.sheetId}: kind={ex.kind} basic={ex.isBasic} el={ex.elementId ?? "-"} " +
                                      $"suspended={ex.suspended} unconnected={ex.unconnected} reachable={ex.reachable} case={ex.branchCaseId ?? "-"}");
                    }
                    break;
                }

                case "dumptrail":
                {
                    string p = Path.Combine(_dir, $"trail-{a.label ?? "dump"}.txt");
                    Directory.CreateDirectory(_dir);
                    // Writes the ledger trail text as-is to trail-<label>.txt.
                    File.WriteAllText(p, PulseLedger.Trail());
                    Debug.Log($"[DriveHarness] dumptrail -> {p}");
                    break;
                }

                case "dumpreport":
                {
                    // Report header, snapshot and project tables in one file.
                    string report = DiagnosticReport.Header("drive-loop dump") + "\n" +
                                    DiagnosticReport.Snapshot() + "\n" + DiagnosticReport.ProjectTables();
                    string p = Path.Combine(_dir, $"report-{a.label ?? "dump"}.txt");
                    Directory.CreateDirectory(_dir);
                    File.WriteAllText(p, report);
                    Debug.Log($"[DriveHarness] dumpreport -> {p}");
                    break;
                }

                case "exportbundle":
                {
                    // The user export path; logs every validation result.
                    try
                    {
                        // The try catches any exception from the export, so a failure is logged
                        // and the script continues.
                        ValidationReport rep = TheaterExporter.Instance?.RunUserExport(false);
                        if (rep != null)
                            foreach (ValidationResult r in rep.results)
                                Debug.Log($"[DriveHarness] validation {r.severity} {r.code} [{r.elementId}] {r.message}");
                        // With no exporter, rep is null and the hard-error flag prints empty.
                        Debug.Log($"[DriveHarness] exportbundle done (hard errors: {rep?.HasHardErrors})");
                    }
                    catch (Exception e) { Debug.LogError($"[DriveHarness] exportbundle failed: {e.Message}"); }
                    break;
                }

                // Lists every microphone, picks the one whose name contains `text` (empty:
                // the default device), then records. x > 1.5 uses the native capture
                // plugin, x > 0.5 watches the write head of a looping clip, otherwise
                // fixed-length clips are recorded at three rates. Each pass writes a WAV
                // into the drive dir.
                case "micprobe":
                {
                    string probe = a.text ?? "";
                    string micDevice = null;
                    // Every device is logged with its reported frequency range. The first device
                    // whose name contains the probe, compared case-insensitively, is chosen.
                    string[] devs = Microphone.devices;
                    for (int i = 0; i < devs.Length; i++)
                    {
                        Microphone.GetDeviceCaps(devs[i], out int mn, out int mx);
                        Debug.Log($"[DriveHarness] micprobe device '{devs[i]}' caps {mn}-{mx}Hz");
                        if (micDevice == null && probe.Length > 0
                            && devs[i].IndexOf(probe, StringComparison.OrdinalIgnoreCase) >= 0)
                            micDevice = devs[i];
                    }
                    // A probe that matches nothing stops the action. An empty probe leaves
                    // micDevice null, which Unity's Microphone API treats as the default device.
                    if (probe.Length > 0 && micDevice == null)
                    {
                        Debug.LogError($"[DriveHarness] micprobe: no device matching '{probe}'");
                        break;
                    }

                    // Zero or missing seconds watches for 3 seconds.
                    float watch = a.seconds > 0f ? a.seconds : 3f;
                    Directory.CreateDirectory(_dir);

                    // Ask for 48000, clamped into the range the device reports.
                    Microphone.GetDeviceCaps(micDevice, out int minFreq, out int maxFreq);
                    int askedRate = 48000;
                    if (minFreq != 0 || maxFreq != 0)
                        askedRate = Mathf.Clamp(48000, minFreq > 0 ? minFreq : 48000, maxFreq > 0 ? maxFreq : 48000);

                    // A missing x reads as 0 and selects the fixed-clip passes at the bottom.
                    if (a.x > 1.5f)
                    {
                        if (!MicCaptureInterop.IsAvailable)
                        {
                            Debug.LogError("[DriveHarness] micprobe native: plugin unavailable");
                            break;
                        }
                        Debug.Log($"[DriveHarness] micprobe native devices [{string.Join(", ", MicCaptureInterop.Devices())}], default '{MicCaptureInterop.DefaultDeviceName()}'");
                        // When no device matched, an empty name goes to the plugin. A returned
                        // rate of 0 or less means the device did not open.
                        int nRate = MicCaptureInterop.Start(micDevice ?? "", 60);
                        if (nRate <= 0)
                        {
                            Debug.LogError($"[DriveHarness] micprobe native: '{micDevice ?? "(default)"}' would not open");
                            break;
                        }

                        System.Text.StringBuilder pos = new System.Text.StringBuilder();
                        float pwaited = 0f;
                        // Reads the plugin position every 0.5 s; the loop runs ceil(watch/0.5)
                        // times, so 3 s gives six readings.
                        while (pwaited < watch)
                        {
                            yield return new WaitForSecondsRealtime(0.5f);
                            pos.Append($" {MicCaptureInterop.Position}");
                            pwaited += 0.5f;
                        }

                        long pPos = MicCaptureInterop.Position;
                        // Reads at most one ring's worth, ending at the current position. A
                        // position of 200000 with a 96000-frame ring reads frames 104000 to
                        // 200000. The array is at least one long, so a zero position still
                        // allocates.
                        int pAvail = (int)Math.Min(pPos, (long)MicCaptureInterop.RingFrames);
                        float[] pAudio = new float[Mathf.Max(pAvail, 1)];
                        int pRead = MicCaptureInterop.Read(pAudio, pPos - pAvail, pAvail);

                        float pPeak = 0f;
                        double pSum2 = 0;
                        for (int i = 0; i < pRead; i++)
                        {
                            float pv = Mathf.Abs(pAudio[i]);
                            if (pv > pPeak) pPeak = pv;
                            pSum2 += pAudio[i] * pAudio[i];
                        }
                        string pPath = Path.Combine(_dir, $"mic-{a.label ?? "probe"}-native-{nRate}Hz.wav");
                        using (FileStream fs = new FileStream(pPath, FileMode.Create))
                        using (BinaryWriter bw = new BinaryWriter(fs))
                        {
                            // Samples are 16-bit, two bytes each. The header declares one channel
                            // at nRate, so byte rate is nRate*2 and block align is 2. RIFF size is
                            // 36 plus the data: 3 s at 48000 Hz gives 144000 samples, 288000 data
                            // bytes and a size of 288036.
                            int dataBytes = pRead * 2;
                            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                            bw.Write(36 + dataBytes);
                            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                            bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                            bw.Write(nRate); bw.Write(nRate * 2); bw.Write((short)2); bw.Write((short)16);
                            bw.Write(Encoding.ASCII.GetBytes("data"));
                            bw.Write(dataBytes);
                            for (int i = 0; i < pRead; i++)
                                bw.Write((short)Mathf.Clamp(Mathf.RoundToInt(pAudio[i] * 32767f), short.MinValue, short.MaxValue));
                        }
                        // Frames per second over the watch, and its ratio to nRate, show whether
                        // the device ran at its stated rate; 144000 frames in 3 s at 48000 Hz
                        // reads 1.00x.
                        Debug.Log($"[DriveHarness] micprobe native on '{micDevice ?? "(default)"}' rate {nRate}Hz: position every 0.5s ->{pos} | {pPos} frames in {watch}s = {pPos / watch:0}/s = {pPos / watch / nRate:0.00}x nominal, " +
                                  $"running {MicCaptureInterop.IsRunning}, configChanged {MicCaptureInterop.ConfigChanged}, read {pRead}, peak {pPeak:0.0000}, rms {(pRead > 0 ? Math.Sqrt(pSum2 / pRead) : 0d):0.00000} -> {pPath}");
                        // Stopped only after the file is written and the log has read IsRunning
                        // and ConfigChanged.
                        MicCaptureInterop.Stop();
                        break;
                    }

                    if (a.x > 0.5f)
                    {
                        // Watch the rate the looping clip's write head actually advances at.
                        int[] watchRates = { askedRate, 48000 };
                        for (int wi = 0; wi < watchRates.Length; wi++)
                        {
                            int r = watchRates[wi];
                            // A looping 60 s clip, so the write head wraps around after 60 s of
                            // recording.
                            AudioClip wClip = Microphone.Start(micDevice, true, 60, r);
                            System.Text.StringBuilder pos = new System.Text.StringBuilder();
                            float elapsed = 0f;
                            while (elapsed < watch)
                            {
                                yield return new WaitForSecondsRealtime(0.5f);
                                pos.Append($" {Microphone.GetPosition(micDevice)}");
                                elapsed += 0.5f;
                            }
                            int wPos = Microphone.GetPosition(micDevice);
                            Microphone.End(micDevice);
                            float watchRate = wPos / watch;
                            float wPeak = 0f;
                            string wPath = "";
                            if (wClip != null)
                            {
                                float[] wAudio = new float[wClip.samples * wClip.channels];
                                wClip.GetData(wAudio, 0);
                                // The position counts sample frames; times channels it becomes an
                                // index into the interleaved data. A zero head writes and scans
                                // the whole clip instead.
                                int wLen = wPos > 0 ? Mathf.Clamp(wPos * wClip.channels, 0, wAudio.Length) : wAudio.Length;
                                for (int i = 0; i < wLen; i++) if (Mathf.Abs(wAudio[i]) > wPeak) wPeak = Mathf.Abs(wAudio[i]);
                                wPath = Path.Combine(_dir, $"mic-{a.label ?? "probe"}-asked{r}-clip{wClip.frequency}Hz.wav");
                                using (FileStream fs = new FileStream(wPath, FileMode.Create))
                                using (BinaryWriter bw = new BinaryWriter(fs))
                                {
                                    int dataBytes = wLen * 2;
                                    bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                                    bw.Write(36 + dataBytes);
                                    bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                                    // The header takes channels and frequency from the clip. Block
                                    // align is channels*2 and byte rate is frequency*channels*2,
                                    // e.g. 192000 for 48000 Hz stereo.
                                    bw.Write(16); bw.Write((short)1); bw.Write((short)wClip.channels);
                                    bw.Write(wClip.frequency); bw.Write(wClip.frequency * wClip.channels * 2);
                                    bw.Write((short)(wClip.channels * 2)); bw.Write((short)16);
                                    bw.Write(Encoding.ASCII.GetBytes("data"));
                                    bw.Write(dataBytes);
                                    for (int i = 0; i < wLen; i++) bw.Write((short)Mathf.Clamp(Mathf.RoundToInt(wAudio[i] * 32767f), short.MinValue, short.MaxValue));
                                }
                            }
                            Debug.Log($"[DriveHarness] micprobe watch on '{micDevice ?? "(default)"}' asked {r}Hz (clip {(wClip != null ? wClip.frequency : 0)}Hz x{(wClip != null ? wClip.channels : 0)}): " +
                                      $"head every 0.5s ->{pos} | {wPos} samples in {watch}s = {watchRate:0} samples/s = {(wClip != null && wClip.frequency > 0 ? watchRate / wClip.frequency : 0f):0.00}x nominal, peak {wPeak:0.0000} -> {wPath}");
                            yield return new WaitForSecondsRealtime(1f); // let the reopen settle before the next pass
                            wClip = null;
                        }
                        break;
                    }

                    // Three fixed-length passes: the device-derived rate, a forced 48000 and a
                    // forced 24000. tags name the WAVs and log lines in the same order.
                    int[] candidates = { askedRate, 48000, 24000 };
                    string[] tags = { "booth", "forced48k", "forced24k" };

                    for (int k = 0; k < candidates.Length; k++)
                    {
                        int rate = candidates[k];
                        // A non-looping clip two seconds longer than ceil(watch), so the head
                        // cannot reach the end during the wait; a 3 s watch makes a 5 s clip. A
                        // null clip skips to the next rate.
                        AudioClip clip = Microphone.Start(micDevice, false, Mathf.CeilToInt(watch) + 2, rate);
                        if (clip == null)
                        {
                            Debug.LogError($"[DriveHarness] micprobe {tags[k]} @ {rate}Hz: Microphone.Start returned null");
                            continue;
                        }
                        yield return new WaitForSecondsRealtime(watch);

                        int pos = Microphone.GetPosition(micDevice);
                        Microphone.End(micDevice);

                        float[] audio = new float[clip.samples * clip.channels];
                        clip.GetData(audio, 0);
                        // Only the recorded part is analysed and written; pos*channels is clamped
                        // to the buffer length.
                        int n = Mathf.Clamp(pos * clip.channels, 0, audio.Length);
                        float peak = 0f;
                        double sumSquares = 0d;
                        int jumps = 0;
                        int zeroRun = 0;
                        int longestZeroRun = 0;
                        for (int i = 0; i < n; i++)
                        {
                            float sample = audio[i];
                            float mag = Mathf.Abs(sample);
                            if (mag > peak) peak = mag;
                            sumSquares += sample * sample;
                            // jumps counts adjacent samples that differ by more than 0.25. The
                            // zero run counts consecutive samples below 1e-5 in magnitude and
                            // keeps the longest.
                            if (i > 0 && Mathf.Abs(sample - audio[i - 1]) > 0.25f) jumps++;
                            if (mag < 1e-5f)
                            {
                                zeroRun++;
                                if (zeroRun > longestZeroRun) longestZeroRun = zeroRun;
                            }
                            else zeroRun = 0;
                        }
                        float rms = n > 0 ? Mathf.Sqrt((float)(sumSquares / n)) : 0f;
                        // The expected head after the watch, at the clip's own frequency: 3 s at
                        // 48000 Hz gives 144000. A head of 136800 prints 95.0%, the edge named in
                        // the log.
                        float expected = watch * clip.frequency;

                        string path = Path.Combine(_dir, $"mic-{a.label ?? "probe"}-{tags[k]}-{clip.frequency}Hz.wav");
                        using (FileStream fs = new FileStream(path, FileMode.Create))
                        using (BinaryWriter bw = new BinaryWriter(fs))
                        {
                            int dataBytes = n * 2;
                            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                            bw.Write(36 + dataBytes);
                            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                            bw.Write(16); bw.Write((short)1); bw.Write((short)clip.channels);
                            bw.Write(clip.frequency); bw.Write(clip.frequency * clip.channels * 2);
                            bw.Write((short)(clip.channels * 2)); bw.Write((short)16);
                            bw.Write(Encoding.ASCII.GetBytes("data"));
                            bw.Write(dataBytes);
                            for (int i = 0; i < n; i++) bw.Write((short)Mathf.Clamp(Mathf.RoundToInt(audio[i] * 32767f), short.MinValue, short.MaxValue));
                        }
                        // The longest zero run is converted to milliseconds through the clip
                        // frequency; 4800 samples at 48000 Hz print 100ms.
                        Debug.Log($"[DriveHarness] micprobe {tags[k]} on '{micDevice ?? "(default)"}': asked {rate}Hz, clip {clip.frequency}Hz x{clip.channels}, " +
                                  $"head {pos} of {expected:0} expected ({(expected > 0f ? pos / expected * 100f : 0f):0.0}% — under 95% is off-speed), " +
                                  $"peak {peak:0.0000}, rms {rms:0.00000}, jumps>0.25 {jumps}, longest zero run {longestZeroRun * 1000f / clip.frequency:0}ms -> {path}");
                        yield return new WaitForSecondsRealtime(0.5f); // let the device go before reopening
                        clip = null;
                    }
                    break;
                }

                default:
                    // Unknown names only warn, still get the Refresh and settle below, and the
                    // script continues.
                    Debug.LogWarning($"[DriveHarness] Unknown action '{a.action}' — skipped.");
                    break;
            }

            // Shared tail for every action that ends in break, including early breaks on errors.
            Refresh();
            yield return new WaitForSecondsRealtime(ACTION_SETTLE);
        }

        #endregion

        #region Toolbar mode toggles

        /// <summary>
        /// Exits the layout maker if it is active. Otherwise it finds a Beginning element and
        /// enters on the bubble that holds it.
        /// </summary>
        private static void ToggleLayoutMaker()
        {
            var mode = LayoutMakerViewMode.Instance;
            if (mode == null) { Debug.LogWarning("[DriveHarness] No LayoutMakerViewMode."); return; }

            if (mode.IsActive)
            {
                mode.Exit();
                Debug.Log("[DriveHarness] toggleLayoutMaker -> exited (whiteboard)");
                return;
            }

            Element start = null;
            StoryRegistry reg = StoryRegistry.Instance;
            // Prefers the registry's StartElementId, but only when that element is a Beginning;
            // otherwise it takes the first Beginning in GetAllElements order.
            if (!string.IsNullOrEmpty(reg?.StartElementId)) start = reg.GetElement(reg.StartElementId);
            if (start == null || start.elementType != ElementType.Beginning)
            {
                start = null;
                if (reg != null)
                    foreach (Element e in reg.GetAllElements())
                        if (e.elementType == ElementType.Beginning) { start = e; break; }
            }

            // No Beginning, no bubble manager, or no bubble for the element all end here with a
            // warning and no mode change.
            Bubble bubble = start != null ? BubbleManager.Instance?.GetBubbleForElement(start.id) : null;
            if (bubble == null)
            {
                Debug.LogWarning("[DriveHarness] toggleLayoutMaker -> no bubble, cannot enter");
                return;
            }

            // The second argument is true when the start element is not the bubble's root.
            mode.Enter(bubble, bubble.rootId != start.id, false);
            Debug.Log($"[DriveHarness] toggleLayoutMaker -> entered (active={mode.IsActive})");
        }

        private static void ToggleWriter()
        {
            WriterViewMode mode = WriterViewMode.Instance;
            if (mode == null) { Debug.LogWarning("[DriveHarness] No WriterViewMode."); return; }

            if (mode.IsActive)
            {
                mode.Exit();
                Debug.Log("[DriveHarness] toggleWriter -> exited");
                return;
            }

            LayoutMakerViewMode lmb = LayoutMakerViewMode.Instance;
            // The layout maker is exited first, so these toggles never enter the writer while the
            // layout maker is still active.
            if (lmb != null && lmb.IsActive) lmb.Exit();
            mode.Enter(false);
            Debug.Log($"[DriveHarness] toggleWriter -> entered (active={mode.IsActive})");
        }

        /// <summary>
        /// Unlike ToggleWriter, this never exits the writer. It enters the writer if needed, then
        /// toggles the chapter view inside it; the illustrator and voice toggles follow the same
        /// shape.
        /// </summary>
        private static void ToggleChapters()
        {
            WriterViewMode mode = WriterViewMode.Instance;
            if (mode == null) { Debug.LogWarning("[DriveHarness] No WriterViewMode."); return; }
            if (!mode.IsActive)
            {
                LayoutMakerViewMode lmb = LayoutMakerViewMode.Instance;
                if (lmb != null && lmb.IsActive) lmb.Exit();
                mode.Enter(false);
            }
            mode.DriveToggleChapters();
            Debug.Log("[DriveHarness] toggleChapters -> done");
        }

        private static void ToggleIllustrator()
        {
            WriterViewMode mode = WriterViewMode.Instance;
            if (mode == null) { Debug.LogWarning("[DriveHarness] No WriterViewMode."); return; }
            if (!mode.IsActive)
            {
                LayoutMakerViewMode lmb = LayoutMakerViewMode.Instance;
                if (lmb != null && lmb.IsActive) lmb.Exit();
                mode.Enter(false);
            }
            mode.ToggleIllustrator();
            Debug.Log($"[DriveHarness] toggleIllustrator -> illustrator={mode.IsIllustrator}");
        }

        private static void ToggleVoice()
        {
            WriterViewMode mode = WriterViewMode.Instance;
            if (mode == null) { Debug.LogWarning("[DriveHarness] No WriterViewMode."); return; }
            if (!mode.IsActive)
            {
                LayoutMakerViewMode lmb = LayoutMakerViewMode.Instance;
                if (lmb != null && lmb.IsActive) lmb.Exit();
                mode.Enter(false);
            }
            // Flips between Writer and VoiceActor only; any other persona counts as not voice
            // actor and becomes VoiceActor.
            mode.SetPersona(mode.IsVoiceActor
                ? WriterViewMode.Persona.Writer
                : WriterViewMode.Persona.VoiceActor);
            Debug.Log($"[DriveHarness] toggleVoice -> voice={mode.IsVoiceActor}");
        }
        #endregion

        /// <summary>
        /// Called before every screenshot and after every action that ends in break. It does
        /// nothing when neither CardManager nor ConnectionRenderer exists.
        /// </summary>
        private static void Refresh()
        {
            // Leave the layout maker and writer views alone mid-drive.
            if (LayoutMakerViewMode.Instance?.IsActive == true ||
                WriterViewMode.Instance?.IsActive == true) return;

            // Rebuild the card visuals, then recompute connection lines.
            CardManager.Instance?.RebuildVisuals();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
        }

        /// <summary>
        /// A screen-space overlay canvas temporarily hosted on the capture camera, with
        /// what is needed to put it back. Overlay canvases draw straight to the screen,
        /// so without this they would be missing from an offscreen capture.
        /// </summary>
        private struct OverlaySwap { public Canvas canvas; public Camera worldCam; public float planeDistance; }

        /// <summary>The capture camera's mask before BeginOverlayCapture widened it;
        /// restored by EndOverlayCapture.</summary>
        private static int _maskBeforeCapture;

        /// <summary>
        /// Pairs with EndOverlayCapture; between the two calls, every active overlay canvas renders
        /// through uiHost. The saved mask lives in one static field, so a second Begin before End
        /// would overwrite it. The returned list is the only record of the moved canvases and must
        /// be passed back to End.
        /// </summary>
        private static List<OverlaySwap> BeginOverlayCapture(Camera uiHost)
        {
            // Widen the capture camera to draw every layer for this capture only.
            _maskBeforeCapture = uiHost != null ? uiHost.cullingMask : -1;
            // -1 sets every culling-mask bit.
            if (uiHost != null) uiHost.cullingMask = -1;

            var swapped = new List<OverlaySwap>();
            foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                // Only active overlay canvases: render them through the capture camera.
                if (c.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                if (!c.isActiveAndEnabled) continue;
                // Saves the canvas's own camera and plane distance before changing them.
                swapped.Add(new OverlaySwap { canvas = c, worldCam = c.worldCamera, planeDistance = c.planeDistance });
                c.renderMode = RenderMode.ScreenSpaceCamera;
                c.worldCamera = uiHost;
                // Puts the UI just past the near clip plane, in front of everything else the
                // camera sees, so it draws on top as an overlay would. uiHost is dereferenced
                // here, so this path needs a camera; CaptureFrame always passes one.
                c.planeDistance = uiHost.nearClipPlane + 0.05f;
            }
            // Apply the new render modes before the cameras render.
            Canvas.ForceUpdateCanvases();

            return swapped;
        }

        private static void EndOverlayCapture(List<OverlaySwap> swapped, Camera uiHost)
        {
            // Restores the mask saved by BeginOverlayCapture.
            if (uiHost != null) uiHost.cullingMask = _maskBeforeCapture;

            foreach (OverlaySwap s in swapped)
            {
                // Unity's null check skips canvases destroyed since the swap.
                if (s.canvas == null) continue;
                s.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                s.canvas.worldCamera = s.worldCam;
                s.canvas.planeDistance = s.planeDistance;
            }
            // Re-evaluate now, so the canvases are back on screen for the next frame.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Renders every camera into one offscreen 1920x1080 target, reads it back, and writes
        /// frame-NN[-label].png in _dir. The finally block restores camera targets, frees the
        /// texture and puts overlay canvases back even when rendering or writing throws. On error
        /// the frame index does not advance.
        /// </summary>
        private void CaptureFrame(string label)
        {
            // Cameras are sorted by depth so the choice of the last (highest-depth)
            // camera as the overlay host is deterministic.
            Camera[] cams = Camera.allCameras;
            if (cams == null || cams.Length == 0)
            {
                Debug.LogError("[DriveHarness] No active cameras to capture.");
                return;
            }
            System.Array.Sort(cams, (a, b) => a.depth.CompareTo(b.depth));
            // The highest-depth camera hosts the overlay canvases, so the UI lands in the pass
            // drawn last, on top.
            Camera cam = cams[cams.Length - 1];

            List<OverlaySwap> swapped = BeginOverlayCapture(cam);

            // A 24-bit depth buffer and 4x multisampling.
            RenderTexture rt = new RenderTexture(CAPTURE_W, CAPTURE_H, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4
            };
            rt.Create();

            // Render every camera, lowest depth first, into the same target.
            RenderTexture[] prev = new RenderTexture[cams.Length];
            // Every camera draws into the same texture, so later, higher-depth renders cover
            // earlier ones. The original targets are kept for the finally block.
            for (int i = 0; i < cams.Length; i++) { prev[i] = cams[i].targetTexture; cams[i].targetTexture = rt; }

            try
            {
                for (int i = 0; i < cams.Length; i++) cams[i].Render();

                // ReadPixels copies from RenderTexture.active, so rt is made active for the read
                // and the previous active texture is put back right after.
                RenderTexture active = RenderTexture.active;
                RenderTexture.active = rt;

                Texture2D tex = new Texture2D(CAPTURE_W, CAPTURE_H, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, CAPTURE_W, CAPTURE_H), 0, 0);
                tex.Apply();

                RenderTexture.active = active;

                // The third capture, labelled "after create", becomes frame-02-after-create.png.
                // The index pads to two digits, so from the 101st frame it shows three.
                string suffix = string.IsNullOrEmpty(label) ? "" : "-" + Sanitize(label);
                string file = Path.Combine(_dir, $"frame-{_frameIndex:00}{suffix}.png");
                byte[] png = tex.EncodeToPNG();
                // The texture is freed right after encoding, since only the PNG bytes are needed
                // from here on.
                UnityEngine.Object.DestroyImmediate(tex);

                Directory.CreateDirectory(_dir);
                File.WriteAllBytes(file, png);

                _frameIndex++;
                Debug.Log($"[DriveHarness] capture -> {file}");
            }
            catch (Exception ex) { Debug.LogError($"[DriveHarness] Capture error: {ex}"); }
            finally
            {
                for (int i = 0; i < cams.Length; i++) if (cams[i] != null) cams[i].targetTexture = prev[i];
                // Release frees the GPU memory and DestroyImmediate removes the object itself.
                rt.Release();
                UnityEngine.Object.DestroyImmediate(rt);
                EndOverlayCapture(swapped, cam);
            }
        }

        #region Helpers


        /// <summary>
        /// Replaces each character that is not a letter or digit with '-', one for one, so "a b/c"
        /// becomes "a-b-c". It expects a non-null string; CaptureFrame calls it only for non-empty
        /// labels.
        /// </summary>
        private static string Sanitize(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(char.IsLetterOrDigit(c) ? c : '-');
            return sb.ToString();
        }

        /// <summary>
        /// PT_DRIVE_DIR wins when it is set and non-empty; otherwise the folder is .pt-drive under
        /// the user profile. The folder itself is created on first write.
        /// </summary>
        private static string ResolveDir()
        {
            string env = Environment.GetEnvironmentVariable("PT_DRIVE_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pt-drive");
        }

        private static void Quit(int code)
        {
            // In the Unity Editor Application.Quit does nothing, so the exit code only reaches the
            // caller from a built player.
            Application.Quit(code);
        }

        #endregion
    }
}
