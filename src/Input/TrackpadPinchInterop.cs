namespace MiroRo.Input
{
    /// <summary>
    /// Trackpad pinch bridge. In this build no native trackpad plugin is wired: the bridge
    /// reports itself unavailable, no pinch is ever in progress and the pinch delta is zero,
    /// so the scroll wheel zooms the map (see InputHandler.HandleScrollInput).
    /// </summary>
    public static class TrackpadPinchInterop
    {
        /// <summary>Whether the native plugin is present (never in this build).</summary>
        public static bool IsAvailable => false;

        /// <summary>Whether a pinch gesture is in progress (never in this build).</summary>
        public static bool IsPinching() => false;

        /// <summary>The pinch magnification gathered since the last call; always 0 here.</summary>
        public static float ConsumePinchDelta() => 0f;
    }
}
