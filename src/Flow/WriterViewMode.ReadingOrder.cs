using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Analytics;

namespace MiroRo.Flow
{
    /// <summary>
    /// Writer View: the page's bubbles written out in reading order, choices as stacked
    /// card decks, and a cover over whatever lies past a miriro.
    /// </summary>
    public partial class WriterViewMode : MonoBehaviour
    {
        // ---- Moving things across chapters ------------------------------------------

        void RehomeToChapter(Element el, string chapterId) {
            // Nothing is moved when there is no registry or no element.
            StoryRegistry sr = StoryRegistry.Instance;
            if (sr == null || el == null) return;
            // An element travels with the cases that hang off it.
            List<string> drag = new List<string> { el.id };
            drag.AddRange(ForkWardIds(el));
            // A rider travels with the element it is anchored to.
            HashSet<string> dragSet = new HashSet<string>(drag);
            foreach (Element f in sr.GetAllElementsEverywhere()) {
                if (f != null && f.IsRider && f.anchorId != null && dragSet.Contains(f.anchorId) && !dragSet.Contains(f.id)) drag.Add(f.id);
            }
            // A turn whose partner stays behind can't cross the chapter line wired: the
            // pairing is cut on both sides and the turn is retired.
            foreach (string id in new List<string>(drag)) {
                Element cur = sr.GetElement(id);
                if (cur == null || cur.elementType != ElementType.Turn) continue;
                string partner = cur.pairedTurnId;
                if (string.IsNullOrEmpty(partner) || dragSet.Contains(partner)) continue;
                BankManager bank = BankManager.Instance;
                Element partnerEl = sr.GetElement(partner);
                // The pairing is cleared on both elements and on the partner's bank row, so no
                // side still points at the retired turn.
                cur.pairedTurnId = null;
                if (partnerEl != null) partnerEl.pairedTurnId = null;
                ElementPositionData pd = bank?.ElementPositions?.Get(partner);
                if (pd != null) { pd.paired_turn_id = ""; bank.ElementPositions.Update(pd); }
                sr.RemoveElement(id);
                // The retired turn is taken out of drag, so it gets no chapter stamp and no media
                // follow.
                drag.Remove(id);
                PulseLedger.Note("portal cut " + id + "↔" + partner + " at the chapter line");
                Debug.Log("[WriterView] " + id + " crossed into " + chapterId + " without its partner " + partner + " — portal cut; " + id + " retired, " + partner + " stays unwired");
            }
            int n = 0;
            int follows = 0;
            foreach (string id in drag) {
                // The bank row names the chapter it was filed under; an unfiled row
                // belongs to the first chapter.
                string stampedChapter = (ElementBankBridge.GetElementData(id) as ElementData)?.chapter;
                string sourceChapter = string.IsNullOrEmpty(stampedChapter) ? sr.FirstChapterId : stampedChapter;
                // A row already filed under the target chapter only gets its chapter restamped.
                // Its media is not moved and it is not counted in n.
                if (sourceChapter == chapterId) {
                    sr.SetChapterOf(id, chapterId);
                } else {
                    // Follow runs before SetChapterOf, while the element still reports its source
                    // chapter. Its return value is summed as a file count.
                    follows += ChapterMedia.Follow(id, sourceChapter, chapterId);
                    sr.SetChapterOf(id, chapterId);
                    n++;
                }
            }
            // Logged only when at least one row really changed chapter.
            if (n > 0) Debug.Log($"[WriterView] {el.id} arrived from another chapter — {n} row(s) filed under {chapterId}, {follows} file(s) followed");
        }

        static void ForkChangedSheets(Element fork) {
            if (fork == null || !fork.IsFork) return;
            foreach (string caseId in fork.outgoingConnections ?? new List<string>()) {
                ParkCaseTurn(caseId);
                ReseatBranchTerminal(caseId);
            }
        }

