using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MiroRo.Core
{
    /// <summary>
    /// Art and stencil file names: <c>name[tag][z1.5]</c>, where the optional tag names a
    /// variation (matched to a Variation Tag's description) and the optional z its depth. Names
    /// are compared loosely (case, spacing, '_' for ' ') because artists type them by hand.
    /// </summary>
    public static class VariationFilename
    {
        private static readonly char[] Illegal = BuildIllegal();

        private static char[] BuildIllegal()
        {
            // Windows' set as well as this machine's, so a name made here also saves there.
            var set = new StringBuilder("\\/:*?\"<>|");
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                if (set.ToString().IndexOf(c) < 0) set.Append(c);
            }
            return set.ToString().ToCharArray();
        }

        /// <summary>The text with every character a file name can't hold removed.</summary>
        public static string StripIllegal(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (Array.IndexOf(Illegal, c) < 0) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A name as a file stem: illegal characters dropped, trimmed, lower case.</summary>
        public static string ToFileName(string name)
        {
            return StripIllegal(name ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The comparison form: file-name form with '_' read as a space and runs of spaces
        /// collapsed, so "Hair_Color" and "hair  color" are one name.
        /// </summary>
        public static string Normalize(string name)
        {
            string s = ToFileName(name).Replace('_', ' ');
            var sb = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c))
                {
                    space = true;
                    continue;
                }
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool Matches(string a, string b)
        {
            // Two blanks are not a match: an unnamed tag must not claim every untagged file.
            string na = Normalize(a);
            return na.Length > 0 && na == Normalize(b);
        }

        /// <summary>
        /// Splits a stem into its base name, tag ("" when none) and depth (0 when none). False
        /// when no base name is left or a bracket is left unpaired.
        /// </summary>
        public static bool TryParse(string stem, out string baseName, out string tag, out double z)
        {
            baseName = "";
            tag = "";
            z = 0;
            if (string.IsNullOrEmpty(stem)) return false;
            string rest = stem.TrimEnd();

            // The depth comes last, so it is peeled off first.
            if (TryTakeBracket(ref rest, out string last) && last.Length > 1
                && (last[0] == 'z' || last[0] == 'Z')
                && double.TryParse(last.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double depth))
            {
                z = depth;
                if (TryTakeBracket(ref rest, out string t)) tag = t.Trim();
            }
            else if (last != null)
            {
                tag = last.Trim();
            }

            baseName = rest.Trim();
            return baseName.Length > 0 && baseName.IndexOf('[') < 0 && baseName.IndexOf(']') < 0;
        }

        /// <summary>Removes a trailing "[...]" from <paramref name="rest"/>; inner is null when there is none.</summary>
        private static bool TryTakeBracket(ref string rest, out string inner)
        {
            inner = null;
            string s = rest.TrimEnd();
            if (!s.EndsWith("]", StringComparison.Ordinal)) return false;
            int open = s.LastIndexOf('[');
            if (open < 0) return false;
            inner = s.Substring(open + 1, s.Length - open - 2);
            if (inner.IndexOf(']') >= 0) { inner = null; return false; }
            rest = s.Substring(0, open);
            return true;
        }
    }
}
