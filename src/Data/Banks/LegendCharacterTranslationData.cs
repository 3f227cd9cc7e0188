using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Data class representing a row in legend_character_translation.csv
    /// Translation for legend character names.
    /// </summary>
    [Serializable]
    public class LegendCharacterTranslationData : ChildData
    {
        /// <summary>
        /// New ids take the form "lct_N".
        /// </summary>
        public const string IdPrefix = "lct";

        // CSV: id,active,parent_id,order,language,translated_name
        public string language = "";
        public string translated_name = "";

        /// <summary>
        /// Any field not listed here is neither loaded nor saved.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "parent_id", "order", "language", "translated_name"
        };
    }
}