        static void ReseatBranchTerminal(string caseId) {
            StoryRegistry sr = StoryRegistry.Instance;
            Element tip = sr?.GetElement(caseId);
            if (tip == null) return;
            Vector2 at = BranchTailPos(sr, tip);
            Element t = FindBranchTurn(caseId);
            if (t != null) t.position = at;
            // A closed end-of-chapter is preferred. The open one is used only when no closed one
            // exists.
            Element eoc = FindBranchEoc(caseId, parked: false) ?? FindBranchEoc(caseId, parked: true);
            if (eoc != null) eoc.position = at;
        }

        void StampParked(string id, bool parked) {
            Element e = StoryRegistry.Instance?.GetElement(id);
            // The registry is marked dirty only when the flag really changes.
            if (e != null && e.parked != parked) {
                e.parked = parked;
                StoryRegistry.Instance?.MarkDirty();
            }
        }

        void SetUnitAlpha(string id, float alpha) {
            if (_unitRT.TryGetValue(id, out RectTransform rt) && rt != null) {
                CanvasGroup cg = rt.GetComponent<CanvasGroup>();
                if (cg != null) cg.alpha = alpha;
            }
        }

        // Where a unit's top sits on the page: its drawn card if there is one, else the
        // stored writer row, else its page location in rows.
        float UnitTopY(Element e) {
            if (e == null) return 0f;
            if (_unitRT.TryGetValue(e.id, out RectTransform rt) && rt != null) {
                float top = -rt.anchoredPosition.y;
                if (_unitTapeBox.TryGetValue(e.id, out Rect box)) return top + box.y;
                // With no tape box recorded, 68 is used, the same top pad the fork deck uses above
                // its cards.
                return top + 68f;
            }
            // Undrawn units fall back to 60 per page row. For example, pageLoc 3 gives 180.
            return e.HasWriterY ? e.writerY : e.pageLoc * 60f;
        }

        // ---------------------------------------------------------------------
        // Route of reading — THE order
        //
        // ONE comparator (x, then id), applied by every pass that writes a position down.
        // ---------------------------------------------------------------------
        void ReconcileFlowToPage() {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null || _renderBubble == null) return;
            // The sheet's own element spacing, read before anything on it moves.
            float sourceFlow = BubbleManager.Instance != null
                ? BubbleManager.Instance.SheetSourceFlow(_renderBubble) : 0f;
            bool changed = false;
            // Starts just below zero so the first unit read has a predecessor to be measured
            // against.
            float prev = -0.01f;
            int floored = 0;

            void Seat(Element e, float loc) {
                if (SeatAtFlow(e, sourceFlow, loc)) changed = true;
            }
            WalkReadingOrder(true,
                delegate(Element fork) {
                    // The fork stays at its own x, where ForkManager puts it (its cases' centre).
                    // Each case member is seated at its own symbol, but never before its fork.
                    float f = fork.position.x - sourceFlow;
                    Seat(fork, f);
                    foreach (string cid in fork.outgoingConnections ?? new List<string>()) {
                        foreach (string mid in MembersOfCase(cid) ?? new List<string>()) {
                            Element e = registry.GetElement(mid);
                            if (e != null) Seat(e, Mathf.Max(ResolveSymbol(e), f + RouteTimeUnit));
                        }
                    }
                },
                delegate(Element el, bool cut) {
                    // A cut is a sheet change, and a sheet change reads later than
                    // every element on this sheet.
                    float loc = cut
                        ? ResolveSymbol(PlantedOrderSymbol(el)) + DropExceedsMargin
                        : CaseBelowFork(el) ? Mathf.Max(ResolveSymbol(el), prev + RouteTimeUnit)
                        : ResolveSymbol(el);
                    // A unit that measures at or before the one read before it is pushed forward
                    // by one RouteTimeUnit. For example, with prev = 3 and a measured 2.5, it is
                    // seated at 3 + RouteTimeUnit. The page order wins over stored positions.
                    if (loc <= prev + RouteTimeMargin) {
                        loc = prev + RouteTimeUnit;
                        floored++;
                    }
                    Seat(el, loc);
                    // prev follows the seated value, not the measured one, so later floors build
                    // on earlier ones.
                    prev = loc;
                });
            // Two units at one x is a gap too small to mean anything: their order is
            // decided by id, not by the page.
            if (registry != null && _renderBubble != null) {
                Dictionary<long, string> seen = new Dictionary<long, string>();
                foreach (Element q in registry.GetAllElements()) {
                    if (q == null || !q.IsActiveData || q.sheetId != _renderBubble.syntheticSheetId) continue;
                    if (q.elementType != ElementType.Dialogue && q.elementType != ElementType.Choice && q.elementType != ElementType.ChoiceCase
                        && q.elementType != ElementType.Risk && q.elementType != ElementType.Evaluate) continue;
                    // x is bucketed to four decimals. 1.23456 becomes 12346, so positions closer
                    // than about 0.00005 count as a tie.
                    long key = (long)Mathf.Round(q.position.x * 10000f);
                    // Only the first id seen at a key is kept. A third unit at the same x is
                    // reported against that first one.
                    if (seen.TryGetValue(key, out string other))
                        Debug.LogWarning($"[Reading order] TIE on {_renderBubble.syntheticSheetId}: " +
                            $"{other} and {q.id} share flow {q.position.x:0.#####}. " +
                            "Their order is decided by element id, not by the page.");
                    else seen[key] = q.id;
                }
            }
            if (floored > 0) Debug.Log($"[Reading order] Sheet {_renderBubble.syntheticSheetId}: {floored} unit(s) " +
                "measured at or above the one before them; held to the page's order.");
            // Riders are reconciled, the registry is marked dirty and a rebuild is requested only
            // when some seat actually moved.
            if (changed) {
                RiderSeating.Reconcile();   // riders travel with the units they follow
                registry.MarkDirty();
                _rebuildAfterReconcile = true;
            }
        }

