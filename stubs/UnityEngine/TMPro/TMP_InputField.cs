// Stand-in for TextMeshPro's TMP_InputField: a Selectable that edits its text from Input while focused. Part of the engine stand-in (see README).
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// While focused, each LateUpdate reads Input: inputString characters are inserted at the
    /// caret (through onValidateInput), '\b' and Backspace delete backwards, Delete forwards,
    /// arrows/Home/End move the caret (Shift extends the selection), Ctrl+A/C/X/V select and use
    /// the clipboard, Escape restores the text from before focus and leaves, and Return submits
    /// (single line, multi-line submit) or inserts a line feed (multi-line newline). Caret and
    /// selection positions are string offsets; caret and string positions are the same thing here
    /// because the edited text is plain.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerDownHandler
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        // Only one field edits at a time, as only one object can be selected.
        private static TMP_InputField _focused;

        private string _text = "";
        private TMP_Text _textComponent;
        private Graphic _placeholder;
        private LineType _lineType = LineType.SingleLine;
        private int _anchor;
        private int _focus;
        private bool _isFocused;
        private int _focusedFrame = -1;
        private string _originalText = "";

        public RectTransform textViewport { get; set; }

        /// <summary>Shown only while the text is empty, as in Unity.</summary>
        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                UpdateLabel();
            }
        }

        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public int caretWidth { get; set; } = 1;
        public bool onFocusSelectAll { get; set; } = true;
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public bool isFocused => _isFocused;

        /// <summary>Setting it raises onValueChanged when the value differs; single-line fields drop line feeds.</summary>
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (_lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "").Replace("\t", "");
                if (v == _text) return;
                _text = v;
                _anchor = Mathf.Min(_anchor, _text.Length);
                _focus = Mathf.Min(_focus, _text.Length);
                SendChangedAndUpdateLabel();
            }
        }

        public TMP_Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                UpdateLabel();
            }
        }

        public LineType lineType
        {
            get => _lineType;
            set => _lineType = value;
        }

        public int caretPosition
        {
            get => _focus;
            set { _anchor = Clamp(value); _focus = _anchor; }
        }

        public int selectionAnchorPosition { get => _anchor; set => _anchor = Clamp(value); }
        public int selectionFocusPosition { get => _focus; set => _focus = Clamp(value); }
        public int selectionStringAnchorPosition { get => _anchor; set => _anchor = Clamp(value); }
        public int selectionStringFocusPosition { get => _focus; set => _focus = Clamp(value); }

        /// <summary>
        /// Focuses the field now (Unity waits for the next update; the keys of this frame are still
        /// skipped, as there) and makes it the EventSystem's selection when there is one.
        /// </summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable() || _isFocused) return;
            if (_focused != null && _focused != this) _focused.DeactivateInputField();
            _focused = this;
            _isFocused = true;
            _focusedFrame = Time.frameCount;
            _originalText = _text;
            if (onFocusSelectAll)
            {
                _anchor = 0;
                _focus = _text.Length;
            }
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Ends editing; raises onEndEdit when the field was focused.</summary>
        public void DeactivateInputField()
        {
            if (!_isFocused) return;
            _isFocused = false;
            if (_focused == this) _focused = null;
            onEndEdit.Invoke(_text);
        }

        /// <summary>Caret to the end of the text; with shift the selection stretches to it.</summary>
        public void MoveTextEnd(bool shift)
        {
            _focus = _text.Length;
            if (!shift) _anchor = _focus;
        }

        /// <summary>Being selected in the EventSystem (a press, Select()) focuses the field, as in Unity.</summary>
        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>A press selects and so focuses the field; in a focused field it places the caret under the pointer.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button != PointerEventData.InputButton.Left || !isActiveAndEnabled || !IsInteractable()) return;
            // Selecting (just before this, in the same frame) already focused it; that counts as
            // not focused yet, since Unity focuses a frame after selection.
            bool wasFocused = _isFocused && _focusedFrame != Time.frameCount;
            ActivateInputField();
            if (wasFocused || !onFocusSelectAll) caretPosition = StringIndexAt(eventData.position, eventData.pressEventCamera);
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (!_isFocused) return;
            if (!isActiveAndEnabled || !IsInteractable())
            {
                DeactivateInputField();
                return;
            }
            if (_focusedFrame == Time.frameCount) return;
            ProcessKeys();
        }

        // ---- Editing ----

        private void ProcessKeys()
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                        || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            string typed = Input.inputString ?? "";

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                text = _originalText;
                DeactivateInputField();
                return;
            }
            if (ctrl && Input.GetKeyDown(KeyCode.A)) { _anchor = 0; _focus = _text.Length; }
            if (ctrl && (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.X)) && HasSelection)
            {
                GUIUtility.systemCopyBuffer = SelectedText;
                if (Input.GetKeyDown(KeyCode.X)) Insert("");
            }
            if (ctrl && Input.GetKeyDown(KeyCode.V)) Paste(GUIUtility.systemCopyBuffer);
            if (Input.GetKeyDown(KeyCode.LeftArrow)) MoveTo(HasSelection && !shift ? SelStart : _focus - 1, shift);
            if (Input.GetKeyDown(KeyCode.RightArrow)) MoveTo(HasSelection && !shift ? SelEnd : _focus + 1, shift);
            if (Input.GetKeyDown(KeyCode.Home)) MoveTo(_lineType == LineType.SingleLine ? 0 : LineStart(_focus), shift);
            if (Input.GetKeyDown(KeyCode.End)) MoveTo(_lineType == LineType.SingleLine ? _text.Length : LineEnd(_focus), shift);
            if (Input.GetKeyDown(KeyCode.UpArrow)) MoveTo(_lineType == LineType.SingleLine ? 0 : LineStep(-1), shift);
            if (Input.GetKeyDown(KeyCode.DownArrow)) MoveTo(_lineType == LineType.SingleLine ? _text.Length : LineStep(1), shift);
            if (Input.GetKeyDown(KeyCode.Delete)) DeleteForward();
            // inputString carries '\b' and '\n' for these keys in Unity; the key is used only when it does not.
            if (Input.GetKeyDown(KeyCode.Backspace) && typed.IndexOf('\b') < 0) DeleteBackward();
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                && typed.IndexOf('\n') < 0 && typed.IndexOf('\r') < 0)
            {
                typed += "\n";
            }

            foreach (char c in typed)
            {
                if (!_isFocused) return;
                if (c == '\b') DeleteBackward();
                else if (c == '\n' || c == '\r')
                {
                    if (_lineType != LineType.MultiLineNewline)
                    {
                        onSubmit.Invoke(_text);
                        DeactivateInputField();
                        return;
                    }
                    Append('\n');
                }
                else if (c >= ' ' && c != '\u007F' && !ctrl) Append(c);
            }
        }

        private void Append(char c)
        {
            if (onValidateInput != null) c = onValidateInput(_text, SelStart, c);
            if (c == '\0') return;
            Insert(c.ToString());
        }

        private void Paste(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (_lineType == LineType.SingleLine) s = s.Replace("\r", "").Replace("\n", "");
            Insert(s);
        }

        /// <summary>Replaces the selection (or inserts at the caret) and raises onValueChanged.</summary>
        private void Insert(string s)
        {
            if (!HasSelection && s.Length == 0) return;
            int start = SelStart;
            _text = _text.Substring(0, start) + s + _text.Substring(SelEnd);
            _anchor = _focus = start + s.Length;
            SendChangedAndUpdateLabel();
        }

        private void DeleteBackward()
        {
            if (HasSelection) { Insert(""); return; }
            if (_focus == 0) return;
            _anchor = _focus - 1;
            Insert("");
        }

        private void DeleteForward()
        {
            if (HasSelection) { Insert(""); return; }
            if (_focus >= _text.Length) return;
            _anchor = _focus + 1;
            Insert("");
        }

        private void MoveTo(int position, bool extend)
        {
            _focus = Clamp(position);
            if (!extend) _anchor = _focus;
        }

        private int LineStart(int position)
        {
            return position <= 0 ? 0 : _text.LastIndexOf('\n', position - 1) + 1;
        }

        private int LineEnd(int position)
        {
            int end = _text.IndexOf('\n', position);
            return end < 0 ? _text.Length : end;
        }

        /// <summary>The same column on the previous or next line of the source text.</summary>
        private int LineStep(int direction)
        {
            int start = LineStart(_focus);
            int column = _focus - start;
            if (direction < 0)
            {
                if (start == 0) return 0;
                int prevStart = LineStart(start - 1);
                return Mathf.Min(prevStart + column, start - 1);
            }
            int end = LineEnd(_focus);
            if (end >= _text.Length) return _text.Length;
            return Mathf.Min(end + 1 + column, LineEnd(end + 1));
        }

        private int StringIndexAt(Vector2 screen, Camera camera)
        {
            if (_textComponent == null) return _text.Length;
            int slot = TMP_TextUtilities.GetCursorIndexFromPosition(_textComponent, screen, camera);
            TMP_TextInfo info = _textComponent.textInfo;
            if (slot < info.characterCount) return Clamp(info.characterInfo[slot].index);
            return _text.Length;
        }

        private bool HasSelection => _anchor != _focus;
        private int SelStart => Mathf.Min(_anchor, _focus);
        private int SelEnd => Mathf.Max(_anchor, _focus);
        private string SelectedText => _text.Substring(SelStart, SelEnd - SelStart);

        private int Clamp(int position) => Mathf.Clamp(position, 0, _text.Length);

        // Listeners run first and may set the text again; the label shows whatever the text is then.
        private void SendChangedAndUpdateLabel()
        {
            onValueChanged.Invoke(_text);
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            if (_textComponent != null) _textComponent.text = _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }
    }
}
