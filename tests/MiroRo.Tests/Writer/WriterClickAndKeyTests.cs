// The Writer view and the illustrator with the mouse and keys: what a click at a control reaches, the sheet
// tags, the Enter that ends a quiz, a line edited on the page or outside, and a line on a fork's card.
using System.Collections.Generic;
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.Input;
using MiroRo.UI.Quiz;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace MiroRo.Tests.Writer
{
    /// <summary>
    /// Same engine collection, so these cases never run alongside the other Writer tests.
    /// </summary>
    [Collection("Engine")]
    public class WriterClickAndKeyTests : EngineTest
    {
        /// <summary>
        /// Filled by Open: the registry of the new tale, plus the beginning element's id and its
        /// sheet.
        /// </summary>
        private StoryRegistry _registry;
        private string _beginning, _sheet;

        public WriterClickAndKeyTests() : base("clicks") { }

        /// <summary>A new series with the layout maker and InputHandler, as GameManager joins them, in the Writer view.</summary>
        private WriterViewMode Open(bool enterWriter = true)
        {
            _registry = CreateTaleForWriter(out Element b);
            _beginning = b.id;
            _sheet = b.sheetId;
            // Camera.main finds a camera by the MainCamera tag, so the tag is what makes this
            // camera the main one.
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            new GameObject("LayoutMakerViewMode").AddComponent<LayoutMakerViewMode>();
            new GameObject("InputHandler").AddComponent<InputHandler>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            // One frame lets the components added above start before the Writer view is made.
            EngineLoop.RunFrame();
            // With enterWriter false the caller gets null and works through InputHandler and the
            // layout maker alone.
            if (!enterWriter) return null;
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            writer.Enter(true);
            EngineLoop.RunFrame();
            return writer;
        }

        private Element Line(string text, float top)
        {
            // The map x comes from the top: a line at 120 lands at x 2 and one at 240 at x 4,
            // while writerX is always 40.
            Element d = _registry.CreateElementAt(ElementType.Dialogue, new Vector2(top / 60f, 0f), _sheet, null);
            d.writerX = 40f;
            d.writerY = top;
            // The text is stored in the registry under the element's id.
            _registry.SetLocalizedText(d.id, text);
            return d;
        }

        private static Vector2 Centre(string name)
        {
            var rt = (RectTransform)GameObject.Find(name).transform;
            // With a null camera the world point is used as the screen point, which suits a
            // screen-space overlay canvas.
            return RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
        }

        private static void Click(Vector2 at)
        {
            // The button is held for one frame and let go on the next, so the view sees a press
            // and then a release at the same spot.
            UnityEngine.Input.SetMousePosition(at);
            UnityEngine.Input.SetMouseButton(0, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetMouseButton(0, false);
            EngineLoop.RunFrame();
        }

        private static void EditBubble(Element line)
        {
            // The click goes straight to the bubble's shell handler, so the edit starts without
            // any raycast.
            GameObject shell = GameObject.Find("Unit_" + line.id).transform.Find("DialogueBubble/BubbleShell").gameObject;
            shell.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
        }

        [Fact]
        public void Illustrator_AddAPicture_TakesTheRaycastAtItsCentre()
        {
            WriterViewMode writer = Open();
            writer.SetPersona(WriterViewMode.Persona.Illustrator);
            EngineLoop.RunFrame();

            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = Centre("AddPicture") }, hits);

            // hits[0] is the topmost result, so nothing may lie over the button's centre.
            Assert.Equal("AddPicture", hits[0].gameObject.name);
        }

        [Fact]
        public void ClickOnTheRiskJar_ArmsRisk_NotTheBin()
        {
            Open();

            Click(Centre("Jar_Risk"));

            // The step description must name CreateRisk, showing the jar's click armed risk
            // instead of reaching the bin behind it.
            Assert.Contains("CreateRisk", QuizRunner.Instance.DriveDescribeStep());
        }

        [Fact]
        public void UnnamedSheet_TagReadsItsNumber_AndARenameShowsAtOnce()
        {
            Open();
            TMP_Text Tag() => GameObject.Find("BlackboardCard_" + _sheet).transform.Find("NameTag/TagText").GetComponent<TMP_Text>();
            // A sheet with no name shows its number, here "Sheet 1".
            Assert.Equal("Sheet 1", Tag().text);

            InputHandler.Instance.OpenSheetRenameQuiz(_sheet);
            QuizRunner.Instance.SubmitTextValue("Kitchen", null);
            // After the rename and a single frame the tag must already read the new name, with no
            // rebuild of the page.
            EngineLoop.RunFrame();

            Assert.Equal("Kitchen", Tag().text);
        }

        [Fact]
        public void EnterEndingAnElementsQuiz_DoesNotAlsoOpenTheLayoutMakerOnTheSelectedCard()
        {
            // No Writer view here; the beginning is selected and a Description is pending, which
            // starts a quiz that reads the typed text.
            Open(false);
            InputHandler.Instance.SetSelection(_beginning);
            InputHandler.Instance.SetPendingElementType(ElementType.Description);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetInputString("Rain on the window.");
            EngineLoop.RunFrame();

            // Return is held for one frame; it must close the quiz without also opening the layout
            // maker on the card that is still selected.
            UnityEngine.Input.SetKey(KeyCode.Return, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetKey(KeyCode.Return, false);

            Assert.False(QuizRunner.Instance.IsActive);
            Assert.False(LayoutMakerViewMode.Instance.IsActive);
        }

        [Fact]
        public void LineEditedIntoADuplicate_AsksToBeToldApart()
        {
            WriterViewMode writer = Open();
            Line("Hello there", 120f);
            Element other = Line("Goodbye now", 240f);
            writer.BuildFilmstrip();

            EditBubble(other);
            // The new text equals the other line's text, so the quiz must go on to a
            // differentiator step instead of closing.
            QuizRunner.Instance.SubmitTextValue("Hello there", null);

            Assert.Contains("step 'differentiator_1'", QuizRunner.Instance.DriveDescribeStep());
        }

        [Fact]
        public void LineRewrittenOutside_RedrawsItsBubble()
        {
            // The bank manager is created before Open, so the bank files exist for the save.
            new GameObject("Banks").AddComponent<BankManagerBehaviour>();
            WriterViewMode writer = Open();
            Element line = Line("Once upon a time", 120f);
            // Saving writes the line's text into the English language bank that is edited below.
            _registry.SaveAll();
            writer.BuildFilmstrip();
            EngineLoop.RunFrame();

            // A write within 100 ms of the editor's own save would pass for that save.
            System.Threading.Thread.Sleep(200);
            // Banks comes from the base class and gives the path of the language bank file.
            string file = Banks(Path.Combine("chapters", "language_bank_english.csv"));
            File.WriteAllText(file, File.ReadAllText(file).Replace("Once upon a time", "Long ago"));

            // Frames run until the bubble shows the new wording; the file change must reach the
            // drawn unit.
            RunFramesUntil(() => GameObject.Find("Unit_" + line.id).GetComponentInChildren<TMP_Text>().text.Contains("Long ago"));
        }

        [Fact]
        public void LinePlacedLowOnAForksCard_TakesTheClick_AndTheCardGrowsToHoldIt()
        {
            WriterViewMode writer = Open();
            writer.DriveSpawnFork();
            // Five frames let the spawned fork and its cases be drawn.
            EngineLoop.RunFrames(5);
            Element front = _registry.GetElement(_registry.GetAllElements().Find(e => e.IsFork).outgoingConnections[0]);
            // The line is placed 300 below the case's own writerY, low on the card.
            writer.DrivePlaceAt(120f, front.writerY + 300f);
            EngineLoop.RunFrame();
            // The new line is found by its branchId, which must be the case's id.
            Element line = _registry.GetAllElements().Find(e => e.branchId == front.id);

            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = Centre("Unit_" + line.id) }, hits);
            Assert.Equal("BubbleShell", hits[0].gameObject.name);
            var unit = (RectTransform)GameObject.Find("Unit_" + line.id).transform;
            var endings = (RectTransform)GameObject.Find("LeafFlow").transform;
            // World y grows upward, so the top of LeafFlow lying below the bottom of the unit
            // shows the card grew past the line.
            Assert.True(endings.TransformPoint(endings.rect.max).y < unit.TransformPoint(unit.rect.min).y);
        }

        [Fact]
        public void EscOnAHistoryCheckValueStep_TakesThePickerAwayWithTheQuiz()
        {
            // What the History Check jar arms; its quiz picks the value to check from the Logic manager's values.
            Open(false);
            // The Logic manager panel supplies the values that the check-value step picks from.
            new GameObject("LogicManagerPanel").AddComponent<MiroRo.UI.LogicManagerPanel>();
            InputHandler.Instance.SetPendingElementType(ElementType.EvaluateCase);
            EngineLoop.RunFrame();
            // Arming EvaluateCase must open the value picker at once.
            Assert.True(MiroRo.UI.ValuePickerPanel.Instance.IsOpen);

            UnityEngine.Input.SetKey(KeyCode.Escape, true);
            // Escape is held for one frame; it must close both the quiz and the picker.
            EngineLoop.RunFrame();
            UnityEngine.Input.SetKey(KeyCode.Escape, false);

            Assert.False(QuizRunner.Instance.IsActive);
            Assert.False(MiroRo.UI.ValuePickerPanel.Instance.IsOpen);
        }
    }
}
