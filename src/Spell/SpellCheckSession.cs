/*
 * Runs a spell check over the current chapter's story fragments, one quiz screen for each fragment
 * that has doubtful words. Open builds or reuses the single session object. Begin resolves the
 * language and its SpellDictionary, loading the wordlist on a worker task if needed, and Launch
 * gathers the ordered stops. ShowStop hands each fragment to QuizRunner, whose completion handler
 * commits the edited text and calls Move in the direction that RequestNext or RequestPrevious left
 * in _pendingMove. The view calls back through NoteTyped, DoubtsIn, SuggestionsFor and the add and
 * undo methods, while Drive and Describe give a text-command interface to the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Flow;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;

namespace MiroRo.Spell
{
    /// <summary>
    /// The chapter spell check: walks the current chapter's fragments in
    /// the operating language, one stop per fragment with doubtful words.
    ///
    /// Everything rides on the ordinary quiz machinery — QuizStep.BuildBelow
    /// for the dictionary accordion, QuizRunner.SubmitTextValue for the
    /// navigation requests, the completion handler for committing the text.
    /// What is new here is the ordered stop list and the dictionary the
    /// words are checked against.
    /// </summary>
    public class SpellCheckSession : MonoBehaviour
    {
        /// <summary>
        /// Passed as the cap to SpellDictionary.Suggest. A clean two-word split there replaces the
        /// last edit candidate rather than adding a fourth offer.
        /// </summary>
        public const int MaxSuggestions = 3;

        /// <summary>The live session, or null.</summary>
        public static SpellCheckSession Instance { get; private set; }

        /// <summary>
        /// The stop list doubles as the open flag: Launch sets it and End clears it, so a launch
        /// that finds zero stops closes again before anything can act on it.
        /// </summary>
        public bool IsOpen => _stops != null;
        public bool CanGoPrevious => _index > 0;
        /// <summary>The last fragment with doubts in it: there is nothing
        /// after it.</summary>
        public bool IsLast => _stops == null || _index >= _stops.Count - 1;

        /// <summary>
        /// Shown 1-based: at _index 0 of three stops this reads "1 of 3".
        /// </summary>
        public string Progress => _stops != null ? Loc.F("{0} of {1}", _index + 1, _stops.Count) : "";

        public static void Open() => EnsureExists().Begin();

        static SpellCheckSession EnsureExists()
        {
            if (Instance != null) return Instance;
            // AddComponent runs Awake at once, and Awake stores the new component in Instance.
            return new GameObject("SpellCheckSession").AddComponent<SpellCheckSession>();
        }

        void Awake()
        {
            // Keeps a single session: a second component destroys its own GameObject and leaves
            // Instance pointing at the first.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        // ======== beginning ========

        SpellDictionary _dict;
        /// <summary>
        /// Ordered stops for the running check; null whenever no check is running.
        /// </summary>
        List<Stop> _stops;
        /// <summary>
        /// Position in _stops; -1 outside a session.
        /// </summary>
        int _index = -1;
        /// <summary>
        /// The text as last reported by the view. It is committed when the quiz closes without
        /// answers and is the text Describe inspects.
        /// </summary>
        string _latestText;
        /// <summary>
        /// Direction for the next Move: negative goes back and anything else goes forward.
        /// Finish(int) sets it before the quiz is submitted, and ShowStop clears it once a live
        /// stop is shown.
        /// </summary>
        int _pendingMove;
        SpellQuizStepView _view;
        /// <summary>
        /// Keys added to the project's own words during this check, so the view can offer to take
        /// them back.
        /// </summary>
        readonly HashSet<string> _addedThisSession = new HashSet<string>();

        string _language = "";
        string _chapterName = "";

        void Begin()
        {
            var reg = StoryRegistry.Instance;
            if (reg == null || BankManager.Instance == null) return;
            if (IsOpen) return; // a check is already running

            _language = OperatingLanguage();
            _dict = SpellDictionary.For(_language);
            // Without a shipped wordlist file nothing loads, and Knows would then accept every
            // word, so the check stops here with a message instead.
            if (!_dict.HasBuiltIn)
            { // refuse openly, don't run a blind check
                ZipShareToast.ShowInfo(Loc.F("Spell check doesn't know {0} yet.", _dict.Language));
                return;
            }
            // Own words are reread on every start because the dictionary instance for a language
            // is cached and shared, while the own-word file lives in the current project folder.
            _dict.ReadOwnWords(ProjectFolderManager.CurrentProjectPath);
            if (_dict.IsReady)
            {
                Launch();
                return;
            }
            _dict.BeginLoad();
            MessageToast.Show(Loc.T("Reading the dictionary…"));
            // LaunchWhenRead polls the worker once per frame until the index is adopted or fails.
            StartCoroutine(LaunchWhenRead());
        }

        IEnumerator LaunchWhenRead()
        {
            // TryFinishLoad returns false both while the worker is still running and after a
            // failure, so LoadError is what tells the two apart.
            while (!_dict.TryFinishLoad())
            {
                if (_dict.LoadError != null)
                {
                    ZipShareToast.ShowFailure(Loc.F("Couldn't read the {0} dictionary: {1}",
                        _dict.Language, _dict.LoadError));
                    yield break;
                }
                yield return null;
            }
            Launch();
        }

        void Launch()
        {
            var reg = StoryRegistry.Instance;
            if (reg == null) return;
            // A missing bank, config or chapter leaves an empty name, which only affects the toast
            // text.
            _chapterName = BankManager.Instance?.ChapterConfig?.Get(reg.CurrentChapterId)?.name ?? "";
            GatherKnownWords();
            _stops = GatherStops(reg);
            // The additions record is per check; the added words themselves stay in the
            // dictionary's own list and file.
            _addedThisSession.Clear();
            _index = 0;

            // With no stops, End runs directly, so Finish's completion toast does not follow the
            // "nothing misspelled" one.
            if (_stops.Count == 0)
            {
                ZipShareToast.ShowInfo(Loc.F("Nothing looks misspelled in {0}.", _chapterName));
                End("clean");
                return;
            }
            ShowStop(0);
        }

        /// <summary>The language the chapter's fragments are checked in:
        /// the registry's selection, else the first supported language.</summary>
        static string OperatingLanguage()
        {
            string sel = StoryRegistry.Instance?.SelectedLanguage;
            if (!string.IsNullOrEmpty(sel)) return sel;
            var langs = BankManager.Instance?.SupportedLanguages;
            // Falls back to "english" only when there is neither a selection nor any supported
            // language.
            return langs != null && langs.Count > 0 ? langs[0] : "english";
        }

        // ---- words the team expects ----

        readonly HashSet<string> _known = new HashSet<string>();

        /// <summary>Words the legend characters of the operating language
        /// carry: a fragment that spells a character's name is not a
        /// misspelling.</summary>
        void GatherKnownWords()
        {
            _known.Clear();
            // Names are split into word keys the same way fragments are, so a character's name
            // counts as known in every fragment of the chapter.
            foreach (var (_, text) in LegendCharacterScanner.EnumerateForOperatingLanguage(_language))
                foreach (var w in SpellText.Words(text ?? ""))
                    _known.Add(w.Key);
        }

        /// <summary>The stops, in the order the project plays: the sheet's
        /// index (parked fragments last), then the story order, then id.</summary>
        List<Stop> GatherStops(StoryRegistry reg)
        {
            var rows = new List<(Element el, Stop stop)>();
            foreach (var el in reg.GetAllElements())
            {
                // Inactive elements, and types outside CarriesStoryText, never become stops.
                if (el == null || !el.IsActiveData || !CarriesStoryText(el.elementType)) continue;
                string text = reg.GetLocalizedText(el.id);
                // A fragment becomes a stop only if it has at least one doubt when gathered. Later
                // edits can leave a stop with none, and the prompt then says so.
                if (string.IsNullOrWhiteSpace(text) || DoubtsIn(text).Count == 0) continue;
                rows.Add((el, new Stop { Id = el.id, Label = LabelFor(reg, el) }));
            }
            rows.Sort((a, b) =>
            {
                // Parked fragments sort as int.MaxValue, after every sheet. Within a sheet, and
                // among parked fragments, story order decides, then the ordinal id, so the order
                // is the same between runs.
                int sa = a.el.parked ? int.MaxValue : RouteNumbering.GetSheetIndex(a.el.sheetId);
                int sb = b.el.parked ? int.MaxValue : RouteNumbering.GetSheetIndex(b.el.sheetId);
                if (sa != sb) return sa.CompareTo(sb);
                int o = SheetRoutes.ByStoryOrder(a.el, b.el);
                return o != 0 ? o : string.CompareOrdinal(a.el.id, b.el.id);
            });
            var list = new List<Stop>(rows.Count);
            foreach (var r in rows) list.Add(r.stop);
            return list;
        }

        static bool CarriesStoryText(ElementType t) =>
            t == ElementType.Frame || t == ElementType.Dialogue || t == ElementType.Description
            || t == ElementType.Action || t == ElementType.Choice || t == ElementType.ChoiceCase
            || t == ElementType.Risk || t == ElementType.RiskCase;

        static string LabelFor(StoryRegistry reg, Element el)
        {
            // An unparked dialogue whose bank names a speaker is labelled "Page N · Dialogue
            // (speaker)"; a parked one starts with "On the desk".
            string where = el.parked ? Loc.T("On the desk")
                : Loc.F("Page {0}", RouteNumbering.GetSheetNumber(el.sheetId));
            string what;
            switch (el.elementType)
            {
                case ElementType.Dialogue:
                    string who = reg.GetLanguageBankForElement(el.id)?.character;
                    what = string.IsNullOrEmpty(who) ? Loc.T("Dialogue") : Loc.F("Dialogue ({0})", who);
                    break;
                case ElementType.Description: what = Loc.T("Description"); break;
                case ElementType.Frame: what = Loc.T("Frame"); break;
                case ElementType.Action: what = Loc.T("Action"); break;
                case ElementType.ChoiceCase: what = Loc.T("Choice"); break;
                case ElementType.Choice: what = Loc.T("Choice prompt"); break;
                case ElementType.RiskCase: what = Loc.T("Risk outcome"); break;
                case ElementType.Risk: what = Loc.T("Risk prompt"); break;
                default: what = el.elementType.ToString(); break;
            }
            return where + " · " + what;
        }

        // ---- showing a stop ----

        void ShowStop(int index)
        {
            var reg = StoryRegistry.Instance;
            if (reg == null || _stops == null) return;
            // An index outside the list ends the check with the completion message.
            if (index < 0 || index >= _stops.Count) { Finish(); return; }
            _index = index;
            var stop = _stops[index];
            var el = reg.GetElement(stop.Id);
            if (el == null)
            { // the element went away since the list was gathered
                // An element deleted since gathering is skipped in the current direction. Moving
                // back from index 0 would clamp to 0 and show the same missing stop again, so that
                // case finishes instead.
                if (_pendingMove < 0 && index == 0) { Finish(); return; }
                Move(_pendingMove < 0 ? -1 : 1);
                return;
            }
            string original = reg.GetLocalizedText(stop.Id) ?? "";
            _latestText = original;
            // Cleared only after a live element is found, so a run of missing elements keeps being
            // skipped in the same direction.
            _pendingMove = 0;

            var step = new QuizStep
            {
                Id = "text",
                Prompt = PromptFor(DoubtsIn(original).Count),
                InputType = QuizInputType.Text,
                DisplayMode = QuizDisplayMode.Accordion,
                DefaultValue = original,
                ShowLineBudget = true,
                BelowHeight = SpellQuizStepView.HeightFor(6),
                BuildBelow = host =>
                {
                    _view = host.Host.gameObject.AddComponent<SpellQuizStepView>();
                    _view.Attach(host, this);
                },
            };
            var def = new QuizDefinition
            {
                Title = Loc.T("Spell check"),
                AccentColor = Palette.OffWhite,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep> { step },
                NeverParks = true,
            };
            QuizRunner.Instance.Run(def, answers =>
            {
                // The submitted text is committed here, then the session
                // moves on in the requested direction.
                string typed = (answers != null && answers.TryGetValue("text", out var a)) ? a : _latestText;
                Commit(stop.Id, typed, original);
                _view = null;
                // If _pendingMove is still 0, because the quiz was submitted by its own controls,
                // the session moves forward.
                Move(_pendingMove < 0 ? -1 : 1);
            }, onCancel: () =>
            {
                // Closed without submitting: keep the latest text, and the
                // check is over.
                Commit(stop.Id, _latestText, original);
                _view = null;
                End("stopped");
            }, kind: QuizKind.SpellCheck, elementId: stop.Id);
        }

        /// <summary>One checkpoint per stop that changed, then the
        /// fragment's text.</summary>
        void Commit(string elementId, string typed, string original)
        {
            var reg = StoryRegistry.Instance;
            // Null or unchanged text adds no undo checkpoint, so paging through stops without
            // editing leaves the undo history alone.
            if (reg == null || typed == null || typed == original) return;
            // The checkpoint is taken before the write, so undoing it brings back the fragment's
            // previous text.
            UndoSystem.Instance?.Checkpoint("spell check");
            reg.SetLocalizedText(elementId, typed);
            reg.NotifyChanged();
        }

        void Move(int dir)
        {
            if (_stops == null) return;
            int next = _index + dir;
            // Moving back from the first stop stays on it rather than ending the check.
            if (next < 0) next = 0;
            if (next >= _stops.Count) { Finish(); return; }
            ShowStop(next);
        }

        void Finish()
        {
            MessageToast.Show(Loc.F("Spell check of {0} is complete.", _chapterName));
            End("done");
        }

        void End(string how)
        {
            // Only the navigation state is cleared; _dict and _known stay set until the next Begin
            // and Launch replace them.
            _stops = null;
            _index = -1;
            _view = null;
            _latestText = null;
        }

        // ---- what other pieces ask of the session ----

        /// <summary>The view reports the text as it is edited.</summary>
        public void NoteTyped(string text) => _latestText = text;

        public string PromptFor(int doubts)
        {
            // Outside a valid stop the prompt has no label; for example, 2 doubts gives just "2
            // words look misspelled".
            string loc = _stops != null && _index >= 0 && _index < _stops.Count ? _stops[_index].Label : "";
            string left = doubts switch
            {
                0 => Loc.T("nothing looks misspelled"),
                1 => Loc.T("1 word looks misspelled"),
                _ => Loc.F("{0} words look misspelled", doubts)
            };
            return string.IsNullOrEmpty(loc) ? left : loc + " · " + left;
        }

        public List<Doubt> DoubtsIn(string text)
        {
            var list = new List<Doubt>();
            // Before a dictionary is chosen, nothing counts as doubtful.
            if (_dict == null) return list;
            foreach (var d in SpellText.Words(text))
                if (!_known.Contains(d.Key) && !_dict.Knows(d.Key)) list.Add(d);
            return list;
        }

        public List<string> SuggestionsFor(Doubt d)
        {
            var list = new List<string>();
            if (_dict == null) return list;
            foreach (string s in _dict.Suggest(d.Key, MaxSuggestions))
                list.Add(SpellText.MatchCase(d.Word, s));
            return list;
        }

        public void AddToDictionary(string key)
        {
            if (_dict == null || string.IsNullOrEmpty(key)) return;
            // AddOwnWord rewrites the project's own-word file at once when a path is known, so the
            // addition outlasts the session.
            _dict.AddOwnWord(key);
            _addedThisSession.Add(key);
        }

        public void UndoAdd(string key)
        {
            if (_dict == null || string.IsNullOrEmpty(key)) return;
            // Removes the word from the project's own list, and from this check's additions,
            // wherever it was added.
            _dict.RemoveOwnWord(key);
            _addedThisSession.Remove(key);
        }

        public bool WasAddedThisSession(string key) => _addedThisSession.Contains(key);

        /// <summary>
        /// Navigation submits the quiz with the latest text. The completion handler then commits
        /// that text and reads _pendingMove to choose the next stop.
        /// </summary>
        public void RequestNext() => Finish(1);
        /// <summary>
        /// Has no effect on the first stop.
        /// </summary>
        public void RequestPrevious() { if (CanGoPrevious) Finish(-1); }

        void Finish(int dir)
        {
            // Set before submitting, because the completion handler reads it to choose the
            // direction.
            _pendingMove = dir;
            QuizRunner.Instance?.SubmitTextValue(_latestText ?? "", null);
        }

        // ---- the test door ----

        /// <summary>Exports.Command("spellcheck <cmd>"): drive the dictionary
        /// accordion without simulated mouse clicks.
        /// <c>next</c> / <c>previous</c> navigate; <c>ignore:&lt;word&gt;</c> ignores
        /// that doubt; <c>undo:&lt;word&gt;</c> takes back an addition this
        /// session; <c>pick:&lt;word&gt;=&lt;replacement&gt;</c> applies a
        /// suggestion. The state is visible through
        /// <see cref="Describe"/>.</summary>
        public static string Drive(string command)
        {
            var session = Instance;
            // Commands act only on an open session; otherwise the reply is "no session".
            if (session == null || !session.IsOpen) return "no session";
            command = command ?? "";
            if (command == "next") { session.RequestNext(); return "next"; }
            if (command == "previous") { session.RequestPrevious(); return "previous"; }
            // Each Substring offset is the length of its prefix, so "ignore:teh" passes "teh".
            if (command.StartsWith("ignore:"))
                return session._view != null && session._view.DriveIgnore(command.Substring(7))
                    ? "ignored" : "no such doubt";
            if (command.StartsWith("add:"))
                return session._view != null && session._view.DriveIgnore(command.Substring(4))
                    ? "ignored" : "no such doubt";
            if (command.StartsWith("undo:"))
            {
                // The word is turned into a key with KeyOf first, the same form in which own words
                // are stored.
                session.UndoAdd(SpellText.KeyOf(command.Substring(5)));
                session._view?.Refresh();
                return "undone";
            }
            if (command.StartsWith("pick:"))
            {
                int eq = command.IndexOf('=');
                // Without an '=', IndexOf returns -1 and the command is refused. "pick:teh=the"
                // splits into the word "teh" and the replacement "the".
                if (eq < 5) return "pick needs word=replacement";
                string word = command.Substring(5, eq - 5);
                string repl = command.Substring(eq + 1);
                return session._view != null && session._view.DrivePick(word, repl)
                    ? "picked" : "no such doubt";
            }
            return "unknown command";
        }

        /// <summary>A one-line state report for Exports.Command("spellcheck
        /// describe"): where the session is, the current text, its doubts
        /// with their suggestions, the words added, the prompt and the
        /// view's underlines.</summary>
        public static string Describe()
        {
            var session = Instance;
            if (session == null || !session.IsOpen) return "no session";
            var sb = new StringBuilder();
            sb.Append(session.Progress);
            // Progress and label are read only while _index points inside the stop list.
            if (session._index >= 0 && session._index < session._stops.Count)
                sb.Append(" id=").Append(session._stops[session._index].Id)
                  .Append(" label='").Append(session._stops[session._index].Label).Append('\'');
            string text = session._latestText ?? "";
            sb.Append(" text='").Append(text).Append('\'');
            sb.Append(" doubts=[");
            bool first = true;
            foreach (var d in session.DoubtsIn(text))
            {
                if (!first) sb.Append("; ");
                first = false;
                sb.Append(d.Word).Append('→')
                  .Append(string.Join("|", session.SuggestionsFor(d)));
            }
            sb.Append("] added=[").Append(string.Join(",", session._addedThisSession)).Append(']');
            // The prompt is recomputed from the live text, so it reflects edits that have not been
            // committed yet.
            sb.Append(" prompt='").Append(session.PromptFor(session.DoubtsIn(text).Count)).Append('\'');
            if (session._view != null) sb.Append(' ').Append(session._view.DescribeUnderlines());
            return sb.ToString();
        }

        /// <summary>
        /// A stop holds only the fragment's id and its prompt label; ShowStop looks the element up
        /// again by id, so deleted elements are detected.
        /// </summary>
        sealed class Stop
        {
            public string Id;
            public string Label;
        }
    }
}
