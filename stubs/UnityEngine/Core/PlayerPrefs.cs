// Stand-in for Unity's PlayerPrefs: a key/value file (prefs.json) under Application.persistentDataPath. Part of the engine stand-in (see README).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Read from the file on first use and written on Save and when the program quits. Values keep
    /// their kind: asking for an int under a string key gives the default, as in Unity.
    /// </summary>
    public static class PlayerPrefs
    {
        internal const string FILE_NAME = "prefs.json";
        private static readonly object _lock = new object();
        private static Dictionary<string, object> _values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, FILE_NAME);

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        foreach (KeyValuePair<string, JToken> kv in JObject.Parse(File.ReadAllText(FilePath)))
                        {
                            switch (kv.Value.Type)
                            {
                                case JTokenType.Integer: _values[kv.Key] = kv.Value.Value<int>(); break;
                                case JTokenType.Float: _values[kv.Key] = kv.Value.Value<float>(); break;
                                case JTokenType.String: _values[kv.Key] = kv.Value.Value<string>(); break;
                            }
                        }
                    }
                }
                catch (JsonException ex)
                {
                    Debug.LogWarning($"[PlayerPrefs] {FilePath} is unreadable, starting empty: {ex.Message}");
                }
                return _values;
            }
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            lock (_lock) return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (_lock) Values[key] = value ?? "";
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            lock (_lock) return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            lock (_lock) Values[key] = value;
        }

        public static bool HasKey(string key)
        {
            lock (_lock) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (_lock) Values.Remove(key);
        }

        public static void DeleteAll()
        {
            lock (_lock) Values.Clear();
        }

        /// <summary>Writes through a temporary file, so a crash mid-write never leaves half a file.</summary>
        public static void Save()
        {
            lock (_lock)
            {
                if (_values == null) return;
                string path = FilePath;
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_values, Formatting.Indented));
                File.Move(tmp, path, true);
            }
        }

        /// <summary>Forgets the loaded values (tests point persistentDataPath elsewhere between runs).</summary>
        internal static void Reset()
        {
            lock (_lock) _values = null;
        }
    }
}
