// The Writer view's reading-order pass on a page with a fork: it must settle, not flip a fork or
// its case's units between two places on every rebuild.
using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.Grid;
using MiroRo.UI.Quiz;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Writer
{
    [Collection("Engine")]
    public class ReadingOrderTests : IDisposable
    {
        private readonly string _root;
        private readonly List<string> _warnings = new List<string>();

        public ReadingOrderTests()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            BankManager.Instance.Dispose();
            _root = Path.Combine(Path.GetTempPath(), "miroro-order-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", _root);
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.Reset();
            BankManager.Instance.Dispose();
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private void OnLog(string message, string stack, LogType type)
        {
            if (type == LogType.Warning) _warnings.Add(message);
        }

        [Fact]
        public void ForkWithAUnitOnItsCase_SettlesAtItsCasesPlace()
        {
            StoryRegistry reg = new GameObject("Story").AddComponent<StoryRegistry>();
            new GameObject("CardManager").AddComponent<CardManager>();
            new GameObject("ConnectionRenderer").AddComponent<ConnectionRenderer>();
            new GameObject("ForkManager").AddComponent<ForkManager>();
            new GameObject("BubbleManager").AddComponent<BubbleManager>();
            new GameObject("QuizRunner").AddComponent<QuizRunner>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            ChapterFolderManager.InitializeForProject();
            reg.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            Element b = reg.CreateElementAt(ElementType.Beginning, Vector2.zero, null, null);
            b.sheetId = "sheet_" + b.id;
            EngineLoop.RunFrame();
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            writer.Enter(true);

            writer.DriveSpawnFork();
            writer.DriveAddContentToFork();
            for (int i = 0; i < 4; i++)
            {
                EngineLoop.RunFrame();
                writer.HandleInput();
            }
            writer.BuildFilmstrip();

            Element fork = reg.GetAllElements().Find(e => e.IsFork && e.IsActiveData);
            Element firstCase = reg.GetElement(fork.outgoingConnections[0]);
            Assert.Equal(firstCase.position.x, fork.position.x, 3);
            Assert.DoesNotContain(_warnings, w => w.Contains("still changing"));
        }
    

        [Fact]
        public void LineReadAfterATurningCase_SettlesInsteadOfSlidingDown()
        {
            StoryRegistry reg = new GameObject("Story").AddComponent<StoryRegistry>();
            new GameObject("CardManager").AddComponent<CardManager>();
            new GameObject("ConnectionRenderer").AddComponent<ConnectionRenderer>();
            new GameObject("ForkManager").AddComponent<ForkManager>();
            new GameObject("BubbleManager").AddComponent<BubbleManager>();
            new GameObject("QuizRunner").AddComponent<QuizRunner>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            ChapterFolderManager.InitializeForProject();
            reg.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            Element b = reg.CreateElementAt(ElementType.Beginning, Vector2.zero, null, null);
            b.sheetId = "sheet_" + b.id;
            EngineLoop.RunFrame();
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            writer.Enter(true);
            writer.DriveSpawnFork();
            writer.DriveAddContentToFork();
            // A line below the fork, as the map writes it: no writer row of its own.
            Element line = reg.CreateElementAt(ElementType.Dialogue, new Vector2(18f, 0f), b.sheetId, null);

            writer.BuildFilmstrip();
            writer.DriveToggleLeafTurn();
            for (int i = 0; i < 4; i++)
            {
                EngineLoop.RunFrame();
                writer.HandleInput();
            }
            float settled = line.position.x;
            writer.BuildFilmstrip();

            Assert.Equal(settled, line.position.x, 3);
            Assert.DoesNotContain(_warnings, w => w.Contains("still changing"));
        }
    }
}