        // Put one element's (x, pageLoc) where they belong, leaving its Y untouched.
        // Reports whether it wrote anything.
        static bool SeatAtFlow(Element e, float sourceFlow, float loc) {
            if (e == null) return false;
            float target = sourceFlow + loc;
            // Within SEAT_TOL on both x and pageLoc nothing is written, so repeated passes settle
            // and don't keep marking the registry dirty.
            if (Mathf.Abs(e.position.x - target) <= SEAT_TOL && Mathf.Abs(e.pageLoc - loc) <= SEAT_TOL) return false;
            e.position = new Vector2(target, e.position.y);
            // pageLoc is recomputed from the stored x rather than set to loc. This keeps the two
            // consistent after float rounding.
            e.pageLoc  = e.position.x - sourceFlow;
            return true;
        }

        // The one comparator: flow x, then id.
        static int CompareByFlow(Element a, Element b) {
            int c = a.position.x.CompareTo(b.position.x);
            return c != 0 ? c : string.CompareOrdinal(a.id, b.id);
        }
        // The same order on-page: top to bottom, then id.
        int CompareByTop(Element a, Element b) {
            int c = UnitTopY(a).CompareTo(UnitTopY(b));
            return c != 0 ? c : string.CompareOrdinal(a.id, b.id);
        }

        // ---------------------------------------------------------------------
        // Route of reading numbers: ① ② ③ on the sheet's units, X on a unit that
        // reads after a cut.
        // ---------------------------------------------------------------------
        void ApplyRouteOrderLabels() {
            if (StoryRegistry.Instance == null) return;
            ReconcileFlowToPage();
            // Every label is blanked first, so units the walk no longer reaches lose their old
            // number.
            foreach (var kv in _unitOrderLabel)
                if (kv.Value != null) kv.Value.text = "";

            // The one walk (WalkReadingOrder): a cut turns the rest into X; a
            // fork's selected case is the only one numbered.
            int counter = 0;
            WalkReadingOrder(false, null,
                (e, cut) => NumberUnit(e, ref counter, cut));
        }

