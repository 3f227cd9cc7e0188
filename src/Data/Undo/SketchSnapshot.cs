/*
 * Undo entry restoring one frame's sketch from a single PNG blob hash; its description defaults to
 * "draw on" plus the frame id, and BlobHashes yields just that hash.
 */
using System.Collections.Generic;

namespace MiroRo.Data.Undo
{
    public sealed class SketchSnapshot : UndoEntry
    {
        public string FrameId { get; }

        public string PngBlobHash { get; }

        public override IEnumerable<string> BlobHashes
        {
            get { yield return PngBlobHash; }
        }

        public SketchSnapshot(string frameId, string pngBlobHash, string description = null)
            : base(description ?? "draw on " + frameId)
        {
            FrameId = frameId;
            PngBlobHash = pngBlobHash;
        }
    }
}
