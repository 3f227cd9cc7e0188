using System.Collections.Generic;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data.Banks;
using MiroRo.UI.Quiz;
using UnityEngine;

namespace MiroRo.Data
{
    /// <summary>
    /// Lookup + UI-trigger half of the character registry. Read-only
    /// lookup/enumeration plus the quiz entry points:
    ///   EnsureRegistered(name, color)      — silent-on-hit registration in the
    ///                                        dialogue flow (colors if the user
    ///                                        chose one, else deterministic).
    ///   RegisterNewCharacter(..)/OpenCreateQuiz/OpenEditQuiz — the create/edit
    ///   popup flow.
    /// Source language = the story's own SourceLanguage. The "operating language"
    /// = StoryRegistry.Instance.SelectedLanguage — used to decide whether an
    /// answer writes to source_name or to a translation row.
    /// </summary>
    public static class LegendCharacterScanner
    {
        /// <summary>
        /// Every registry character paired with its display name for the operating
        /// language (translation row if one exists, else source_name
        /// fallback); when operatingLang is the story's source language, yields
        /// source_name.
        /// </summary>
        public static List<(LegendCharacterData character, string displayName)> EnumerateForOperatingLanguage(string operatingLang)
        {
            // An empty result is returned when there is no bank, never null.
            var list = new List<(LegendCharacterData, string)>();
            var bm = BankManager.Instance;
            if (bm?.LegendCharacters == null) return list;
            string sourceLang = StoryRegistry.Instance?.SourceLanguage ?? "";
            bool operatingIsSource = string.Equals(operatingLang, sourceLang, System.StringComparison.OrdinalIgnoreCase);
            foreach (var lc in bm.LegendCharacters.GetActive())
            {
                string display;
                if (!operatingIsSource)
                {
                    var tr = bm.LegendCharacterTranslations.GetByParent(lc.id)
                        .FirstOrDefault(t => string.Equals(t.language, operatingLang, System.StringComparison.OrdinalIgnoreCase));
                    // A translation row with a null translated_name also falls back to
                    // source_name. An empty string does not fall back, and it shows as empty.
                    display = tr?.translated_name ?? lc.source_name;
                }
                else
                {
                    display = lc.source_name;
                }
                list.Add((lc, display));
            }
            return list;
        }

        /// <summary>
        /// Display color for a character name, resolving its registry color_hex
        /// for the operating language; `fallback` returned when the name doesn't
        /// resolve or has no color_hex.
        /// </summary>
        public static Color GetCharacterColor(string operatingLang, string name, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            string key = name.Trim().ToLowerInvariant();
            foreach (var (c, display) in EnumerateForOperatingLanguage(operatingLang))
            {
                if ((display ?? "").Trim().ToLowerInvariant() != key) continue;
                if (NamedColors.TryParse(c.color_hex, out var col)) return col;
                // The first display-name match decides the result. An unparsable color_hex returns
                // the fallback instead of trying later matches.
                return fallback;
            }
            return fallback;
        }

        /// <summary>
        /// Display color for a character name regardless of whether it's currently
        /// resolvable in the registry: registry color first, else the
        /// deterministic color for the name, else the neutral character color.
        /// </summary>
        public static Color GetDisplayColor(string characterName)
        {
            if (string.IsNullOrWhiteSpace(characterName)) return Palette.Characters.Neutral;
            // The fallback is the same hashed color the migrator seeds. An unregistered name
            // therefore shows the color it would get once registered.
            Color fallback = NamedColors.TryParse(LegendCharacterMigrator.DeterministicColorHex(characterName.Trim()), out var c)
                ? c
                : Palette.Characters.Neutral;
            return GetCharacterColor(OperatingLang(), characterName, fallback);
        }

        private static string OperatingLang()
        {
            // If there is no selected language, the first supported language is used, then
            // "english".
            return StoryRegistry.Instance?.SelectedLanguage
                   ?? BankManager.Instance?.SupportedLanguages?.FirstOrDefault()
                   ?? "english";
        }

        /// <summary>
        /// Resolves a quiz's color answer to a hex string: a color name parses via
        /// NamedColors and re-serializes to #RRGGBB; empty/unresolvable falls back
        /// to the deterministic hash.
        /// </summary>
        private static string ResolveHex(string colorAnswer, string forName)
        {
            if (!string.IsNullOrWhiteSpace(colorAnswer) && NamedColors.TryParse(colorAnswer.Trim(), out var c))
            {
                byte r = (byte)Mathf.RoundToInt(c.r * 255f);
                byte g = (byte)Mathf.RoundToInt(c.g * 255f);
                // Named colors are stored re-serialized as #RRGGBB, so equal colors compare equal
                // by hex in EnsureRegistered regardless of how they were typed.
                byte b = (byte)Mathf.RoundToInt(c.b * 255f);
                return $"#{r:X2}{g:X2}{b:X2}";
            }
            return LegendCharacterMigrator.DeterministicColorHex(forName);
        }

