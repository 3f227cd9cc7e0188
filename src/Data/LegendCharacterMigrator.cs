/*
 * Seeds the character registry from dialogue data in two passes. First, each distinct speaker name
 * found in an active dialogue's source-language bank entry becomes a character with a hashed
 * color. Then each active character gets a translation row for each supported language it lacks,
 * with the name taken from the same dialogue line's entry in that language's bank. Existing
 * characters and translation rows are only read, never changed. Nothing is saved unless at least
 * one row was created, so a rerun on an already seeded project writes no files.
 * LegendCharacterScanner also uses the public color hash for names that are not registered.
 */
using MiroRo.Core;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// Backfill migration for projects without a character registry.
    /// Scans dialogue speaker names (authoring = source-language bank) and
    /// creates any LegendCharacterData + translation rows that are missing.
    /// Create-only, never clobbers existing registry rows.
    /// </summary>
    public static class LegendCharacterMigrator
    {
        public static void Run()
        {
            try
            {
                var bm = BankManager.Instance;
                // If any of the three banks is missing, the run does nothing.
                if (bm?.LegendCharacters == null || bm.LegendCharacterTranslations == null || bm.Dialogues == null)
                    return;

                int seeded = 0;
                int translationsSeeded = 0;

                // The keys are case-insensitive, so speakers written "Anna" and "anna" become one
                // character, and the first spelling seen becomes its source_name.
                var registered = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var lc in bm.LegendCharacters.GetActive())
                    if (!string.IsNullOrEmpty(lc.source_name))
                        registered[lc.source_name] = lc.id;

                foreach (var d in bm.Dialogues.GetActive())
                {
                    // A chapter with no configured source language falls back to the first
                    // supported language, then to "english". FindTranslatedName repeats this rule,
                    // and the two must agree or that method will not find the speaker's lines.
                    string sourceLang = bm.ChapterConfig?.Get(d.chapter ?? "")?.source_language;
                    if (string.IsNullOrEmpty(sourceLang))
                        sourceLang = bm.SupportedLanguages.Count > 0 ? bm.SupportedLanguages[0] : "english";
                    var bank = bm.GetLanguageBank(sourceLang)?.Get(d.text_id);
                    if (bank == null) continue;
                    string name = bank.character;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Trimming before the lookup keeps " Anna" and "Anna" from seeding two
                    // characters.
                    name = name.Trim();

                    if (!registered.ContainsKey(name))
                    {
                        var lc = bm.LegendCharacters.Create();
                        lc.source_name = name;
                        lc.color_hex = DeterministicColorHex(name);
                        bm.LegendCharacters.Update(lc);
                        // Recording the new id here stops later lines by the same speaker from
                        // creating duplicates.
                        registered[name] = lc.id;
                        seeded++;
                    }
                }

                foreach (var lc in bm.LegendCharacters.GetActive())
                {
                    // Languages are compared case-insensitively, so an existing "English" row
                    // blocks seeding "english".
                    var existingLangs = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var tr in bm.LegendCharacterTranslations.GetByParent(lc.id))
                        if (!string.IsNullOrEmpty(tr.language))
                            existingLangs.Add(tr.language);

                    foreach (var lang in bm.SupportedLanguages)
                    {
                        if (existingLangs.Contains(lang)) continue;
                        // The loop includes source languages too. FindTranslatedName ignores
                        // dialogues whose own source language equals the target, so a source
                        // language only gets a row when some chapter is authored in a different
                        // language.
                        string translated = FindTranslatedName(bm, lc.source_name, lang);
                        // An empty result means no usable line was found, so the language is
                        // skipped and a later run may fill it.
                        if (string.IsNullOrWhiteSpace(translated)) continue;

                        var tr = bm.LegendCharacterTranslations.CreateForParent(lc.id);
                        tr.language = lang;
                        tr.translated_name = translated.Trim();
                        bm.LegendCharacterTranslations.Update(tr);
                        existingLangs.Add(lang);
                        translationsSeeded++;
                    }
                }

                if (seeded > 0 || translationsSeeded > 0)
                {
                    bm.SaveDirty();
                    Debug.Log($"[LegendCharacterMigrator] Seeded {seeded} character(s) + {translationsSeeded} translation(s) from existing dialogues.");
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are logged, not rethrown, so the caller carries on. Because SaveDirty
                // is not reached, rows created before the failure are not saved by this run.
                Debug.LogWarning($"[LegendCharacterMigrator] Run: {e}");
            }
        }

        /// <summary>
        /// Finds the translated_name for a source-language character name in a
        /// given target language by locating a dialogue line written by that
        /// character and returning the other language's
        /// LanguageBankData.character for the matching text_id.
        /// </summary>
        private static string FindTranslatedName(BankManager bm, string sourceName, string targetLang)
        {
            foreach (var d in bm.Dialogues.GetActive())
            {
                string sourceLang = bm.ChapterConfig?.Get(d.chapter ?? "")?.source_language;
                if (string.IsNullOrEmpty(sourceLang))
                    sourceLang = bm.SupportedLanguages.Count > 0 ? bm.SupportedLanguages[0] : "english";
                // In a same-language dialogue the target bank entry is the source entry itself, so
                // it would only echo the source name.
                if (string.Equals(sourceLang, targetLang, System.StringComparison.OrdinalIgnoreCase)) continue;

                var src = bm.GetLanguageBank(sourceLang)?.Get(d.text_id);
                if (src == null) continue;
                // Stored source names are trimmed, so the bank value is trimmed before the
                // case-insensitive comparison.
                if (!string.Equals((src.character ?? "").Trim(), sourceName, System.StringComparison.OrdinalIgnoreCase)) continue;

                var tgt = bm.GetLanguageBank(targetLang)?.Get(d.text_id);
                if (tgt != null && !string.IsNullOrWhiteSpace(tgt.character))
                    return tgt.character;
            }
            return "";
        }

        public static string DeterministicColorHex(string name)
        {
            // An empty name gets the palette's seed fallback color instead of a hash.
            if (string.IsNullOrEmpty(name))
                return "#" + ColorUtility.ToHtmlStringRGB(Palette.SeedFallback);
            int hash = 0;
            for (int i = 0; i < name.Length; i++)
                hash = (hash * 31) + char.ToLowerInvariant(name[i]);
            // The uint cast turns a negative hash into a non-negative value, giving a hue of 0 to
            // 359 degrees at fixed saturation and value. For "a" the hash is 97, so the hue is
            // 97/360.
            var c = Color.HSVToRGB((uint)hash % 360 / 360f, 0.55f, 0.72f);
            byte r = (byte)Mathf.RoundToInt(c.r * 255f);
            byte g = (byte)Mathf.RoundToInt(c.g * 255f);
            byte b = (byte)Mathf.RoundToInt(c.b * 255f);
            // Formatted as uppercase #RRGGBB, the same form the scanner's ResolveHex produces.
            return $"#{r:X2}{g:X2}{b:X2}";
        }
    }
}
