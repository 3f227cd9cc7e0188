namespace MiroRo.Core
{
    /// <summary>The Writer view's faces, each picked by FontConfig.GetWriterFont.</summary>
    public enum WriterFontRole
    {
        Dialogue,
        Narration,
        WrittenIn,
        Title,
        PrePrinted,
        Receipt,
    }
}
