using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MiroRo.Export
{
    public static class ExportUtils
    {
        /// <summary>
        /// Sanitize a project name for use as a filename.
        /// Replaces illegal path characters with underscores.
        /// </summary>
        public static string SanitizeFilename(string name)
        {
            // Replace characters illegal in Windows and Unix filenames
            return Regex.Replace(name, @"[/\\:*?""<>|]", "_");
        }

        /// <summary>
        /// Find the next available version number for a project export.
        /// Scans exports/ directory for existing _v#### folders and directory entries.
        /// </summary>
        public static int GetNextVersion(string exportsDir, string sanitizedName)
        {
            int maxVersion = 0;
            // No exports folder means nothing exists yet, so numbering starts at 1.
            if (!Directory.Exists(exportsDir)) return 1;

            string pattern = sanitizedName + "_v";
            var dirs = Directory.GetDirectories(exportsDir);
            foreach (var dir in dirs)
            {
                string dirName = Path.GetFileName(dir);
                // The suffix must parse as a whole integer; "Name_v0003" gives 3, "Name_v3b" is
                // ignored.
                if (dirName.StartsWith(pattern) &&
                    int.TryParse(dirName.Substring(pattern.Length), out int v))
                {
                    maxVersion = Math.Max(maxVersion, v);
                }
            }

            // Also check for .psd files
            var psds = Directory.GetFiles(exportsDir);
            foreach (var psd in psds)
            {
                // Case-insensitive, so ".PSD" files also count toward the version.
                if (Path.GetExtension(psd).ToLowerInvariant() != ".psd") continue;
                string fName = Path.GetFileNameWithoutExtension(psd);
                if (fName.StartsWith(pattern) &&
                    int.TryParse(fName.Substring(pattern.Length), out int v))
                {
                    maxVersion = Math.Max(maxVersion, v);
                }
            }

            return maxVersion + 1;
        }

        /// <summary>
        /// Ensure a directory exists, creating it if necessary.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Truncate text with ellipsis for JSON content preview.
        /// </summary>
        public static string Truncate(string text, int maxLen)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Newlines become spaces and carriage returns are removed, so "a\r\nb" becomes "a b".
            text = text.Replace("\n", " ").Replace("\r", "");
            if (text.Length <= maxLen) return text;
            // The ellipsis is added after maxLen characters, so the result can be up to maxLen + 3
            // long.
            return text.Substring(0, maxLen) + "...";
        }

        /// <summary>
        /// Convert a 0-based index to a letter (A, B, C, ..., Z, AA, AB, ...).
        /// </summary>
        public static string IndexToLetter(int index)
        {
            if (index < 0) return "?";
            string result = "";
            do
            {
                result = (char)('A' + (index % 26)) + result;
                // The minus one makes this bijective base 26: 25 gives "Z", 26 gives "AA", 27
                // gives "AB".
                index = (index / 26) - 1;
            } while (index >= 0);
            return result;
        }
    }
}
