/*
 * Finds where an id is referenced across the story banks, so a caller can see what depends on a
 * global variable, a key-event element, an audio clip or a variation tag. Each Find method reads
 * BankManager.Instance, walks the active rows of the relevant banks, and returns DependencyRef
 * values labelled through Nickname and ChapterOf. Variation tags are found differently, by
 * scanning image files on disk under the assets path. When the id is empty or the manager or a
 * needed bank is missing, the methods return an empty list or set rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Core;
using MiroRo.Data.Banks;

namespace MiroRo.Data
{
    /// <summary>
    /// Holds one found reference. EntityId names the element to jump to and is empty for variation
    /// tags, language voice rows and image files. FilePath is set only by the image scan, and
    /// VariationTagId only for variation tag rows.
    /// </summary>
    public readonly struct DependencyRef
    {
        public readonly string Description;
        public readonly string EntityId;
        public readonly string Chapter;
        public readonly string FilePath;
        public readonly string VariationTagId;

        /// <summary>
        /// Null arguments become empty strings, so values built here can be compared and printed
        /// without null checks.
        /// </summary>
        public DependencyRef(string description, string entityId, string chapter, string filePath, string variationTagId = "")
        {
            Description = description ?? string.Empty;
            EntityId = entityId ?? string.Empty;
            Chapter = chapter ?? string.Empty;
            FilePath = filePath ?? string.Empty;
            VariationTagId = variationTagId ?? string.Empty;
        }
    }

    public static class DependencyChecker
    {
        /// <summary>
        /// A row matches in one of two ways: through its own global field (primary), or, when it is
        /// flagged is_global, through a value field that points at the variable (alt). Condition
        /// and operation rows are reported under their owning case or action, and only while that
        /// owner is active. Results are not deduplicated. A choice case whose own gate and one of
        /// its gate rows both name the global appears twice, and a risk case naming it in both
        /// global and mod gives two entries.
        /// </summary>
        public static List<DependencyRef> FindGlobalReferences(string globalId)
        {
            List<DependencyRef> results = new List<DependencyRef>();
            if (string.IsNullOrEmpty(globalId))
                return results;
            BankManager bm = BankManager.Instance;
            if (bm == null)
                return results;
            if (bm.EvaluateConditions != null)
            {
                foreach (EvaluateConditionData row in bm.EvaluateConditions.GetActive())
                {
                    // Key-event rows hold an element id in the global field, so they are left to
                    // FindKeyEventReferences.
                    if (row.key_event)
                        continue;
                    bool primary = row.global == globalId;
                    bool altPointed = row.is_global && row.value == globalId;
                    if (!primary && !altPointed)
                        continue;
                    EvaluateCaseData ec = bm.EvaluateCases?.Get(row.parent_id);
                    if (ec == null || !ec.active)
                        continue;
                    string nickname = Nickname(ec.Id);
                    string chapter = ChapterOf(ec);
                    results.Add(new DependencyRef($"Evaluate condition on {nickname}", ec.Id, chapter, ""));
                }
            }

            if (bm.ChoiceCases != null)
            {
                foreach (ChoiceCaseData cc in bm.ChoiceCases.GetActive())
                {
                    // The case's own gate is skipped in key-event mode for the same reason. Gate
                    // rows attached to the case through parent_id are checked separately below.
                    bool hasPrimary = !cc.gate_key_event && cc.gate_global == globalId;
                    bool hasAlt = !cc.gate_key_event && cc.gate_is_global && cc.gate_value == globalId;
                    if (!hasPrimary && !hasAlt)
                        continue;
                    results.Add(new DependencyRef($"Show If on choice {Nickname(cc.Id)}", cc.Id, ChapterOf(cc), ""));
                }
            }

            if (bm.ChoiceGateConditions != null)
            {
                foreach (ChoiceGateConditionData row in bm.ChoiceGateConditions.GetActive())
                {
                    bool primary = row.global == globalId;
                    bool alt = row.is_global && row.value == globalId;
                    if (!primary && !alt)
                        continue;
                    ChoiceCaseData owner = bm.ChoiceCases?.Get(row.parent_id);
                    if (owner == null || !owner.active)
                        continue;
                    results.Add(new DependencyRef($"Show If on choice {Nickname(owner.Id)}", owner.Id, ChapterOf(owner), ""));
                }
            }

            if (bm.VariationTags != null)
            {
                foreach (VariationTagData tag in bm.VariationTags.GetActive())
                {
                    bool primary = tag.if_global == globalId;
                    bool alt = tag.is_global && tag.value == globalId;
                    if (!primary && !alt)
                        continue;
                    string name = string.IsNullOrEmpty(tag.description) ? tag.Id : tag.description;
                    // A variation tag has no element or chapter, so the reference carries the tag
                    // id instead. The label uses the description, or the id when the description
                    // is empty.
                    results.Add(new DependencyRef("Variation '" + name + "'", "", "", "", tag.Id));
                }
            }

            if (bm.RiskCases != null)
            {
                foreach (RiskCaseData risk in bm.RiskCases.GetActive())
                {
                    string nickname = Nickname(risk.Id);
                    string chapter = ChapterOf(risk);
                    // Risk cases, like the actions below, are matched only on their direct fields,
                    // with no is_global value indirection.
                    if (risk.global == globalId)
                        results.Add(new DependencyRef($"Random outcome (set on success) on {nickname}", risk.Id, chapter, ""));
                    if (risk.mod == globalId)
                        results.Add(new DependencyRef($"Random outcome (weight modifier) on {nickname}", risk.Id, chapter, ""));
                }
            }

            // Action target variable
            if (bm.Actions != null)
            {
                foreach (ActionData action in bm.Actions.GetActive())
                {
                    if (action.global == globalId)
                    {
                        string nickname = Nickname(action.Id);
                        string chapter = ChapterOf(action);
                        results.Add(new DependencyRef($"Action (target variable) on {nickname}", action.Id, chapter, ""));
                    }
                }
            }

            // Action Operation value pointing at this variable (chapter found by walking up to the Action)
            if (bm.ActionOperations != null)
            {
                foreach (ActionOperationData row in bm.ActionOperations.GetActive())
                {
                    if (!row.is_global || row.value != globalId)
                        continue;
                    ActionData owner = bm.Actions?.Get(row.parent_id);
                    if (owner == null || !owner.active)
                        continue;
                    string nickname = Nickname(owner.Id);
                    string chapter = ChapterOf(owner);
                    results.Add(new DependencyRef($"Action operation on {nickname}", owner.Id, chapter, ""));
                }
            }

            if (bm.LanguageBankVo != null)
            {
                foreach (LanguageBankVoData vo in bm.LanguageBankVo.GetActive())
                {
                    if (vo.if_global == globalId)
                    {
                        // A voice row yields only a label with its parent entry id; with no entity
                        // or chapter, the reference cannot point at an element.
                        results.Add(new DependencyRef($"Voice variation on language entry {vo.parent_id}", "", "", ""));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Authored references to a key-event element: every active evaluate condition and every
        /// choice gate in key-event mode that names it.
        /// </summary>
        public static List<DependencyRef> FindKeyEventReferences(string elementId)
        {
            List<DependencyRef> results = new List<DependencyRef>();
            if (string.IsNullOrEmpty(elementId))
                return results;
            BankManager bm = BankManager.Instance;
            // Returns early when EvaluateConditions is missing, so choice gates are not checked in
            // that case either.
            if (bm?.EvaluateConditions == null)
                return results;
            foreach (EvaluateConditionData row in bm.EvaluateConditions.GetActive())
            {
                if (!row.key_event || row.global != elementId)
                    continue;
                EvaluateCaseData ec = bm.EvaluateCases?.Get(row.parent_id);
                if (ec == null || !ec.active)
                    continue;
                results.Add(new DependencyRef($"History Check on {Nickname(ec.Id)}", ec.Id, ChapterOf(ec), ""));
            }

            if (bm.ChoiceCases != null)
            {
                foreach (ChoiceCaseData cc in bm.ChoiceCases.GetActive())
                {
                    if (!cc.gate_key_event || cc.gate_global != elementId)
                        continue;
                    results.Add(new DependencyRef($"Show If on choice {Nickname(cc.Id)}", cc.Id, ChapterOf(cc), ""));
                }
            }

            return results;
        }

        /// <summary>
        /// Every element named as a key-event target by an evaluate condition or a choice gate.
        /// </summary>
        public static HashSet<string> AllKeyEventTargets()
        {
            // The set collapses an element named by several rows into one entry. Evaluate rows
            // count only while their owning case is active, matching FindKeyEventReferences.
            HashSet<string> targets = new HashSet<string>();
            BankManager bm = BankManager.Instance;
            if (bm == null)
                return targets;
            if (bm.EvaluateConditions != null)
            {
                foreach (EvaluateConditionData row in bm.EvaluateConditions.GetActive())
                {
                    if (!row.key_event || string.IsNullOrEmpty(row.global))
                        continue;
                    EvaluateCaseData ec = bm.EvaluateCases?.Get(row.parent_id);
                    if (ec == null || !ec.active)
                        continue;
                    targets.Add(row.global);
                }
            }

            if (bm.ChoiceCases != null)
            {
                foreach (ChoiceCaseData cc in bm.ChoiceCases.GetActive())
                {
                    if (!cc.gate_key_event || string.IsNullOrEmpty(cc.gate_global))
                        continue;
                    targets.Add(cc.gate_global);
                }
            }

            return targets;
        }

        /// <summary>
        /// Lists active sounds whose audio_id equals the id exactly. Each matching sound gives one
        /// entry, labelled with its nickname.
        /// </summary>
        public static List<DependencyRef> FindAudioReferences(string audioId)
        {
            List<DependencyRef> results = new List<DependencyRef>();
            if (string.IsNullOrEmpty(audioId))
                return results;
            BankManager bm = BankManager.Instance;
            if (bm?.Sounds == null)
                return results;
            foreach (SoundData sound in bm.Sounds.GetActive())
            {
                if (sound.audio_id == audioId)
                {
                    results.Add(new DependencyRef(Nickname(sound.Id), sound.Id, ChapterOf(sound), ""));
                }
            }

            return results;
        }

        /// <summary>
        /// The tag is matched against filenames by its description, not its id, so a tag without a
        /// description finds nothing. An AssetsPath getter that throws is treated like an empty
        /// path. Art and stencil roots are scanned into the same list, art first.
        /// </summary>
        public static List<DependencyRef> FindVariationReferences(string variationTagId)
        {
            List<DependencyRef> results = new List<DependencyRef>();
            if (string.IsNullOrEmpty(variationTagId))
                return results;
            BankManager bm = BankManager.Instance;
            VariationTagData tag = bm?.VariationTags?.Get(variationTagId);
            if (tag == null || string.IsNullOrEmpty(tag.description))
                return results;
            string tagName = tag.description;
            string assetsPath;
            try
            {
                assetsPath = bm.AssetsPath;
            }
            catch (Exception)
            {
                return results;
            }

            if (string.IsNullOrEmpty(assetsPath))
                return results;
            ScanVariationRoot(Path.Combine(assetsPath, "images", "art"), "Art", tagName, results);
            ScanVariationRoot(Path.Combine(assetsPath, "images", "stencils"), "Stencil", tagName, results);
            return results;
        }

        /// <summary>
        /// Looks only one level down: subfolders named ch_* and the .png files directly inside
        /// them. A folder that can't be listed is logged as a warning and skipped, and the scan
        /// continues. A match in root/ch_2 gives a reference labelled with rootKind, "ch_2" and the
        /// file name. Its chapter is the folder name itself, not checked against ChapterConfig, and
        /// its FilePath is the full path.
        /// </summary>
        private static void ScanVariationRoot(string root, string rootKind, string tagName, List<DependencyRef> outRefs)
        {
            if (!Directory.Exists(root))
                return;
            string[] chapterDirs;
            try
            {
                chapterDirs = Directory.GetDirectories(root, "ch_*");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("DependencyChecker: cannot enumerate " + root + ": " + e.Message);
                return;
            }

            foreach (string dir in chapterDirs)
            {
                string chapterFolder = Path.GetFileName(dir);
                string[] pngs;
                try
                {
                    pngs = Directory.GetFiles(dir, "*.png");
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("DependencyChecker: cannot enumerate " + dir + ": " + e.Message);
                    continue;
                }

                foreach (string pngPath in pngs)
                {
                    string baseName = Path.GetFileNameWithoutExtension(pngPath);
                    if (baseName.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!VariationFilename.TryParse(baseName, out _, out string fileTag, out double _))
                        continue;
                    // Only the parsed tag is used; the other outputs of TryParse are discarded. A
                    // name that parses without a tag never matches.
                    if (string.IsNullOrEmpty(fileTag) || !VariationFilename.Matches(fileTag, tagName))
                        continue;
                    string description = rootKind + " file: " + chapterFolder + "/" + Path.GetFileName(pngPath);
                    outRefs.Add(new DependencyRef(description, "", chapterFolder, pngPath));
                }
            }
        }

        /// <summary>
        /// Picks the first label available. An empty id gives "(unknown)", a missing manager gives
        /// the raw id, and a position with a stencil_name gives that name. Otherwise the label
        /// depends on the element type from ElementBankBridge. A dialogue whose text_id resolves,
        /// in StoryRegistry's selected language, to an entry with a character reads "Dialogue by "
        /// plus that character; any other dialogue reads "Dialogue " plus the id. Beginnings and
        /// chapter ends use their name when it is set. An unknown or unresolved type falls back to
        /// the id.
        /// </summary>
        private static string Nickname(string elementId)
        {
            if (string.IsNullOrEmpty(elementId))
                return "(unknown)";
            BankManager bm = BankManager.Instance;
            if (bm == null)
                return elementId;
            ElementPositionData pos = bm.ElementPositions?.Get(elementId);
            if (pos != null && !string.IsNullOrEmpty(pos.stencil_name))
                return pos.stencil_name;
            ElementType? type = ElementBankBridge.GetElementType(elementId);
            if (!type.HasValue)
                return elementId;
            switch (type.Value)
            {
                case ElementType.Dialogue:
                {
                    DialogueData d = bm.Dialogues?.Get(elementId);
                    string lang = StoryRegistry.Instance?.SelectedLanguage;
                    if (d != null && !string.IsNullOrEmpty(d.text_id) && !string.IsNullOrEmpty(lang))
                    {
                        LanguageBankData lb = bm.GetLanguageBank(lang)?.Get(d.text_id);
                        if (lb != null && !string.IsNullOrEmpty(lb.character))
                        {
                            return "Dialogue by " + lb.character;
                        }
                    }

                    return "Dialogue " + elementId;
                }
                case ElementType.Beginning:
                {
                    BeginningData b = bm.Beginnings?.Get(elementId);
                    return (b != null && !string.IsNullOrEmpty(b.name)) ? b.name : ("Beginning " + elementId);
                }
                case ElementType.EndOfChapter:
                {
                    EocData e = bm.Eocs?.Get(elementId);
                    return (e != null && !string.IsNullOrEmpty(e.name)) ? e.name : ("End " + elementId);
                }
                case ElementType.Frame:
                    return "Frame " + elementId;
                case ElementType.Description:
                    return "Description " + elementId;
                case ElementType.Action:
                    return "Action " + elementId;
                case ElementType.Sound:
                    return "Sound " + elementId;
                case ElementType.Evaluate:
                    return "Evaluate " + elementId;
                case ElementType.Risk:
                    return "Random " + elementId;
                case ElementType.Choice:
                    return "Choice " + elementId;
                case ElementType.EvaluateCase:
                    return "Evaluate case " + elementId;
                case ElementType.RiskCase:
                    return "Random outcome " + elementId;
                case ElementType.ChoiceCase:
                    return "Choice option " + elementId;
                case ElementType.Homecoming:
                    return "Merge Path " + elementId;
                case ElementType.Turn:
                    return "Turn " + elementId;
                default:
                    return elementId;
            }
        }

        /// <summary>
        /// Returns the stamp as stored; null data or a null stamp gives empty. Unlike
        /// ChapterStampReconciler's helper, an empty stamp is not mapped to the first chapter, so
        /// callers see empty for unstamped elements.
        /// </summary>
        private static string ChapterOf(ElementData data)
        {
            string chapter = data?.chapter;
            return chapter ?? "";
        }
    }
}
