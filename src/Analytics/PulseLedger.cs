using System;
using System.Collections.Generic;
using System.Text;

namespace MiroRo.Analytics
{
    /// <summary>
    /// An in-memory trail of what the user did, oldest first, for feedback reports and drive
    /// dumps. Note records something that happened; Consume records a click or key the editor
    /// acted on. Only the newest MAX_ENTRIES are kept, and nothing leaves the machine from here.
    /// </summary>
    public static class PulseLedger
    {
        private const int MAX_ENTRIES = 500;

        private static readonly Queue<string> _trail = new Queue<string>();
        private static readonly object _lock = new object();

        public static void Note(string what) => Add("", what);

        public static void Consume(string action)
        {
            Add("> ", action);
            ScreenRing.After(action);
        }

        /// <summary>The trail as text, one entry a line.</summary>
        public static string Trail()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                foreach (string line in _trail) sb.Append(line).Append('\n');
                return sb.ToString();
            }
        }

        private static void Add(string mark, string text)
        {
            lock (_lock)
            {
                _trail.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {mark}{text}");
                while (_trail.Count > MAX_ENTRIES) _trail.Dequeue();
            }
        }
    }
}
