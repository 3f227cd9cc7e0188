using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.Flow;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>Human-readable account of an import — what the artist sees after pressing Import.</summary>
    public sealed class PsdImportReport
    {
        public int Pictures, Bubbles, Sounds, Replaced;
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> Empty = new List<string>(); // drawing places with nothing in them
        public string Failure;                       // set when it stopped early (plain-language why)
        public int Places;                           // the file's drawing places, even if all were empty

        /// <summary>
        /// Replaced is left out of the total. It only adds a note after the counts.
        /// </summary>
        public int Total { get { return Pictures + Bubbles + Sounds; } }

        public string Summary()
        {
            if (!string.IsNullOrEmpty(Failure)) return Failure;
            if (Total == 0)
            {
                if (Places == 0) return Loc.T("Nothing to bring in — this file has none of the folders you draw in. Is it the .psd this story sent out?");
                // Places were found but every one is empty.
                if (Empty.Count == Places)
                    return Places == 1 ? Loc.T("Nothing to bring in — the one folder you draw in is still empty.")
                                       : Loc.F("Nothing to bring in — all {0} of the folders you draw in are still empty.", Places);
                return Loc.T("Nothing new to bring in this time.");
            }
            var parts = new List<string>();
            if (Pictures > 0) parts.Add(Pictures == 1 ? Loc.T("1 picture") : Loc.F("{0} pictures", Pictures));
            if (Bubbles > 0) parts.Add(Bubbles == 1 ? Loc.T("1 speech bubble") : Loc.F("{0} speech bubbles", Bubbles));
            if (Sounds > 0) parts.Add(Sounds == 1 ? Loc.T("1 sound") : Loc.F("{0} sounds", Sounds));
            string got = string.Join(", ", parts);
            // The note about replaced art is added only when something was counted as brought in.
            string also = Replaced > 0 ? " " + Loc.T("Anything they replaced is in \"art that got replaced\".") : "";
            return Loc.F("Brought in {0}.", got) + also;
        }
    }
}
