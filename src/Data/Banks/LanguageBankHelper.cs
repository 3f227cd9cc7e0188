/*
 * Creates, edits, reads and deactivates text entries that exist once per supported language under
 * a shared text id, always through BankManager.Instance. CreateEntry creates the entry in the
 * source bank first, so that bank assigns the id, and then mirrors the entry into every other
 * language bank with CreateWithId. Every setter passes the changed entry back to the bank's
 * Update. The readers fall back to the source-language entry when a language's own text or speaker
 * is empty. Two static counters place new dialogue and button entries on a small ring of staggered
 * positions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Helper class for managing language bank entries.
    /// Provides text lookup with fallback to source language.
    /// </summary>
    public static class LanguageBankHelper
    {
        /// <summary>
        /// Size of the placement ring. New dialogue and button entries cycle through four distinct,
        /// staggered positions.
        /// </summary>
        const int SEAT_RING = 4;

        /// <summary>
        /// The counters are separate. Dialogue entries use _dialogueSeat, while choice buttons and
        /// risk weights share _buttonSeat, so creating either of those advances the other's
        /// position as well.
        /// </summary>
        static int _dialogueSeat;
        static int _buttonSeat;

        static (int x, int y) NextDialogueSeat()
        {
            // Post-increment, then modulo. Counts 0 to 3 give (560,220), (650,330), (740,440) and
            // (830,550), and count 4 wraps back to (560,220).
            int i = _dialogueSeat++ % SEAT_RING;
            return (560 + i * 90, 220 + i * 110);
        }

        static (int x, int y) NextButtonSeat()
        {
            // Same ring with smaller steps. Counts 0 to 3 give (690,620), (750,710), (810,800) and
            // (870,890).
            int i = _buttonSeat++ % SEAT_RING;
            return (690 + i * 60, 620 + i * 90);
        }

        public static string CreateEntry(
            string defaultText = "",
            string character = "",
            int x = 500,
            int y = 100,
            int width = 600,
            string align = "center",
            string type = "")
        {
            var bm = BankManager.Instance;
            if (!bm.IsInitialized)
            {
                Debug.LogError("[LanguageBankHelper] BankManager not initialized");
                return null;
            }

            // Here the source language is the first supported language. The source bank's Create
            // assigns the id that every other language then reuses.
            string sourceLanguage = bm.SupportedLanguages[0];
            var sourceBank = bm.GetLanguageBank(sourceLanguage);
            if (sourceBank == null)
            {
                Debug.LogError($"[LanguageBankHelper] Language bank not found for: {sourceLanguage}");
                return null;
            }

            var entry = sourceBank.Create();
            string textId = entry.Id;
            entry.type = type;
            entry.text = defaultText;
            entry.character = character;
            entry.x = x;
            entry.y = y;
            entry.width = width;
            entry.align = align;
            sourceBank.Update(entry);

            foreach (var lang in bm.SupportedLanguages)
            {
                // Each other language gets the same text id and starts with the same default text,
                // speaker and layout. A language with no bank is skipped without a log, so it has
                // no entry for this id.
                if (lang == sourceLanguage) continue;
                var targetBank = bm.GetLanguageBank(lang);
                if (targetBank == null) continue;

                var langEntry = targetBank.CreateWithId(textId);
                langEntry.type = type;
                langEntry.text = defaultText;
                langEntry.character = character;
                langEntry.x = x;
                langEntry.y = y;
                langEntry.width = width;
                langEntry.align = align;
                targetBank.Update(langEntry);
            }

            Debug.Log($"[LanguageBankHelper] Created language bank entry: {textId}");
            return textId;
        }

        /// <summary>
        /// Frame and description entries start at the origin with width 1920 and no speaker. Only
        /// the type string differs between them.
        /// </summary>
        public static string CreateFrameEntry(string defaultText = "", int x = 0, int y = 0, int width = 1920, string align = "center")
            => CreateEntry(defaultText, "", x, y, width, align, "frame");

        public static string CreateDescriptionEntry(string defaultText = "", int x = 0, int y = 0, int width = 1920, string align = "center")
            => CreateEntry(defaultText, "", x, y, width, align, "description");

        /// <summary>
        /// Dialogue and choice-button entries take x and y from the ring rather than from
        /// parameters.
        /// </summary>
        public static string CreateDialogueEntry(
            string defaultText = "New dialogue",
            string character = "narrator",
            int width = 600,
            string align = "center")
        {
            var (x, y) = NextDialogueSeat();
            return CreateEntry(defaultText, character, x, y, width, align, "dialogue");
        }

        public static string CreateChoiceButtonEntry(string defaultText = "Choice", int width = 384, string align = "center")
        {
            var (x, y) = NextButtonSeat();
            return CreateEntry(defaultText, "", x, y, width, align, "choice");
        }

        /// <summary>
        /// The three prompt wrappers share position 300,400 and width 400 and differ only in type.
        /// </summary>
        public static string CreateRiskPromptEntry(string defaultText = "", int x = 300, int y = 400, int width = 400, string align = "center")
            => CreateEntry(defaultText, "", x, y, width, align, "risk_prompt");

        public static string CreateChoicePromptEntry(string defaultText = "", int x = 300, int y = 400, int width = 400, string align = "center")
            => CreateEntry(defaultText, "", x, y, width, align, "choice_prompt");

        public static string CreateEvaluatePromptEntry(string defaultText = "", int x = 300, int y = 400, int width = 400, string align = "center")
            => CreateEntry(defaultText, "", x, y, width, align, "evaluate_prompt");

        /// <summary>
        /// Create a risk weight entry. These are the labels for risk outcomes.
        /// </summary>
        public static string CreateRiskWeightEntry(string defaultText = "Outcome", int width = 384, string align = "center")
        {
            var (x, y) = NextButtonSeat();
            return CreateEntry(defaultText, "", x, y, width, align, "risk_weight");
        }

        /// <summary>
        /// Changes a single language. Unlike the positioning setters, it logs an error for a
        /// missing bank or entry, and it does not check IsInitialized.
        /// </summary>
        public static void UpdateText(string textId, string language, string newText)
        {
            var bm = BankManager.Instance;
            var bank = bm.GetLanguageBank(language);
            if (bank == null)
            {
                Debug.LogError($"[LanguageBankHelper] Language bank not found: {language}");
                return;
            }

            var entry = bank.Get(textId);
            if (entry == null)
            {
                Debug.LogError($"[LanguageBankHelper] Entry not found: {textId}");
                return;
            }

            entry.text = newText;
            bank.Update(entry);
        }

        /// <summary>
        /// A missing bank or entry returns silently. This writes the shared x/y/width/align, not
        /// the per-language lang_ box.
        /// </summary>
        public static void UpdatePositioning(string textId, string language, int x, int y, int width, string align)
        {
            var bm = BankManager.Instance;
            if (!bm.IsInitialized) return;

            var bank = bm.GetLanguageBank(language);
            if (bank == null) return;

            var entry = bank.Get(textId);
            if (entry == null) return;

            entry.x = x;
            entry.y = y;
            entry.width = width;
            entry.align = align;
            bank.Update(entry);
        }

        /// <summary>
        /// Set x/y/width/align on every supported language's bank.
        /// </summary>
        public static void UpdatePositioningAllLanguages(string textId, int x, int y, int width, string align)
        {
            var bm = BankManager.Instance;
            if (!bm.IsInitialized) return;
            // Each call repeats the initialization check and the lookups. A language without a
            // bank or entry is skipped.
            foreach (var lang in bm.SupportedLanguages)
                UpdatePositioning(textId, lang, x, y, width, align);
        }

        public static string GetEffectiveText(LanguageBankData entry, string textId)
        {
            // An empty string counts as missing, so an entry whose text is "" falls back to the
            // source entry's text. If there is no source entry, the result is "" rather than null.
            // entry may be null, in which case only textId is used.
            if (entry != null && !string.IsNullOrEmpty(entry.text)) return entry.text;

            var sourceEntry = GetSourceLanguageEntry(textId);
            return sourceEntry?.text ?? "";
        }

        /// <summary>
        /// Effective display speaker: this language's per-language speaker id, else
        /// the source-language id.
        /// </summary>
        public static string GetEffectiveCharacter(LanguageBankData entry, string textId)
        {
            if (entry != null && !string.IsNullOrEmpty(entry.character)) return entry.character;

            var sourceEntry = GetSourceLanguageEntry(textId);
            return sourceEntry?.character ?? "";
        }

        private static LanguageBankData GetSourceLanguageEntry(string textId)
        {
            if (string.IsNullOrEmpty(textId)) return null;

            var bm = BankManager.Instance;
            if (bm == null || !bm.IsInitialized) return null;

            // Prefers the story's declared source language and falls back to the first supported
            // language. CreateEntry always uses the first, so the two agree only when both name
            // the same language.
            string sourceLanguage = StoryRegistry.Instance?.SourceLanguage;
            if (string.IsNullOrEmpty(sourceLanguage))
                sourceLanguage = bm.SupportedLanguages.Count > 0 ? bm.SupportedLanguages[0] : null;
            if (sourceLanguage == null) return null;

            var sourceBank = bm.GetLanguageBank(sourceLanguage);
            return sourceBank?.Get(textId);
        }

        /// <summary>
        /// Effective background geometry for a text block: the per-language box when
        /// use_lang_coords is set, else the shared background x/y/width.
        /// </summary>
        public static (int x, int y, int width) GetEffectivePosition(LanguageBankData entry)
        {
            // A null entry falls back to 500,100,600, the same values that LanguageBankData's
            // fields and CreateEntry's parameters default to.
            if (entry == null) return (500, 100, 600);
            if (entry.use_lang_coords) return (entry.lang_x, entry.lang_y, entry.lang_width);
            return (entry.x, entry.y, entry.width);
        }

        /// <summary>
        /// Set the per-language background box for this [lang] row and mark the bank dirty.
        /// </summary>
        public static void UpdateLangPositioning(string textId, string language, int x, int y, int width)
        {
            var bm = BankManager.Instance;
            if (!bm.IsInitialized) return;
            var bank = bm.GetLanguageBank(language);
            if (bank == null) return;
            var entry = bank.Get(textId);
            if (entry == null) return;
            // Only the lang_ box is written and use_lang_coords is left unchanged.
            // GetEffectivePosition therefore keeps returning the shared x/y/width until that flag
            // is set.
            entry.lang_x = x;
            entry.lang_y = y;
            entry.lang_width = width;
            bank.Update(entry);
        }

        public static void DeleteEntry(string textId)
        {
            var bm = BankManager.Instance;
            if (!bm.IsInitialized) return;

            foreach (var lang in bm.SupportedLanguages)
            {
                // Every language that has a bank gets Deactivate for this id, not a removal.
                var bank = bm.GetLanguageBank(lang);
                if (bank != null)
                    bank.Deactivate(textId);
            }

            Debug.Log($"[LanguageBankHelper] Deleted language bank entry: {textId}");
        }

        public static void CopyEntriesToLanguage(string sourceLang, string targetLang)
        {
            var bm = BankManager.Instance;
            if (!bm.IsInitialized) return;

            var sourceBank = bm.GetLanguageBank(sourceLang);
            var targetBank = bm.GetLanguageBank(targetLang);
            if (sourceBank == null || targetBank == null)
            {
                Debug.LogError($"[LanguageBankHelper] CopyEntries failed: source={sourceLang} target={targetLang}");
                return;
            }

            var sourceEntries = sourceBank.GetActive();
            int copied = 0;

            foreach (var entry in sourceEntries)
            {
                // Ids already in the target are left alone, so a second run copies nothing new.
                // Only the source's active entries are considered.
                if (targetBank.Get(entry.Id) != null) continue;

                var newEntry = targetBank.CreateWithId(entry.Id);
                newEntry.type = entry.type;
                // Non-empty text is copied with a marker appended, so "Hello" becomes
                // "Hello_((source))"; empty text stays empty. The lang_ box and use_lang_coords
                // are not copied.
                newEntry.text = string.IsNullOrEmpty(entry.text) ? "" : entry.text + "_((source))";
                newEntry.character = entry.character;
                newEntry.x = entry.x;
                newEntry.y = entry.y;
                newEntry.width = entry.width;
                newEntry.align = entry.align;
                targetBank.Update(newEntry);
                copied++;
            }

            Debug.Log($"[LanguageBankHelper] Copied {copied} entries from {sourceLang} to {targetLang}");
        }

        public static Dictionary<string, string> GetAllTranslations(string textId)
        {
            var result = new Dictionary<string, string>();
            var bm = BankManager.Instance;
            if (!bm.IsInitialized) return result;

            foreach (var lang in bm.SupportedLanguages)
            {
                var bank = bm.GetLanguageBank(lang);
                if (bank == null) continue;

                var entry = bank.Get(textId);
                // A language with no bank, or with no entry for the id, is absent from the result
                // rather than mapped to empty text.
                if (entry != null)
                    result[lang] = entry.text;
            }

            return result;
        }

        /// <summary>
        /// True when a speaker name is typed that no registered character with a colour goes by,
        /// in its source name or any translation; the quiz then asks for a nametag colour. An
        /// empty name is never asked about.
        /// </summary>
        public static bool CharacterHasNoColor(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var bm = BankManager.Instance;
            // With no character bank, every non-blank name counts as having no colour.
            if (bm?.LegendCharacters == null) return true;

            string key = name.Trim();
            foreach (var lc in bm.LegendCharacters.GetActive())
            {
                // Characters without a colour are skipped, so a name that matches only such
                // characters still returns true. Both sides are trimmed and compared ignoring
                // case, so " narrator " matches a source_name of "Narrator".
                if (string.IsNullOrEmpty(lc.color_hex)) continue;
                if (string.Equals((lc.source_name ?? "").Trim(), key, System.StringComparison.OrdinalIgnoreCase)) return false;
                if (bm.LegendCharacterTranslations == null) continue;
                foreach (var tr in bm.LegendCharacterTranslations.GetByParent(lc.id))
                {
                    if (string.Equals((tr.translated_name ?? "").Trim(), key, System.StringComparison.OrdinalIgnoreCase)) return false;
                }
            }
            return true;
        }
    }
}