        /// <summary>
        /// Exact (case-insensitive, trimmed) display-name match for the
        /// operating language only, else LegendCharacterMigrator.DeterministicColorHex;
        /// empty for a blank name.
        /// </summary>
        public static string DisplayColorHex(string characterName)
        {
            if (string.IsNullOrWhiteSpace(characterName)) return "";
            string key = characterName.Trim().ToLowerInvariant();
            foreach (var (c, display) in EnumerateForOperatingLanguage(OperatingLang()))
            {
                if ((display ?? "").Trim().ToLowerInvariant() != key) continue;
                // This path returns stored hex unparsed, unlike GetCharacterColor. A malformed
                // color_hex is passed through as is.
                return string.IsNullOrWhiteSpace(c.color_hex) ? LegendCharacterMigrator.DeterministicColorHex(characterName.Trim()) : c.color_hex;
            }
            return LegendCharacterMigrator.DeterministicColorHex(characterName.Trim());
        }

        /// <summary>
        /// True when any *other* registry character (selfId excluded for renames)
        /// resolves to the same display name in this language —
        /// exact, case-insensitive match only.
        /// </summary>
        public static bool NameInUse(string operatingLang, string candidate, string selfId)
        {
            // Blank candidates never count as in use, so callers must reject blank names
            // themselves.
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            string key = candidate.Trim().ToLowerInvariant();
            foreach (var (c, display) in EnumerateForOperatingLanguage(operatingLang))
            {
                // Skipping selfId lets a character be saved under its own current name without
                // being forced to a suffix.
                if (selfId != null && c.id == selfId) continue;
                if ((display ?? "").Trim().ToLowerInvariant() == key) return true;
            }
            return false;
        }

        /// <summary>
        /// Smallest numeric suffix N (starting at 2) appended to baseName for which
        /// "{baseName} {N}" isn't already in use in this language.
        /// </summary>
        public static string AutoSuffix(string operatingLang, string baseName, string selfId)
        {
            // For example, with "Mira" and "Mira 2" taken, "Mira 3" is returned. Trying stops at
            // 999 and then returns "baseName 999" unchecked, which may duplicate a name.
            for (int n = 2; n < 1000; n++)
            {
                string candidate = $"{baseName.Trim()} {n}";
                if (!NameInUse(operatingLang, candidate, selfId)) return candidate;
            }
            // Here baseName is untrimmed, unlike the candidates in the loop.
            return baseName + " 999";
        }

        /// <summary>
        /// Silent-on-hit path for the dialogue flow:
        /// - not registered at all → registers `typedName` with `colorAnswer`
        ///   (or a deterministic color when colorAnswer is empty/unresolvable).
        /// - already registered, non-empty colorAnswer differs → recolors.
        /// - already registered, colorAnswer empty or same → does nothing.
        /// </summary>
        public static void EnsureRegistered(string typedName, string colorAnswer = "")
        {
            if (string.IsNullOrWhiteSpace(typedName)) return;
            string lang = OperatingLang();
            string key = typedName.Trim();
            // A name matching any character's display name in the operating language counts as
            // registered, including source_name fallbacks for untranslated characters.
            if (!NameInUse(lang, key, null))
            {
                RegisterNewCharacter(lang, key, colorAnswer);
                return;
            }

            // Already registered under this name in this language.
            if (string.IsNullOrWhiteSpace(colorAnswer)) return;
            var bm = BankManager.Instance;
            if (bm?.LegendCharacters == null) return;
            string newHex = ResolveHex(colorAnswer, key);
            string lookupKey = key.ToLowerInvariant();
            foreach (var (lc, disp) in EnumerateForOperatingLanguage(lang))
            {
                if ((disp ?? "").Trim().ToLowerInvariant() != lookupKey) continue;
                // When the color already matches, nothing is saved and no change notice is sent.
                if (string.Equals(lc.color_hex, newHex, System.StringComparison.OrdinalIgnoreCase)) return;
                lc.color_hex = newHex;
                bm.LegendCharacters.Update(lc);
                bm.SaveDirty();
                StoryRegistry.Instance?.NotifyChanged();
                Debug.Log($"[LegendCharacterScanner] Recolored character '{key}' ({newHex})");
                return;
            }
        }

        /// <summary>Create-flow commit; auto-suffixes a name that is already in use.</summary>
        public static void RegisterNewCharacter(string operatingLang, string typedName, string colorAnswer)
        {
            if (string.IsNullOrWhiteSpace(typedName)) return;
            string name = typedName.Trim();
            if (NameInUse(operatingLang, name, null))
                name = AutoSuffix(operatingLang, name, null);
            Commit(operatingLang, name, ResolveHex(colorAnswer, name), null);
        }

        public static void OpenCreateQuiz() => OpenQuiz(OperatingLang(), "", "", null);

