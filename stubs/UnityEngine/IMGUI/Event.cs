// Stand-in for Unity's IMGUI Event and EventType: the event an OnGUI pass is handling. Part of the engine stand-in (see README).
namespace UnityEngine
{
    // Values are Unity's, so code that stores or compares them numerically behaves the same.
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    /// <summary>
    /// One IMGUI event. GUI.BeginFrame builds this frame's events from Input; OnGUI sees them through
    /// <see cref="current"/>. Positions are top-down screen pixels, as in Unity's IMGUI.
    /// </summary>
    public class Event
    {
        private static Event s_current = new Event(EventType.Repaint);

        internal Event(EventType type)
        {
            this.type = type;
        }

        public static Event current => s_current;

        public EventType type { get; private set; }
        public KeyCode keyCode { get; internal set; }

        internal Vector2 mousePosition;
        internal int button;
        internal Vector2 delta;
        // The characters typed this frame (Input.inputString); text fields insert them.
        internal string typed = "";

        /// <summary>Marks the event as handled so later controls ignore it. Layout and Repaint can't be used.</summary>
        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }

        internal static void SetCurrent(Event e) => s_current = e;
    }
}
