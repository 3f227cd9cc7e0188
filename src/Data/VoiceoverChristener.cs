/*
 * Renames voiceover recordings that lack a line token so that their names carry one, using
 * VoiceFileResolver to match each file to a dialogue line. RunAll walks each supported language's
 * voiceover folder and each chapter subfolder whose name starts with ch_, leaving out lines with
 * no chapter. ChristenFolder handles one folder and returns counts of renamed and ambiguous files.
 * Files that already carry a token, dotfiles and anything but mp3 or wav are skipped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Data
{
    public static class VoiceoverChristener
    {
        public static void RunAll()
        {
            var bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.AssetsPath)) return;

            int christened = 0;
            int ambiguousTotal = 0;

            foreach (var lang in bm.SupportedLanguages)
            {
                string voRoot = Path.Combine(
                    bm.AssetsPath, "voiceover", Core.LanguageCodes.FilenameForm(lang));
                if (!Directory.Exists(voRoot)) continue;

                foreach (var chapterDir in Directory.EnumerateDirectories(voRoot))
                {
                    string chapterId = Path.GetFileName(chapterDir);
                    if (!chapterId.StartsWith("ch_", System.StringComparison.Ordinal)) continue;

                    var (ren, amb) = ChristenFolder(lang, chapterId, includeBlankChapterLines: false);
                    christened += ren;
                    ambiguousTotal += amb;
                }
            }

            // Logs only when something was renamed or left ambiguous.
            if (christened > 0 || ambiguousTotal > 0)
                Debug.Log($"[VoiceoverChristener] {christened} recording(s) renamed to carry their line token"
                          + (ambiguousTotal > 0 ? $"; {ambiguousTotal} ambiguous left as-is" : ""));
        }

        public static (int renamed, int ambiguous) ChristenFolder(
            string canonicalLang, string chapterId, bool includeBlankChapterLines)
        {
            var bm = BankManager.Instance;
            if (bm == null || bm.Dialogues == null || string.IsNullOrEmpty(bm.AssetsPath)) return (0, 0);
            if (string.IsNullOrEmpty(canonicalLang) || string.IsNullOrEmpty(chapterId)) return (0, 0);

            string dir = Path.Combine(
                bm.AssetsPath, "voiceover", Core.LanguageCodes.FilenameForm(canonicalLang), chapterId);
            if (!Directory.Exists(dir)) return (0, 0);

            // Materialized once so that every file is matched against the same list.
            var chapterDialogues = ChapterDialogues(chapterId, includeBlankChapterLines).ToList();
            if (chapterDialogues.Count == 0) return (0, 0);

            int renamed = 0;
            int ambiguous = 0;

            // GetFiles returns an array up front, so renames made in this loop don't disturb the
            // listing.
            foreach (var path in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(path);
                if (name.StartsWith(".", System.StringComparison.Ordinal)) continue;

                string ext = Path.GetExtension(path)?.ToLowerInvariant();
                if (ext != ".mp3" && ext != ".wav") continue;

                string stem = Path.GetFileNameWithoutExtension(path);
                // Already-tokened files are skipped; only files matched by name or text get
                // renamed.
                if (VoiceFileResolver.TryExtractToken(stem, out _, out _)) continue;

                var match = VoiceFileResolver.MatchImportedFile(
                    canonicalLang, chapterDialogues, stem, out bool amb);
                // Either no match or several equally good ones; only the second case counts as
                // ambiguous, and the file stays as it is.
                if (match == null)
                {
                    if (amb) ambiguous++;
                    continue;
                }

                string newStem = VoiceFileResolver.BuildTokenedName(canonicalLang, match);
                if (string.IsNullOrEmpty(newStem)) continue;

                string dest = Path.Combine(dir, newStem + ext);
                // An existing file with the target name is never overwritten; this file stays
                // unrenamed and a warning is logged.
                if (File.Exists(dest))
                {
                    Debug.LogWarning($"[VoiceoverChristener] '{name}' matches a line whose tokened name already exists — left as-is");
                    continue;
                }

                try
                {
                    File.Move(path, dest);
                    // Counted only when the destination is present afterwards; a failed move is
                    // logged and the loop continues.
                    if (File.Exists(dest)) renamed++;
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[VoiceoverChristener] rename failed for '{name}': {e.Message}");
                }
            }

            return (renamed, ambiguous);
        }

        private static IEnumerable<DialogueData> ChapterDialogues(string chapterId, bool includeBlankChapterLines)
        {
            return BankManager.Instance.Dialogues.GetActive()
                .Where(d => string.IsNullOrEmpty(d.chapter)
                    ? includeBlankChapterLines
                    : d.chapter == chapterId);
        }
    }
}
