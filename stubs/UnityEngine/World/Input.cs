// Stand-in for Unity's Input: keyboard, mouse and scroll state that tests and the harness set. Part of the engine stand-in (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Nothing is pressed until a setter says so. Setters change the live state at once, but what
    /// the getters report changes only when <see cref="NewFrame"/> runs at the start of a frame,
    /// as in Unity: a key set between frames reads as Down on the next frame and not after.
    /// Mouse buttons are the keys Mouse0..Mouse6, so GetKey(KeyCode.Mouse0) follows button 0.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _live = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pressedSince = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _releasedSince = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _up = new HashSet<KeyCode>();
        private static Vector3 _liveMouse;
        private static Vector3 _mouse;
        private static Vector2 _pendingScroll;
        private static Vector2 _scroll;
        private static string _pendingText = "";
        private static string _text = "";

        public static Vector3 mousePosition => _mouse;
        public static Vector2 mouseScrollDelta => _scroll;
        public static string inputString => _text;
        public static bool anyKey => _held.Count > 0;

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(MouseKey(button));

        // ---- Test and harness setters (stand-in only) ----

        public static void SetMousePosition(Vector3 position)
        {
            _liveMouse = position;
        }

        public static void SetMouseButton(int button, bool pressed)
        {
            SetKey(MouseKey(button), pressed);
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (key == KeyCode.None) return;
            if (pressed)
            {
                if (_live.Add(key)) _pressedSince.Add(key);
            }
            else if (_live.Remove(key))
            {
                _releasedSince.Add(key);
            }
        }

        /// <summary>Adds to the scroll reported for the next frame only.</summary>
        public static void SetScroll(Vector2 delta)
        {
            _pendingScroll += delta;
        }

        /// <summary>Adds to the characters reported by inputString for the next frame only.</summary>
        public static void SetInputString(string text)
        {
            _pendingText += text ?? "";
        }

        /// <summary>
        /// Called by EngineLoop at the start of each frame: publishes the state set since the last
        /// frame. A press and release both made between two frames give Down and Up on the same
        /// frame, so a quick tap is never lost.
        /// </summary>
        internal static void NewFrame()
        {
            _held = new HashSet<KeyCode>(_live);
            _down = new HashSet<KeyCode>(_pressedSince);
            _up = new HashSet<KeyCode>(_releasedSince);
            _pressedSince.Clear();
            _releasedSince.Clear();
            _mouse = _liveMouse;
            _scroll = _pendingScroll;
            _pendingScroll = Vector2.zero;
            _text = _pendingText;
            _pendingText = "";

            // NewFrame is the one per-frame call this part gets from EngineLoop; finished web
            // requests report back here, on the main thread, as Unity's do.
            Networking.UnityWebRequest.CompleteFinished();
        }

        private static KeyCode MouseKey(int button)
        {
            return button >= 0 && button <= 6 ? KeyCode.Mouse0 + button : KeyCode.None;
        }
    }
}
