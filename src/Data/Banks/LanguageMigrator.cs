/*
 * Rewrites language identifiers in file names and in chapter-config rows into the canonical forms
 * that LanguageCodes supplies, and counts each change. Run checks the base folder, renames
 * matching CSV files first, then edits every active chapter-config row in memory. A single HashSet
 * collects unrecognized identifiers from both passes, so each one is warned about once per call.
 * In-memory edits only mark the bank dirty; this class writes no CSV content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Core;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// One-shot language-identifier migrator. Converts recognized identifiers to
    /// their canonical English form in chapter-config data fields and CSV filenames
    /// (voice_manager_*.csv, chapters/language_bank_*.csv); unknown values are
    /// warned and left untouched. Idempotent.
    /// </summary>
    public static class LanguageMigrator
    {
        private const string VoiceManagerPrefix = "voice_manager_";
        private const string LanguageBankPrefix = "language_bank_";

        /// <summary>
        /// Runs the migration: the on-disk rename pass, then the chapter-config
        /// in-memory pass. Returns the total number of migrated identifiers; logs a
        /// summary only when non-zero, and a warning per unknown identifier.
        /// Idempotent — fields/filenames already in canonical form count as 0.
        /// </summary>
        public static int Run(string basePath, CSVBank<ChapterConfigData> chapterConfig)
        {
            if (string.IsNullOrEmpty(basePath) || !Directory.Exists(basePath))
                return 0;

            // Global unknown set: deduplicated across both passes.
            var unknown = new HashSet<string>();

            // When chapterConfig is null, only the file pass runs. Unknown identifiers are warned
            // about on every call, even when total is 0.
            int filerenamed = MigrateOnDisk(basePath, unknown);
            int fieldsMigrated = chapterConfig != null
                ? MigrateInData(chapterConfig, unknown)
                : 0;
            int total = filerenamed + fieldsMigrated;

            if (total > 0)
            {
                Debug.Log($"[LanguageMigrator] Migrated {total} language identifiers " +
                          $"({fieldsMigrated} data values, {filerenamed} filenames). " +
                          $"Project is now on canonical English-exonym form.");
            }

            foreach (var u in unknown)
            {
                Debug.LogWarning($"[LanguageMigrator] Unknown language identifier '{u}' — " +
                                 $"left in place. Add it to LanguageCodes.cs if it should " +
                                 $"be recognized.");
            }

            return total;
        }

        private static int MigrateInData(
            CSVBank<ChapterConfigData> chapterConfig,
            HashSet<string> unknown)
        {
            int count = 0;
            foreach (var row in chapterConfig.GetActive())
            {
                bool dirty = false;

                // |= does not short-circuit, so all three fields are canonicalized even after one
                // of them has changed. Each out delta is 0 or 1.
                dirty |= TryCanonicalize(ref row.default_language, unknown, out int dD);
                count += dD;
                dirty |= TryCanonicalize(ref row.selected_language, unknown, out int dS);
                count += dS;
                dirty |= TryCanonicalize(ref row.source_language, unknown, out int dR);
                count += dR;

                if (!string.IsNullOrEmpty(row.supported_languages))
                {
                    var parts = row.supported_languages.Split(';');
                    bool partsChanged = false;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        var raw = parts[i];
                        // The lookup uses the trimmed part, but the equality check uses the raw
                        // part. A part like " X" whose trimmed form is already canonical is
                        // therefore rewritten without the space and counted.
                        var trimmed = raw.Trim();
                        // Blank parts are skipped but kept, so "A;;B" keeps its empty slot when
                        // the parts are joined back.
                        if (string.IsNullOrEmpty(trimmed)) continue;
                        if (LanguageCodes.TryCanonical(trimmed, out var canonical))
                        {
                            if (!string.Equals(raw, canonical, StringComparison.Ordinal))
                            {
                                parts[i] = canonical;
                                partsChanged = true;
                                count++;
                            }
                        }
                        else
                        {
                            unknown.Add(trimmed);
                        }
                    }
                    if (partsChanged)
                    {
                        row.supported_languages = string.Join(";", parts);
                        dirty = true;
                    }
                }

                // The bank is marked dirty at most once per row. Rows that hold only unknown or
                // already-canonical values leave it untouched.
                if (dirty) chapterConfig.MarkDirty();
            }
            return count;
        }

        /// <summary>
        /// Mutates <paramref name="field"/> to its canonical English form when
        /// recognized. Returns true if the field was mutated (dirty signal);
        /// writes the delta to out parameter <paramref name="delta"/>
        /// (1 if mutated, 0 otherwise). Unknown identifiers are collected
        /// and left untouched.
        /// </summary>
        private static bool TryCanonicalize(ref string field, HashSet<string> unknown, out int delta)
        {
            delta = 0;
            // Null or empty fields are left alone and not reported as unknown.
            if (string.IsNullOrEmpty(field)) return false;
            var trimmed = field.Trim();
            if (LanguageCodes.TryCanonical(trimmed, out var canonical))
            {
                // Uses the same raw-versus-canonical check as the list parts, so surrounding
                // whitespace alone makes the field count as migrated.
                if (!string.Equals(field, canonical, StringComparison.Ordinal))
                {
                    field = canonical;
                    delta = 1;
                    return true;
                }
                return false;
            }
            // Unknown values are recorded in trimmed form, and the field itself is not changed.
            unknown.Add(trimmed);
            return false;
        }

        private static int MigrateOnDisk(string basePath, HashSet<string> unknown)
        {
            int count = 0;

            // Voice manager CSVs in basePath.
            count += RenameMatching(basePath, VoiceManagerPrefix, unknown);

            // Per-chapter language banks under basePath/chapters.
            var chaptersPath = Path.Combine(basePath, "chapters");
            count += RenameMatching(chaptersPath, LanguageBankPrefix, unknown);

            return count;
        }

        private static int RenameMatching(string directory, string prefix, HashSet<string> unknown)
        {
            if (!Directory.Exists(directory)) return 0;
            int count = 0;

            foreach (var filepath in Directory.GetFiles(directory, prefix + "*.csv"))
            {
                var stem = Path.GetFileNameWithoutExtension(filepath);
                // The stem is re-checked after GetFiles' wildcard match. A file named exactly
                // prefix.csv gives an empty key and is skipped.
                if (string.IsNullOrEmpty(stem) || !stem.StartsWith(prefix)) continue;
                var fileKey = stem.Substring(prefix.Length);
                if (string.IsNullOrEmpty(fileKey)) continue;

                if (!LanguageCodes.TryCanonical(fileKey, out var canonical))
                {
                    unknown.Add(fileKey);
                    continue;
                }

                var newKey = LanguageCodes.FilenameForm(canonical);
                // Compared ignoring case, so a file whose key differs from FilenameForm only in
                // letter case is not renamed.
                if (string.Equals(fileKey, newKey, StringComparison.OrdinalIgnoreCase)) continue;

                var newPath = Path.Combine(directory, prefix + newKey + ".csv");
                // An existing target blocks the rename: neither file is touched and nothing is
                // counted.
                if (File.Exists(newPath))
                {
                    Debug.LogWarning(
                        $"[LanguageMigrator] Both legacy and canonical files exist: " +
                        $"'{filepath}' and '{newPath}'. Keeping canonical; legacy NOT deleted. " +
                        $"Resolve manually.");
                    continue;
                }

                if (TryRenameWithMeta(filepath, newPath))
                    count++;
            }
            return count;
        }

        private static bool TryRenameWithMeta(string oldPath, string newPath)
        {
            try
            {
                File.Move(oldPath, newPath);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LanguageMigrator] Failed to rename '{oldPath}' → '{newPath}': {ex.Message}");
                return false;
            }

            var oldMeta = oldPath + ".meta";
            var newMeta = newPath + ".meta";
            // The .meta sidecar moves only when the old one exists and the new name is free. A
            // failed meta move is ignored, and the CSV rename still counts.
            if (File.Exists(oldMeta) && !File.Exists(newMeta))
            {
                try { File.Move(oldMeta, newMeta); }
                catch { /* best-effort */ }
            }
            return true;
        }
    }
}
