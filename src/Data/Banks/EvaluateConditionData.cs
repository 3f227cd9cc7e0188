using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Data class representing a row in evaluate_condition.csv
    /// Child of EvaluateBank data.
    /// </summary>
    [Serializable]
    public class EvaluateConditionData : ChildData
    {
        /// <summary>
        /// New ids take the form "ec_N".
        /// </summary>
        public const string IdPrefix = "ec";

        // CSV: id,active,parent_id,order,global,operator,value,is_global,key_event
        public bool is_global;
        /// <summary>
        /// Booleans are read back as true only from "true" in any case or from "1"; anything else
        /// counts as false.
        /// </summary>
        public bool key_event;
        public string @global = "";
        public string @operator = "=="; // ==, !=, >, <, >=, <=
        public string value = "";

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "parent_id", "order",
            "global", "operator", "value", "is_global", "key_event"
        };
    }
}
