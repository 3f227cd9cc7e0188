using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Data class representing a row in choice_gate_condition.csv
    /// Child of ChoiceBank data.
    /// </summary>
    [Serializable]
    public class ChoiceGateConditionData : ChildData
    {
        /// <summary>
        /// New ids take the form "cgc_N".
        /// </summary>
        public const string IdPrefix = "cgc";

        // CSV: id,active,parent_id,order,global,operator,value,is_global
        public bool is_global;
        public string @global = "";
        public string @operator = "=="; // ==, !=, >, <, >=, <=
        public string value = "";

        /// <summary>
        /// Same columns as EvaluateConditionData but without key_event; names have to stay in step
        /// with the fields.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "parent_id", "order",
            "global", "operator", "value", "is_global"
        };
    }
}
