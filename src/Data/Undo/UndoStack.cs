/*
 * Bounded undo and redo history whose entries hold references in a shared BlobStore. Pushing a new
 * entry discards all redo entries and, past MaxDepth, the oldest undo entry, releasing their blob
 * hashes. Undo and redo swap entries: the caller passes the current state as an entry and gets
 * back the entry to restore.
 */
using System.Collections.Generic;

namespace MiroRo.Data.Undo
{
    public class UndoStack
    {
        private readonly BlobStore _blobs;
        private readonly List<UndoEntry> _undo = new List<UndoEntry>();
        private readonly List<UndoEntry> _redo = new List<UndoEntry>();

        public int MaxDepth { get; }

        public int UndoDepth => _undo.Count;
        public int RedoDepth => _redo.Count;

        public UndoStack(BlobStore blobs, int maxDepth = 200)
        {
            _blobs = blobs;
            MaxDepth = maxDepth;
        }

        public void Push(UndoEntry entry)
        {
            if (entry == null) return;

            ReleaseAll(_redo);

            _undo.Add(entry);

            // Example: with MaxDepth 200, the 201st push releases and removes the first entry.
            if (_undo.Count > MaxDepth)
            {
                Release(_undo[0]);
                _undo.RemoveAt(0);
            }
        }

        public UndoEntry PeekUndo() => _undo.Count > 0 ? _undo[_undo.Count - 1] : null;

        public UndoEntry PeekRedo() => _redo.Count > 0 ? _redo[_redo.Count - 1] : null;

        /// <summary>
        /// Precondition: the undo list is non-empty, which PeekUndo can check. The returned target
        /// leaves the stack without its blob references being released; Discard releases them.
        /// </summary>
        public UndoEntry CommitUndo(UndoEntry currentState)
        {
            var target = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            _redo.Add(currentState);
            return target;
        }

        public UndoEntry CommitRedo(UndoEntry currentState)
        {
            var target = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            _undo.Add(currentState);
            return target;
        }

        public void Discard(UndoEntry entry) => Release(entry);

        public void Clear()
        {
            ReleaseAll(_undo);
            ReleaseAll(_redo);
        }

        private void ReleaseAll(List<UndoEntry> list)
        {
            foreach (var e in list) Release(e);
            list.Clear();
        }

        private void Release(UndoEntry entry)
        {
            if (entry == null) return;
            foreach (var hash in entry.BlobHashes) _blobs.Release(hash);
        }
    }
}
