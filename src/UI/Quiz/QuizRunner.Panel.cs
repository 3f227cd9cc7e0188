/*
 * Shows one quiz step at a time on a screen-space overlay canvas, rebuilding the panel's children
 * from scratch whenever Build runs. EnsureCanvas makes the canvas, backdrop and panel once; Build
 * then clears the old children and appends blocks top to bottom: the title, folded rows for
 * answered steps, the prompt, the step's input, an optional host area, an error line and a cancel
 * link. Each block goes through AddBlock with its left offset and the gap above it, and Layout
 * stacks them in that order and sizes the panel. Text steps also attach a TextEntryFit that calls
 * Layout again when the box grows, plus a chip row that RefreshSuggestions rebuilds on every edit.
 */
using System.Collections.Generic;
using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI.Quiz
{
    /// <summary>The quiz panel: built afresh for each open step, top to bottom.</summary>
    public partial class QuizRunner
    {
        /// <summary>Character names for a SuggestCharacters step; left empty without story data.</summary>
        partial void FindCharacterNames(List<string> names);

        private void EnsureCanvas()
        {
            // Only the first call builds anything, so the canvas, backdrop and panel are kept and
            // reused across every later step.
            if (_canvas != null) return;
            var canvasObj = new GameObject("QuizCanvas");
            canvasObj.transform.SetParent(transform, false);
            _canvas = canvasObj.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = SORT_ORDER;
            HUDLayout.ConfigureScaler(canvasObj.AddComponent<CanvasScaler>());
            canvasObj.AddComponent<GraphicRaycaster>();

            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                // Buttons and the input need an EventSystem; one is made only if the scene has none.
                var eventSystemObj = new GameObject("EventSystem");
                eventSystemObj.AddComponent<UnityEngine.EventSystems.EventSystem>();
                eventSystemObj.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // The dim backdrop takes every click outside the panel, so nothing behind reacts.
            RectTransform dim = NewRect("Backdrop", canvasObj.transform);
            // Zero insets on all four sides make the backdrop fill the whole canvas.
            Stretch(dim, 0f, 0f, 0f, 0f);
            dim.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);

            _panel = NewRect("Panel", canvasObj.transform);
            // The panel is anchored and pivoted at the centre, so when Layout changes its height
            // it grows equally up and down and stays centred.
            _panel.anchorMin = new Vector2(0.5f, 0.5f);
            _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panelImage = _panel.gameObject.AddComponent<Image>();
            _font = FontConfig.GetTMPFontAsset();
            // The canvas starts hidden; Build switches it on once the first step has been built.
            canvasObj.SetActive(false);
        }

        private void ClearPanel()
        {
            // The block list is emptied before the null check, so Layout never stacks rects from
            // an earlier step even when no panel exists yet.
            _blocks.Clear();
            if (_panel == null) return;
            for (int i = _panel.childCount - 1; i >= 0; i--)
            {
                GameObject child = _panel.GetChild(i).gameObject;
                // Hidden now, gone at the end of the frame.
                child.SetActive(false);
                Destroy(child);
            }
        }

        private void Build()
        {
            EnsureCanvas();
            ClearPanel();
            // These references point at objects from the previous build; clearing them keeps
            // RefreshSuggestions and BuildBelow from touching destroyed objects, since only
            // BuildTextInput sets them again.
            _input = null;
            _suggestRow = null;
            _canvas.gameObject.SetActive(true);
            _builtFrame = Time.frameCount;

            QuizStep step = CurrentStep;
            _panelImage.color = _def.FillColor;
            // Body text takes its colour from the fill and the title from the accent, so each
            // stays readable on its own background.
            _textColor = Palette.WcagTextColor(_def.FillColor);
            Color titleColor = Palette.WcagTextColor(_def.AccentColor);
            Color dimColor = Palette.WithAlpha(_textColor, 0.6f);
            // Content width is the panel width minus PAD on both sides; every block except the
            // title uses it.
            float w = PANEL_W - 2f * PAD;

            RectTransform title = NewRect("Title", _panel);
            title.sizeDelta = new Vector2(PANEL_W, TITLE_H);
            title.gameObject.AddComponent<Image>().color = _def.AccentColor;
            TextMeshProUGUI titleLabel = Label(title, _def.Title ?? "", FONT_SIZE, titleColor, TextAlignmentOptions.Left);
            Stretch(titleLabel.rectTransform, PAD, 0f, PAD, 0f);
            // The title sits at x 0 with no gap, flush with the panel's top edge and as wide as
            // the panel.
            AddBlock(title, 0f, 0f);

            // Answered steps fold into rows; a click opens one again.
            for (int i = 0; i < _current; i++)
            {
                QuizStep done = _def.Steps[i];
                string value;
                // A step gets a row only if it has a recorded answer and is visible; skipped or
                // hidden steps leave no trace.
                if (!_answers.TryGetValue(done.Id, out value) || !Visible(done)) continue;
                // The copy is needed because the lambda would otherwise capture the single loop
                // variable and reopen step _current every time.
                int index = i;
                // When the prompt has a {0} slot, the bold answer goes into that slot; otherwise
                // it is appended after two spaces, so a prompt of "Hero" with answer Ada reads
                // "Hero  <b>Ada</b>".
                string text = done.Prompt != null && done.Prompt.Contains("{0}")
                    ? FillPrompt(done.Prompt, "<b>" + DisplayOf(done, value) + "</b>")
                    : (done.Prompt ?? "") + "  <b>" + DisplayOf(done, value) + "</b>";
                AddBlock(TextButton("Answered_" + done.Id, text, w, dimColor, Color.clear, () => Reopen(index)), PAD, GAP);
            }

            // The open step shows an ellipsis where the answer will go, and its height is measured
            // at the content width.
            TextMeshProUGUI prompt = Label(_panel, FillPrompt(step.Prompt, "…"), FONT_SIZE, _textColor, TextAlignmentOptions.TopLeft);
            prompt.rectTransform.sizeDelta = new Vector2(w, Measure(prompt, prompt.text, w));
            // A double gap sets the open prompt apart from the folded rows above it.
            AddBlock(prompt.rectTransform, PAD, GAP * 2f);

            switch (step.InputType)
            {
                case QuizInputType.Options:
                    BuildOptions(step, w);
                    break;
                case QuizInputType.Slider:
                    BuildNotches(step, w);
                    break;
                // Both Text and Color steps fall through to the text box.
                default:
                    BuildTextInput(step, w, dimColor);
                    break;
            }

            // The host area is built only when both the callback and a positive height are set; it
            // receives _input, which stays null for Options and Slider steps.
            if (step.BuildBelow != null && step.BelowHeight > 0f)
            {
                RectTransform below = NewRect("Below", _panel);
                below.sizeDelta = new Vector2(w, step.BelowHeight);
                AddBlock(below, PAD, GAP);
                step.BuildBelow(new QuizStepBelowHost
                {
                    Host = below,
                    Input = _input,
                    Prompt = prompt,
                    FontSize = FONT_SIZE,
                    LabelFont = _font,
                    TextColor = _textColor,
                });
            }

            if (_error != null)
            {
                TextMeshProUGUI error = Label(_panel, _error, FONT_SIZE * 0.85f, Palette.Error.Standard, TextAlignmentOptions.TopLeft);
                error.rectTransform.sizeDelta = new Vector2(w, Measure(error, _error, w));
                AddBlock(error.rectTransform, PAD, GAP);
            }

            // The cancel link appears only when the step gives it a label.
            if (!string.IsNullOrEmpty(step.CancelLabel))
                AddBlock(TextButton("Cancel", "<u>" + step.CancelLabel + "</u>", w, dimColor, Color.clear, Cancel), PAD, GAP);

            // Layout runs once every block exists; focus then goes to the text box, if the step
            // has one.
            Layout();
            if (_input != null) _input.ActivateInputField();
        }

        private void BuildOptions(QuizStep step, float w)
        {
            // A step with no options array shows no buttons and can be answered only another way.
            if (step.Options == null) return;
            for (int i = 0; i < step.Options.Length; i++)
            {
                string value = step.Options[i];
                // The option that matches EnterOption is tinted more strongly (0.45 against 0.2
                // alpha).
                bool isEnter = value == step.EnterOption;
                Color bg = Palette.WithAlpha(_def.AccentColor, isEnter ? 0.45f : 0.2f);
                AddBlock(TextButton("Option_" + i, LabelAt(step.OptionLabels, i, value), w, _textColor, bg, () => Pick(value)), PAD, GAP);
            }
        }

        private void BuildNotches(QuizStep step, float w)
        {
            string[] values = NotchValues(step);
            if (values.Length == 0) return;
            RectTransform row = NewRect("Notches", _panel);
            row.sizeDelta = new Vector2(w, OPTION_H);
            // The notches share the width minus the gaps between them; for example, with w 500,
            // GAP 10 and 4 notches each notch is 117.5 wide, notch 3 starts at 382.5 and ends
            // exactly at 500.
            float notchW = (w - GAP * (values.Length - 1)) / values.Length;
            for (int i = 0; i < values.Length; i++)
            {
                string value = values[i];
                string label = LabelAt(step.SliderNotchLabels, i, value);
                // The default notch only gets a stronger tint; no value is pre-selected.
                Color bg = Palette.WithAlpha(_def.AccentColor, i == step.SliderDefaultIndex ? 0.45f : 0.2f);
                RectTransform notch = TextButton("Notch_" + i, label, notchW, _textColor, bg, () => Submit(value, label));
                PlaceAt(notch, row, i * (notchW + GAP));
            }
            AddBlock(row, PAD, GAP);
        }

        private void BuildTextInput(QuizStep step, float w, Color dimColor)
        {
            // A compact box is one line tall and 60% of the width; a full box grows from 3 to 6
            // lines.
            int minLines = step.CompactInput ? 1 : 3;
            int maxLines = step.CompactInput ? 1 : 6;
            if (!step.CompactInput && step.InputHeightFraction > 0f)
            {
                // A tall box is asked for as a part of the screen; it is held at that size.
                minLines = Mathf.Max(minLines, Mathf.FloorToInt((HUDLayout.CanvasHeight * step.InputHeightFraction - INPUT_PAD) / LINE_H));
                maxLines = minLines;
            }
            float boxW = step.CompactInput ? w * 0.6f : w;

            RectTransform box = NewRect("Input", _panel);
            box.sizeDelta = new Vector2(boxW, minLines * LINE_H + INPUT_PAD);
            box.gameObject.AddComponent<Image>().color = Palette.InputFieldBg;
            RectTransform area = NewRect("TextArea", box);
            Stretch(area, 10f, INPUT_PAD * 0.5f, 10f, INPUT_PAD * 0.5f);
            area.gameObject.AddComponent<RectMask2D>();
            Color typed = Palette.WcagTextColor(Palette.InputFieldBg);
            TextMeshProUGUI text = Label(area, "", FONT_SIZE, typed, TextAlignmentOptions.TopLeft);
            Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            TextMeshProUGUI placeholder = Label(area, step.Placeholder ?? "", FONT_SIZE, Palette.WithAlpha(typed, 0.4f), TextAlignmentOptions.TopLeft);
            Stretch(placeholder.rectTransform, 0f, 0f, 0f, 0f);

            _input = box.gameObject.AddComponent<TMP_InputField>();
            _input.textViewport = area;
            _input.textComponent = text;
            _input.placeholder = placeholder;
            _input.lineType = step.CompactInput ? TMP_InputField.LineType.SingleLine : TMP_InputField.LineType.MultiLineNewline;
            string start;
            // A draft kept in _typed for this step wins over DefaultValue; with neither, the box
            // starts empty.
            _input.text = _typed.TryGetValue(step.Id, out start) ? start : step.DefaultValue ?? "";
            bool numeric = step.NumericOnly;
            _input.onValidateInput += (s, at, c) =>
            {
                // Plain Enter answers the step (Update); Shift+Enter still breaks the line.
                if ((c == '\n' || c == '\r') && !UnityEngine.Input.GetKey(KeyCode.LeftShift) && !UnityEngine.Input.GetKey(KeyCode.RightShift)) return '\0';
                // Returning '\0' drops the character; in numeric steps this also drops the newline
                // that Shift+Enter lets past the first check.
                if (numeric && !char.IsDigit(c) && c != '.' && c != '-' && c != ',') return '\0';
                return c;
            };
            _input.onValueChanged.AddListener(v =>
            {
                // Any edit marks the run as touched and refreshes the suggestion chips.
                _touched = true;
                RefreshSuggestions(step, v);
            });

            var fit = box.gameObject.AddComponent<TextEntryFit>();
            fit.CountDown = step.ShowLineBudget;
            // The budget is reported from Configure on, before its label exists; the latest is kept.
            string budgetText = "";
            TextMeshProUGUI budget = null;
            // The callbacks are set before Configure, which may report straight away.
            fit.OnBudgetChanged = b =>
            {
                budgetText = b ?? "";
                if (budget != null) budget.text = budgetText;
            };
            fit.OnHeightChanged = h =>
            {
                // The box never shrinks below its starting height, and the whole panel is laid out
                // again so the blocks below move with it.
                box.sizeDelta = new Vector2(boxW, Mathf.Max(h, minLines * LINE_H + INPUT_PAD));
                Layout();
            };
            // The box is added as a block before Configure, so a height change reported during
            // Configure already stacks it in its place.
            AddBlock(box, PAD, GAP);
            fit.Configure(_input, text, area, minLines, maxLines, INPUT_PAD);

            // Chips appear only for character or colour steps, in a row between the box and the
            // input row, and start filled for the current text.
            if (step.SuggestCharacters || step.InputType == QuizInputType.Color)
            {
                _suggestRow = NewRect("Suggestions", _panel);
                _suggestRow.sizeDelta = new Vector2(w, ROW_H);
                AddBlock(_suggestRow, PAD, GAP);
                RefreshSuggestions(step, _input.text);
            }

            // Tick box, link and the go arrow share one row under the box.
            RectTransform row = NewRect("InputRow", _panel);
            row.sizeDelta = new Vector2(w, ROW_H);
            float x = 0f;
            if (!string.IsNullOrEmpty(step.CheckboxId))
            {
                string id = step.CheckboxId;
                string on;
                // The tick state lives in _answers under CheckboxId as the strings "true" and
                // "false", apart from the typed answer.
                bool ticked = _answers.TryGetValue(id, out on) && on == "true";
                TextMeshProUGUI boxLabel = null;
                RectTransform tick = TextButton("Checkbox", (ticked ? "☑ " : "☐ ") + step.CheckboxLabel, w * 0.4f, _textColor, Color.clear, () =>
                {
                    // The state is read again at each click rather than taken from ticked, so
                    // repeated clicks keep toggling.
                    bool now = !(_answers.TryGetValue(id, out string cur) && cur == "true");
                    _answers[id] = now ? "true" : "false";
                    _touched = true;
                    boxLabel.text = (now ? "☑ " : "☐ ") + step.CheckboxLabel;
                });
                // boxLabel is set right after the button is made and before any click can arrive,
                // so the toggle lambda always finds it.
                boxLabel = tick.GetComponentInChildren<TextMeshProUGUI>();
                PlaceAt(tick, row, x);
                // The link starts after the checkbox when there is one, and at 0 otherwise.
                x += w * 0.4f + GAP;
            }
            if (!string.IsNullOrEmpty(step.LinkLabel))
            {
                string url = step.LinkUrl;
                RectTransform link = TextButton("Link", "<u>" + step.LinkLabel + "</u>", w * 0.45f, dimColor, Color.clear,
                    () => { if (!string.IsNullOrEmpty(url)) Application.OpenURL(url); });
                PlaceAt(link, row, x);
            }
            if (step.ShowLineBudget)
            {
                // The label starts with the latest budget the fit has reported, and later reports
                // overwrite it through the captured variable.
                budget = Label(row, budgetText, FONT_SIZE * 0.75f, dimColor, TextAlignmentOptions.Right);
                budget.rectTransform.anchorMin = new Vector2(0f, 1f);
                budget.rectTransform.anchorMax = new Vector2(0f, 1f);
                budget.rectTransform.pivot = new Vector2(0f, 1f);
                budget.rectTransform.sizeDelta = new Vector2(w * 0.3f, ROW_H);
                // Its right edge sits GAP to the left of the 72-wide go button placed at w - 72.
                budget.rectTransform.anchoredPosition = new Vector2(w - 72f - GAP - w * 0.3f, 0f);
            }
            RectTransform go = TextButton("Submit", "→", 72f, _textColor, Palette.WithAlpha(_def.AccentColor, 0.45f),
                () => { if (_input != null) Submit(_input.text, null); });
            PlaceAt(go, row, w - 72f);
            AddBlock(row, PAD, GAP);
        }

        /// <summary>Names starting with what is typed: the story's characters, or colour names.</summary>
        private void RefreshSuggestions(QuizStep step, string typed)
        {
            // Every text step calls this on each edit, but only steps with a chip row have
            // anything to refresh.
            if (_suggestRow == null) return;
            for (int i = _suggestRow.childCount - 1; i >= 0; i--)
            {
                GameObject child = _suggestRow.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            // An empty entry matches every name, because StartsWith with an empty string is true,
            // so the first names are offered at once.
            typed = (typed ?? "").Trim();
            var names = new List<string>();
            var colors = new List<Color>();
            if (step.InputType == QuizInputType.Color)
            {
                // Colour names and their colours are added in pairs, so index i in colors belongs
                // to names[i].
                foreach (var (name, color) in NamedColors.Typeahead(typed, MAX_SUGGESTIONS))
                {
                    names.Add(name);
                    colors.Add(color);
                }
            }
            else
            {
                var all = new List<string>();
                FindCharacterNames(all);
                foreach (string name in all)
                {
                    if (names.Count >= MAX_SUGGESTIONS) break;
                    // Matching ignores case; a name equal to the entry is left out because there
                    // is nothing left to complete, and duplicates are skipped.
                    if (name.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, typed, System.StringComparison.OrdinalIgnoreCase) && !names.Contains(name))
                        names.Add(name);
                }
            }
            float x = 0f;
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                // Colour chips are tinted with their own colour; character chips fall back to the
                // faint accent.
                Color bg = i < colors.Count ? Palette.WithAlpha(colors[i], 0.6f) : Palette.WithAlpha(_def.AccentColor, 0.2f);
                TextMeshProUGUI probe = Label(_suggestRow, name, FONT_SIZE * 0.85f, _textColor, TextAlignmentOptions.Center);
                // The chip's width is the name's unwrapped width plus 24, matching the 12-unit
                // side insets of TextButton's label.
                float bw = probe.GetPreferredValues(name, float.PositiveInfinity, 0f).x + 24f;
                Destroy(probe.gameObject);
                RectTransform chip = TextButton("Suggest_" + i, name, bw, _textColor, bg, () =>
                {
                    // Picking a chip replaces the whole entry with the name; it does not submit
                    // the step.
                    if (_input != null) _input.text = name;
                });
                PlaceAt(chip, _suggestRow, x);
                x += bw + GAP;
            }
        }

        // ---------------- layout ----------------

        private void AddBlock(RectTransform rt, float x, float gap)
        {
            // A top-left anchor and pivot let Layout place the block's top-left corner at (x, -y)
            // below the panel's top edge.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            _blocks.Add((rt, x, gap));
        }

        /// <summary>Stacks the blocks down the panel and sizes the panel to hold them.</summary>
        private void Layout()
        {
            // For example, blocks 40 high with gap 0, 60 high with gap 20 and 50 high with gap 10
            // land at y 0, 60 and 130, and the panel becomes 180 + PAD tall.
            float y = 0f;
            foreach (var (rt, x, gap) in _blocks)
            {
                y += gap;
                rt.anchoredPosition = new Vector2(x, -y);
                y += rt.sizeDelta.y;
            }
            // The width is always PANEL_W; only the height follows the content.
            _panel.sizeDelta = new Vector2(PANEL_W, y + PAD);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name);
            // Passing false keeps the new object's local values as they are, unaffected by the
            // parent's transform.
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        /// <summary>Puts a piece into a row, its top-left corner x along.</summary>
        private static void PlaceAt(RectTransform rt, RectTransform row, float x)
        {
            // Buttons are created under the panel, so this moves them into the row before
            // positioning them.
            rt.SetParent(row, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, 0f);
        }

        private static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            // The insets are measured inward from each edge, which is why right and top are
            // negated for offsetMax.
            rt.offsetMax = new Vector2(-right, -top);
        }

        private TextMeshProUGUI Label(Transform parent, string text, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(parent, false);
            go.AddComponent<RectTransform>();
            var label = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) label.font = _font;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.enableWordWrapping = true;
            // Labels take no raycasts, so clicks land on the button images behind them.
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        private static float Measure(TMP_Text label, string text, float width) =>
            Mathf.Max(LINE_H, label.GetPreferredValues(text, width, 0f).y);

        /// <summary>A block-wide button holding wrapped text; at least one option row tall.</summary>
        private RectTransform TextButton(string name, string text, float width, Color textColor, Color bg, System.Action onClick)
        {
            // Every button starts as a child of the panel; row pieces are then moved with PlaceAt.
            RectTransform rt = NewRect(name, _panel);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = bg;
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onClick());
            TextMeshProUGUI label = Label(rt, text, FONT_SIZE, textColor, TextAlignmentOptions.Left);
            Stretch(label.rectTransform, 12f, 4f, 12f, 4f);
            // Subtracting 24 from the width and adding 8 to the height matches the label's 12-unit
            // side insets and 4-unit top and bottom insets.
            rt.sizeDelta = new Vector2(width, Mathf.Max(OPTION_H, Measure(label, text, width - 24f) + 8f));
            return rt;
        }
    }
}
