using System.Collections.Generic;
using System.Linq;
using MiroRo.Data.Banks;
using MiroRo.Flow;

namespace MiroRo.Export
{
    /// <summary>
    /// The checks run on the story before an export, across every chapter. Errors are what would
    /// leave a reader stuck (a chapter with nowhere to start, a fork with no way through, a value
    /// that isn't tracked); warnings are what the export tolerates by leaving something out.
    /// Missing stencil PNGs, dangling key events and unknown {Name} references in the text are
    /// found by TheaterExporter itself while it builds the cards, and reported there.
    /// </summary>
    public static partial class ValidationEngine
    {
        /// <summary>Every check, over every active chapter. An empty report when no story is open.</summary>
        public static ValidationReport RunAll()
        {
            var report = new ValidationReport();
            BankManager bank = BankManager.Instance;
            if (bank == null || !bank.IsInitialized) return report;

            List<ChapterConfigData> chapters = bank.ChapterConfig?.GetActive().ToList() ?? new List<ChapterConfigData>();
            string firstChapterId = chapters.FirstOrDefault()?.id ?? "ch_1";

            CheckBeginnings(bank, chapters, firstChapterId, report);
            CheckForks(bank.Choices?.GetActive(), "Choice", bank, firstChapterId, report);
            CheckForks(bank.Evaluates?.GetActive(), "Evaluate", bank, firstChapterId, report);
            CheckForks(bank.Risks?.GetActive(), "Risk", bank, firstChapterId, report);
            CheckOperations(bank, firstChapterId, report);
            CheckSounds(bank, firstChapterId, report);
            CheckConditions(bank, firstChapterId, report);
            return report;
        }

        /// <summary>Each chapter needs a Beginning that is placed on a sheet, or the theater has nowhere to open it.</summary>
        private static void CheckBeginnings(BankManager bank, List<ChapterConfigData> chapters, string firstChapterId, ValidationReport report)
        {
            List<BeginningData> beginnings = bank.Beginnings?.GetActive().Where(b => IsLive(bank, b.id)).ToList()
                ?? new List<BeginningData>();
            foreach (ChapterConfigData chapter in chapters)
            {
                if (beginnings.Any(b => BelongsToChapter(b.chapter, chapter.id, firstChapterId))) continue;
                report.Error("NO_BEGINNING",
                    $"Chapter '{NameOf(chapter)}' has no Beginning, so it has nowhere to start.", "", chapter.id);
            }
        }

        /// <summary>A fork whose every case is empty offers the reader no way on.</summary>
        private static void CheckForks<T>(IEnumerable<T> forks, string kind, BankManager bank, string firstChapterId, ValidationReport report)
            where T : ElementData
        {
            if (forks == null) return;
            foreach (T fork in forks)
            {
                if (!IsLive(bank, fork.id) || ForkComputer.ForkHasRealCases(fork.id)) continue;
                report.Error("EMPTY_FORK",
                    $"{kind} '{fork.id}' has no filled-in case, so the reader can't go on from it.",
                    fork.id, ChapterOf(fork.chapter, firstChapterId));
            }
        }

        /// <summary>An Operation card with nothing to do still exports, but changes nothing; one naming
        /// a value that isn't tracked would change something the theater doesn't have.</summary>
        private static void CheckOperations(BankManager bank, string firstChapterId, ValidationReport report)
        {
            if (bank.Actions == null) return;
            foreach (ActionData a in bank.Actions.GetActive())
            {
                if (!IsLive(bank, a.id)) continue;
                string chapter = ChapterOf(a.chapter, firstChapterId);
                List<ActionOperationData> ops = bank.ActionOperations?.GetByParent(a.id).ToList()
                    ?? new List<ActionOperationData>();
                if (string.IsNullOrEmpty(a.global) || ops.Count == 0)
                {
                    report.Warning("EMPTY_OPERATION",
                        $"Operation '{a.id}' doesn't say what to change; it will do nothing.", a.id, chapter);
                    continue;
                }
                if (!IsValue(bank, a.global))
                    report.Error("UNKNOWN_VALUE",
                        $"Operation '{a.id}' changes '{a.global}', which isn't a tracked value.", a.id, chapter);
                foreach (ActionOperationData o in ops)
                    if (o.is_global && !IsValue(bank, o.value))
                        report.Error("UNKNOWN_VALUE",
                            $"Operation '{a.id}' uses '{o.value}', which isn't a tracked value.", a.id, chapter);
            }
        }

