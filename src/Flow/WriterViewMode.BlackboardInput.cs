/*
 * Turns pointer input into actions on the blackboard map of sheet cards, and drives its eased
 * panning, held zoom and the pulsing drag hint. Screen points are first mapped into the local
 * space of _blackboardContent, then tested against cards, delete buttons, tags, prose spans, and
 * ending and case bands. ResolveCardDrop runs those tests in a fixed order and sends a click to
 * deletion, renaming, element editing or navigation. Navigation sets _blackboardSheetOverride and
 * starts a pan that TickBlackboardPan advances each frame. The Mint watch logs how long a sheet
 * commit and the pan and glide after it take.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Input;
using MiroRo.Export;
using MiroRo.UI;

namespace MiroRo.Flow
{
    public partial class WriterViewMode : MonoBehaviour
    {
        private static Vector2 Rotate(Vector2 v, float rad)
        {
            // The result is a counter-clockwise rotation by rad.
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// Picks the sheet the blackboard shows, in this order: the override if it still exists in
        /// the graph, then the layout maker's live sheet, then the graph's start sheet.
        /// NO_SHEET_SELECTED yields null outright, and so does a graph with no start when nothing
        /// else matches.
        /// </summary>
        private string BlackboardCurrentSheetId(SheetGraph g)
        {
            if (_blackboardSheetOverride == NO_SHEET_SELECTED) return null;
            if (!string.IsNullOrEmpty(_blackboardSheetOverride) && g.byId.ContainsKey(_blackboardSheetOverride))
                return _blackboardSheetOverride;
            string live = LayoutMakerViewMode.Instance != null ? LayoutMakerViewMode.Instance.CurrentSheetId : null;
            if (!string.IsNullOrEmpty(live) && g.byId.ContainsKey(live)) return live;
            return g.Start == null ? null : g.Start.sheetId;
        }

        /// <summary>
        /// Places the delete button 74 units right of the card centre and below the card body, by
        /// half the body height plus a 4-unit gap plus the arrow-head size.
        /// </summary>
        private static Vector2 DeleteOffset(float bodyH) => new Vector2(74f, -(bodyH * 0.5f + 4f + BLACKBOARD_ARROW_HEAD));
        /// <summary>
        /// Hit box is 46 units either side of the button centre and BLACKBOARD_ARROW_HEAD above and
        /// below it. Only sheets in _blackboardDismissible have a button to hit.
        /// </summary>
        private bool IsOverDelete(SheetNode n, Vector2 local)
        {
            if (n == null || !_blackboardDismissible.Contains(n.sheetId)) return false;
            Vector2 c = n.blackboardPos + DeleteOffset(NodeBodyH(n));
            return Mathf.Abs(local.x - c.x) <= 46f && Mathf.Abs(local.y - c.y) <= BLACKBOARD_ARROW_HEAD;
        }
        /// <summary>
        /// Scans the cards in list order and returns the first whose box holds the point. A box
        /// spans FORK_TAB_ROOM either side and half the body height plus 22 above and below. A
        /// card's delete button also counts as a hit on that card, because it lies outside the box.
        /// </summary>
        private SheetNode CardAtContentPoint(Vector2 local)
        {
            if (_blackboardNodes == null) return null;
            foreach (var n in _blackboardNodes)
            {
                float bh = NodeBodyH(n);
                if (Mathf.Abs(local.x - n.blackboardPos.x) <= FORK_TAB_ROOM &&
                    Mathf.Abs(local.y - n.blackboardPos.y) <= bh * 0.5f + 22f) return n;
                if (IsOverDelete(n, local)) return n;
            }
            return null;
        }
        /// <summary>
        /// Gives no hit while the chapters board is up, or when the point lies outside the
        /// viewport. This stops content scrolled out of view from taking clicks.
        /// </summary>
        private SheetNode CardAtScreen(Vector2 screenPos)
        {
            if (_blackboardContent == null || _blackboardViewport == null) return null;
            if (_chaptersBoardUp) return null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_blackboardViewport, screenPos, null))
                return null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent, screenPos, null, out var local))
                return null;
            return CardAtContentPoint(local);
        }

        private void UpdateCardDrag(Vector2 screenPos)
        {
            if (_blackboardCardDrag == null) return;
            if (_blackboardContent == null) return;
        }

        /// <summary>
        /// The drag is cleared before any check, so every early return leaves no card held. Only a
        /// press that stays within 6 pixels of where it went down (squared distance under 36)
        /// counts as a click. A longer move does nothing here.
        /// </summary>
        private void ResolveCardDrop(Vector2 screenPos)
        {
            var n = _blackboardCardDrag; _blackboardCardDrag = null;
            if (n == null) return;
            bool moved = (screenPos - _blackboardDownScreen).sqrMagnitude >= 36f;
            if (!moved)
            {
                bool inMap = RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent, screenPos, null, out var lc);
                // The delete button is tested before anything else, because it lies outside the
                // card's body box.
                if (inMap && IsOverDelete(n, lc))
                {
                    PulseLedger.Consume("delete a sheet from the blackboard");
                    DeleteSheet(n.sheetId);
                    return;
                }
                // The tag is a strip on the card's top edge, at blackboardPos.y plus half the body
                // height. It is 24 units tall either way and as wide as the measured tag width
                // plus 2. The width falls back to 196.8 when no tag width has been recorded.
                float tw = _blackboardTagW.TryGetValue(n.sheetId, out var w) ? w : 196.8f;
                bool hitTag = inMap &&
                    Mathf.Abs(lc.x - n.blackboardPos.x) <= tw * 0.5f + 2f &&
                    Mathf.Abs(lc.y - (n.blackboardPos.y + NodeBodyH(n) * 0.5f)) <= 24f;
                if (hitTag)
                {
                    // An unnamed sheet opens the rename quiz on a single click. A named one needs
                    // a second click on the same tag within 0.4 seconds. A first click on a named
                    // tag falls through and just navigates.
                    bool named = SheetIsNamed(n.sheetId);
                    bool second = n.sheetId == _blackboardTagClickSheet &&
                        Time.unscaledTime - _blackboardTagClickTime <= 0.4f;
                    _blackboardTagClickSheet = n.sheetId;
                    _blackboardTagClickTime = Time.unscaledTime;
                    if (!named || second)
                    {
                        PulseLedger.Consume("name a sheet from its tag");
                        NavigateToSheet(n.sheetId);
                        if (CanOpenEditQuiz()) InputHandler.Instance?.OpenSheetRenameQuiz(n.sheetId);
                        return;
                    }
                }
                else
                {
                    // A double click on the prose (same sheet, within 0.4 s) looks up the element
                    // under the pointer. A single click, or a double click on empty prose, falls
                    // through to the band tests below.
                    bool second = n.sheetId == _blackboardProseClickSheet &&
                        Time.unscaledTime - _blackboardProseClickTime <= 0.4f;
                    _blackboardProseClickSheet = n.sheetId;
                    _blackboardProseClickTime = Time.unscaledTime;
                    string eid = second ? ElementAtProsePoint(n.sheetId, screenPos) : null;
                    if (eid != null)
                    {
                        PulseLedger.Consume("edit an element from the blackboard's prose");
                        NavigateToSheet(n.sheetId);
                        EditElementViaQuiz(eid);
                        return;
                    }
                }
                // Ending and case bands are skipped when the tag was hit, since they overlap its
                // strip. An ending only opens its naming quiz when CanOpenEditQuiz allows it;
                // otherwise the click falls through to plain navigation.
                string endingId = inMap && !hitTag ? EndingAtContentPoint(n, lc) : null;
                if (endingId != null && CanOpenEditQuiz())
                {
                    PulseLedger.Consume("name an ending from the blackboard");
                    NavigateToSheet(n.sheetId);
                    LayoutMakerViewMode.Instance?.OpenEocNameQuiz(endingId);
                    return;
                }
                string exitCaseId = inMap && !hitTag ? ExitCaseAtContentPoint(n, lc) : null;
                // This is the last resort, so every unconsumed click still navigates to the sheet.
                // The fork's front card is turned only when a case band was hit.
                PulseLedger.Consume(exitCaseId != null ? "go to a sheet and turn its fork's deck from the blackboard" : "go to a sheet from the blackboard");
                NavigateToSheet(n.sheetId);
                if (exitCaseId != null) PresentCase(exitCaseId);
            }
        }

        /// <summary>
        /// Maps the screen point to the nearest visible character in each prose run, then to its
        /// index in the raw text, since spans are stored in raw-text positions. Spans are half-open
        /// [start, end). The shortest span that contains the index wins, so nested spans resolve to
        /// the inner one. For example, with spans a over 0–50 and b over 10–20, raw index 12
        /// returns b.
        /// </summary>
        private string ElementAtProsePoint(string sheetId, Vector2 screenPos)
        {
            if (!_blackboardProse.TryGetValue(sheetId, out var runs)) return null;
            foreach (var run in runs)
            {
                if (run.tmp == null || run.spans == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(run.tmp.rectTransform, screenPos, null)) continue;
                int ci = TMP_TextUtilities.FindNearestCharacter(run.tmp, screenPos, null, false);
                if (ci < 0 || ci >= run.tmp.textInfo.characterCount) continue;
                int rawIdx = run.tmp.textInfo.characterInfo[ci].index;
                string bestId = null; int bestLen = int.MaxValue;
                foreach (var (sid, ss, se) in run.spans)
                    if (rawIdx >= ss && rawIdx < se && se - ss < bestLen) { bestLen = se - ss; bestId = sid; }
                if (bestId != null) return bestId;
            }
            return null;
        }

        /// <summary>
        /// Ids carrying the SPEAKER_SPAN prefix name a dialogue character and are passed on with
        /// the prefix stripped. Cases and forks are checked before the element type; any other
        /// element type does nothing.
        /// </summary>
        private void EditElementViaQuiz(string id)
        {
            if (id.StartsWith(SPEAKER_SPAN, StringComparison.Ordinal))
            {
                EditDialogueCharacter(id.Substring(SPEAKER_SPAN.Length));
                return;
            }
            var el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return;
            if (el.IsCase) { EditCaseViaQuiz(id); return; }
            if (el.IsFork) { EditForkPromptViaQuiz(id); return; }
            switch (el.elementType)
            {
                case ElementType.Dialogue: EditDialogueLine(id); break;
                case ElementType.Description: EditDescription(id); break;
                case ElementType.Action: EditActionViaQuiz(id); break;
            }
        }

        /// <summary>
        /// The key is the turn id, or "stub:" plus the current sheet when there is no turn. This is
        /// the same key format that CreateSheetFromExit uses. The vertical offset is the exit pip's
        /// anchored y, so the pan centres on the exit row rather than the card centre.
        /// </summary>
        private void NudgeExitArrow(string turnElementId)
        {
            if (string.IsNullOrEmpty(_blackboardCurrentSheetId)) return;
            string k = turnElementId ?? ("stub:" + _blackboardCurrentSheetId);
            var dy = _blackboardExitRow.TryGetValue(k, out var pip) && pip != null
                ? new Vector2(0f, pip.anchoredPosition.y) : Vector2.zero;
            SmoothCenterBlackboardOn(_blackboardCurrentSheetId, dy);
            ShowDragHint(k);
            // Repaints after ShowDragHint has set the key, because AddDragHint only builds its
            // label for an arrow whose key matches _dragHintKey.
            PaintBlackboardArrows();
        }

        private void ShowDragHint(string zoneKey)
        {
            _dragHintKey = zoneKey;
            _dragHintBeat = 0f;
        }
        /// <summary>
        /// Resets the arrow's scale before dropping the reference, since TickDragHint had been
        /// scaling it.
        /// </summary>
        private void EndDragHint()
        {
            if (_dragHintArrow != null) _dragHintArrow.localScale = Vector3.one;
            _dragHintKey = null;
            _dragHintAlpha = 0f;
            _dragHintBeat = 0f;
            _dragHintArrow = null;
            _dragHintGroup = null;
        }
        /// <summary>
        /// Ends the hint as soon as the hinted zone is the one being dragged. Otherwise it fades
        /// the alpha up to 1 over 0.5 seconds and pulses the scale between 1 and 1.22 with period
        /// DRAG_HINT_BEAT. For example, at half a period cos(π) is -1, which gives k = 1.22; at
        /// beat 0 the scale is 1.
        /// </summary>
        private void TickDragHint()
        {
            if (_dragHintKey == null) return;
            if (DraggedZoneKey == _dragHintKey) { EndDragHint(); return; }
            _dragHintAlpha = Mathf.MoveTowards(_dragHintAlpha, 1f, Time.deltaTime / 0.5f);
            if (_dragHintGroup != null) _dragHintGroup.alpha = _dragHintAlpha;
            _dragHintBeat += Time.deltaTime;
            float k = 1f + 0.22f *
                (0.5f - 0.5f * Mathf.Cos(_dragHintBeat * Mathf.PI * 2f / DRAG_HINT_BEAT));
            var pulse = new Vector3(k, k, 1f);
            if (_dragHintArrow != null) _dragHintArrow.localScale = pulse;
            if (_dragHintGroup != null) _dragHintGroup.transform.localScale = pulse;
        }
        /// <summary>
        /// The left pivot and the 6-unit shift make the words start just right of the arrow point.
        /// Alpha starts from the current fade value, so a rebuilt label keeps its fade progress.
        /// blocksRaycasts is off so the label does not catch clicks meant for the arrow.
        /// </summary>
        private void AddDragHint(string key, Vector2 from, RectTransform arrow)
        {
            if (key == null || key != _dragHintKey || _blackboardArrowLayer == null) return;
            _dragHintArrow = arrow;
            var go = new GameObject("DragHint");
            go.transform.SetParent(_blackboardArrowLayer, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(208f, FORK_TAB_ROOM);
            rt.anchoredPosition = from + new Vector2(6f, 0f);
            HintWord(rt, "DRAG", true);
            HintWord(rt, "ARROW", false);
            var group = go.AddComponent<CanvasGroup>();
            group.alpha = _dragHintAlpha;
            group.blocksRaycasts = false;
            _dragHintGroup = group;
        }
        /// <summary>
        /// Anchors the word to the parent's left-middle point, 22 units above or below the centre
        /// line. "DRAG" sits above and "ARROW" below.
        /// </summary>
        private void HintWord(RectTransform parent, string word, bool above)
        {
            var go = new GameObject(word);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, above ? 0f : 1f);
            rt.sizeDelta = new Vector2(208f, 60f);
            rt.anchoredPosition = new Vector2(0f, above ? 22f : -22f);
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.PrePrinted);
            if (font != null) t.font = font;
            t.text = word;
            t.fontSize = 20f;
            t.color = Palette.Blackboard.Ink;
            t.alignment = above ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.TopLeft;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
        }

        /// <summary>
        /// Takes an undo checkpoint before any change. The spawn point is resolved before a stem
        /// departure is minted.
        /// </summary>
        private void CreateSheetFromExit(string turnElementId, string fromSheetId)
        {
            if (string.IsNullOrEmpty(fromSheetId)) return;
            UndoSystem.Instance?.Checkpoint("turn the page");
            string key = turnElementId ?? ("stub:" + fromSheetId);
            Vector2 spawn;
            // The drawn drop zone's centre is preferred. Otherwise the handle tip, shifted along x
            // by NEW_SHEET_SPAWN_DX, is used.
            if (_blackboardZoneRects.TryGetValue(key, out var drawnRect)) spawn = drawnRect.center;
            else
            {
                // Without a drawn zone, the matching handle is found by turn id and source sheet;
                // a null turn id matches a sheet's stub handle.
                var h = _blackboardHandles.Find(m => m.departureTurnId == turnElementId && m.fromSheetId == fromSheetId);
                if (h == null) return;
                spawn = h.tip + new Vector2(NEW_SHEET_SPAWN_DX, 0f);
            }
            // A null turn id means the exit is a stub, so a departure is minted for the sheet.
            // Nothing is committed if minting returns nothing.
            string turnId = turnElementId ?? MintStemDeparture(fromSheetId);
            if (string.IsNullOrEmpty(turnId)) return;
            CommitTurn(turnId, null, spawn, true);
            if (!string.IsNullOrEmpty(_blackboardSheetOverride) && _blackboardSheetOverride != NO_SHEET_SELECTED)
                SmoothCenterBlackboardOn(_blackboardSheetOverride);
        }
        /// <summary>
        /// Band tops and bottoms are offsets from the card centre, inclusive at both ends, and the
        /// first matching band wins. Points more than FORK_TAB_ROOM off the card's centre line
        /// never match.
        /// </summary>
        private string ExitCaseAtContentPoint(SheetNode n, Vector2 local)
        {
            if (Mathf.Abs(local.x - n.blackboardPos.x) > FORK_TAB_ROOM) return null;
            if (!_blackboardCaseBands.TryGetValue(n.sheetId, out var bands)) return null;
            float ly = local.y - n.blackboardPos.y;
            foreach (var (lyT, lyB, caseId) in bands)
                if (ly <= lyT && ly >= lyB) return caseId;
            return null;
        }
        /// <summary>
        /// Works like ExitCaseAtContentPoint, but reads _blackboardEndingBands and returns an
        /// ending id.
        /// </summary>
        private string EndingAtContentPoint(SheetNode n, Vector2 local)
        {
            if (Mathf.Abs(local.x - n.blackboardPos.x) > FORK_TAB_ROOM) return null;
            if (!_blackboardEndingBands.TryGetValue(n.sheetId, out var bands)) return null;
            float ly = local.y - n.blackboardPos.y;
            foreach (var (lyT, lyB, epId) in bands)
                if (ly <= lyT && ly >= lyB) return epId;
            return null;
        }
        /// <summary>
        /// Does nothing when the case is already the selected branch, or when its fork has fewer
        /// than two cases. Otherwise it sets the front one step before the case, wrapping around,
        /// then calls OnCycleBandClicked on the fork. For example, idx 0 of 3 gives ((-1 % 3) + 3)
        /// % 3 = 2, the last case.
        /// </summary>
        private void PresentCase(string caseId)
        {
            var store = StoryRegistry.Instance;
            var branch = store?.GetElement(caseId);
            var fk = branch != null && !string.IsNullOrEmpty(branch.forkId) ? store.GetElement(branch.forkId) : null;
            if (fk == null) return;
            int n = fk.outgoingConnections.Count;
            int idx = fk.outgoingConnections.IndexOf(caseId);
            if (idx < 0 || n < 2) return;
            if (idx == SelectedBranchIndex(fk)) return;
            UndoSystem.Instance?.CheckpointSelection("switch cards", true);
            SetForkFront(fk, ((idx - 1) % n + n) % n);
            OnCycleBandClicked(fk);
        }

        /// <summary>
        /// Writes the chapter's last sheet and schedules a save only when the value changes, so
        /// repeated visits to the same sheet schedule no save.
        /// </summary>
        private void RecordSheetVisit(string sheetId)
        {
            if (string.IsNullOrEmpty(sheetId)) return;
            var cfg = BankManager.Instance?.ChapterConfig?.Get(StoryRegistry.Instance?.CurrentChapterId);
            if (cfg == null || cfg.last_sheet_id == sheetId) return;
            cfg.last_sheet_id = sheetId;
            BankManager.Instance.ChapterConfig.Update(cfg);
            BankManagerBehaviour.Instance?.ScheduleSave();
        }

        /// <summary>
        /// Unlike NavigateToSheet, this takes no undo checkpoint and also sets
        /// _blackboardCurrentSheetId. It rebuilds and pans only while the view is active. Both
        /// methods do nothing when the sheet is already the override.
        /// </summary>
        public void AdoptSheet(string sheetId)
        {
            if (string.IsNullOrEmpty(sheetId) || sheetId == _blackboardSheetOverride) return;
            _blackboardSheetOverride = sheetId;
            _blackboardCurrentSheetId = sheetId;
            if (IsActive) { BuildFilmstrip(); SmoothCenterBlackboardOn(sheetId); }
        }

        private void NavigateToSheet(string sheetId)
        {
            if (string.IsNullOrEmpty(sheetId) || sheetId == _blackboardSheetOverride) return;
            UndoSystem.Instance?.CheckpointSelection("select a sheet", false);
            _blackboardSheetOverride = sheetId;
            BuildFilmstrip();
            SmoothCenterBlackboardOn(sheetId);
        }

        /// <summary>
        /// Finds the bounding box of all cards, using the same card extents as the hit test, and
        /// pads it by FORK_TAB_ROOM. It takes the smaller of the two viewport-to-extent ratios, and
        /// the minimum zoom is never above 0.30. For example, a 1000-unit-wide viewport over a
        /// 4000-unit span gives 0.25, which lowers MinZoom to 0.25.
        /// </summary>
        private void UpdateBlackboardMinZoom()
        {
            if (_blackboardNodes == null || _blackboardNodes.Count == 0 || _blackboardViewport == null) return;
            var size = _blackboardViewport.rect.size;
            if (size.x <= 0f) return;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var n in _blackboardNodes)
            {
                float halfH = NodeBodyH(n) * 0.5f + 22f;
                minX = Mathf.Min(minX, n.blackboardPos.x - FORK_TAB_ROOM);
                maxX = Mathf.Max(maxX, n.blackboardPos.x + FORK_TAB_ROOM);
                minY = Mathf.Min(minY, n.blackboardPos.y - halfH);
                maxY = Mathf.Max(maxY, n.blackboardPos.y + halfH);
            }
            float floor = Mathf.Min(size.x / Mathf.Max(1f, maxX - minX + FORK_TAB_ROOM),
                                    size.y / Mathf.Max(1f, maxY - minY + FORK_TAB_ROOM));
            _blackboardNav.MinZoom = Mathf.Min(0.30f, floor);
        }

        /// <summary>
        /// Zoom is scaled by exp(direction × dt), so holding gives a steady multiplicative rate
        /// whatever the frame rate. Zoom is centred on Vector2.zero, and any running pan is
        /// cancelled so it does not fight the zoom. The chapters board takes a linear ZoomBy step
        /// instead.
        /// </summary>
        private void TickBlackboardZoomHold()
        {
            if (_zoomHoldDir == 0f) return;
            if (_chaptersBoardUp && _chaptersBoard != null)
            {
                _chaptersBoard.ZoomBy(_zoomHoldDir * Time.unscaledDeltaTime);
                return;
            }
            _blackboardPanTarget = null;
            BlackboardGestures.SetZoomTarget(
                BlackboardGestures.ZoomTarget * Mathf.Exp(_zoomHoldDir * Time.unscaledDeltaTime),
                Vector2.zero);
        }
        private void TickBlackboardZoom() => BlackboardGestures.TickZoom(Time.unscaledDeltaTime);
        private static Vector2 BoardHome => Vector2.zero;
        /// <summary>
        /// Starts a timing watch for a sheet commit and logs a breakdown of it. The unaccounted
        /// time is commit plus centre minus the five measured phases. For example, 40 + 10 − 30
        /// gives 20 ms.
        /// </summary>
        private void ArmMintWatch(long commitMs, long centreMs, bool spliced)
        {
            _mintWatch = true;
            _mintWatchStart = Time.unscaledTime;
            _mintWatchFrames = 0;
            _mintWatchWorstDt = 0f;
            _mintWatchFirstDt = -1f;
            _mintWatchFirstStep = -1f;
            _mintWatchPanFrom = _blackboardNav.Pan;
            Debug.Log($"[Mint] commit {commitMs}ms, {(spliced ? "splice+" : "")}centre {centreMs}ms. " +
                $"pan {_blackboardPanDuration:0.###}s over " +
                $"{(_blackboardPanTarget == null ? 0f : (_blackboardPanTarget.Value - _blackboardNav.Pan).magnitude):0.#}px, " +
                $"cards gliding {_blackboardGlide.Count} over {BLACKBOARD_GLIDE_S:0.###}s. " +
                $"targetFrameRate={Application.targetFrameRate} " +
                $"renderFrameInterval={UnityEngine.Rendering.OnDemandRendering.renderFrameInterval} " +
                $"vSync={QualitySettings.vSyncCount}\n" +
                $"       of the commit: checkpoint {_mintCheckMs}ms, notify {_mintNotifyMs}ms, " +
                $"graph {_mintGraphMs}ms, bubbles {_mintBubbleMs}ms, filmstrip {_mintFilmMs}ms " +
                $"— {commitMs + centreMs - (_mintCheckMs + _mintNotifyMs + _mintGraphMs + _mintBubbleMs + _mintFilmMs)}ms unaccounted.");
        }
        /// <summary>
        /// Counts frames and the worst frame time until both the pan and all card glides finish,
        /// then logs and disarms. The first step is worked out with the same capped dt as
        /// TickBlackboardPan, so it shows how far the first frame moved the pan.
        /// </summary>
        private void TickMintWatch()
        {
            if (!_mintWatch) return;
            float dt = Time.unscaledDeltaTime;
            _mintWatchFrames++;
            if (dt > _mintWatchWorstDt) _mintWatchWorstDt = dt;
            if (_mintWatchFirstDt < 0f)
            {
                _mintWatchFirstDt = dt;
                _mintWatchFirstStep = _blackboardPanDuration > 0f
                    ? Mathf.Clamp01((_blackboardPanElapsed + Mathf.Min(dt, GLIDE_MAX_STEP)) / _blackboardPanDuration)
                    : 1f;
            }
            if (_blackboardPanTarget != null || _blackboardGlide.Count > 0) return;
            float s = Time.unscaledTime - _mintWatchStart;
            _mintWatch = false;
            Debug.Log($"[Mint] settled after {s:0.###}s in {_mintWatchFrames} frames " +
                $"({(s > 0f ? _mintWatchFrames / s : 0f):0.#} fps). " +
                $"first frame {_mintWatchFirstDt * 1000f:0}ms and took the pan to " +
                $"{_mintWatchFirstStep * 100f:0}%. worst frame {_mintWatchWorstDt * 1000f:0}ms. " +
                $"pan moved {(_blackboardNav.Pan - _mintWatchPanFrom).magnitude:0.#}px.");
        }

        private void SmoothCenterBlackboardOn(string sheetId) => SmoothCenterBlackboardOn(sheetId, Vector2.zero);
        /// <summary>
        /// The destination pan puts the card, plus the offset, at BoardHome at the current zoom.
        /// The duration is distance divided by BLACKBOARD_PAN_SPEED, clamped between 0.6 s and
        /// BLACKBOARD_PAN_MAX_S. An unknown sheet leaves any current pan unchanged.
        /// </summary>
        private void SmoothCenterBlackboardOn(string sheetId, Vector2 offset)
        {
            if (_blackboardNodes == null || string.IsNullOrEmpty(sheetId)) return;
            foreach (var n in _blackboardNodes)
                if (n.sheetId == sheetId)
                {
                    _blackboardPanOffset = offset;
                    Vector2 dest = BoardHome - (n.blackboardPos + offset) * _blackboardNav.Zoom;
                    _blackboardPanFrom = _blackboardNav.Pan;
                    _blackboardPanElapsed = 0f;
                    _blackboardPanDuration = Mathf.Clamp((dest - _blackboardPanFrom).magnitude / BLACKBOARD_PAN_SPEED, 0.6f, BLACKBOARD_PAN_MAX_S);
                    _blackboardPanTarget = dest;
                    _blackboardPanSheet = sheetId;
                    return;
                }
        }
        private void TickBlackboardPan()
        {
            if (_blackboardPanTarget == null) return;
            // The target is recomputed each frame from the card's current position and zoom, so
            // the pan follows a card that is still gliding.
            if (_blackboardPanSheet != null && _blackboardNodes != null)
                foreach (var n in _blackboardNodes)
                    if (n.sheetId == _blackboardPanSheet)
                    {
                        _blackboardPanTarget = BoardHome - (n.blackboardPos + _blackboardPanOffset) * _blackboardNav.Zoom;
                        break;
                    }
            // Each step is capped at GLIDE_MAX_STEP, so one long frame cannot jump most of the
            // pan.
            _blackboardPanElapsed += Mathf.Min(Time.unscaledDeltaTime, GLIDE_MAX_STEP);
            float u = Mathf.Clamp01(_blackboardPanDuration > 0f ? _blackboardPanElapsed / _blackboardPanDuration : 1f);
            // Smoothstep easing: u = 0.25 gives k = 0.15625 and u = 0.5 gives 0.5. At u = 1 the
            // pan snaps exactly to the target and the pan state is cleared.
            float k = u * u * (3f - 2f * u);
            _blackboardNav.Pan = Vector2.LerpUnclamped(_blackboardPanFrom, _blackboardPanTarget.Value, k);
            if (u >= 1f) { _blackboardNav.Pan = _blackboardPanTarget.Value; _blackboardPanTarget = null; _blackboardPanSheet = null; }
            ApplyBlackboardNav();
        }

        /// <summary>
        /// Clicks on the sheet already selected are ignored, so no pulse is used up and no pan
        /// starts again.
        /// </summary>
        private void TryBlackboardClick(Vector2 screenPos)
        {
            if (_blackboardContent == null || _blackboardNodes == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent, screenPos, null, out var local)) return;
            var hit = CardAtContentPoint(local);
            if (hit != null && hit.sheetId != _blackboardSheetOverride)
            {
                PulseLedger.Consume("go to a sheet from the blackboard");
                _blackboardSheetOverride = hit.sheetId;
                BuildFilmstrip(); SmoothCenterBlackboardOn(hit.sheetId);
            }
        }

        /// <summary>
        /// Picks the handle whose tip is closest, within 20 units (400 squared). On equal distances
        /// the later handle in the list wins, because the comparison is ≤.
        /// </summary>
        private BlackboardHandle HandleAtScreen(Vector2 screenPos)
        {
            if (_blackboardContent == null) return null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_blackboardContent, screenPos, null, out var local)) return null;
            BlackboardHandle best = null;
            float bestD = 400f;
            foreach (var h in _blackboardHandles)
            {
                float d = (local - h.tip).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = h; }
            }
            return best;
        }

        /// <summary>
        /// First pass: a hit anywhere under a WriterDraggable counts as chrome, whatever its depth.
        /// Second pass: only the topmost hit decides. The writer backdrop or anything inside the
        /// blackboard frame means no chrome; anything else means chrome. The scratch list is reused
        /// across calls.
        /// </summary>
        private bool PointerOverDeskChrome()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return false;
            var ped = new UnityEngine.EventSystems.PointerEventData(es) { position = UnityEngine.Input.mousePosition };
            _pointerRaycastScratch.Clear();
            es.RaycastAll(ped, _pointerRaycastScratch);
            foreach (var r in _pointerRaycastScratch)
                if (r.gameObject != null && r.gameObject.GetComponentInParent<WriterDraggable>() != null) return true;
            foreach (var r in _pointerRaycastScratch)
            {
                var go = r.gameObject;
                if (go == null) continue;
                if (go == _writerBackdrop) return false;
                if (_blackboardFrame != null && go.transform.IsChildOf(_blackboardFrame.transform)) return false;
                return true;
            }
            return false;
        }
    }
}
