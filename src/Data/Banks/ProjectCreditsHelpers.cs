using System;
using System.Globalization;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Helpers for the project-credits feature. Pure functions, no Unity surface
    /// — safe to call from any editor context or from a unit test harness.
    /// </summary>
    public static class ProjectCreditsHelpers
    {
        /// <summary>
        /// Format "MMMM dth, yyyy" — e.g. "July 4th, 2026". The day suffix
        /// (st/nd/rd/th) is computed; the month is spelled in full; the year
        /// is four digits. `localNow` should be in the user's local time so
        /// the date stamps a release the way they would describe it.
        /// </summary>
        public static string FormatReleaseDate(DateTime localNow)
        {
            int day = localNow.Day;
            string suffix = OrdinalSuffix(day);
            // Invariant culture keeps English month names whatever the machine's culture is.
            string monthName = localNow.ToString("MMMM", CultureInfo.InvariantCulture);
            return $"{monthName} {day}{suffix}, {localNow.Year}";
        }

        private static string OrdinalSuffix(int day)
        {
            int hundredsRem = day % 100;
            // 11, 12 and 13 take "th" despite their last digit: 11th, 12th and 13th, but 21st,
            // 22nd and 23rd.
            if (hundredsRem >= 11 && hundredsRem <= 13) return "th";
            return (day % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        }
    }
}
