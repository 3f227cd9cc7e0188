using System;
using System.Collections.Generic;
using System.Text;
using MiroRo.Export;

namespace MiroRo.Spell
{
    /// <summary>
    /// Splitting text into the words a spell check looks at, and the small text rules
    /// that go with it.
    ///
    /// A word is a run of letters and apostrophes (<c>char.IsLetter</c>, so non-Latin
    /// scripts count too); apostrophes at either end of a run are not part of the word.
    /// Hyphens split words. Runs shorter than two letters, runs touching a digit and
    /// all-caps runs are not reported.
    /// </summary>
    public static class SpellText
    {
        /// <summary>A letter, or an apostrophe. Hyphens are NOT here - see the class doc.</summary>
        public static bool IsWordChar(char c) => char.IsLetter(c) || c == '\'' || c == '\u2019';

        /// <summary>
        /// The text's words in order, each with the span it occupies, trimmed of
        /// apostrophes at either end.
        /// </summary>
        public static List<Doubt> Words(string text)
        {
            var result = new List<Doubt>();
            if (string.IsNullOrEmpty(text)) return result;

            int i = 0, n = text.Length;
            while (i < n)
            {
                if (!IsWordChar(text[i])) { i++; continue; }
                int start = i;
                while (i < n && IsWordChar(text[i])) i++;
                int end = i;

                // Drop leading and trailing apostrophes.
                while (start < end && !char.IsLetter(text[start])) start++;
                while (end > start && !char.IsLetter(text[end - 1])) end--;

                // Runs left with fewer than two letters after the trim are dropped, so a single
                // letter or a lone apostrophe never becomes a doubt.
                if (end - start < 2) continue;

                // A word touching a digit is part of a code or number, not a word.
                if ((start > 0 && char.IsDigit(text[start - 1])) || (end < n && char.IsDigit(text[end]))) continue;

                // Only the trimmed span is kept, so "'tis'" is reported as "tis" at the position
                // of its first letter.
                string word = text.Substring(start, end - start);
                // All-caps words are taken for acronyms.
                if (IsAllCaps(word)) continue;
                // Start and Length index the original text, which lets callers underline the span
                // or replace it in place.
                result.Add(new Doubt { Start = start, Length = end - start, Word = word, Key = KeyOf(word) });
            }
            return result;
        }

        /// <summary>The ignore key: trimmed, lower-case, straight apostrophes, without a possessive 's.</summary>
        public static string KeyOf(string word)
        {
            string key = (word ?? "").Trim().Replace('\u2019', '\'').ToLowerInvariant();
            // Stripping the possessive makes "Anna's" and "Anna" share one ignore key, so ignoring
            // one ignores both.
            if (HasPossessive(key)) key = key.Substring(0, key.Length - 2);
            return key;
        }

        /// <summary>Whether the word ends in a possessive 's after at least two other characters.</summary>
        public static bool HasPossessive(string word)
        {
            string key = (word ?? "").Replace('\u2019', '\'').ToLowerInvariant();
            // The length check keeps a short word such as "i's" from losing its 's; "bob's" (5
            // characters) passes and gives the key "bob".
            return key.EndsWith("'s") && key.Length > 3;
        }

        /// <summary>
        /// Two or more letters and none lower-case.
        /// </summary>
        public static bool IsAllCaps(string word)
        {
            int letters = 0;
            foreach (char c in word)
            {
                if (!char.IsLetter(c)) continue;
                if (char.IsLower(c)) return false;
                letters++;
            }
            // Requiring two letters means a word with a single capital letter and no lower-case
            // letters is not taken for an acronym.
            return letters >= 2;
        }

        /// <summary>
        /// <paramref name="suggestion"/> capitalised like <paramref name="original"/>'s first
        /// letter, with the original's possessive 's appended when it had one.
        /// </summary>
        public static string MatchCase(string original, string suggestion)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(suggestion)) return suggestion;
            var sb = new StringBuilder(suggestion);
            // Only the first letter is changed, so "Teh" with the suggestion "the" becomes "The",
            // and the suggestion's own capitals are kept.
            if (char.IsUpper(original[0])) sb[0] = char.ToUpperInvariant(sb[0]);
            // The suffix is copied exactly as the original wrote it, including a curly apostrophe,
            // so "Jhon’s" with "John" gives "John’s".
            if (HasPossessive(original)) sb.Append(original.Substring(original.Length - 2));
            return sb.ToString();
        }

        /// <summary>
        /// Replaces every occurrence of <paramref name="word"/> as a whole word, working
        /// from the end so earlier spans keep their positions.
        /// </summary>
        public static string ReplaceWord(string text, string word, string replacement)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word)) return text;
            // Spans come from Words, so a match inside a longer word, an all-caps word or a word
            // next to a digit is never replaced.
            var spans = Words(text);
            var sb = new StringBuilder(text);
            for (int i = spans.Count - 1; i >= 0; i--)
            {
                // The comparison is exact and case-sensitive, so "Teh" and "teh" are replaced
                // separately.
                if (spans[i].Word != word) continue;
                sb.Remove(spans[i].Start, spans[i].Length);
                // A null replacement removes the word and leaves the text around it in place.
                sb.Insert(spans[i].Start, replacement ?? "");
            }
            return sb.ToString();
        }
    }
}