        /// <summary>A sound whose audio isn't in the Audio Manager is left out of the export.</summary>
        private static void CheckSounds(BankManager bank, string firstChapterId, ValidationReport report)
        {
            if (bank.Sounds == null) return;
            foreach (SoundData s in bank.Sounds.GetActive())
            {
                if (!IsLive(bank, s.id)) continue;
                // The generic music and sfx slots are always there.
                if (s.audio_id == "music" || s.audio_id == "sfx") continue;
                AudioManagerData audio = string.IsNullOrEmpty(s.audio_id) ? null : bank.AudioManager?.Get(s.audio_id);
                if (audio != null && audio.active) continue;
                string message = string.IsNullOrEmpty(s.audio_id)
                    ? $"Sound '{s.id}' has no audio chosen; it will be left out."
                    : $"Sound '{s.id}' plays '{s.audio_id}', which isn't in the Audio Manager; it will be left out.";
                report.Warning("UNRESOLVED_AUDIO", message, s.id, ChapterOf(s.chapter, firstChapterId));
            }
        }

        /// <summary>Choice gates and Evaluate conditions compare tracked values; one naming a value that
        /// doesn't exist can never be decided. Key events name elements and are checked by the exporter.</summary>
        private static void CheckConditions(BankManager bank, string firstChapterId, ValidationReport report)
        {
            if (bank.ChoiceCases != null)
            {
                foreach (ChoiceCaseData c in bank.ChoiceCases.GetActive())
                {
                    if (!IsLive(bank, c.id) || c.gate_key_event || string.IsNullOrEmpty(c.gate_global)) continue;
                    string chapter = ChapterOf(c.chapter, firstChapterId);
                    if (!IsValue(bank, c.gate_global))
                        report.Error("UNKNOWN_VALUE",
                            $"Choice option '{c.id}' is shown only when '{c.gate_global}' matches, but that isn't a tracked value.", c.id, chapter);
                    else if (c.gate_is_global && !IsValue(bank, c.gate_value))
                        report.Error("UNKNOWN_VALUE",
                            $"Choice option '{c.id}' compares with '{c.gate_value}', which isn't a tracked value.", c.id, chapter);
                }
            }

            if (bank.EvaluateCases == null || bank.EvaluateConditions == null) return;
            foreach (EvaluateCaseData ec in bank.EvaluateCases.GetActive())
            {
                if (!IsLive(bank, ec.id)) continue;
                string chapter = ChapterOf(ec.chapter, firstChapterId);
                foreach (EvaluateConditionData cond in bank.EvaluateConditions.GetByParent(ec.id))
                {
                    if (cond.key_event || string.IsNullOrEmpty(cond.global)) continue;
                    if (!IsValue(bank, cond.global))
                        report.Error("UNKNOWN_VALUE",
                            $"Evaluate case '{ec.id}' checks '{cond.global}', which isn't a tracked value.", ec.id, chapter);
                    else if (cond.is_global && !IsValue(bank, cond.value))
                        report.Error("UNKNOWN_VALUE",
                            $"Evaluate case '{ec.id}' compares with '{cond.value}', which isn't a tracked value.", ec.id, chapter);
                }
            }
        }

        /// <summary>Placed on a sheet: an element whose position row is gone or deactivated is not in the story.</summary>
        private static bool IsLive(BankManager bank, string elementId)
        {
            ElementPositionData pos = string.IsNullOrEmpty(elementId) ? null : bank.ElementPositions?.Get(elementId);
            return pos != null && pos.active;
        }

        private static bool IsValue(BankManager bank, string globalId)
        {
            GlobalVariableData g = string.IsNullOrEmpty(globalId) ? null : bank.Globals?.Get(globalId);
            return g != null && g.active;
        }

        private static string ChapterOf(string rowChapter, string firstChapterId) =>
            string.IsNullOrEmpty(rowChapter) ? firstChapterId : rowChapter;

        private static string NameOf(ChapterConfigData chapter) =>
            string.IsNullOrEmpty(chapter.name) ? chapter.id : chapter.name;
    }
}
