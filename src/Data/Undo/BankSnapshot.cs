/*
 * Undo entry capturing the banks as blob hashes under string keys, together with writer UI state
 * that is restored alongside them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiroRo.Data.Undo
{
    public class WriterUiState
    {
        public string BlackboardSheetOverride;
        public List<string> Recycled;
        public Dictionary<string, Vector2> RecycledHome;
        public Dictionary<string, int> ForkBranchSel;
    }

    public class BankSnapshot : UndoEntry
    {
        public Dictionary<string, string> BankBlobHashes { get; }

        public WriterUiState Ui { get; }

        public bool SelectionOnly;

        /// <summary>
        /// Only the hashes are listed, so UndoStack releases one reference per bank when this entry
        /// is dropped.
        /// </summary>
        public override IEnumerable<string> BlobHashes => BankBlobHashes.Values;

        public BankSnapshot(Dictionary<string, string> bankBlobHashes, WriterUiState ui, string description = null)
            : base(description)
        {
            BankBlobHashes = bankBlobHashes;
            Ui = ui;
        }
    }
}
