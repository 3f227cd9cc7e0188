// Faults found running the example jobs through the harness, each pinned through the program's own classes.
using System;
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Jobs
{
    [Collection("Engine")]
    public class JobRunTests : IDisposable
    {
        private readonly string _root;

        public JobRunTests()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            BankManager.Instance.Dispose();
            _root = Path.Combine(Path.GetTempPath(), "miroro-jobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", _root);
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            BankManager.Instance.Dispose();
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", null);
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void DriveRun_SavesTheSceneWhenTheProgramQuits()
        {
            // A harness run skips auto-save; its edits reach disk when the program quits, even though
            // the registry (made first, as GameManager does) is destroyed before the bank behaviour.
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", "Tale");
            StoryRegistry registry = new GameObject("StoryRegistry").AddComponent<StoryRegistry>();
            new GameObject("BankManagerBehaviour").AddComponent<BankManagerBehaviour>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            registry.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            EngineLoop.RunFrame();
            string banks = ProjectFolderManager.BanksPath;

            string id = registry.CreateElementAt(ElementType.Dialogue, new Vector2(2, 0), "sheet_b_1").id;
            registry.SetLocalizedText(id, "You came back.");
            Application.Quit(0);
            EngineLoop.Run();

            Assert.Contains(id + ",true,Dialogue,sheet_b_1", File.ReadAllText(Path.Combine(banks, "element_positions.csv")));
            Assert.Contains("You came back.", File.ReadAllText(Path.Combine(banks, "chapters", "language_bank_english.csv")));
        }
    }
}
