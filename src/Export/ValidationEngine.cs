namespace MiroRo.Export
{
    /// <summary>
    /// Checks run on the story before an export. This piece holds the chapter-membership rule the
    /// data layer shares with the exporter; the checks themselves live in the other piece.
    /// </summary>
    public static partial class ValidationEngine
    {
        /// <summary>
        /// A row belongs to a chapter when it names that chapter, or when it names none and the
        /// chapter is the first one: a blank chapter means the first chapter.
        /// </summary>
        public static bool BelongsToChapter(string rowChapter, string chapterId, string firstChapterId)
        {
            if ((rowChapter ?? "") == (chapterId ?? "")) return true;
            return string.IsNullOrEmpty(rowChapter) && chapterId == firstChapterId;
        }
    }
}
