using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Data class representing a row in choice_option.csv
    /// Child of ChoiceBank data. One option = one choice button.
    /// </summary>
    [Serializable]
    public class ChoiceOptionData : ChildData
    {
        /// <summary>
        /// New ids take the form "co_N".
        /// </summary>
        public const string IdPrefix = "co";

        // CSV: id,active,parent_id,order,text_id
        public string text_id = "";

        /// <summary>
        /// Names must match the fields for reflection; text_id is read back as an empty string when
        /// the cell is empty.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "parent_id", "order", "text_id"
        };
    }
}
