using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Cache-miss / cache-evict notifications for per-image bitmaps.
    /// Callers should re-request a texture on any miss.
    /// </summary>
    public static class ImageCache
    {
        /// <summary>
        /// Keyed by the uri exactly as given, not by the resolved path. Two uris that resolve to
        /// one file load two textures.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _cache
            = new Dictionary<string, Texture2D>();

        public static event Action<string> OnChanged;

        /// <summary>
        /// Lazy-loads the PNG at <paramref name="uri"/>. Returns null if the
        /// file does not exist or the load fails. Returned texture is cached
        /// and owned by the cache — do not Destroy() it.
        /// </summary>
        public static Texture2D Get(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return null;
            // Unity's overloaded != null treats a destroyed texture as missing, so it gets
            // reloaded.
            if (_cache.TryGetValue(uri, out var existing) && existing != null)
                return existing;

            var bm = BankManager.Instance;
            if (bm == null) return null;

            var resolved = bm.ResolveImagePath(uri);
            if (string.IsNullOrEmpty(resolved) || !System.IO.File.Exists(resolved))
                return null;

            try
            {
                // The 2x2 size is a placeholder; LoadImage replaces size and format with the
                // PNG's.
                var tex = new Texture2D(2, 2);
                byte[] bytes = System.IO.File.ReadAllBytes(resolved);
                tex.LoadImage(bytes);
                tex.filterMode = FilterMode.Bilinear;
                _cache[uri] = tex;
                return tex;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ImageCache] Failed to load {uri}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Drop any cached texture for the given uri and notify listeners.</summary>
        public static void Invalidate(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return;
            _cache.TryGetValue(uri, out var existing);
            _cache.Remove(uri);
            OnChanged?.Invoke(uri);
            // Listeners hear of the change before the texture is destroyed, so they can drop
            // references and call Get again.
            if (existing != null) UnityEngine.Object.Destroy(existing);
        }

        /// <summary>Drop all cached textures and notify listeners.</summary>
        public static void InvalidateAll()
        {
            var toDestroy = new List<Texture2D>(_cache.Values);
            _cache.Clear();
            // A null uri tells listeners that every image changed.
            OnChanged?.Invoke(null);
            foreach (var tex in toDestroy)
                if (tex != null) UnityEngine.Object.Destroy(tex);
        }
    }
}
