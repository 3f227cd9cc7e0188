using System.Collections;
using System.Collections.Generic;
using System.Text;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// The page: one sheet's units laid out on a 720×1200 stage at their writer positions, with
    /// the geometry the drags, drops and reading order work in.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        // ───────────────────────── PAGE ─────────────────────────

        /// <summary>
        /// Builds the stage of <paramref name="b"/> in the filmstrip: the paper, its rule lines,
        /// every unit at its writer position (decks first, the units on them above), then the
        /// reading-order labels, the cover and the overlays.
        /// </summary>
        private void BuildPage(Bubble b, float x, float pageScale, float fitScale)
        {
            _renderBubble = b;
            _unitRT.Clear(); _unitVisual.Clear(); _unitTapeBox.Clear(); _unitTape.Clear();
            _unitOrderLabel.Clear(); _deckCards.Clear();

            var stageGo = new GameObject("Page_" + b.syntheticSheetId);
            stageGo.transform.SetParent(_filmstrip, false);
            var stage = stageGo.AddComponent<RectTransform>();
            // The strip's left-middle is the canvas centre, so the page centre lands x along it.
            stage.anchorMin = stage.anchorMax = new Vector2(0f, 0.5f);
            stage.pivot = new Vector2(0.5f, 0.5f);
            stage.sizeDelta = new Vector2(STACK_W, STACK_H);
            stage.anchoredPosition = new Vector2(x + _pageScreenWidth * 0.5f + PAGE_WELL_X, 0f);
            stage.localScale = new Vector3(pageScale, pageScale, 1f);
            _stage = stage;
            _pageStage = stage;

            var paper = new GameObject("Paper");
            paper.transform.SetParent(stage, false);
            var paperRt = paper.AddComponent<RectTransform>();
            paperRt.anchorMin = Vector2.zero; paperRt.anchorMax = Vector2.one;
            paperRt.offsetMin = Vector2.zero; paperRt.offsetMax = Vector2.zero;
            var paperImg = paper.AddComponent<Image>();
            paperImg.color = Palette.Parchment.Highlight;
            paperImg.raycastTarget = true;
            // A click on bare paper places what is in hand or dismisses the caret.
            AddClickPos(paper, pos => OnPageClicked(b, stage, pos));
            AddGridOverlay(stage);

            StoryRegistry reg = StoryRegistry.Instance;
            List<Element> walk = WalkSheet(b);
            var fronts = new HashSet<string>();
            foreach (Element e in walk)
                if (e.IsFork && SelectedCaseId(e) is string front) fronts.Add(front);

            var units = new List<WriterUnit>();
            foreach (Element e in walk)
            {
                if (e.IsCase || e.IsRider || IsMarkerType(e.elementType)) continue;
                // What is in hand shows as the ghost, not on the page.
                if (e.id == _pendingPlacementId) continue;
                // A tucked case's units stay under its card until the case comes to the front.
                if (!string.IsNullOrEmpty(e.branchId) && !fronts.Contains(e.branchId)
                    && !string.IsNullOrEmpty(reg?.GetElement(e.branchId)?.forkId)) continue;
                WriterUnit? u = BuildUnitFor(e);
                if (u != null) units.Add(u.Value);
            }
            // Decks lie under the units placed on them, however high the deck was bumped; a bumped
            // unit rises above the rest.
            float Z(Element e)
            {
                float z = _writerZ.TryGetValue(e.id, out float a) ? a : e.IsFork ? 0f : 1f;
                Element deck = CaseBelowFork(e) ? reg.GetElement(reg.GetElement(e.branchId).forkId) : null;
                return deck != null ? Mathf.Max(z, Z(deck) + 1f) : z;
            }
            units.Sort((p, q) =>
            {
                int byZ = Z(p.Element).CompareTo(Z(q.Element));
                return byZ != 0 ? byZ : CompareByFlow(p.Element, q.Element);
            });

            // Gaps for the caret sit between stem units, under the units themselves.
            Element upstream = null;
            foreach (WriterUnit u in units)
            {
                Element e = u.Element;
                if (e.IsFork || !string.IsNullOrEmpty(e.branchId) || e.parked) continue;
                int row = Mathf.Max(0, Mathf.FloorToInt(TopPxOf(e) / 60f));
                if (row > 0 && row < GRID_ROWS) AddInsertionAffordance(stage, b, upstream, e, row - 1);
                upstream = e;
            }

            foreach (WriterUnit u in units)
            {
                Element anchor = DeckAnchor(u.Element) ?? u.Element;
                PlaceWriterUnit(stage, u, LeftPxOf(anchor), TopPxOf(anchor));
                if (u.Element.parked) SetUnitOnSheet(u.Element.id, false);
            }
            // Each front card grows to hold what is placed on it above its ending row.
            FitDeckCardsToContent();
            ReapplyElementBounds();

            // The labels were just made blank, so the numbering must run even if nothing moved.
            _lastOrderSignature = null;
            RelabelOrderIfChanged();
            UpdateMiriRoCover(stage);
            RefreshSilhouettes(false);
            UpdatePlacementOverlay();
            UpdateCrownOverlay();
        }

        /// <summary>
        /// Lays one unit down on <paramref name="stage"/> with its top-left at (left, top) in page
        /// pixels: its rows, a tape with its order label, and a drag grip. Registers it in the
        /// unit maps under its element id.
        /// </summary>
        private void PlaceWriterUnit(RectTransform stage, WriterUnit u, float left, float top)
        {
            Element el = u.Element;
            var go = new GameObject("Unit_" + el.id);
            go.transform.SetParent(stage, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(left, -top);
            go.AddComponent<CanvasGroup>();

            int row = 0;
            foreach (ScriptLine line in u.Lines)
            {
                if (line.Fork != null) row += AddForkDeck(rt, line, row);
                else if (line.Bubble) row += AddDialogueBubble(rt, line, row);
                else row += AddLine(rt, line, row);
            }
            Rect vis = ChildBounds(rt, row);
            rt.sizeDelta = new Vector2(Mathf.Max(1f, vis.xMax), Mathf.Max(60f, row * 60f));
            _unitRT[el.id] = rt;
            _unitVisual[el.id] = vis;
            if (!_writerZ.ContainsKey(el.id)) _writerZ[el.id] = el.IsFork ? 0f : 1f;
            // A deck wears no tape: its cases carry the numbers, and AddForkDeck gave it its grip.
            if (el.IsFork) return;

            _unitTapeBox[el.id] = vis;
            GameObject tape = AddUnitTape(rt, vis, el);
            _unitTape[el.id] = tape;
            _unitOrderLabel[el.id] = tape.GetComponentInChildren<TextMeshProUGUI>();
            var wd = go.AddComponent<WriterDraggable>();
            wd.Owner = this;
            wd.ElementId = el.id;
            wd.Stage = stage;
            wd.Target = rt;
        }

        /// <summary>The box a unit's drawn rows cover, unit-local with y down.</summary>
        private static Rect ChildBounds(RectTransform unit, int rows)
        {
            float xMin = float.MaxValue, xMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            for (int i = 0; i < unit.childCount; i++)
            {
                var c = unit.GetChild(i) as RectTransform;
                if (c == null || c.anchorMin != c.anchorMax || c.anchorMin != new Vector2(0f, 1f)) continue;
                float cx = c.anchoredPosition.x - c.pivot.x * c.sizeDelta.x;
                float cy = -c.anchoredPosition.y - (1f - c.pivot.y) * c.sizeDelta.y;
                xMin = Mathf.Min(xMin, cx); xMax = Mathf.Max(xMax, cx + c.sizeDelta.x);
                yMin = Mathf.Min(yMin, cy); yMax = Mathf.Max(yMax, cy + c.sizeDelta.y);
            }
            if (xMin > xMax) return new Rect(60f, 0f, 600f, Mathf.Max(1, rows) * 60f);
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        /// <summary>What a unit reads as on the page: a dialogue bubble, a clipping or a receipt.</summary>
        private void AppendElementLines(List<ScriptLine> lines, Element el)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || el == null) return;
            switch (el.elementType)
            {
                case ElementType.Dialogue:
                    lines.Add(new ScriptLine(reg.GetLocalizedText(el.id) ?? "", false, el)
                    {
                        Bubble = true,
                        Speaker = reg.GetLanguageBankForElement(el.id)?.character?.Trim()
                    });
                    break;
                case ElementType.Description:
                    lines.Add(new ScriptLine(reg.GetLocalizedText(el.id) ?? "", false, el));
                    break;
                case ElementType.Action:
                    lines.Add(new ScriptLine(MiroRo.Grid.CardManager.BuildActionSentence(el), false, el));
                    break;
            }
        }

        /// <summary>The sheet's active elements, in flow order.</summary>
        private List<Element> WalkSheet(Bubble b)
        {
            var list = new List<Element>();
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || b == null) return list;
            var seen = new HashSet<string>();
            if (b.elementIds != null)
                foreach (string id in b.elementIds)
                    if (reg.GetElement(id) is Element e && e.IsActiveData && seen.Add(id)) list.Add(e);
            // Parked units still belong to the sheet even when the bubble left them out.
            if (!string.IsNullOrEmpty(b.syntheticSheetId))
                foreach (Element e in reg.GetElementsOnSheet(b.syntheticSheetId) ?? new List<Element>())
                    if (e != null && e.IsActiveData && seen.Add(e.id)) list.Add(e);
            list.Sort(CompareByFlow);
            return list;
        }

        // ───────────────────────── GEOMETRY ─────────────────────────

        private static float LeftPxOf(Element e) => e == null ? 0f : e.writerX;
        private static float TopPxOf(Element e) => e == null ? 0f : e.HasWriterY ? e.writerY : e.pageLoc * 60f;

        private static bool PointOnPage(float x, float top) =>
            x >= PageBoxLeft && x <= PageBoxRight && top >= PageBoxTop && top <= PageBoxBottom;

        /// <summary>How far right of a unit's left edge its content centre sits (the ghost is held there).</summary>
        private float PendingContentCenterX(Element el)
        {
            if (_placementCenterX >= 0f) return _placementCenterX;
            return el != null && el.IsCase ? 717.5f * 0.5f : 360f;
        }

        private float CaseCardHeight(string caseId)
        {
            Element c = StoryRegistry.Instance?.GetElement(caseId);
            return c != null && c.cardHeight > 0f ? Mathf.Clamp(c.cardHeight, CASE_CARD_MIN_H, CASE_CARD_MAX_H) : CASE_CARD_H;
        }

        /// <summary>The pointer in <paramref name="stage"/>'s frame: from its top-left corner, y down.</summary>
        private Vector2 StageTopLeft(RectTransform stage, PointerEventData e)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(stage, e.position, null, out Vector2 local);
            Rect r = stage.rect;
            return new Vector2(local.x - r.xMin, r.yMax - local.y);
        }

        /// <summary>True when the unit's centre, with its top-left at (left, top), is on the page.</summary>
        private bool IsContentOnSheet(string id, float left, float top)
        {
            Rect vis = _unitVisual.TryGetValue(id ?? "", out Rect v) ? v : new Rect(60f, 0f, 600f, 60f);
            return PointOnPage(left + vis.center.x, top + vis.center.y);
        }

        /// <summary>A unit's box on the stage in page pixels, if it is drawn.</summary>
        private bool UnitStageRect(string id, out Rect r)
        {
            r = default;
            if (!_unitRT.TryGetValue(id, out RectTransform rt) || rt == null) return false;
            Rect vis = _unitVisual.TryGetValue(id, out Rect v) ? v : new Rect(0f, 0f, rt.sizeDelta.x, rt.sizeDelta.y);
            r = new Rect(rt.anchoredPosition.x + vis.x, -rt.anchoredPosition.y + vis.y, vis.width, vis.height);
            return true;
        }

        /// <summary>
        /// Writes where a unit lies: its writer position, and while it is on the page its flow
        /// (pageLoc from its top, 60 px a step). A deck carries its cases along, and, outside a
        /// live drag (which moves them itself), the units on its cards.
        /// </summary>
        private void SetWriterPos(string id, float left, float top, bool onSheet)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            Element el = reg?.GetElement(id);
            if (el == null) return;
            Element anchor = DeckAnchor(el) ?? el;
            float dx = left - LeftPxOf(anchor), dy = top - TopPxOf(anchor);
            float sheetFlow = _renderBubble != null && BubbleManager.Instance != null
                ? BubbleManager.Instance.SheetSourceFlow(_renderBubble) : 0f;
            var moved = new List<Element> { el };
            if (el.IsFork)
                foreach (string cid in el.outgoingConnections)
                    if (reg.GetElement(cid) is Element c) moved.Add(c);
            foreach (Element m in moved)
            {
                m.writerX = left;
                m.writerY = top;
                if (!onSheet) continue;
                m.pageLoc = Mathf.Max(0f, top / 60f);
                m.position = new Vector2(sheetFlow + m.pageLoc, m.position.y);
            }
            if (el.IsFork && _draggingElementId != id && (dx != 0f || dy != 0f))
                foreach (string mid in ForkMemberIds(el))
                    if (reg.GetElement(mid) is Element m)
                    {
                        float mt = TopPxOf(m) + dy;
                        m.writerX += dx;
                        m.writerY = mt;
                        if (onSheet && m.sheetId == el.sheetId)
                        {
                            m.pageLoc = Mathf.Max(0f, mt / 60f);
                            m.position = new Vector2(sheetFlow + m.pageLoc, m.position.y);
                        }
                    }
            // Riders sit beside their host, so they are reseated once the host has moved.
            if (onSheet && HasAnchoredRiders(moved)) RiderSeating.Reconcile();
            reg.MarkDirty();
        }

        private static bool HasAnchoredRiders(List<Element> hosts)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return false;
            var ids = new HashSet<string>();
            foreach (Element h in hosts) ids.Add(h.id);
            foreach (Element r in reg.GetAllElements())
                if (r != null && r.IsRider && !string.IsNullOrEmpty(r.anchorId) && ids.Contains(r.anchorId)) return true;
            return false;
        }

        /// <summary>What moves with a unit: a deck's case members, or the riders anchored on a unit.</summary>
        private List<string> RidingMembersFor(string id)
        {
            var list = new List<string>();
            StoryRegistry reg = StoryRegistry.Instance;
            Element el = reg?.GetElement(id);
            if (el == null) return list;
            if (el.IsFork)
            {
                foreach (string mid in ForkMemberIds(el))
                    if (reg.GetElement(mid) is Element m && m.IsActiveData && !m.IsRider && !IsMarkerType(m.elementType)) list.Add(mid);
                return list;
            }
            foreach (Element r in reg.GetAllElements())
                if (r != null && r.IsRider && r.anchorId == id) list.Add(r.id);
            return list;
        }

        /// <summary>Settles where the riding members ended up once a drag lets go.</summary>
        private void CommitMembers(List<string> members)
        {
            if (members == null) return;
            StoryRegistry reg = StoryRegistry.Instance;
            foreach (string mid in members)
            {
                Element m = reg?.GetElement(mid);
                if (m == null || m.IsRider) continue;
                float l = LeftPxOf(m), t = TopPxOf(m);
                SetWriterPos(mid, l, t, IsContentOnSheet(mid, l, t));
            }
        }

        /// <summary>
        /// One step of a live drag: the riding members follow by (dx, dy), and a plain unit
        /// joins the case whose front card its centre is over (or the stem when none).
        /// </summary>
        private void RecomputeMembershipLive(string id, List<string> riding, float dx, float dy)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            if (riding != null)
                foreach (string mid in riding)
                {
                    Element m = reg.GetElement(mid);
                    if (m == null) continue;
                    if (_unitRT.TryGetValue(mid, out RectTransform mrt) && mrt != null)
                        mrt.anchoredPosition += new Vector2(dx, -dy);
                    if (m.IsRider) continue;
                    float t = TopPxOf(m) + dy;
                    m.writerX += dx;
                    m.writerY = t;
                }
            Element el = reg.GetElement(id);
            if (el == null || el.IsFork || el.IsCase || IsMarkerType(el.elementType)) return;
            if (!UnitStageRect(id, out Rect r)) return;
            string claim = BranchClaimAt(r.center.x, r.center.y, id);
            if (claim != el.branchId)
            {
                el.branchId = claim;
                reg.MarkDirty();
            }
        }

        /// <summary>After a card shrank: its units whose centre left the card go back to the stem.</summary>
        private void ReleaseMembersOffCard(string caseId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            foreach (string mid in MembersOfCase(caseId))
            {
                if (!UnitStageRect(mid, out Rect r)) continue;
                string claim = BranchClaimAt(r.center.x, r.center.y, mid);
                if (claim == caseId || !(reg.GetElement(mid) is Element m)) continue;
                m.branchId = claim;
                reg.MarkDirty();
            }
        }

        /// <summary>Re-reads each deck's front card and box from what is drawn (after a resize or a move).</summary>
        private void ReapplyElementBounds()
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            foreach (var kv in _deckCards)
            {
                Element fork = reg.GetElement(kv.Key);
                if (fork == null || kv.Value == null || fork.outgoingConnections.Count == 0) continue;
                int idx = SelectedBranchIndex(fork);
                RectTransform card = idx < kv.Value.Count ? kv.Value[idx] : null;
                if (card == null || card.parent == null) continue;
                var deck = card.parent as RectTransform;
                float deckTop = deck != null ? -deck.anchoredPosition.y : 0f;
                _unitVisual[SelectedCaseId(fork)] = new Rect(card.anchoredPosition.x, deckTop - card.anchoredPosition.y,
                    card.sizeDelta.x, card.sizeDelta.y);
                if (deck != null)
                {
                    float bottom = deckTop - card.anchoredPosition.y + card.sizeDelta.y + 22f;
                    deck.sizeDelta = new Vector2(deck.sizeDelta.x, Mathf.Max(deck.sizeDelta.y, bottom - deckTop));
                    _unitVisual[fork.id] = new Rect(0f, deckTop, deck.sizeDelta.x, deck.sizeDelta.y);
                }
            }
        }

        /// <summary>The case whose front card holds the page point (x, top), topmost deck first; null for the stem.</summary>
        private string BranchClaimAt(float x, float top, string selfId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return null;
            string best = null;
            float bestZ = float.MinValue;
            foreach (var kv in _deckCards)
            {
                Element fork = reg.GetElement(kv.Key);
                if (fork == null || fork.id == selfId || !_unitRT.TryGetValue(fork.id, out RectTransform unit) || unit == null) continue;
                string front = SelectedCaseId(fork);
                if (front == null || front == selfId || !_unitVisual.TryGetValue(front, out Rect card)) continue;
                var onStage = new Rect(unit.anchoredPosition.x + card.x, -unit.anchoredPosition.y + card.y, card.width, card.height);
                if (!onStage.Contains(new Vector2(x, top))) continue;
                float z = _writerZ.TryGetValue(fork.id, out float fz) ? fz : 0f;
                if (z >= bestZ) { bestZ = z; best = front; }
            }
            return best;
        }

        /// <summary>Other units whose boxes overlap this one's.</summary>
        private IEnumerable<string> UnitsOverlapping(string id)
        {
            var hits = new List<string>();
            if (!UnitStageRect(id, out Rect mine)) return hits;
            foreach (string other in new List<string>(_unitRT.Keys))
            {
                if (other == id || !(StoryRegistry.Instance?.GetElement(other) is Element e) || e.IsCase) continue;
                if (UnitStageRect(other, out Rect r) && r.Overlaps(mine)) hits.Add(other);
            }
            return hits;
        }

        private float TopZ()
        {
            float top = 1f;
            foreach (float z in _writerZ.Values) top = Mathf.Max(top, z);
            return top;
        }

        /// <summary>Raises a unit over the rest; a deck takes the units on its cards up with it.</summary>
        private void BumpToTop(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            float top = TopZ() + 1f;
            if (!_bumpedFromZ.ContainsKey(id)) _bumpedFromZ[id] = _writerZ.TryGetValue(id, out float z) ? z : 1f;
            _writerZ[id] = top;
            if (_unitRT.TryGetValue(id, out RectTransform rt) && rt != null) rt.SetAsLastSibling();
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null || !el.IsFork) return;
            foreach (string mid in RidingMembersFor(id))
            {
                _writerZ[mid] = top + 1f;
                if (_unitRT.TryGetValue(mid, out RectTransform mrt) && mrt != null) mrt.SetAsLastSibling();
            }
        }

        /// <summary>Lets go of the lift a drag gave a unit; the next build restores the order.</summary>
        private void ReleaseBump(string id)
        {
            if (id == null || !_bumpedFromZ.TryGetValue(id, out float z)) return;
            _writerZ[id] = z;
            _bumpedFromZ.Remove(id);
        }

        // ───────────────────────── READING ORDER ─────────────────────────

        /// <summary>A unit's page location, in flow steps, from where its top is.</summary>
        private float ResolveSymbol(Element e) => e == null ? 0f : UnitTopY(e) / 60f;

        /// <summary>
        /// The lowest other unit not below <paramref name="el"/>, which a cut unit reads after.
        /// The cut unit itself and those below it don't count: it is seated from this, so it
        /// would move down on every rebuild.
        /// </summary>
        private Element PlantedOrderSymbol(Element el)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            Element lowest = null;
            float lowestTop = float.MinValue, ownTop = UnitTopY(el);
            var ids = new List<string>(_unitOrderLabel.Keys);
            ids.AddRange(_deckCards.Keys);
            foreach (string id in ids)
            {
                Element e = reg?.GetElement(id);
                if (e == null) continue;
                float t = UnitTopY(e);
                if (e != el && t > lowestTop && t <= ownTop) { lowestTop = t; lowest = e; }
            }
            return lowest ?? el;
        }

        /// <summary>True for a unit on a fork's case: it reads after its fork, however high it sits.</summary>
        private static bool CaseBelowFork(Element el)
        {
            if (el == null || string.IsNullOrEmpty(el.branchId)) return false;
            return !string.IsNullOrEmpty(StoryRegistry.Instance?.GetElement(el.branchId)?.forkId);
        }

        /// <summary>The units on a case: active elements whose branch is the case, markers and riders aside.</summary>
        private List<string> MembersOfCase(string caseId)
        {
            var ids = new List<string>();
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(caseId)) return ids;
            foreach (Element e in reg.GetAllElements())
                if (e != null && e.IsActiveData && e.branchId == caseId && !e.IsCase && !e.IsFork
                    && !e.IsRider && !IsMarkerType(e.elementType)) ids.Add(e.id);
            return ids;
        }

        /// <summary>The deck's front: the chosen case, held inside the fork's case count.</summary>
        private int SelectedBranchIndex(Element fork)
        {
            int n = fork?.outgoingConnections?.Count ?? 0;
            if (n == 0) return 0;
            int sel = _forkBranchSel.TryGetValue(fork.id, out int s) ? s : 0;
            return Mathf.Clamp(sel, 0, n - 1);
        }

        private string SelectedCaseId(Element fork)
        {
            if (fork == null || fork.outgoingConnections == null || fork.outgoingConnections.Count == 0) return null;
            return fork.outgoingConnections[SelectedBranchIndex(fork)];
        }

        /// <summary>The element that holds a deck's writer position (its first case); null for a plain unit.</summary>
        private static Element DeckAnchor(Element el)
        {
            if (el == null || !el.IsFork || el.outgoingConnections == null) return null;
            StoryRegistry reg = StoryRegistry.Instance;
            foreach (string cid in el.outgoingConnections)
                if (reg?.GetElement(cid) is Element c) return c;
            return null;
        }

        /// <summary>The sheet a turn's other half is on, or null while it leads nowhere yet.</summary>
        private static string TurnDestinationSheetId(Element turn)
        {
            if (turn == null || string.IsNullOrEmpty(turn.pairedTurnId)) return null;
            return StoryRegistry.Instance?.GetElement(turn.pairedTurnId)?.sheetId;
        }

        // ───────────────────────── SILHOUETTES ─────────────────────────

        /// <summary>
        /// Outlines the front card a held or dragged unit would join if let go now; the outline
        /// of a card it has left fades away.
        /// </summary>
        private void RefreshSilhouettes(bool animate)
        {
            if (_stage == null) { ClearSilhouettes(); return; }
            string claim = null;
            string id = _draggingElementId ?? _pendingPlacementId;
            if (!string.IsNullOrEmpty(id))
            {
                if (id == _draggingElementId && UnitStageRect(id, out Rect r))
                    claim = BranchClaimAt(r.center.x, r.center.y, id);
                else if (id == _pendingPlacementId && _placementPreview != null)
                    claim = BranchClaimAt(_placementPreview.anchoredPosition.x + PendingContentCenterX(StoryRegistry.Instance?.GetElement(id)),
                        -_placementPreview.anchoredPosition.y + 30f, id);
            }
            _silhouettes.RemoveAll(s => s == null);
            bool kept = false;
            foreach (GameObject s in _silhouettes)
            {
                bool mine = claim != null && s.name == "Silhouette_" + claim;
                kept |= mine;
                var fade = s.GetComponent<SilhouetteFade>();
                if (fade != null) fade.Target = mine ? 1f : 0f;
            }
            if (claim == null || kept) return;
            foreach (var kv in _deckCards)
            {
                Element fork = StoryRegistry.Instance?.GetElement(kv.Key);
                if (fork == null || SelectedCaseId(fork) != claim) continue;
                if (!_unitRT.TryGetValue(fork.id, out RectTransform unit) || !_unitVisual.TryGetValue(claim, out Rect card)) continue;
                var go = new GameObject("Silhouette_" + claim);
                go.transform.SetParent(_stage, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(unit.anchoredPosition.x + card.x, unit.anchoredPosition.y - card.y);
                rt.sizeDelta = card.size;
                AddSolidRectOutline(rt, 6f, Palette.WithAlpha(Palette.GetTriple(fork.elementType).Shadow, 0.8f));
                var cg = go.AddComponent<CanvasGroup>();
                cg.alpha = animate ? 0f : 1f;
                cg.blocksRaycasts = false;
                go.AddComponent<SilhouetteFade>().Target = 1f;
                _silhouettes.Add(go);
                return;
            }
        }

        private void ClearSilhouettes()
        {
            foreach (GameObject s in _silhouettes)
                if (s != null) Destroy(s);
            _silhouettes.Clear();
        }

        // ───────────────────────── THE BIN ─────────────────────────

        /// <summary>
        /// Drops the bin's top item where the pointer let go: back on the page at that spot, or,
        /// off the page, nowhere (it stays in the bin). What went into the bin with it comes back
        /// with it.
        /// </summary>
        private void TryRestoreFromBin(string id, PointerEventData e, Vector2 grab)
        {
            _draggingElementId = null;
            StoryRegistry reg = StoryRegistry.Instance;
            Element el = reg?.GetElement(id);
            if (el == null || _stage == null || _renderBubble == null || PointerOverBin(e))
            {
                RenderRecycleBinTop();
                return;
            }
            Vector2 at = StageTopLeft(_stage, e) - grab;
            if (!IsContentOnSheet(id, at.x, at.y))
            {
                RenderRecycleBinTop();
                return;
            }
            UndoSystem.Instance?.Checkpoint("restore from the bin");
            var back = new List<string> { id };
            back.AddRange(BinWardIds(el));
            foreach (string bid in back)
            {
                ElementBankBridge.ReactivateElementData(bid);
                BankManager.Instance?.ElementPositions?.Reactivate(bid);
            }
            _recycled.Remove(id);
            _recycledHome.Remove(id);
            el.parked = false;
            el.branchId = BranchClaimAt(at.x + (_unitVisual.TryGetValue(id, out Rect v) ? v.center.x : 360f), at.y + 30f, id);
            SetWriterPos(id, at.x, at.y, true);
            AdoptOntoCurrentSheet(id);
            reg.MarkDirty();
            reg.NotifyChanged();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();
            MiroRo.Analytics.PulseLedger.Consume("take something back out of the bin");
            Debug.Log($"[Bin] restored {id} onto {_renderBubble.syntheticSheetId} at ({at.x:0},{at.y:0})");
            BuildFilmstrip();
        }

        // ───────────────────────── DECK PARTS ─────────────────────────

        /// <summary>A soft shadow under a card, a little taller so it shows below it.</summary>
        private static void AddCardShadow(Transform card, float w, float h)
        {
            var go = new GameObject("CardShadow");
            go.transform.SetParent(card, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(w, h + 52f);
            rt.anchoredPosition = new Vector2(6f, 0f);
            var img = go.AddComponent<Image>();
            img.color = Palette.WithAlpha(Palette.TrueBlack, 0.22f);
            img.raycastTarget = false;
        }

        /// <summary>The card photo cropped to the card's height, so a short card isn't squashed.</summary>
        private static RawImage AddCroppedCardFace(Transform face, float h, Color tint, bool showPaperNub)
        {
            var go = new GameObject("CardFace");
            go.transform.SetParent(face, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var raw = go.AddComponent<RawImage>();
            Sprite s = ResizeBaseCardSprite;
            raw.texture = s != null ? s.texture : null;
            raw.uvRect = CropUv(s, h / CASE_CARD_MAX_H);
            raw.color = tint;
            raw.raycastTarget = true;
            if (showPaperNub)
            {
                // The nub is the torn corner that says this is paper, not a panel.
                var nub = new GameObject("PaperNub");
                nub.transform.SetParent(go.transform, false);
                var nrt = nub.AddComponent<RectTransform>();
                nrt.anchorMin = nrt.anchorMax = new Vector2(1f, 0f);
                nrt.pivot = new Vector2(1f, 0f);
                nrt.sizeDelta = new Vector2(26f, 26f);
                var img = nub.AddComponent<Image>();
                img.color = Palette.WithAlpha(Palette.Parchment.Shadow, 0.35f);
                img.raycastTarget = false;
            }
            return raw;
        }

        /// <summary>The top <paramref name="frac"/> of the sprite, as a uv window.</summary>
        private static Rect CropUv(Sprite s, float frac)
        {
            frac = Mathf.Clamp01(frac);
            if (s == null || s.texture == null) return new Rect(0f, 1f - frac, 1f, frac);
            float tw = s.texture.width, th = s.texture.height;
            Rect r = s.rect;
            float h = r.height * frac;
            return new Rect(r.x / tw, (r.y + r.height - h) / th, r.width / tw, h / th);
        }

        /// <summary>The grip on a front card's bottom edge that resizes it.</summary>
        private void AddCardResizeArrow(Transform face, RectTransform card, RawImage crop, string caseId)
        {
            var go = new GameObject("ResizeGrip");
            go.transform.SetParent(face, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(120f, 28f);
            var img = go.AddComponent<Image>();
            img.color = Palette.WithAlpha(Palette.OffBlack, 0.25f);
            img.raycastTarget = true;
            var h = go.AddComponent<CardResizeHandle>();
            h.Owner = this;
            h.CaseId = caseId;
            h.CardRoot = card;
            h.FrontCrop = crop;
            h.MinH = CASE_CARD_MIN_H;
            h.MaxH = CASE_CARD_MAX_H;
            go.AddComponent<CanvasGroup>();
        }

        /// <summary>The "+" beside a deck that adds a case after the front one.</summary>
        private GameObject AddForkAddCircle(Transform deck, Element fork, float top)
        {
            var go = new GameObject("ForkAdd");
            go.transform.SetParent(deck, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(56f, 56f);
            rt.anchoredPosition = new Vector2(717.5f + FORK_TAB_ROOM * 0.5f, -top - 28f);
            var img = go.AddComponent<Image>();
            img.sprite = HandleDiscSprite;
            img.color = Palette.GetTriple(fork.elementType).Highlight;
            img.raycastTarget = true;
            var label = NewLabel(go.transform, "+", Palette.OffBlack);
            label.fontSize = 40f;
            var hs = go.AddComponent<HoverScale>();
            hs.target = rt;
            hs.scaleFromCenter = true;
            string forkId = fork.id;
            AddClick(go, () =>
            {
                if (!CanOpenEditQuiz()) return;
                Element f = StoryRegistry.Instance?.GetElement(forkId);
                Element after = StoryRegistry.Instance?.GetElement(SelectedCaseId(f));
                if (f == null || after == null) return;
                UndoSystem.Instance?.Checkpoint("add a case");
                Element c = AddCaseToFork(f, after);
                if (c == null) return;
                int idx = f.outgoingConnections.IndexOf(c.id);
                if (idx >= 0) _forkBranchSel[f.id] = idx;
                BuildFilmstrip();
                OpenEmptyCaseQuiz(c.id, f.elementType);
            });
            return go;
        }

        /// <summary>The deck's header above its cards: the kind of fork and its question.</summary>
        private void AddForkDeckHeader(Transform deck, Element fork, float w)
        {
            var go = new GameObject("DeckHeader");
            go.transform.SetParent(deck, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, 64f);
            rt.anchoredPosition = new Vector2(0f, -2f);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
            if (font != null) tmp.font = font;
            Element front = StoryRegistry.Instance?.GetElement(SelectedCaseId(fork));
            string right = ForkHeaderRight(fork, front, SelectedBranchIndex(fork));
            tmp.text = ForkTypeLabel(fork.elementType).ToUpperInvariant() + ": " + ForkPromptText(fork)
                + (string.IsNullOrEmpty(right) ? "" : "   " + right);
            tmp.fontSize = 26f;
            tmp.color = Palette.GetTriple(fork.elementType).Shadow;
            tmp.alignment = TextAlignmentOptions.BottomLeft;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.raycastTarget = true;
            string forkId = fork.id;
            AddEditGesture(go, () => EditForkPromptViaQuiz(forkId));
        }

        /// <summary>
        /// Turns the deck one case on: the front card slides off to the back while the next
        /// flips face up, then the deck is rebuilt on its new front. Clicks during the move queue.
        /// </summary>
        private IEnumerator AnimateAdvance(Element fork, List<RectTransform> cards)
        {
            string forkId = fork.id;
            _deckAnimating.Add(forkId);
            int n = cards.Count;
            int front = SelectedBranchIndex(fork);
            RectTransform leaving = cards[front];
            RectTransform coming = cards[(front + 1) % n];
            Vector2 from = leaving != null ? leaving.anchoredPosition : Vector2.zero;
            Vector2 to = from + new Vector2(TabPokeX(n - 1), -TabStaggerY(n - 1));
            Vector2 ctrl = from + new Vector2(FORK_TAB_ROOM * 2f, 80f);
            Vector2 comeFrom = coming != null ? coming.anchoredPosition : Vector2.zero;
            const float dur = 0.35f;
            for (float t = 0f; t < dur; t += Time.unscaledDeltaTime)
            {
                float k = SCurve(t / dur);
                if (leaving != null) leaving.anchoredPosition = Bez(from, ctrl, to, k);
                if (coming != null)
                {
                    coming.anchoredPosition = Vector2.Lerp(comeFrom, from, k);
                    SetCardFacing(coming, Mathf.Lerp(180f, 0f, k));
                    coming.SetAsLastSibling();
                }
                yield return null;
            }
            _deckAnimating.Remove(forkId);
            Element now = StoryRegistry.Instance?.GetElement(forkId);
            AdvanceForkDeck(now);
            // A click that came in mid-move turns the deck once more.
            if (_deckPendingAdvance.Remove(forkId) && now != null) OnCycleBandClicked(now);
        }

        /// <summary>Keeps each front card tall enough for what is placed on it.</summary>
        private void FitDeckCardsToContent()
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null) return;
            foreach (var kv in _deckCards)
            {
                Element fork = reg.GetElement(kv.Key);
                string caseId = SelectedCaseId(fork);
                if (caseId == null || !_unitVisual.TryGetValue(caseId, out Rect card) || !_unitRT.TryGetValue(fork.id, out RectTransform unit)) continue;
                float cardTop = -unit.anchoredPosition.y + card.y;
                float need = card.height;
                foreach (string mid in MembersOfCase(caseId))
                    if (UnitStageRect(mid, out Rect r)) need = Mathf.Max(need, r.yMax - cardTop + 90f);
                int idx = SelectedBranchIndex(fork);
                RectTransform rt = idx < kv.Value.Count ? kv.Value[idx] : null;
                if (rt == null || need <= rt.sizeDelta.y + 0.5f) continue;
                need = Mathf.Min(need, CASE_CARD_MAX_H);
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, need);
                _unitVisual[caseId] = new Rect(card.x, card.y, card.width, need);
            }
        }

        /// <summary>Sets the largest font (from max down to min) at which the text fits the box; returns its height.</summary>
        private static float FitParagraph(TextMeshProUGUI tmp, float width, float maxH, float maxFont, float minFont)
        {
            tmp.enableWordWrapping = true;
            float size = maxFont;
            float h = 0f;
            for (; size >= minFont; size -= 2f)
            {
                tmp.fontSize = size;
                h = tmp.GetPreferredValues(tmp.text, width, 0f).y;
                if (h <= maxH) break;
            }
            tmp.fontSize = Mathf.Max(size, minFont);
            return Mathf.Max(h, maxH);
        }

        /// <summary>
        /// A History Check case's conditions as one sentence of links: each clause edits its
        /// condition, and the joining word flips all/any.
        /// </summary>
        private static string EvaluateHeaderText(string caseId, List<EvaluateConditionData> conditions)
        {
            string join = ForkComputer.CaseMatchesAny(caseId) ? Loc.T("or") : Loc.T("and");
            var sb = new StringBuilder();
            for (int i = 0; i < conditions.Count; i++)
            {
                if (i > 0) sb.Append(" <u><link=\"").Append(FLIP_LINK).Append("\">").Append(join).Append("</link></u> ");
                string clause = LayoutMakerViewMode.EvalConditionPlain(conditions[i]) ?? "";
                sb.Append("<link=\"").Append(CONDITION_LINK).Append(conditions[i].Id).Append("\"><noparse>")
                    .Append(clause).Append("</noparse></link>");
            }
            return sb.ToString();
        }

        /// <summary>What a case card says: its own label, or "" while the case is still empty.</summary>
        private static string ForkContents(ElementType forkType, Element caseEl)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || caseEl == null) return "";
            if (forkType != ElementType.Evaluate && string.IsNullOrWhiteSpace(reg.GetLocalizedText(caseEl.id))) return "";
            if (forkType == ElementType.Evaluate && ForkComputer.IsCaseEmpty(caseEl.id)) return "";
            return (SheetGraph.CaseLabel(reg, caseEl.id) ?? "").Trim();
        }

        /// <summary>The choice's gate, as the tag on its card says it.</summary>
        private static string GateTagText(string caseId)
        {
            ChoiceCaseData c = BankManager.Instance?.ChoiceCases?.Get(caseId);
            if (c == null || string.IsNullOrEmpty(c.gate_global)) return Loc.T("always shown");
            if (c.gate_key_event) return Loc.T("shown if") + " " + LayoutMakerViewMode.KeyEventPhrase(c.gate_global);
            return Loc.T("shown if") + " " + c.gate_global + " " + c.gate_operator + " " + c.gate_value;
        }

        private static string WeightTagText(string caseId)
        {
            RiskCaseData r = BankManager.Instance?.RiskCases?.Get(caseId);
            return string.Format(Loc.T("weight {0}"), (r?.weight ?? 1f).ToString("0.##"));
        }

        /// <summary>True once a case says something of its own (text, or conditions for a History Check).</summary>
        private static bool IdentityHasText(Element caseEl)
        {
            if (caseEl == null) return false;
            if (caseEl.elementType == ElementType.EvaluateCase) return !ForkComputer.IsCaseEmpty(caseEl.id);
            return !string.IsNullOrWhiteSpace(StoryRegistry.Instance?.GetLocalizedText(caseEl.id));
        }

        /// <summary>Lets clicks through the see-through parts of a sprite, where the sprite allows it.</summary>
        private static void TrySetAlphaHitTest(Image img, float threshold)
        {
            if (img == null || img.sprite == null || img.sprite.texture == null) return;
            img.alphaHitTestMinimumThreshold = threshold;
        }
    }
}
