using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Data class representing a row in language_bank_vo.csv
    /// Child of LanguageBankData data.
    /// </summary>
    [Serializable]
    public class LanguageBankVoData : ChildData
    {
        /// <summary>
        /// New ids take the form "lbv_N".
        /// </summary>
        public const string IdPrefix = "lbv";

        /// <summary>
        /// This file has no "// CSV:" comment; the column list below sets the order of the columns.
        /// </summary>
        public string voice_id = "";
        public string if_global = "";
        public string @operator = "";
        public string value = "";

        /// <summary>
        /// Whether the VO has evaluation conditions
        /// </summary>
        public bool HasEval => !string.IsNullOrEmpty(if_global);

        /// <summary>
        /// Each of these names has to match a public field or property for the value to be loaded
        /// or saved.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "parent_id", "order",
            "voice_id", "if_global", "operator", "value"
        };
    }
}
