// The legend's character quizzes, the Listen manager's "+", and publishing a story's pictures and voice takes
// to the services stand-in, each reached the way its panel or menu reaches it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.Flow;
using MiroRo.Input;
using MiroRo.Tests.Hosts;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MiroRo.Tests.Panels
{
    /// <summary>
    /// Drives three panel flows end to end and checks what lands in the bank, the series' assets
    /// folder and the services' media folder. Each test builds its scene objects by hand, then
    /// answers the quiz through QuizRunner's drive and submit calls, in the order the flow asks its
    /// questions. PT_PICK_FILE supplies the file dialog's answer, and the services started by the
    /// base class keep uploads under svc in the test's root.
    /// </summary>
    [Collection("Engine")]
    public class LegendListenPublishTests : ServicesTest
    {
        public LegendListenPublishTests() : base("legend-listen-publish") { }

        public override void Dispose()
        {
            // Cleared first, with the account session, so neither carries into the next test; base
            // Dispose then resets the engine, deletes the root and stops the services.
            HostEnv.Set("PT_PICK_FILE", null);
            MiriRoAccount.ForgetSession();
            base.Dispose();
        }

        /// <summary>
        /// Clicks the button named "Row_" plus the label; First throws if the panel shows no such
        /// row, so a missing row fails the test at once.
        /// </summary>
        private static void Click(Component panel, string row) =>
            panel.GetComponentsInChildren<Button>().First(b => b.name == "Row_" + row).onClick.Invoke();

        [Fact]
        public void Legend_AddsACharacterAndRenamesItThroughItsRows()
        {
            CreateTale();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
            var legend = new GameObject("Legend").AddComponent<LegendManagerPanel>();

            legend.Toggle();
            // "Add a character" asks for a name and then a colour; the colour answer "red" is
            // expected to be stored as "#F13A2C".
            Click(legend, "Add a character");
            runner.SubmitTextValue("Mira", null);
            runner.SubmitTextValue("red", null);
            LegendCharacterData mira = BankManager.Instance.LegendCharacters.GetActive().Single();
            Assert.Equal(("Mira", "#F13A2C"), (mira.source_name, mira.color_hex));

            legend.Toggle();
            // Clicking the character's own row asks the same two questions again as a rename:
            // Single still finds one character, now with the new name.
            Click(legend, "Mira");
            runner.SubmitTextValue("Mira Bee", null);
            runner.SubmitTextValue("blue", null);
            Assert.Equal("Mira Bee", BankManager.Instance.LegendCharacters.GetActive().Single().source_name);
        }

        [Fact]
        public void Listen_PlusAddsAPickedSound_ThatASoundElementPicks()
        {
            StoryRegistry registry = CreateTale();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
            var listen = new GameObject("Listen").AddComponent<ListenManagerPanel>();
            string rain = Path.Combine(_root, "rain.wav");
            VoiceProduction.WriteWav(rain, new float[8000], 8000);

            listen.Toggle();
            // The first "+" picks rain.wav through PT_PICK_FILE; the second runs with no pick, and
            // Single below confirms it added nothing.
            HostEnv.Set("PT_PICK_FILE", rain);
            Click(listen, "+");
            HostEnv.Set("PT_PICK_FILE", null);
            Click(listen, "+");
            AudioManagerData sound = BankManager.Instance.AudioManager.GetActive().Single();
            // The picked file is copied into the series' assets under audio, and uri is relative
            // to that folder.
            Assert.True(File.Exists(Path.Combine(BankManager.Instance.AssetsPath, "audio", sound.uri)));

            // Starting a Sound element opens its quiz; between the answers "start" and "Instant",
            // the Listen row "rain" supplies the sound, so audio_id must equal the entry "+" made.
            new ElementCreator(registry, null, new TurnCreationController(registry, null, null)).SetPendingElementType(ElementType.Sound);
            runner.DriveSelectOption("start");
            Click(listen, "rain");
            runner.DriveSelectOption("Instant");
            Assert.Equal(sound.id, BankManager.Instance.Sounds.GetActive().Single().audio_id);
        }

        [Fact]
        public void Publish_UploadsTheStorysPictureAndTake()
        {
            StoryRegistry registry = CreateSmallTale();
            new GameObject("Exporter").AddComponent<TheaterExporter>();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
            Element beginning = registry.GetAllElements().First(e => e.elementType == ElementType.Beginning);
            DialogueData line = BankManager.Instance.Dialogues.GetActive().Single();
            // A frame using the "sky" stencil goes between the Beginning and the line and shares
            // the Beginning's sheet, so the story has a picture to publish.
            Element frame = registry.CreateElementAt(ElementType.Frame, new Vector2(0, -1));
            frame.stencilName = "sky";
            frame.sheetId = beginning.sheetId = "sheet_" + beginning.id;
            registry.UpdateElementConnections(beginning.id, new List<string> { frame.id });
            registry.UpdateElementConnections(frame.id, new List<string> { line.id });
            registry.SaveAll();
            // An 8 by 8 all-blue PNG, saved in the chapter's art folder under the stencil's name.
            var sky = new Texture2D(8, 8);
            sky.SetPixels(Enumerable.Repeat(Color.blue, 64).ToArray());
            string art = Path.Combine(BankManager.Instance.AssetsPath, "images", "art", "ch_1");
            Directory.CreateDirectory(art);
            File.WriteAllBytes(Path.Combine(art, "sky.png"), sky.EncodeToPNG());
            string takes = Path.Combine(BankManager.Instance.AssetsPath, "voiceover", "english", "ch_1");
            Directory.CreateDirectory(takes);
            // The take's file name comes from VoiceFileResolver for English and this line, so it
            // sits where the line's voice is looked up.
            VoiceProduction.WriteWav(Path.Combine(takes, VoiceFileResolver.BuildTokenedName("english", line) + ".wav"), new float[8000], 8000);

            StoryPublisher.Open();
            // Three answers lead to the code prompt; K7Q2-9XZM matches the code StartServices gave
            // the services, and the wait for step 'story' lets the code check finish over frames.
            runner.DriveSelectOption("Publish to the public");
            runner.DriveSelectOption("Continue to publish publicly");
            runner.DriveSelectOption("Continue to publish publicly");
            runner.SubmitTextValue("K7Q2-9XZM", null);
            RunFramesUntil(() => runner.DriveDescribeStep().Contains("step 'story'"));
            runner.SubmitTextValue("My Tale", null);
            runner.SubmitTextValue("Mo Ro", null);
            runner.DriveSelectOption("Add it");
            runner.SubmitTextValue("For fans of tea.", null);
            runner.DriveSelectOption("Share it!");

            string media = Path.Combine(_root, "svc", "media");
            // publish.json appearing in the project folder marks the end of the publish; the media
            // folder must then hold the picture, now as .webp, and the .wav take.
            RunFramesUntil(() => File.Exists(Path.Combine(ProjectFolderManager.CurrentProjectPath, "publish.json")));
            Assert.Contains(Directory.GetFiles(media), f => f.EndsWith(".webp"));
            Assert.Contains(Directory.GetFiles(media), f => f.EndsWith(".wav"));
        }
    }
}
