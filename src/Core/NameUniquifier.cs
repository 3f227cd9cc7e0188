/*
 * Finds a name not already taken among the given names, ignoring case, by stripping any trailing "
 * (n)" counter from the candidate and appending the first free counter from 2 upward.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MiroRo.Core
{
    /// <summary>Appends " (2)", " (3)", etc. until the name does not collide.</summary>
    public static class NameUniquifier
    {
        private static readonly Regex SuffixPattern = new Regex(@"^(.+) \((\d+)\)$");

        public static string EnsureUnique(string candidate, IEnumerable<string> existingNames)
        {
            if (string.IsNullOrEmpty(candidate))
                return candidate;
            // Null or empty entries are skipped and matching ignores case, so "Board" collides
            // with an existing "board".
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in existingNames)
            {
                if (!string.IsNullOrEmpty(n))
                    set.Add(n);
            }

            if (!set.Contains(candidate))
                return candidate;

            string stem = candidate;
            // Stripping an existing counter stops counters from stacking: a taken "Board (2)"
            // becomes "Board (3)", not "Board (2) (2)".
            var m = SuffixPattern.Match(candidate);
            if (m.Success)
                stem = m.Groups[1].Value;

            for (int i = 2; i < 1000; i++)
            {
                string next = $"{stem} ({i})";
                if (!set.Contains(next))
                    return next;
            }

            return candidate;
        }
    }
}
