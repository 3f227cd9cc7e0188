// Stand-in for Unity's Debug: messages to standard output (errors to standard error) and to Application.consoleLogPath. Part of the engine stand-in (see README).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object _lock = new object();
        private static StreamWriter _logFile;
        private static bool _logFileFailed;

        public static void Log(object message) => Write(Format(message), LogType.Log, "");

        public static void LogWarning(object message) => Write(Format(message), LogType.Warning, "");

        public static void LogError(object message) => Write(Format(message), LogType.Error, "");

        public static void LogException(Exception exception) =>
            Write(exception == null ? "Null" : $"{exception.GetType().Name}: {exception.Message}", LogType.Exception, exception?.StackTrace ?? "");

        private static string Format(object message) => message?.ToString() ?? "Null";

        private static void Write(string text, LogType type, string stackTrace)
        {
            string line = type == LogType.Exception && stackTrace.Length > 0 ? text + "\n" + stackTrace : text;
            // Messages come from worker threads too (web requests, file watchers).
            lock (_lock)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Console.Error.WriteLine(line);
                else Console.Out.WriteLine(line);
                WriteLogFile(line);
            }
            Application.RaiseLogMessage(text, stackTrace, type);
        }

        /// <summary>Like Unity, the previous run's log is kept as Player-prev.log.</summary>
        private static void WriteLogFile(string text)
        {
            if (_logFileFailed) return;
            try
            {
                if (_logFile == null)
                {
                    string path = Application.consoleLogPath;
                    if (File.Exists(path)) File.Copy(path, Path.Combine(Path.GetDirectoryName(path), "Player-prev.log"), true);
                    _logFile = new StreamWriter(path, false) { AutoFlush = true };
                }
                _logFile.WriteLine(text);
            }
            catch (IOException)
            {
                // A read-only home must not stop the program; the console still gets everything.
                _logFileFailed = true;
            }
            catch (UnauthorizedAccessException)
            {
                _logFileFailed = true;
            }
        }

        /// <summary>Tests change PT_PERSISTENT_DATA_PATH; the log file follows on the next message.</summary>
        internal static void Reset()
        {
            lock (_lock)
            {
                _logFile?.Dispose();
                _logFile = null;
                _logFileFailed = false;
            }
        }
    }
}
