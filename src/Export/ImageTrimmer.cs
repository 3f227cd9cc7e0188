using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// Trims transparent borders from rendered PNG element images.
    /// Each element is rendered to a full 1920x1080 canvas; this crops
    /// to the bounding box where pixels are non-transparent.
    /// </summary>
    public static class ImageTrimmer
    {
        public struct TrimBounds
        {
            public int x;
            public int y;
            public int width;
            public int height;
        }

        /// <summary>
        /// Load a PNG and determine tight crop bounds. Returns 0,0,0,0 if blank.
        /// </summary>
        public static TrimBounds TrimSingle(string pngPath)
        {
            if (!File.Exists(pngPath))
            {
                Debug.LogWarning($"[ImageTrimmer] PNG not found: {pngPath}");
                return new TrimBounds { x = 0, y = 0, width = 0, height = 0 };
            }

            byte[] imageData = File.ReadAllBytes(pngPath);
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(imageData);

            int w = texture.width;
            int h = texture.height;
            // Only a warning; the scan below uses the actual size.
            if (w != 1920 || h != 1080)
            {
                Debug.LogWarning($"[ImageTrimmer] Expected 1920x1080 but got {w}x{h} for {pngPath}");
            }

            Color32[] pixels = texture.GetPixels32();

            int minX = w + 1;
            int minY = h + 1;
            int maxX = -1;
            int maxY = -1;

            // Scan all rows; pixels array is in Unity's bottom-left coordinate system
            for (int y = 0; y < h; y++)
            {
                int rowStart = y * w;
                for (int x = 0; x < w; x++)
                {
                    // Any alpha above zero counts as content, including nearly transparent pixels.
                    if (pixels[rowStart + x].a > 0)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // The texture is created outside any asset, so it is destroyed here after the pixels
            // are copied.
            UnityEngine.Object.DestroyImmediate(texture);

            // maxX stays -1 only if no pixel had alpha, meaning the image is blank.
            if (maxX < 0)
            {
                return new TrimBounds { x = 0, y = 0, width = 0, height = 0 };
            }

            // Convert from Unity bottom-left coordinates to PSD top-left coordinates
            // In Unity texture space: (0,0) = bottom-left, maxY = top row
            // For Photoshop: (0,0) = top-left, so we need to flip Y
            // Unity Y goes bottom-up, so flip: psd_y = h - unity_max_y - 1
            int psdY = h - maxY - 1;

            return new TrimBounds
            {
                x = minX,
                y = psdY,
                width = maxX - minX + 1,
                height = maxY - minY + 1,
            };
        }

        /// <summary>
        /// Process multiple PNGs and return the union bounds encompassing all non-transparent content.
        /// Useful for computing a shared crop frame for all elements on a sheet.
        /// </summary>
        public static TrimBounds TrimCollection(IEnumerable<string> pngPaths)
        {
            int globalMinX = int.MaxValue;
            int globalMinY = int.MaxValue;
            int globalMaxX = int.MinValue;
            int globalMaxY = int.MinValue;
            bool hasContent = false;

            foreach (var png in pngPaths)
            {
                var bounds = TrimSingle(png);
                if (bounds.width > 0 && bounds.height > 0)
                {
                    hasContent = true;
                    // These are exclusive right and bottom edges, so width and height below need
                    // no plus one.
                    int maxX = bounds.x + bounds.width;
                    int maxY = bounds.y + bounds.height;

                    if (bounds.x < globalMinX) globalMinX = bounds.x;
                    if (bounds.y < globalMinY) globalMinY = bounds.y;
                    if (maxX > globalMaxX) globalMaxX = maxX;
                    if (maxY > globalMaxY) globalMaxY = maxY;
                }
            }

            if (!hasContent)
            {
                return new TrimBounds { x = 0, y = 0, width = 0, height = 0 };
            }

            return new TrimBounds
            {
                x = globalMinX,
                y = globalMinY,
                width = globalMaxX - globalMinX,
                height = globalMaxY - globalMinY,
            };
        }
    }
}
