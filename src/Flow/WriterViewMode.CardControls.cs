/*
 * Builds the WRITER view's script pieces: index-card backings and wrapped labels for fork
 * branches, Yes/No page-jump toggles, dialogue chat bubbles with speaker nametags, and thin
 * insertion gaps that bloom a caret. Most builders parent a new GameObject, size it in whole
 * 60-pixel rows, and return the rows used so the caller can advance its row counter. Edits go
 * through ElementCreator or the view's setters, and then BuildFilmstrip rebuilds the script so the
 * page shows the new state. Several handlers return early while _editingElementId is set. The
 * public Drive methods run the same paths as in-world taps and log what happened.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.LayoutMaker;
using MiroRo.Input;

namespace MiroRo.Flow
{
    /// <summary>
    /// WRITER View Mode. The page shows the SCRIPT instead of the layout:
    /// Dialogue as in-world chat bubbles (Speaker nametag under the bubble,
    /// text in the Writer/Dialogue type), fork branches as index cards with
    /// their conditions and a Yes/No page-jump toggle, and insertion gaps
    /// between lines that open a caret on tap.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>The text of a text id in the first supported language
        /// bank, or null when there is none.</summary>
        private static string GetTextById(string textId)
        {
            // A null or empty id returns null before the bank manager is touched.
            if (string.IsNullOrEmpty(textId)) return null;
            var bm = BankManager.Instance;
            // With no manager or no supported languages there is nothing to read; only the first
            // listed language is consulted.
            if (bm == null || bm.SupportedLanguages.Count == 0) return null;
            var bank = bm.GetLanguageBank(bm.SupportedLanguages[0]);
            // The null-conditional chain turns a missing bank or a missing entry into a null
            // result.
            return bank?.Get(textId)?.text;
        }

        /// <summary>
        /// Builds the underlined "add a condition" link at vertical offset y inside the card front;
        /// when live is false it is drawn but takes no raycasts and gets no click handler.
        /// </summary>
        private void AddConditionAddLine(Transform front, string caseId, float y, bool live)
        {
            var go = new GameObject("AddCondition");
            go.transform.SetParent(front, false);
            var rt = go.AddComponent<RectTransform>();
            // Top-centre anchors and pivot measure y down from the top of front and keep the link
            // horizontally centred, whatever its width.
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            var txt = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) txt.font = font;
            txt.text = "add a condition";
            txt.fontSize = 23.232f;
            txt.color = Palette.WithAlpha(Palette.OffBlack, 0.65f);
            txt.fontStyle = FontStyles.Underline;
            txt.alignment = TextAlignmentOptions.Center;
            txt.enableWordWrapping = false;
            txt.overflowMode = TextOverflowModes.Overflow;
            txt.raycastTarget = live;
            // Wrapping is off, so the width is the text's own single-line preferred width; the
            // height is fixed at 35.04.
            rt.sizeDelta = new Vector2(txt.GetPreferredValues(txt.text).x, 35.04f);
            rt.anchoredPosition = new Vector2(0f, y);
            if (live)
            {
                // caseId is captured so the quiz adds its condition to this case.
                AddClick(go, () => AddConditionViaQuiz(caseId));
            }
        }

        /// <summary>Script case-match truth flip (All If / Any If key).</summary>
        private void FlipCaseMatch(string caseId)
        {
            // Leaves the fork unchanged while an element is being edited inline.
            if (_editingElementId != null) return; // respell open: chrome intact
            var ec = InputHandler.Instance?.ElementCreator;
            if (ec == null) return;
            // The checkpoint comes before the change so undo returns to the previous all/any join.
            MiroRo.Data.Undo.UndoSystem.Instance?.Checkpoint("flip all or any");
            // Writes the opposite of the current join: a case matching any becomes "all", and
            // every other case becomes "any"; the rebuild then shows the new key.
            ec.SetCaseMatch(caseId, ForkComputer.CaseMatchesAny(caseId) ? "all" : "any");
            BuildFilmstrip();
        }

        /// <summary>Tap a condition clause: the quiz opens at the clause,
        /// the answer lands in this very element; then the script
        /// re-presents.</summary>
        private void EditConditionViaQuiz(string caseId, string conditionId)
        {
            // The callback handed to the creator normalizes the fork's cases for caseId and then
            // rebuilds, so the edited clause reappears in a consistent card.
            if (!CanOpenEditQuiz()) return;
            InputHandler.Instance?.ElementCreator?.EditEvaluateCondition(
                caseId, conditionId, () => { NormalizeForkCases(caseId); BuildFilmstrip(); });
        }

        /// <summary>"add a condition" row in the open card: the same quiz
        /// another way - the fork grows another truth to check and asks.</summary>
        private void AddConditionViaQuiz(string caseId)
        {
            // Uses the same guard and callback as EditConditionViaQuiz, so adding a clause and
            // editing one leave the fork in the same normalized shape.
            if (!CanOpenEditQuiz()) return;
            InputHandler.Instance?.ElementCreator?.AddEvaluateCondition(
                caseId, () => { NormalizeForkCases(caseId); BuildFilmstrip(); });
        }

        /// <summary>"Weight: 2" for a Risk branch, "(checked second)" for an
        /// Evaluate answer: the reason readable behind the labels.</summary>
        private string ForkHeaderRight(Element fork, Element caseEl, int sel)
        {
            // With no case selected there is no right-hand header.
            if (caseEl == null) return null;
            if (fork.elementType == ElementType.Risk)
            {
                // The weight is read from the RiskCases bank by the case id; a missing bank or
                // entry falls back to 1. With the 0.## format, 2 shows "Weight: 2" and 0.333 shows
                // "Weight: 0.33".
                var rc = MiroRo.Data.Banks.BankManager.Instance?.RiskCases.Get(caseEl.id);
                float w = rc?.weight ?? 1f;
                return $"Weight: {w:0.##}";
            }
            // sel is zero-based, so sel 0 reads "(checked 1st)" and sel 1 reads "(checked 2nd)";
            // other fork types get null.
            if (fork.elementType == ElementType.Evaluate)
                return $"(checked {Ordinal(sel + 1)})";
            return null;
        }

        private static string Ordinal(int n)
        {
            // Numbers ending in 11, 12 or 13 take "th" whatever their last digit, so 12 gives
            // "12th" and 112 gives "112th".
            int mod100 = n % 100;
            if (mod100 >= 11 && mod100 <= 13) return n + "th";
            // Otherwise the last digit decides: 21 gives "21st", 22 gives "22nd", 23 gives "23rd"
            // and 24 gives "24th".
            switch (n % 10)
            {
                case 1: return n + "st";
                case 2: return n + "nd";
                case 3: return n + "rd";
                default: return n + "th";
            }
        }

        // ---- fork presentation: index cards -------------------------------

        private void AddIndexCardBacking(Transform leaf, float width, int rows, Color tint)
        {
            // The backing spans rows × 60 pixels down from the leaf's top-left corner; for
            // example, 3 rows are 180 pixels tall. The sprite is requested for that same row
            // count.
            var go = new GameObject("IndexCard");
            go.transform.SetParent(leaf, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, rows * 60f);
            rt.anchoredPosition = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.sprite = IndexCardSprite(rows);
            img.color = tint;
            // The card body takes raycasts, so taps on empty card space stop at the card.
            img.raycastTarget = true;
            // Moving it to first sibling draws it behind the labels and toggles already on the
            // leaf, because later UI siblings render on top.
            go.transform.SetAsFirstSibling();
        }

        // ---- Yes/No toggle children ---------------------------------------

        /// <summary>"Jump to a different page?" [Yes] [No] row; returns the
        /// rows it takes.</summary>
        private int AddYesNoToggle(Transform parent, string caseId, int localRow, float width)
        {
            // The case's current page-turn state picks the highlighted word: Yes when it turns to
            // a new page, No otherwise.
            bool turns = LeafTurnsToNewPage(caseId);
            var font = FontConfig.GetSecondaryTMPFontAsset();
            var go = new GameObject("YesNoToggle");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, 60f);
            // Sits localRow rows down inside parent and is exactly one row tall.
            rt.anchoredPosition = new Vector2(0f, -(localRow * 60f));

            var qGo = new GameObject("Q");
            qGo.transform.SetParent(go.transform, false);
            var qRt = qGo.AddComponent<RectTransform>();
            qRt.anchorMin = new Vector2(0f, 0f);
            // The question fills the left 62% after a 60-pixel indent. Yes occupies 64–74% and No
            // 76–86%, which leaves small gaps between the three parts.
            qRt.anchorMax = new Vector2(0.62f, 1f);
            qRt.offsetMin = new Vector2(60f, 0f);
            qRt.offsetMax = Vector2.zero;
            var q = qGo.AddComponent<TextMeshProUGUI>();
            if (font != null) q.font = font;
            q.text = "Jump to a different page?";
            q.fontSize = CHOICE_ADD_FONT;
            q.color = Palette.OffBlack;
            q.alignment = TextAlignmentOptions.Left;
            q.enableWordWrapping = false;
            q.overflowMode = TextOverflowModes.Overflow;
            q.raycastTarget = false;

            AddToggleWord(go.transform, "Yes", 0.64f, 0.74f, turns, caseId, true);
            AddToggleWord(go.transform, "No", 0.76f, 0.86f, !turns, caseId, false);
            // The toggle always takes exactly one row.
            return 1;
        }

        /// <summary>
        /// One toggle word. When active it gets a half-alpha highlight fill and a 2-pixel outline;
        /// when inactive its fill is transparent.
        /// </summary>
        private void AddToggleWord(Transform parent, string text, float aMinX, float aMaxX,
            bool active, string caseId, bool valueIfClicked)
        {
            var go = new GameObject("Toggle_" + text);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            // The word is inset 8% from the top and bottom of the row.
            rt.anchorMin = new Vector2(aMinX, 0.08f);
            rt.anchorMax = new Vector2(aMaxX, 0.92f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            Graphic bg = go.AddComponent<Image>();
            bg.color = active ? Palette.WithAlpha(Palette.Dialogue.Highlight, 0.5f) : Palette.Transparent;
            // The background stays a raycast target even when transparent, so the inactive word
            // can still be tapped.
            bg.raycastTarget = true;
            if (active)
            {
                var outline = go.AddComponent<Outline>();
                outline.effectColor = Palette.OffBlack;
                outline.effectDistance = new Vector2(2f, 2f);
            }

            var tGo = new GameObject("T");
            tGo.transform.SetParent(go.transform, false);
            var tRt = tGo.AddComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.offsetMin = Vector2.zero;
            tRt.offsetMax = Vector2.zero;
            var txt = tGo.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) txt.font = font;
            txt.text = text;
            txt.fontSize = CHOICE_ADD_FONT;
            txt.color = Palette.OffBlack;
            txt.alignment = TextAlignmentOptions.Center;
            // The label ignores raycasts, so taps reach the background Image that carries the
            // click.
            txt.raycastTarget = false;

            // A null or empty caseId gives a display-only toggle.
            if (!string.IsNullOrEmpty(caseId))
            {
                AddClick(go, () =>
                {
                    // Ignored during inline editing. Otherwise Yes writes true and No writes
                    // false, then the rebuild moves the highlight. Tapping the word that is
                    // already active writes the same value and rebuilds anyway.
                    if (_editingElementId != null) return;
                    SetCaseTurns(caseId, valueIfClicked);
                    BuildFilmstrip();
                });
            }
        }

        /// <summary>A wrapped fork label; tapping it edits the case when
        /// <paramref name="editId"/> is given, else runs
        /// <paramref name="onClick"/>. Returns the rows it takes.</summary>
        private int AddForkLabel(Transform parent, string text, int localRow, float width, float fontSize,
            Color color, string editId, System.Action onClick = null, TMP_FontAsset font = null)
        {
            // Builds a top-left-anchored label that is placed localRow rows down and grows in
            // whole rows to fit its wrapped text.
            var go = new GameObject("ForkLabel");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Only editable labels carry a LineTag with the case id.
            if (editId != null)
                go.AddComponent<LineTag>().ElementId = editId;
            var txt = go.AddComponent<TextMeshProUGUI>();
            if (font == null) font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) txt.font = font;
            txt.text = text;
            txt.fontSize = fontSize;
            txt.color = color;
            txt.alignment = TextAlignmentOptions.Top;
            txt.enableWordWrapping = true;
            txt.overflowMode = TextOverflowModes.Overflow;
            // Rows come from the wrapped height at the given width, rounded up to whole 60-pixel
            // rows, with a minimum of 1. For example, a 130-pixel text is 2.17 rows, which rounds
            // up to 3 rows, 180 pixels tall.
            int rows = Mathf.Max(1, Mathf.CeilToInt(txt.GetPreferredValues(text, width, 0f).y / 60f));
            rt.sizeDelta = new Vector2(width, rows * 60f);
            rt.anchoredPosition = new Vector2(0f, -(localRow * 60f));
            // editId takes priority over onClick, so only one gesture is attached. With neither,
            // the label ignores raycasts and taps reach the card behind it.
            if (editId != null)
            {
                txt.raycastTarget = true;
                AddEditGesture(go, () => EditCaseViaQuiz(editId));
            }
            else if (onClick != null)
            {
                txt.raycastTarget = true;
                AddClick(go, onClick);
            }
            else
            {
                txt.raycastTarget = false;
            }
            return rows;
        }

        // ---- script presentation: dialogue chat bubbles --------------------

        /// <summary>One dialogue line as a chat bubble (plus the speaker's
        /// nametag below it); returns the rows it takes.</summary>
        private int AddDialogueBubble(RectTransform page, ScriptLine line, int row)
        {
            bool hasSpeaker = !string.IsNullOrEmpty(line.Speaker);
            var bodyFont = FontConfig.GetWriterFont(WriterFontRole.Dialogue);
            var tagFont = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);

            var go = new GameObject("DialogueBubble");
            go.transform.SetParent(page, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // The bubble is indented 60 pixels from the page's left edge and placed row × 60
            // pixels down.
            rt.anchoredPosition = new Vector2(60f, -(row * 60f));
            // Only a line with an owning element gets a LineTag and the edit gestures below.
            if (line.Owner != null)
                go.AddComponent<LineTag>().ElementId = line.Owner.id;

            var shell = new GameObject("BubbleShell");
            shell.transform.SetParent(go.transform, false);
            var shellRt = shell.AddComponent<RectTransform>();
            shellRt.anchorMin = new Vector2(0f, 1f);
            shellRt.anchorMax = new Vector2(1f, 1f);
            shellRt.pivot = new Vector2(0.5f, 1f);
            shellRt.anchoredPosition = Vector2.zero;
            var shellImg = shell.AddComponent<Image>();
            shellImg.sprite = DialogueBubbleSprite;
            shellImg.type = Image.Type.Simple;
            shellImg.preserveAspect = false;
            shellImg.color = Palette.TrueWhite;
            shellImg.raycastTarget = true;
            TrySetAlphaHitTest(shellImg, 0.5f);
            if (line.Owner != null)
            {
                string did = line.Owner.id;
                // The id is copied into a local string so the closure captures the id rather than
                // the line object.
                AddEditGesture(shell, () => EditDialogueLine(did));
            }

            var textGo = new GameObject("BubbleText");
            textGo.transform.SetParent(shell.transform, false);
            var textRt = textGo.AddComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            var txt = textGo.AddComponent<TextMeshProUGUI>();
            if (bodyFont != null) txt.font = bodyFont;
            txt.text = line.Text;
            txt.fontSize = BODY_FONT;
            txt.color = Palette.TrueBlack;
            txt.alignment = TextAlignmentOptions.Center;
            txt.enableWordWrapping = true;
            // Truncate cuts text that overflows the inner box instead of letting it spill past the
            // bubble art.
            txt.overflowMode = TextOverflowModes.Truncate;
            txt.raycastTarget = false;

            float maxTextW = 298.88998f;
            // The unwrapped single-line width is clamped between 118.08 and 298.89. Short lines
            // keep a minimum bubble, and long lines wrap at the maximum; a 500-pixel line, for
            // example, becomes 298.89.
            float textW = Mathf.Clamp(txt.GetPreferredValues(line.Text, 100000f, 0f).x, 118.079994f, maxTextW);
            // Dividing by BUBBLE_IN_W scales the text width up to the full bubble width, so the
            // text box is exactly BUBBLE_IN_W of the bubble.
            float bubbleW = textW / BUBBLE_IN_W;
            float textH = txt.GetPreferredValues(line.Text, textW, 0f).y;
            // The wrapped height is scaled up by BUBBLE_IN_H to a full bubble height, then rounded
            // up to whole rows with a minimum of one, so the bubble snaps to the 60-pixel grid.
            int bubbleRows = Mathf.Max(1, Mathf.CeilToInt(textH / BUBBLE_IN_H / 60f));
            float bubbleH = bubbleRows * 60f;
            // Because 52/60 rounds up to 1, a speaker adds exactly one row for the nametag below
            // the bubble.
            int rows = bubbleRows + (hasSpeaker ? Mathf.CeilToInt(52f / 60f) : 0);
            rt.sizeDelta = new Vector2(bubbleW, rows * 60f);
            // The shell stretches across the outer rect's width, so a zero width delta gives it
            // bubbleW; its height is the snapped bubbleH.
            shellRt.sizeDelta = new Vector2(0f, bubbleH);
            // The text box is inset BUBBLE_IN_L of the width from the left and 13.4% from the
            // right. The top inset is BUBBLE_IN_T of the height, and the bottom offset leaves the
            // box exactly BUBBLE_IN_H of bubbleH tall.
            textRt.offsetMin = new Vector2(bubbleW * BUBBLE_IN_L, bubbleH * (1f - BUBBLE_IN_T - BUBBLE_IN_H));
            textRt.offsetMax = new Vector2(-bubbleW * 0.134f, -bubbleH * BUBBLE_IN_T);

            if (hasSpeaker)
            {
                var tagSprite = LayoutMakerDialogueBubble.GetOrCreateNametagSprite();
                var speakerColor = LegendCharacterScanner.GetDisplayColor(line.Speaker);

                var tag = new GameObject("Nametag");
                tag.transform.SetParent(go.transform, false);
                var tagRt = tag.AddComponent<RectTransform>();
                tagRt.anchorMin = new Vector2(0f, 1f);
                tagRt.anchorMax = new Vector2(0f, 1f);
                // With a left-middle pivot and a y of -bubbleH, the tag's centre line sits on the
                // bubble's bottom edge, 60 pixels in from its left edge.
                tagRt.pivot = new Vector2(0f, 0.5f);
                var border = tag.AddComponent<Image>();
                border.sprite = tagSprite;
                border.type = Image.Type.Sliced;
                // The black sliced border, with a speaker-coloured fill inset 5 pixels inside it,
                // draws a 5-pixel outline.
                border.color = Palette.TrueBlack;
                border.raycastTarget = true;

                var fillGo = new GameObject("NametagFill");
                fillGo.transform.SetParent(tag.transform, false);
                var fillRt = fillGo.AddComponent<RectTransform>();
                fillRt.anchorMin = Vector2.zero;
                fillRt.anchorMax = Vector2.one;
                fillRt.offsetMin = new Vector2(5f, 5f);
                fillRt.offsetMax = new Vector2(-5f, -5f);
                var fill = fillGo.AddComponent<Image>();
                fill.sprite = tagSprite;
                fill.type = Image.Type.Sliced;
                fill.color = speakerColor;
                fill.raycastTarget = false;

                var nameGo = new GameObject("NametagText");
                nameGo.transform.SetParent(tag.transform, false);
                var nameRt = nameGo.AddComponent<RectTransform>();
                nameRt.anchorMin = Vector2.zero;
                nameRt.anchorMax = Vector2.one;
                nameRt.offsetMin = new Vector2(18f, 8f);
                nameRt.offsetMax = new Vector2(-18f, -8f);
                var nameTxt = nameGo.AddComponent<TextMeshProUGUI>();
                if (tagFont != null) nameTxt.font = tagFont;
                nameTxt.text = line.Speaker;
                nameTxt.fontSize = 30f;
                // The name's colour is derived from the speaker colour so it stays readable on
                // that fill.
                nameTxt.color = Palette.WcagTextColor(speakerColor);
                nameTxt.alignment = TextAlignmentOptions.Center;
                nameTxt.enableWordWrapping = false;
                nameTxt.overflowMode = TextOverflowModes.Overflow;
                nameTxt.raycastTarget = false;
                // Forcing the mesh update makes the preferred sizes match this text and font
                // before they are read. The tag is the text plus 18 pixels on each side and 8
                // pixels top and bottom.
                nameTxt.ForceMeshUpdate();
                float tagW = nameTxt.preferredWidth + 36f;
                float tagH = nameTxt.preferredHeight + 16f;
                tagRt.sizeDelta = new Vector2(tagW, tagH);
                tagRt.anchoredPosition = new Vector2(60f, -bubbleH);
                if (line.Owner != null)
                {
                    string did = line.Owner.id;
                    // Tapping the nametag edits the speaker, while tapping the shell edits the
                    // line text.
                    AddEditGesture(tag, () => EditDialogueCharacter(did));
                }
            }
            // The returned rows include the nametag row, so the next line starts below the tag.
            return rows;
        }

        // ---- insertion gaps + caret ----------------------------------------

        private void AddInsertionAffordance(RectTransform page, Bubble bubble, Element upstream,
            Element downstream, int row, bool inBranch = false)
        {
            // The gap is a thin 4-pixel bar, centred horizontally and placed 28 pixels below the
            // top of its row.
            var go = new GameObject("InsertGap");
            go.transform.SetParent(page, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(CARET_WIDTH_PX, 4f);
            rt.anchoredPosition = new Vector2(0f, -(row * 60f) - 28f);
            var img = go.AddComponent<Image>();
            img.color = Palette.WithAlpha(Palette.Dialogue.Highlight, 0.22f);
            img.raycastTarget = true;
            // Negative padding enlarges the hit area by 40 pixels on every side, so the 4-pixel
            // bar has an 84-pixel-tall tap zone.
            img.raycastPadding = new Vector4(-40f, -40f, -40f, -40f);
            // After a rebuild, the gap matching the stored caret is bloomed again, so the caret
            // survives BuildFilmstrip.
            if (_activeCaret.HasValue && SameGap(_activeCaret.Value, bubble, upstream, downstream))
                BloomCaret(img, rt);
            // The caret describing this gap is built once and captured by the click.
            var caret = new Caret { Bubble = bubble, Upstream = upstream, Downstream = downstream, InBranch = inBranch };
            AddClick(go, () => ActivateCaret(caret, img, rt));
        }

        private static bool SameGap(Caret c, Bubble bubble, Element upstream, Element downstream)
        {
            // Gaps match on the bubble's synthetic sheet id and the ids of both neighbours; a
            // missing neighbour matches only another missing neighbour.
            return c.Bubble.syntheticSheetId == bubble.syntheticSheetId
                && c.Upstream?.id == upstream?.id
                && c.Downstream?.id == downstream?.id;
        }

        private void ActivateCaret(Caret caret, Image img, RectTransform rt)
        {
            // Tapping a gap does nothing while an element is being edited inline.
            if (_editingElementId != null) return;
            // When an element type is armed, the tap places it at this gap at once. The arm is
            // cleared and the caret stored before OnChooseOption runs, so the choice fires once
            // and sees this gap.
            if (_armedType.HasValue)
            {
                var type = _armedType.Value;
                _armedType = null;
                _activeCaret = caret;
                OnChooseOption(type);
                return;
            }
            // Otherwise the previous caret is demoted and the menu hidden before the new caret
            // blooms.
            DemoteActiveCaret();
            HideWhatsNextMenu();
            _activeCaret = caret;
            BloomCaret(img, rt);
        }

        // ---- pending speculative placement ---------------------------------

        /// <summary>The fork CUTOUT: cancels any pending placement, creates a
        /// pending choice case and shows the placement overlay.</summary>
        private void CreateForkCutout()
        {
            var registry = StoryRegistry.Instance;
            // A registry and a render bubble are both needed to make the cutout.
            if (registry == null || _renderBubble == null) return;
            // Any earlier pending placement is cancelled, with a rebuild, before a new one is
            // made.
            CancelPendingPlacement(rebuild: true);
            // The choice case is created at the origin with null arguments, and its placement is
            // left to the overlay.
            var def = registry.CreateElementAt(ElementType.ChoiceCase,
                Vector2.zero, null, null);
            // If creation returns null, no pending id is set and no overlay is shown.
            if (def != null)
            {
                _pendingPlacementId = def.id;
                UpdatePlacementOverlay();
            }
        }

        /// <summary>Pipeline hook to create a fork through the quiz.</summary>
        public void DriveCreateForkViaQuiz() => CreateForkViaQuiz();

        /// <summary>Pipeline-only: drop the armed pending element at the
        /// page centre.</summary>
        public void DriveDropPending()
        {
            // A render bubble, a stage and an armed pending id are all needed before anything is
            // dropped.
            if (_renderBubble == null || _pageStage == null || string.IsNullOrEmpty(_pendingPlacementId))
            { Debug.LogWarning("[WriterView] DriveDropPending: nothing armed"); return; }
            // The stage's centre goes from local to world coordinates, then to screen coordinates
            // with a null camera, which maps world x and y straight to screen as on an overlay
            // canvas.
            Vector3 wc = _pageStage.TransformPoint(_pageStage.rect.center);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, wc);
            PlacePendingAt(_renderBubble, _pageStage, screen, requireInBounds: true);
            Debug.Log("[WriterView] DriveDropPending: placed at page centre");
        }

        // ---- drive wrappers (pipeline-only triggers; identical paths) -----

        /// <summary>Add another condition to a case (the "add a condition"
        /// row) - same ElementCreator path as the in-world button.</summary>
        public void DriveAddCondition(string caseId) => AddConditionViaQuiz(caseId);

        /// <summary>Edit one existing condition row - the same ElementCreator
        /// path as the in-world tap.</summary>
        public void DriveEditCondition(string caseId, string conditionId) =>
            EditConditionViaQuiz(caseId, conditionId);

        /// <summary>Flip a fork's condition-join truth (the All If / Any If
        /// key) - the same ElementCreator path the in-world flip takes.</summary>
        public void DriveFlipMatch(string caseId) => FlipCaseMatch(caseId);

        /// <summary>Pipeline-only: create the pending fork CUTOUT at the
        /// bubble AND place it at the page centre.</summary>
        public void DriveSpawnFork()
        {
            if (_renderBubble == null || _pageStage == null)
            { Debug.LogWarning("[WriterView] DriveSpawnFork: no render bubble/stage"); return; }
            // CreateForkCutout can return without creating anything, so the pending id is checked
            // afterwards.
            CreateForkCutout();
            if (string.IsNullOrEmpty(_pendingPlacementId))
            { Debug.LogWarning("[WriterView] DriveSpawnFork: no pending case"); return; }
            Vector3 wc = _pageStage.TransformPoint(_pageStage.rect.center);
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, wc);
            PlacePendingAt(_renderBubble, _pageStage, screen, requireInBounds: true);
            Debug.Log("[WriterView] DriveSpawnFork: placed a fork case at page centre");
        }

        /// <summary>Pipeline-only: drag the first deck the view holds by
        /// dTopPx of writer offset through SetWriterPos, rebuild, and report
        /// the fork's case count before and after.</summary>
        public void DriveDragFork(float dTopPx)
        {
            // Only the first deck whose element and anchor both resolve is dragged, after which
            // the method returns.
            foreach (var kv in _deckCards)
            {
                var e = StoryRegistry.Instance?.GetElement(kv.Key);
                if (e == null) continue;
                var a = DeckAnchor(e);
                if (a == null) continue;
                // The fork's case count is its number of outgoing connections.
                int before = e.outgoingConnections != null ? e.outgoingConnections.Count : 0;
                // The anchor's pageLoc is in rows, so multiplying by 60 gives the current top in
                // pixels before the offset is added.
                float topPx = a.pageLoc * 60f;
                SetWriterPos(e.id, a.writerX, topPx + dTopPx, true);
                BuildFilmstrip(); // the deck collapse the live drag does per move
                var aft = StoryRegistry.Instance?.GetElement(e.id);
                // The count reads -1 when the element can no longer be found after the rebuild.
                int after = aft != null && aft.outgoingConnections != null ? aft.outgoingConnections.Count : -1;
                Debug.Log($"[WriterView] DriveDragFork {e.id} by {dTopPx}px: cases {before} -> {after} (decks now {_deckCards.Count})");
                return;
            }
            Debug.LogWarning("[WriterView] DriveDragFork: no deck");
        }

        /// <summary>Pipeline-only: drag any rider piece by dTopPx of writer
        /// offset through SetWriterPos. Reports the before/after position of
        /// every rider on the element's sheet.</summary>
        public void DriveDragUnit(string id, float dTopPx)
        {
            var reg = StoryRegistry.Instance;
            var e = reg?.GetElement(id);
            if (e == null) { Debug.LogWarning($"[WriterView] DriveDragUnit: no element {id}"); return; }
            var before = new System.Text.StringBuilder();
            // Rider positions on the same sheet are recorded before and after the move, which
            // shows any pieces the drag pushes along.
            foreach (var r in reg.GetAllElements())
                if (r != null && r.sheetId == e.sheetId && r.IsRider)
                    before.Append($" {r.id}@{r.position.x:0.##}");
            // The new top is pageLoc × 60 plus dTopPx, with writerX unchanged; for example,
            // pageLoc 3 and dTopPx 30 give 210.
            SetWriterPos(id, e.writerX, e.pageLoc * 60f + dTopPx, true);
            var after = new System.Text.StringBuilder();
            foreach (var r in reg.GetAllElements())
                if (r != null && r.sheetId == e.sheetId && r.IsRider)
                    after.Append($" {r.id}@{r.position.x:0.##}");
            var aft = reg.GetElement(id);
            // Reports the element's flow position after the move, along with the before and after
            // rider lists.
            Debug.Log($"[WriterView] DriveDragUnit {id} by {dTopPx}px -> flow {aft?.position.x:0.##}" +
                      $"\n  pictures before:{before}\n  pictures after: {after}");
        }
    }
}
