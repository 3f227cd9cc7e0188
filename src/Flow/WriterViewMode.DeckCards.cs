/*
 * Builds the stacked index cards that show a fork's cases in the writer view, and changes how each
 * case's branch ends. AddDeckCard makes one card: a root with a shadow, and a "Flipper" that holds
 * a BackFace and a FrontFace. It fills the front with the case title, corner tags and an ending
 * row, then SetCardFacing turns the flipper so only one face is active. The ending row's pieces
 * call SetCaseLeaf, which switches a branch between continuing, ending the chapter and turning to
 * a new page. It does this by creating, reviving, parking or removing the Turn and EndOfChapter
 * elements that StoryRegistry holds under the case's branchId, then rebuilds the filmstrip.
 * Clicking a tucked card advances the deck, with an animation when the cached card list matches
 * the fork's connection count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>
        /// Builds one card of a fork's deck and returns its root. The card is anchored by its
        /// top-left corner inside the deck. isFront decides whether the face is interactive and
        /// which side shows. beckon adds a hover scale to empty cards.
        /// </summary>
        private RectTransform AddDeckCard(Transform deck, Element fork, Element caseEl, int caseIndex, float x, float y, float cardW, float cardH, Color frontTint, bool isFront, bool beckon)
        {
            GameObject cardObj = new GameObject((isFront ? "FrontCard_" : "TuckedCard_") + caseIndex.ToString());
            cardObj.transform.SetParent(deck, false);
            RectTransform cardRT = cardObj.AddComponent<RectTransform>();
            cardRT.anchorMin = new Vector2(0f, 1f);
            cardRT.anchorMax = new Vector2(0f, 1f);
            cardRT.pivot = new Vector2(0f, 1f);
            cardRT.sizeDelta = new Vector2(cardW, cardH);
            // y counts downward from the deck's top edge, so it is negated. For example, x=30,
            // y=40 puts the card's top-left corner 30 right of and 40 below the deck's top-left
            // corner.
            cardRT.anchoredPosition = new Vector2(x, 0f - y);
            AddCardShadow(cardObj.transform, cardW, cardH);
            // The flipper fills the card and pivots at its centre, so a Y rotation flips the card
            // about its middle. SetCardFacing and FrontFaceOf find these children by the names
            // "Flipper", "FrontFace" and "BackFace", so renaming any of them breaks those lookups.
            GameObject flipperObj = new GameObject("Flipper");
            flipperObj.transform.SetParent(cardObj.transform, false);
            RectTransform flipperRT = flipperObj.AddComponent<RectTransform>();
            flipperRT.anchorMin = Vector2.zero;
            flipperRT.anchorMax = Vector2.one;
            flipperRT.offsetMin = Vector2.zero;
            flipperRT.offsetMax = Vector2.zero;
            flipperRT.pivot = new Vector2(0.5f, 0.5f);
            GameObject backObj = new GameObject("BackFace");
            backObj.transform.SetParent(flipperObj.transform, false);
            RectTransform backRT = backObj.AddComponent<RectTransform>();
            backRT.anchorMin = Vector2.zero;
            backRT.anchorMax = Vector2.one;
            backRT.offsetMin = Vector2.zero;
            backRT.offsetMax = Vector2.zero;
            Image backImage = backObj.AddComponent<Image>();
            Sprite indexCardBackSprite = IndexCardBackSprite;
            // Without a back sprite, the back face is a plain rectangle in the tint colour.
            if (indexCardBackSprite != null)
            {
                backImage.sprite = indexCardBackSprite;
                backImage.type = Image.Type.Simple;
            }
            backImage.color = frontTint;
            backImage.raycastTarget = false;
            GameObject frontObj = new GameObject("FrontFace");
            frontObj.transform.SetParent(flipperObj.transform, false);
            RectTransform frontRT = frontObj.AddComponent<RectTransform>();
            frontRT.anchorMin = Vector2.zero;
            frontRT.anchorMax = Vector2.one;
            frontRT.offsetMin = Vector2.zero;
            frontRT.offsetMax = Vector2.zero;
            RawImage cardFace = AddCroppedCardFace(frontObj.transform, cardH, frontTint, showPaperNub: true);
            // On the front card only, the right edge of the face's raycast area is inset by a
            // width proportional to cardW.
            if (isFront)
            {
                cardFace.raycastPadding = new Vector4(0f, 0f, cardW * 0.012290503f, 0f);
            }
            GameObject nameObj = new GameObject("CardName");
            nameObj.transform.SetParent(frontObj.transform, false);
            RectTransform nameRT = nameObj.AddComponent<RectTransform>();
            nameRT.anchorMin = new Vector2(0f, 1f);
            nameRT.anchorMax = new Vector2(1f, 1f);
            nameRT.pivot = new Vector2(0.5f, 1f);
            nameRT.sizeDelta = new Vector2(-20f, 60f);
            nameRT.anchoredPosition = new Vector2(0f, -8f);
            TextMeshProUGUI nameText = nameObj.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset writerFont = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (writerFont != null)
            {
                nameText.font = writerFont;
            }
            // Condition lists are fetched only for Evaluate forks, and only when both the fork and
            // the case exist. Every other card gets null here.
            List<EvaluateConditionData> branches = (fork != null && caseEl != null && fork.elementType == ElementType.Evaluate) ? ForkComputer.ConditionsOf(caseEl.id) : null;
            bool hasHeaderRow = branches != null && branches.Count >= 2;
            string text = hasHeaderRow ? EvaluateHeaderText(caseEl.id, branches) : ((fork != null && caseEl != null) ? ForkContents(fork.elementType, caseEl) : null);
            bool isEmpty = string.IsNullOrEmpty(text);
            // This is also true for an Evaluate case with fewer than two conditions whose
            // ForkContents text is not empty. Such a card gets the fitted paragraph layout without
            // a header row.
            bool isBranchHeader = branches != null && !isEmpty;
            // An empty case shows a prompt in place of a title. With no fork, the prompt defaults
            // to the Evaluate wording.
            nameText.text = (isEmpty ? EmptyCasePrompt((fork == null) ? ElementType.Evaluate : fork.elementType) : text);
            nameText.fontSize = (isEmpty ? 29.04f : 44f);
            nameText.color = (isEmpty ? Palette.WithAlpha(Palette.OffBlack, 0.6f) : Palette.OffBlack);
            nameText.fontStyle = (isEmpty ? FontStyles.Underline : FontStyles.Normal);
            nameText.alignment = TextAlignmentOptions.Center;
            nameText.enableWordWrapping = false;
            nameText.overflowMode = TextOverflowModes.Ellipsis;
            // Stays at the fixed 60 unless a branch header is fitted. The layout of the tags and
            // the condition line below depends on this height.
            float nameHeight = 60f;
            if (isBranchHeader)
            {
                nameHeight = FitParagraph(nameText, cardW - 20f, 52f, 44f, 22f);
                nameRT.sizeDelta = new Vector2(-20f, nameHeight);
            }
            else if (!isEmpty)
            {
                // Other non-empty titles stay on one line and shrink between 44 and 22 points
                // before the ellipsis applies.
                nameText.enableAutoSizing = true;
                nameText.fontSizeMax = 44f;
                nameText.fontSizeMin = 22f;
            }
            // Only the front card's title reacts to clicks. The id and fork type are copied into
            // locals so the delegates capture plain values.
            if (isFront && caseEl != null && fork != null)
            {
                nameText.raycastTarget = true;
                string cid = caseEl.id;
                ElementType ft = fork.elementType;
                if (isEmpty)
                {
                    AddClick(nameObj, delegate
                    {
                        OpenEmptyCaseQuiz(cid, ft);
                    });
                }
                else if (isBranchHeader)
                {
                    // The header proxy receives separate callbacks for flipping the match, editing
                    // one condition and editing the whole case.
                    EvaluateHeaderProxy eh = nameObj.AddComponent<EvaluateHeaderProxy>();
                    eh.Text = nameText;
                    eh.OnFlip = delegate
                    {
                        FlipCaseMatch(cid);
                    };
                    eh.OnEditCondition = delegate(string condId)
                    {
                        EditConditionViaQuiz(cid, condId);
                    };
                    eh.OnEditCase = delegate
                    {
                        EditCaseViaQuiz(cid);
                    };
                }
                else
                {
                    AddEditGesture(nameObj, delegate
                    {
                        EditCaseViaQuiz(cid);
                    });
                }
            }
            else
            {
                // Tucked cards keep their titles out of raycasts so clicks reach the card's own
                // hit areas.
                nameText.raycastTarget = false;
            }
            // Pushes the content below the header down. For example, if FitParagraph returns 90,
            // yOffset is 98 and the condition add line sits at -101.
            float yOffset = nameHeight + (isBranchHeader ? 8f : 0f);
            if (hasHeaderRow)
            {
                AddConditionAddLine(frontObj.transform, caseEl.id, -(3f + yOffset), isFront);
            }
            if (caseEl != null)
            {
                // Only the front card is registered as a crown target. The crown badge below is
                // drawn on any card whose id is crowned.
                if (isFront)
                {
                    frontObj.AddComponent<CrownTarget>().Id = caseEl.id;
                }
                if (_crownedIds.Contains(caseEl.id))
                {
                    // Anchored at the face's top-right corner and offset back inside it.
                    AddCrownBadge(frontObj.transform, Vector2.one, new Vector2(-30f, -22f), caseEl.id);
                }
            }
            if (caseEl != null && fork != null && fork.elementType == ElementType.Evaluate)
            {
                // An Evaluate case with a key event target gets a "(jump)" tag that travels to
                // that element.
                string keTarget = KeyEventTargetOf(caseEl.id);
                if (!string.IsNullOrEmpty(keTarget))
                {
                    AddCardCornerTag(frontObj.transform, "(jump)", delegate
                    {
                        TravelToElement(keTarget);
                    }, yOffset);
                }
            }
            // The check-order tag appears for Evaluate cases that have content or elements on
            // their branch. Else cases read "checked last" and get no click action, so their order
            // cannot be changed from here.
            if (caseEl != null && fork != null && fork.elementType == ElementType.Evaluate && (!ForkComputer.IsCaseEmpty(caseEl.id) || CaseHasBranchElements(caseEl.id)))
            {
                EvaluateCaseData evaluateCaseData = BankManager.Instance?.EvaluateCases.Get(caseEl.id);
                bool isElse = evaluateCaseData != null && evaluateCaseData.is_else;
                string cid = caseEl.id;
                AddCheckOrderTag(frontObj.transform, isElse ? "checked last" : ("checked " + OrdinalWord(CheckOrderOf(caseEl))), isElse ? null : (Action)delegate
                {
                    OpenCheckOrderQuiz(cid);
                }, yOffset);
            }
            // Choice cases that are not skip cases show their gate text at a fixed offset, which
            // ignores any header height.
            if (caseEl != null && fork != null && fork.elementType == ElementType.Choice && !isEmpty)
            {
                ChoiceCaseData choiceCaseData = BankManager.Instance?.ChoiceCases.Get(caseEl.id);
                if (choiceCaseData != null && !choiceCaseData.is_skip)
                {
                    string cid = caseEl.id;
                    AddCardCornerTag(frontObj.transform, GateTagText(cid), delegate
                    {
                        EditCaseShowIf(cid);
                    }, 60f);
                }
            }
            if (caseEl != null && fork != null && fork.elementType == ElementType.Risk && !isEmpty)
            {
                string cid = caseEl.id;
                AddCardCornerTag(frontObj.transform, WeightTagText(cid), delegate
                {
                    EditCaseWeight(cid);
                }, 60f);
            }
            // The ending row is added even when there is no case. With a null id, every piece is
            // inert, with no hit area and no click.
            AddLeafFlowRow(frontObj.transform, caseEl?.id);
            if (caseEl != null)
            {
                AddCardResizeArrow(frontObj.transform, cardRT, cardFace, caseEl.id);
            }
            // A tucked card gets a transparent overlay over the whole card and a 26-wide strip on
            // its right edge. Both advance the deck, but only while no element is being edited.
            if (!isFront)
            {
                GameObject hitObj = new GameObject("CardHit");
                hitObj.transform.SetParent(cardObj.transform, false);
                RectTransform hitRT = hitObj.AddComponent<RectTransform>();
                hitRT.anchorMin = Vector2.zero;
                hitRT.anchorMax = Vector2.one;
                hitRT.offsetMin = Vector2.zero;
                hitRT.offsetMax = Vector2.zero;
                Image hitImage = hitObj.AddComponent<Image>();
                hitImage.color = Palette.Transparent;
                hitImage.raycastTarget = true;
                AddClick(hitObj, delegate
                {
                    if (_editingElementId == null)
                    {
                        OnCycleBandClicked(fork);
                    }
                });
                GameObject peekObj = new GameObject("PeekRight");
                peekObj.transform.SetParent(cardObj.transform, false);
                RectTransform peekRT = peekObj.AddComponent<RectTransform>();
                peekRT.anchorMin = new Vector2(1f, 0f);
                peekRT.anchorMax = new Vector2(1f, 1f);
                peekRT.pivot = new Vector2(1f, 0.5f);
                peekRT.sizeDelta = new Vector2(26f, 0f);
                peekRT.anchoredPosition = Vector2.zero;
                Image peekImage = peekObj.AddComponent<Image>();
                peekImage.color = Palette.Transparent;
                peekImage.raycastTarget = true;
                AddClick(peekObj, delegate
                {
                    if (_editingElementId == null)
                    {
                        OnCycleBandClicked(fork);
                    }
                });
                // The strip scales the flipper on hover, but HoverArm decides when it counts as
                // tappable.
                HoverArm arm = peekObj.AddComponent<HoverArm>();
                HoverScale peekHover = peekObj.AddComponent<HoverScale>();
                peekHover.target = flipperRT;
                peekHover.hoverScale = 1.06f;
                peekHover.tappableWhen = () => arm.Armed;
            }
            // The beckon hover is added only for a case that is still empty and has no branch
            // elements.
            if (beckon && ForkComputer.IsCaseEmpty(caseEl.id) && !CaseHasBranchElements(caseEl.id))
            {
                HoverScale beckonHover = cardObj.AddComponent<HoverScale>();
                beckonHover.target = flipperRT;
                beckonHover.hoverScale = 1.06f;
            }
            // The front card faces at 0 degrees and a tucked card at 180, so tucked cards show
            // their back.
            SetCardFacing(cardRT, isFront ? 0f : 180f);
            return cardRT;
        }

        /// <summary>
        /// Builds the three-way ending row. Click mode 0 is continue, 1 is end chapter and 2 is
        /// miriro, matching SetCaseLeaf.
        /// </summary>
        private void AddLeafFlowRow(Transform frontFace, string caseId)
        {
            // turnsToNewPage counts only an active turn. A parked turn leaves the branch
            // continuing.
            bool turnsToNewPage = LeafTurnsToNewPage(caseId);
            // A miriro outranks an end of chapter. If a branch has both, only "MiriRo" is
            // circled.
            bool endsChapter = !turnsToNewPage && LeafEndsChapter(caseId);
            TMP_FontAsset writerFont = FontConfig.GetWriterFont(WriterFontRole.Title);
            float fs = 34.848003f;
            // The row stretches across the bottom of the face, 20 narrower than the face, and
            // pivots at its bottom centre.
            GameObject rowObj = new GameObject("LeafFlow");
            rowObj.transform.SetParent(frontFace, false);
            RectTransform rowRT = rowObj.AddComponent<RectTransform>();
            rowRT.anchorMin = new Vector2(0f, 0f);
            rowRT.anchorMax = new Vector2(1f, 0f);
            rowRT.pivot = new Vector2(0.5f, 0f);
            rowRT.sizeDelta = new Vector2(-20f, 60f);
            rowRT.anchoredPosition = new Vector2(0f, 11f);
            // The sheet number is shown only when the branch actually turns and its turn has a
            // destination sheet.
            string sheetId = (turnsToNewPage ? TurnDestinationSheetId(FindBranchTurn(caseId)) : null);
            List<(RectTransform, float)> list = new List<(RectTransform, float)>
            {
                AddLeafPiece(rowRT.transform, "Continue below", caseId, 0, !turnsToNewPage && !endsChapter, writerFont, fs),
                AddLeafPiece(rowRT.transform, "/", null, 0, selected: false, writerFont, fs),
                AddLeafPiece(rowRT.transform, "End Chapter", caseId, 1, endsChapter, writerFont, fs),
                AddLeafPiece(rowRT.transform, "/", null, 0, selected: false, writerFont, fs),
                AddLeafPiece(rowRT.transform, (sheetId == null) ? "MiriRo" : ("MiriRo to " + SheetNumberOf(sheetId)), caseId, 2, turnsToNewPage, writerFont, fs)
            };
            float totalWidth = 0f;
            foreach (var item in list)
            {
                totalWidth += item.Item2;
            }
            float width = ((RectTransform)frontFace).rect.width;
            float available = width - 20f;
            // Pieces are anchored at the row's centre. Starting at half the width minus the total
            // makes the row right-aligned. For example, with 340 available and a total of 300, the
            // cursor starts at -130 and the last piece ends at 170, the right edge.
            float cursor = available * 0.5f - totalWidth;
            foreach (var item in list)
            {
                item.Item1.anchoredPosition = new Vector2(cursor + item.Item2 * 0.5f, 0f);
                cursor += item.Item2;
            }
            // A row that is too wide is scaled down about its centre, then shifted right so its
            // right end stays flush. For example, with 340 available and a total of 425, scale is
            // 0.8 and the shift is 0.2 × 170 = 34.
            if (totalWidth > available && totalWidth > 0f)
            {
                float scale = available / totalWidth;
                rowRT.localScale = new Vector3(scale, scale, 1f);
                rowRT.anchoredPosition += new Vector2((1f - scale) * available * 0.5f, 0f);
            }
        }

        /// <summary>
        /// Makes one word or separator of the ending row and returns its rect with its width. The
        /// caller lays out the row using that width. A null caseId makes an inert separator.
        /// </summary>
        private (RectTransform Rect, float Width) AddLeafPiece(Transform row, string text, string caseId, int modeIfClicked, bool selected, TMP_FontAsset font, float fs)
        {
            GameObject pieceObj = new GameObject((caseId == null) ? "Leaf_Sep" : ("Leaf_" + modeIfClicked.ToString()));
            pieceObj.transform.SetParent(row, false);
            RectTransform pieceRT = pieceObj.AddComponent<RectTransform>();
            pieceRT.anchorMin = new Vector2(0.5f, 0.5f);
            pieceRT.anchorMax = new Vector2(0.5f, 0.5f);
            pieceRT.pivot = new Vector2(0.5f, 0.5f);
            // A transparent image gives the piece a hit area. Only pieces tied to a case take
            // raycasts.
            Graphic hit = pieceObj.AddComponent<Image>();
            hit.color = Palette.Transparent;
            hit.raycastTarget = caseId != null;
            GameObject labelObj = new GameObject("T");
            labelObj.transform.SetParent(pieceObj.transform, false);
            RectTransform labelRT = labelObj.AddComponent<RectTransform>();
            labelRT.anchorMin = Vector2.zero;
            labelRT.anchorMax = Vector2.one;
            labelRT.offsetMin = Vector2.zero;
            labelRT.offsetMax = Vector2.zero;
            TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                label.font = font;
            }
            label.text = text;
            label.fontSize = fs;
            label.color = Palette.OffBlack;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            float padding = ((caseId != null) ? 22f : 8f);
            // Width is the text's preferred width plus padding. Clickable words get more room than
            // separators. Height is fixed at 60, matching the row.
            float width = label.GetPreferredValues(text).x + padding;
            pieceRT.sizeDelta = new Vector2(width, 60f);
            if (selected)
            {
                // The pencil circle extends 6 past the label horizontally and 3 vertically. It is
                // moved to be the first sibling so it draws beneath the text.
                GameObject circleObj = new GameObject("Circle");
                circleObj.transform.SetParent(pieceObj.transform, false);
                RectTransform circleRT = circleObj.AddComponent<RectTransform>();
                circleRT.anchorMin = Vector2.zero;
                circleRT.anchorMax = Vector2.one;
                circleRT.offsetMin = new Vector2(-6f, -3f);
                circleRT.offsetMax = new Vector2(6f, 3f);
                Image circleImage = circleObj.AddComponent<Image>();
                circleImage.sprite = PencilCircleSprite;
                circleImage.type = Image.Type.Simple;
                circleImage.color = Palette.OffBlack;
                circleImage.raycastTarget = false;
                circleObj.transform.SetAsFirstSibling();
            }
            if (!string.IsNullOrEmpty(caseId))
            {
                // Only unselected options grow on hover. The circled option still takes clicks.
                if (!selected)
                {
                    HoverScale hover = pieceObj.AddComponent<HoverScale>();
                    hover.target = pieceRT;
                    hover.scaleFromCenter = true;
                }
                AddClick(pieceObj, delegate
                {
                    // Clicks are ignored while an element is being edited.
                    if (_editingElementId == null)
                    {
                        // Clicking "MiriRo" while the branch already turns goes to the
                        // destination sheet, or nudges the exit arrow when the turn has no
                        // destination. It only switches the mode when the branch does not turn
                        // yet.
                        if (modeIfClicked == 2)
                        {
                            if (LeafTurnsToNewPage(caseId))
                            {
                                Element turn = FindBranchTurn(caseId);
                                string destSheetId = TurnDestinationSheetId(turn);
                                if (destSheetId != null)
                                {
                                    NavigateToSheet(destSheetId);
                                }
                                else
                                {
                                    NudgeExitArrow(turn?.id);
                                }
                            }
                            else
                            {
                                SetCaseLeaf(caseId, 2);
                            }
                        }
                        else
                        {
                            SetCaseLeaf(caseId, modeIfClicked);
                        }
                    }
                });
            }
            return (pieceRT, width);
        }

        /// <summary>
        /// True only when the branch has a turn and that turn is not suspended.
        /// </summary>
        public bool LeafTurnsToNewPage(string caseId)
        {
            Element turn = ((caseId != null) ? FindBranchTurn(caseId) : null);
            return turn != null && !turn.suspended;
        }

        /// <summary>
        /// Scans every element in a linear search and returns the first Turn on the branch,
        /// suspended or not. Returns null with no registry or an empty id.
        /// </summary>
        private static Element FindBranchTurn(string caseId)
        {
            StoryRegistry instance = StoryRegistry.Instance;
            if (instance == null || string.IsNullOrEmpty(caseId))
            {
                return null;
            }
            foreach (Element element in instance.GetAllElements())
            {
                if (element.elementType == ElementType.Turn && element.branchId == caseId)
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first EndOfChapter on the branch whose suspended flag equals parked. The
        /// default finds only the active one, and parked: true finds a parked one that can be
        /// revived.
        /// </summary>
        private static Element FindBranchEoc(string caseId, bool parked = false)
        {
            StoryRegistry instance = StoryRegistry.Instance;
            if (instance == null || string.IsNullOrEmpty(caseId))
            {
                return null;
            }
            foreach (Element element in instance.GetAllElements())
            {
                if (element.elementType == ElementType.EndOfChapter && element.branchId == caseId && element.suspended == parked)
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// A parked end-of-chapter does not count. This method does not check for a turn;
        /// AddLeafFlowRow applies the turn's precedence itself.
        /// </summary>
        public bool LeafEndsChapter(string caseId)
        {
            if (caseId != null)
            {
                return FindBranchEoc(caseId) != null;
            }
            return false;
        }

        /// <summary>
        /// Mode 1 first turns off any miriro, then revives a parked end-of-chapter before
        /// creating a new one. Modes 0 and 2 park the active end-of-chapter so it can be revived
        /// later, then set the turn to match.
        /// </summary>
        private void SetCaseLeaf(string caseId, int mode)
        {
            // Returns before taking any undo checkpoint when there is no registry or no id.
            StoryRegistry instance = StoryRegistry.Instance;
            if (instance == null || string.IsNullOrEmpty(caseId))
            {
                return;
            }
            // The checkpoint is recorded before any element changes, so one undo restores the
            // previous ending.
            UndoSystem.Instance?.Checkpoint("change the ending");
            Element eoc = FindBranchEoc(caseId);
            if (mode == 1)
            {
                // An active end-of-chapter already exists, so it returns without rebuilding the
                // filmstrip.
                if (eoc != null)
                {
                    return;
                }
                // The miriro is cleared before the end-of-chapter is restored, because a live
                // turn would outrank it in LeafTurnsToNewPage.
                SetCaseTurns(caseId, turns: false);
                // A parked end-of-chapter is preferred over creating one, which keeps its earlier
                // identity and position.
                Element parkedEoc = FindBranchEoc(caseId, parked: true);
                if (parkedEoc != null)
                {
                    parkedEoc.suspended = false;
                }
                else
                {
                    Element caseElement = instance.GetElement(caseId);
                    if (caseElement != null)
                    {
                        // A new end-of-chapter goes just past the branch's last element and is
                        // tied to the case's branch and sheet.
                        Element newEoc = instance.CreateElementAt(ElementType.EndOfChapter, BranchTailPos(instance, caseElement));
                        if (newEoc != null)
                        {
                            newEoc.branchId = caseId;
                            newEoc.sheetId = caseElement.sheetId;
                        }
                    }
                }
                // Connections and bubbles are recomputed at once, so the new or revived element
                // shows without waiting for another update.
                instance.MarkDirty();
                instance.NotifyChanged();
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
                BubbleManager.Instance?.RecomputeBubbles();
            }
            else
            {
                // The active end-of-chapter is parked rather than removed, so a later End Chapter
                // click can revive it.
                if (eoc != null)
                {
                    eoc.suspended = true;
                    instance.MarkDirty();
                    instance.NotifyChanged();
                }
                // Mode 0 clears the turn and mode 2 sets it. SetCaseTurns records its own
                // checkpoint under the same label.
                SetCaseTurns(caseId, mode == 2);
            }
            BuildFilmstrip();
        }

        /// <summary>
        /// Returns a point one unit right of the rightmost element on the branch that is neither a
        /// case nor a fork, at the case's height. For example, a case at (4,2) with branch elements
        /// at x 5 and 7 gives (8,2). With no such elements, it gives (5,2).
        /// </summary>
        private static Vector2 BranchTailPos(StoryRegistry reg, Element caseEl)
        {
            float maxX = caseEl.position.x;
            foreach (Element element in reg.GetAllElements())
            {
                if (!element.IsCase && !element.IsFork && element.branchId == caseEl.id && element.position.x > maxX)
                {
                    maxX = element.position.x;
                }
            }
            return new Vector2(maxX + 1f, caseEl.position.y);
        }

        /// <summary>
        /// Turning on revives a suspended turn or creates a new one. Turning off parks or removes
        /// the turn. An already active turn returns early with no redraw.
        /// </summary>
        private void SetCaseTurns(string caseId, bool turns)
        {
            StoryRegistry instance = StoryRegistry.Instance;
            if (instance == null || string.IsNullOrEmpty(caseId))
            {
                return;
            }
            UndoSystem.Instance?.Checkpoint("change the ending");
            Element turn = FindBranchTurn(caseId);
            if (turns)
            {
                if (turn != null)
                {
                    if (turn.suspended)
                    {
                        turn.suspended = false;
                        instance.MarkDirty();
                        instance.NotifyChanged();
                        ConnectionRenderer.Instance?.ComputeConnectionsNow();
                        BubbleManager.Instance?.RecomputeBubbles();
                    }
                    return;
                }
                // A new turn is created only when the branch has no turn at all. It is tied to the
                // case's branch and sheet, just as a new end-of-chapter is.
                Element caseElement = instance.GetElement(caseId);
                if (caseElement == null)
                {
                    return;
                }
                Element newTurn = instance.CreateElementAt(ElementType.Turn, BranchTailPos(instance, caseElement));
                if (newTurn != null)
                {
                    newTurn.branchId = caseId;
                    newTurn.sheetId = caseElement.sheetId;
                }
                Debug.Log($"[BlackboardDiag] SetCaseTurns ON case={caseId} -> new uncommitted turn {newTurn?.id} at ({newTurn?.position.x:0.0},{newTurn?.position.y:0.0}) branch={caseId} sheet={caseElement.sheetId}");
                instance.MarkDirty();
                instance.NotifyChanged();
            }
            else
            {
                if (turn == null)
                {
                    return;
                }
                // ParkCaseTurn marks the registry dirty itself, or removes the element, so only
                // the change notification is needed here.
                ParkCaseTurn(caseId);
                instance.NotifyChanged();
            }
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();
        }

        /// <summary>
        /// Does nothing when there is no registry or the branch has no turn. A turn that is already
        /// suspended is left untouched.
        /// </summary>
        private static void ParkCaseTurn(string caseId)
        {
            StoryRegistry instance = StoryRegistry.Instance;
            Element turn = FindBranchTurn(caseId);
            if (instance == null || turn == null)
            {
                return;
            }
            // An uncommitted turn is removed outright. A committed one is suspended so a later
            // miriro can revive it.
            if (turn.IsUncommittedTurn)
            {
                instance.RemoveElement(turn.id);
            }
            else if (!turn.suspended)
            {
                turn.suspended = true;
                instance.MarkDirty();
            }
        }

        /// <summary>
        /// Finds the front face by its child path, so it returns null for any root not built by
        /// AddDeckCard.
        /// </summary>
        private static RectTransform FrontFaceOf(RectTransform cardRoot)
        {
            if (cardRoot == null)
            {
                return null;
            }
            return cardRoot.Find("Flipper/FrontFace") as RectTransform;
        }

        /// <summary>
        /// Rotates the flipper about Y and shows whichever face points toward the viewer. It needs
        /// no animation state and can be called on every frame of a flip.
        /// </summary>
        private static void SetCardFacing(RectTransform cardRoot, float angleYDeg)
        {
            if (cardRoot == null)
            {
                return;
            }
            RectTransform flipper = cardRoot.Find("Flipper") as RectTransform;
            if (flipper == null)
            {
                return;
            }
            float cos = Mathf.Cos(angleYDeg * ((float)Math.PI / 180f));
            flipper.localRotation = Quaternion.Euler(0f, angleYDeg, 0f);
            // For example, 60 degrees gives cos 0.5 and the front shows, while 180 gives cos -1
            // and the back shows.
            bool frontVisible = cos >= 0f;
            Transform front = flipper.Find("FrontFace");
            Transform back = flipper.Find("BackFace");
            if (front != null)
            {
                front.gameObject.SetActive(frontVisible);
            }
            if (back != null)
            {
                back.gameObject.SetActive(!frontVisible);
            }
            Transform shadow = cardRoot.Find("CardShadow");
            if (shadow != null)
            {
                // The shadow narrows with |cos|, so it is half its width at 60 degrees and full
                // width again at 180.
                shadow.localScale = new Vector3(Mathf.Abs(cos), 1f, 1f);
            }
        }

        /// <summary>
        /// Stores the chosen case index for the fork, then rebuilds the whole filmstrip so the deck
        /// is laid out again around that front card.
        /// </summary>
        private void SetForkFront(Element fork, int caseIndex)
        {
            if (fork != null)
            {
                _forkBranchSel[fork.id] = caseIndex;
                BuildFilmstrip();
            }
        }

        /// <summary>
        /// Moves to the next case and wraps around. For example, with 3 connections, index 2 goes
        /// to 0. Forks with fewer than two connections are left alone.
        /// </summary>
        private void AdvanceForkDeck(Element fork)
        {
            if (fork != null)
            {
                int count = fork.outgoingConnections.Count;
                if (count >= 2)
                {
                    SetForkFront(fork, (SelectedBranchIndex(fork) + 1) % count);
                }
            }
        }

        /// <summary>
        /// Clicks that arrive during an animation are stored as a pending advance rather than
        /// starting a second animation.
        /// </summary>
        private void OnCycleBandClicked(Element fork)
        {
            if (fork == null)
            {
                return;
            }
            if (_deckAnimating.Contains(fork.id))
            {
                _deckPendingAdvance.Add(fork.id);
                return;
            }
            int count = fork.outgoingConnections.Count;
            if (count >= 2)
            {
                // The selection checkpoint coalesces, so rapid card switching does not flood the
                // undo history.
                UndoSystem.Instance?.CheckpointSelection("switch cards", coalesce: true);
                List<RectTransform> cards;
                // Animation needs the cached cards to match the connection count one for one.
                // Otherwise, the deck is rebuilt with the next card in front.
                if (!_deckCards.TryGetValue(fork.id, out cards) || cards == null || cards.Count != count)
                {
                    AdvanceForkDeck(fork);
                }
                else
                {
                    StartCoroutine(AnimateAdvance(fork, cards));
                }
            }
        }

        /// <summary>
        /// Each rank of a tucked card pokes out 26 further to the right. Rank 0 or below stays
        /// flush. For example, rank 2 gives 52.
        /// </summary>
        private static float TabPokeX(int rank)
        {
            if (rank <= 0)
            {
                return 0f;
            }
            return 26f * rank;
        }

        /// <summary>
        /// The vertical stagger is 0.3 of the horizontal poke, so rank 2 gives 15.6.
        /// </summary>
        private static float TabStaggerY(int rank)
        {
            return TabPokeX(rank) * 0.3f;
        }

        /// <summary>
        /// Clamps p to [0, 1] and evaluates 6p^5 - 15p^4 + 10p^3, which starts and stops with zero
        /// slope. For example, p = 0.5 gives 0.5.
        /// </summary>
        private static float SCurve(float p)
        {
            p = Mathf.Clamp01(p);
            return p * p * p * (p * (p * 6f - 15f) + 10f);
        }

        /// <summary>
        /// Quadratic Bézier from a to b, pulled toward ctrl. u = 0 gives a, u = 1 gives b, and u =
        /// 0.5 gives 0.25a + 0.5ctrl + 0.25b.
        /// </summary>
        private static Vector2 Bez(Vector2 a, Vector2 ctrl, Vector2 b, float u)
        {
            float inv = 1f - u;
            return inv * inv * a + 2f * inv * u * ctrl + u * u * b;
        }
    }
}
