// Edits reaching disk through the auto-save as the bank behaviour runs it, outside edits coming in, and a new
// series' start: each read back from the series' CSVs.
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.Input;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Data
{
    [Collection("Engine")]
    public class SavingTests : EngineTest
    {
        public SavingTests() : base("saving")
        {
            EngineLoop.StepSeconds = 0.1;
        }

        /// <summary>A series "Tale" beside the bank behaviour, its first pending save already written.</summary>
        private static StoryRegistry OpenTale()
        {
            var host = new GameObject("Story");
            host.AddComponent<BankManagerBehaviour>();
            StoryRegistry registry = CreateTale(host);
            EngineLoop.RunFrame();
            return registry;
        }

        /// <summary>Longer than the auto-save delay.</summary>
        private static void WaitForAutoSave() => EngineLoop.RunFrames(15);

        [Fact]
        public void BankRowEdit_IsAutoSaved()
        {
            StoryRegistry registry = OpenTale();
            string caseId = registry.CreateElementAt(ElementType.EvaluateCase, new Vector2(0, 0)).id;
            WaitForAutoSave();

            // The history check's "and/or": ElementCreator writes the row and tells the registry, nothing more.
            new ElementCreator(registry, null, null).SetCaseMatch(caseId, "any");
            WaitForAutoSave();

            Assert.Contains(",any", File.ReadAllText(Banks("evaluate_cases.csv")));
        }

        [Fact]
        public void PositionChangedInPlace_IsWrittenBySave()
        {
            StoryRegistry registry = OpenTale();
            Element card = registry.CreateElementAt(ElementType.Sound, new Vector2(1, 1));
            WaitForAutoSave();

            // As DragController.EndDrag leaves a dragged card.
            card.position = new Vector2(6, 9);
            registry.Save();
            WaitForAutoSave();

            Assert.Contains(card.id + ",true,Sound,,6,9", File.ReadAllText(Banks("element_positions.csv")));
        }

        [Fact]
        public void OutsideEditUnderChapters_ReachesTheRegistry()
        {
            StoryRegistry registry = OpenTale();
            string line = registry.CreateElementAt(ElementType.Dialogue, new Vector2(0, 0)).id;
            registry.SetLocalizedText(line, "Once upon a time");
            registry.SaveAll();
            EngineLoop.RunFrame();

            // The writer rewrites the line in another program; a write within 100 ms of the editor's own
            // save would pass for that save.
            System.Threading.Thread.Sleep(200);
            string file = Banks(Path.Combine("chapters", "language_bank_english.csv"));
            File.WriteAllText(file, File.ReadAllText(file).Replace("Once upon a time", "Long ago"));
            RunFramesUntil(() => registry.GetLocalizedText(line) == "Long ago");
        }

        [Fact]
        public void SeriesCreatedAfterAnother_HasItsOwnStart()
        {
            StoryRegistry registry = CreateTale();
            registry.CreateElementAt(ElementType.Beginning, Vector2.zero);

            ProjectFolderManager.InitializeProject("Chapter 1", "Nachtzug", ProjectFolderManager.ProjectRoot.Yours);
            registry.InitializeNew(ProjectFolderManager.BanksPath, "Nachtzug", "English");
            string start = registry.CreateElementAt(ElementType.Beginning, Vector2.zero).id;
            registry.SaveAll();

            registry.LoadStory(ProjectFolderManager.BanksPath);
            Assert.Equal(start, registry.StartElementId);
        }
        [Fact]
        public void ChaptersBoard_ArrowDroppedOnEmptyBoard_UnlinkIsSaved()
        {
            StoryRegistry registry = OpenTale();
            // Chapter 1's page ends in an End of Chapter linked to chapter 2's Beginning.
            string first = registry.CreateElementAt(ElementType.Beginning, Vector2.zero, "sheet_b_1").id;
            string eoc = registry.CreateElementAt(ElementType.EndOfChapter, new Vector2(0, -2), "sheet_b_1").id;
            registry.UpdateElementConnections(first, new System.Collections.Generic.List<string> { eoc });
            ChapterConfigData second = BankManager.Instance.ChapterConfig.Create();
            second.name = "Chapter 2";
            BankManager.Instance.ChapterConfig.Update(second);
            string next = registry.CreateElementAt(ElementType.Beginning, new Vector2(10, 0), "sheet_b_2", second.Id).id;
            BankManager.Instance.SetChapterLink(eoc, next);
            registry.SaveAll();
            WaitForAutoSave();

            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            var board = new ChaptersBoard(canvas.transform);
            board.SetVisible(true);
            board.Refresh();
            // The arrowhead's grab point, where the board's own hit test finds it.
            object handle = ((System.Collections.IList)Field(board, "_handles"))[0];
            Vector2 tip = (Vector2)handle.GetType().GetField("tip").GetValue(handle);
            Vector2 at = ((RectTransform)Field(board, "_content")).TransformPoint(tip);

            foreach ((Vector2 mouse, bool down) in new[] { (at, false), (at, true), (at + new Vector2(-30, -300), true), (at + new Vector2(-60, -600), true), (at + new Vector2(-60, -600), false) })
            {
                UnityEngine.Input.SetMousePosition(mouse);
                UnityEngine.Input.SetMouseButton(0, down);
                EngineLoop.RunFrame();
                board.Tick(true);
            }
            Assert.Null(BankManager.Instance.GetChapterLinkTarget(eoc));
            WaitForAutoSave();

            Assert.Contains(",false," + eoc + "," + next, File.ReadAllText(Banks("chapter_links.csv")));
        }

        private static object Field(object owner, string name) =>
            owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);
    }
}
