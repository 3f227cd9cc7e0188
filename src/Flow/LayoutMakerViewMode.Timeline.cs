using System;
using System.Diagnostics;
using System.Linq;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Grid;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MiroRo.Flow
{
public partial class LayoutMakerViewMode : MonoBehaviour
{
        /// <summary>
        /// Maps a reading direction onto the same quarter-turn detent that ArrowKeys switches on: 0
        /// reads up, 1 left to right, 2 down, 3 right to left. Any direction not named here reads
        /// as right to left.
        /// </summary>
        private static int TimelineDetent(TimelineDirection direction) =>
            direction switch
            {
                TimelineDirection.LeftToRight => 1,
                TimelineDirection.TopToBottom => 2,
                TimelineDirection.BottomToTop => 0,
                _ => 3,
            };
        private void EnsureTimeline()
        {
            // Builds the strip at most once, and only after a canvas exists; ForgetBoard clears it
            // for a later rebuild.
            if (_timeline != null || _canvasRoot == null)
                return;
            // The direction must be loaded before the timeline is constructed, since the timeline
            // takes it at construction.
            _timelineDirection = LoadTimelineDirection();
            // The board behind the strip: the chapter on a bare canvas.
            _chapterBoard = new IllustratorChapterBoard(_canvasRoot.transform,
                IllustratorTimeline.BandMin, IllustratorTimeline.BandMax);
            _chapterBoard.OnSheetChosen = OpenSheetFromChapter;
            _timeline = new IllustratorTimeline(_canvasRoot.transform, _timelineDirection);
            _timeline.OnChapterRequested = CloseSheetStrip;
            _timeline.OnRouteStepRequested = StepRoute;
            _timeline.OnPlayheadMoved = SetPlayhead;
            _timeline.OnScrubHeld = dir => _scrubHeld = dir;
            _timeline.OnOrbMoved = SlideRider;
            _timeline.OnGestureBegan = BeginTimelineGesture;
            _timeline.OnAddPictureRequested = () => BeginRider(ElementType.Frame);
            _timeline.OnAddSoundRequested = () => BeginRider(ElementType.Sound);
            _timeline.OnGestureEnded = EndTimelineGesture;
            // The details box is built once; the toolkit takes its free slot before the
            // swatches join it.
            if (_sentenceObj == null) BuildDetailsBox(_canvasRoot.transform);
            // The toolkit is handed the details box's free slot, so the box must be built first.
            _entryToolkit = new FrameEntryToolkit(_deetsExtras);
            // The swatches are placed in the toolkit's palette slot, so they are only built when
            // the toolkit offers one.
            if (_entryToolkit.PaletteSlot != null) BuildSwatchStrip(_entryToolkit.PaletteSlot);
            // The strip starts open, so the first board settle shows it and disables chapter
            // panning.
            _sheetStripOpen = true;
            ApplyBoardState(true);
        }

        /// <summary>
        /// Drops the strip, the chapter board and all the navigation state they held.
        /// </summary>
        public void ForgetBoard()
        {
            _timeline?.Dispose();
            _timeline = null;
            _entryToolkit?.Dispose();
            _entryToolkit = null;
            _chapterBoard?.Dispose();
            _chapterBoard = null;
            _boardSheetId = null;
            _currentBubbleRootId = null;
            _navElementId = null;
            // Cleared so a later build does not restore playheads or routes from a board that no
            // longer exists.
            _sheetNavMemory.Clear();
            _sheetPlayhead.Clear();
            _routes.Clear();
            _routeIndex = 0;
            // The playhead goes back to 1, the same value as a fresh start.
            _playheadT = 1f;
            _path.Clear();
            // Zero fade means a rebuilt strip fades in from hidden.
            _stripFade = 0f;
        }

        /// <summary>
        /// Settles what is on screen: the chapter board's sheet and panning, the strip
        /// when it is open, and the strip's fade.
        /// </summary>
        private void ApplyBoardState(bool recentreChapter)
        {
            _boardSheetId = CurrentBoardSheetId;
            // The chapter board pans only while the strip is closed, so dragging on the strip does
            // not move the board too.
            if (_chapterBoard != null) _chapterBoard.PanEnabled = !_sheetStripOpen;
            _chapterBoard?.Refresh(_boardSheetId, recentreChapter);
            if (_sheetStripOpen) RefreshTimeline();
            ApplyStripFade();
        }

        /// <summary>
        /// Eases the strip's fade toward open or closed.
        /// </summary>
        private void TickStripFade()
        {
            float target = _sheetStripOpen ? 1f : 0f;
            // Once the fade has arrived, nothing further is applied each frame.
            if (Mathf.Approximately(_stripFade, target)) return;
            // Stepping by unscaled time over FADE_S seconds lets a full fade take FADE_S whatever
            // the time scale; MoveTowards never overshoots the target.
            _stripFade = Mathf.MoveTowards(_stripFade, target, Time.unscaledDeltaTime / FADE_S);
            ApplyStripFade();
        }

        private void ApplyStripFade()
        {
            _timeline?.SetShown(_stripFade, _sheetStripOpen);
            _chapterBoard?.SetDim(_stripFade);
        }

        /// <summary>
        /// The sheet of the current bubble, read fresh each time.
        /// </summary>
        private string CurrentBoardSheetId =>
            FindBubbleByRoot(_currentBubbleRootId)?.syntheticSheetId;

        /// <summary>
        /// Closes the strip back onto the chapter board, remembering the playhead. Only
        /// the embedded editor closes it.
        /// </summary>
        private void CloseSheetStrip()
        {
            // Outside the embedded editor, or when the strip is already closed, this does nothing,
            // so the playhead is not remembered twice.
            if (!_embedded || !_sheetStripOpen) return;
            // The playhead is saved before closing so reopening the same sheet can restore it.
            RememberPlayhead();
            _sheetStripOpen = false;
            ApplyBoardState(false);
        }

        /// <summary>
        /// Opens one sheet's strip from the chapter board: jumps to the sheet when it is
        /// not the current one, rebuilds its routes and restores the playhead it had.
        /// </summary>
        private void OpenSheetFromChapter(string sheetId)
        {
            // An empty sheet id, such as the current sheet's id when there is no current bubble,
            // is ignored.
            if (!_embedded || string.IsNullOrEmpty(sheetId)) return;
            _sheetStripOpen = true;
            Bubble sheet = FindBubbleBySheetId(sheetId);
            // Jumping happens only for a different sheet; reopening the current one keeps the
            // cursor where it is.
            if (sheet != null && sheet.rootId != _currentBubbleRootId)
                JumpToSheet(sheet, ChapterLandingId(sheet));
            // Routes are rebuilt before the playhead is restored, because the restored position
            // indexes into them.
            BuildRoutes();
            RestorePlayhead();
            MaterializeRoute(StoryRegistry.Instance);
            ApplyBoardState(false);
            // After the board settles, the selection is moved to match the restored playhead.
            SyncSelectionToPlayhead(_navElementId);
            RefreshViewport(); RefreshLayoutMakerContent(true);
        }

        /// <summary>
        /// The keys for the direction the strip currently reads in. Arrow <c>forward</c>
        /// is every direction's "forward", <c>branchPlus</c> its perpendicular step,
        /// and so on; only the strip knows which arrow reads which.
        /// </summary>
        private void ArrowKeys(out KeyCode forward, out KeyCode back,
                               out KeyCode branchPlus, out KeyCode branchMinus)
        {
            // Embedded, the detent comes from the strip's own reading direction; otherwise the
            // camera roll is rounded to the nearest quarter turn and masked into 0..3, so 270
            // degrees gives 3 and -90 also gives 3 because the mask wraps negatives.
            int detent = _embedded
                ? TimelineDetent(_timelineDirection)
                : CameraController.Instance != null
                    ? Mathf.RoundToInt(CameraController.Instance.LayoutMakerRollTarget / 90f) & 3
                    : 0;
            // Each case rotates the previous one by a quarter turn, so the branch keys always sit
            // perpendicular to forward and back.
            switch (detent)
            {
                case 1:                                 // reads left to right
                    forward = KeyCode.RightArrow; back = KeyCode.LeftArrow;
                    branchPlus = KeyCode.DownArrow;   branchMinus = KeyCode.UpArrow;
                    break;
                case 2:                                 // reads down the screen
                    forward = KeyCode.DownArrow;  back = KeyCode.UpArrow;
                    branchPlus = KeyCode.LeftArrow;   branchMinus = KeyCode.RightArrow;
                    break;
                case 3:                                 // reads right to left
                    forward = KeyCode.LeftArrow;  back = KeyCode.RightArrow;
                    branchPlus = KeyCode.UpArrow;     branchMinus = KeyCode.DownArrow;
                    break;
                default:                                // reads up the screen
                    forward = KeyCode.UpArrow;    back = KeyCode.DownArrow;
                    branchPlus = KeyCode.RightArrow;  branchMinus = KeyCode.LeftArrow;
                    break;
            }
        }

        /// <summary>
        /// Where a chapter lands when one of its sheets is asked for: its root, unless
        /// the root is missing or a suspended turn; then its leftmost element that is
        /// neither a case nor a suspended turn, falling back to the root.
        /// </summary>
        private static string ChapterLandingId(Bubble bubble)
        {
            // Without a registry there is nothing to inspect, and the root is returned as is.
            StoryRegistry registry = StoryRegistry.Instance;
            Element root = registry?.GetElement(bubble.rootId);
            if (registry == null) return bubble.rootId;
            // A root that exists and is not a suspended turn is used directly.
            if (root != null && (root.elementType != ElementType.Turn || !root.suspended))
                return bubble.rootId;             // a real start frame: it is its own landing
            // A missing root or a suspended turn root lands on the leftmost real element.
            // A sheet that has none falls back to its root.
            Element best = null;
            foreach (string id in bubble.elementIds)
            {
                Element e = registry.GetElement(id);
                // Cases and suspended turns are skipped so the landing is a moment the reader can
                // sit on.
                if (e == null || e.IsCase) continue;
                if (e.elementType == ElementType.Turn && e.suspended) continue;
                // The lowest x wins; on a tie the earlier id in the bubble's list stays.
                if (best == null || e.position.x < best.position.x) best = e;
            }
            return best == null ? bubble.rootId : best.id;
        }

        /// <summary>
        /// Drive one arrow key from a test driver. Drivers name a screen direction;
        /// with the strip open it scrubs or steps routes by the strip's reading
        /// direction, otherwise it is pressed as that arrow.
        /// </summary>
        public void DriveArrow(string dir)
        {
            KeyCode key;
            // A null direction is read as empty, and anything unrecognised, including empty, is
            // treated as right.
            switch ((dir ?? "").ToLowerInvariant())
            {
                case "up":    key = KeyCode.UpArrow; break;
                case "down":  key = KeyCode.DownArrow; break;
                case "left":  key = KeyCode.LeftArrow; break;
                default:      key = KeyCode.RightArrow; break;
            }
            // With the strip open the key is translated by the strip's reading direction; a key
            // matching none of the four does nothing but still logs.
            if (_embedded && _sheetStripOpen && _timeline != null)
            {
                ArrowKeys(out KeyCode fwd, out KeyCode back, out KeyCode nextRoute, out KeyCode previousRoute);
                if (key == fwd) Scrub(+1f);
                else if (key == back) Scrub(-1f);
                else if (key == previousRoute) StepRoute(-1);
                else if (key == nextRoute) StepRoute(+1);
                UnityEngine.Debug.Log($"[LayoutMaker] DriveArrow {dir}: t={_playheadT:0.###} "
                    + $"route={_routeIndex + 1}/{_routes.Count} cursor={SelectedElementId}");
            }
            else
            {
                PressArrow(key);
            }
        }

        /// <summary>
        /// Opens a chosen sheet's strip; with no sheet given, toggles the strip for the
        /// current sheet.
        /// </summary>
        public void DriveSheetStrip(string sheetId)
        {
            // A named sheet always opens; with no name the call toggles the current sheet's strip.
            if (!string.IsNullOrEmpty(sheetId)) OpenSheetFromChapter(sheetId);
            else if (_sheetStripOpen) CloseSheetStrip();
            else OpenSheetFromChapter(CurrentBoardSheetId);
        }

        /// <summary>The bubble owning a synthetic sheet; <c>null</c> for a sheet the
        /// registry does not hold as a bubble.</summary>
        private static Bubble FindBubbleBySheetId(string sheetId)
        {
            if (BubbleManager.Instance == null || string.IsNullOrEmpty(sheetId))
                return null;
            // Returns the first bubble whose synthetic sheet matches; later matches are never
            // seen.
            foreach (Bubble bub in BubbleManager.Instance.GetAllBubbles())
                if (bub != null && bub.syntheticSheetId == sheetId)
                    return bub;
            return null;
        }
        /// <summary>
        /// Marks the start of one continuous reshaping of the strip. While one is in
        /// progress the strip's refreshes are held back, so nothing moves under the hand.
        /// </summary>
        private void BeginTimelineGesture()
        {
            // Clears any stale mark left by an earlier gesture so only refreshes skipped during
            // this one count.
            _stripHeld = true;
            _stripStale = false;
        }

        /// <summary>
        /// Redraws the strip for the sheet's current state; held while a gesture is in
        /// flight.
        /// </summary>
        private void RefreshTimeline()
        {
            if (_timeline == null || !_embedded) return;
            // While a gesture holds the strip the redraw is only marked as owed;
            // EndTimelineGesture catches it up.
            if (_stripHeld) { _stripStale = true; return; }
            string sheetId = CurrentBoardSheetId;
            // The board follows the current sheet even while the strip is closed; it is recentred
            // only when the sheet actually changed.
            if (_chapterBoard != null && sheetId != _boardSheetId)
            {
                _boardSheetId = sheetId;
                _chapterBoard.Refresh(sheetId, true);
            }
            if (!_sheetStripOpen) return;
            _timeline.Refresh(FindBubbleByRoot(_currentBubbleRootId), CurrentRoute,
                              _routeIndex, _routes.Count, _playheadT, _parkOn);
            // A park request applies to a single redraw and is cleared after it.
            _parkOn = null;
            // The timeline may adjust the playhead; read it back.
            _playheadT = _timeline.PlayheadT;
        }

        /// <summary>
        /// Anchors a rider to a host moment at <paramref name="anchorT"/>: sheet, branch
        /// and height follow the host, then seating and visuals are rebuilt.
        /// </summary>
        private void SeatRiderAt(string id, string hostId, float anchorT)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            Element el = reg?.GetElement(id);
            Element host = string.IsNullOrEmpty(hostId) ? null : reg?.GetElement(hostId);
            // Without both the rider and its host there is nothing to seat, and nothing is
            // changed.
            if (el == null || host == null) return;
            el.anchorId = host.id;
            el.anchorT = anchorT;
            el.sheetId = host.sheetId;
            // Under a case host the rider's branch is the case itself; otherwise the host's.
            el.branchId = host.IsCase ? host.id : host.branchId;
            // Only the height follows the host; the rider's x stays as it was.
            el.position = new UnityEngine.Vector2(el.position.x, host.position.y);
            // Seating is reconciled before a frame is seated in its layers, and both happen before
            // the visuals are rebuilt.
            RiderSeating.Reconcile();
            if (el.elementType == ElementType.Frame)
                FrameLayers.Seat(el.id);
            reg.MarkDirty();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();
            CardManager.Instance?.RebuildVisuals();
        }

        /// <summary>
        /// The orb's drag: the rider follows its line, its anchor re-found for each
        /// position, and the playhead follows the orb.
        /// </summary>
        private void SlideRider(string riderId, float u, string branch)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            Element el = reg?.GetElement(riderId);
            if (el == null || _timeline == null) return;
            // A position with no anchoring host leaves the rider where it was, and no checkpoint
            // is taken.
            if (!_timeline.TryAnchorAt(u, branch, out string host, out float t)) return;
            // The undo checkpoint is taken only on the first move of a drag, so the whole slide
            // undoes as one step.
            if (!_orbDragging)
            {
                UndoSystem.Instance?.Checkpoint("move a picture along the page");
                _orbDragging = true;
                _orbDragId = riderId;
            }
            // No per-frame reconcile here: a drag fires this on every mouse move.
            // The end of the drag settles it once.
            el.anchorId = host;
            el.anchorT = t;
            reg.MarkDirty();
            _timeline.MoveOrb(riderId, u);
            // The playhead follows the orb.
            _playheadT = _timeline.TForU(u);
            RememberPlayhead();
            _timeline.MovePlayhead(_playheadT);
        }

        /// <summary>
        /// Ends a gesture on the strip. A held refresh is caught up; a finished orb drag
        /// settles the rider once and moves the cursor onto it.
        /// </summary>
        private void EndTimelineGesture(bool wasOrb)
        {
            // Only a refresh that was actually skipped during this gesture needs catching up; the
            // hold and stale flags are cleared together before anything below can refresh again.
            bool stale = _stripHeld && _stripStale;
            _stripHeld = _stripStale = false;
            // A gesture that was not an orb drag, or an orb press that never moved, has no rider
            // to settle.
            if (!wasOrb || !_orbDragging)
            {
                if (stale) RefreshViewport();   // an earlier event may have changed the strip
                return;
            }
            _orbDragging = false;
            // The drag id is read before it is cleared, because the landing below navigates to it.
            string id = _orbDragId;
            Element orb = StoryRegistry.Instance?.GetElement(id);
            // Runs once when the drag ends; SlideRider only writes the anchor on each move.
            RiderSeating.Reconcile();           // once, at rest, not per drag event
            _orbDragId = null;
            CardManager.Instance?.RebuildVisuals();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            // A rider removed during the drag has nothing to land on, so the path is rebuilt from
            // the existing navigation instead.
            if (orb != null) NavigateToElement(id, true);   // the orb has landed: straight onto it
            else RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            PulseLedger.Note("slide a picture along the page");
        }

        /// <summary>
        /// Puts a fresh empty frame onto the line where the playhead rests, anchored by
        /// the timeline when it finds a place, and parks the cursor on it.
        /// </summary>
        public void DriveDrawFrame()
        {
            StoryRegistry reg = StoryRegistry.Instance;
            // The frame is created far off at -9999, -9999 and only gets a real place from the
            // seating below.
            Element f = reg?.CreateElementAt(ElementType.Frame, new Vector2(-9999f, -9999f), null, null);
            if (f == null) { UnityEngine.Debug.LogWarning("[LayoutMaker] DriveDrawFrame: create failed"); return; }
            string host = null;
            // When no anchor is found the host stays null, SeatRiderAt then returns without
            // changes, and the frame stays where it was created.
            float hostT = 0.5f;
            if (_timeline != null
                && _timeline.TryAnchorForNewRider(_playheadT, out host, out hostT, out float newT))
                MovePlayheadTo(newT);      // the cursor goes with the rider
            SeatRiderAt(f.id, host, hostT);
            ParkOn(f.id);
            RebuildPathFromNav();
            RefreshViewport();
            RefreshLayoutMakerContent(true);
            // Read again after seating so the log shows the seated position, sheet and branch.
            Element seated = reg.GetElement(f.id);
            UnityEngine.Debug.Log($"[LayoutMaker] DriveDrawFrame: {f.id} pos=({seated?.position.x:0.##}," +
                $"{seated?.position.y:0.##}) sheet={seated?.sheetId} branch={seated?.branchId} " +
                $"t={_playheadT:0.###} cursor={SelectedElementId}");
        }

        /// <summary>
        /// Sets the playhead to an arbitrary t and logs the strip's slots.
        /// </summary>
        public void DriveScrub(float t)
        {
            SetPlayhead(t);
            var sb = new System.Text.StringBuilder(160);
            sb.Append($"[LayoutMaker] DriveScrub {t:0.###} route={_routeIndex + 1}/{_routes.Count} ")
              .Append($"cursor={SelectedElementId} path={_path.Count} |");
            if (_timeline != null)
                foreach (IllustratorTimeline.Slot s in _timeline.Slots)
                    sb.Append($" {(s.IsRider ? "rider" : "moment")}:{s.Id}@u{s.U:0}v{s.V:0}");
            UnityEngine.Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Steps to the next/previous alternative line.
        /// </summary>
        public void DriveRoute(int delta) => StepRoute(delta);

        #region  Timeline reading direction

        /// <summary>
        /// Flips the strip between reading up the page and reading left to right, and
        /// saves the choice in the chapter's settings.
        /// </summary>
        public void FlipTimelineDirection()
        {
            // Only two directions are toggled; any direction other than bottom to top flips to
            // bottom to top.
            _timelineDirection = _timelineDirection == TimelineDirection.BottomToTop
                ? TimelineDirection.LeftToRight : TimelineDirection.BottomToTop;
            SaveTimelineDirection(_timelineDirection);
            _timeline?.SetDirection(_timelineDirection);
            RefreshTimeline();
            PulseLedger.Note("flip timeline reading direction");
        }

        /// <summary>
        /// The chapter's own reading direction, defaulting to left to right.
        /// </summary>
        private static TimelineDirection LoadTimelineDirection()
        {
            string configured = BankManager.Instance?.ChapterConfig?
                .Get(StoryRegistry.Instance?.CurrentChapterId)?.timeline_direction;
            // An empty or unparseable saved value falls back to left to right.
            return !string.IsNullOrEmpty(configured)
                   && Enum.TryParse(configured, out TimelineDirection direction)
                ? direction : TimelineDirection.LeftToRight;
        }

        private static void SaveTimelineDirection(TimelineDirection direction)
        {
            var meta = BankManager.Instance?.ChapterConfig?
                .Get(StoryRegistry.Instance?.CurrentChapterId);
            if (meta == null) return;
            string value = direction.ToString();
            // An unchanged value skips the update and the save.
            if (meta.timeline_direction == value) return;
            meta.timeline_direction = value;
            BankManager.Instance.ChapterConfig.Update(meta);
            // The save is only scheduled, not done immediately.
            BankManagerBehaviour.Instance?.ScheduleSave();
        }

        #endregion

        /// <summary>
        /// Refreshes what follows the path cursor: the strip, the frame toolkit, the
        /// toolbar, the swatches and the details box with its sentence and remove button.
        /// </summary>
        private void RefreshViewport()
        {
            RefreshTimeline();
            // The frame toolkit follows the cursor and hides off a frame.
            PathEntry e = SelectedEntry;
            // The toolkit gets a frame id only when the cursor is on a frame, so it hides on any
            // other moment.
            _entryToolkit?.Show(e != null && e.elementType == ElementType.Frame
                                    ? e.elementId : null, 1f);
            RefreshWords();
            // With no cursor entry the details box hides and nothing else below is touched.
            if (e == null) { if (_sentenceObj != null) _sentenceObj.SetActive(false); return; }
            if (_toolbar != null)
            {
                _toolbar.SetElementType(e.elementType);
                // A frame with art has nothing left to draw.
                _toolbar.SetDimmed(e.elementType == ElementType.Frame && HasArtFor(e.elementId));
            }
            bool isFrame = e.elementType == ElementType.Frame;
            bool isDialogue = e.elementType == ElementType.Dialogue;
            bool isBeginning = e.elementType == ElementType.Beginning;
            bool isTurn = e.elementType == ElementType.Turn;
            bool isHomecoming = e.elementType == ElementType.Homecoming;
            bool isEoc = e.elementType == ElementType.EndOfChapter;
            bool isSound = e.elementType == ElementType.Sound;
            bool isAction = e.elementType == ElementType.Action;
            bool isEval = e.elementType == ElementType.Evaluate;
            bool isRisk = e.elementType == ElementType.Risk;
            bool isChoice = e.elementType == ElementType.Choice;
            // Leaving a frame returns the toolbar to tool 0.
            if (!isFrame) LayoutMakerToolbar.Instance?.SetTool(0);
            // A new frame enters its colour step; any other cursor position retires it.
            _currentFrameId = isFrame ? e.elementId : null;
            // The swatches show only for a frame without art.
            ShowSwatches(isFrame && !HasArtFor(e.elementId));
            // Types with no header builder, such as Description, give a null header and the box
            // hides.
            string header = isFrame ? BuildHeaderSentence(BankManager.Instance?.Frames.Get(e.elementId))
                          : isDialogue ? BuildDialogueHeaderSentence(BankManager.Instance?.Dialogues.Get(e.elementId))
                          : isBeginning ? BuildBeginningHeaderSentence(BankManager.Instance?.Beginnings.Get(e.elementId), StoryRegistry.Instance?.StartElementId == e.elementId)
                          : isTurn ? BuildTurnHeaderSentence(e.elementId)
                          : isHomecoming ? Loc.T("Branching paths merge back together here.")
                          : isEoc ? BuildEocHeaderSentence(BankManager.Instance?.Eocs.Get(e.elementId))
                          : isSound ? BuildSoundHeaderSentence(BankManager.Instance?.Sounds.Get(e.elementId))
                          : isAction ? BuildActionHeaderSentence(e.elementId)
                          : isEval ? BuildEvaluateHeaderSentence(e.elementId, e.chosenGate)
                          : isRisk ? BuildRiskHeaderSentence(e.elementId, e.chosenGate)
                          : isChoice ? BuildChoiceHeaderSentence(e.elementId, e.chosenGate)
                          : null;
            bool enter = header != null;
            // SetActive is only called when the state actually changes.
            if (_sentenceObj != null && _sentenceObj.activeSelf != enter) _sentenceObj.SetActive(enter);
            if (enter && _sentenceLabel != null)
            {
                // The details sentence and its opener wear the moment's own highlight.
                var deetsTriple = Palette.GetTriple(e.elementType);
                _sentenceLabel.color = deetsTriple.Highlight;
                _sentenceLabel.text = header;
                if (_deetsTitle != null)
                {
                    _deetsTitle.color = deetsTriple.Highlight;
                    _deetsTitle.text = KindName(e.elementType);
                }
            }
            // A rider wears a Remove button at the bottom of its details box.
            MiroRo.Data.Element held =
                MiroRo.Data.StoryRegistry.Instance?.GetElement(e.elementId);
            // The remove button shows only for riders, and hides again when the cursor moves off
            // one.
            bool rider = held != null && held.IsRider;
            if (_removeRoot != null && _removeRoot.activeSelf != rider) _removeRoot.SetActive(rider);
            if (rider && _removeLabel != null)
            {
                _removeLabel.color = MiroRo.Core.Palette.GetTriple(e.elementType).Highlight;
                // A frame is a picture; any other rider a sound.
                string noun = isFrame ? Loc.T("Remove this picture") : Loc.T("Remove this sound");
                // The label text is set only when it differs.
                if (_removeLabel.text != noun) _removeLabel.text = noun;
            }
            UpdateLayoutMakerOpacity();
        }

        /// <summary>
        /// The details box in the slot below the strip: a line for the moment's kind, its
        /// full sentence, a free slot for the frame tools and a remove button for riders,
        /// on a torn backdrop.
        /// </summary>
        private void BuildDetailsBox(Transform parent)
        {
            var host = new GameObject("DetailsBox");
            host.transform.SetParent(parent, false);
            var rect = host.AddComponent<RectTransform>();
            // The box takes the same anchor slot the frame toolkit uses, so the two share one
            // space.
            rect.anchorMin = FrameEntryToolkit.SlotMin; rect.anchorMax = FrameEntryToolkit.SlotMax;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            _sentenceObj = host;

            var back = new GameObject("Backdrop");
            back.transform.SetParent(host.transform, false);
            var br = back.AddComponent<RectTransform>();
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            // The backdrop reaches DEETS_PAD past the box on every side.
            br.offsetMin = new Vector2(-DEETS_PAD, -DEETS_PAD); br.offsetMax = new Vector2(DEETS_PAD, DEETS_PAD);
            var cut = back.AddComponent<Cutout>();
            cut.color = Palette.WithAlpha(Palette.Blackboard.Background, 0.88f);
            // A few notches break the border edge so it never reads as a UI panel rim.
            cut.SetCorners(new Vector2(0f, -4f), new Vector2(0f, 4f),
                           new Vector2(0f, -4f), new Vector2(0f, 4f));
            // The backdrop catches raycasts so clicks on the box do not fall through to the strip
            // or board below.
            cut.raycastTarget = true;

            _deetsTitle = DeetsRow(host, "Kind", 0f, DEETS_TITLE_H, DEETS_TITLE_FONT, TextAlignmentOptions.Top, false);
            _sentenceLabel = DeetsRow(host, "Sentence", 36f, DEETS_SENTENCE_H,
                                      DEETS_FONT, TextAlignmentOptions.TopLeft, true);
            // Clicks on the sentence go to its handler.
            var clickable = _sentenceLabel.gameObject.AddComponent<FrameSentenceClickHandler>();
            clickable.host = this; clickable.tmp = _sentenceLabel;

            // The free slot between the reading block and the swatch strip, handed to
            // the frame toolkit.
            var extras = new GameObject("Extras");
            extras.transform.SetParent(host.transform, false);
            _deetsExtras = extras.AddComponent<RectTransform>();
            _deetsExtras.anchorMin = Vector2.zero; _deetsExtras.anchorMax = Vector2.one;
            // The free slot leaves 42 units at the bottom for the remove row and 146 at the top
            // for the kind and sentence rows.
            _deetsExtras.offsetMin = new Vector2(0f, 42f);
            _deetsExtras.offsetMax = new Vector2(0f, -146f);

            // Riders' removal button, along the box's bottom edge.
            _removeLabel = DeetsRow(host, "Remove", 0f, DEETS_REMOVE_H, DEETS_TITLE_FONT,
                                    TextAlignmentOptions.Bottom, true, true);
            _removeLabel.color = Palette.Frame.Highlight;
            _removeRoot = _removeLabel.gameObject;
            var btn = _removeRoot.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(RemoveRiderAtPlayhead);
            var hover = _removeRoot.AddComponent<HoverScale>();
            hover.target = _removeLabel.rectTransform; hover.hoverScale = 1.06f;
            // The box starts hidden; RefreshViewport shows it when a moment has a header.
            host.SetActive(false);
        }

        /// <summary>
        /// One reading row, anchored to the box's top edge, or to its bottom one.
        /// </summary>
        private TextMeshProUGUI DeetsRow(GameObject host, string name, float fromEdge, float height,
                                         float size, TextAlignmentOptions align, bool clickable,
                                         bool fromBottom = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(host.transform, false);
            var rt = go.AddComponent<RectTransform>();
            // Same formula from either end, mirrored about the centre.
            float anchorY = fromBottom ? 0f : 1f;
            rt.anchorMin = new Vector2(0f, anchorY); rt.anchorMax = new Vector2(1f, anchorY);
            rt.pivot = new Vector2(0.5f, anchorY);
            // A width delta of -12 keeps the row 6 units in from each side.
            rt.sizeDelta = new Vector2(-12f, height);
            rt.anchoredPosition = new Vector2(0f, fromBottom ? fromEdge : -fromEdge);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) tmp.font = font;
            tmp.fontSize = size; tmp.enableAutoSizing = true;
            // Autosizing may shrink text only down to the minimum; the given size is the upper
            // limit.
            tmp.fontSizeMin = CARDINAL_SNAP_DEG; tmp.fontSizeMax = size;
            tmp.color = Palette.Blackboard.Ink;
            tmp.alignment = align; tmp.enableWordWrapping = true;
            tmp.raycastTarget = clickable;
            return tmp;
        }

        /// <summary>
        /// A type not named here has an empty kind name.
        /// </summary>
        private static string KindName(ElementType type) => type switch
        {
            ElementType.Frame => Loc.T("Picture"),
            ElementType.Dialogue => Loc.T("Dialogue"),
            ElementType.Description => Loc.T("Description"),
            ElementType.Sound => Loc.T("Sound"),
            ElementType.Action => Loc.T("Action"),
            ElementType.Beginning => Loc.T("Beginning"),
            ElementType.Turn => Loc.T("Miriro"),
            ElementType.EndOfChapter => Loc.T("The end"),
            ElementType.Homecoming => Loc.T("Merge path"),
            ElementType.Choice => Loc.T("Choice"),
            ElementType.Risk => Loc.T("Random"),
            ElementType.Evaluate => Loc.T("Evaluate"),
            _ => "",
        };

        /// <summary>One floating label on a torn paper plate, hidden until revealed; the
        /// plate is fitted whenever the words are fitted.</summary>
        private void BuildOverheadLabel(Transform parent)
        {
            var host = new GameObject("OverheadLabel");
            host.transform.SetParent(parent, false);
            var rect = host.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = new Vector2(0f, OVERHEAD_LIFT);
            rect.offsetMax = new Vector2(0f, OVERHEAD_LIFT + OVERHEAD_H);
            var group = host.AddComponent<CanvasGroup>();
            // Kept transparent and inactive until it is revealed.
            group.alpha = 0f;      // starts transparent
            var plate = CutPlate(host.transform);
            var tmp = Words_Label(host, OVERHEAD_FONT, MARK_SERIF, Palette.Blackboard.Ink,
                                  TextAlignmentOptions.Center, OVERHEAD_PAD, 4f);
            host.SetActive(false);
            _overheadLabel = new Words { Rect = rect, Label = tmp, Ink = group, Plate = plate,
                                       PlateH = OVERHEAD_H, PlatePad = OVERHEAD_PAD };
            // Fitting the words also fits the plate behind them.
            _overheadLabel.Fitted = () => FitPlate(_overheadLabel);
        }

        /// <summary>A torn paper plate centred in its parent, sized later by the
        /// fitting.</summary>
        private static RectTransform CutPlate(Transform parent)
        {
            var host = new GameObject("Plate");
            host.transform.SetParent(parent, false);
            var rt = host.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var cut = host.AddComponent<Cutout>();
            cut.color = Palette.WithAlpha(Palette.Blackboard.Background, 0.97f);
            cut.SetCorners(new Vector2(-3f, -2f), new Vector2(2f, 3f),
                           new Vector2(3f, 2f), new Vector2(-2f, -3f));
            // The plate takes no raycasts, so clicks pass through the label.
            cut.raycastTarget = false;
            return rt;
        }
}
}
