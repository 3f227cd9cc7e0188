// Tests for the theater export: a bundle exported from a small series and its JSON read back, and validation errors
// that stop the export before anything is written.
using System;
using System.IO;
using System.Linq;
using MiroRo.Data;
using MiroRo.Export;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Export
{
    /// <summary>
    /// In the shared "Engine" collection, so these tests never run at the same time as the other
    /// engine tests.
    /// </summary>
    [Collection("Engine")]
    public class TheaterExportTests : EngineTest
    {
        private readonly string _exportRoot;

        public TheaterExportTests() : base("export")
        {
            // The export goes under the base class's _root, so each test's bundle stays inside its
            // own root.
            _exportRoot = Path.Combine(_root, "local-assets");
        }

        /// <summary>
        /// Adds a fresh GameObject with a TheaterExporter on each call, so no state carries between
        /// exports.
        /// </summary>
        private static TheaterExporter Exporter() => new GameObject("Exporter").AddComponent<TheaterExporter>();

        [Fact]
        public void Bundle_FromASmallSeries_ReadsBack()
        {
            StoryRegistry registry = CreateSmallTale();

            bool ok = Exporter().Export(_exportRoot, out ValidationReport report);

            // On failure, the message lists every report entry as "code message".
            Assert.True(ok, string.Join("; ", report.results.Select(r => r.code + " " + r.message)));
            string bundle = Path.Combine(_exportRoot, "Tale");
            JObject globals = JObject.Parse(File.ReadAllText(Path.Combine(bundle, "globals.json")));
            Assert.NotNull(globals["series"]["chapters"]["ch_1"]);
            Assert.False(string.IsNullOrEmpty((string)globals["export_id"]));
            // Each chapter gets its own JSON file named by its id; the first chapter is ch_1.
            JObject chapter = JObject.Parse(File.ReadAllText(Path.Combine(bundle, "chapters", "ch_1.json")));
            Assert.Contains("english", chapter["supportedLanguages"].Select(l => ((string)l).ToLowerInvariant()));
            Assert.Contains(Directory.GetFiles(Path.Combine(bundle, "chapters"), "*.json"),
                f => File.ReadAllText(f).Contains("Once upon a time"));
        }

        [Fact]
        public void ValidationErrors_BlockTheExport()
        {
            StoryRegistry registry = CreateTale();
            // A Choice with no outgoing links and a chapter with no Beginning should give two
            // separate errors: EMPTY_FORK for the element and NO_BEGINNING for ch_1.
            string choice = registry.CreateElementAt(ElementType.Choice, new Vector2(0, 0)).id;
            registry.SaveAll();

            bool ok = Exporter().Export(_exportRoot, out ValidationReport report);

            Assert.False(ok);
            Assert.Contains(report.Errors, r => r.code == "NO_BEGINNING" && r.chapterId == "ch_1");
            Assert.Contains(report.Errors, r => r.code == "EMPTY_FORK" && r.elementId == choice);
            // A blocked export must not leave even the bundle folder behind.
            Assert.False(Directory.Exists(Path.Combine(_exportRoot, "Tale")));
        }
    }
}
