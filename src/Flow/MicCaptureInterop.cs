using UnityEngine;

namespace MiroRo.Flow
{
    /// <summary>
    /// Microphone capture bridge. In this build no native capture is wired: the bridge
    /// reports itself unavailable and every query returns an empty or zero result.
    /// </summary>
    public static class MicCaptureInterop
    {
        /// <summary>
        /// Never set true anywhere, so IsAvailable always returns false.
        /// </summary>
        private static bool s_available;

        private static bool s_initialized;

        /// <summary>Whether native capture is available (never in this build).</summary>
        public static bool IsAvailable
        {
            get
            {
                Init();
                return s_available;
            }
        }

        /// <summary>
        /// Runs at subsystem registration so the statics are reset even when domain reload is off
        /// in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void OnDomainLoad()
        {
            s_initialized = false;
            s_available = false;
            Init();
        }

        private static void Init()
        {
            // Init only sets the flag; no device probing happens.
            if (s_initialized)
            {
                return;
            }

            s_initialized = true;
        }

        /// <summary>Names of the capture devices (none in this build).</summary>
        public static string[] Devices() { Init(); return new string[0]; }

        /// <summary>
        /// An empty name rather than null, to match the empty device list.
        /// </summary>
        public static string DefaultDeviceName() { Init(); return ""; }

        /// <summary>Starts capture; returns 0.</summary>
        public static int Start(string deviceOrEmpty, int ringSeconds)
        {
            Init();
            // Returns 0 and starts nothing; callers must check IsAvailable or IsRunning rather
            // than rely on this value.
            return 0;
        }

        /// <summary>Absolute write position of the capture ring.</summary>
        public static long Position
        {
            get
            {
                // The stubs report zero rate and ring size, so any division by Rate or RingFrames
                // must be guarded by the caller.
                return 0L;
            }
        }

        /// <summary>Capture rate.</summary>
        public static int Rate { get { return 0; } }

        /// <summary>Ring capacity in frames.</summary>
        public static int RingFrames { get { return 0; } }

        /// <summary>Whether the capture session is running.</summary>
        public static bool IsRunning { get { return false; } }

        /// <summary>Whether the audio configuration changed since the last check.</summary>
        public static bool ConfigChanged { get { return false; } }

        /// <summary>
        /// Copies up to <paramref name="count"/> frames at or before <paramref name="fromAbs"/>
        /// into <paramref name="dst"/>; returns the number of samples written.
        /// </summary>
        public static int Read(float[] dst, long fromAbs, int count)
        {
            // Never writes into dst, so callers read zero samples and must not assume the buffer
            // was filled.
            return 0;
        }

        /// <summary>
        /// Nothing to stop, so this is safe to call at any time.
        /// </summary>
        public static void Stop()
        {
        }
    }

    /// <summary>
    /// Microphone permission bridge. In this build no native permission handling is
    /// wired: the bridge reports itself unavailable and the status is Unknown.
    /// </summary>
    public static class MicPermissionInterop
    {
        /// <summary>Microphone authorization status.</summary>
        public enum Status
        {
            Unknown,
            NotDetermined,
            Restricted,
            Denied,
            Authorized,
        }

        /// <summary>
        /// Never set true, so CanRequest is also always false.
        /// </summary>
        private static bool s_available;

        private static bool s_initialized;

        /// <summary>Whether the native permission bridge is available.</summary>
        public static bool IsAvailable
        {
            get
            {
                Init();
                return s_available;
            }
        }

        /// <summary>Whether a permission request can be made at all.</summary>
        public static bool CanRequest
        {
            get
            {
                return IsAvailable;
            }
        }

        /// <summary>The current authorization status.</summary>
        public static Status Current
        {
            get
            {
                Init();
                // Always Unknown, never NotDetermined, so callers cannot tell a request is
                // pending.
                return Status.Unknown;
            }
        }

        /// <summary>
        /// Resets the statics on each play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void OnDomainLoad()
        {
            s_initialized = false;
            s_available = false;
            Init();
        }

        private static void Init()
        {
            if (s_initialized)
            {
                return;
            }

            s_initialized = true;
        }

        /// <summary>Requests microphone permission.</summary>
        public static void Request()
        {
            // Does nothing beyond Init; the status stays Unknown afterwards.
            Init();
        }

        /// <summary>Opens this app's microphone privacy settings.</summary>
        public static void OpenSettings()
        {
            Init();
        }
    }
}
