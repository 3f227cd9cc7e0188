// Tests for the theater export: a bundle exported from a small series and its JSON read back, and validation errors
// that stop the export before anything is written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Export
{
    [Collection("Engine")]
    public class TheaterExportTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "miroro-export-" + Guid.NewGuid().ToString("N"));
        private readonly string _exportRoot;

        public TheaterExportTests()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            BankManager.Instance.Dispose();
            Directory.CreateDirectory(_root);
            _exportRoot = Path.Combine(_root, "local-assets");
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", _root);
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            BankManager.Instance.Dispose();
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static StoryRegistry CreateTale()
        {
            StoryRegistry registry = new GameObject("Story").AddComponent<StoryRegistry>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            registry.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            return registry;
        }

        private static TheaterExporter Exporter() => new GameObject("Exporter").AddComponent<TheaterExporter>();

        [Fact]
        public void Bundle_FromASmallSeries_ReadsBack()
        {
            StoryRegistry registry = CreateTale();
            string beginning = registry.CreateElementAt(ElementType.Beginning, new Vector2(0, 0)).id;
            string dialogue = registry.CreateElementAt(ElementType.Dialogue, new Vector2(0, -2)).id;
            registry.UpdateElementConnections(beginning, new List<string> { dialogue });
            registry.SetLocalizedText(dialogue, "Once upon a time");
            registry.SaveAll();

            bool ok = Exporter().Export(_exportRoot, out ValidationReport report);

            Assert.True(ok, string.Join("; ", report.results.Select(r => r.code + " " + r.message)));
            string bundle = Path.Combine(_exportRoot, "Tale");
            JObject globals = JObject.Parse(File.ReadAllText(Path.Combine(bundle, "globals.json")));
            Assert.NotNull(globals["series"]["chapters"]["ch_1"]);
            Assert.False(string.IsNullOrEmpty((string)globals["export_id"]));
            JObject chapter = JObject.Parse(File.ReadAllText(Path.Combine(bundle, "chapters", "ch_1.json")));
            Assert.Contains("english", chapter["supportedLanguages"].Select(l => ((string)l).ToLowerInvariant()));
            Assert.Contains(Directory.GetFiles(Path.Combine(bundle, "chapters"), "*.json"),
                f => File.ReadAllText(f).Contains("Once upon a time"));
        }

        [Fact]
        public void ValidationErrors_BlockTheExport()
        {
            StoryRegistry registry = CreateTale();
            string choice = registry.CreateElementAt(ElementType.Choice, new Vector2(0, 0)).id;
            registry.SaveAll();

            bool ok = Exporter().Export(_exportRoot, out ValidationReport report);

            Assert.False(ok);
            Assert.Contains(report.Errors, r => r.code == "NO_BEGINNING" && r.chapterId == "ch_1");
            Assert.Contains(report.Errors, r => r.code == "EMPTY_FORK" && r.elementId == choice);
            Assert.False(Directory.Exists(Path.Combine(_exportRoot, "Tale")));
        }
    }
}
