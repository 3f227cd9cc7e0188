/*
 * Builds one blackboard card per sheet. ComposeSheetBlocks turns the sheet's elements and exits
 * into an ordered list of text and exit blocks, interleaving fork groups (AppendForkBlocks) with
 * stem prose (AppendProse). DrawSheetCard creates TextMeshPro objects for those blocks, measures
 * them, tucks short exit rows onto the line above, stacks the rest from the top down, and sizes
 * the card to fit. It records per-sheet layout results (fill, prose runs, case and ending bands,
 * exit rows, body height, tag width, delete label) in shared dictionaries keyed by sheet id.
 * CreateExitRow, AddNameTag and AddRoundedArrow build the smaller pieces.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    /// <summary>
    /// The blackboard view. A story flows left to right; cards are the sheets you turn.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        // ---------- blackboard composition ----------
        // There are no per-condition mini-cards: fork cards nest case branches, and an Ending is a
        // line of text at the tail of the branch it lies on.

        private void DrawSheetCard(SheetNode n, bool isCurrent, bool ghost = false)
        {
            // The steps run in a fixed order. Blocks are created and measured, then tucking is
            // decided, then the body height is summed, then blocks are placed. Placement starts
            // from bodyH * 0.5, so heights must be final before any block is positioned.
            Color ink = Palette.Blackboard.Ink;
            var cardGo = new GameObject("BlackboardCard_" + n.sheetId);
            cardGo.transform.SetParent(_blackboardContent, false);
            RectTransform card = cardGo.AddComponent<RectTransform>();
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0.5f, 0.5f);
            card.anchoredPosition = n.blackboardPos;

            // The current card gets a lighter fill (alpha 0.18 against 0.34) and a thicker outline
            // (about 6.3 against 3). The fill and its starting colour are kept by sheet id.
            Image fill = NewInkImage(card, "Body", Palette.WithAlpha(Palette.TrueBlack, isCurrent ? 0.18f : 0.34f));
            RectTransform fillRT = fill.rectTransform;
            fillRT.anchorMin = Vector2.zero;
            fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = Vector2.zero;
            fillRT.offsetMax = Vector2.zero;
            _blackboardCardFill[n.sheetId] = fill;
            _blackboardCardFillBase[n.sheetId] = fill.color;
            AddInkRectOutline(card, isCurrent ? 6.2999997f : 3f, ink);

            // If there is no StoryRegistry the list is empty, and the card falls back to the 78
            // minimum height with only its name tag.
            List<BlackboardBlock> blocks = ComposeSheetBlocks(n, ink);
            // The wrap width matches the 212 row width used in CreateExitRow, so paragraphs and
            // exit rows cover the same horizontal span.
            float textW = 212f;
            TMP_FontAsset font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            foreach (BlackboardBlock block in blocks)
            {
                if (block is BlackboardTextBlock textBlock)
                {
                    var paraGo = new GameObject("Para");
                    paraGo.transform.SetParent(card, false);
                    RectTransform para = paraGo.AddComponent<RectTransform>();
                    para.anchorMin = para.anchorMax = new Vector2(0.5f, 0.5f);
                    para.pivot = new Vector2(0.5f, 1f);
                    TextMeshProUGUI tmp = paraGo.AddComponent<TextMeshProUGUI>();
                    if (font != null) tmp.font = font;
                    tmp.fontSize = 22f;
                    tmp.color = textBlock.ink;
                    tmp.richText = textBlock.rich;
                    tmp.alignment = TextAlignmentOptions.TopLeft;
                    tmp.enableWordWrapping = true;
                    tmp.raycastTarget = false;
                    tmp.text = textBlock.text;
                    textBlock.tmp = tmp;
                    // The height is measured at the wrap width with no height limit. It becomes
                    // both the block height and the rect height, so stacking uses the wrapped
                    // height.
                    textBlock.h = tmp.GetPreferredValues(textBlock.text, textW, 0f).y;
                    para.sizeDelta = new Vector2(textW, textBlock.h);
                    // Spans map character ranges to element ids. Only blocks that carry spans are
                    // kept as ProseRuns, so the beginning name and "The story continues..." are
                    // not recorded.
                    if (textBlock.spans != null && textBlock.spans.Count > 0)
                    {
                        if (!_blackboardProse.TryGetValue(n.sheetId, out List<ProseRun> runs))
                            _blackboardProse[n.sheetId] = runs = new List<ProseRun>();
                        runs.Add(new ProseRun { tmp = tmp, spans = textBlock.spans });
                    }
                }
                else if (block is BlackboardExitBlock exitBlock)
                {
                    (RectTransform rowRT, float rowW) = CreateExitRow(card, exitBlock.exit, ink);
                    // w is the label's one-line preferred width, not the 212 row width; the tuck
                    // test below relies on this. For endings, h can exceed BLACKBOARD_EXIT_ROW_H
                    // because the row grows to fit wrapped text.
                    exitBlock.rt = rowRT;
                    exitBlock.w = rowW;
                    exitBlock.h = exitBlock.rt.sizeDelta.y;
                }
            }

            // An exit row that fits after the last line of the paragraph above it is tucked onto that line.
            var tucked = new HashSet<BlackboardBlock>();
            // The loop starts at 1 because a tucked exit needs a text block right before it. That
            // text must not be marked noTuck and must already have its TextMeshPro object.
            for (int i = 1; i < blocks.Count; i++)
            {
                if (!(blocks[i] is BlackboardExitBlock exitBlock)) continue;
                if (!(blocks[i - 1] is BlackboardTextBlock prev) || prev.noTuck || prev.tmp == null) continue;
                // Forcing the mesh update fills textInfo for the text just assigned, so lineCount
                // and lineInfo reflect the real wrapped lines.
                prev.tmp.ForceMeshUpdate(false, false);
                TMP_TextInfo info = prev.tmp.textInfo;
                // For example, if the last line is 120 long and the exit text is 60, the row is
                // tucked when DEBUG_LINE_PX is at most 32, since 120 + 60 + 32 = 212.
                if (info.lineCount > 0 && info.lineInfo[info.lineCount - 1].length + exitBlock.w + DEBUG_LINE_PX <= textW)
                    tucked.Add(blocks[i]);
            }

            // The body height starts at 46 of padding and adds each untucked block's gap and
            // height; tucked blocks add nothing. For example, text of height 30 followed by a case
            // line of height 60 (gap 12) gives 46 + 30 + 12 + 60 = 148.
            float bodyH = 46f;
            for (int i = 0; i < blocks.Count; i++)
            {
                if (tucked.Contains(blocks[i])) continue;
                if (i > 0) bodyH += BlockGap(blocks, i);
                bodyH += blocks[i].h;
            }
            // A card never falls below 78 high, even with no blocks.
            bodyH = Mathf.Max(bodyH, 78f);
            card.sizeDelta = new Vector2(BLACKBOARD_CARD_W, bodyH);

            var caseBands = new List<(float, float, string)>();
            var endingBands = new List<(float, float, string)>();
            // The card's pivot is at its centre, so its top edge is at bodyH / 2. The first block
            // starts 34 below that edge, and text paragraphs pivot at their top.
            float cursor = bodyH * 0.5f - 34f;
            float lastBottom = cursor;
            for (int i = 0; i < blocks.Count; i++)
            {
                BlackboardBlock block = blocks[i];
                bool isTucked = tucked.Contains(block);
                // A tucked block gets top = lastBottom + h, so its bottom sits on the bottom of
                // the paragraph above it, on that paragraph's last line. Untucked blocks after the
                // first drop by the same BlockGap that was counted in the height sum.
                float top = isTucked ? lastBottom + block.h : i > 0 ? cursor - BlockGap(blocks, i) : cursor;
                float bottom = top - block.h;
                if (block is BlackboardTextBlock textBlock && textBlock.tmp != null)
                {
                    textBlock.tmp.rectTransform.anchoredPosition = new Vector2(0f, top);
                }
                else if (block is BlackboardExitBlock exitBlock)
                {
                    // Exit rows pivot on their right edge. An x of half their width therefore puts
                    // them at -106..+106, the same span as the centred 212-wide paragraphs.
                    float midY = top - block.h * 0.5f;
                    if (exitBlock.rt != null)
                        exitBlock.rt.anchoredPosition = new Vector2(exitBlock.rt.sizeDelta.x * 0.5f, midY);
                    if (exitBlock.exit.kind == SheetExitKind.Turn)
                    {
                        // Only miriro exits record a row y and a row transform; endings record
                        // a vertical band, and only when they name an element.
                        _blackboardExitRowY[ExitRowKey(n, exitBlock.exit)] = midY;
                        _blackboardExitRow[ZoneKeyFor(exitBlock.exit, n)] = exitBlock.rt;
                    }
                    else if (exitBlock.exit.kind == SheetExitKind.Ending && !string.IsNullOrEmpty(exitBlock.exit.elementId))
                    {
                        // A tucked ending still records its band; its band matches the last line
                        // of the paragraph it shares.
                        endingBands.Add((top, bottom, exitBlock.exit.elementId));
                    }
                }
                // Consecutive blocks with the same caseId merge into one band. The band keeps the
                // first top and the lowest bottom. A case line followed by its exit becomes a
                // single band; Min matters because a tucked exit's bottom equals the line above.
                if (block.caseId != null)
                {
                    int last = caseBands.Count - 1;
                    if (caseBands.Count > 0 && caseBands[last].Item3 == block.caseId)
                        caseBands[last] = (caseBands[last].Item1, Mathf.Min(bottom, caseBands[last].Item2), block.caseId);
                    else
                        caseBands.Add((top, bottom, block.caseId));
                }
                // Tucked blocks do not move the cursor, so the next block is placed below the
                // paragraph the exit was tucked onto.
                if (!isTucked)
                {
                    cursor = bottom;
                    lastBottom = bottom;
                }
            }
            // These per-sheet entries replace any earlier ones stored for the same sheet id.
            _blackboardCaseBands[n.sheetId] = caseBands;
            _blackboardEndingBands[n.sheetId] = endingBands;
            _blackboardCardBodyH[n.sheetId] = bodyH;
            // The name tag is centred on the card's top edge, and its clamped width is stored.
            _blackboardTagW[n.sheetId] = AddNameTag(card, BlackboardCardLabel(n), bodyH * 0.5f);

            // The delete label is added only for sheet ids in _blackboardDismissible. Its
            // raycastTarget is off, so the label itself takes no clicks; its rect is stored by
            // sheet id.
            if (_blackboardDismissible.Contains(n.sheetId))
            {
                var deleteGo = new GameObject("DismissDelete");
                deleteGo.transform.SetParent(card, false);
                RectTransform deleteRT = deleteGo.AddComponent<RectTransform>();
                deleteRT.anchorMin = deleteRT.anchorMax = new Vector2(0.5f, 0.5f);
                deleteRT.pivot = new Vector2(0.5f, 0.5f);
                deleteRT.sizeDelta = new Vector2(DELETE_W, 30f);
                deleteRT.anchoredPosition = DeleteOffset(bodyH);
                TextMeshProUGUI label = deleteGo.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset titleFont = FontConfig.GetWriterFont(WriterFontRole.Title);
                if (titleFont != null) label.font = titleFont;
                label.text = "delete";
                label.fontSize = 22f;
                label.color = Palette.ManagerSkin.Delete;
                label.alignment = TextAlignmentOptions.Right;
                label.raycastTarget = false;
                _blackboardDeleteRT[n.sheetId] = deleteRT;
            }
            _blackboardCardRT[n.sheetId] = card;
        }

        private static string BlackboardCardLabel(SheetNode n)
        {
            return SheetTitleText(n.sheetId);
        }

        /// <summary>
        /// A block normally has a gap of 5 before it, or 12 when halfGapBefore is set (case lines).
        /// Text with breakBefore adds 26 more, so the "The story continues..." line, which has only
        /// breakBefore, gets 5 + 26 = 31.
        /// </summary>
        private static float BlockGap(List<BlackboardBlock> blocks, int i)
        {
            float gap = blocks[i].halfGapBefore ? 12f : 5f;
            if (blocks[i] is BlackboardTextBlock textBlock && textBlock.breakBefore)
                gap += 26f;
            return gap;
        }

        /// <summary>
        /// Blocks come out in this order: the beginning name (beginning sheets only), then stem
        /// prose with fork groups interleaved, then the sheet's basic exits.
        /// </summary>
        private List<BlackboardBlock> ComposeSheetBlocks(SheetNode n, Color ink)
        {
            var blocks = new List<BlackboardBlock>();
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return blocks;

            if (n.isBeginning)
            {
                string beginningName = BankManager.Instance?.Beginnings?.Get(n.rootId)?.name;
                if (!string.IsNullOrWhiteSpace(beginningName))
                    blocks.Add(new BlackboardTextBlock { text = beginningName.Trim(), ink = Palette.Beginning.Standard });
            }

            // Only the first non-basic exit for each branchCaseId is kept; later exits for the
            // same case are ignored.
            var exitByCase = new Dictionary<string, SheetExit>();
            foreach (SheetExit exit in n.exits)
            {
                if (!exit.isBasic && !string.IsNullOrEmpty(exit.branchCaseId) && !exitByCase.ContainsKey(exit.branchCaseId))
                    exitByCase[exit.branchCaseId] = exit;
            }

            // The first bubble whose syntheticSheetId matches supplies the elements. With no
            // match, the card shows only the beginning name and basic exits.
            Bubble bubble = null;
            if (BubbleManager.Instance != null)
            {
                foreach (Bubble candidate in BubbleManager.Instance.GetAllBubbles())
                {
                    if (candidate.syntheticSheetId == n.sheetId)
                    {
                        bubble = candidate;
                        break;
                    }
                }
            }

            var stem = new List<Element>();
            var forks = new List<Element>();
            var byBranch = new Dictionary<string, List<Element>>();
            if (bubble != null)
            {
                foreach (string elementId in bubble.elementIds)
                {
                    Element el = registry.GetElement(elementId);
                    // Missing, case and parked elements are dropped. Branched elements are grouped
                    // by branchId, which AppendForkBlocks looks up by case id.
                    if (el == null || el.IsCase || el.parked) continue;
                    if (el.IsFork)
                    {
                        forks.Add(el);
                    }
                    else if (string.IsNullOrEmpty(el.branchId))
                    {
                        stem.Add(el);
                    }
                    else
                    {
                        if (!byBranch.TryGetValue(el.branchId, out List<Element> branch))
                            byBranch[el.branchId] = branch = new List<Element>();
                        branch.Add(el);
                    }
                }
            }
            // The merge below walks forks in this sorted order and stops at the first fork whose x
            // exceeds the current stem element. This order therefore has to agree with position.x.
            stem.Sort(CompareByFlow);
            forks.Sort(CompareByFlow);
            foreach (List<Element> branch in byBranch.Values)
                branch.Sort(CompareByFlow);

            var sb = new StringBuilder();
            var baseSpans = new List<(string, int, int)>();
            string lastSpeaker = null;
            // One unreachable basic exit is enough to set stemReaches to false, which drops the
            // "The story continues..." line after every fork.
            bool stemReaches = true;
            foreach (SheetExit exit in n.exits)
            {
                if (exit.isBasic && !exit.reachable)
                {
                    stemReaches = false;
                    break;
                }
            }
            int forkIndex = 0;

            // Closes the current stem paragraph as its own block. The span list is copied because
            // baseSpans is cleared and reused.
            void FlushBase()
            {
                if (sb.Length == 0) return;
                blocks.Add(new BlackboardTextBlock
                {
                    text = sb.ToString(),
                    ink = ink,
                    spans = new List<(string, int, int)>(baseSpans)
                });
                sb.Clear();
                baseSpans.Clear();
            }

            // Emits every fork at or left of flow before the stem text at that x. For example,
            // stem elements at x 1 and 4 with a fork at x 3 give prose(1), fork, prose(4); a fork
            // at exactly 4 would come before prose(4). lastSpeaker is reset so dialogue after a
            // fork never starts with a speaker-change newline.
            void EmitForksThrough(float flow)
            {
                while (forkIndex < forks.Count && forks[forkIndex].position.x <= flow)
                {
                    FlushBase();
                    lastSpeaker = null;
                    AppendForkBlocks(blocks, forks[forkIndex++], exitByCase, byBranch, ink, stemReaches);
                }
            }

            foreach (Element el in stem)
            {
                EmitForksThrough(el.position.x);
                int start = sb.Length;
                // A span is recorded only if the element wrote something. Its start includes the
                // separator (space or newline) written in front of the text.
                AppendProse(el, sb, ref lastSpeaker, baseSpans);
                if (sb.Length > start)
                    baseSpans.Add((el.id, start, sb.Length));
            }
            // Forks to the right of the last stem element go after all stem prose.
            EmitForksThrough(float.MaxValue);
            FlushBase();

            // Non-basic exits appear under their case inside fork groups. Basic exits that are
            // reachable, not suspended, and of kind Ending or Turn are appended here, after all
            // forks.
            foreach (SheetExit exit in n.exits)
            {
                if (exit.isBasic && exit.reachable && !exit.suspended &&
                    (exit.kind == SheetExitKind.Ending || exit.kind == SheetExitKind.Turn))
                    blocks.Add(new BlackboardExitBlock { exit = exit });
            }
            return blocks;
        }

        private void AppendForkBlocks(List<BlackboardBlock> blocks, Element fork, Dictionary<string, SheetExit> exitByCase,
            Dictionary<string, List<Element>> byBranch, Color ink, bool stemReaches)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            Color forkInk = ForkInk(fork);
            // The question's span is at least one character long, so an empty question still maps
            // to the fork id.
            string question = (registry.GetLocalizedText(fork.id) ?? "").Trim();
            blocks.Add(new BlackboardTextBlock
            {
                text = question,
                ink = forkInk,
                spans = new List<(string, int, int)> { (fork.id, 0, Mathf.Max(1, question.Length)) }
            });
            // The fork colour as RGBA hex for the rich-text color tag on each case head.
            string forkHex = ColorUtility.ToHtmlStringRGBA(forkInk);
            int caseNumber = 0;
            foreach (string caseId in fork.outgoingConnections)
            {
                if (registry.GetElement(caseId) == null) continue;
                // Cases whose element is missing are skipped, as are empty cases with no branch
                // prose. caseNumber counts only the cases shown, so numbering stays 1, 2, 3 with
                // no gaps.
                if (ForkComputer.IsCaseEmpty(caseId) && !byBranch.ContainsKey(caseId)) continue;
                caseNumber++;
                string caseLabel = SheetGraph.CaseLabel(registry, caseId);
                // Blank labels become an ellipsis, so the last-character check below always has a
                // character to read.
                caseLabel = string.IsNullOrWhiteSpace(caseLabel) ? "…" : caseLabel.Trim();
                // A period is added unless the label already ends in . ! ? … " or '. For example,
                // "Go left" becomes "Go left." while "Why?" stays as it is.
                if (".!?…\"'".IndexOf(caseLabel[caseLabel.Length - 1]) < 0)
                    caseLabel += ".";

                var prose = new StringBuilder();
                var proseSpans = new List<(string, int, int)>();
                string lastSpeaker = null;
                if (byBranch.TryGetValue(caseId, out List<Element> branch))
                {
                    foreach (Element el in branch)
                    {
                        int start = prose.Length;
                        AppendProse(el, prose, ref lastSpeaker, proseSpans);
                        if (prose.Length > start)
                            proseSpans.Add((el.id, start, prose.Length));
                    }
                }
                string body = prose.ToString();
                // The noparse tags stop label text from being read as markup. The case span covers
                // the whole head, tags included. Body spans are shifted by the prefix length: a
                // prose span (id, 0, 12) becomes (id, H + 10, H + 22), where H is the head length
                // and 10 is the length of " <noparse>".
                string head = string.Format("<color=#{0}><noparse>{1}. {2}</noparse></color>", forkHex, caseNumber, caseLabel);
                string prefix = head + (body.Length > 0 ? " <noparse>" : "");
                var spans = new List<(string, int, int)> { (caseId, 0, head.Length) };
                foreach ((string, int, int) run in proseSpans)
                    spans.Add((run.Item1, run.Item2 + prefix.Length, run.Item3 + prefix.Length));
                blocks.Add(new BlackboardTextBlock
                {
                    text = prefix + (body.Length > 0 ? body + "</noparse>" : ""),
                    ink = ink,
                    rich = true,
                    caseId = caseId,
                    halfGapBefore = true,
                    spans = spans
                });
                // The case's exit follows straight after its case line and carries the same
                // caseId, so the two merge into one case band in DrawSheetCard.
                if (exitByCase.TryGetValue(caseId, out SheetExit exit) && !exit.suspended &&
                    (exit.kind == SheetExitKind.Ending || exit.kind == SheetExitKind.Turn))
                    blocks.Add(new BlackboardExitBlock { exit = exit, caseId = caseId });
            }
            // The closing line uses the fork's ink, is never tucked under, and takes the larger
            // breakBefore gap.
            if (stemReaches)
                blocks.Add(new BlackboardTextBlock { text = "The story continues...", ink = forkInk, noTuck = true, breakBefore = true });
        }

        /// <summary>
        /// Risk and Evaluate forks have their own inks; every other fork type uses the choice ink.
        /// </summary>
        private static Color ForkInk(Element fork)
        {
            switch (fork.elementType)
            {
                case ElementType.Risk:
                    return Palette.Blackboard.RiskInk;
                case ElementType.Evaluate:
                    return Palette.Blackboard.EvaluateInk;
                default:
                    return Palette.Blackboard.ChoiceInk;
            }
        }

        /// <summary>
        /// Descriptions become plain runs, dialogue becomes a quoted line with an optional speaker
        /// tag, and actions become bracketed sentences. Other element types add nothing, so the
        /// caller records no span for them.
        /// </summary>
        private void AppendProse(Element el, StringBuilder sb, ref string lastSpeaker, List<(string, int, int)> spans = null)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            switch (el.elementType)
            {
                case ElementType.Description:
                {
                    string text = registry.GetLocalizedText(el.id);
                    if (!string.IsNullOrWhiteSpace(text))
                        AppendRun(sb, text.Trim());
                    return;
                }
                case ElementType.Dialogue:
                {
                    string line = registry.GetLocalizedText(el.id);
                    if (string.IsNullOrWhiteSpace(line)) return;
                    string speaker = registry.GetLanguageBankForElement(el.id)?.character ?? "";
                    // A newline separates dialogue only when the speaker is named, a previous
                    // tagged speaker exists, and the two differ; otherwise a space is used.
                    // Untagged lines never set lastSpeaker.
                    if (sb.Length > 0)
                        sb.Append(!string.IsNullOrEmpty(speaker) && lastSpeaker != null && speaker != lastSpeaker ? '\n' : ' ');
                    sb.Append('"').Append(line.Trim()).Append('"');
                    if (string.IsNullOrEmpty(speaker)) return;
                    // The parity of the id's character sum picks the tag order, so it varies but stays put per line.
                    int idSum = 0;
                    // For example, id "aa" sums to 194, which is even, giving "says" followed by
                    // the speaker. Id "ab" sums to 195, which is odd, giving the speaker followed
                    // by "says".
                    foreach (char ch in el.id)
                        idSum += ch;
                    // Dialogue whose bank entry has bubble_type "thought" reads "thinks"; all
                    // other dialogue reads "says".
                    string verb = BankManager.Instance?.Dialogues?.Get(el.id)?.bubble_type == "thought" ? "thinks" : "says";
                    int tagStart = sb.Length;
                    sb.Append(' ').Append((idSum & 1) == 0 ? verb + " " + speaker : speaker + " " + verb).Append('.');
                    // The tag gets its own span under a SPEAKER_SPAN-prefixed id. It runs from the
                    // leading space to the period and overlaps the element span the caller adds.
                    spans?.Add((SPEAKER_SPAN + el.id, tagStart, sb.Length));
                    lastSpeaker = speaker;
                    return;
                }
                case ElementType.Action:
                {
                    ActionData action = BankManager.Instance?.Actions?.Get(el.id);
                    // An announced action with a non-empty announcement shows that announcement
                    // trimmed. Otherwise the built sentence is lowercased. Either way it is
                    // wrapped in square brackets.
                    string sentence = action != null && action.announced && !string.IsNullOrEmpty(action.announcement)
                        ? action.announcement.Trim()
                        : MiroRo.Grid.CardManager.BuildActionSentence(el).ToLowerInvariant();
                    AppendRun(sb, "[" + sentence + "]");
                    return;
                }
                default:
                    return;
            }
        }

        private static void AppendRun(StringBuilder sb, string run)
        {
            // Runs are separated by a single space, with no space before the first run.
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(run);
        }

        /// <summary>
        /// Builds a right-aligned, right-pivoted row 212 wide and BLACKBOARD_EXIT_ROW_H high. It
        /// returns the label's preferred width, not the row width. Turn rows read MIRIRO and do not
        /// wrap; ending rows are italic, wrap, and may grow taller.
        /// </summary>
        private (RectTransform, float) CreateExitRow(RectTransform parent, SheetExit ex, Color ink)
        {
            bool isEnding = ex.kind == SheetExitKind.Ending;
            var rowGo = new GameObject(isEnding ? "TheEnd" : "MiriRoRow");
            rowGo.transform.SetParent(parent, false);
            RectTransform row = rowGo.AddComponent<RectTransform>();
            row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
            row.pivot = new Vector2(1f, 0.5f);
            row.sizeDelta = new Vector2(212f, BLACKBOARD_EXIT_ROW_H);
            TextMeshProUGUI label = rowGo.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) label.font = font;
            label.text = isEnding ? EndingRowText(ex.elementId) : "MIRIRO";
            label.fontSize = 22f;
            if (isEnding) label.fontStyle = FontStyles.Italic;
            label.color = ink;
            label.alignment = TextAlignmentOptions.Right;
            label.raycastTarget = false;
            label.enableWordWrapping = isEnding;
            // The width is measured without a width limit, so it is the text's one-line width that
            // the tuck test compares against the space left on a line.
            float textWidth = label.GetPreferredValues(label.text).x;
            if (isEnding)
            {
                float width = row.sizeDelta.x;
                // An ending row takes its wrapped height at the row width, but never less than the
                // standard row height.
                float height = Mathf.Max(BLACKBOARD_EXIT_ROW_H, label.GetPreferredValues(label.text, width, 0f).y);
                row.sizeDelta = new Vector2(width, height);
            }
            return (row, textWidth);
        }

        private static string EndingRowText(string eocElementId)
        {
            // A named ending fills a translated "Ending: {0}" format with its name; an unnamed one
            // shows a translated prompt instead.
            string endingName = BankManager.Instance?.Eocs?.Get(eocElementId)?.name;
            if (!string.IsNullOrWhiteSpace(endingName))
                return string.Format(Loc.T("Ending: {0}", null), endingName.Trim());
            return Loc.T("Name this ending", null);
        }

        private float AddNameTag(RectTransform parent, string name, float topY)
        {
            var tagGo = new GameObject("NameTag");
            tagGo.transform.SetParent(parent, false);
            RectTransform tag = tagGo.AddComponent<RectTransform>();
            tag.anchorMin = tag.anchorMax = new Vector2(0.5f, 0.5f);
            tag.pivot = new Vector2(0.5f, 0.5f);
            tag.sizeDelta = new Vector2(196.8f, 44f);
            tag.anchoredPosition = new Vector2(0f, topY);

            RectTransform fillRT = NewSolidImage(tag, "TagFill", Palette.Sheet.Standard).rectTransform;
            fillRT.anchorMin = Vector2.zero;
            fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = Vector2.zero;
            fillRT.offsetMax = Vector2.zero;
            AddSolidRectOutline(tag, 3f, Palette.OffBlack);

            var textGo = new GameObject("TagText");
            textGo.transform.SetParent(tag, false);
            RectTransform textRT = textGo.AddComponent<RectTransform>();
            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.offsetMin = new Vector2(6f, 0f);
            textRT.offsetMax = new Vector2(-6f, 0f);
            TextMeshProUGUI label = textGo.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = FontConfig.GetTMPFontAsset();
            if (font != null) label.font = font;
            label.text = name;
            label.fontSize = 20f;
            label.fontStyle = FontStyles.Bold;
            label.color = Palette.OffBlack;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.raycastTarget = false;

            float padding = 18f;
            // The tag is the text width plus 18, clamped to 132..244.8. An over-wide name also
            // shrinks the font in proportion, down to 13. For example, wanted 300 gives width
            // 244.8 and font 20 × 226.8 / 282 ≈ 16.1; anything still too long is cut with an
            // ellipsis.
            float wanted = label.GetPreferredValues(name).x + padding;
            float width = Mathf.Clamp(wanted, 132f, 244.79999f);
            if (wanted > width)
                label.fontSize = Mathf.Max(13f, 20f * (width - padding) / (wanted - padding));
            tag.sizeDelta = new Vector2(width, 44f);
            return width;
        }

        private RectTransform AddRoundedArrow(RectTransform parent, Vector2 from, Vector2 to, Color ink, float thickness)
        {
            // Each pair of neighbouring curve points becomes one ink segment. Fewer than two
            // points draws nothing and returns null.
            List<Vector2> points = MiroRo.Grid.MeshBuilder.ConnectorCurve(from, to, GRID_COLS, 0.3f);
            for (int i = 0; i < points.Count - 1; i++)
                AddInkLine(parent, points[i], points[i + 1], thickness, ink);
            if (points.Count < 2) return null;

            Vector2 tip = points[points.Count - 1];
            // back points from the tip toward the previous point. The two head strokes are back
            // rotated both ways by the same angle and scaled to BLACKBOARD_ARROW_HEAD, drawn from
            // a zero-size rect placed at the tip.
            Vector2 back = (points[points.Count - 2] - tip).normalized;
            var headGo = new GameObject("ArrowHead");
            headGo.transform.SetParent(parent, false);
            RectTransform head = headGo.AddComponent<RectTransform>();
            head.anchorMin = head.anchorMax = new Vector2(0.5f, 0.5f);
            head.pivot = new Vector2(0.5f, 0.5f);
            head.sizeDelta = Vector2.zero;
            head.anchoredPosition = tip;
            AddInkLine(head, Vector2.zero, Rotate(back, 0.4537856f) * BLACKBOARD_ARROW_HEAD, thickness, ink);
            AddInkLine(head, Vector2.zero, Rotate(back, -0.4537856f) * BLACKBOARD_ARROW_HEAD, thickness, ink);
            return head;
        }
    }
}
