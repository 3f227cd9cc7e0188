// The map's jobs driven through the program's own input, in the scene GameManager builds on the
// seed series examples/series/Demo: select, marquee, delete and undo; arming and placing an
// element by hotkey; a turn pair; the number keys that open the managers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Flow;
using MiroRo.Grid;
using MiroRo.Input;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Grid
{
    /// <summary>
    /// Each test builds the full scene from a fresh copy of the Demo series. It then acts only
    /// through simulated mouse and keys, checking the registry, the selection and the drawn cards.
    /// </summary>
    [Collection("Engine")]
    public class MapJobsTests : EngineTest
    {
        /// <summary>
        /// Set by OpenDemo; the tests that use it call OpenDemo first.
        /// </summary>
        private StoryRegistry _registry;

        public MapJobsTests() : base("map")
        {
            // A fixed 0.05 s step makes frame counts stand for fixed times: 7 frames is 0.35 s and
            // 10 frames is 0.5 s.
            EngineLoop.StepSeconds = 0.05;      // steady frames: the ghost's drop and the double-click window
        }

        public override void Dispose()
        {
            // Every key a test may have held is released, and one frame runs so the release is
            // read before teardown.
            foreach (KeyCode k in new[] { KeyCode.Mouse0, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.Delete, KeyCode.Z })
                UnityEngine.Input.SetKey(k, false);
            EngineLoop.RunFrame();
            base.Dispose();
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", null);
        }

        /// <summary>
        /// CallerFilePath gives this source file's path when compiled, so the seed series is found
        /// relative to the source tree, not the working directory.
        /// </summary>
        private static string Here([CallerFilePath] string path = "") => path;

        /// <summary>The scene as player/Program.cs makes it, on a copy of the Demo series, left on the map.</summary>
        private void OpenDemo()
        {
            // Three levels up from tests/MiroRo.Tests/Grid is the folder that holds examples.
            string seed = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Here()), "../../../examples/series/Demo/Banks"));
            // The test works on a copy under _root, so the seed series is never changed.
            string banks = Path.Combine(_root, "Your Stories", "Demo", "Banks");
            foreach (string f in Directory.GetFiles(seed, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(banks, Path.GetRelativePath(seed, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Set before GameManager is added, so it is in place while the scene is built; Dispose
            // clears it.
            Environment.SetEnvironmentVariable("PT_DRIVE_PROJECT", "Demo");
            var camera = new GameObject("Main Camera");
            // The MainCamera tag makes Camera.main return this camera, which ScreenOf relies on.
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            new GameObject("GameManager").AddComponent<GameManager>();
            EngineLoop.RunFrames(3);
            // The licence card is agreed to with its own button, as on a first launch.
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find("Agree").transform).GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right in that order.
            // The midpoint of corners 0 and 2 is the button's centre.
            Click((corners[0] + corners[2]) / 2f);
            Assert.False(LicenceCard.IsBlockingLaunch);
            _registry = StoryRegistry.Instance;
            Assert.NotNull(_registry.GetElement("b_1"));
            WriterViewMode.Instance.Exit();
            // The pointer rests at the centre of a 1920x1080 screen before the tests start
            // clicking.
            UnityEngine.Input.SetMousePosition(new Vector2(960f, 540f));
            EngineLoop.RunFrames(3);
        }

        /// <summary>Where a card is drawn on screen.</summary>
        private static Vector2 ScreenOf(string id)
        {
            // WorldToScreenPoint returns a Vector3; converting it to Vector2 drops the depth.
            foreach (var kv in CardManager.Instance.DriveVisuals())
                if (kv.Key == id) return Camera.main.WorldToScreenPoint(kv.Value.transform.position);
            throw new Xunit.Sdk.XunitException("no card for " + id);
        }

        private static void Frame(Vector2 mouse, bool down)
        {
            UnityEngine.Input.SetMousePosition(mouse);
            UnityEngine.Input.SetMouseButton(0, down);
            EngineLoop.RunFrame();
        }

        /// <summary>A plain click (press and release in place), then frames enough that the next is no double-click.</summary>
        private static void Click(Vector2 at)
        {
            // The button is released first, so the press that follows is a fresh edge even if a
            // button was still down.
            Frame(at, false);
            Frame(at, true);
            Frame(at, false);
            // Seven more frames, 0.35 s at the fixed step, keep the next click from pairing with
            // this one as a double-click.
            EngineLoop.RunFrames(7);
        }

        private static void Tap(params KeyCode[] keys)
        {
            // All keys go down in the same frame, so a chord such as Ctrl+Z is seen as one press,
            // then all come up together.
            foreach (KeyCode k in keys) UnityEngine.Input.SetKey(k, true);
            EngineLoop.RunFrame();
            foreach (KeyCode k in keys) UnityEngine.Input.SetKey(k, false);
            EngineLoop.RunFrame();
        }

        /// <summary>A line of dialogue on the Beginning's page at data x.</summary>
        private Element Line(float x)
        {
            // The line goes on the Demo Beginning's page. The two frames let its card be built
            // before the caller looks for it.
            Element d = _registry.CreateElementAt(ElementType.Dialogue, new Vector2(x, 0f), "sheet_b_1", null);
            EngineLoop.RunFrames(2);
            return d;
        }

        [Fact]
        public void Cards_ClickSelects_MarqueeSelectsTwo_DeleteRemoves_CtrlZBringsBack()
        {
            OpenDemo();
            // Three lines at data x 1, 2 and 3 sit in a row to the Beginning's right.
            Element d1 = Line(1f), d2 = Line(2f), d3 = Line(3f);

            Click(ScreenOf(d1.id));
            Assert.Equal(new[] { d1.id }, InputHandler.Instance.SelectedCardIds);

            // A click on empty board clears it; a shift-drag around d2 and d3 selects those two.
            Click(new Vector2(300f, 900f));
            Assert.Empty(InputHandler.Instance.SelectedCardIds);
            Vector2 a = ScreenOf(d1.id), b = ScreenOf(d2.id), c = ScreenOf(d3.id);
            // The marquee starts halfway between d1 and d2, 40 px below them, and ends half a
            // spacing past d3, 40 px above. With cards at screen x 100, 200 and 300, it spans x
            // 150 to 350, taking d2 and d3 but not d1.
            Vector2 from = (a + b) * 0.5f + new Vector2(0f, -40f), to = c + (c - b) * 0.5f + new Vector2(0f, 40f);
            UnityEngine.Input.SetKey(KeyCode.LeftShift, true);
            Frame(from, true);
            // A middle frame makes the drag move across frames, not jump from start to end.
            Frame((from + to) * 0.5f, true);
            Frame(to, true);
            Frame(to, false);
            UnityEngine.Input.SetKey(KeyCode.LeftShift, false);
            Assert.Equal(new HashSet<string> { d2.id, d3.id }, InputHandler.Instance.SelectedCardIds);

            Tap(KeyCode.Delete);
            Assert.Null(_registry.GetElement(d2.id));
            Assert.Null(_registry.GetElement(d3.id));
            Assert.NotNull(_registry.GetElement(d1.id));

            // One Ctrl+Z brings back both deleted elements, so the delete is undone as a single
            // step.
            Tap(KeyCode.LeftControl, KeyCode.Z);
            Assert.NotNull(_registry.GetElement(d2.id));
            Assert.NotNull(_registry.GetElement(d3.id));
            // Two frames give the card for a restored element time to be drawn again.
            EngineLoop.RunFrames(2);
            Assert.Contains(CardManager.Instance.DriveVisuals(), kv => kv.Key == d3.id);
        }

        [Fact]
        public void Hotkey_ArmsADialogue_QuizThenClickPlacesIt()
        {
            OpenDemo();
            Vector2 beginning = ScreenOf("b_1");
            Tap(KeyCode.D);
            Assert.True(QuizRunner.Instance.IsActive, "D opens the dialogue quiz");
            Assert.Equal(ElementType.Dialogue, InputHandler.Instance.QuizElementType);
            // The answers are the line, the speaker and a colour. The loop stops early if the quiz
            // closes sooner.
            foreach (string answer in new[] { "You came back.", "Mara", "#E5484D" })
            {
                if (!QuizRunner.Instance.IsActive) break;
                QuizRunner.Instance.SubmitTextValue(answer, null);
                EngineLoop.RunFrame();
            }
            Assert.False(QuizRunner.Instance.IsActive);
            // After the quiz the dialogue stays armed, waiting for a click on the board.
            Assert.Equal(ElementType.Dialogue, InputHandler.Instance.PendingCardType);

            // Placed a card's length after the Beginning, on its page, and linked from it.
            Click(beginning + new Vector2(45f, 0f));
            EngineLoop.RunFrames(10);               // the ghost's drop lands before the card is built
            Assert.Null(InputHandler.Instance.PendingCardType);
            Element placed = _registry.GetAllElements().Find(e => e.elementType == ElementType.Dialogue);
            Assert.NotNull(placed);
            Assert.Equal(new[] { placed.id }, InputHandler.Instance.SelectedCardIds);
            // Compared to one decimal place, so small float drift from the screen-to-data
            // conversion passes.
            Assert.Equal(1f, placed.position.x, 1);
            Assert.Equal("sheet_b_1", placed.sheetId);
            Assert.Equal("You came back.", _registry.GetLocalizedText(placed.id));
            Assert.Contains(CardManager.Instance.DriveVisuals(), kv => kv.Key == placed.id);
            Assert.Contains(placed.id, _registry.GetElement("b_1").outgoingConnections);
        }

        [Fact]
        public void TurnKey_TwoClicksMakeAPairedTurn_TheSecondOnItsOwnPage()
        {
            OpenDemo();
            Vector2 beginning = ScreenOf("b_1");
            Tap(KeyCode.T);
            Assert.True(InputHandler.Instance.IsPendingTurn);

            // The first click places the first turn on the Beginning's page and waits for a second
            // pin.
            Click(beginning + new Vector2(45f, 0f));
            Assert.True(InputHandler.Instance.IsAwaitingSecondTurnPin);
            // The second click, 400 px up, makes the partner turn. It gets its own page, named
            // "sheet_" plus its id.
            Click(beginning + new Vector2(45f, 400f));
            Assert.False(InputHandler.Instance.IsPendingTurn);

            List<Element> turns = _registry.GetAllElements().FindAll(e => e.elementType == ElementType.Turn);
            Assert.Equal(2, turns.Count);
            Element first = turns.Find(t => t.sheetId == "sheet_b_1");
            Element second = turns.Find(t => t != first);
            Assert.NotNull(first);
            // The pair is linked both ways, each turn holding the other's id.
            Assert.Equal(second.id, first.pairedTurnId);
            Assert.Equal(first.id, second.pairedTurnId);
            Assert.Equal("sheet_" + second.id, second.sheetId);
            Assert.Equal(new[] { second.id }, InputHandler.Instance.SelectedCardIds);
        }

        [Fact]
        public void NumberKeys_OpenTheFiveManagers_OneAtATime()
        {
            OpenDemo();
            // The panels are listed in the order of keys 1 to 5.
            Func<bool>[] open =
            {
                () => LookManagerPanel.Instance.IsOpen, () => ListenManagerPanel.Instance.IsOpen,
                () => LogicManagerPanel.Instance.IsOpen, () => LanguageManagerPanel.Instance.IsOpen,
                () => LegendManagerPanel.Instance.IsOpen
            };
            for (int n = 0; n < 5; n++)
            {
                // The KeyCode values Alpha1 to Alpha5 are consecutive, so adding n gives key n+1.
                Tap(KeyCode.Alpha1 + n);
                // After each key, exactly one manager must be open: the new one opens and the one
                // before it closes.
                for (int m = 0; m < 5; m++) Assert.True(open[m]() == (m == n), $"key {n + 1}: manager {m + 1}");
            }
            // Pressing 5 again while the fifth manager is open closes it.
            Tap(KeyCode.Alpha5);
            Assert.False(open[4]());
        }
    }
}
