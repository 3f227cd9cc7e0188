using System;
using System.IO;
using MiroRo.Core;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;

namespace MiroRo.Data.Undo
{
    /// <summary>
    /// Central controller for the undo/redo trays. Two parallel stacks:
    /// STORY (every WriterView / LayoutMaker-canonical mutation) and SKETCH
    /// (every per-frame LayoutMaker brush stroke, with a shared blob store
    /// so amplifier edits don't bloat the tray).
    ///
    /// Lives as a singleton MonoBehaviour so *any* code path can call
    /// <see cref="Checkpoint"/> without plumbing a reference — the call
    /// sites in BankManager / Frame / editors / sketch pixel canvas all
    /// go through the singleton. Picks the stack by context (story
    /// in Writer, sketch in LayoutMaker).
    /// </summary>
    public class UndoSystem : MonoBehaviour
    {
        /// <summary>
        /// Single live instance; a second UndoSystem created later destroys its own GameObject in
        /// Awake.
        /// </summary>
        public static UndoSystem Instance { get; private set; }

        /// <summary>
        /// True while an undo or redo is applying its target snapshot.
        /// Checkpoint calls during this window are dropped — otherwise the
        /// apply path's own mutations would push fresh snapshots and
        /// corrupt the redo stack.
        /// </summary>
        private bool _isRestoring;

        /// <summary>
        /// True between <see cref="BeginGesture"/> and <see cref="EndGesture"/>
        /// on a continuous gesture (slider drag, mouse-driven pan/zoom in
        /// LayoutMaker, brush stroke). Checkpoint calls during this window
        /// are dropped — the BeginGesture at press already captured the
        /// pre-state. Single-click sites that don't have a drag lifecycle
        /// still call plain Checkpoint and capture normally.
        /// </summary>
        private bool _gestureActive;

        /// <summary>
        /// Frame number of the last story checkpoint that landed; -1 means none yet, so the first
        /// call in any frame is never mistaken for a duplicate.
        /// </summary>
        private int _lastCheckpointFrame = -1;

        // Blob store is owned here (not on either stack) so dedup across
        // both stacks falls out for free.
        public BlobStore Blobs { get; private set; }

        /// <summary>
        /// Each stack is capped at 1000 entries and shares Blobs, so identical bank or sketch data
        /// in both stacks is stored once.
        /// </summary>
        public UndoStack StoryStack { get; private set; }
        public UndoStack SketchStack { get; private set; }

        /// <summary>True while a Restore is in flight. Checkpoint callers
        /// short-circuit to no-op via this flag.</summary>
        public bool IsRestoring => _isRestoring;

        /// <summary>The stack matching the currently active editor context.</summary>
        UndoStack ActiveStack => LayoutMakerViewMode.Instance != null && LayoutMakerViewMode.Instance.IsActive
            ? SketchStack
            : StoryStack;

        // ----------------------------------------------- Lifecycle

        private void Awake()
        {
            // Keep the first instance; a duplicate removes itself before touching Instance or
            // allocating stacks.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            Blobs = new BlobStore();
            StoryStack = new UndoStack(Blobs, 1000);
            SketchStack = new UndoStack(Blobs, 1000);
        }

        private void Start()
        {
            // Clear both stacks after the initial load so the boot
            // project state IS frame 0 and Ctrl+Z can't step past the
            // first real edit.
            if (BankManager.Instance != null)
            {
                // Subscribe first, then handle the already-initialized case, so a load that
                // finished before Start still clears boot history.
                BankManager.Instance.OnBanksLoaded += HandleBanksLoaded;
                if (BankManager.Instance.IsInitialized) HandleBanksLoaded();
            }
        }

        private void OnDestroy()
        {
            if (BankManager.Instance != null)
            {
                // OnExternalCsvEdit is only subscribed in HandleBanksLoaded, but removing a
                // handler that was never added is harmless.
                BankManager.Instance.OnBanksLoaded -= HandleBanksLoaded;
                BankManager.Instance.OnExternalCsvEdit -= OnExternalCsvEdit;
            }
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Belt-and-braces for the gesture drop flag. If the input
            // system missed a mouse-up (focus loss, OS modal, etc.),
            // reopen checkpoints so the editor isn't permanently frozen.
            if (_gestureActive && !UnityEngine.Input.GetMouseButton(0))
            {
                // Only the left mouse button is checked, so a gesture held on another button is
                // closed here on the next frame.
                _gestureActive = false;
            }
        }

