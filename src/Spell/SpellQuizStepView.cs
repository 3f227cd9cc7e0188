/*
 * Builds the spell-check step of a quiz. Whenever the entry text changes, it asks the session for
 * doubtful spans, tints those characters in the TextMeshPro mesh, and lays pooled underline rects
 * over them. It then tears down and rebuilds the list below the box, where Flow objects place
 * words left to right with wrapping. Every object the list creates is recorded in _rows so the
 * next rebuild can destroy it. Attach must run first: it builds the underline layer and subscribes
 * to the input's value changes and to the global TMP regeneration event. Clicks on suggestions,
 * ignore, undo and navigation call into the session and then Refresh.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MiroRo.Core;
using MiroRo.Export;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace MiroRo.Spell
{
    /// <summary>
    /// The spell-check step's body: the entry box stays where it is, its doubtful words
    /// are tinted and underlined in place, and a list of them - each with its
    /// suggestions and an "ignore" action - is laid out beneath it, followed by the
    /// step's navigation and cancel rows.
    /// </summary>
    public class SpellQuizStepView : MonoBehaviour
    {
        /// <summary>The most content rows the list uses.</summary>
        public const int MaxRows = 6;

        private const float RowH = 30f;
        private const float NavH = 40f;
        private const float CancelH = 34f;
        private const float WordGap = 10f;
        private const float RowFontScale = 0.78f;
        private const float ArrowFontScale = 1.2f;
        /// <summary>
        /// Continuation lines start at this x. Put only wraps once X is past it, so a word wider
        /// than the row on a fresh continuation line stays there and overflows.
        /// </summary>
        private const float WrapIndent = 24f;
        /// <summary>
        /// Floor for underline thickness, so fonts with a thin or zero underline still get a
        /// visible bar.
        /// </summary>
        private const float MinUnderline = 2f;

        private QuizStepBelowHost _host;
        private SpellCheckSession _session;
        private TMP_InputField _input;
        private TMP_Text _textComp;
        private TextEntryFit _fit;
        private RectTransform _underlines;
        /// <summary>
        /// Number of pooled rects shown by the current paint; it is also the index of the next rect
        /// AddUnderline reuses.
        /// </summary>
        private int _underlinesInUse;
        /// <summary>
        /// Counts PaintDoubts calls, including ones that draw nothing; only DescribeUnderlines
        /// reports it.
        /// </summary>
        private int _paints;
        private readonly List<GameObject> _underlineRects = new List<GameObject>();
        /// <summary>
        /// Replaced on every Recompute; each Start and Length indexes the text as it was at that
        /// moment.
        /// </summary>
        private List<Doubt> _doubts = new List<Doubt>();
        /// <summary>
        /// Every GameObject created for the list, nav and cancel rows, so ClearRows can destroy
        /// them all on the next rebuild.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();

        /// <summary>
        /// The height for <paramref name="rows"/> content rows plus the nav and cancel rows.
        /// </summary>
        public static float HeightFor(int rows)
        {
            // For example, HeightFor(MaxRows) = 6 * 30 + 40 + 34 = 254.
            return rows * RowH + NavH + CancelH;
        }

        /// <summary>
        /// The colour a doubtful span is tinted and underlined in.
        /// </summary>
        private static Color DoubtColor => Palette.SpellDoubt;

        /// <summary>Secondary text in the rows.</summary>
        private UnityEngine.Color Dim => Palette.WithAlpha(_host.TextColor, 0.55f);

        /// <summary>The text currently in the entry box.</summary>
        public string CurrentText => _input != null ? _input.text : "";

        /// <summary>Wire the step onto the panel the manager laid out for it.</summary>
        public void Attach(QuizStepBelowHost host, SpellCheckSession session)
        {
            _host = host;
            _session = session;
            _input = host.Input;
            // Without an input field, host and session are kept but nothing is subscribed or
            // drawn, and Refresh does nothing.
            if (_input == null) return;
            _textComp = _input.textComponent;
            _fit = _input.GetComponent<TextEntryFit>();

            // The layer is built before the first Recompute so EnsureUnderlinePool has a parent to
            // create rects under.
            BuildUnderlineLayer();

            _input.onValueChanged.AddListener(OnChanged);
            // Repaint whenever the text mesh is regenerated, which resets the tint.
            TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextRegenerated);
            // First paint for whatever text the box already holds.
            Recompute(_input.text);
        }

        private void OnDestroy()
        {
            // The TMP event is a static, global list, so it must be left explicitly or it keeps
            // calling into a destroyed view.
            if (_input != null) _input.onValueChanged.RemoveListener(OnChanged);
            TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextRegenerated);
            // The layer is parented to the text's parent, not to this object, so it would outlive
            // the view without this.
            if (_underlines != null) Destroy(_underlines.gameObject);
        }

        private void OnChanged(string value)
        {
            // The session hears of the edit before the doubts are recomputed from it.
            _session.NoteTyped(value);
            Recompute(value);
        }

        /// <summary>
        /// Reflect the session's current state.
        /// </summary>
        public void Refresh()
        {
            if (_input != null) Recompute(_input.text);
        }

        // ----- the live half: spans tinted where the box is drawn ------

        private void Recompute(string text)
        {
            // Null text is treated as empty, so the session and rows always get a string.
            text ??= "";
            _doubts = _session.DoubtsIn(text);
            // The prompt wording depends only on how many doubtful spans there are, duplicates
            // included.
            if (_host.Prompt != null) _host.Prompt.text = _session.PromptFor(_doubts.Count);
            RebuildRows(text);

            // Two rects per doubt plus two spare covers a doubt wrapping onto a second line. For
            // example, 3 doubts give 8 rects; AddUnderline still grows the pool if more are
            // needed.
            EnsureUnderlinePool(_doubts.Count * 2 + 2);
            if (_textComp != null)
            {
                // Bring textInfo up to date before reading it.
                _textComp.ForceMeshUpdate();
                PaintDoubts();
            }
        }

        // ----- the highlight: recolour the existing letters, overlay the underlines -----

        /// <summary>The index of the doubt covering <paramref name="sourceIndex"/>, or -1.</summary>
        private int DoubtAt(int sourceIndex)
        {
            for (int i = 0; i < _doubts.Count; i++)
            {
                // The span is half-open: Start 4 and Length 3 cover source indices 4, 5 and 6.
                if (sourceIndex >= _doubts[i].Start && sourceIndex < _doubts[i].Start + _doubts[i].Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Tints the doubtful characters in the text's mesh and places one underline per
        /// doubt and line, from each character's origin, advance and baseline.
        /// </summary>
        private void PaintDoubts()
        {
            _paints++;
            // Cleared first so that old underlines vanish even when there are no doubts left to
            // draw.
            ClearUnderlines();
            if (_textComp == null || _doubts.Count == 0) return;
            // The layer follows the text's own position.
            if (_underlines != null)
                _underlines.anchoredPosition = _textComp.rectTransform.anchoredPosition;
            TMP_TextInfo info = _textComp.textInfo;
            if (info == null || info.characterInfo == null || info.meshInfo == null) return;

            Color32 tint = DoubtColor;
            // A missing font gives a zeroed FaceInfo, so underlines sit on the baseline at
            // MinUnderline thickness.
            var face = _textComp.font != null ? _textComp.font.faceInfo : default(FaceInfo);
            bool colorsChanged = false;

            // The characterInfo array can be longer than characterCount, so both bounds are
            // respected.
            int length = Mathf.Min(info.characterCount, info.characterInfo.Length);
            // The current underline run: which doubt and line it belongs to, its x extent, its y
            // and its thickness. runDoubt of -1 means no run is open.
            int runDoubt = -1, runLine = -1;
            float runX0 = 0, runX1 = 0, runY = 0, runTh = MinUnderline;
            for (int i = 0; i < length; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                // c.index is the character's position in the source string, matched against the
                // doubt spans. Invisible characters such as spaces never join a run.
                int d = c.isVisible ? DoubtAt(c.index) : -1;
                // A run ends where the doubt changes or the word wraps to another line.
                if (d < 0 || d != runDoubt || c.lineNumber != runLine)
                {
                    if (runDoubt >= 0) AddUnderline(runX0, runX1, runY, runTh);
                    runDoubt = -1;
                }
                if (d >= 0)
                {
                    int m = c.materialReferenceIndex;
                    // Each visible character owns four vertices starting at vertexIndex in its
                    // material's mesh; indices are checked before writing.
                    if (m >= 0 && m < info.meshInfo.Length)
                    {
                        Color32[] colors = info.meshInfo[m].colors32;
                        Vector2[] uvs2 = info.meshInfo[m].uvs2;
                        int v = c.vertexIndex;
                        if (colors != null && v >= 0 && v + 3 < colors.Length)
                        {
                            // All four corners of the glyph quad get the doubt colour, replacing
                            // the colour TMP generated.
                            colors[v] = tint; colors[v + 1] = tint;
                            colors[v + 2] = tint; colors[v + 3] = tint;
                            colorsChanged = true;
                        }
                        if (uvs2 != null && v >= 0 && v + 3 < uvs2.Length)
                        {
                            // Forces the y component of the four vertices' second UV channel
                            // negative; this is pushed to the mesh with the Uv2 flag below.
                            for (int q = 0; q < 4; q++)
                                uvs2[v + q].y = -Mathf.Abs(uvs2[v + q].y);
                        }
                    }
                    float scale = c.scale;
                    // Underline y is the baseline shifted by the font's underline offset at this
                    // character's scale. For example, a baseline of -20, an offset of -10 and a
                    // scale of 0.5 give -25; thickness 3 * 0.5 = 1.5 is raised to 2.
                    float ul = c.baseLine + face.underlineOffset * scale;
                    float th = Mathf.Max(MinUnderline, face.underlineThickness * scale);
                    // A run starts at the first doubted character's origin and takes that
                    // character's line, y and thickness for the whole run.
                    if (runDoubt < 0) { runDoubt = d; runLine = c.lineNumber; runX0 = c.origin; runY = ul; runTh = th; }
                    runX1 = c.xAdvance; // ends at what this char's placement made it
                }
            }
            // Flushes a run that reaches the last character.
            if (runDoubt >= 0) AddUnderline(runX0, runX1, runY, runTh);

            // Vertex data is pushed only when something was tinted. A later mesh regeneration
            // resets these colours, which is why OnTextRegenerated repaints.
            if (colorsChanged) _textComp.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32 | TMP_VertexDataUpdateFlags.Uv2);
        }

        private void ClearUnderlines()
        {
            for (int i = 0; i < _underlineRects.Count; i++)
            {
                // Rects are only deactivated, never destroyed, so later paints reuse them from
                // index 0.
                if (_underlineRects[i] != null && _underlineRects[i].activeSelf) _underlineRects[i].SetActive(false);
            }
            _underlinesInUse = 0;
        }

        /// <summary>
        /// A new, inactive underline rect under the underline layer, added to the pool.
        /// </summary>
        private GameObject MakeUnderlineRect()
        {
            var go = new GameObject("Underline");
            go.transform.SetParent(_underlines, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Centre anchors and pivot match the layer, so an anchoredPosition here is an offset
            // from the layer's centre.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            Image img = go.AddComponent<Image>(); // raycastTarget false: clicks pass through to the text
            img.color = DoubtColor;
            img.raycastTarget = false;

            // New rects start hidden; AddUnderline activates them as it positions them.
            go.SetActive(false);
            _underlineRects.Add(go);
            return go;
        }

        /// <summary>
        /// The underline layer: a sibling of the text, drawn after it, centred and at the
        /// text's anchoredPosition so underlines can be placed in the text's local space.
        /// </summary>
        private void BuildUnderlineLayer()
        {
            // With no text or parent there is no layer; tinting still happens, but
            // EnsureUnderlinePool and AddUnderline do nothing.
            if (_textComp == null) return;
            var parent = _textComp.rectTransform.parent as RectTransform;
            if (parent == null) return;
            var go = new GameObject("SpellUnderlines");
            go.transform.SetParent(parent, false);
            // Being the last sibling, the layer draws after the text and so on top of it.
            go.transform.SetAsLastSibling();
            _underlines = go.AddComponent<RectTransform>();
            _underlines.anchorMin = new Vector2(0.5f, 0.5f);
            _underlines.anchorMax = new Vector2(0.5f, 0.5f);
            _underlines.pivot = new Vector2(0.5f, 0.5f);
            _underlines.anchoredPosition = _textComp.rectTransform.anchoredPosition;
            // Zero size with a centre pivot; the layer is only an origin for its child rects.
            _underlines.sizeDelta = Vector2.zero;
        }

        private void OnTextRegenerated(UnityEngine.Object obj)
        {
            // The TMP event fires for every text object in the scene, so only our own input's text
            // triggers a repaint.
            if (obj == _textComp) PaintDoubts();
        }

        private void EnsureUnderlinePool(int wanted)
        {
            if (_underlines == null) return; // no parent to build under yet
            while (_underlineRects.Count < wanted) MakeUnderlineRect();
        }

        /// <summary>
        /// One underline from <paramref name="x0"/> to <paramref name="x1"/>, centred on
        /// <paramref name="y"/>. Empty spans are skipped.
        /// </summary>
        private void AddUnderline(float x0, float x1, float y, float thickness)
        {
            if (_underlines == null || x1 <= x0) return;
            // Grows the pool past EnsureUnderlinePool's estimate when runs outnumber it.
            if (_underlinesInUse >= _underlineRects.Count) MakeUnderlineRect();
            GameObject go = _underlineRects[_underlinesInUse++];
            RectTransform rt = go.GetComponent<RectTransform>();
            // Centred between the ends: x0 10 and x1 50 give a centre of 30 and a width of 40.
            rt.anchoredPosition = new Vector2((x0 + x1) * 0.5f, y);
            rt.sizeDelta = new Vector2(x1 - x0, thickness);
            if (!go.activeSelf) go.SetActive(true);
        }

        // ----- the list half: one row per doubt below the box -----

        private void ClearRows()
        {
            foreach (GameObject go in _rows)
            {
                // Rows may already be gone if the host was destroyed, hence the null check.
                if (go != null) Destroy(go);
            }
            _rows.Clear();
        }

        private void Discard(Flow flow)
        {
            // Removes a flow's labels from _rows as well, so ClearRows won't touch them again.
            foreach (GameObject go in flow.Made)
            {
                _rows.Remove(go);
                if (go != null) Destroy(go);
            }
        }

        private void RebuildRows(string text)
        {
            // The whole list is rebuilt from scratch on each change; nothing is reused between
            // rebuilds.
            ClearRows();
            // Without a host there is nowhere to lay out rows, so the list stays empty.
            if (_host.Host == null) return;
            float rowW = RowWidth();

            // Words ignored during this session that are still in the text, once each.
            var ignored = new List<Doubt>();
            var ignoredKeys = new HashSet<string>();
            foreach (Doubt w in SpellText.Words(text))
            {
                // Keeps the first occurrence of each ignored key still present in the text. Only
                // the first of these is shown below.
                if (_session.WasAddedThisSession(w.Key) && ignoredKeys.Add(w.Key)) ignored.Add(w);
            }

            // One entry per distinct doubtful spelling.
            var distinct = new List<Doubt>();
            var seen = new HashSet<string>();
            foreach (Doubt d in _doubts)
            {
                // Distinct by exact spelling, so "Teh" and "teh" get separate entries.
                if (seen.Add(d.Word)) distinct.Add(d);
            }

            // One line is held back for the ignored notice when there is one; for example, 6
            // becomes 5.
            int maxLines = MaxRows - (ignored.Count > 0 ? 1 : 0);
            int line = 0, shown = 0;
            var flows = new List<Flow>();
            foreach (Doubt d in distinct)
            {
                Flow flow = LayoutDoubt(d, line, rowW);
                // flow.Line is the last line the entry used after wrapping; an entry that spills
                // past the limit is removed whole and layout stops.
                if (flow.Line >= maxLines)
                {
                    Discard(flow);
                    break;
                }
                flows.Add(flow);
                // The next entry starts on the line after the last one used.
                line = flow.Line + 1;
                shown++;
            }
            if (shown < distinct.Count)
            {
                // Make room for the "more" line by dropping the last entry laid out.
                if (line >= maxLines && flows.Count > 0)
                {
                    Flow last = flows[flows.Count - 1];
                    flows.RemoveAt(flows.Count - 1);
                    Discard(last);
                    line = flows.Count > 0 ? flows[flows.Count - 1].Line + 1 : 0;
                    shown--;
                }
                PlaceOnLine(line, Loc.F("and {0} more…", distinct.Count - shown), Dim, false, null, 0f);
                line++;
            }
            if (ignored.Count > 0)
            {
                Doubt first = ignored[0];
                // Clamped to MaxRows - 1 so the undo line never goes below the last content row.
                var undoFlow = new Flow(this, Mathf.Min(line, MaxRows - 1), rowW);
                undoFlow.Put(Loc.F("'{0}' is ignored now", first.Word), Dim, false, null);
                undoFlow.PutSeparated(Loc.T("undo"), _host.TextColor, true, () =>
                {
                    // Undo uses the key of the first ignored word only; any others wait for later
                    // rebuilds.
                    _session.UndoAdd(first.Key);
                    Refresh();
                });
            }
            if (distinct.Count == 0 && ignored.Count == 0)
            {
                // Shown only when there are neither doubts nor words ignored this session.
                PlaceOnLine(0, Loc.T("Nothing looks misspelled here."), Dim, false, null, 0f);
            }
            // Nav and cancel rows are recreated with every rebuild, since ClearRows destroyed them
            // too.
            BuildNavRow();
            BuildCancelRow();
        }

        private Flow LayoutDoubt(Doubt d, int startLine, float rowW)
        {
            var flow = new Flow(this, startLine, rowW);
            // The doubted spelling is bold, tinted and underlined but not clickable.
            flow.Put(d.Word, DoubtColor, true, null, true);
            flow.Put("→", Dim, false, null);
            List<string> suggestions = _session.SuggestionsFor(d);
            if (suggestions.Count == 0)
            {
                flow.Put(Loc.T("no suggestions"), Dim, false, null);
            }
            for (int i = 0; i < suggestions.Count; i++)
            {
                string s = suggestions[i];
                // s is declared inside the loop, so each lambda picks its own suggestion. The
                // first suggestion follows the arrow directly; later ones come after a separator
                // dot.
                if (i == 0) flow.Put(s, _host.TextColor, true, () => Pick(d, s));
                else flow.PutSeparated(s, _host.TextColor, true, () => Pick(d, s));
            }
            flow.PutSeparated(Loc.T("ignore"), Dim, true, () =>
            {
                // Ignoring stores the doubt's key, not its spelling, and then rebuilds everything
                // through Refresh.
                _session.AddToDictionary(d.Key);
                Refresh();
            });
            return flow;
        }

        private void BuildNavRow()
        {
            // The nav row sits directly above the cancel row, raised by the cancel row's height.
            RectTransform row = NewRow("NavRow", NavH, CancelH);
            if (_session.CanGoPrevious)
            {
                // The back arrow only appears when the session allows it; arrows get a larger font
                // and a 14-unit click pad.
                Place(row, "←", _host.TextColor, false, () => _session.RequestPrevious(), 0f, ArrowFontScale, 14f);
            }
            // Progress text is centred (anchor 0.5); the next arrow is always shown at the right
            // edge (anchor 1).
            Place(row, _session.Progress, Dim, false, null, 0.5f);
            Place(row, "→", _host.TextColor, false, () => _session.RequestNext(), 1f, ArrowFontScale, 14f);
        }

        private void BuildCancelRow()
        {
            RectTransform row = NewRow("CancelRow", CancelH, 0f);
            // Does nothing if there is no QuizRunner instance.
            Place(row, Loc.T("cancel"), _host.TextColor, true, () => QuizRunner.Instance?.Cancel(), 0.5f);
        }

        /// <summary>Replaces the doubt with <paramref name="suggestion"/> if the text still holds it and the result fits.</summary>
        private void Pick(Doubt d, string suggestion)
        {
            if (_input == null) return;
            string text = _input.text ?? "";
            // A doubt records where the word was when the list was built. If the text has since
            // changed so that span no longer holds it, the list is refreshed instead of editing.
            if (d.Start + d.Length > text.Length || text.Substring(d.Start, d.Length) != d.Word)
            {
                Refresh();
                return;
            }
            // ReplaceWord swaps every whole-word occurrence of this exact spelling, not just this
            // span.
            string replaced = SpellText.ReplaceWord(text, d.Word, suggestion);
            // If the result would not fit the box, a toast is shown and the text is left as it
            // was.
            if (_fit != null && !_fit.Fits(replaced))
            {
                MessageToast.Show(Loc.T("That won't fit in this box."));
                return;
            }
            // Setting the text raises onValueChanged, which feeds OnChanged and recomputes doubts
            // and rows.
            _input.text = replaced;
            // The caret goes just after where this span's replacement starts plus its length,
            // clamped to the text's end.
            _input.caretPosition = Mathf.Min(replaced.Length, d.Start + suggestion.Length);
            _input.ActivateInputField();
        }

        /// <summary>Ignores the doubt matching <paramref name="word"/> as written or by key; false if none does.</summary>
        public bool DriveIgnore(string word)
        {
            // KeyOf lowercases, straightens apostrophes and drops a possessive 's, so "Teh's" also
            // matches a doubt keyed "teh".
            string key = SpellText.KeyOf(word);
            foreach (Doubt d in _doubts)
            {
                if (d.Word == word || d.Key == key)
                {
                    // Only the first matching doubt is ignored; Refresh then rebuilds from the
                    // session.
                    _session.AddToDictionary(d.Key);
                    Refresh();
                    return true;
                }
            }
            return false;
        }

        /// <summary>Picks <paramref name="replacement"/> for the doubt spelled <paramref name="word"/>; false if none is.</summary>
        public bool DrivePick(string word, string replacement)
        {
            foreach (Doubt d in _doubts)
            {
                // Matches the exact spelling only. It returns true once a doubt matches, even if
                // Pick then declines because the span is stale or the result doesn't fit.
                if (d.Word == word)
                {
                    Pick(d, replacement);
                    return true;
                }
            }
            return false;
        }

        /// <summary>A one-line description of the underline layer's state, for diagnostics.</summary>
        public string DescribeUnderlines()
        {
            var sb = new StringBuilder();
            // Reports rects in use against pool size, and the paint count.
            sb.Append("underlines=").Append(_underlinesInUse).Append('/').Append(_underlineRects.Count).Append(" paints=").Append(_paints);
            if (_underlines != null)
            {
                sb.Append(" layer=").Append(_underlines.parent != null ? _underlines.parent.name : "-")
                  .Append('/').Append(_underlines.gameObject.activeInHierarchy ? "active" : "inactive")
                  .Append(" layerPos=").Append(_underlines.anchoredPosition)
                  .Append(" layerWorld=").Append(_underlines.position);
            }
            if (_textComp != null)
            {
                RectTransform textRt = _textComp.rectTransform;
                sb.Append(" textPivot=").Append(textRt.pivot).Append(" textRect=").Append(textRt.rect.size).Append(" textWorld=").Append(textRt.position);
                FaceInfo face = _textComp.font != null ? _textComp.font.faceInfo : default(FaceInfo);
                sb.Append(" underlineOffset=").Append(face.underlineOffset).Append(" thick=").Append(face.underlineThickness)
                  .Append(" pointSize=").Append(face.pointSize).Append(" fontSize=").Append(_textComp.fontSize);
                TMP_TextInfo info = _textComp.textInfo;
                // Reads characterInfo at the first doubt's source Start, guarded by
                // characterCount.
                if (info != null && _doubts.Count > 0 && info.characterCount > _doubts[0].Start)
                {
                    TMP_CharacterInfo c = info.characterInfo[_doubts[0].Start];
                    sb.Append(" firstDoubtChar='").Append(c.character).Append("' origin=").Append(c.origin)
                      .Append(" baseLine=").Append(c.baseLine).Append(" scale=").Append(c.scale)
                      .Append(" visible=").Append(c.isVisible).Append(" line=").Append(c.lineNumber);
                }
            }
            // At most the first two active rects are described, to keep the line short.
            for (int i = 0; i < _underlinesInUse && i < 2; i++)
            {
                RectTransform rt = _underlineRects[i] != null ? _underlineRects[i].GetComponent<RectTransform>() : null;
                if (rt == null) continue;
                sb.Append(" rect").Append(i).Append("=(pos ").Append(rt.anchoredPosition)
                  .Append(" size ").Append(rt.sizeDelta).Append(" world ").Append(rt.position)
                  .Append(' ').Append(rt.gameObject.activeInHierarchy ? "active" : "inactive").Append(')');
            }
            return sb.ToString();
        }

        /// <summary>The width <paramref name="text"/> takes as a row label.</summary>
        private float Width(string text)
        {
            // Measures with a throwaway label in the row font under the host, then destroys it;
            // the +2 matches the padding used when placing labels.
            TextMeshProUGUI probe = Label(_host.Host, text, Dim, false, false);
            float width = probe.GetPreferredValues(text).x + 2f;
            Destroy(probe.gameObject);
            return width;
        }

        private float RowWidth()
        {
            float width = _host.Host != null ? _host.Host.rect.width : 0f;
            // Before layout has run, the host can report a width of 1 or less; its parent's width
            // is tried next.
            if (width <= 1f && _host.Host != null)
            {
                if (_host.Host.parent is RectTransform parent) width = parent.rect.width;
            }
            // 640 is the last fallback when neither rect has a usable width.
            return width > 1f ? width : 640f;
        }

        /// <summary>A full-width row anchored to the host's bottom edge.</summary>
        private RectTransform NewRow(string name, float height, float bottomOffset)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_host.Host, false);
            _rows.Add(go);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Stretches across the host's full width along its bottom edge, with a bottom pivot so
            // bottomOffset lifts it: cancel at 0, nav at 34.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, bottomOffset);
            rt.sizeDelta = new Vector2(0f, height);
            return rt;
        }

        private static void SeatAt(RectTransform rt, float x, float y, float width)
        {
            // Top-left anchor and pivot, so x grows rightward and a negative y moves down one RowH
            // per line.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(width, RowH);
        }

        private void PlaceOnLine(int line, string text, Color color, bool underline, Action onClick, float anchorX)
        {
            TextMeshProUGUI label = Label(_host.Host, text, color, underline, false);
            _rows.Add(label.gameObject);
            RectTransform rt = label.rectTransform;
            // Anchored at anchorX along the host's top; x stays 0, so anchorX alone decides left,
            // centre or right.
            rt.anchorMin = new Vector2(anchorX, 1f);
            rt.anchorMax = new Vector2(anchorX, 1f);
            rt.pivot = new Vector2(anchorX, 1f);
            rt.anchoredPosition = new Vector2(0f, -line * RowH);
            float width = label.GetPreferredValues(text).x + 2f;
            rt.sizeDelta = new Vector2(width, RowH);
            if (onClick != null) Hit(rt, width, onClick);
        }

        private void Place(RectTransform row, string text, Color color, bool underline, Action onClick, float anchorX, float fontScale = 1f, float hitPad = 4f)
        {
            TextMeshProUGUI label = Label(row, text, color, underline, false);
            // Applied after Label has already set the row font size, so the scale compounds with
            // RowFontScale.
            if (fontScale != 1f) label.fontSize *= fontScale;
            RectTransform rt = label.rectTransform;
            // Stretches vertically to fill the row's height (sizeDelta y 0), centred at anchorX
            // horizontally.
            rt.anchorMin = new Vector2(anchorX, 0f);
            rt.anchorMax = new Vector2(anchorX, 1f);
            rt.pivot = new Vector2(anchorX, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            float width = label.GetPreferredValues(text).x + 2f;
            rt.sizeDelta = new Vector2(width, 0f);
            if (onClick != null) Hit(rt, width, onClick, hitPad);
        }

        private TextMeshProUGUI Label(RectTransform parent, string text, Color color, bool underline, bool bold)
        {
            var go = new GameObject("Word");
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            label.font = _host.LabelFont;
            label.text = text;
            // Row text is 78% of the host's font size.
            label.fontSize = _host.FontSize * RowFontScale;
            label.color = color;
            FontStyles style = FontStyles.Normal;
            if (underline) style |= FontStyles.Underline;
            if (bold) style |= FontStyles.Bold;
            label.fontStyle = style;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            // Labels never take clicks; only the Hit buttons added over them do.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>An invisible button over <paramref name="word"/>, padded for easier clicking.</summary>
        private static void Hit(RectTransform word, float width, Action onClick, float pad = 4f)
        {
            var go = new GameObject("Hit");
            go.transform.SetParent(word, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The hit area is the label's rect widened by pad on each side and heightened by half
            // of pad. For example, pad 4 adds 8 units of width and 4 of height.
            rt.offsetMin = new Vector2(-pad, -pad * 0.5f);
            rt.offsetMax = new Vector2(pad, pad * 0.5f);
            // A transparent Image gives the Button something to raycast against.
            go.AddComponent<Image>().color = Palette.Transparent;
            Button button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());
        }

        /// <summary>
        /// Lays words out left to right from a starting line, wrapping to an indented
        /// next line when a word doesn't fit, and remembers what it created.
        /// </summary>
        private sealed class Flow
        {
            private readonly SpellQuizStepView _v;
            private readonly float _rowW;
            /// <summary>
            /// Line is the line the next word goes on; after layout it is the last line used. X is
            /// the next word's left edge.
            /// </summary>
            public int Line;
            public float X;
            /// <summary>
            /// Everything this flow created, so a flow that overflows can be discarded on its own.
            /// </summary>
            public readonly List<GameObject> Made = new List<GameObject>();

            public Flow(SpellQuizStepView v, int line, float rowW)
            {
                _v = v;
                Line = line;
                _rowW = rowW;
            }

            /// <summary>
            /// Places one word. <paramref name="keepWith"/> is extra width that must fit on
            /// the same line, so a separator doesn't end a line without what follows it.
            /// </summary>
            public void Put(string text, Color color, bool underline, Action onClick, bool bold = false, float keepWith = 0f)
            {
                TextMeshProUGUI label = _v.Label(_v._host.Host, text, color, underline, bold);
                Made.Add(label.gameObject);
                // Also recorded in the view's _rows, so a normal rebuild clears it with the rest.
                _v._rows.Add(label.gameObject);
                float width = label.GetPreferredValues(text).x + 2f;
                // Wraps only when the word plus keepWith would pass the row width and the line
                // already holds something past the indent. For example, rowW 300, X 250 and width
                // 60 give 310 > 300, so the word moves to the next line at x = 24.
                if (X > WrapIndent && X + width + keepWith > _rowW)
                {
                    Line++;
                    X = WrapIndent;
                }
                SeatAt(label.rectTransform, X, -Line * RowH, width);
                if (onClick != null) Hit(label.rectTransform, width, onClick);
                X += width + WordGap;
            }

            public void PutSeparated(string text, Color color, bool underline, Action onClick)
            {
                // Measures the following word first so the dot wraps with it instead of ending a
                // line alone.
                float keepWith = _v.Width(text) + WordGap;
                Put("·", _v.Dim, false, null, false, keepWith);
                Put(text, color, underline, onClick);
            }
        }
    }
}
