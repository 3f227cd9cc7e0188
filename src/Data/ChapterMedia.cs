/*
 * Moves the on-disk media tied to a dialogue or sound element from one chapter's folders to
 * another's, and returns how many files moved. Follow picks the media kinds from the element id's
 * prefix. MoveDrawings and MoveVoice find the matching files under the BankManager assets path,
 * and Move relocates each one without overwriting. Files that fail to move stay where they were
 * and are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Core;
using MiroRo.Data.Banks;

namespace MiroRo.Data
{
    public static class ChapterMedia
    {
        public static int Follow(string elementId, string fromChapterId, string toChapterId)
        {
            // Missing ids, or the same chapter on both sides, move nothing and return 0.
            if (string.IsNullOrEmpty(elementId) || string.IsNullOrEmpty(fromChapterId) ||
                string.IsNullOrEmpty(toChapterId) || fromChapterId == toChapterId) return 0;
            var bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.AssetsPath)) return 0;

            // The prefix is the text before the first underscore: "d_12" gives "d", while "note"
            // or "_x" gives "" and falls through the switch with nothing moved.
            int us = elementId.IndexOf('_');
            string prefix = us > 0 ? elementId.Substring(0, us) : "";

            int moved = 0;
            switch (prefix)
            {
                case "d": // dialogue
                    moved += MoveDrawings(ArtKind.DialogueBubble, elementId, fromChapterId, toChapterId);
                    moved += MoveVoice(elementId, fromChapterId, toChapterId);
                    break;
                case "s": // sound
                    moved += MoveDrawings(ArtKind.Sound, elementId, fromChapterId, toChapterId);
                    break;
            }

            if (moved > 0)
                UnityEngine.Debug.Log($"[ChapterMedia] {elementId}: {moved} file(s) followed it from {fromChapterId} to {toChapterId}");
            return moved;
        }

        static int MoveDrawings(ArtKind kind, string elementId, string from, string to)
        {
            var bm = BankManager.Instance;
            string folder = ElementArt.FolderName(kind);
            string key = ElementArt.StableKey(kind, elementId);
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(key)) return 0;

            // Art lives in images/art/<chapter>/<kind folder>, with files either directly inside
            // or in the one level of subfolders that SharedThenLanguages yields.
            string fromDir = Path.Combine(bm.AssetsPath, "images", "art", from, folder);
            if (!Directory.Exists(fromDir)) return 0;

            int moved = 0;
            foreach (var lang in SharedThenLanguages(fromDir))
                foreach (var f in Directory.GetFiles(lang, "*.png"))
                {
                    var stem = Path.GetFileNameWithoutExtension(f);
                    // Stems starting with "(ss)", in any letter case, are never moved.
                    if (stem.StartsWith("(ss)", StringComparison.OrdinalIgnoreCase)) continue;
                    var baseId = ElementArt.StripRouteLetter(stem);
                    // A file matches when its stem, with the route letter stripped and then
                    // normalized, equals the element's stable key.
                    if (VoiceFileResolver.NormalizeStem(baseId) != key) continue;
                    // The path below fromDir is kept, so fromDir/en/x.png lands at
                    // <to>/<folder>/en/x.png.
                    var rel = f.Substring(fromDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (Move(f, Path.Combine(bm.AssetsPath, "images", "art", to, folder, rel))) moved++;
                }
            return moved;
        }

        static int MoveVoice(string dialogueId, string from, string to)
        {
            var bm = BankManager.Instance;
            var d = bm.Dialogues?.Get(dialogueId);
            // Without the dialogue record or its text_id there is nothing to match voice files
            // against.
            if (d == null || string.IsNullOrEmpty(d.text_id)) return 0;

            string root = Path.Combine(bm.AssetsPath, "voiceover");
            if (!Directory.Exists(root)) return 0;

            int moved = 0;
            // Voice files sit in voiceover/<language folder>/<chapter>, and every language folder
            // is scanned.
            foreach (var langDir in Directory.GetDirectories(root))
            {
                var fromDir = Path.Combine(langDir, from);
                if (!Directory.Exists(fromDir)) continue;

                // Old-style audio matches only by the dialogue's own id.
                bool isCanonical = LanguageCodes.TryCanonical(Path.GetFileName(langDir), out var code);
                // The legacy stem is built only when the folder name is a recognised language
                // code; otherwise it stays empty and token-less files in that folder never match.
                string legacy = isCanonical ? VoiceFileResolver.NormalizeStem(VoiceFileResolver.BuildFileBase(code, d)) : "";

                foreach (var f in Directory.GetFiles(fromDir))
                {
                    var fileName = Path.GetFileName(f);
                    if (fileName.StartsWith(".", StringComparison.Ordinal)) continue;
                    // The extension is lower-cased first, so .MP3 and .WAV count too.
                    var ext = Path.GetExtension(f)?.ToLowerInvariant();
                    if (ext != ".mp3" && ext != ".wav") continue;

                    var stem = Path.GetFileNameWithoutExtension(f);
                    // A stem with an extractable token matches by comparing that id to text_id,
                    // ignoring case; only a stem without a token falls back to the legacy
                    // comparison.
                    bool ours = VoiceFileResolver.TryExtractToken(stem, out var fileId, out _)
                        ? string.Equals(fileId, d.text_id, StringComparison.OrdinalIgnoreCase)
                        : !string.IsNullOrEmpty(legacy) && VoiceFileResolver.NormalizeStem(stem) == legacy;
                    if (!ours) continue;

                    if (Move(f, Path.Combine(langDir, to, fileName))) moved++;
                }
            }
            return moved;
        }

        /// <summary>
        /// Yields the root first, then each immediate subfolder; deeper folders are not visited.
        /// </summary>
        static IEnumerable<string> SharedThenLanguages(string root)
        {
            yield return root;
            foreach (var d in Directory.GetDirectories(root)) yield return d;
        }

        static bool Move(string from, string to)
        {
            try
            {
                // An existing target is left untouched and the source stays in place, so that file
                // is not counted.
                if (File.Exists(to))
                {
                    UnityEngine.Debug.LogWarning($"[ChapterMedia] not moved — a file is already there: {to}");
                    return false;
                }
                // Builds the destination folder chain before the move, because File.Move does not
                // create it.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Move(from, to);
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[ChapterMedia] could not move {from} → {to}: {e.Message}");
                return false;
            }
        }
    }
}
