namespace MiroRo.Flow
{
    /// <summary>How a sheet is left: by a turn to another sheet, by the chapter's ending, or by
    /// carrying on below on the same sheet (a fork case with no turn of its own).</summary>
    public enum SheetExitKind
    {
        Turn,
        Ending,
        ContinueBelow,
    }
}
