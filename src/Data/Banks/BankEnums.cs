namespace MiroRo.Data.Banks
{
    /// <summary>
    /// The kind of value a global holds; stored by name in globals.csv. Number comes first
    /// because callers read default(GlobalType) as "a number, compared with an operator".
    /// </summary>
    public enum GlobalType
    {
        Number,
        Switch,
        Word,
    }

    /// <summary>
    /// A comparison in a condition; BankEnumHelpers turns it into the theater's "==" form.
    /// </summary>
    public enum ComparisonOperator
    {
        Equals,
        NotEquals,
        GreaterThan,
        LessThan,
        GreaterOrEqual,
        LessOrEqual,
    }

    /// <summary>
    /// What an action operation does to its global. The names are lower case because they are
    /// stored as they are in action_operations.operator, whose default is "set".
    /// </summary>
    public enum OperatorType
    {
        set,
        add,
        subtract,
        multiply,
        divide,
    }
}
