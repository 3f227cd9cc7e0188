/*
 * Links dialogue lines to voiceover audio files by name. A file name either ends with a bracketed
 * line token such as [lb_12], which matches a line's text_id directly, or is compared after
 * NormalizeStem against names built from the line's character and text in the language bank.
 * MatchImportedFile maps a file stem to a line, ResolvePath finds the file for a line and prefers
 * tokened files, and BuildTokenedName produces the names VoiceoverChristener renames recordings
 * to.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiroRo.Core;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Data
{
    public static class VoiceFileResolver
    {
        private static readonly string[] AudioExtensions = { ".mp3", ".wav" };

        /// <summary>
        /// Splits a trailing "[token]" off a stem. Example: "Anna - Hi [lb_12] " gives token
        /// "lb_12" and fluff "Anna - Hi". It fails when there is no closing bracket at the end, or
        /// when the token doesn't start with lb_ in any case, is only "lb_", or holds anything but
        /// ASCII letters, digits and underscore; on failure fluff is the untouched stem.
        /// </summary>
        public static bool TryExtractToken(string stem, out string token, out string fluff)
        {
            token = null;
            fluff = stem;
            if (string.IsNullOrEmpty(stem)) return false;

            string s = stem.TrimEnd();
            if (!s.EndsWith("]")) return false;

            int open = s.LastIndexOf('[');
            if (open < 0) return false;

            string candidateToken = s.Substring(open + 1, s.Length - open - 2).Trim();

            if (!candidateToken.StartsWith("lb_", System.StringComparison.OrdinalIgnoreCase)
                || candidateToken.Length <= "lb".Length + 1)
                return false;

            foreach (char c in candidateToken)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok) return false;
            }

            token = candidateToken;
            fluff = s.Substring(0, open).TrimEnd();
            return true;
        }

        /// <summary>
        /// Reduces a name to lowercase ASCII letters and digits for loose comparison. FormD splits
        /// accented letters into a base letter plus a combining mark, and the mark is then dropped,
        /// so "Café No.2" becomes "cafeno2".
        /// </summary>
        public static string NormalizeStem(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (c >= 'A' && c <= 'Z') sb.Append((char)(c + 32));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks up the line's text_id in the requested language bank and falls back to the story's
        /// source language when the entry is missing or has neither text nor character. With no
        /// source language set, a missing or blank entry yields null.
        /// </summary>
        private static LanguageBankData ResolveEntry(string canonicalLang, DialogueData d)
        {
            var bm = BankManager.Instance;
            if (bm == null || d == null) return null;

            var lb = bm.GetLanguageBank(canonicalLang)?.Get(d.text_id);

            if (lb == null || (string.IsNullOrWhiteSpace(lb.text) && string.IsNullOrWhiteSpace(lb.character)))
            {
                string sourceLang = StoryRegistry.Instance?.SourceLanguage;
                lb = !string.IsNullOrEmpty(sourceLang)
                    ? bm.GetLanguageBank(sourceLang)?.Get(d.text_id)
                    : null;
            }
            return lb;
        }

        /// <summary>
        /// Matching key: normalized character, "_", normalized text, plus a trimmed differentiator
        /// in parentheses. It returns "" when there is no entry or both parts normalize to empty.
        /// </summary>
        public static string BuildFileBase(string canonicalLang, DialogueData d)
        {
            var lb = ResolveEntry(canonicalLang, d);
            if (lb == null) return "";

            string charPart = DialogueCollisionScanner.Normalize(lb.character);
            string textPart = DialogueCollisionScanner.Normalize(lb.text);
            if (string.IsNullOrEmpty(charPart) && string.IsNullOrEmpty(textPart)) return "";

            string baseName = charPart + "_" + textPart;
            if (!string.IsNullOrWhiteSpace(d.differentiator))
                baseName = $"{baseName}({d.differentiator.Trim()})";
            return baseName;
        }

        /// <summary>
        /// Human-readable stem: "Character - text", or only the text when there is no character,
        /// plus " (differentiator)" if set, then made file-name safe.
        /// </summary>
        public static string BuildReadableName(string canonicalLang, DialogueData d)
        {
            var lb = ResolveEntry(canonicalLang, d);
            if (lb == null) return "";

            string charPart = (lb.character ?? "").Trim();
            string textPart = (lb.text ?? "").Trim();
            if (string.IsNullOrEmpty(charPart) && string.IsNullOrEmpty(textPart)) return "";

            string baseName = string.IsNullOrEmpty(charPart) ? textPart : charPart + " - " + textPart;
            if (!string.IsNullOrWhiteSpace(d.differentiator))
                baseName = $"{baseName} ({d.differentiator.Trim()})";
            return SanitizeFileName(baseName);
        }

        /// <summary>
        /// Readable name followed by " [text_id]"; with no readable part the name is the token
        /// alone. Example: "Anna - Hi [lb_12]".
        /// </summary>
        public static string BuildTokenedName(string canonicalLang, DialogueData d)
        {
            if (d == null || string.IsNullOrEmpty(d.text_id)) return "";
            string readable = BuildReadableName(canonicalLang, d);
            string token = "[" + d.text_id + "]";
            return string.IsNullOrEmpty(readable) ? token : readable + " " + token;
        }

        /// <summary>
        /// Turns invalid file-name characters, newlines and tabs into spaces, collapses runs of
        /// spaces, trims, and strips trailing dots. Example: "Hi/  there." becomes "Hi there".
        /// </summary>
        private static string SanitizeFileName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(raw.Length);
            bool lastSpace = false;
            foreach (char c in raw)
            {
                char ch = c;
                if (System.Array.IndexOf(invalid, ch) >= 0 || ch == '\n' || ch == '\r' || ch == '\t')
                    ch = ' ';
                if (ch == ' ')
                {
                    if (lastSpace) continue;
                    lastSpace = true;
                }
                else lastSpace = false;
                sb.Append(ch);
            }
            return sb.ToString().Trim().TrimEnd('.');
        }

        private static string TextKey(string canonicalLang, DialogueData d)
        {
            var lb = ResolveEntry(canonicalLang, d);
            if (lb == null) return "";
            return DialogueCollisionScanner.Normalize(lb.text);
        }

        /// <summary>
        /// Returns the line a file stem belongs to, or null. With a token, only a case-insensitive
        /// text_id match counts and no name matching is tried. Otherwise the normalized stem is
        /// compared first to each line's normalized BuildFileBase, then to its normalized text
        /// alone; the first tier with any hit decides, and more than one hit there sets ambiguous
        /// and returns null.
        /// </summary>
        public static DialogueData MatchImportedFile(
            string canonicalLang, IEnumerable<DialogueData> chapterDialogues, string stem, out bool ambiguous)
        {
            ambiguous = false;
            if (chapterDialogues == null) return null;

            if (TryExtractToken(stem, out string token, out string fluff))
            {
                foreach (var d in chapterDialogues)
                {
                    if (d != null && string.Equals(d.text_id, token, System.StringComparison.OrdinalIgnoreCase))
                        return d;
                }
                return null;
            }

            string norm = NormalizeStem(stem);
            if (string.IsNullOrEmpty(norm)) return null;

            DialogueData fileHit = null;
            int fileHits = 0;
            foreach (var d in chapterDialogues)
            {
                if (d == null) continue;
                if (NormalizeStem(BuildFileBase(canonicalLang, d)) != norm) continue;
                fileHit = d;
                fileHits++;
            }
            if (fileHits == 1) return fileHit;
            if (fileHits > 1) { ambiguous = true; return null; }

            DialogueData textHit = null;
            int textHits = 0;
            foreach (var d in chapterDialogues)
            {
                if (d == null) continue;
                if (TextKey(canonicalLang, d) != norm) continue;
                textHit = d;
                textHits++;
            }
            if (textHits == 1) return textHit;
            if (textHits > 1) ambiguous = true;
            return null;
        }

        /// <summary>
        /// Finds the audio file for a line under voiceover/&lt;language folder&gt;/&lt;chapter&gt;
        /// in the assets path, or returns "" if that folder is missing. A file whose token equals
        /// the line's text_id wins over one whose normalized stem equals the normalized
        /// BuildFileBase; among files of the same kind, PreferredOf picks.
        /// </summary>
        public static string ResolvePath(string canonicalLang, string chapterId, DialogueData d)
        {
            if (string.IsNullOrEmpty(canonicalLang) || string.IsNullOrEmpty(chapterId)) return "";
            if (d == null || string.IsNullOrEmpty(d.text_id)) return "";

            var bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.AssetsPath)) return "";

            string dialectFolder = LanguageCodes.FilenameForm(canonicalLang);
            string dir = SafePath.Under(Path.Combine(bm.AssetsPath, "voiceover", dialectFolder), chapterId);
            if (dir == null || !Directory.Exists(dir)) return "";

            string wanted = NormalizeStem(BuildFileBase(canonicalLang, d));
            string tokenFile = null;
            string nameFile = null;

            foreach (var path in Directory.EnumerateFiles(dir))
            {
                if (Path.GetFileName(path).StartsWith(".", System.StringComparison.Ordinal)) continue;
                string ext = Path.GetExtension(path)?.ToLowerInvariant();
                if (System.Array.IndexOf(AudioExtensions, ext) < 0) continue;

                string fileStem = Path.GetFileNameWithoutExtension(path);

                // A tokened file is never name-matched, even when its token belongs to another
                // line.
                if (TryExtractToken(fileStem, out string token, out _))
                {
                    if (string.Equals(token, d.text_id, System.StringComparison.OrdinalIgnoreCase))
                        tokenFile = PreferredOf(tokenFile, path);
                }
                else if (!string.IsNullOrEmpty(wanted) && NormalizeStem(fileStem) == wanted)
                {
                    nameFile = PreferredOf(nameFile, path);
                }
            }

            return tokenFile ?? nameFile ?? "";
        }

        /// <summary>
        /// The extension listed earlier in AudioExtensions wins, so mp3 beats wav, and a tie goes
        /// to the ordinally smaller path, so the result doesn't depend on directory enumeration
        /// order.
        /// </summary>
        private static string PreferredOf(string current, string candidate)
        {
            int Rank(string p) => System.Array.IndexOf(
                AudioExtensions, Path.GetExtension(p)?.ToLowerInvariant());

            if (current == null) return candidate;
            int rc = Rank(current), rk = Rank(candidate);
            if (rk != rc) return rk < rc ? candidate : current;
            return string.CompareOrdinal(candidate, current) < 0 ? candidate : current;
        }
    }
}
