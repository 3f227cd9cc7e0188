// Stand-in for Unity's Application: paths as Unity lays them out on Linux, frame-rate target, focus and quitting. Part of the engine stand-in (see README).
using System;
using System.IO;

namespace UnityEngine
{
    public enum UserAuthorization
    {
        WebCam = 1,
        Microphone = 2
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug message, on the thread that logged it.</summary>
        public static event LogCallback logMessageReceived;

        private const string COMPANY = "MiroRo";
        private const string PRODUCT = "MiroRo";

        /// <summary>Raised once when the program quits, after OnApplicationQuit.</summary>
        public static event Action quitting;

        public static string companyName => COMPANY;

        public static string productName => PRODUCT;

        public static string version => "1.0.0";

        public static bool isEditor => false;

        public static bool isPlaying => true;

        /// <summary>Set through EngineLoop.SetFocus, which also sends OnApplicationFocus.</summary>
        public static bool isFocused { get; internal set; } = true;

        /// <summary>-1 means the platform default, which the loop takes as 60.</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>$XDG_CONFIG_HOME (else ~/.config)/unity3d/company/product, as Unity on Linux; PT_PERSISTENT_DATA_PATH overrides it.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PT_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config))
                        config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    path = Path.Combine(config, "unity3d", COMPANY, PRODUCT);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), COMPANY, PRODUCT);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Player.log beside the persistent data, where Debug writes every message too.</summary>
        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");

        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        internal static bool _quitRequested;
        internal static int _exitCode;

        /// <summary>Asks the loop to stop at the end of this frame; EngineLoop.Run then returns the code.</summary>
        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            _quitRequested = true;
            _exitCode = exitCode;
        }

        /// <summary>The last address OpenURL was asked for; the stand-in opens no browser.</summary>
        public static string LastOpenedUrl { get; private set; }

        /// <summary>Logs the address a browser or file manager would be asked to open.</summary>
        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
            Debug.Log("[Application] OpenURL " + url);
        }

        internal static void RaiseQuitting()
        {
            Action handlers = quitting;
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList())
            {
                try { a(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        /// <summary>The stand-in grants every request at once (the microphone is a WAV file).</summary>
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }

        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                // A failing handler must not log through Debug again, or it would recurse.
                try { h(condition, stackTrace, type); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
        }

        internal static void Reset()
        {
            quitting = null;
            _quitRequested = false;
            _exitCode = 0;
            isFocused = true;
            targetFrameRate = -1;
        }
    }
}
