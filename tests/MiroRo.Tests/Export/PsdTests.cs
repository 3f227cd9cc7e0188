// Tests for the PSD template and import: a document written by PsdWriter and read back by PsdReader, layer for
// layer, with its groups, names and pixels the right way up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiroRo.Export;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Export
{
    /// <summary>
    /// Each test builds a small document with PsdWriter, saves it to its own file and reads it back
    /// with PsdReader, checking the layer tree and the composited pixels against what was written.
    /// </summary>
    public class PsdTests : IDisposable
    {
        private const int W = 64;
        private const int H = 32;
        /// <summary>
        /// The Guid keeps the path unique. xUnit makes a new instance for each test, so no two
        /// tests share a file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "miroro-psd-" + Guid.NewGuid().ToString("N") + ".psd");

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so tests that fail before saving
            // still clean up without error.
            File.Delete(_path);
        }

        /// <summary>A PNG whose top half is red and bottom half transparent, loaded as a stencil is.</summary>
        private static Color32[] TopHalfRedStencil()
        {
            // The stencil is drawn, encoded as PNG and loaded again. The pixels then come back in
            // the row order of a real loaded stencil, not the order they were set in.
            var drawn = new Texture2D(W, H, TextureFormat.RGBA32, false);
            var px = new Color32[W * H];
            // Unity rows start at the bottom: the top half is rows H/2 .. H-1.
            for (int y = H / 2; y < H; y++)
                for (int x = 0; x < W; x++)
                    px[y * W + x] = new Color32(255, 0, 0, 255);
            drawn.SetPixels32(px);
            byte[] png = drawn.EncodeToPNG();

            // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's own 64x32.
            var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(loaded.LoadImage(png));
            return loaded.GetPixels32();
        }

        [Fact]
        public void WrittenDocument_ReadsBackLayerForLayer_TheRightWayUp()
        {
            var writer = new PsdWriter(W, H);
            writer.AddSolidColorLayer("Background", 0, 0, 0);
            // Accents, an em dash and guillemets in the name check that non-ASCII layer names
            // survive the round trip.
            writer.BeginGroup("[1] Forêt — «nuit» (sheet_1)", true, false);
            writer.BeginGroup("Frames", true, true);
            writer.AddRasterLayer("Box (night)", PsdWriter.ConvertPixels32ToARGB(TopHalfRedStencil(), W, H, true));
            // Written hidden; the reader is expected to report Visible false for it.
            writer.AddEmptyLayer("Caption (english)", false);
            writer.EndGroup();
            writer.BeginGroup("Art", false, true);
            writer.AddEmptyLayer("Draw Here");
            writer.EndGroup();
            writer.EndGroup();
            writer.Save(_path);

            PsdNode root = PsdReader.ReadTree(_path, out int w, out int h);

            Assert.Equal((W, H), (w, h));
            // Children come back top of the stack first, the reverse of the order written. The
            // Background, written first, is listed last.
            Assert.Equal(new[] { "[1] Forêt — «nuit» (sheet_1)", "Background" }, root.Children.Select(c => c.Name));
            PsdNode sheet = root.Children[0];
            Assert.True(sheet.IsGroup);
            Assert.False(sheet.Visible);
            Assert.Equal(new[] { "Art", "Frames" }, sheet.Children.Select(c => c.Name));
            // Lower-case "frames" still finds the "Frames" group, so the lookup is expected to
            // ignore case.
            PsdNode frames = sheet.FindGroup("frames");
            Assert.Equal(new[] { "Caption (english)", "Box (night)" }, frames.Children.Select(c => c.Name));
            Assert.Equal(new[] { false, true }, frames.Children.Select(c => c.Visible));
            Assert.Same(sheet, frames.Parent);

            // The hidden sheet doesn't stop its Frames from compositing: the artist hides sheets to work on one.
            var notes = new List<string>();
            // Composite fills the notes list with any problems it meets; here it is expected to
            // stay empty.
            Color32[] pixels = PsdReader.Composite(frames, w, h, notes);
            Assert.NotNull(pixels);
            Assert.Empty(notes);
            // The composite goes through PNG and back. GetPixel then reads Unity's bottom-up rows:
            // y = H-2 is near the top and should be red, and y = 1 is near the bottom and should
            // be transparent.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(pixels);
            var back = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(back.LoadImage(tex.EncodeToPNG()));
            Assert.Equal(new Color32(255, 0, 0, 255), (Color32)back.GetPixel(5, H - 2));
            Assert.Equal(0, ((Color32)back.GetPixel(5, 1)).a);

            // A folder holding only an empty layer has nothing to bring in.
            Assert.Null(PsdReader.Composite(sheet.FindGroup("Art"), w, h, notes));
        }

        [Fact]
        public void Composite_HonoursOpacityOfHalfTransparentPixels()
        {
            // Each pixel is 4 bytes in ARGB order. Byte 0 is alpha 128 and byte 3 is blue 255, so
            // the expected colour is (0, 0, 255, 128).
            var argb = new byte[W * H * 4];
            for (int i = 0; i < argb.Length; i += 4)
            {
                argb[i] = 128;
                argb[i + 3] = 255;
            }
            var writer = new PsdWriter(W, H);
            writer.BeginGroup("Base", true, true);
            writer.AddRasterLayer("blue wash", argb);
            // 16 bytes is far short of 64*32*4. The test expects this layer kept in the tree, as
            // the group still has two children, yet left out of the composite.
            writer.AddRasterLayer("wrong size", new byte[16]);
            writer.EndGroup();
            writer.Save(_path);

            PsdNode root = PsdReader.ReadTree(_path, out int w, out int h);
            // Index 0 is the first pixel; every pixel of the blue wash is the same, so any index
            // would do.
            Color32 c = PsdReader.Composite(root.FindGroup("Base"), w, h, new List<string>())[0];

            Assert.Equal(new Color32(0, 0, 255, 128), c);
            Assert.Equal(2, root.FindGroup("Base").Children.Count);
        }

        [Fact]
        public void ReadTree_RefusesAFileThatIsNotAPhotoshopDocument()
        {
            // Plain text has no PSD header; any exception type is accepted.
            File.WriteAllText(_path, "not a psd at all, just some text");
            Assert.ThrowsAny<Exception>(() => PsdReader.ReadTree(_path, out _, out _));
        }
    }
}
