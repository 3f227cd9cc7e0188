// Tests for the manager panels and the Deets pieces, in a series under a temporary persistentDataPath:
// picking a value or a sound, previewing a sound, Play, "where is this used", the lineup, renaming the
// series, and the Deets inspector editing a field, reordering and deleting cases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.Grid;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MiroRo.Tests.Panels
{
    /// <summary>
    /// Builds each manager panel or Deets piece on a fresh "Tale" series and works it the way a
    /// user would: invoking buttons found by name, driving picks, or feeding mouse and keyboard
    /// input frame by frame. Assertions then read the bank, the file system,
    /// Application.LastOpenedUrl or the panels' own state. Rows are found by the "Row_" prefix the
    /// panels give their buttons, and waits for file loads or launches run EngineLoop frames under
    /// a bound. WriteWav makes the silent audio the Listen test plays.
    /// </summary>
    [Collection("Engine")]
    public class PanelsTests : EngineTest
    {
        public PanelsTests() : base("panels") { }

        public override void Dispose()
        {
            // Stopped before the base Dispose resets the engine and deletes the root folder, which
            // holds the files the Play test exports.
            TheaterServer.Stop();
            base.Dispose();
        }

        /// <summary>
        /// Creates and saves a global whose description is the name its manager row shows, which is
        /// how the tests find "coins" and "brave".
        /// </summary>
        private static GlobalVariableData Global(string name, GlobalType type)
        {
            GlobalVariableData g = BankManager.Instance.Globals.Create();
            g.description = name;
            g.type = type;
            BankManager.Instance.Globals.Update(g);
            return g;
        }

        /// <summary>The row showing <paramref name="text"/>, or null.</summary>
        private static Button Row(Component panel, string text) =>
            panel.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "Row_" + text);

        /// <summary>
        /// For rows whose label carries more text after a known start; Ordinal keeps the match
        /// exact in case and culture.
        /// </summary>
        private static Button RowStarting(Component panel, string text) =>
            panel.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name.StartsWith("Row_" + text, StringComparison.Ordinal));

        private static void Click(Button button) => button.onClick.Invoke();

        [Fact]
        public void Logic_PickOffersOnlyTheKindAsked_AndClosingHandsBackNull()
        {
            CreateTale();
            GlobalVariableData coins = Global("coins", GlobalType.Number);
            Global("brave", GlobalType.Switch);
            var logic = new GameObject("Logic").AddComponent<LogicManagerPanel>();
            string got = "unset";

            // Number-only pick mode: the switch "brave" gets no row, and picking "coins" hands
            // back its id and closes the panel.
            logic.OpenPickMode(id => got = id, GlobalType.Number);
            Assert.Null(Row(logic, "brave"));
            Click(Row(logic, "coins"));
            Assert.Equal(coins.id, got);
            Assert.False(logic.IsOpen);

            // got still holds the id from the pick above, so null after Close shows that closing
            // without a pick calls back with null.
            logic.OpenPickMode(id => got = id);
            Assert.NotNull(Row(logic, "brave"));
            logic.Close();
            Assert.Null(got);
        }

        [Fact]
        public void ValuePicker_OffersANewValue_DrivePicks_AndAnEmptyPickCancels()
        {
            CreateTale();
            GlobalVariableData coins = Global("coins", GlobalType.Number);
            var answers = new List<string>();

            // The third argument adds the "A new value…" row, whose click answers NEW_VALUE;
            // opened for Word values, "coins" is a Number and gets no row, and DrivePick("")
            // cancels with null.
            ValuePickerPanel.EnsureExists().OpenPickMode(answers.Add, null, true);
            Click(Row(ValuePickerPanel.Instance, "A new value…"));
            ValuePickerPanel.EnsureExists().OpenPickMode(answers.Add, GlobalType.Word);
            Assert.Null(Row(ValuePickerPanel.Instance, "coins"));
            ValuePickerPanel.Instance.DrivePick("");
            ValuePickerPanel.EnsureExists().OpenPickMode(answers.Add);
            ValuePickerPanel.Instance.DrivePick(coins.id);

            // One answer per open, in order: NEW_VALUE, null, then the id of coins.
            Assert.Equal(new[] { ValuePickerPanel.NEW_VALUE, null, coins.id }, answers);
        }

        [Fact]
        public void Listen_PicksASound_AndPreviewsItsFileUntilStopped()
        {
            CreateTale();
            string audioDir = Path.Combine(BankManager.Instance.AssetsPath, "audio");
            Directory.CreateDirectory(audioDir);
            // Three seconds of 16-bit silence, long enough to be playing still when the asserts
            // run.
            WriteWav(Path.Combine(audioDir, "rain.wav"), seconds: 3);
            AudioManagerData rain = BankManager.Instance.AudioManager.Create();
            rain.description = "rain";
            // uri is relative to the audio folder.
            rain.uri = "rain.wav";
            BankManager.Instance.AudioManager.Update(rain);
            var listen = new GameObject("Listen").AddComponent<ListenManagerPanel>();

            string picked = null;
            listen.OpenPickMode(id => picked = id);
            Click(Row(listen, "rain"));
            Assert.Equal(rain.id, picked);

            string path = Path.Combine(audioDir, "rain.wav");
            // PlayPreview is static and takes the full path; IsPlaying compares against that same
            // path, so another file name reads false.
            ListenManagerPanel.PlayPreview(path);
            // The file loads off the main thread; its clip arrives at a later frame.
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); listen.GetComponent<AudioSource>() == null && clock.ElapsedMilliseconds < 5000;)
            {
                System.Threading.Thread.Sleep(5);
                EngineLoop.RunFrame();
            }
            Assert.True(listen.GetComponent<AudioSource>().isPlaying);
            Assert.True(ListenManagerPanel.IsPlaying(path));
            Assert.False(ListenManagerPanel.IsPlaying(Path.Combine(audioDir, "other.wav")));

            // StopPreview stops the source and turns IsPlaying false.
            ListenManagerPanel.StopPreview();
            Assert.False(ListenManagerPanel.IsPlaying(path));
            Assert.False(listen.GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void Legend_PlayExportsTheStoryAndOpensIt_ABlockedExportOpensNothing()
        {
            StoryRegistry registry = CreateTale();
            new GameObject("Exporter").AddComponent<TheaterExporter>();
            var legend = new GameObject("Legend").AddComponent<LegendManagerPanel>();
            // A Beginning connected to one dialogue line with text, so Play has a story to export.
            string beginning = registry.CreateElementAt(ElementType.Beginning, new Vector2(0, 0)).id;
            string dialogue = registry.CreateElementAt(ElementType.Dialogue, new Vector2(0, -2)).id;
            registry.UpdateElementConnections(beginning, new List<string> { dialogue });
            registry.SetLocalizedText(dialogue, "Once upon a time");
            registry.SaveAll();

            // Play sets IsLaunching at once; within a few frames it clears, and the exported
            // globals.json under local-assets plus a localhost URL ending in ?story=Tale show both
            // the export and the launch happened.
            legend.Play();
            Assert.True(legend.IsLaunching);
            for (int i = 0; i < 5 && legend.IsLaunching; i++) EngineLoop.RunFrame();
            Assert.False(legend.IsLaunching);
            Assert.True(File.Exists(Path.Combine(_root, "local-assets", "Tale", "globals.json")));
            Assert.StartsWith("http://localhost:", Application.LastOpenedUrl);
            Assert.EndsWith("?story=Tale", Application.LastOpenedUrl);

            // A choice that leads nowhere fails validation: nothing is opened.
            Application.OpenURL("about:blank");
            registry.CreateElementAt(ElementType.Choice, new Vector2(3, 0));
            registry.SaveAll();
            legend.Play();
            for (int i = 0; i < 5 && legend.IsLaunching; i++) EngineLoop.RunFrame();
            Assert.False(legend.IsLaunching);
            // LastOpenedUrl still holding the about:blank set before Play shows the blocked launch
            // opened nothing; resetting it first keeps the first run's URL from passing this
            // check.
            Assert.Equal("about:blank", Application.LastOpenedUrl);
        }

        [Fact]
        public void WhereUsed_ListsTheChoiceGatedOnAValue()
        {
            CreateTale();
            GlobalVariableData coins = Global("coins", GlobalType.Number);
            // A choice case gated on coins, giving coins a use for "where is this used" to list.
            ChoiceCaseData gated = BankManager.Instance.ChoiceCases.Create();
            gated.gate_global = coins.id;
            BankManager.Instance.ChoiceCases.Update(gated);
            var logic = new GameObject("Logic").AddComponent<LogicManagerPanel>();

            logic.Toggle();
            // The "Button_Used" button inside the coins row opens ReferencesPanel, whose row label
            // begins "Show If on choice" and goes on with more text, hence RowStarting.
            Click(Row(logic, "coins").GetComponentsInChildren<Button>().First(b => b.name == "Button_Used"));

            Assert.True(ReferencesPanel.Instance.IsOpen);
            Assert.NotNull(RowStarting(ReferencesPanel.Instance, "Show If on choice"));
        }

        [Fact]
        public void Lineup_OpensOneManagerAtATime()
        {
            CreateTale();
            var logic = new GameObject("Logic").AddComponent<LogicManagerPanel>();
            var look = new GameObject("Look").AddComponent<LookManagerPanel>();
            var lineup = new GameObject("Lineup").AddComponent<ManagersLineupPanel>();

            lineup.Toggle();
            // Lineup rows are labelled with a number, two spaces and the manager's name; a pick
            // opens that manager and closes the lineup.
            Click(Row(lineup, "3  Logic"));
            Assert.True(logic.IsOpen);
            Assert.False(lineup.IsOpen);

            lineup.Toggle();
            Click(Row(lineup, "1  Look"));
            Assert.True(look.IsOpen);
            // Opening Look through the lineup closes Logic, so only one manager is open at a time.
            Assert.False(logic.IsOpen);
        }

        [Fact]
        public void RenameSeries_RefusesABadName_ThenMovesTheFolder()
        {
            CreateTale();
            QuizRunner runner = new GameObject("Quiz").AddComponent<QuizRunner>();

            SeriesRenamer.Open();
            // A name with "/" is refused and the quiz stays open for another try; "Saga" is then
            // accepted.
            runner.SubmitTextValue("a/b", null);
            Assert.True(runner.IsActive);
            runner.SubmitTextValue("Saga", null);

            // The series folder is moved: Saga exists under the stories root and Tale is gone.
            string stories = SeriesFiles.RootPath(ProjectFolderManager.ProjectRoot.Yours);
            Assert.True(Directory.Exists(Path.Combine(stories, "Saga")));
            Assert.False(Directory.Exists(Path.Combine(stories, "Tale")));
        }

        [Fact]
        public void Deets_SelectionShowsFields_AndABoolFieldEditsTheBank()
        {
            StoryRegistry registry = CreateTale();
            string dialogue = registry.CreateElementAt(ElementType.Dialogue, new Vector2(0, 0)).id;
            var deets = new GameObject("Deets").AddComponent<DeetsPanel>();
            var cards = new GameObject("Cards").AddComponent<CardManager>();

            // Selecting through CardManager rather than DeetsPanel checks that the Deets panel
            // follows the card selection.
            cards.UpdateSelection(new HashSet<string> { dialogue }, false);
            DeetsBoolField field = deets.GetComponentsInChildren<DeetsBoolField>().First(f => f.name == "BoolField_no_bubble");
            // The bool field's button toggles no_bubble, and the change is written to the
            // dialogue's bank entry.
            Click(field.GetComponentInChildren<Button>());

            Assert.True(BankManager.Instance.Dialogues.Get(dialogue).no_bubble);
        }

        [Fact]
        public void Deets_CasesReorderByDrag_AndDeleteDownToOne()
        {
            StoryRegistry registry = CreateTale();
            string choice = registry.CreateElementAt(ElementType.Choice, new Vector2(0, 0)).id;
            // A new choice arrives with options of its own; deactivating them leaves only the
            // three added next, in a known order.
            foreach (ChoiceOptionData extra in BankManager.Instance.ChoiceOptions.GetByParent(choice).ToList())
                BankManager.Instance.ChoiceOptions.Deactivate(extra.id);
            string[] ids = { registry.AddChoiceOption(choice).id, registry.AddChoiceOption(choice).id, registry.AddChoiceOption(choice).id };
            var deets = new GameObject("Deets").AddComponent<DeetsPanel>();
            deets.OnSelectionChanged(choice);
            List<DeetsCaseRow> Rows() => deets.GetComponentsInChildren<DeetsCaseRow>()
                .Where(r => r.ChildData.Active).OrderBy(r => r.transform.GetSiblingIndex()).ToList();

            // The last case dragged up two rows becomes the first.
            DeetsCaseRow last = Rows()[2];
            // One row's height in screen pixels: the rect height times the canvas scale factor.
            float pitch = ((RectTransform)last.transform).rect.height * last.GetComponentInParent<Canvas>().scaleFactor;
            // Ending the drag 2 × pitch higher on screen moves the last row up two places, to the
            // top; both the bank order and the rows' sibling order follow.
            last.OnBeginDrag(new PointerEventData(null) { position = new Vector2(0f, 100f) });
            last.OnEndDrag(new PointerEventData(null) { position = new Vector2(0f, 100f + 2f * pitch) });
            Assert.Equal(new[] { ids[2], ids[0], ids[1] },
                BankManager.Instance.ChoiceOptions.GetByParent(choice).Select(o => o.id));
            Assert.Equal(new[] { ids[2], ids[0], ids[1] }, Rows().Select(r => r.ChildId));

            // With order ids[2], ids[0], ids[1], deleting the second row twice removes ids[0] and
            // then ids[1]; the lone row left has no "Side_×" button, so a choice can't drop below
            // one case.
            Click(Rows()[1].GetComponentsInChildren<Button>().First(b => b.name == "Side_×"));
            Click(Rows()[1].GetComponentsInChildren<Button>().First(b => b.name == "Side_×"));
            Assert.Equal(new[] { ids[2] }, BankManager.Instance.ChoiceOptions.GetByParent(choice).Select(o => o.id));
            Assert.Empty(Rows()[0].GetComponentsInChildren<Button>().Where(b => b.name == "Side_×"));
        }

        [Fact]
        public void Deets_ClickOnANumberField_TakesATypedValue()
        {
            StoryRegistry registry = CreateTale();
            string sound = registry.CreateElementAt(ElementType.Sound, new Vector2(0, 0)).id;
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<StandaloneInputModule>();
            new GameObject("TextInput").AddComponent<SimpleTextInput>();
            var deets = new GameObject("Deets").AddComponent<DeetsPanel>();
            deets.OnSelectionChanged(sound);
            // Frames let the panel build its fields and layout before the field's rect is
            // measured.
            EngineLoop.RunFrames(30);

            DeetsNumberField field = deets.GetComponentsInChildren<DeetsNumberField>().First(f => f.name == "NumberField_spotlight");
            var corners = new Vector3[4];
            ((RectTransform)field.transform).GetWorldCorners(corners);
            // corners[0] and corners[2] are the bottom-left and top-right world corners, so their
            // mean is the field's centre; up, down, up over three frames makes one click there.
            foreach (bool down in new[] { false, true, false })
            {
                UnityEngine.Input.SetMousePosition((corners[0] + corners[2]) * 0.5f);
                UnityEngine.Input.SetMouseButton(0, down);
                EngineLoop.RunFrame();
            }
            // The click opens SimpleTextInput on the field; typing "2.5" and pressing Return on
            // the following frames commits it to the sound's spotlight.
            Assert.True(SimpleTextInput.Instance.IsEditing);
            UnityEngine.Input.SetInputString("2.5");
            EngineLoop.RunFrame();
            UnityEngine.Input.SetKey(KeyCode.Return, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetKey(KeyCode.Return, false);

            Assert.Equal(2.5f, BankManager.Instance.Sounds.Get(sound).spotlight);
        }

        /// <summary>
        /// Writes a 16-bit mono PCM WAV of silence at 8000 samples per second: 2 bytes per sample,
        /// so 3 seconds gives a 48000-byte data chunk.
        /// </summary>
        private static void WriteWav(string path, int seconds)
        {
            const int rate = 8000;
            int bytes = rate * seconds * 2;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts everything after itself: the 36 header bytes that follow
                // plus the data, 48036 for 3 seconds.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // fmt chunk: size 16, PCM format 1, one channel, rate, byte rate rate × 2, block
                // align 2, 16 bits per sample.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                // The data chunk is its length followed by that many zero bytes, which is silence.
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes); w.Write(new byte[bytes]);
            }
        }
    }
}
