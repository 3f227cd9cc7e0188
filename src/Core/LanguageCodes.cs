/*
 * Maps language codes, English names and native names to one canonical English name per language,
 * and fixes the order in which languages are listed. The static constructor fills a single
 * lowercase-keyed dictionary through Register before any member is used. TryCanonical trims and
 * lowercases its input and looks it up, IsKnown is that lookup without the result, and
 * FilenameForm lowercases a canonical name. Nothing writes to the table after the constructor.
 */
using System.Collections.Generic;

namespace MiroRo.Core
{
    /// <summary>
    /// The languages the editor knows: canonical English names, the aliases
    /// (codes and endonyms) that map to them, and the order they are listed in.
    /// </summary>
    public static class LanguageCodes
    {
        /// <summary>
        /// Keys are lowercased with the invariant culture; values are canonical names. The field
        /// initializer runs before the static constructor body, so the dictionary exists when
        /// Register is first called.
        /// </summary>
        static readonly Dictionary<string, string> _aliasToCanonical = new Dictionary<string, string>();

        /// <summary>
        /// English and Japanese come first, then the rest alphabetically. It names the same 41
        /// languages the static constructor registers, and Loc.Scan lists shipped languages in this
        /// order.
        /// </summary>
        public static readonly string[] DisplayOrder =
        {
            "English", "Japanese", "Arabic", "Bengali", "Burmese", "Chinese", "Czech", "Dutch",
            "Filipino", "French", "German", "Greek", "Gujarati", "Hausa", "Hebrew", "Hindi",
            "Hungarian", "Indonesian", "Italian", "Javanese", "Kannada", "Korean", "Malay",
            "Malayalam", "Marathi", "Persian", "Polish", "Portuguese", "Punjabi", "Romanian",
            "Russian", "Spanish", "Swahili", "Swedish", "Tamil", "Telugu", "Thai", "Turkish",
            "Ukrainian", "Urdu", "Vietnamese"
        };

        static LanguageCodes()
        {
            // Accented and unaccented spellings are both registered (français and francais, for
            // example) because the lookup lowercases but keeps diacritics, so each spelling must
            // match a key exactly.
            Register("Arabic", "ar", "ara", "arabic", "العربية", "عربي");
            Register("Bengali", "bn", "ben", "bengali", "বাংলা");
            Register("Burmese", "my", "mya", "bur", "burmese", "myanmar", "မြန်မာ");
            Register("Chinese", "zh", "zho", "chi", "chinese", "中文", "中國話", "普通话");
            Register("Czech", "cs", "ces", "cze", "czech", "čeština", "cestina");
            Register("Dutch", "nl", "nld", "dut", "dutch", "nederlands");
            Register("English", "en", "eng", "english");
            Register("Filipino", "fil", "tgl", "tl", "filipino", "tagalog");
            Register("French", "fr", "fre", "fra", "french", "français", "francais");
            Register("German", "de", "deu", "ger", "german", "deutsch");
            Register("Greek", "el", "ell", "gre", "greek", "ελληνικά", "ellinika");
            Register("Gujarati", "gu", "guj", "gujarati", "ગુજરાતી");
            Register("Hausa", "ha", "hau", "hausa");
            Register("Hebrew", "he", "heb", "iw", "hebrew", "עברית", "ivrit");
            Register("Hindi", "hi", "hin", "hindi", "हिन्दी", "हिंदी");
            Register("Hungarian", "hu", "hun", "hungarian", "magyar");
            Register("Indonesian", "id", "ind", "indonesian");
            Register("Italian", "it", "ita", "italian", "italiano");
            Register("Japanese", "ja", "jp", "jpn", "japanese", "日本語");
            Register("Javanese", "jv", "jav", "javanese", "basa jawa");
            Register("Kannada", "kn", "kan", "kannada", "ಕನ್ನಡ");
            Register("Korean", "ko", "kor", "korean", "한국어", "조선말");
            Register("Malay", "ms", "msa", "may", "malay");
            Register("Malayalam", "ml", "mal", "malayalam", "മലയാളം");
            Register("Marathi", "mr", "mar", "marathi", "मराठी");
            Register("Persian", "fa", "fas", "per", "persian", "farsi", "فارسی");
            Register("Polish", "pl", "pol", "polish", "polski");
            Register("Portuguese", "pt", "por", "portuguese", "português", "portugues");
            Register("Punjabi", "pa", "pan", "punjabi", "panjabi", "ਪੰਜਾਬੀ");
            Register("Romanian", "ro", "ron", "rum", "romanian", "română", "romana");
            Register("Russian", "ru", "rus", "russian", "русский");
            Register("Spanish", "es", "spa", "spanish", "español", "espanol", "castellano");
            Register("Swahili", "sw", "swa", "swahili", "kiswahili");
            Register("Swedish", "sv", "swe", "swedish", "svenska");
            Register("Tamil", "ta", "tam", "tamil", "தமிழ்");
            Register("Telugu", "te", "tel", "telugu", "తెలుగు");
            Register("Thai", "th", "tha", "thai", "ไทย");
            Register("Turkish", "tr", "tur", "turkish", "türkçe", "turkce");
            Register("Ukrainian", "uk", "ukr", "ukrainian", "українська");
            Register("Urdu", "ur", "urd", "urdu", "اردو");
            Register("Vietnamese", "vi", "vie", "vietnamese", "tiếng việt", "tieng viet");
        }

        static void Register(string canonical, params string[] aliases)
        {
            // The canonical name is registered as its own alias, so "spanish" resolves too. A
            // later registration of the same key overwrites an earlier one.
            _aliasToCanonical[canonical.ToLowerInvariant()] = canonical;
            foreach (string alias in aliases)
            {
                // Null or empty aliases are skipped, so the empty string never becomes a key.
                if (!string.IsNullOrEmpty(alias))
                    _aliasToCanonical[alias.ToLowerInvariant()] = canonical;
            }
        }

        /// <summary>Maps a code, name or endonym (case-insensitive, trimmed) to
        /// its canonical English language name.</summary>
        public static bool TryCanonical(string value, out string canonical)
        {
            // Example: " ES " trims to "es" and resolves to Spanish; "Français" lowercases to
            // "français" and resolves to French. Null, empty or whitespace-only input returns
            // false with canonical null.
            canonical = null;
            if (string.IsNullOrEmpty(value)) return false;
            string key = value.Trim().ToLowerInvariant();
            return _aliasToCanonical.TryGetValue(key, out canonical);
        }

        /// <summary>The canonical name as it appears in file names ("spanish").</summary>
        public static string FilenameForm(string canonical)
        {
            // Does not check that the name is known; null or empty gives an empty string, and
            // "Spanish" gives "spanish".
            return string.IsNullOrEmpty(canonical) ? "" : canonical.ToLowerInvariant();
        }

        public static bool IsKnown(string value)
        {
            return TryCanonical(value, out _);
        }
    }
}
