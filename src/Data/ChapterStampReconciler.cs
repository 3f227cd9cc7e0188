/*
 * Assigns story elements a chapter stamp in three passes over the banks in BankManager.Instance,
 * saving after any pass that changed something. The first pass gives each unstamped element the
 * chapter whose beginnings reach it through ExportReachability. The second re-files elements to
 * the chapter of the sheet they are placed on, and moves their media files through
 * ChapterMedia.Follow. The third breaks turn pairings that now span two chapters. An empty stamp
 * counts as the first active chapter throughout.
 */
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data.Banks;
using MiroRo.Export;

namespace MiroRo.Data
{
    public static class ChapterStampReconciler
    {
        /// <summary>
        /// The passes run in order, so the sheet pass sees the reachability stamps and may override
        /// them, and the turn check compares the final stamps. The method returns early when there
        /// is no chapter config or beginnings bank, or fewer than two active chapters, because with
        /// one chapter an empty stamp already names the right one.
        /// </summary>
        public static void Run()
        {
            BankManager bm = BankManager.Instance;
            if (bm?.ChapterConfig == null || bm.Beginnings == null)
            {
                return;
            }

            // Order matters: index 0 is taken as the first chapter, the one an empty stamp stands
            // for.
            List<ChapterConfigData> chapters = bm.ChapterConfig.GetActive().ToList();
            if (chapters.Count < 2)
            {
                return;
            }

            // Maps each element id to its claiming chapter. The first chapter's beginnings are
            // never walked, and the first claim wins. Example: chapters [c1, c2, c3]; a c2
            // beginning reaches e1 and e2, and a c3 beginning reaches e2 and e3, so the map
            // becomes e1→c2, e2→c2, e3→c3.
            Dictionary<string, string> owner = new Dictionary<string, string>();
            string firstChapterId = chapters[0].id;
            for (int ci = 1; ci < chapters.Count; ci++)
            {
                string chapterId = chapters[ci].id;
                foreach (BeginningData beg in bm.Beginnings.GetActive())
                {
                    if (beg.chapter != chapterId)
                    {
                        continue;
                    }
                    foreach (string eid in ExportReachability.ReachableFrom(beg.id))
                    {
                        if (!owner.ContainsKey(eid))
                        {
                            owner[eid] = chapterId;
                        }
                    }
                }
            }

            bool anyOwner = owner.Count > 0;
            int stamped = 0;
            if (anyOwner)
            {
                FixBank(bm.Frames, owner, firstChapterId, ref stamped);
                FixBank(bm.Dialogues, owner, firstChapterId, ref stamped);
                FixBank(bm.Descriptions, owner, firstChapterId, ref stamped);
                FixBank(bm.Sounds, owner, firstChapterId, ref stamped);
                FixBank(bm.Actions, owner, firstChapterId, ref stamped);
                FixBank(bm.Choices, owner, firstChapterId, ref stamped);
                FixBank(bm.Evaluates, owner, firstChapterId, ref stamped);
                FixBank(bm.Risks, owner, firstChapterId, ref stamped);
                FixBank(bm.Homecomings, owner, firstChapterId, ref stamped);
                FixBank(bm.Beginnings, owner, firstChapterId, ref stamped);
                FixBank(bm.Turns, owner, firstChapterId, ref stamped);
                FixBank(bm.Eocs, owner, firstChapterId, ref stamped);
                FixBank(bm.ChoiceCases, owner, firstChapterId, ref stamped);
                FixBank(bm.EvaluateCases, owner, firstChapterId, ref stamped);
                FixBank(bm.RiskCases, owner, firstChapterId, ref stamped);
            }

            if (stamped > 0)
            {
                bm.SaveDirty();
                UnityEngine.Debug.Log($"[ChapterStampReconciler] Filed {stamped} element(s) under the chapter that reaches them.");
            }

            // Second pass. sheetChapter caches the sheet-to-chapter lookup across all banks, so
            // each sheet is resolved once. Beginnings are not passed here, so this pass never
            // changes a beginning's stamp.
            int refiled = 0;
            int files = 0;
            Dictionary<string, string> sheetChapter = new Dictionary<string, string>();
            FixSheetDerived(bm.Frames, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Dialogues, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Descriptions, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Sounds, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Actions, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Choices, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Evaluates, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Risks, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Homecomings, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Turns, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.Eocs, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.ChoiceCases, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.EvaluateCases, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            FixSheetDerived(bm.RiskCases, sheetChapter, bm, firstChapterId, ref refiled, ref files);
            if (refiled > 0)
            {
                bm.SaveDirty();
                UnityEngine.Debug.Log($"[ChapterStampReconciler] Re-filed {refiled} element(s) under the chapter of the page they sit on" + (files > 0 ? $"; {files} drawing/recording file(s) followed." : "."));
            }

            // Third pass. ToList snapshots the active turns because turns are deactivated inside
            // the loop. The TurnIdCompare check lets only the side that compares lower or equal
            // act, so a pair is examined once. When the two turns fall in different chapters, both
            // positions' pairing fields are cleared, and the acting turn and its position are
            // deactivated. The other turn stays active but unpaired.
            int cuts = 0;
            foreach (TurnData turn in bm.Turns.GetActive().ToList())
            {
                ElementPositionData pos = bm.ElementPositions.Get(turn.id);
                if (pos == null || !pos.active || string.IsNullOrEmpty(pos.paired_turn_id)
                    || Element.TurnIdCompare(turn.id, pos.paired_turn_id) > 0)
                {
                    continue;
                }
                TurnData other = bm.Turns.Get(pos.paired_turn_id);
                if (other == null || !other.active)
                {
                    continue;
                }
                if (ChapterOf(turn, firstChapterId) == ChapterOf(other, firstChapterId))
                {
                    continue;
                }
                ElementPositionData otherPos = bm.ElementPositions.Get(other.id);
                if (otherPos != null)
                {
                    otherPos.paired_turn_id = "";
                    bm.ElementPositions.Update(otherPos);
                }
                pos.paired_turn_id = "";
                bm.ElementPositions.Update(pos);
                bm.Turns.Deactivate(turn.id);
                bm.ElementPositions.Deactivate(turn.id);
                cuts++;
                UnityEngine.Debug.LogWarning($"[ChapterStampReconciler] Miriro {turn.id} ({ChapterOf(turn, firstChapterId)}) was paired with {other.id} ({ChapterOf(other, firstChapterId)}) across chapters — portal cut; {turn.id} retired, {other.id} stays unwired.");
            }
            if (cuts > 0)
            {
                bm.SaveDirty();
            }
        }

        /// <summary>
        /// Stamps only elements whose stamp is empty and that the owner map gives a chapter other
        /// than the first. Elements already stamped are left as they are, even when their stamp
        /// names a chapter that doesn't reach them. Each change goes through bank.Update and adds
        /// one to stamped, which Run checks to decide whether to save.
        /// </summary>
        private static void FixBank<T>(CSVBank<T> bank, Dictionary<string, string> owner, string firstChapterId, ref int stamped) where T : ElementData, new()
        {
            if (bank == null)
            {
                return;
            }
            foreach (T data in bank.GetActive().ToList())
            {
                if (string.IsNullOrEmpty(data.chapter) && owner.TryGetValue(data.id, out string chapterId) && chapterId != firstChapterId)
                {
                    data.chapter = chapterId;
                    bank.Update(data);
                    stamped++;
                }
            }
        }

        /// <summary>
        /// Resolves a sheet id of the form "sheet_" plus an element id to that element's chapter
        /// stamp, looked up through ElementBankBridge. It returns empty when the prefix is missing,
        /// the element isn't found, its stamp is empty, or the stamp names no chapter in
        /// ChapterConfig. Empty results are cached as well. Because of this, a sheet that carries
        /// no stamp of its own never causes a re-file.
        /// </summary>
        private static string SheetChapter(string sheetId, Dictionary<string, string> cache, BankManager bm)
        {
            if (string.IsNullOrEmpty(sheetId))
            {
                return "";
            }
            if (cache.TryGetValue(sheetId, out string cached))
            {
                return cached;
            }
            string sheetElementId = sheetId.StartsWith("sheet_") ? sheetId.Substring("sheet_".Length) : "";
            ElementData sheetData = string.IsNullOrEmpty(sheetElementId) ? null : ElementBankBridge.GetElementData(sheetElementId) as ElementData;
            string chapterId;
            if (sheetData == null)
            {
                chapterId = null;
            }
            else
            {
                chapterId = sheetData.chapter;
            }
            if (chapterId == null)
            {
                chapterId = "";
            }
            string result = chapterId;
            if (!string.IsNullOrEmpty(result) && bm.ChapterConfig.Get(result) == null)
            {
                result = "";
            }
            cache[sheetId] = result;
            return result;
        }

        /// <summary>
        /// Skips elements that have no active position on a sheet, and elements whose sheet has no
        /// usable chapter. Empty is read as the first chapter, so an unstamped element on a sheet
        /// stamped with the first chapter is left alone. On a mismatch, ChapterMedia.Follow runs
        /// with the old and new chapters before the stamp changes, and the count it returns is
        /// added to files.
        /// </summary>
        private static void FixSheetDerived<T>(CSVBank<T> bank, Dictionary<string, string> cache, BankManager bm, string firstChapterId, ref int refiled, ref int files) where T : ElementData, new()
        {
            if (bank == null)
            {
                return;
            }
            foreach (T data in bank.GetActive().ToList())
            {
                ElementPositionData pos = bm.ElementPositions.Get(data.id);
                if (pos == null || !pos.active || string.IsNullOrEmpty(pos.sheet_id))
                {
                    continue;
                }
                string sheetChapter = SheetChapter(pos.sheet_id, cache, bm);
                if (string.IsNullOrEmpty(sheetChapter))
                {
                    continue;
                }
                string current = string.IsNullOrEmpty(data.chapter) ? firstChapterId : data.chapter;
                if (current == sheetChapter)
                {
                    continue;
                }
                files += ChapterMedia.Follow(data.id, current, sheetChapter);
                data.chapter = sheetChapter;
                bank.Update(data);
                refiled++;
            }
        }

        /// <summary>
        /// Applies the same empty-means-first rule as the sheet pass. Two unstamped turns count as
        /// the same chapter, and so do an unstamped turn and one stamped with the first chapter.
        /// </summary>
        private static string ChapterOf(ElementData data, string firstChapterId)
        {
            return string.IsNullOrEmpty(data.chapter) ? firstChapterId : data.chapter;
        }
    }
}
