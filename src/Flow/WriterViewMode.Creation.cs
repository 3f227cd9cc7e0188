/*
 * Builds the writer view's creation tools and turns writer actions into new story elements. It
 * draws small tappable tags and crown badges on cards, the highlighted caret and its "What's
 * next?" menu, and handles page clicks. Every creation path ends in CreateElementAtData, which
 * sets an undo checkpoint, creates the element in StoryRegistry, puts it on the rendered sheet and
 * pushes that sheet's trunk start and end markers outside its content. The caret fields
 * (_activeCaret, _activeCaretImage, _activeCaretRt) and _whatsNextMenu are shared state. They are
 * set while a caret is shown and cleared before any element is created.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Input;
using MiroRo.Core;
using MiroRo.Analytics;
using MiroRo.UI;

namespace MiroRo.Flow
{
    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>
        /// Adds an underlined label to the top-right corner of a card face, sized to its unwrapped
        /// text width. It sits 12 units in from the right and 3 plus below units down, so the
        /// default below of 60 gives a y of -63. The label is always clickable.
        /// </summary>
        private void AddCardCornerTag(Transform front, string text, System.Action onClick, float below = 60f)
        {
            var tag = new GameObject("CornerTag");
            tag.transform.SetParent(front, false);
            var rt = tag.AddComponent<RectTransform>();
            var tmp = tag.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) tmp.font = font;
            tmp.text = text; tmp.fontSize = 23.232f;
            tmp.color = Palette.WithAlpha(Palette.OffBlack, 0.65f);
            tmp.fontStyle = FontStyles.Underline; tmp.alignment = TextAlignmentOptions.MidlineRight;
            tmp.enableWordWrapping = false; tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = true;
            rt.anchorMin = new Vector2(1f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(1f, 1f);
            // Width is measured after the font and size are set, so the rect matches the rendered
            // text.
            float w = tmp.GetPreferredValues(text).x;
            rt.sizeDelta = new Vector2(w, 35.04f);
            rt.anchoredPosition = new Vector2(-12f, -(3f + below));
            AddClick(tag, onClick);
        }
        /// <summary>
        /// Mirrors AddCardCornerTag at the top-left corner. With a null onClick the label is not
        /// underlined and takes no raycasts, so clicks pass through to the card.
        /// </summary>
        private void AddCheckOrderTag(Transform front, string text, System.Action onClick, float below = 60f)
        {
            var tag = new GameObject("CheckOrderTag");
            tag.transform.SetParent(front, false);
            var rt = tag.AddComponent<RectTransform>();
            var tmp = tag.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = 23.232f;
            tmp.color = Palette.WithAlpha(Palette.OffBlack, 0.65f);
            tmp.fontStyle = onClick != null ? FontStyles.Underline : FontStyles.Normal;
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
            tmp.enableWordWrapping = false; tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = onClick != null;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
            float w = tmp.GetPreferredValues(text).x;
            rt.sizeDelta = new Vector2(w, 35.04f);
            rt.anchoredPosition = new Vector2(12f, -(3f + below));
            if (onClick != null) AddClick(tag, onClick);
        }
        /// <summary>
        /// The suffix follows the last digit, except that 11 to 13 end in "th": 1 gives "1st", 12
        /// gives "12th", 22 gives "22nd" and 113 gives "113th". In C#, -1 % 10 is -1, so negative
        /// numbers always get "th".
        /// </summary>
        private static string OrdinalWord(int n)
        {
            return n.ToString() + (((n % 10 == 1) && (n % 100 != 11)) ? "st" : ((n % 10 == 2) && (n % 100 != 12)) ? "nd" : ((n % 10 == 3) && (n % 100 != 13)) ? "rd" : "th");
        }
        /// <summary>
        /// Gives the 1-based rank of a case among its fork's cases that count. It skips missing
        /// targets, non-cases and evaluate cases marked is_else, and counts only cases that are
        /// non-empty or hold branch elements. If the case has no fork the result is 1. If the case
        /// itself is not counted, the result is the total counted, and at least 1.
        /// </summary>
        private int CheckOrderOf(Element caseEl)
        {
            var reg = StoryRegistry.Instance;
            var fork = reg?.GetElement(caseEl.forkId);
            if (fork == null) return 1;
            int n = 0;
            foreach (var toId in fork.outgoingConnections)
            {
                var c = reg.GetElement(toId);
                if (c == null || !c.IsCase) continue;
                var ec = BankManager.Instance?.EvaluateCases.Get(toId);
                if (ec?.is_else == true) continue;
                // Ranks follow outgoingConnections order. For outgoing [empty A, B, else C, D],
                // asking for D counts B as 1 and returns 2.
                if (!ForkComputer.IsCaseEmpty(toId) || CaseHasBranchElements(toId)) { n++; if (toId == caseEl.id) return n; }
            }
            return Mathf.Max(1, n);
        }

        /// <summary>
        /// The transparent square of CROWN_HIT_PX is the click target. The 34-unit crown art,
        /// tilted 12 degrees, takes no raycasts, so the tappable area can be larger than the drawn
        /// crown.
        /// </summary>
        private void AddCrownBadge(Transform parent, Vector2 anchor, Vector2 anchoredPos, string crownedId)
        {
            var crown = new GameObject("CrownBadge");
            crown.transform.SetParent(parent, false);
            var crt = crown.AddComponent<RectTransform>();
            crt.anchorMin = anchor; crt.anchorMax = anchor; crt.pivot = new Vector2(0.5f, 0.5f);
            crt.sizeDelta = new Vector2(CROWN_HIT_PX, CROWN_HIT_PX);
            crt.anchoredPosition = anchoredPos;
            Graphic hitTarget = crown.AddComponent<Image>();
            hitTarget.color = Palette.Transparent; hitTarget.raycastTarget = true;
            var art = new GameObject("Art");
            art.transform.SetParent(crown.transform, false);
            var artRt = art.AddComponent<RectTransform>();
            artRt.anchorMin = new Vector2(0.5f, 0.5f); artRt.anchorMax = new Vector2(0.5f, 0.5f);
            artRt.pivot = new Vector2(0.5f, 0.5f); artRt.sizeDelta = new Vector2(34f, 34f);
            artRt.localRotation = Quaternion.Euler(0f, 0f, 12f);
            var icon = art.AddComponent<Image>();
            var sprite = CrownSprite;
            if (sprite != null) icon.sprite = sprite;
            icon.color = Palette.TrueWhite; icon.raycastTarget = false;
            AddClick(crown, () => OpenKeyEventReferences(crownedId));
        }

        /// <summary>
        /// Opens ReferencesPanel with every reference DependencyChecker finds to elementId as a key
        /// event.
        /// </summary>
        private void OpenKeyEventReferences(string elementId)
        {
            var refs = DependencyChecker.FindKeyEventReferences(elementId);
            ReferencesPanel.EnsureExists().Open($"Checks asking about {LayoutMakerViewMode.KeyEventPhrase(elementId)}", refs);
        }

        /// <summary>
        /// Makes this caret the active one and draws it 8 units tall at full opacity.
        /// DemoteActiveCaret reverses both changes.
        /// </summary>
        private void BloomCaret(Image img, RectTransform rt)
        {
            _activeCaretImage = img;
            _activeCaretRt = rt;
            var size = rt.sizeDelta;
            size.y = 8f;
            rt.sizeDelta = size;
            img.color = Palette.WithAlpha(Palette.Dialogue.Standard, 1f);
        }

        /// <summary>
        /// Puts the active caret back to 4 units tall and a faded highlight, then forgets it. The
        /// null checks rely on Unity's overloaded ==, which also treats destroyed objects as null.
        /// </summary>
        private void DemoteActiveCaret()
        {
            if (_activeCaretImage != null)
                _activeCaretImage.color = Palette.WithAlpha(Palette.Dialogue.Highlight, 0.22f);
            if (_activeCaretRt != null)
            {
                var size = _activeCaretRt.sizeDelta;
                size.y = 4f;
                _activeCaretRt.sizeDelta = size;
            }
            _activeCaretImage = null;
            _activeCaretRt = null;
        }
        private void ClearActiveCaret()
        {
            // Closing the caret closes the menu.
            HideWhatsNextMenu();
            // Clearing _activeCaret makes any later OnChooseOption call return early.
            DemoteActiveCaret();
            _activeCaret = null;
        }

        /// <summary>
        /// Setting the field to null makes a second call a no-op.
        /// </summary>
        private void HideWhatsNextMenu()
        {
            if (_whatsNextMenu != null)
            {
                Destroy(_whatsNextMenu);
                _whatsNextMenu = null;
            }
        }

        /// <summary>
        /// Replaces any open menu with a new one on the canvas. The menu's left-middle pivot is
        /// placed 24 units right of a point half the caret's width from the caret's pivot. The menu
        /// then fades in from transparent.
        /// </summary>
        private void ShowWhatsNextMenu(RectTransform caretRt)
        {
            HideWhatsNextMenu();
            var menu = new GameObject("WhatsNextMenu");
            _whatsNextMenu = menu;
            menu.transform.SetParent(_canvas.transform, false);
            var rt = menu.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0f, 0.5f);

            // Forks and merges are not offered from inside a branch.
            bool inBranch = _activeCaret.HasValue && _activeCaret.Value.InBranch;
            var options = new List<WhatsNextOption>(WHATS_NEXT_OPTIONS.Length);
            foreach (var opt in WHATS_NEXT_OPTIONS)
                if (!inBranch || !IsForkOrMerge(opt.Type)) options.Add(opt);

            int count = options.Count;
            // Leaves 48 units for the prompt, 44 per row, 6 between rows and 8 of bottom padding.
            // Five options give 48 + 220 + 24 + 8 = 300.
            float height = 48f + count * 44f + (count - 1) * 6f + 8f;
            rt.sizeDelta = new Vector2(360f, height);
            // Works in world space, so the menu lines up with the caret whatever the caret's
            // parent is.
            Vector3 caretEdge = caretRt.TransformPoint(new Vector3(caretRt.rect.width * 0.5f, 0f, 0f));
            rt.position = caretEdge + new Vector3(24f, 0f, 0f);

            menu.AddComponent<Image>().color = Palette.Parchment.Highlight;
            var outline = menu.AddComponent<Outline>();
            outline.effectColor = Palette.WithAlpha(Palette.Parchment.Shadow, 0.6f);
            outline.effectDistance = new Vector2(3f, 3f);
            var group = menu.AddComponent<CanvasGroup>();
            // Starts invisible. FadeCanvasGroup at the end of the method raises alpha to 1.
            group.alpha = 0f;

            var prompt = new GameObject("Prompt");
            prompt.transform.SetParent(menu.transform, false);
            var prt = prompt.AddComponent<RectTransform>();
            prt.anchorMin = new Vector2(0f, 1f); prt.anchorMax = new Vector2(1f, 1f); prt.pivot = new Vector2(0.5f, 1f);
            prt.sizeDelta = new Vector2(0f, 36f);
            prt.anchoredPosition = new Vector2(0f, -6f);
            var promptLabel = prompt.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) promptLabel.font = font;
            promptLabel.text = "What's next?";
            promptLabel.fontSize = 22f;
            promptLabel.color = Palette.WithAlpha(Palette.Parchment.Shadow, 0.7f);
            promptLabel.alignment = TextAlignmentOptions.Center;
            promptLabel.raycastTarget = false;

            for (int i = 0; i < count; i++)
            {
                var opt = options[i];
                var triple = Palette.GetTriple(opt.Type);
                var row = new GameObject("Option_" + opt.Type.ToString());
                row.transform.SetParent(menu.transform, false);
                var rrt = row.AddComponent<RectTransform>();
                rrt.anchorMin = new Vector2(0f, 1f); rrt.anchorMax = new Vector2(1f, 1f); rrt.pivot = new Vector2(0.5f, 1f);
                rrt.sizeDelta = new Vector2(-16f, 44f);
                // A row every 50 units (a 44-unit row plus a 6-unit gap), starting below the
                // 48-unit prompt area. This matches the height formula.
                rrt.anchoredPosition = new Vector2(0f, -(48f + i * 50f));
                Graphic bg = row.AddComponent<Image>();
                bg.color = Palette.WithAlpha(triple.Highlight, 0.9f);
                bg.raycastTarget = true;
                NewLabel(row.transform, opt.Label, triple.Shadow);
                // Each row's click passes its own element type to OnChooseOption.
                var chosen = opt.Type;
                AddClick(row, () => OnChooseOption(chosen));
            }
            StartCoroutine(FadeCanvasGroup(group, 1f));
        }

        private static bool IsMarkerType(ElementType t)
        {
            // True for the four structural marker types.
            return t == ElementType.Beginning || t == ElementType.Turn || t == ElementType.Homecoming || t == ElementType.EndOfChapter;
        }

        private static bool IsForkOrMerge(ElementType t)
        {
            // Homecoming is grouped with the fork types, so merges are also hidden from the menu
            // inside a branch.
            return t == ElementType.Choice || t == ElementType.Risk || t == ElementType.Evaluate || t == ElementType.Homecoming;
        }

        /// <summary>
        /// The label stretches over its whole parent with zero offsets. It takes no raycasts, so a
        /// click on a menu row lands on the row's Image.
        /// </summary>
        private TextMeshProUGUI NewLabel(Transform parent, string text, Color color)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var tmp = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = 26f;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Lerps alpha linearly from its current value to target, one step per frame, over
        /// FADE_DURATION. It stops quietly if the group is destroyed mid-fade, for example when the
        /// menu is hidden. Mathf.Lerp clamps the last overshooting step, and the final line snaps
        /// alpha to target.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup group, float target)
        {
            if (group == null) yield break;
            float start = group.alpha;
            float t = 0f;
            while (t < FADE_DURATION)
            {
                t += Time.deltaTime;
                if (group == null) yield break;
                group.alpha = Mathf.Lerp(start, target, t / FADE_DURATION);
                yield return null;
            }
            if (group != null) group.alpha = target;
        }

        /// <summary>
        /// Works out the insert position from the caret before any state changes. It then breaks a
        /// merge link on the upstream element, if one exists. The caret fields are dropped directly
        /// rather than through DemoteActiveCaret, so the caret's look is not reset here.
        /// </summary>
        private void OnChooseOption(ElementType type)
        {
            if (!_activeCaret.HasValue) return;
            var caret = _activeCaret.Value;
            if (StoryRegistry.Instance == null) return;
            Vector2 pos = ComputeInsertPosition(caret);
            if (caret.Upstream != null)
            {
                // Inserting after a merged element breaks its merge link.
                var banks = BankManager.Instance;
                var links = banks?.GetHomecomingLinkMap();
                if (links != null && links.TryGetValue(caret.Upstream.id, out var partnerId))
                    banks.BreakHomecomingLink(caret.Upstream.id, partnerId);
            }
            HideWhatsNextMenu();
            _activeCaretImage = null;
            _activeCaretRt = null;
            _activeCaret = null;
            CreateElementAtData(type, pos);
        }

        /// <summary>
        /// Does nothing if the element is missing or belongs to no sheet.
        /// </summary>
        public void TravelToElement(string elementId)
        {
            var el = StoryRegistry.Instance?.GetElement(elementId);
            if (el == null || string.IsNullOrEmpty(el.sheetId)) return;
            NavigateToSheet(el.sheetId);
        }

        private static bool IsForkCase(ElementType t)
        {
            // True only for the three kinds of case that hang off a fork.
            return t == ElementType.ChoiceCase || t == ElementType.RiskCase || t == ElementType.EvaluateCase;
        }

        private IEnumerator FinishForkQuizPlacement(string caseId)
        {
            // Takes the pending extras and starts a fresh list, so a later placement does not pick
            // up these ids.
            var extras = _pendingForkExtras; _pendingForkExtras = new List<string>();
            // Waits up to 12 frames, recomputing connections each frame, until the case has both a
            // sheet and a fork. If that never happens, the steps below still run.
            for (int i = 0; i < 12; i++)
            {
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
                var c = StoryRegistry.Instance?.GetElement(caseId);
                if (c != null && !string.IsNullOrEmpty(c.sheetId) && !string.IsNullOrEmpty(c.forkId)) break;
                yield return null;
            }
            // If the view closed while waiting, the extras already taken from the pending list are
            // never adopted.
            if (!IsActive) yield break;
            MiroRo.Input.InputHandler.Instance?.ElementCreator?.ApplyPendingForkPrompt(caseId);
            AdoptForkExtras(caseId, extras);
            SettleForkCases(StoryRegistry.Instance?.GetElement(caseId)?.forkId);
            BuildFilmstrip();
            var placedFork = StoryRegistry.Instance?.GetElement(caseId)?.forkId;
            // Moves the case's fork to the top and refreshes silhouettes, but only if the case now
            // has a fork.
            if (!string.IsNullOrEmpty(placedFork)) { BumpToTop(placedFork); RefreshSilhouettes(false); }
        }
        /// <summary>
        /// Extra prompt elements follow the placed case: without a fork they are
        /// removed, otherwise they are stacked 3 units apart below the case.
        /// </summary>
        private void AdoptForkExtras(string placedCaseId, List<string> extras)
        {
            // Nothing to adopt, and nothing is removed.
            if (extras == null || extras.Count == 0) return;
            var reg = StoryRegistry.Instance;
            var c = reg?.GetElement(placedCaseId);
            if (c == null) return;
            if (string.IsNullOrEmpty(c.forkId))
            {
                foreach (var eid in extras) reg.RemoveElement(eid);
                return;
            }
            // Starting from a case at y 10, two extras land at y 13 and 16. Each extra copies the
            // case's sheet, page location, writer x and fork.
            float y = c.position.y;
            foreach (var eid in extras)
            {
                var e = reg.GetElement(eid); if (e == null) continue;
                y += 3f;
                e.position = new Vector2(c.position.x, y);
                e.sheetId = c.sheetId;
                e.pageLoc = c.pageLoc;
                e.writerX = c.writerX;
                e.forkId = c.forkId;
            }
            reg.MarkDirty();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
        }

        /// <summary>
        /// Returns desiredFlow unchanged in both branches. lane is the y of the first element
        /// WalkSheet returns, or the bubble's centre y if the sheet is empty. Only a non-empty
        /// sheet also gets its end markers pushed past desiredFlow.
        /// </summary>
        private float ClampToCanon(float desiredFlow, Bubble bubble, out float lane)
        {
            var walk = WalkSheet(bubble);
            if (walk.Count == 0)
            {
                lane = bubble.center.y;
                return desiredFlow;
            }
            var first = walk[0];
            lane = first.position.y;
            SlideEndMarkersPastContent(bubble.syntheticSheetId, desiredFlow);
            return desiredFlow;
        }

        /// <summary>
        /// Marks the registry dirty and recomputes connections only when a marker actually moved.
        /// </summary>
        private void SlideEndMarkersPastContent(string sheetId, float newestFlow)
        {
            if (SlideSheetMarkers(sheetId, newestFlow))
            {
                StoryRegistry.Instance?.MarkDirty();
                ConnectionRenderer.Instance?.ComputeConnectionsNow();
            }
        }

        /// <summary>
        /// Keeps a sheet's trunk end markers after its content and its trunk start
        /// markers before it. Returns whether any marker moved.
        /// </summary>
        private static bool SlideSheetMarkers(string sheetId, float newestFlow)
        {
            var reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(sheetId)) return false;
            // Here flow is position.x. A missing or empty sheet reports no movement.
            var onSheet = reg.GetElementsOnSheet(sheetId);
            if (onSheet == null || onSheet.Count == 0) return false;

            // Seeding both bounds with newestFlow counts the new element even before it is on the
            // sheet. Passing float.MinValue starts maxFlow at MinValue and minFlow at MaxValue, so
            // only existing content sets the bounds.
            float maxFlow = newestFlow;
            float minFlow = newestFlow > float.MinValue ? newestFlow : float.MaxValue;
            List<Element> ends = null;
            List<Element> starts = null;
            foreach (var el in onSheet)
            {
                // Suspended elements neither move nor set the bounds.
                if (el == null || el.suspended) continue;
                // A Turn's source half ends a sheet and its destination half starts one.
                bool isEnd = el.elementType == ElementType.EndOfChapter || (el.elementType == ElementType.Turn && !el.IsTurnDestinationHalf);
                bool isStart = el.elementType == ElementType.Beginning || (el.elementType == ElementType.Turn && el.IsTurnDestinationHalf);
                if (isEnd || isStart)
                {
                    // Markers with a branchId are left where they are; only trunk markers are
                    // collected.
                    if (!string.IsNullOrEmpty(el.branchId)) continue;
                    if (isEnd)
                    {
                        if (ends == null) ends = new List<Element>();
                        ends.Add(el);
                    }
                    else
                    {
                        if (starts == null) starts = new List<Element>();
                        starts.Add(el);
                    }
                }
                else if (!el.IsRider)
                {
                    // Rider elements do not set the bounds.
                    if (el.position.x > maxFlow) maxFlow = el.position.x;
                    if (el.position.x < minFlow) minFlow = el.position.x;
                }
            }

            bool moved = false;
            if (ends != null)
            {
                foreach (var m in ends)
                {
                    // Markers already past the content stay put. With maxFlow 40, an end marker at
                    // 35 or 40 moves to 40 + WRITER_ELEMENT_FLOW_GAP. On a sheet with no content
                    // and no newest flow, maxFlow stays at MinValue, so no end marker moves.
                    if (m.position.x <= maxFlow)
                    {
                        m.position = new Vector2(maxFlow + WRITER_ELEMENT_FLOW_GAP, m.position.y);
                        moved = true;
                    }
                }
            }
            // minFlow is still MaxValue only when there was no content and no newest flow. Start
            // markers are then left alone.
            if (starts != null && minFlow < float.MaxValue)
            {
                foreach (var s in starts)
                {
                    if (s.position.x > minFlow)
                    {
                        s.position = new Vector2(minFlow - WRITER_ELEMENT_FLOW_GAP, s.position.y);
                        moved = true;
                    }
                }
            }
            return moved;
        }

        /// <summary>
        /// Checks each distinct sheet once; HashSet.Add returns false for a sheet already seen.
        /// Passing float.MinValue means only current content sets the bounds. Riders are reconciled
        /// before the registry is marked dirty, and only if some marker moved.
        /// </summary>
        public static void EnforceSheetMarkersAllSheets()
        {
            var reg = StoryRegistry.Instance;
            if (reg == null) return;
            var seen = new HashSet<string>();
            bool moved = false;
            foreach (var el in reg.GetAllElements())
            {
                if (el != null && !string.IsNullOrEmpty(el.sheetId) && seen.Add(el.sheetId) && SlideSheetMarkers(el.sheetId, float.MinValue))
                    moved = true;
            }
            if (moved)
            {
                RiderSeating.Reconcile();
                reg.MarkDirty();
            }
        }

        private void OnPageClicked(Bubble bubble, RectTransform stageRt, Vector2 screenPos)
        {
            // Clicks are ignored while the view is inactive or an element is being edited.
            if (!IsActive || _editingElementId != null) return;
            // A pending placement takes priority over an armed type and the caret.
            if (!string.IsNullOrEmpty(_pendingPlacementId))
            {
                PulseLedger.Consume("place pending element on page");
                PlacePendingAt(bubble, stageRt, screenPos, true);
                return;
            }
            if (!_armedType.HasValue)
            {
                // A pulse is consumed only if a caret was actually on show.
                if (_activeCaretImage != null) PulseLedger.Consume("dismiss caret");
                ClearActiveCaret();
                return;
            }
            var type = _armedType.Value;
            // Disarming before creation means one click creates exactly one element.
            _armedType = null;
            PulseLedger.Consume("create armed element on page");
            // A null camera is what RectTransformUtility expects for a screen-space overlay
            // canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(stageRt, screenPos, null, out var local);
            // The page is read as 600 units of depth worth 10 flow units. A click at local y 300
            // gives depth 300 and flow sourceFlow + 5, and clicks at y 600 or higher give
            // sourceFlow.
            float depth = Mathf.Max(0f, 600f - local.y);
            float sourceFlow = BubbleManager.Instance != null ? BubbleManager.Instance.SheetSourceFlow(bubble) : 0f;
            _pendingWriterLeft = 0f;
            CreateElementAtData(type, new Vector2(sourceFlow + depth / 60f, bubble.center.y));
        }

        private void CreateElementAtData(ElementType type, Vector2 dataPos)
        {
            var reg = StoryRegistry.Instance;
            if (reg == null) return;
            string label;
            switch (type)
            {
                case ElementType.Turn: label = "turn the page"; break;
                case ElementType.EndOfChapter: label = "create an end of chapter"; break;
                case ElementType.Homecoming: label = "create a merge path"; break;
                default: label = "create a " + type.ToString().ToLower(); break;
            }
            // The checkpoint comes before any change, so undo brings back the state before
            // creation. Risk, for example, is labelled "create a risk".
            UndoSystem.Instance?.Checkpoint(label);
            if (type == ElementType.Turn) { CreateTurnPageAt(dataPos); return; }
            if (type == ElementType.Choice) { CreateReaderChoiceAt(dataPos); return; }

            var el = reg.CreateElementAt(type, dataPos, null, null);
            // Visuals are rebuilt before the null check, so they refresh even when creation fails.
            MiroRo.Grid.CardManager.Instance?.RebuildVisuals();
            if (el == null) return;
            if (_renderBubble != null) el.sheetId = _renderBubble.syntheticSheetId;
            ApplyPendingWriterPlacement(el.id);
            // Uses the new element's x as newestFlow, so trunk end markers land after it.
            if (_renderBubble != null) SlideEndMarkersPastContent(_renderBubble.syntheticSheetId, el.position.x);
            // Only dialogue and description ask ThreadThenEdit to settle.
            bool settle = type == ElementType.Dialogue || type == ElementType.Description;
            StartCoroutine(ThreadThenEdit(el.id, settle));
        }

        private void CreateTurnPageAt(Vector2 dataPos)
        {
            // The destination half is placed 20 flow units after the source. Callers have already
            // checked that StoryRegistry.Instance exists.
            var pair = StoryRegistry.Instance.CreateTurnPair(dataPos, new Vector2(dataPos.x + 20f, dataPos.y));
            if (pair.Item1 != null && _renderBubble != null) pair.Item1.sheetId = _renderBubble.syntheticSheetId;
            // The source half joins the current sheet. The destination half gets a sheet id of its
            // own, built from its id, and editing starts on it.
            if (pair.Item2 != null) pair.Item2.sheetId = "sheet_" + pair.Item2.id;
            MiroRo.Grid.CardManager.Instance?.RebuildVisuals();
            TurnThreadRenderer.Instance?.RebuildThreads();
            if (pair.Item2 != null) StartCoroutine(ThreadThenEdit(pair.Item2.id, false));
        }

        private void CreateReaderChoiceAt(Vector2 dataPos)
        {
            // A reader choice starts as a ChoiceCase element and is then edited through
            // EditNewChoice.
            var el = StoryRegistry.Instance.CreateElementAt(ElementType.ChoiceCase, dataPos, null, null);
            if (el != null && _renderBubble != null) el.sheetId = _renderBubble.syntheticSheetId;
            MiroRo.Grid.CardManager.Instance?.RebuildVisuals();
            if (el != null) StartCoroutine(EditNewChoice(el.id));
        }

        private void StepChoiceBranch(Element fork, int dir)
        {
            int n = fork.outgoingConnections.Count;
            // With one branch or none there is nothing to step through.
            if (n <= 1) return;
            UndoSystem.Instance?.CheckpointSelection("switch cards", true);
            int cur = SelectedBranchIndex(fork);
            // Adding n before the second modulo keeps the index non-negative, since C# % can
            // return negatives. With n 3, cur 0 and dir -1, the result is (-1 + 3) % 3 = 2.
            _forkBranchSel[fork.id] = ((cur + dir) % n + n) % n;
            BuildFilmstrip();
        }
    }
}
