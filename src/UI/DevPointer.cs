namespace MiroRo.UI
{
    /// <summary>
    /// The developer pointer overlay's switch. While it is armed the overlay owns the pointer
    /// and keys: the map (InputHandler) and the Writers' Room keys stand down.
    /// </summary>
    public static class DevPointer
    {
        /// <summary>Whether the overlay is armed. Nothing in this build arms it.</summary>
        public static bool IsArmed { get; set; }
    }
}
