using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MiroRo.Analytics
{
    /// <summary>
    /// Keeps the last errors and exceptions the editor logged, for the feedback report, and
    /// scrubs private data out of any text before it leaves the machine.
    /// </summary>
    public static class BlackBox
    {
        private const int CAPACITY = 40;

        private static readonly Queue<string> _recent = new Queue<string>();
        private static readonly Regex EMAIL = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
        private static readonly Regex BEARER = new Regex(@"(Bearer|token=|Token:)\s*[A-Za-z0-9._\-]+", RegexOptions.IgnoreCase);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Install()
        {
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;
        }

        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            lock (_recent)
            {
                _recent.Enqueue($"[{DateTime.Now:HH:mm:ss}] {type}: {condition}" +
                                (type == LogType.Exception ? "\n" + stackTrace : ""));
                while (_recent.Count > CAPACITY) _recent.Dequeue();
            }
        }

        /// <summary>The kept errors, oldest first, or a line saying there were none.</summary>
        public static string Recent()
        {
            lock (_recent)
            {
                if (_recent.Count == 0) return "(no errors)\n";
                var sb = new StringBuilder();
                foreach (string e in _recent) sb.Append(e).Append('\n');
                return sb.ToString();
            }
        }

        /// <summary>
        /// Replaces the home folder, the user's login name, e-mail addresses and tokens, which
        /// log lines and paths carry.
        /// </summary>
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home) && home.Length > 1) text = text.Replace(home, "~");
            string user = Environment.UserName;
            if (!string.IsNullOrEmpty(user) && user.Length > 2)
                text = Regex.Replace(text, @"\b" + Regex.Escape(user) + @"\b", "<user>");
            text = EMAIL.Replace(text, "<email>");
            text = BEARER.Replace(text, m => m.Groups[1].Value + " <token>");
            return text;
        }
    }
}
