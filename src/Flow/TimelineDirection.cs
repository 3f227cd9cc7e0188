namespace MiroRo.Flow
{
    /// <summary>
    /// Which way the Illustrator's page strip reads. Stored by name in the chapter settings
    /// (timeline_direction), so the names must not change.
    /// </summary>
    public enum TimelineDirection
    {
        LeftToRight,
        RightToLeft,
        TopToBottom,
        BottomToTop,
    }
}
