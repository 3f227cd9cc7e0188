using System;
using System.IO;

namespace MiroRo.Core
{
    /// <summary>
    /// Path guards for names that come from outside the program (zip entries, audio names,
    /// chapter ids): a joined path must stay inside its folder, and a path handed to a command
    /// line must survive quoting.
    /// </summary>
    public static class SafePath
    {
        /// <summary>
        /// The full path of <paramref name="relative"/> joined under <paramref name="root"/>, or
        /// null when it would land outside root ("../x", an absolute path) or either is empty.
        /// </summary>
        public static string Under(string root, string relative)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(relative)) return null;
            try
            {
                string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Path.Combine keeps an absolute second part as it is, which the prefix test
                // below then refuses.
                string full = Path.GetFullPath(Path.Combine(rootFull, relative));
                // Compared with the separator appended, so "/a/bc" is not taken as inside "/a/b".
                StringComparison cmp = Path.DirectorySeparatorChar == '\\'
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, cmp)) return null;
                return full;
            }
            catch (Exception)
            {
                // Illegal characters and the like: not a place we write to.
                return null;
            }
        }

        /// <summary>
        /// The path in double quotes for a process argument, or null when it holds a double
        /// quote itself (which no quoting keeps in one argument).
        /// </summary>
        public static string QuoteArg(string path)
        {
            if (path == null || path.IndexOf('"') >= 0) return null;
            return "\"" + path + "\"";
        }
    }
}
