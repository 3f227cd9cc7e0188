namespace MiroRo.Data
{
    /// <summary>
    /// The kind of a story element. The names are written to element_positions.csv (type) and
    /// parsed back by name (DriveHarness too), so renaming one orphans every saved row of it.
    /// </summary>
    public enum ElementType
    {
        Frame,
        Dialogue,
        Sound,
        Action,
        Description,
        Choice,
        Evaluate,
        Risk,
        ChoiceCase,
        EvaluateCase,
        RiskCase,
        Homecoming,
        Beginning,
        Turn,
        EndOfChapter,
    }
}
