// One test per job through the program as the start joins it: Program.Main builds GameManager's scene, the
// harness (DriveHarness) opens the seed series, runs an example script from examples/ (copied beside the
// tests) and quits.
using System;
using System.IO;
using System.Threading;
using MiroRo.Data.Banks;
using MiroRo.Spell;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Jobs
{
    [Collection("Engine")]
    public class DriveScriptTests : IDisposable
    {
        private static readonly string[] DRIVE_VARS = { "PT_DRIVE_PROJECT", "PT_DRIVE_SCRIPT", "PT_DRIVE_DIR", "PT_PERSISTENT_DATA_PATH" };

        private readonly string _root;
        private readonly string _examples = Path.Combine(AppContext.BaseDirectory, "examples");
        private readonly string _series;

        public DriveScriptTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "miroro-drive-" + Guid.NewGuid().ToString("N"));
            _series = Path.Combine(_root, "Your Stories", "Demo");
            CopyTree(Path.Combine(_examples, "series", "Demo"), _series);
            Directory.CreateDirectory(Path.Combine(_root, "out"));
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            BankManager.Instance.Dispose();
            foreach (string v in DRIVE_VARS) Environment.SetEnvironmentVariable(v, null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void WriteScene_SavesTheSceneIntoTheSeriesBanks()
        {
            Assert.Equal(0, Drive("write-scene.json"));

            string positions = File.ReadAllText(Path.Combine(_series, "Banks", "element_positions.csv"));
            foreach (string row in new[] { "de_1,true,Description,sheet_b_1", "d_1,true,Dialogue,sheet_b_1", "d_2,true,Dialogue,sheet_b_1", "z_1,true,EndOfChapter,sheet_b_1" })
                Assert.Contains(row, positions);
            string bank = File.ReadAllText(Path.Combine(_series, "Banks", "chapters", "language_bank_english.csv"));
            Assert.Contains("Rain taps on the window of a small kitchen.", bank);
            Assert.Contains("You came back.,Mara", bank);
            Assert.Contains("I said I would.,Theo", bank);
        }

        [Fact]
        public void SpellCheck_SavesTheCorrectedLineAndTheIgnoredWord()
        {
            // The dictionary is read on a worker thread in real time, while the script's waits run on
            // the virtual clock; read it first (it is kept per process, as over an editor session).
            SpellDictionary english = SpellDictionary.For("English");
            english.BeginLoad();
            while (!english.TryFinishLoad() && english.LoadError == null) Thread.Sleep(10);

            Assert.Equal(0, Drive("spell-check.json"));

            string bank = File.ReadAllText(Path.Combine(_series, "Banks", "chapters", "language_bank_english.csv"));
            Assert.Contains("I will receive the letter from Kestrelholm tomorrow.,Mara", bank);
            Assert.Equal("kestrelholm", File.ReadAllText(Path.Combine(_series, "Spelling", "english.txt")).Trim());
        }

        [Fact]
        public void ExportAndServe_WritesTheBundleWithTheScene()
        {
            Assert.Equal(0, Drive("write-scene.json"));
            Assert.Equal(0, Drive("export-and-serve.json"));

            string bundle = Path.Combine(_root, "local-assets", "Demo");
            Assert.Contains("\"beginning_position\": \"b_1\"", File.ReadAllText(Path.Combine(bundle, "globals.json")));
            // The page reads in order, from the second line to the ending.
            Assert.Contains("\"jump\": \"z_1\"", File.ReadAllText(Path.Combine(bundle, "chapters", "ch_1.json")));
            Assert.Contains("You came back.", File.ReadAllText(Path.Combine(bundle, "chapters", "english.json")));
            Assert.True(File.Exists(Path.Combine(_root, "out", "report-export.txt")));
        }

        /// <summary>Runs the program once with the harness on an example script; returns its exit code.</summary>
        private int Drive(string script)
        {
            EngineLoop.Reset();
            BankManager.Instance.Dispose();
            // The harness's waits (settle 3 s, 0.3 s per action, the script's own) pass on the virtual clock.
            EngineLoop.Pace = false;
            EngineLoop.StepSeconds = 0.02;
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", _root);
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", "Demo");
            Environment.SetEnvironmentVariable("PT_DRIVE_SCRIPT", Path.Combine(_examples, script));
            Environment.SetEnvironmentVariable("PT_DRIVE_DIR", Path.Combine(_root, "out"));
            // A script that stops on an exception leaves the program running: quit it with code 2 instead of hanging.
            using (new Timer(_ => EngineLoop.Post(() => Application.Quit(2)), null, 120000, Timeout.Infinite))
                return MiroRo.Player.Program.Main();
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
