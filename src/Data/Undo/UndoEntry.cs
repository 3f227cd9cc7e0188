/*
 * Base for undo entries: a description, the UTC time of capture, and the blob hashes the entry
 * holds references to.
 */
using System;
using System.Collections.Generic;

namespace MiroRo.Data.Undo
{
    public abstract class UndoEntry
    {
        public string Description;

        public DateTime CapturedAt { get; }

        public abstract IEnumerable<string> BlobHashes { get; }

        protected UndoEntry(string description)
        {
            Description = description;
            CapturedAt = DateTime.UtcNow;
        }
    }
}
