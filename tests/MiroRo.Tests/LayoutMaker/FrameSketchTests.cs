// Tests for a frame's sketch: drawn (its quad filled), saved as the stencil PNG the exporters read,
// reloaded and undone; and the rules of the stencil names and paths.
using System;
using System.IO;
using System.Reflection;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using MiroRo.LayoutMaker;
using MiroRo.UI;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.LayoutMaker
{
    [Collection("Engine")]
    public class FrameSketchTests : EngineTest
    {
        private const string QUAD = "0.1,0.1,0.4,0.1,0.4,0.5,0.1,0.5,E5484D";

        public FrameSketchTests() : base("lm")
        {
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", null);
            CreateTale();
        }

        private static Element NewFrame(string stencil, string quad = QUAD)
        {
            Element frame = StoryRegistry.Instance.CreateElementAt(ElementType.Frame, Vector2.zero);
            frame.stencilName = stencil;
            BankManager.Instance.Frames.Get(frame.id).quad = quad;
            return frame;
        }

        private static RectTransform Viewport()
        {
            var go = new GameObject("Viewport");
            go.AddComponent<Canvas>();
            var rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(1920f, 1080f);
            return rt;
        }

        private static Color32 PixelAt(string png, float u, float v)
        {
            var tex = new Texture2D(2, 2);
            Assert.True(tex.LoadImage(File.ReadAllBytes(png)));
            Assert.Equal(FrameSketchCanvas.WIDTH, tex.width);
            return tex.GetPixels32()[(int)(v * tex.height) * tex.width + (int)(u * tex.width)];
        }

        [Fact]
        public void Sketch_SavedReloadedAndUndone()
        {
            var undo = new GameObject("Undo").AddComponent<UndoSystem>();
            // UndoSystem.Start clears the boot history once the banks are loaded; let it run
            // before the edit, as it has in the program long before anyone draws.
            EngineLoop.RunFrame();
            Element frame = NewFrame("Hero shot");
            RectTransform viewport = Viewport();

            FrameSketchCanvas canvas = FrameSketchCanvas.Create(viewport, frame.id);
            // No stencil on disk yet, so the filled quad still has to be written.
            Assert.True(canvas.IsDirty);
            canvas.SaveToDisk();
            string path = FrameSketchCanvas.GetSketchPath(frame.id);
            Assert.EndsWith(Path.Combine("images", "stencils", "ch_1", "Hero shot.png"), path);
            Assert.Equal(0xE5, PixelAt(path, 0.2f, 0.3f).r);
            Assert.Equal(0, PixelAt(path, 0.6f, 0.3f).a);

            // Moved right, but held at the page's right edge.
            Vector2 moved = canvas.TranslateQuad(0.8f, 0f);
            Assert.Equal(0.6f, moved.x, 4);
            Assert.StartsWith("0.7,0.1,1,0.1", BankManager.Instance.Frames.Get(frame.id).quad);
            Assert.True(canvas.IsDirty);
            canvas.SaveToDisk();
            UnityEngine.Object.Destroy(canvas.gameObject);
            EngineLoop.RunFrame();
            Assert.Null(FrameSketchCanvasRegistry.GetByFrameId(frame.id));

            FrameSketchCanvas reloaded = FrameSketchCanvas.Create(viewport, frame.id);
            Assert.False(reloaded.IsDirty);
            Assert.Same(reloaded, FrameSketchCanvasRegistry.GetByFrameId(frame.id));

            // The move pushed one sketch step holding the picture before it; restoring it puts the
            // quad back where it was.
            var step = Assert.IsType<SketchSnapshot>(undo.SketchStack.PeekUndo());
            reloaded.RestoreFromPng(undo.Blobs.GetDecompressed(step.PngBlobHash));
            Assert.Equal(QUAD, BankManager.Instance.Frames.Get(frame.id).quad);
            Assert.True(reloaded.IsDirty);
            reloaded.SaveToDisk();
            Assert.Equal(0xE5, PixelAt(path, 0.2f, 0.3f).r);
            Assert.Equal(0, PixelAt(path, 0.8f, 0.3f).a);
        }

        [Fact]
        public void ExitToDesktop_WritesARecolouredSketch()
        {
            Element frame = NewFrame("Lamp");
            FrameSketchCanvas canvas = FrameSketchCanvas.Create(Viewport(), frame.id);
            canvas.SaveToDisk();
            canvas.RecolorQuad("3366FF");

            // The project menu's "Exit to desktop".
            var launch = new GameObject("ProjectLaunchUI").AddComponent<ProjectLaunchUI>();
            typeof(ProjectLaunchUI).GetMethod("QuitToDesktop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launch, null);

            Assert.Equal(0x33, PixelAt(FrameSketchCanvas.GetSketchPath(frame.id), 0.2f, 0.3f).r);
        }

        [Fact]
        public void Sketch_MarksOutsideTheQuadSurviveAMove()
        {
            Element frame = NewFrame("Marked");
            string path = FrameSketchCanvas.GetSketchPath(frame.id);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A stencil drawn elsewhere: the quad's fill plus a blue mark at the top right.
            var tex = new Texture2D(FrameSketchCanvas.WIDTH, FrameSketchCanvas.HEIGHT);
            Color32[] px = new Color32[tex.width * tex.height];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    float u = (x + 0.5f) / tex.width, v = (y + 0.5f) / tex.height;
                    if (u >= 0.1f && u <= 0.4f && v >= 0.1f && v <= 0.5f) px[y * tex.width + x] = new Color32(0xE5, 0x48, 0x4D, 255);
                    if (u > 0.9f && v > 0.9f) px[y * tex.width + x] = new Color32(0, 0, 255, 255);
                }
            tex.SetPixels32(px);
            File.WriteAllBytes(path, tex.EncodeToPNG());

            FrameSketchCanvas canvas = FrameSketchCanvas.Create(Viewport(), frame.id);
            Assert.False(canvas.IsDirty);
            canvas.TranslateQuad(0.3f, 0f);
            canvas.SaveToDisk();
            Assert.Equal(255, PixelAt(path, 0.95f, 0.95f).b);
            Assert.Equal(0, PixelAt(path, 0.2f, 0.3f).a);
            Assert.Equal(0xE5, PixelAt(path, 0.6f, 0.3f).r);

            // A stencil that can't be read when its frame opens is not written over by a save.
            UnityEngine.Object.Destroy(canvas.gameObject);
            EngineLoop.RunFrame();
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                canvas = FrameSketchCanvas.Create(Viewport(), frame.id);
            canvas.SaveToDisk();
            Assert.Equal(255, PixelAt(path, 0.95f, 0.95f).b);
        }

        [Fact]
        public void Names_AreFileSafeUniqueAndStayInTheStencilFolder()
        {
            Assert.Equal("Hero night shot", FrameSketchCanvas.SanitizeStencilName("  Hero: [night]\t shot?. "));
            Assert.Equal("", FrameSketchCanvas.SanitizeStencilName("[]/.."));

            Element taken = NewFrame("Hero Shot");
            Element other = NewFrame(null);
            // Loosely the same file name ('_' for space, any case) counts as taken.
            Assert.Equal("hero_shot (2)", FrameSketchCanvas.EnsureUniqueStencilName("hero_shot", other.id));
            Assert.Equal("hero_shot", FrameSketchCanvas.EnsureUniqueStencilName("hero_shot", taken.id));

            // Unnamed frames use "<id>_sketch"; a chapter id that climbs out gets no path.
            Assert.EndsWith(other.id + "_sketch.png", FrameSketchCanvas.GetSketchPath(other.id));
            BankManager.Instance.Frames.Get(other.id).chapter = "../../elsewhere";
            Assert.Null(FrameSketchCanvas.GetSketchPath(other.id));
        }

        [Fact]
        public void Quad_ParsesOnlyNineFieldsOfNumbers()
        {
            Assert.True(FrameSketchCanvas.TryParseQuad(QUAD, out Vector2[] pts, out string origin));
            Assert.Equal(new Vector2(0.4f, 0.5f), pts[2]);
            Assert.Equal("E5484D", origin);
            Assert.False(FrameSketchCanvas.TryParseQuad("0.1,0.1,0.4,0.1,0.4,0.5,0.1,0.5", out _, out _));
            Assert.False(FrameSketchCanvas.TryParseQuad("0.1,x,0.4,0.1,0.4,0.5,0.1,0.5,E5484D", out _, out _));
        }
    }
}
