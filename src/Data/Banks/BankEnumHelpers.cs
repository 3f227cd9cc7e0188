/*
 * Converts ComparisonOperator values to their theater symbols and back, with each direction
 * falling back to equality for anything it doesn't recognise.
 */
namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Theater symbol <-> ComparisonOperator conversions.
    /// </summary>
    public static class BankEnumHelpers
    {
        /// <summary>
        /// Any value outside the six listed, such as a cast integer, is written as "==", so reading
        /// it back yields Equals.
        /// </summary>
        public static string ToTheaterString(this ComparisonOperator op) => op switch
        {
            ComparisonOperator.Equals => "==",
            ComparisonOperator.NotEquals => "!=",
            ComparisonOperator.GreaterThan => ">",
            ComparisonOperator.LessThan => "<",
            ComparisonOperator.GreaterOrEqual => ">=",
            ComparisonOperator.LessOrEqual => "<=",
            _ => "=="
        };

        /// <summary>
        /// Matching is exact on the whole string, so " &gt;=" with a space, or null, falls through
        /// to Equals.
        /// </summary>
        public static ComparisonOperator FromTheaterString(string op) => op switch
        {
            "==" => ComparisonOperator.Equals,
            "!=" => ComparisonOperator.NotEquals,
            ">" => ComparisonOperator.GreaterThan,
            "<" => ComparisonOperator.LessThan,
            ">=" => ComparisonOperator.GreaterOrEqual,
            "<=" => ComparisonOperator.LessOrEqual,
            _ => ComparisonOperator.Equals
        };
    }
}
