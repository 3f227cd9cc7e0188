// Stand-in for Unity's GUI and GUIUtility: immediate-mode controls that draw nothing but answer clicks and typing. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public static class GUIUtility
    {
        /// <summary>Kept in memory only; the stand-in never touches the desktop clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";

        // The text field that takes typing (0 = none), as in Unity.
        internal static int keyboardControl;

        private static int s_nextId;

        internal static int NextControlId() => ++s_nextId;
        internal static void ResetControlIds() => s_nextId = 0;
    }

    /// <summary>
    /// EngineLoop calls <see cref="BeginFrame"/> once a frame, then every OnGUI once per pass while
    /// <see cref="NextPass"/> returns true. Like Unity, a frame is several passes: for each input
    /// event of the frame (mouse press, release, key, wheel) and finally Repaint, a Layout pass and
    /// then the event itself.
    /// </summary>
    public static class GUI
    {
        private struct Clip
        {
            public Rect area;      // visible region, GUI space before the matrix
            public Vector2 offset; // origin of the local coordinates in that space
        }

        private static readonly List<Clip> s_clips = new List<Clip>();
        private static readonly List<Event> s_passes = new List<Event>();
        private static int s_passIndex;
        private static Vector2 s_mouseDownAt = new Vector2(-1f, -1f);
        private static bool s_released;
        private static string s_nextControlName;
        private static string s_focusRequest;
        private static GUISkin s_skin;
        private static KeyCode[] s_keys;

        public static GUISkin skin => s_skin ??= new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Nothing is rendered: labels and textures only take part through their rects.
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position);

        /// <summary>Names the next control, so FocusControl can find it.</summary>
        public static void SetNextControlName(string name) => s_nextControlName = name;

        /// <summary>Gives keyboard focus to the named control the next time it is drawn.</summary>
        public static void FocusControl(string name) => s_focusRequest = name;

        internal static void BeginFrame()
        {
            EndPass();
            var inputs = ReadInputEvents();
            s_passes.Clear();
            inputs.Add(new Event(EventType.Repaint));
            foreach (Event e in inputs)
            {
                s_passes.Add(new Event(EventType.Layout));
                s_passes.Add(e);
            }
            s_passIndex = 0;
            StartPass();
        }

        /// <summary>Moves to the frame's next pass; false when the frame has no more.</summary>
        internal static bool NextPass()
        {
            EndPass();
            if (++s_passIndex >= s_passes.Count) return false;
            StartPass();
            return true;
        }

        /// <summary>Called by EngineLoop.Reset: forgets focus, presses and cached layouts between tests.</summary>
        internal static void ResetStatics()
        {
            EndPass();
            s_passes.Clear();
            s_passIndex = 0;
            s_mouseDownAt = new Vector2(-1f, -1f);
            s_released = false;
            s_nextControlName = null;
            s_focusRequest = null;
            GUIUtility.keyboardControl = 0;
            GUIUtility.systemCopyBuffer = "";
            GUILayoutUtility.ResetStatics();
            Event.SetCurrent(new Event(EventType.Repaint));
        }

        private static List<Event> ReadInputEvents()
        {
            var events = new List<Event>();
            // A press is forgotten once released, so a later stray release can't click.
            if (s_released) s_mouseDownAt = new Vector2(-1f, -1f);
            s_released = Input.GetMouseButtonUp(0);
            Vector3 raw = Input.mousePosition;
            // IMGUI's y axis points down.
            var mouse = new Vector2(raw.x, Screen.height - raw.y);
            for (int b = 0; b < 3; b++)
            {
                if (!Input.GetMouseButtonDown(b)) continue;
                events.Add(new Event(EventType.MouseDown) { mousePosition = mouse, button = b });
                if (b == 0) s_mouseDownAt = mouse;
            }
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonUp(b))
                    events.Add(new Event(EventType.MouseUp) { mousePosition = mouse, button = b });
            }
            KeyCode key = KeyCode.None;
            foreach (KeyCode k in Keys())
            {
                if (!Input.GetKeyDown(k)) continue;
                key = k;
                break;
            }
            string typed = Input.inputString ?? "";
            if (key != KeyCode.None || typed.Length > 0)
                events.Add(new Event(EventType.KeyDown) { keyCode = key, typed = typed, mousePosition = mouse });
            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll.x != 0f || scroll.y != 0f)
            {
                // Unity's wheel delta points down and counts about three lines per notch.
                events.Add(new Event(EventType.ScrollWheel)
                {
                    mousePosition = mouse,
                    delta = new Vector2(-scroll.x * 3f, -scroll.y * 3f),
                });
            }
            return events;
        }

        // Keyboard keys only: mouse buttons and joysticks share KeyCode but are not key events.
        private static KeyCode[] Keys()
        {
            if (s_keys != null) return s_keys;
            var keys = new List<KeyCode>();
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k != KeyCode.None && k < KeyCode.Mouse0) keys.Add(k);
            }
            return s_keys = keys.ToArray();
        }

        private static void StartPass()
        {
            Event.SetCurrent(s_passes[s_passIndex]);
            GUIUtility.ResetControlIds();
            s_clips.Clear();
            s_nextControlName = null;
            // Unity starts every OnGUI with a fresh matrix, colour and enabled state.
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
        }

        private static void EndPass()
        {
            GUILayoutUtility.EndPass();
            s_clips.Clear();
        }

        // ---- coordinates -------------------------------------------------------------------

        /// <summary>Enters a clipped region at <paramref name="localRect"/>; its contents are drawn shifted by -scroll.</summary>
        internal static void PushClip(Rect localRect, Vector2 scroll)
        {
            Vector2 origin = Offset;
            var area = new Rect(localRect.x + origin.x, localRect.y + origin.y, localRect.width, localRect.height);
            if (s_clips.Count > 0)
            {
                Rect outer = s_clips[s_clips.Count - 1].area;
                area = Rect.MinMaxRect(Math.Max(area.xMin, outer.xMin), Math.Max(area.yMin, outer.yMin),
                    Math.Min(area.xMax, outer.xMax), Math.Min(area.yMax, outer.yMax));
            }
            s_clips.Add(new Clip { area = area, offset = origin + localRect.position - scroll });
        }

        internal static void PopClip()
        {
            if (s_clips.Count > 0) s_clips.RemoveAt(s_clips.Count - 1);
        }

        private static Vector2 Offset => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].offset : Vector2.zero;

        /// <summary>True when a top-down screen point falls in the local rect and inside the open clips.</summary>
        internal static bool Hit(Rect localRect, Vector2 screenPoint)
        {
            // GUI.matrix is taken as scale plus translation, which is all src sets.
            Matrix4x4 m = matrix;
            if (m.m00 == 0f || m.m11 == 0f) return false;
            var gui = new Vector2((screenPoint.x - m.m03) / m.m00, (screenPoint.y - m.m13) / m.m11);
            if (s_clips.Count > 0 && !s_clips[s_clips.Count - 1].area.Contains(gui)) return false;
            return localRect.Contains(gui - Offset);
        }

        /// <summary>Size of the screen in GUI units under the current matrix.</summary>
        internal static Vector2 ScreenSize()
        {
            Matrix4x4 m = matrix;
            return new Vector2(Screen.width / (m.m00 == 0f ? 1f : m.m00), Screen.height / (m.m11 == 0f ? 1f : m.m11));
        }

        // ---- controls ----------------------------------------------------------------------

        /// <summary>True on the pass handling a left release inside the rect, when the press was inside it too.</summary>
        internal static bool DoButton(Rect position)
        {
            GUIUtility.NextControlId();
            s_nextControlName = null;
            Event e = Event.current;
            if (!enabled || e.button != 0) return false;
            if (e.type == EventType.MouseDown && Hit(position, e.mousePosition))
            {
                e.Use();
                return false;
            }
            if (e.type == EventType.MouseUp && Hit(position, e.mousePosition) && Hit(position, s_mouseDownAt))
            {
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>Single-line field: focused by a click or FocusControl, then takes the typed characters.</summary>
        internal static string DoTextField(Rect position, string text, int maxLength)
        {
            int id = GUIUtility.NextControlId();
            string name = s_nextControlName;
            s_nextControlName = null;
            text ??= "";
            if (name != null && name == s_focusRequest)
            {
                GUIUtility.keyboardControl = id;
                s_focusRequest = null;
            }
            Event e = Event.current;
            if (!enabled) return text;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (Hit(position, e.mousePosition))
                {
                    GUIUtility.keyboardControl = id;
                    e.Use();
                }
                else if (GUIUtility.keyboardControl == id)
                {
                    GUIUtility.keyboardControl = 0;
                }
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                var sb = new StringBuilder(text);
                bool edited = false;
                foreach (char c in e.typed)
                {
                    if (c == '\b')
                    {
                        edited = true;
                        if (sb.Length > 0) sb.Length--;
                    }
                    else if (!char.IsControl(c))
                    {
                        edited = true;
                        if (maxLength <= 0 || sb.Length < maxLength) sb.Append(c);
                    }
                }
                if (e.keyCode == KeyCode.Backspace && !e.typed.Contains('\b'))
                {
                    edited = true;
                    if (sb.Length > 0) sb.Length--;
                }
                // Return and other keys a single-line field ignores stay for the code after it.
                if (edited) e.Use();
                text = sb.ToString();
            }
            return text;
        }

        /// <summary>Applies a wheel event over the view to the scroll position.</summary>
        internal static Vector2 DoScrollWheel(Rect view, Vector2 scrollPosition)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(view, e.mousePosition))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            return scrollPosition;
        }
    }
}
