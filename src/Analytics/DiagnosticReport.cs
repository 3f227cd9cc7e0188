using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.Analytics
{
    /// <summary>
    /// The sections of a feedback or harness report: a header naming the build and machine, a
    /// snapshot of the editor's state, and the shape of the project's tables.
    /// </summary>
    public static class DiagnosticReport
    {
        private static readonly Regex QUOTED = new Regex("\"([^\"\\n]*)\"");

        public static string Header(string kind)
        {
            return $"===== MiroRo {kind} report =====\n" +
                   $"version {Application.version}\n" +
                   $"os {SystemInfo.operatingSystem}\n" +
                   $"time {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\n" +
                   $"install {InstallId.Get()}\n";
        }

        /// <summary>The editor's state as a reader of the report needs it.</summary>
        public static string Snapshot()
        {
            var sb = new StringBuilder("===== snapshot =====\n");
            sb.Append("frame ").Append(Time.frameCount).Append(", up ").Append(Time.realtimeSinceStartup.ToString("0")).Append("s\n");
            sb.Append("screen ").Append(UnityEngine.Screen.width).Append('x').Append(UnityEngine.Screen.height).Append('\n');
            sb.Append("editor language ").Append(Loc.Current).Append('\n');
            var reg = StoryRegistry.Instance;
            if (reg != null)
                sb.Append("elements ").Append(reg.GetAllElements().Count).Append(", story language ").Append(reg.SelectedLanguage).Append('\n');
            return sb.ToString();
        }

        /// <summary>Each bank file of the open project with its row count; no cell is copied.</summary>
        public static string ProjectTables()
        {
            var sb = new StringBuilder("===== project tables =====\n");
            string banks = BankManager.Instance != null && BankManager.Instance.IsInitialized ? BankManager.Instance.BasePath : null;
            if (string.IsNullOrEmpty(banks) || !Directory.Exists(banks)) return sb.Append("(no project open)\n").ToString();
            foreach (string file in Directory.GetFiles(banks, "*.csv").OrderBy(f => f, StringComparer.Ordinal))
            {
                int rows;
                try { rows = Math.Max(0, File.ReadLines(file).Count() - 1); }
                catch (IOException) { rows = -1; }
                sb.Append(Path.GetFileName(file)).Append(": ").Append(rows < 0 ? "unreadable" : rows + " rows").Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces each quoted run, which in the logs is the writer's own text, with its length.
        /// </summary>
        public static string ScrubQuoted(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return QUOTED.Replace(text, m => $"\"<{m.Groups[1].Value.Length} chars>\"");
        }

        /// <summary>Collapses runs of the same line into one line with its count.</summary>
        public static string Dedupe(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder();
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length;)
            {
                int run = 1;
                while (i + run < lines.Length && lines[i + run] == lines[i]) run++;
                sb.Append(lines[i]);
                if (run > 1) sb.Append(" (x").Append(run).Append(')');
                i += run;
                if (i < lines.Length) sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
