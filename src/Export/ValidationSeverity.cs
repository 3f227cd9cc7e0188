namespace MiroRo.Export
{
    /// <summary>How much a validation finding matters: an Error stops the export, a Warning is only reported.</summary>
    public enum ValidationSeverity
    {
        Error,
        Warning,
    }
}
