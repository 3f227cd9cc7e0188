// Faults found running the example jobs through the harness, each pinned through the program's own classes.
using System;
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Jobs
{
    [Collection("Engine")]
    public class JobRunTests : EngineTest
    {
        public JobRunTests() : base("jobs") { }

        public override void Dispose()
        {
            base.Dispose();
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", null);
            Environment.SetEnvironmentVariable("PT_MIC_WAV", null);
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
    
        [Fact]
        public void VoiceTake_HoldingSpace_RecordsTheMicrophoneIntoTheVoiceoverFolder()
        {
            // The stand-in microphone plays a WAV: a 220 Hz tone, 16-bit mono at 22050 Hz.
            string wav = Path.Combine(_root, "mic.wav");
            WriteTone(wav, 22050, 3f);
            Environment.SetEnvironmentVariable("PT_MIC_WAV", wav);
            StoryRegistry registry = NewSeriesWithLine();
            Element line = registry.GetElement("d_1");
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            writer.Enter(true);
            writer.SetPersona(WriterViewMode.Persona.VoiceActor);
            Assert.Equal(line.id, writer.VoiceTheater.BoothLineId);

            // Space is held for about a second while the frames run, as InputHandler drives the view.
            Frames(writer, 0.5);
            UnityEngine.Input.SetKey(KeyCode.Space, true);
            Frames(writer, 1.0);
            UnityEngine.Input.SetKey(KeyCode.Space, false);
            Frames(writer, 1.0);

            DialogueData d = BankManager.Instance.Dialogues.Get(line.id);
            string path = VoiceFileResolver.ResolvePath(registry.SelectedLanguage, registry.CurrentChapterId, d);
            Assert.Contains(Path.Combine("voiceover", "english", "ch_1"), path);
            Assert.True(new FileInfo(path).Length > 44 + 2 * 24000, "about a second of 16-bit samples");
        }

        [Fact]
        public void LeavingTheWriterView_IsNotUndoneByTheAutoEntry()
        {
            // The series opens in the Writer view (the launch screen enters it); the layout-maker
            // job leaves it for the whiteboard, and InputHandler must not put it straight back.
            StoryRegistry registry = NewSeriesWithLine();
            new GameObject("InputHandler").AddComponent<MiroRo.Input.InputHandler>();
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            BubbleManager.Instance.RecomputeBubbles();
            Assert.NotEmpty(BubbleManager.Instance.GetAllBubbles());
            writer.Enter(true);
            EngineLoop.RunFrame();

            writer.Exit();
            EngineLoop.RunFrame();
            EngineLoop.RunFrame();

            Assert.False(writer.IsActive);
        }

        /// <summary>A new series as the launcher makes it, with one line of dialogue (d_1) on its first page.</summary>
        private static StoryRegistry NewSeriesWithLine()
        {
            StoryRegistry registry = CreateTaleForWriter(out Element b);
            Element line = registry.CreateElementAt(ElementType.Dialogue, new Vector2(2f, 0f), b.sheetId, null);
            line.writerX = 40f;
            line.writerY = 120f;
            registry.SetLocalizedText(line.id, "You came back.");
            EngineLoop.RunFrame();
            return registry;
        }

        private static void Frames(WriterViewMode writer, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                EngineLoop.RunFrame();
                writer.HandleInput();
                System.Threading.Thread.Sleep(10);
            }
        }

        private static void WriteTone(string path, int rate, float seconds)
        {
            int n = (int)(rate * seconds);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
                w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(n * 2);
                for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 220 * i / rate)));
            }
        }
    }
}