        // Top-level units top to bottom, with each on-sheet fork visited where its top
        // falls among them. everyCase walks every case of a fork, otherwise only the
        // selected one; a selected case that turns the page or ends the chapter cuts
        // everything read after it.
        void WalkReadingOrder(bool everyCase, System.Action<Element> onForkRow, System.Action<Element, bool> onUnit) {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return;
            var units = new List<Element>();
            foreach (string id in _unitOrderLabel.Keys) {
                Element u = registry.GetElement(id);
                // Only top-level units are listed here. Units with a branchId are reached through
                // their fork's cases.
                if (u != null && string.IsNullOrEmpty(u.branchId)) units.Add(u);
            }
            units.Sort(CompareByTop);
            var forks = new List<Element>();
            foreach (var kv in _deckCards) {
                Element f = registry.GetElement(kv.Key);
                // Forks with no cases, or whose card is off the sheet, are never visited.
                if (f != null && f.outgoingConnections.Count > 0 && IsUnitOnSheetNow(f.id)) forks.Add(f);
            }
            forks.Sort(CompareByTop);
            int next = 0;
            bool cut = false;
            foreach (Element u in units) {
                float top = UnitTopY(u);
                // A fork whose top is at or above a unit's top is visited first. On an exact tie
                // the fork reads before the unit.
                while (next < forks.Count && UnitTopY(forks[next]) <= top)
                    VisitFork(forks[next++], everyCase, onForkRow, onUnit, ref cut);
                onUnit(u, cut);
            }
            // Forks below the last unit are still visited, so their cases get numbered too.
            while (next < forks.Count)
                VisitFork(forks[next++], everyCase, onForkRow, onUnit, ref cut);
        }

        void VisitFork(Element fork, bool everyCase, System.Action<Element> onForkRow, System.Action<Element, bool> onUnit, ref bool cut) {
            onForkRow?.Invoke(fork);
            string selected = SelectedCaseId(fork);
            if (everyCase) {
                foreach (string caseId in fork.outgoingConnections) VisitCase(caseId, onUnit, cut);
            } else if (selected != null) {
                VisitCase(selected, onUnit, cut);
            }
            // cut is raised after the case has been visited, so the turning case itself keeps its
            // numbers. Only what is read after it turns into X.
            if (selected != null && (LeafTurnsToNewPage(selected) || LeafEndsChapter(selected))) cut = true;
        }

        void VisitCase(string caseId, System.Action<Element, bool> onUnit, bool cut) {
            StoryRegistry registry = StoryRegistry.Instance;
            List<string> members = MembersOfCase(caseId);
            if (members == null || members.Count == 0) return;
            var units = new List<Element>(members.Count);
            foreach (string id in members) {
                Element m = registry?.GetElement(id);
                if (m != null && _unitOrderLabel.ContainsKey(id)) units.Add(m);
            }
            units.Sort(CompareByTop);
            foreach (Element u in units) onUnit(u, cut);
        }

        void NumberUnit(Element e, ref int counter, bool cut) {
            if (!_unitOrderLabel.TryGetValue(e.id, out TextMeshProUGUI lbl) || lbl == null) return;
            if (!IsUnitOnSheetNow(e.id)) return;               // off-page reads no number
            // The counter advances only for on-sheet units read before a cut, so X units and
            // off-page units leave no gap in the numbering.
            lbl.text = cut ? "X" : Ordinal(++counter);
        }

