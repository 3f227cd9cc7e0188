// Stand-in for Unity's Resources: assets loaded from the Resources folder beside the program, by path without extension. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// png/jpg become a Texture2D or Sprite, ttf/otf a Font, and a ScriptableObject type is filled
    /// from &lt;path&gt;.json by JsonUtility. A missing asset gives null, silently, as in Unity. Loads
    /// are cached, so the same path gives the same object while it lives.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();

        private static readonly string[] IMAGE_EXTS = { ".png", ".jpg", ".jpeg" };
        private static readonly string[] FONT_EXTS = { ".ttf", ".otf" };
        private static readonly string[] JSON_EXTS = { ".json" };

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        internal static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (_cache)
            {
                if (_cache.TryGetValue((path, systemTypeInstance), out Object cached) && cached != null) return cached;
                Object loaded = LoadUncached(path, systemTypeInstance);
                if (loaded != null) _cache[(path, systemTypeInstance)] = loaded;
                return loaded;
            }
        }

        /// <summary>Unity's built-in assets: a file of that name in Resources if there is one, else an empty font handle.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            T found = Load<T>(Path.ChangeExtension(path, null));
            if (found != null) return found;
            return typeof(T) == typeof(Font) ? new Font(path) as T : null;
        }

        private static Object LoadUncached(string path, Type type)
        {
            if (type == typeof(Texture2D) || type == typeof(Texture)) return LoadTexture(FindFile(path, IMAGE_EXTS));
            if (type == typeof(Sprite))
            {
                Texture2D tex = LoadTexture(FindFile(path, IMAGE_EXTS));
                if (tex == null) return null;
                Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.name = tex.name;
                return sprite;
            }
            if (type == typeof(Font))
            {
                string file = FindFile(path, FONT_EXTS);
                return file == null ? null : new Font(file);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                string file = FindFile(path, JSON_EXTS);
                if (file == null) return null;
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                so.name = Path.GetFileNameWithoutExtension(file);
                return so;
            }
            return null;
        }

        private static string FindFile(string path, string[] exts)
        {
            foreach (string ext in exts)
            {
                string file = Path.Combine(Root, path + ext);
                if (File.Exists(file)) return file;
            }
            return null;
        }

        private static Texture2D LoadTexture(string file)
        {
            if (file == null) return null;
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file)))
            {
                Debug.LogWarning($"[Resources] Could not decode {file}");
                return null;
            }
            tex.name = Path.GetFileNameWithoutExtension(file);
            return tex;
        }

        internal static void Reset()
        {
            lock (_cache) _cache.Clear();
        }
    }
}