        private void HandleBanksLoaded()
        {
            // Fresh project: drop any history that accumulated during
            // boot.
            StoryStack.Clear();
            SketchStack.Clear();
            // Blobs are cleared after both stacks, since no remaining entry can still reference a
            // stored hash.
            Blobs.Clear();
            FrameSketchCanvasRegistry.Clear();
            _gestureActive = false;
            // Reset so the first checkpoint after a reload isn't dropped as same-frame.
            _lastCheckpointFrame = -1;

            // Hook the external-edit event — an outside CSV edit clears
            // the story + sketch stacks.
            BankManager.Instance.OnExternalCsvEdit -= OnExternalCsvEdit;
            // Unsubscribe before subscribing so repeated bank loads never register the handler
            // twice.
            BankManager.Instance.OnExternalCsvEdit += OnExternalCsvEdit;
        }

        private void OnExternalCsvEdit(string bankName)
        {
            // Our own restore writes bank files; those must not wipe the history being stepped
            // through.
            if (BankManager.Instance.IsRestoring) return;
            StoryStack.Clear();
            SketchStack.Clear();
            Debug.LogWarning($"[UndoSystem] External CSV edit on '{bankName}' — undo history cleared");
        }

        // ----------------------------------------------- Story checkpoint

        /// <summary>
        /// Capture the current full project state. Call right after a
        /// story mutation lands.
        ///
        /// Per-frame coalescing: if a checkpoint already fired this frame
        /// (common pattern is a caller firing once per selected frame in
        /// a loop, or a mutation that takes both SelectedFrameId and other
        /// properties), the second call is dropped. This keeps Ctrl+Z
        /// taking one step per user intent.
        /// </summary>
        public void Checkpoint(string description)
        {
            if (_isRestoring || _gestureActive) return;
            // Same-frame coalescing: a loop calling Checkpoint for five selected frames yields one
            // entry, not five.
            if (Time.frameCount == _lastCheckpointFrame) return;
            if (BankManager.Instance == null || !BankManager.Instance.IsInitialized) return;

            StoryStack.Push(CaptureStoryState(description));
            _lastCheckpointFrame = Time.frameCount;
        }

        /// <summary>
        /// Selection-only checkpoint for click-the-block /
        /// click-the-bubble taps. Coalesces with an immediately-preceding
        /// selection checkpoint so a sequence of bubble taps within one
        /// session collapses into one undo entry — otherwise the tray
        /// gets cluttered with "set selected bubble" entries.
        /// </summary>
        public void CheckpointSelection(string description, bool coalesce = true)
        {
            if (_isRestoring || _gestureActive) return;
            if (BankManager.Instance == null || !BankManager.Instance.IsInitialized) return;

            // Try to coalesce against the most recent undo entry — if it
            // was itself a selection checkpoint (set via the flag), the
            // user is in the middle of picking things, not editing
            // content, and the in-between picks aren't meaningful as
            // separate undo levels.
            if (coalesce)
            {
                // The check happens before the frame check, so a selection tap in a later frame
                // still merges with the previous selection entry.
                var previous = StoryStack.PeekUndo() as BankSnapshot;
                // Returning here keeps the older snapshot, so undo goes back to the state before
                // the first tap of the run.
                if (previous != null && previous.SelectionOnly) return;
            }

            // Per-frame coalescing (same as Checkpoint) — back-to-back
            // selection writes within one user gesture collapse.
            if (Time.frameCount == _lastCheckpointFrame) return;

            var snapshot = CaptureStoryState(description);
            snapshot.SelectionOnly = true;
            StoryStack.Push(snapshot);
            // Shares the frame marker with Checkpoint, so a content checkpoint in the same frame
            // after a selection one is dropped.
            _lastCheckpointFrame = Time.frameCount;
        }