        bool IsUnitOnSheetNow(string id) {
            if (!_unitRT.TryGetValue(id, out RectTransform rt) || rt == null) return false;
            return IsContentOnSheet(id, rt.anchoredPosition.x, -rt.anchoredPosition.y);
        }
        // What the numbering depends on, so it only re-runs when that changes.
        string OrderSignature() {
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null) return "";
            var ids = new List<string>(_unitOrderLabel.Keys);
            ids.AddRange(_deckCards.Keys);
            ids.Sort((a, b) => { int c = UnitTopY(registry.GetElement(a)).CompareTo(UnitTopY(registry.GetElement(b))); return c != 0 ? c : string.CompareOrdinal(a, b); });
            var parts = new List<string>(ids.Count);
            foreach (string id in ids) {
                // The "!" prefix puts moving on or off the sheet into the signature. The branchId
                // puts moving into or out of a case there as well.
                parts.Add((IsUnitOnSheetNow(id) ? "" : "!") + id + "/" + registry.GetElement(id)?.branchId);
            }
            return string.Join(",", parts);
        }

        void RelabelOrderIfChanged() {
            string sig = OrderSignature();
            // The signature is stored before relabelling, so an unchanged layout costs one string
            // build per call.
            if (sig == _lastOrderSignature) return;          // unchanged — change nothing
            _lastOrderSignature = sig;
            ApplyRouteOrderLabels();
        }


        // ---------------------------------------------------------------------
        // Miriro cover
        //
        // One shape over the page below the selected case of an on-sheet fork whose
        // case turns the page or ends the chapter. Where there is nothing to hide the
        // cover fades out (FadeCover).
        // ---------------------------------------------------------------------
        void UpdateMiriRoCover(RectTransform stage) {
            // Any running fade is stopped before the cover object is replaced, so no coroutine
            // keeps writing to the old one.
            if (_coverAnim != null) { StopCoroutine(_coverAnim); _coverAnim = null; }
            _coverBottomPx = PageBoxBottom;
            float topPx = ComputeCoverTopPx();
            // PositiveInfinity means no on-sheet fork has a selected case that turns the page or
            // ends the chapter.
            bool wanted = !float.IsPositiveInfinity(topPx);
            // The new cover is built at the current _coverAlpha, so the fade that follows picks up
            // from where the last one stopped.
            _turnCover = BuildTurnCover(stage);
            if (wanted) {
                SetCoverGeometry(topPx);
                _coverAnim = StartCoroutine(FadeCover(1f));
            } else {
                // When the cover is no longer wanted, it keeps its last geometry and fades out
                // where it was instead of jumping.
                if (!float.IsPositiveInfinity(_coverTopPx)) SetCoverGeometry(_coverTopPx);
                _coverAnim = StartCoroutine(FadeCover(0f));
            }
        }

        // Per-frame update while an edit is in flight: refits the deck cards, then sets
        // the cover's geometry and visibility at once, without a fade.
        void TrackCoverLive(RectTransform stage) {
            FitDeckCardsToContent();
            _coverBottomPx = PageBoxBottom;
            float topPx = ComputeCoverTopPx();
            bool wanted = !float.IsPositiveInfinity(topPx);
            if (wanted) SetCoverGeometry(topPx);
            // A live edit cancels any fade and sets the alpha outright.
            if (_coverAnim != null) { StopCoroutine(_coverAnim); _coverAnim = null; }
            SetCoverAlpha(wanted ? 1f : 0f);
        }



        float ComputeCoverTopPx() {
            StoryRegistry sr = StoryRegistry.Instance;
            if (sr == null) return float.PositiveInfinity;
            float deckTopPad = 68f;
            float topPx = float.PositiveInfinity;
            foreach (var kv in _deckCards) {
                Element el = sr.GetElement(kv.Key);
                if (el == null || el.outgoingConnections.Count == 0) continue;
                if (!IsUnitOnSheetNow(el.id)) continue;        // off-sheet forks are not selected
                int idx = SelectedBranchIndex(el);
                // SelectedBranchIndex is used directly as an index into outgoingConnections. The
                // Count check above rules out an empty list.
                string caseId = el.outgoingConnections[idx];
                if (!LeafTurnsToNewPage(caseId) && !LeafEndsChapter(caseId)) continue;
                if (!_unitRT.TryGetValue(el.id, out RectTransform unitRT) || unitRT == null) continue;
                var cards = kv.Value;
                if (cards == null || idx >= cards.Count || cards[idx] == null) continue;
                float unitTopPx = -unitRT.anchoredPosition.y + deckTopPad;
                // The cover starts below the selected card. For example, a unit at anchored y -120
                // with the 68 pad and a 200-high card gives 120 + 68 + 200 = 388.
                float selTopPx = unitTopPx + cards[idx].sizeDelta.y;
                // With several qualifying forks, the highest cover top wins.
                topPx = Mathf.Min(topPx, selTopPx);
            }
            return topPx;
        }

        RectTransform BuildTurnCover(RectTransform stage) {
            var go = new GameObject("MiriRoCover");
            go.transform.SetParent(stage, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);

            var img = go.AddComponent<Image>();
            img.sprite = ScribbleSprite;
            img.type = Image.Type.Simple;
            img.preserveAspect = false;
            img.color = Palette.TrueWhite;
            img.raycastTarget = false;

            _coverGroup = go.AddComponent<CanvasGroup>();
            _coverGroup.alpha = _coverAlpha;
            _coverGroup.interactable = false;
            _coverGroup.blocksRaycasts = false;

            // The object is only active while the alpha is above 0.001, so a faded-out cover costs
            // nothing to draw.
            go.SetActive(_coverAlpha > 0.001f);
            // Put last so it draws over every unit already on the stage.
            go.transform.SetAsLastSibling();
            return rt;
        }

        void SetCoverGeometry(float topPx) {
            _coverTopPx = topPx;
            if (_turnCover == null) return;
            // The height never goes below zero. A top at or past the box bottom leaves a
            // zero-height cover.
            float h = Mathf.Max(0f, _coverBottomPx - topPx);       // gone entirely once past the box bottom
            _turnCover.sizeDelta = new Vector2(STACK_W, h);
            _turnCover.anchoredPosition = new Vector2(0f, -topPx);
        }

        void SetCoverAlpha(float a) {
            _coverAlpha = Mathf.Clamp01(a);
            if (_coverGroup == null) return;
            _coverGroup.alpha = _coverAlpha;
            _coverGroup.gameObject.SetActive(_coverAlpha > 0.001f);
        }

        IEnumerator FadeCover(float targetAlpha) {
            float start = _coverAlpha;
            float t = 0f;
            const float dur = 0.16f;
            while (t < dur) {
                // Unscaled time keeps the fade running when timeScale is zero.
                t += Time.unscaledDeltaTime;
                SetCoverAlpha(Mathf.Lerp(start, targetAlpha, Mathf.Clamp01(t / dur)));
                yield return null;
            }
            // The exact target is set at the end, so the last frame can't stop short of it.
            SetCoverAlpha(targetAlpha);
            _coverAnim = null;
        }

        // ----------------------------------------------------------------
        // Fork rendering. A fork draws as its whole case set stacked on one page:
        // every case's tab behind, the selected case's full card on top.
        // ----------------------------------------------------------------

        // Display fallback only — the authored question is the fork's localized text;
        // until the author writes one, the mechanism's own question is shown.
        string ForkPromptText(Element fork) {
            string authored = StoryRegistry.Instance?.GetLocalizedText(fork.id);
            if (!string.IsNullOrEmpty(authored)) return authored;
            switch (fork.elementType) {
                case ElementType.Risk:     return "What happens?";
                case ElementType.Evaluate: return "What do we check?";
                default:                   return "What will you do?";
            }
        }

        static string ForkTypeLabel(ElementType t) {
            // Case is not a peer of Choice/Risk/Evaluate: it lives inside a fork's
            // outgoingConnections, so it has no deck type label.
            switch (t) {
                case ElementType.Choice:   return "Reader Choice";
                case ElementType.Risk:     return "Random Outcome";
                case ElementType.Evaluate: return "History Check";
                default:                   return "Fork";
            }
        }

        // The deck is every case of the fork, in connection-list order, with the
        // selected case in front (the first case when none is selected).
        int AddForkDeck(RectTransform page, ScriptLine line, int row) {
            Element fork = line.Fork;
            // Returns one row when there is no fork or no drawable case, so the caller still
            // advances.
            if (fork == null) return 1;
            StoryRegistry sr = StoryRegistry.Instance;
            var cases = new List<Element>();
            if (sr != null) {
                foreach (string cid in fork.outgoingConnections) {
                    Element ce = sr.GetElement(cid);
                    // The case currently being authored is left out of the deck.
                    if (ce != null && ce.IsCase && cid != _authoringCaseId) cases.Add(ce);
                }
            }
            if (cases.Count == 0) return 1;

            int total = cases.Count;
            string frontId = SelectedCaseId(fork);
            int front = cases.FindIndex(c => c.id == frontId);
            // A selection that is missing or excluded falls back to the first case.
            if (front < 0) front = 0;

            ElementType forkType = fork.elementType;
            var triple = Palette.GetTriple(forkType);
            int unsaid = 0;            // cases still carrying no text of their own
            foreach (Element ce in cases) if (!IdentityHasText(ce)) unsaid++;
            // The call to answer shows only when every case already has text.
            bool callToAnswer = unsaid == 0;

            float unitY = row * 60f;
            float sideX = 0f;
            float cardW = 717.5f;
            float cardTopY = 68f;
            float frontH = CaseCardHeight(cases[front].id);
            float tallest = 0f;
            foreach (Element ce in cases) tallest = Mathf.Max(tallest, CaseCardHeight(ce.id));
            // The box covers the top pad, the tallest card, the offset of the deepest tab and a 22
            // margin.
            float boxH = cardTopY + tallest + TabStaggerY(total - 1) + 22f;

            var deckGO = new GameObject("ForkDeck_" + forkType);
            deckGO.transform.SetParent(page, false);
            var deckRT = deckGO.AddComponent<RectTransform>();
            deckRT.anchorMin = new Vector2(0f, 1f);
            deckRT.anchorMax = new Vector2(0f, 1f);
            deckRT.pivot = new Vector2(0f, 1f);
            deckRT.anchoredPosition = new Vector2(0f, -unitY);

            // All tabs first, back to front, so the front card goes down last, on top.
            RectTransform[] tabRTs = new RectTransform[total];
            for (int i = total - 1; i >= 1; i--) {
                // Tabs rotate from the front case. For example, with total 3 and front 1, i = 2
                // draws idx 0 and i = 1 draws idx 2, and then the front card goes on last.
                int idx = (front + i) % total;
                float dx = sideX + TabPokeX(i);
                float dy = cardTopY + TabStaggerY(i);
                tabRTs[idx] = AddDeckCard(deckGO.transform, fork, cases[idx], idx, dx, dy,
                    cardW, CaseCardHeight(cases[idx].id), triple.Highlight, isFront: false, false);
            }
            tabRTs[front] = AddDeckCard(deckGO.transform, fork, cases[front], front,
                sideX, cardTopY, cardW, frontH, triple.Highlight, isFront: true, callToAnswer);
            // Cards are indexed by case position in cases, not by draw order. This is the index
            // ComputeCoverTopPx reads cards with.
            _deckCards[fork.id] = new List<RectTransform>(tabRTs);
            Element frontCase = cases[front];
            // The front case shares the page's rect. Its visual box is offset by the card top
            // within the deck.
            _unitRT[frontCase.id] = page;
            _unitVisual[frontCase.id] = new Rect(sideX, unitY + cardTopY, cardW, frontH);
            if (!_writerZ.ContainsKey(frontCase.id)) _writerZ[frontCase.id] = 0f;
            // The + is one per deck, drawn while some case still has no text.
            GameObject addGO = null;
            if (unsaid > 0 && unsaid < PAGE_TEXT_WIDTH_COLS) addGO = AddForkAddCircle(deckGO.transform, fork, cardTopY);
            AddForkDeckHeader(deckGO.transform, fork, cardW + FORK_TAB_ROOM);
            // The + is moved to the first sibling so it draws behind the header and the cards.
            if (addGO != null) addGO.transform.SetAsFirstSibling();

            deckRT.sizeDelta = new Vector2(STACK_W, boxH);

            WriterDraggable wd = page.gameObject.GetComponent<WriterDraggable>();
            if (wd == null) wd = page.gameObject.AddComponent<WriterDraggable>();
            wd.Owner = this;
            wd.ElementId = fork.id;
            wd.Stage = page.parent as RectTransform;
            wd.Target = page;
            wd.VerticalOnly = false;

            // Returns the rows the deck spans, at 60 per row. For example, boxH 130 gives
            // ceil(2.17) = 3, and never fewer than 1.
            return Mathf.Max(1, Mathf.CeilToInt(boxH / 60f));
        }
    }
}
