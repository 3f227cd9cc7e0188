/*
 * Turns typed text into a Color and suggests color names for a prefix. The static constructor
 * fills a case-insensitive table once through BuildMap, which also records the "grey" spellings of
 * every "gray" name in a hidden set. TryParse reads a six-digit hex code, with or without '#',
 * before trying the table by name and then by name with spaces removed. Typeahead reads the same
 * table, leaves out the hidden spellings, and returns title-cased names in two alphabetical
 * groups, multi-word names first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// Named colors for type-ahead. A name or a hex code typed by the user is turned into a color,
    /// and names starting with a prefix are offered as suggestions.
    /// </summary>
    public static class NamedColors
    {
        /// <summary>
        /// Filled only by BuildMap from the static constructor; keys are lowercase display names
        /// plus their space-free and "grey" forms, each pointing to the same color.
        /// </summary>
        private static readonly Dictionary<string, Color> _map;

        /// <summary>Names that are synonyms for a preferred spelling — matchable but not shown as suggestions.</summary>
        private static readonly HashSet<string> _typeaheadHidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Lowercase name → color (case-insensitive).</summary>
        public static IReadOnlyDictionary<string, Color> Map => _map;

        /// <summary>
        /// Field initializers run before this body, so _typeaheadHidden already exists when
        /// BuildMap adds to it.
        /// </summary>
        static NamedColors()
        {
            _map = BuildMap();
        }

        public static bool TryParse(string input, out Color color)
        {
            // Assigned first because an out parameter must be set before the early return for null
            // or empty input.
            color = Color.white;
            if (string.IsNullOrEmpty(input)) return false;
            string s = input.Trim();
            string hex = s.StartsWith("#") ? s.Substring(1) : s;
            // The hex check runs before any name lookup, so a six-character string of hex digits
            // is always read as a code; "#F13A2C" gives r = 0xF1 = 241, stored as 241/255.
            if (hex.Length == 6 && IsHex(hex))
            {
                int r = HexByte(hex, 0), g = HexByte(hex, 2), b = HexByte(hex, 4);
                color = new Color(r / 255f, g / 255f, b / 255f, 1f);
                return true;
            }

            string key = s.ToLowerInvariant();
            if (_map.TryGetValue(key, out color)) return true;
            // Retrying with every space removed lets input such as "slate  gray" match the stored
            // "slategray" key.
            string keyNoSpace = key.Replace(" ", "");
            if (_map.TryGetValue(keyNoSpace, out color)) return true;
            return false;
        }

        /// <summary>Names starting with the prefix, multi-word names ranked before single-word.</summary>
        public static List<(string name, Color color)> Typeahead(string prefix, int max)
        {
            var results = new List<(string, Color)>();
            // A blank prefix or a non-positive max yields an empty list rather than every name.
            if (string.IsNullOrWhiteSpace(prefix) || max <= 0) return results;
            string p = prefix.Trim().ToLowerInvariant();
            var shown = new HashSet<string>();
            // Each group is sorted alphabetically on the lowercase key; space-free keys such as
            // "skyblue" hold no space and so fall into the second group. Hidden grey spellings are
            // skipped here but are still accepted by TryParse.
            foreach (var k in _map.Keys.Where(k => k.Contains(' ') && k.StartsWith(p) && !_typeaheadHidden.Contains(k)).OrderBy(k => k))
            {
                string display = TitleCase(k);
                if (!shown.Add(display)) continue;
                results.Add((display, _map[k]));
                // Returning here, rather than breaking, skips the single-word pass once max is
                // reached in the multi-word pass.
                if (results.Count >= max) return results;
            }

            foreach (var k in _map.Keys.Where(k => !k.Contains(' ') && k.StartsWith(p) && !_typeaheadHidden.Contains(k)).OrderBy(k => k))
            {
                string display = TitleCase(k);
                if (!shown.Add(display)) continue;
                results.Add((display, _map[k]));
                if (results.Count >= max) break;
            }
            return results;
        }

        /// <summary>
        /// Capitalizes the first letter of each space-separated word and leaves the rest unchanged,
        /// so "robin egg blue" becomes "Robin Egg Blue"; empty pieces from doubled spaces are kept.
        /// </summary>
        private static string TitleCase(string s)
        {
            var a = s.Split(' ');
            for (int i = 0; i < a.Length; i++)
                if (a[i].Length > 0) a[i] = char.ToUpperInvariant(a[i][0]) + a[i].Substring(1);
            return string.Join(" ", a);
        }

        private static bool IsHex(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Combines two hex digits into one byte: "F1" gives (15 &lt;&lt; 4) | 1 = 241.
        /// </summary>
        private static int HexByte(string s, int offset)
        {
            return (HexVal(s[offset]) << 4) | HexVal(s[offset + 1]);
        }

        /// <summary>
        /// Only called on characters IsHex accepted, so anything that is not a digit or lowercase
        /// a–f is treated as uppercase A–F; 'C' gives 12.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return c - 'A' + 10;
        }

        /// <summary>
        /// Keys are written through the indexer, so a later entry with the same key replaces an
        /// earlier one instead of throwing.
        /// </summary>
        private static Dictionary<string, Color> BuildMap()
        {
            var m = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

            void Add(string display, string hex)
            {
                ColorUtility.TryParseHtmlString("#" + hex, out var col);
                string key = display.ToLowerInvariant();
                m[key] = col;
                string noSpace = key.Replace(" ", "");
                if (noSpace != key) m[noSpace] = col;
                // For "Slate Gray" this stores "slate gray", "slategray", and the hidden "slate
                // grey" and "slategrey"; for "Gray" the grey form has no space, so only "grey" is
                // added and hidden.
                if (key.Contains("gray"))
                {
                    string asGrey = key.Replace("gray", "grey");
                    m[asGrey] = col;
                    _typeaheadHidden.Add(asGrey);
                    string asGreyNoSpace = asGrey.Replace(" ", "");
                    if (asGreyNoSpace != asGrey)
                    {
                        m[asGreyNoSpace] = col;
                        _typeaheadHidden.Add(asGreyNoSpace);
                    }
                }
            }

            // Entries are grouped by hue for reading only; suggestion order comes from the sorting
            // in Typeahead.
            Add("White", "FDFBF6"); Add("Ivory", "FAF6E6"); Add("Cream", "F9F3D0"); Add("Beige", "F0EAD2");
            Add("Tan", "D5B78E"); Add("Khaki", "E8DE8F"); Add("Silver", "C6C4BE"); Add("Light Gray", "D6D2CC");
            Add("Gray", "87827C"); Add("Slate Gray", "6F7D8C"); Add("Dark Gray", "55514B"); Add("Charcoal", "3A4148");
            Add("Black", "1A1613");

            Add("Red", "F13A2C"); Add("Scarlet", "FC2847"); Add("Crimson", "D71F3D"); Add("Ruby", "D31C5C");
            Add("Tomato", "F26146"); Add("Brick Red", "CB4154"); Add("Dark Red", "7E1B15"); Add("Maroon", "6E2020");
            Add("Burgundy", "6D1F35"); Add("Rust", "A94B1D"); Add("Chestnut", "BC5D58"); Add("Mahogany", "8C4A3C");
            Add("Salmon", "F28B7D"); Add("Coral", "F58A5E");

            Add("Pink", "F5AEBB"); Add("Light Pink", "FAD1D9"); Add("Blush", "F4B6C2"); Add("Bubblegum", "F48FB1");
            Add("Cotton Candy", "FFBCD9"); Add("Flamingo", "F0709E"); Add("Hot Pink", "F55FA8"); Add("Rose", "EA5287");
            Add("Strawberry", "FC5A8D"); Add("Watermelon", "FC6C85"); Add("Magenta", "D6219C"); Add("Fuchsia", "F04ED4");
            Add("Neon Pink", "FF1FDE"); Add("Mulberry", "C54B8C"); Add("Mauve", "C9A0BE");

            Add("Orange", "F5921E"); Add("Dark Orange", "E67E12"); Add("Burnt Orange", "C75B24"); Add("Tangerine", "F28921");
            Add("Mango", "FF8243"); Add("Peach", "F8C4A8"); Add("Apricot", "F8D49B"); Add("Amber", "F0A81E");
            Add("Copper", "C77B4F"); Add("Bronze", "B57A35"); Add("Sienna", "A0522D"); Add("Burnt Sienna", "EA7E5D");

            Add("Yellow", "F8E13A"); Add("Lemon", "F7EB5A"); Add("Canary", "F8F2A0"); Add("Dandelion", "FDDB6D");
            Add("Gold", "E9BE2C"); Add("Goldenrod", "DAA520"); Add("Mustard", "D9B23A");

            Add("Green", "1F7A33"); Add("Dark Green", "14532B"); Add("Forest Green", "2A7A35"); Add("Light Green", "9FE0A0");
            Add("Lime", "4FE234"); Add("Lime Green", "44C244"); Add("Neon Green", "3BF52B"); Add("Chartreuse", "A9DC2F");
            Add("Spring Green", "3BE68C"); Add("Emerald", "3BB873"); Add("Jade", "22A06E"); Add("Shamrock", "45CEA2");
            Add("Sea Green", "2F8A5C"); Add("Pine Green", "1F7A66"); Add("Fern", "71BC78"); Add("Mint", "9FE2BF");
            Add("Sage", "A3B98A"); Add("Olive", "7A7434");

            Add("Blue", "2B49E8"); Add("Dark Blue", "1B2378"); Add("Navy", "121C5B"); Add("Midnight Blue", "1D2260");
            Add("Royal Blue", "3E63D9"); Add("Cobalt", "1A52B0"); Add("Sapphire", "1E4FA8"); Add("Denim", "2B6CC4");
            Add("Steel Blue", "4A7FA8"); Add("Cornflower Blue", "6B93E3"); Add("Cerulean", "1DACD6"); Add("Azure", "2E8BC7");
            Add("Sky Blue", "84C3E8"); Add("Light Blue", "B4D9E8"); Add("Baby Blue", "A9D7F2"); Add("Powder Blue", "B8DDE4");
            Add("Robin Egg Blue", "1FCECB"); Add("Cyan", "29CFE0"); Add("Aqua", "3EDBC6"); Add("Turquoise", "3FD5C5");
            Add("Aquamarine", "8AEFCF"); Add("Electric Blue", "4FE3F7"); Add("Teal", "1B7F7A"); Add("Periwinkle", "C5D0E6");
            Add("Blue Gray", "6E8FB3");

            Add("Purple", "6E2E85"); Add("Dark Purple", "46246B"); Add("Light Purple", "C7B7E6"); Add("Royal Purple", "7851A9");
            Add("Indigo", "3F2378"); Add("Violet", "C77BD9"); Add("Lavender", "B49BD9"); Add("Lilac", "C8A2C8");
            Add("Wisteria", "9D8EDB"); Add("Amethyst", "9966CC"); Add("Orchid", "D470CC"); Add("Plum", "9C5296"); Add("Eggplant", "614051");

            Add("Brown", "7C4A2D"); Add("Dark Brown", "54382A"); Add("Light Brown", "AC7A52"); Add("Chocolate", "6E4228");
            Add("Coffee", "6F4E37");

            return m;
        }
    }
}