        /// <summary>
        /// Capture the pre-state of a continuous gesture (slider drag,
        /// mouse-driven pan/zoom, brush stroke). Drops all checkpoints
        /// until <see cref="EndGesture"/> fires — drag-time checkpoints
        /// would just add intermediate frames the user never asked for.
        /// Single-click sites use plain <see cref="Checkpoint"/> and
        /// keep their existing one-shot-per-mutation semantics.
        /// </summary>
        public void BeginGesture(string description)
        {
            // Nested BeginGesture calls must not re-capture, or the pre-state would be replaced by
            // a mid-drag state.
            if (_gestureActive) return; // already in a gesture, no-op nested call
            // Capture the pre-state before the gesture starts mutating.
            Checkpoint(description);
            _gestureActive = true;
        }

        /// <summary>Close out the current gesture. Subsequent Checkpoint
        /// calls land normally.</summary>
        public void EndGesture()
        {
            _gestureActive = false;
        }

        public void CheckpointSketch(string frameId, byte[] pngBytes, string description)
        {
            // Not blocked by _gestureActive: strokes checkpoint per call even inside a gesture.
            // Null bytes push nothing.
            if (_isRestoring || pngBytes == null) return;
            SketchStack.Push(new SketchSnapshot(frameId, Blobs.StoreOrRef(pngBytes), description));
        }

        // ----------------------------------------------- Snapshot capture

        BankSnapshot CaptureStoryState(string description)
        {
            var writer = WriterViewMode.Instance;
            return new BankSnapshot(
                BankManager.Instance.CaptureSnapshot(Blobs),
                writer != null ? writer.CaptureUndoUiState() : null,
                description);
        }

        SketchSnapshot CaptureSketchState(string frameId, string description)
        {
            byte[] png = null;
            var canvas = FrameSketchCanvasRegistry.GetByFrameId(frameId);
            if (canvas != null)
            {
                png = canvas.GetPngBytes();
            }
            else
            {
                // Canvas not live — read on disk directly so undo of a
                // sketch on a non-current frame still works.
                var path = FrameSketchCanvas.GetSketchPath(frameId);
                try
                {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        png = File.ReadAllBytes(path);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[UndoSystem] Couldn't read sketch PNG for {frameId}: {ex.Message}");
                }
            }
            // A missing canvas and missing file both store an empty blob, so the entry still
            // exists for redo.
            return new SketchSnapshot(frameId, Blobs.StoreOrRef(png ?? Array.Empty<byte>()), description);
        }

        // ----------------------------------------------- Apply

        /// <summary>
        /// Step the active stack's undo pointer. Captures an "after" snapshot
        /// for redo, applies the prior state, then discards the popped entry.
        /// </summary>
        public void Undo()
        {
            // Blocked mid-gesture as well, so Ctrl+Z during a drag can't interleave with the
            // drag's own writes.
            if (!CanStep()) return;

            var stack = ActiveStack;
            var target = stack.PeekUndo();
            if (target == null)
            {
                MessageToast.Show(Loc.T("Nothing to undo", null));
                return;
            }

            // Capture the current "what we're about to step away from"
            // state into the redo stack BEFORE applying — that's what
            // Ctrl+Y will go back to.
            var counterpart = CaptureCounterpart(target);
            stack.CommitUndo(counterpart);
            ApplyRestore(target);
            // After CommitUndo and the restore, the popped target is no longer needed by the undo
            // side.
            stack.Discard(target);
            MessageToast.Show(!string.IsNullOrEmpty(target.Description) ? Loc.F("Undo: {0}", Loc.T(target.Description, null)) : Loc.T("Undo", null));
        }

        public void Redo()
        {
            if (!CanStep()) return;

            var stack = ActiveStack;
            var target = stack.PeekRedo();
            if (target == null)
            {
                MessageToast.Show(Loc.T("Nothing to redo", null));
                return;
            }

            // Mirror of Undo: the present state becomes the new undo entry before the redo target
            // is applied.
            var counterpart = CaptureCounterpart(target);
            stack.CommitRedo(counterpart);
            ApplyRestore(target);
            stack.Discard(target);
            MessageToast.Show(!string.IsNullOrEmpty(target.Description) ? Loc.F("Redo: {0}", Loc.T(target.Description, null)) : Loc.T("Redo", null));
        }