        /// <summary>
        /// Edit quiz — prefilled with the character's current name in the
        /// operating language and current color.
        /// </summary>
        public static void OpenEditQuiz(string legendCharacterId)
        {
            var bm = BankManager.Instance;
            var lc = bm?.LegendCharacters?.Get(legendCharacterId);
            if (lc == null) return;
            // Unlike OperatingLang, there is no fallback to a supported language here. With no
            // selection, "" equals an empty SourceLanguage and source_name is edited.
            string lang = StoryRegistry.Instance?.SelectedLanguage ?? "";
            string sourceLang = StoryRegistry.Instance?.SourceLanguage ?? "";
            string display = string.Equals(lang, sourceLang, System.StringComparison.OrdinalIgnoreCase)
                ? lc.source_name
                : (bm.LegendCharacterTranslations.GetByParent(lc.id)
                    .FirstOrDefault(t => string.Equals(t.language, lang, System.StringComparison.OrdinalIgnoreCase))?.translated_name ?? lc.source_name);
            OpenQuiz(lang, display, lc.color_hex, lc.id);
        }

        private static void OpenQuiz(string operatingLang, string prefillName, string prefillColorHex, string editingId)
        {
            if (QuizRunner.Instance == null)
            {
                Debug.LogWarning("[LegendCharacterScanner] no QuizRunner — bailing");
                return;
            }

            var def = new QuizDefinition
            {
                Title = "CHARACTER",
                AccentColor = Palette.Turn.Standard,
                FillColor = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id = "name",
                        Prompt = "This character's name is",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = prefillName ?? ""
                    },
                    new QuizStep
                    {
                        Id = "name_2",
                        Prompt = "Whoops, we're using that name already.",
                        InputType = QuizInputType.Text,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        Condition = answers => answers.TryGetValue("name", out var n)
                                               && !string.IsNullOrWhiteSpace(n)
                                               && NameInUse(operatingLang, n.Trim(), editingId)
                    },
                    new QuizStep
                    {
                        Id = "color",
                        Prompt = "Their color is",
                        InputType = QuizInputType.Color,
                        DisplayMode = QuizDisplayMode.Accordion,
                        CompactInput = true,
                        DefaultValue = prefillColorHex ?? ""
                    }
                }
            };

            QuizRunner.Instance.Run(def,
                answers =>
                {
                    // A non-blank retry answer overrides the first name.
                    string name = answers.TryGetValue("name_2", out var n2) && !string.IsNullOrWhiteSpace(n2)
                        ? n2.Trim()
                        : (answers.TryGetValue("name", out var n) ? (n ?? "").Trim() : "");
                    if (string.IsNullOrWhiteSpace(name)) return;
                    // Names are checked again at commit, because the retry answer may clash too; a
                    // clash is auto-suffixed rather than refused.
                    if (NameInUse(operatingLang, name, editingId))
                        name = AutoSuffix(operatingLang, name, editingId);
                    string colorAnswer = answers.TryGetValue("color", out var c) ? (c ?? "").Trim() : "";
                    Commit(operatingLang, name, ResolveHex(colorAnswer, name), editingId);
                },
                () => { },
                QuizKind.Character,
                editingId,
                null,
                null,
                null);
        }

        /// <summary>
        /// editingId == null → create new (works in any selected language);
        /// non-null → edit existing. In edit mode, source_name is only written when
        /// operatingLang is the source language — otherwise only a translation row
        /// is updated.
        /// </summary>
        private static void Commit(string operatingLang, string finalName, string colorHex, string editingId)
        {
            var bm = BankManager.Instance;
            if (bm?.LegendCharacters == null) return;
            string sourceLang = StoryRegistry.Instance?.SourceLanguage ?? "";
            bool operatingIsSource = string.Equals(operatingLang, sourceLang, System.StringComparison.OrdinalIgnoreCase);

            LegendCharacterData lc = editingId != null
                ? bm.LegendCharacters.Get(editingId)
                : bm.LegendCharacters.Create();
            if (lc == null) return;

            // New characters always get source_name, even when created in a translation language.
            // source_name then holds a non-source-language name alongside the translation row.
            if (operatingIsSource || editingId == null)
                lc.source_name = finalName;
            // Color is shared across languages, so editing in any language recolors the character
            // everywhere.
            lc.color_hex = colorHex;
            bm.LegendCharacters.Update(lc);

            if (!operatingIsSource)
            {
                var existing = bm.LegendCharacterTranslations.GetByParent(lc.id)
                    .FirstOrDefault(t => string.Equals(t.language, operatingLang, System.StringComparison.OrdinalIgnoreCase));
                // Only the first row for this language is updated; any duplicates are left alone.
                if (existing != null)
                {
                    existing.translated_name = finalName;
                    bm.LegendCharacterTranslations.Update(existing);
                }
                else
                {
                    var tr = bm.LegendCharacterTranslations.CreateForParent(lc.id);
                    tr.language = operatingLang;
                    tr.translated_name = finalName;
                    bm.LegendCharacterTranslations.Update(tr);
                }
            }

            bm.SaveDirty();
            StoryRegistry.Instance?.NotifyChanged();
            Debug.Log($"[LegendCharacterScanner] {(editingId != null ? "Updated" : "Created")} character '{finalName}' ({colorHex})");
        }
    }
}
