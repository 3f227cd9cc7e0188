using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Data class representing a row in choice_gate_action.csv
    /// Child of ActionBank data.
    /// </summary>
    [Serializable]
    public class ActionOperationData : ChildData
    {
        /// <summary>
        /// New ids take the form "ao_N" (see CSVBank.GenerateId).
        /// </summary>
        public const string IdPrefix = "ao";

        // CSV: id,active,parent_id,order,operator,value,is_global
        public bool is_global;
        /// <summary>
        /// Only the values listed in this comment are named; the field holds any string read from
        /// the CSV.
        /// </summary>
        public string @operator = "set"; // set/add/subtract/multiply/divide
        public string value = "";

        /// <summary>
        /// Column names have to match field names exactly, because CSVBank reads and writes them by
        /// reflection; the order here sets the column order in the file.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "parent_id", "order",
            "operator", "value", "is_global"
        };
    }
}