        bool CanStep()
        {
            if (_isRestoring || _gestureActive) return false;
            if (BankManager.Instance == null || !BankManager.Instance.IsInitialized) return false;
            // Refuse while a quiz is running.
            if (QuizRunner.Instance?.IsActive == true) return false;
            return true;
        }

        /// <summary>
        /// Capture the "before we applied the target" snapshot in the
        /// shape that matches the target's type, so the redo stack
        /// entry is the matching counterpart. Story ↔ story, sketch ↔
        /// sketch — never crosses contexts.
        /// </summary>
        UndoEntry CaptureCounterpart(UndoEntry target)
        {
            // A sketch counterpart only records that one frame's pixels, not the whole project.
            if (target is SketchSnapshot sketch)
                return CaptureSketchState(sketch.FrameId, sketch.Description);
            return CaptureStoryState(target.Description);
        }

        // ----------------------------------------------- Restore dispatch

        void ApplyRestore(UndoEntry entry)
        {
            // Both flags go up before any restore work and come down in finally, so an exception
            // can't leave checkpoints permanently blocked.
            _isRestoring = true;
            BankManager.Instance.MarkRestoring(true);
            try
            {
                switch (entry)
                {
                    case BankSnapshot story:
                        RestoreStory(story);
                        break;
                    case SketchSnapshot sketch:
                        RestoreSketch(sketch);
                        break;
                    default:
                        Debug.LogWarning($"[UndoSystem] Unknown UndoEntry type: {entry?.GetType().Name}");
                        break;
                }
            }
            finally
            {
                _isRestoring = false;
                BankManager.Instance.MarkRestoring(false);
            }
        }

        void RestoreStory(BankSnapshot snapshot)
        {
            // UI state first, then the bank contents.
            var writer = WriterViewMode.Instance;
            // UI state is restored before bank contents, so the refresh steps below rebuild
            // against the restored selection.
            if (writer != null) writer.RestoreUndoUiState(snapshot.Ui);

            BankManager.Instance.RestoreSnapshot(snapshot.BankBlobHashes, Blobs);

            // Derived views (connections, bubbles, filmstrip) are recomputed because the bank data
            // was swapped out beneath them.
            BankManagerBehaviour.Instance?.MarkDirty();
            ConnectionRenderer.Instance?.ComputeConnectionsNow();
            BubbleManager.Instance?.RecomputeBubbles();

            // Rebuild the filmstrip and recycle bin when the Writer view is showing.
            if (writer != null && writer.IsActive)
            {
                writer.BuildFilmstrip();
                writer.RefreshRecycleBin();
            }
        }

        void RestoreSketch(SketchSnapshot sketch)
        {
            var bytes = Blobs.GetDecompressed(sketch.PngBlobHash);
            // A missing blob aborts without touching the canvas or disk.
            if (bytes == null)
            {
                Debug.LogWarning($"[UndoSystem] Sketch blob missing for frame {sketch.FrameId}");
                return;
            }

            // Apply to a live canvas if the frame is the one currently
            // shown in LayoutMaker; otherwise write the PNG to disk so
            // the next time it loads the right pixels are there.
            var canvas = FrameSketchCanvasRegistry.GetByFrameId(sketch.FrameId);
            if (canvas != null)
            {
                // A live canvas takes the pixels directly; the file on disk is left to the
                // canvas's own save path.
                canvas.RestoreFromPng(bytes);
                return;
            }

            var path = FrameSketchCanvas.GetSketchPath(sketch.FrameId);
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogWarning($"[UndoSystem] No sketch path for frame {sketch.FrameId} — restore not persisted");
                return;
            }
            try
            {
                var dir = Path.GetDirectoryName(path);
                // The folder may not exist yet for a frame that never had a sketch saved.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UndoSystem] Failed to write sketch PNG for {sketch.FrameId}: {ex.Message}");
            }
        }
    }
}
