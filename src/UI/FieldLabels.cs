using System.Collections.Generic;

namespace MiroRo.UI
{
    /// <summary>
    /// How the Deets panel treats each bank column: which it hides, which it shows read-only,
    /// which hold ids of values, sounds or texts (shown through their names), which take one of a
    /// few values, and the words shown for a column and for a comparison.
    /// </summary>
    public static class FieldLabels
    {
        /// <summary>
        /// Not shown as fields: the id has its own read-only row, "active" and the child
        /// bookkeeping are the banks' business, and a choice case's gate has its own section.
        /// </summary>
        public static readonly HashSet<string> SkipFields = new HashSet<string>
        {
            "id", "active", "chapter", "parent_id", "order",
            "gate_global", "gate_operator", "gate_value", "gate_is_global", "gate_key_event",
        };

        public static readonly HashSet<string> ReadOnlyFields = new HashSet<string>
        {
            "id", "chapter", "parent_id", "order", "variation_ids",
        };

        /// <summary>Columns holding a tracked value's id (picked in the Logic manager).</summary>
        public static readonly HashSet<string> VariableRefFields = new HashSet<string>
        {
            "global", "mod",
        };

        /// <summary>Columns holding a sound's id (picked in the Listen manager).</summary>
        public static readonly HashSet<string> AudioRefFields = new HashSet<string>
        {
            "audio_id",
        };

        /// <summary>Columns holding a language-bank id; the Text section shows their words instead.</summary>
        public static readonly HashSet<string> TextRefFields = new HashSet<string>
        {
            "text_id", "prompt_text_id",
        };

        /// <summary>Columns kept as text that take one of these values (as the banks store them).</summary>
        public static readonly Dictionary<string, string[]> EnumLikeFields = new Dictionary<string, string[]>
        {
            { "operator", new[] { "==", "!=", ">", "<", ">=", "<=" } },
            { "mod_operator", new[] { "+", "-", "*", "/" } },
            { "match", new[] { "all", "any" } },
            { "bubble_type", new[] { "normal", "thought" } },
            { "animation", new[] { "ltr", "rtl", "ttb", "btt", "center" } },
        };

        /// <summary>The words for each comparison, as the quizzes say them. Each is distinct, so the popup's pick maps back.</summary>
        public static readonly Dictionary<string, string> OperatorDisplayNames = new Dictionary<string, string>
        {
            { "==", "is equal to" },
            { "!=", "is not equal to" },
            { ">", "is greater than" },
            { "<", "is less than" },
            { ">=", "is at least" },
            { "<=", "is at most" },
        };

        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            { "global", "value" },
            { "mod", "modified by" },
            { "mod_operator", "modifier" },
            { "audio_id", "sound" },
            { "is_else", "otherwise" },
            { "is_skip", "skip ahead" },
            { "no_bubble", "no bubble" },
            { "bubble_type", "bubble" },
            { "z_index", "layer" },
            { "timing_override", "own timing" },
            { "fade_in", "fade in (s)" },
            { "fade_out", "fade out (s)" },
            { "is_global", "compare to a value" },
            { "key_event", "key event" },
        };

        /// <summary>
        /// The shown label for a column name; other names come back with spaces for underscores.
        /// Already-shown labels pass through unchanged, since a field labels what it is handed.
        /// </summary>
        public static string GetLabel(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName)) return "";
            return Labels.TryGetValue(fieldName, out string label) ? label : fieldName.Replace('_', ' ');
        }
    }
}
