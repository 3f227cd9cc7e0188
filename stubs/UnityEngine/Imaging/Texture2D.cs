// Stand-in for Unity's Texture2D: a real RGBA32 pixel buffer, row 0 at the bottom as in Unity. Part of the engine stand-in (see README).
using System;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private static Texture2D _white;

        private int _width;
        private int _height;
        // Row-major, bottom row first (Unity's texture space: (0, 0) is the bottom-left pixel).
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException($"Texture2D size must be positive, got {width}x{height}");
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
        }

        public override int width => _width;
        public override int height => _height;

        /// <summary>A shared 4x4 opaque white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                // Recreated if a test reset destroyed it.
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    _white._pixels.AsSpan().Fill(new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        /// <summary>The live pixel buffer (bottom row first), for the encoder and the render-texture readback.</summary>
        internal Color32[] RawPixels => _pixels;

        /// <summary>Replaces size and pixels at once (LoadImage).</summary>
        internal void ReplacePixels(int width, int height, Color32[] pixels)
        {
            _width = width;
            _height = height;
            _pixels = pixels;
        }

        /// <summary>Reads a pixel; coordinates outside the texture wrap or clamp by wrapMode.</summary>
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];

        public Color[] GetPixels()
        {
            var result = new Color[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors.Length);
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors.Length);
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        // Pixels are already live; there is no GPU copy to upload.
        public void Apply() { }

        /// <summary>
        /// Copies a block of the active RenderTexture into this texture at (destX, destY). Nothing is
        /// ever rendered, so this copies whatever the render texture holds (cleared pixels).
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            Color32[] src = rt.Pixels;
            int sx0 = (int)source.x, sy0 = (int)source.y;
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                int sy = sy0 + y, dy = destY + y;
                if (sy < 0 || sy >= rt.height || dy < 0 || dy >= _height) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, dx = destX + x;
                    if (sx < 0 || sx >= rt.width || dx < 0 || dx >= _width) continue;
                    _pixels[dy * _width + dx] = src[sy * rt.width + sx];
                }
            }
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Math.Clamp(x, 0, _width - 1);
                y = Math.Clamp(y, 0, _height - 1);
            }
            else
            {
                x = ((x % _width) + _width) % _width;
                y = ((y % _height) + _height) % _height;
            }
            return y * _width + x;
        }

        private void CheckLength(int length)
        {
            if (length < _pixels.Length)
                throw new ArgumentException($"Texture2D.SetPixels: {length} colours for {_width}x{_height} pixels");
        }
    }
}
