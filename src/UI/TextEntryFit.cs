using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace MiroRo.UI
{
    /// <summary>
    /// Nothing is ever cut off. Single-line fields grow into a
    /// horizontal viewport and multi-line fields grow upward to a line budget.
    /// While the user types into a focused field, an edit that lengthens the
    /// text past what the field can show is rejected.
    /// </summary>
    public class TextEntryFit : MonoBehaviour
    {
        public System.Action<float> OnHeightChanged;
        public System.Action<string> OnBudgetChanged;
        /// <summary>
        /// Long help fields count remaining lines instead of letting the limit
        /// arrive as a surprise banner. Bounded prompt rows stay silent.
        /// </summary>
        public bool CountDown;

        TMP_InputField _input;
        TMP_Text _text;
        RectTransform _viewport;
        bool _multiLine;
        int _minLines, _maxLines;
        float _verticalPad;
        string _lastAccepted = "";
        float _lineHeight = -1f;
        /// <summary>True while the last typed input was rejected for not
        /// fitting; cleared by the next accepted change.</summary>
        bool _full;
        bool _suppress;

        public void Configure(TMP_InputField input, TMP_Text text,
                              RectTransform viewport, int minLines, int maxLines,
                              float verticalPad)
        {
            _input = input;
            _text = text;
            _viewport = viewport;
            // At least one line, and the maximum is never below the minimum, so the clamps in
            // ReportHeight and ReportBudget always get a valid range.
            _minLines = Mathf.Max(1, minLines);
            _maxLines = Mathf.Max(_minLines, maxLines);
            _verticalPad = verticalPad;
            _multiLine = input != null && input.lineType != TMP_InputField.LineType.SingleLine;

            // Without both the field and its text component there is nothing to measure, so no
            // listener is attached.
            if (_input == null || _text == null) return;
            _lastAccepted = _input.text ?? "";
            _input.onValueChanged.AddListener(OnValueChanged);
            if (_multiLine) ReportHeight(_lastAccepted);
            ReportBudget(_lastAccepted);
        }

        void OnDestroy()
        {
            // Unsubscribing keeps a destroyed component from being called when the field outlives
            // it.
            if (_input != null) _input.onValueChanged.RemoveListener(OnValueChanged);
        }

        /// <summary>True when the value can be shown without overflowing.</summary>
        public bool Fits(string value)
        {
            if (_text == null) return true;
            return !Overflows(value ?? "");
        }

        void OnValueChanged(string value)
        {
            if (_suppress) return;

            // Only an edit that lengthens the text of a focused field is
            // turned back when it overflows, and the banner says why.
            // Programmatic updates are not typing, so they never snap back.
            if (_input.isFocused && value.Length > _lastAccepted.Length
                && Overflows(value))
            {
                _suppress = true;
                // The caret moves back by the length of the rejected insertion, so it lands where
                // typing began; the clamp keeps it inside the restored text.
                int caret = Mathf.Clamp(
                    _input.caretPosition - (value.Length - _lastAccepted.Length),
                    0, _lastAccepted.Length);
                // Setting text raises onValueChanged again; _suppress makes that re-entrant call
                // return at once instead of being treated as a new edit.
                _input.text = _lastAccepted;
                _input.caretPosition = caret;
                // Collapsing the selection to the caret keeps any highlighted range from pointing
                // past the end of the restored text.
                _input.selectionAnchorPosition = caret;
                _input.selectionFocusPosition = caret;
                _suppress = false;
                _full = true;
                ReportBudget(_lastAccepted);
                return;
            }

            _full = false;
            _lastAccepted = value;
            if (_multiLine) ReportHeight(value);
            ReportBudget(value);
        }

        /// <summary>True when the value needs more room than this surface can
        /// show: measured against the viewport width for single-line fields
        /// and against the configured line budget for multi-line
        /// fields.</summary>
        bool Overflows(string value)
        {
            return _multiLine
                ? LinesNeeded(value) > _maxLines
                : _text.GetPreferredValues(value, float.PositiveInfinity,
                                           float.PositiveInfinity).x > AvailableWidth();
        }

        /// <summary>Tell the banner how much room is LEFT, so the user is
        /// never surprised: count down in lines (long help fields) or in one
        /// "make it shorter" note after a rejected edit.</summary>
        void ReportBudget(string value)
        {
            if (OnBudgetChanged == null) return;

            if (_full)
            {
                // The remaining room can't hold the pending text. Counting
                // multi-line surfaces say to finish in a fresh box; the
                // others just say shorter.
                OnBudgetChanged.Invoke(Loc.T(
                    CountDown && _multiLine
                        ? "Continue your idea in a fresh box."
                        : "Make it shorter."));
                return;
            }

            if (!_multiLine || !CountDown) { OnBudgetChanged.Invoke(""); return; }

            // The clamp keeps the count between 0 and _maxLines - 1, so with a budget of 6 and 4
            // lines used, 2 remain and "2 lines remaining…" shows.
            int lines = _maxLines - Mathf.Clamp(LinesNeeded(value), 1, _maxLines);
            OnBudgetChanged.Invoke(
                lines >= 3 ? ""
                : lines == 2 ? Loc.T("2 lines remaining…")
                : lines == 1 ? Loc.T("1 line remaining…")
                : Loc.T("Last line…"));
        }

        void ReportHeight(string value)
        {
            int lines = Mathf.Clamp(LinesNeeded(value), _minLines, _maxLines);
            float preferred = lines * LineHeight() + _verticalPad;
            OnHeightChanged?.Invoke(preferred);
        }

        int LinesNeeded(string value)
        {
            float height = _text.GetPreferredValues(value, AvailableWidth(), 0f).y;
            // The 0.01 slack keeps rounding noise from turning an exact fit into an extra line,
            // e.g. 3.004 line heights counts as 3, not 4.
            return Mathf.Max(1, Mathf.CeilToInt((height / LineHeight()) - 0.01f));
        }

        float LineHeight()
        {
            if (_lineHeight < 0f)
                _lineHeight = _text.GetPreferredValues("Ay", float.PositiveInfinity, 0f).y;
            // Falls back to 1.25 times the font size when the measured sample is near zero, e.g.
            // size 20 gives 25, so a line count never divides by zero.
            return _lineHeight > 0.1f ? _lineHeight : _text.fontSize * 1.25f;
        }

        float AvailableWidth()
        {
            float width = _viewport != null ? _viewport.rect.width : 0f;
            // A viewport not yet laid out reports zero width; treating that as unlimited stops
            // every single-line value from counting as overflow.
            return width > 1f ? width : float.MaxValue;
        }
    }
}
