// Stand-in for Unity's ImageConversion: PNG/JPG encode and decode of Texture2D through SkiaSharp. Part of the engine stand-in (see README).
using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, SKEncodedImageFormat.Png, 100);

        /// <summary>JPEG at the given quality (1..100); alpha is dropped as in Unity.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) =>
            Encode(tex, SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        /// <summary>
        /// Decodes PNG or JPG bytes into the texture, which takes the image's size. Returns false and
        /// leaves the texture as it was when the bytes are not an image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            using var stream = new SKMemoryStream(data);
            using var codec = SKCodec.Create(stream);
            if (codec == null) return false;
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            if (info.Width <= 0 || info.Height <= 0) return false;
            var topDown = new Color32[info.Width * info.Height];
            SKCodecResult result;
            GCHandle pin = GCHandle.Alloc(topDown, GCHandleType.Pinned);
            try
            {
                result = codec.GetPixels(info, pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) return false;
            tex.ReplacePixels(info.Width, info.Height, FlipRows(topDown, info.Width, info.Height));
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        private static byte[] Encode(Texture2D tex, SKEncodedImageFormat format, int quality)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            // Image files store the top row first; Unity's buffer starts at the bottom.
            Color32[] topDown = FlipRows(tex.RawPixels, w, h);
            var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var bitmap = new SKBitmap(info);
            // Color32 is laid out r, g, b, a: the same bytes as Rgba8888.
            byte[] bytes = MemoryMarshal.AsBytes(topDown.AsSpan()).ToArray();
            Marshal.Copy(bytes, 0, bitmap.GetPixels(), bytes.Length);
            using SKData encoded = bitmap.Encode(format, quality);
            return encoded?.ToArray();
        }

        private static Color32[] FlipRows(Color32[] src, int w, int h)
        {
            var dst = new Color32[w * h];
            for (int y = 0; y < h; y++) Array.Copy(src, y * w, dst, (h - 1 - y) * w, w);
            return dst;
        }
    }
}
