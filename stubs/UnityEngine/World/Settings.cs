// Stand-in for Unity's SystemInfo, QualitySettings and Rendering.OnDemandRendering: plain values. Part of the engine stand-in (see README).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>The OS description and word size, the shape of Unity's string on Linux.</summary>
        public static string operatingSystem =>
            RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : " 32bit");
    }

    /// <summary>Held only: nothing is drawn, so vsync and anti-aliasing change nothing.</summary>
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Held only: the frame loop still runs every frame; nothing is drawn either way.</summary>
    public static class OnDemandRendering
    {
        private static int _interval = 1;

        public static int renderFrameInterval
        {
            get => _interval;
            set => _interval = Math.Max(1, value);
        }
    }
}
