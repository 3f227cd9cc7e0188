// The PSD job through the editor's own door (ArtExchange, the layout maker's "Import / Export" corner, which no harness
// action presses): export the template for artists, draw in the Base folder, import it back through the open-file
// dialog (PT_PICK_FILE), and the theater export then carries the drawing as a WebP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.Flow;
using MiroRo.LayoutMaker;
using MiroRo.Tests.Hosts;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MiroRo.Tests.Export
{
    [Collection("Engine")]
    public class PsdJobTests : EngineTest
    {
        private const int W = 1920;
        private const int H = 1080;

        public PsdJobTests() : base("psdjob") { }

        public override void Dispose()
        {
            base.Dispose();
            HostEnv.Set("PT_PICK_FILE", null);
        }

        /// <summary>A 1920x1080 picture, transparent but for a block of one colour.</summary>
        private static Color32[] Block(Color32 colour)
        {
            var px = new Color32[W * H];
            for (int y = 400; y < 600; y++)
                for (int x = 800; x < 1100; x++)
                    px[y * W + x] = colour;
            return px;
        }

        [Fact]
        public void ExportDialog_CancelClicked_ExportsNothing()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            CreateTale();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
            ArtExchange.Open();
            runner.DriveSelectOption("Export a .psd template to start drawing");
            EngineLoop.RunFrame();

            var cancel = (RectTransform)UnityEngine.Object.FindObjectOfType<ExportDialog>().GetComponentsInChildren<Button>()
                .First(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == "Cancel").transform;
            UnityEngine.Input.SetMousePosition(RectTransformUtility.WorldToScreenPoint(null, cancel.TransformPoint(cancel.rect.center)));
            UnityEngine.Input.SetMouseButton(0, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetMouseButton(0, false);
            EngineLoop.RunFrame();

            Assert.Null(UnityEngine.Object.FindObjectOfType<ExportDialog>());
            Assert.False(Directory.Exists(Path.Combine(ProjectFolderManager.CurrentProjectPath, "PSD for Artists")));
        }

        [Fact]
        public void TemplateOut_DrawingIn_ThenExportedAsWebp()
        {
            StoryRegistry registry = new GameObject("Story").AddComponent<StoryRegistry>();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            registry.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            // As a new series has it: the Beginning on its own page, the frame drawn after it.
            Element beginning = registry.CreateElementAt(ElementType.Beginning, Vector2.zero, null, null);
            beginning.sheetId = "sheet_" + beginning.id;
            string frame = registry.CreateElementAt(ElementType.Frame, new Vector2(1, 0), beginning.sheetId, null).id;
            registry.UpdateElementConnections(beginning.id, new List<string> { frame });
            FrameNaming.Apply(frame, "Kitchen");
            // The writer's sketch of the frame: the stencil the template shows the artist.
            var sketch = new Texture2D(W, H, TextureFormat.RGBA32, false);
            sketch.SetPixels32(Block(new Color32(200, 200, 200, 255)));
            string sketchPath = FrameSketchCanvas.GetSketchPath(frame);
            Directory.CreateDirectory(Path.GetDirectoryName(sketchPath));
            File.WriteAllBytes(sketchPath, sketch.EncodeToPNG());
            registry.SaveAll();

            // Out: "Export a .psd template to start drawing", then the dialog's Export button.
            ArtExchange.Open();
            runner.DriveSelectOption("Export a .psd template to start drawing");
            ExportDialog dialog = UnityEngine.Object.FindObjectOfType<ExportDialog>();
            dialog.GetComponentsInChildren<Button>()
                .First(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == "Export").onClick.Invoke();
            string psd = Path.Combine(ProjectFolderManager.CurrentProjectPath, "PSD for Artists", "Chapter 1_v1.psd");
            Assert.True(File.Exists(psd), string.Join(", ", Directory.GetFiles(ProjectFolderManager.CurrentProjectPath, "*", SearchOption.AllDirectories)));
            PsdNode tree = PsdReader.ReadTree(psd, out _, out _);
            PsdNode kitchen = tree.Descendants().First(n => n.IsGroup && n.Name.EndsWith("Kitchen"));
            Assert.NotNull(kitchen.FindGroup("Art")?.FindGroup("Base"));

            // The artist draws in Art/Base and saves the document.
            string drawn = Path.Combine(_root, "drawn.psd");
            var writer = new PsdWriter(W, H);
            writer.BeginGroup("Frames", true, true);
            writer.BeginGroup(kitchen.Name, true, false);
            writer.BeginGroup("Art", true, true);
            writer.BeginGroup("Base", true, true);
            writer.AddRasterLayer("Draw Here", PsdWriter.ConvertPixels32ToARGB(Block(new Color32(40, 90, 200, 255)), W, H, true));
            writer.EndGroup();
            writer.EndGroup();
            writer.EndGroup();
            writer.EndGroup();
            writer.Save(drawn);

            // In: "Import a .psd I've been working in"; the open-file dialog answers with the drawn file.
            HostEnv.Set("PT_PICK_FILE", drawn);
            ArtExchange.Open();
            runner.DriveSelectOption("Import a .psd I've been working in");
            string art = Path.Combine(BankManager.Instance.AssetsPath, "images", "art", "ch_1", "kitchen.png");
            Assert.True(File.Exists(art), runner.DriveDescribeStep());
            var back = new Texture2D(2, 2);
            Assert.True(back.LoadImage(File.ReadAllBytes(art)));
            Assert.Equal(new Color32(40, 90, 200, 255), (Color32)back.GetPixel(900, 500));

            // The theater export trims the drawing and writes it as a WebP (cwebp).
            Assert.True(new GameObject("Exporter").AddComponent<TheaterExporter>()
                .Export(Path.Combine(_root, "local-assets"), out ValidationReport report));
            string[] webps = Directory.GetFiles(Path.Combine(_root, "local-assets", "Tale", "images"), "*.webp", SearchOption.AllDirectories);
            Assert.Single(webps);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(webps[0]), 0, 4));
        }
    }
}
