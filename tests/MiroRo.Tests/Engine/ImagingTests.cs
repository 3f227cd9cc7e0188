// Tests for the engine stand-in's imaging: PNG/JPG through Texture2D, and Unity's Color32 rounding.
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Engine
{
    [Collection("Engine")]
    public class ImagingTests
    {
        [Fact]
        public void Png_RoundTrip_KeepsPixelsAndRowZeroAtTheBottom()
        {
            var tex = new Texture2D(3, 2, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, new Color32(255, 0, 0, 255));     // bottom-left
            tex.SetPixel(2, 1, new Color32(0, 0, 255, 128));     // top-right, half transparent
            tex.Apply();

            byte[] png = tex.EncodeToPNG();
            var back = new Texture2D(2, 2);
            Assert.True(back.LoadImage(png));
            Assert.Equal(3, back.width);
            Assert.Equal(2, back.height);
            Assert.Equal(tex.GetPixels32(), back.GetPixels32());

            // In the file the top row comes first: decoding by hand must find red in the last row.
            using var bmp = SkiaSharp.SKBitmap.Decode(png);
            Assert.Equal(new SkiaSharp.SKColor(255, 0, 0, 255), bmp.GetPixel(0, 1));
        }

        [Fact]
        public void Jpg_DecodesToTheEncodedSize()
        {
            var tex = new Texture2D(17, 9, TextureFormat.RGBA32, false);
            byte[] jpg = tex.EncodeToJPG(90);
            var back = new Texture2D(2, 2);
            Assert.True(back.LoadImage(jpg));
            Assert.Equal(17, back.width);
            Assert.Equal(9, back.height);
            Assert.False(new Texture2D(2, 2).LoadImage(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void Color_ToColor32_ClampsAndRounds()
        {
            Color32 c = new Color(0.5f, 1.2f, -0.3f, 1f);
            Assert.Equal(new Color32(128, 255, 0, 255), c);
            Assert.Equal("FF8800", ColorUtility.ToHtmlStringRGB(new Color32(255, 136, 0, 255)));
        }
    }
}
