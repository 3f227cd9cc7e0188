using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI.Quiz
{
    /// <summary>
    /// Asks a <see cref="QuizDefinition"/> in a modal panel, one step at a time: answered steps fold
    /// into rows above the open one (a click opens a row again), steps whose Condition is false are
    /// skipped, and when no visible step is left unanswered the answers go to the caller.
    /// A run given a key (elementId and/or singleStepId) that is cancelled after something was
    /// answered or typed is parked per (kind, key); the next Run with that kind and key picks it up
    /// where it was left, unless the definition NeverParks.
    /// </summary>
    public partial class QuizRunner : MonoBehaviour
    {
        public static QuizRunner Instance { get; private set; }

        private const float PANEL_W = 760f;
        private const float PAD = 24f;
        private const float GAP = 10f;
        private const float TITLE_H = 56f;
        private const float ROW_H = 50f;
        private const float OPTION_H = 50f;
        private const float FONT_SIZE = 24f;
        private const float LINE_H = FONT_SIZE * 1.2f;
        private const float INPUT_PAD = 16f;
        private const int MAX_SUGGESTIONS = 5;
        // Above the editor's panels, below SimpleTextInput (1000).
        private const int SORT_ORDER = 900;

        private class Stash
        {
            public Dictionary<string, string> Answers;
            public Dictionary<string, string> Displays;
            public Dictionary<string, string> Typed;
        }

        private readonly Dictionary<string, Stash> _stashes = new Dictionary<string, Stash>();

        private QuizDefinition _def;
        private Action<Dictionary<string, string>> _onConfirm;
        private Action _onCancel;
        private QuizKind _kind;
        private string _key;
        private Dictionary<string, string> _answers;
        /// <summary>What an answer is shown as, when not its option label (a picked value's name).</summary>
        private Dictionary<string, string> _displays;
        /// <summary>Text offered again in a step's input: a reopened answer or a parked draft.</summary>
        private Dictionary<string, string> _typed;
        private readonly HashSet<QuizStep> _autoLaunched = new HashSet<QuizStep>();
        private int _current = -1;
        private string _error;
        private bool _touched;
        // Bumped whenever the open step changes or the run ends, so a late resume from an
        // interceptor that no longer applies is dropped.
        private int _token;
        private int _builtFrame = -1;

        private Canvas _canvas;
        private RectTransform _panel;
        private Image _panelImage;
        private TMP_FontAsset _font;
        private readonly List<(RectTransform rt, float x, float gap)> _blocks = new List<(RectTransform, float, float)>();
        private TMP_InputField _input;
        private RectTransform _suggestRow;
        private Color _textColor;

        public bool IsActive => _def != null;

        private QuizStep CurrentStep => _def != null && _current >= 0 ? _def.Steps[_current] : null;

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
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Starts a quiz, cancelling any that is open. <paramref name="elementId"/> names what the
        /// quiz is about; with <paramref name="singleStepId"/> (the one slot a caller edits) it keys
        /// the stash. <paramref name="storedAnswers"/> start as answers (their steps count as
        /// answered; a checkbox reads its state there); <paramref name="persistentValues"/> are how
        /// those answers are shown.
        /// </summary>
        public void Run(QuizDefinition definition, Action<Dictionary<string, string>> onConfirm, Action onCancel,
            QuizKind kind, string elementId = null, string singleStepId = null,
            Dictionary<string, string> storedAnswers = null, Dictionary<string, string> persistentValues = null)
        {
            if (definition == null || definition.Steps == null) return;
            if (IsActive) Cancel();

            _def = definition;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            _kind = kind;
            _key = elementId == null && singleStepId == null ? null
                : singleStepId == null ? elementId : (elementId ?? "") + "/" + singleStepId;
            _answers = storedAnswers != null ? new Dictionary<string, string>(storedAnswers) : new Dictionary<string, string>();
            _displays = persistentValues != null ? new Dictionary<string, string>(persistentValues) : new Dictionary<string, string>();
            _typed = new Dictionary<string, string>();
            _autoLaunched.Clear();
            _touched = false;

            Stash stash;
            if (!definition.NeverParks && _key != null && _stashes.TryGetValue(Slot(kind, _key), out stash))
            {
                foreach (var kv in stash.Answers) _answers[kv.Key] = kv.Value;
                foreach (var kv in stash.Displays) _displays[kv.Key] = kv.Value;
                foreach (var kv in stash.Typed) _typed[kv.Key] = kv.Value;
                _stashes.Remove(Slot(kind, _key));
                // Still a draft: leaving again parks it again.
                _touched = true;
                Debug.Log($"[QuizRunner] Resumed {kind} '{_key}' with {stash.Answers.Count} answers");
            }

            Debug.Log($"[QuizRunner] Run {kind} '{definition.Title}' ({definition.Steps.Count} steps) key={_key ?? "-"}");
            Advance();
        }

        /// <summary>Leaves the open quiz (Esc, the cancel control), parking it when it may be resumed.</summary>
        public void Cancel()
        {
            if (!IsActive) return;
            Park();
            Action cancel = _onCancel;
            Debug.Log($"[QuizRunner] Cancelled {_kind}");
            Close();
            // A value picker the open step put up goes with the quiz; it would block every click.
            if (ValuePickerPanel.Instance != null) ValuePickerPanel.Instance.Close();
            cancel?.Invoke();
        }

        /// <summary>
        /// Answers the open step with typed text, as Enter would; the step's Validate still applies.
        /// On an Options step it picks the option of that value or label.
        /// </summary>
        public void SubmitTextValue(string value, string display)
        {
            QuizStep step = CurrentStep;
            if (step == null) return;
            if (step.InputType == QuizInputType.Options)
            {
                DriveSelectOption(value);
                return;
            }
            if (_input != null && _input.text != (value ?? "")) _input.text = value ?? "";
            Submit(value, display);
        }

        /// <summary>Picks an option (or slider notch) of the open step by value or label, as a click would.</summary>
        public void DriveSelectOption(string text)
        {
            QuizStep step = CurrentStep;
            if (step == null) return;
            if (!string.IsNullOrEmpty(step.CancelLabel) && string.Equals(text, step.CancelLabel, StringComparison.OrdinalIgnoreCase))
            {
                Cancel();
                return;
            }
            if (step.InputType == QuizInputType.Slider)
            {
                int notch = Match(NotchValues(step), step.SliderNotchLabels, text);
                if (notch < 0) { Debug.LogWarning($"[QuizRunner] No notch '{text}' on step '{step.Id}'"); return; }
                Submit(NotchValues(step)[notch], LabelAt(step.SliderNotchLabels, notch, NotchValues(step)[notch]));
                return;
            }
            if (step.InputType != QuizInputType.Options)
            {
                Debug.LogWarning($"[QuizRunner] Step '{step.Id}' takes {step.InputType}, not an option");
                return;
            }
            int i = Match(step.Options, step.OptionLabels, text);
            if (i < 0)
            {
                Debug.LogWarning($"[QuizRunner] No option '{text}' on step '{step.Id}'");
                return;
            }
            Pick(step.Options[i]);
        }

        /// <summary>One line for the harness: the quiz, the open step, its choices and the answers so far.</summary>
        public string DriveDescribeStep()
        {
            QuizStep step = CurrentStep;
            if (step == null) return "no quiz";
            var sb = new StringBuilder();
            sb.Append($"{_kind} '{_def.Title}' step '{step.Id}' ({step.InputType}) \"{FillPrompt(step.Prompt, "…")}\"");
            if (step.InputType == QuizInputType.Options && step.Options != null)
                sb.Append(" options=[").Append(string.Join("|", step.Options)).Append(']');
            if (step.InputType == QuizInputType.Slider)
                sb.Append(" notches=[").Append(string.Join("|", NotchValues(step))).Append(']');
            if (_input != null) sb.Append($" text=\"{_input.text}\"");
            if (_error != null) sb.Append($" error=\"{_error}\"");
            sb.Append(" answers={");
            bool first = true;
            foreach (var kv in _answers)
            {
                sb.Append(first ? "" : ", ").Append(kv.Key).Append('=').Append(kv.Value);
                first = false;
            }
            return sb.Append('}').ToString();
        }

        public bool HasStash(QuizKind kind, string key) => key != null && _stashes.ContainsKey(Slot(kind, key));

        /// <summary>Drops every parked quiz (another project is loading; their answers mean nothing there).</summary>
        public void ClearAllStashes() => _stashes.Clear();

        // ---------------- flow ----------------

        private static string Slot(QuizKind kind, string key) => kind + "|" + key;

        private bool Visible(QuizStep step) => step.Condition == null || step.Condition(_answers);

        private int NextOpenStep()
        {
            for (int i = 0; i < _def.Steps.Count; i++)
            {
                QuizStep step = _def.Steps[i];
                if (!_answers.ContainsKey(step.Id) && Visible(step)) return i;
            }
            return -1;
        }

        private void Advance()
        {
            _token++;
            _error = null;
            _current = NextOpenStep();
            if (_current < 0)
            {
                Complete();
                return;
            }
            Build();
            QuizStep step = CurrentStep;
            // An auto-launching step hands over at once, but only the first time it opens, so a
            // cancelled picker leaves the step's options to click.
            if (step.InputType == QuizInputType.Options && step.AutoLaunchInterceptor && step.OptionInterceptor != null
                && step.Options != null && step.Options.Length > 0 && _autoLaunched.Add(step))
                Pick(step.Options[0]);
        }

        private void Pick(string value)
        {
            QuizStep step = CurrentStep;
            if (step == null) return;
            if (step.OptionInterceptor == null)
            {
                Answer(step, value, null);
                return;
            }
            int token = ++_token;
            // The caller's picker takes the screen until it resumes.
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            step.OptionInterceptor(value, (picked, display) =>
            {
                if (token != _token || !IsActive) return;
                if (picked == null)
                {
                    // Nothing picked: the same step stays open.
                    _canvas.gameObject.SetActive(true);
                    return;
                }
                Answer(step, picked, display);
            });
        }

        private void Submit(string value, string display)
        {
            QuizStep step = CurrentStep;
            if (step == null) return;
            value = value ?? "";
            string error = step.Validate?.Invoke(value, _answers);
            if (error != null)
            {
                Debug.Log($"[QuizRunner] Step '{step.Id}' rejected '{value}': {error}");
                _error = error;
                _typed[step.Id] = value;
                Build();
                return;
            }
            if (!string.IsNullOrEmpty(step.CheckboxId) && !_answers.ContainsKey(step.CheckboxId))
                _answers[step.CheckboxId] = "false";
            Answer(step, value, display);
        }

        private void Answer(QuizStep step, string value, string display)
        {
            _answers[step.Id] = value;
            if (display != null) _displays[step.Id] = display;
            else _displays.Remove(step.Id);
            _typed.Remove(step.Id);
            _touched = true;
            Advance();
        }

        private void Reopen(int index)
        {
            QuizStep step = _def.Steps[index];
            string old;
            if (_answers.TryGetValue(step.Id, out old))
            {
                if (step.InputType == QuizInputType.Text || step.InputType == QuizInputType.Color) _typed[step.Id] = old;
                _answers.Remove(step.Id);
            }
            _autoLaunched.Remove(step);
            Advance();
        }

        private void Complete()
        {
            Dictionary<string, string> answers = _answers;
            Action<Dictionary<string, string>> done = _onConfirm;
            if (_key != null) _stashes.Remove(Slot(_kind, _key));
            Debug.Log($"[QuizRunner] Completed {_kind} with {answers.Count} answers");
            // Closed first: callers often start the next quiz from here.
            Close();
            done?.Invoke(answers);
        }

        private void Park()
        {
            if (_def.NeverParks || _key == null || !_touched) return;
            var typed = new Dictionary<string, string>(_typed);
            QuizStep step = CurrentStep;
            if (step != null && _input != null) typed[step.Id] = _input.text;
            _stashes[Slot(_kind, _key)] = new Stash
            {
                Answers = new Dictionary<string, string>(_answers),
                Displays = new Dictionary<string, string>(_displays),
                Typed = typed,
            };
            Debug.Log($"[QuizRunner] Parked {_kind} '{_key}'");
        }

        private void Close()
        {
            _token++;
            _def = null;
            _onConfirm = null;
            _onCancel = null;
            _current = -1;
            _input = null;
            _suggestRow = null;
            ClearPanel();
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        private void Update()
        {
            QuizStep step = CurrentStep;
            // The Enter that opened this step is not also its answer.
            if (step == null || Time.frameCount == _builtFrame || !_canvas.gameObject.activeSelf) return;
            if (!UnityEngine.Input.GetKeyDown(KeyCode.Return) && !UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter)) return;
            if (UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift)) return;
            switch (step.InputType)
            {
                case QuizInputType.Options:
                    if (!string.IsNullOrEmpty(step.EnterOption)) Pick(step.EnterOption);
                    break;
                case QuizInputType.Slider:
                    string[] notches = NotchValues(step);
                    int at = Mathf.Clamp(step.SliderDefaultIndex, 0, notches.Length - 1);
                    if (notches.Length > 0) Submit(notches[at], LabelAt(step.SliderNotchLabels, at, notches[at]));
                    break;
                default:
                    if (_input != null) Submit(_input.text, null);
                    break;
            }
        }

        // ---------------- helpers ----------------

        /// <summary>Index of the value or label equal to text: exact first, then ignoring case.</summary>
        private static int Match(string[] values, string[] labels, string text)
        {
            if (values == null) return -1;
            for (int pass = 0; pass < 2; pass++)
            {
                StringComparison cmp = pass == 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                for (int i = 0; i < values.Length; i++)
                {
                    if (string.Equals(values[i], text, cmp)) return i;
                    if (labels != null && i < labels.Length && string.Equals(labels[i], text, cmp)) return i;
                }
            }
            return -1;
        }

        private static string LabelAt(string[] labels, int i, string fallback) =>
            labels != null && i < labels.Length && labels[i] != null ? labels[i] : fallback;

        private static string[] NotchValues(QuizStep step)
        {
            if (step.SliderNotchValues == null) return new string[0];
            var values = new string[step.SliderNotchValues.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = step.SliderNotchValues[i].ToString(CultureInfo.InvariantCulture);
            return values;
        }

        /// <summary>How an answer reads in its folded row: its display, its option label, or itself.</summary>
        private string DisplayOf(QuizStep step, string value)
        {
            string shown;
            if (_displays.TryGetValue(step.Id, out shown) && shown != null) return shown;
            if (step.InputType == QuizInputType.Options)
            {
                int i = Match(step.Options, null, value);
                if (i >= 0) return LabelAt(step.OptionLabels, i, value);
            }
            if (step.InputType == QuizInputType.Slider)
            {
                int i = Match(NotchValues(step), null, value);
                if (i >= 0) return LabelAt(step.SliderNotchLabels, i, value);
            }
            return value;
        }

        // Replace, not string.Format: prompts may hold other braces.
        private static string FillPrompt(string prompt, string answer) => (prompt ?? "").Replace("{0}", answer ?? "");
    }
}
