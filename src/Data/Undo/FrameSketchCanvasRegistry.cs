/*
 * Static lookup from frame id to the sketch canvas currently showing that frame, so undo code can
 * reach a live canvas by id and flush unsaved canvases with SaveAllDirty. Registering again for
 * the same id replaces the earlier canvas.
 */
using System.Collections.Generic;
using MiroRo.LayoutMaker;
using UnityEngine;

namespace MiroRo.Data.Undo
{
    public static class FrameSketchCanvasRegistry
    {
        private static readonly Dictionary<string, FrameSketchCanvas> _live
            = new Dictionary<string, FrameSketchCanvas>();

        public static void Register(string frameId, FrameSketchCanvas canvas)
        {
            if (string.IsNullOrEmpty(frameId) || canvas == null) return;
            _live[frameId] = canvas;
        }

        public static void Unregister(string frameId, FrameSketchCanvas canvas)
        {
            if (string.IsNullOrEmpty(frameId) || canvas == null) return;
            // Removes the entry only if the stored canvas is this one, so an old canvas
            // unregistering late cannot drop a newer canvas for the same frame.
            if (_live.TryGetValue(frameId, out var current) && current == canvas)
                _live.Remove(frameId);
        }

        public static FrameSketchCanvas GetByFrameId(string frameId)
        {
            if (string.IsNullOrEmpty(frameId)) return null;
            return _live.TryGetValue(frameId, out var c) ? c : null;
        }

        public static void Clear() => _live.Clear();

        public static int LiveCount => _live.Count;

        public static void SaveAllDirty()
        {
            foreach (var c in _live.Values)
            {
                if (c == null) continue;
                if (c.IsDirty) c.SaveToDisk();
            }
        }
    }
}
