// Tests for the Writer view's jobs on a new series: opening the view and building the page, placing
// an element, editing a line, moving a unit, the recycle bin, turning the page and a voice take.
using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.UI.Quiz;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace MiroRo.Tests.Writer
{
    /// <summary>
    /// Same engine collection, so these cases run one at a time.
    /// </summary>
    [Collection("Engine")]
    public class WriterJobsTests : EngineTest
    {
        private StoryRegistry _registry;
        private string _beginning, _sheet;

        public WriterJobsTests() : base("writer") { }

        /// <summary>A new series as the launcher makes it (a beginning on its own sheet), with the view's helpers.</summary>
        private WriterViewMode NewSeries()
        {
            // CreateTaleForWriter hands back the beginning element, whose id and sheet are kept
            // for the checks.
            _registry = CreateTaleForWriter(out Element b);
            _beginning = b.id;
            _sheet = b.sheetId;
            EngineLoop.RunFrame();
            // The view is returned without entering it, so a case can add lines first and then
            // call Enter.
            return new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
        }

        private Element Line(string text, float top)
        {
            // The element is made with no sheet, and the sheet is then set directly; x follows top
            // / 60 and writerX is always 40.
            Element d = _registry.CreateElementAt(ElementType.Dialogue, new Vector2(top / 60f, 0f), null, null);
            d.sheetId = _sheet;
            d.writerX = 40f;
            d.writerY = top;
            _registry.SetLocalizedText(d.id, text);
            return d;
        }

        private static GameObject Find(string name)
        {
            GameObject go = GameObject.Find(name);
            // Fails with the object's name when it is not drawn, instead of a bare null further
            // on.
            Assert.True(go != null, name + " is drawn");
            return go;
        }

        private static Vector2 ScreenOnPage(string sheet, float left, float top)
        {
            var stage = (RectTransform)Find("Page_" + sheet).transform;
            // Page spot to screen: page-local x is left − 360 and y is 600 − top, so left 100, top
            // 400 gives (−260, 200) before conversion.
            return RectTransformUtility.WorldToScreenPoint(null, stage.TransformPoint(new Vector3(left - 360f, 600f - top, 0f)));
        }

        [Fact]
        public void Enter_BuildsTheBoardAndThePage_ExitPutsTheWorldBack()
        {
            WriterViewMode writer = NewSeries();
            Element hello = Line("Hello there", 120f);

            writer.Enter(true);

            Assert.True(writer.IsActive);
            // WorldAsleep stays true while the view is open and must go back to false on Exit.
            Assert.True(WriterViewMode.WorldAsleep);
            Assert.Equal(_sheet, writer.CurrentSheetId);
            Find("BlackboardCard_" + _sheet);
            Find("Unit_" + hello.id);
            // Entering must record the current sheet as the chapter's last_sheet_id.
            Assert.Equal(_sheet, BankManager.Instance.ChapterConfig.Get(_registry.CurrentChapterId).last_sheet_id);

            writer.Exit();
            Assert.False(writer.IsActive);
            Assert.False(WriterViewMode.WorldAsleep);
        }

        [Fact]
        public void PlaceAt_PutsANewLineOnThePageWhereClicked()
        {
            WriterViewMode writer = NewSeries();
            writer.Enter(true);
            // Count taken before placing, so exactly one new element is expected.
            int before = _registry.GetElementsOnSheet(_sheet).Count;

            writer.DrivePlaceAt(300f, 240f);

            List<Element> on = _registry.GetElementsOnSheet(_sheet);
            Assert.Equal(before + 1, on.Count);
            Element placed = on.Find(e => e.elementType == ElementType.Dialogue);
            Assert.NotNull(placed);
            Assert.Equal(240f, placed.writerY, 1);
            // A line placed on the page must not be parked.
            Assert.False(placed.parked);
        }

        [Fact]
        public void ClickingABubble_EditsItsLineThroughTheQuiz()
        {
            WriterViewMode writer = NewSeries();
            Element hello = Line("Hello there", 120f);
            writer.Enter(true);

            GameObject shell = Find("Unit_" + hello.id).transform.Find("DialogueBubble/BubbleShell").gameObject;
            shell.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
            // The click must start the quiz and mark the view as editing text until the submit and
            // a frame have passed.
            Assert.True(QuizRunner.Instance.IsActive);
            Assert.True(writer.IsEditingText);
            QuizRunner.Instance.SubmitTextValue("Goodbye now", null);
            EngineLoop.RunFrame();

            Assert.False(writer.IsEditingText);
            Assert.Equal("Goodbye now", _registry.GetLocalizedText(hello.id));
        }

        [Fact]
        public void DroppingAUnit_MovesIt_OffThePageParksIt()
        {
            WriterViewMode writer = NewSeries();
            Element hello = Line("Hello there", 120f);
            writer.Enter(true);

            // A drop at top 600 must give pageLoc 10, which is 600 / 60.
            writer.DriveDropUnitAt(hello.id, 80f, 600f);
            Assert.Equal(80f, hello.writerX, 1);
            Assert.Equal(600f, hello.writerY, 1);
            Assert.Equal(10f, hello.pageLoc, 2);
            Assert.False(hello.parked);

            // x 2000 lies off the page: the unit is parked but keeps its sheet.
            writer.DriveDropUnitAt(hello.id, 2000f, 600f);
            Assert.True(hello.parked);
            Assert.Equal(_sheet, hello.sheetId);
        }

        [Fact]
        public void Bin_TakesAUnit_AndDraggingItBackOutRestoresIt()
        {
            WriterViewMode writer = NewSeries();
            Element hello = Line("Hello there", 120f);
            writer.Enter(true);

            // Recycling makes the element inactive data, and its entry is the first child of
            // BinContent.
            writer.RecycleUnit(hello.id, new Vector2(40f, 120f));
            EngineLoop.RunFrame();
            Assert.False(hello.IsActiveData);
            GameObject inBin = Find("BinContent").transform.GetChild(0).gameObject;

            // Dropped at page spot (100, 400); writerY is then only checked to fall between 300
            // and 500, not for an exact value.
            var drop = new PointerEventData(null) { position = ScreenOnPage(_sheet, 100f, 400f) };
            inBin.GetComponent<IEndDragHandler>().OnEndDrag(drop);

            Assert.True(hello.IsActiveData);
            Assert.Equal(_sheet, hello.sheetId);
            Assert.InRange(hello.writerY, 300f, 500f);
            Find("Unit_" + hello.id);
        }

        [Fact]
        public void Bin_DropOutsideThePage_LeavesItInTheBin()
        {
            WriterViewMode writer = NewSeries();
            Element hello = Line("Hello there", 120f);
            writer.Enter(true);
            writer.RecycleUnit(hello.id, new Vector2(40f, 120f));
            EngineLoop.RunFrame();
            GameObject inBin = Find("BinContent").transform.GetChild(0).gameObject;

            // Screen point (5, 5) is outside the page, so the unit must stay in the bin.
            inBin.GetComponent<IEndDragHandler>().OnEndDrag(new PointerEventData(null) { position = new Vector2(5f, 5f) });

            Assert.False(hello.IsActiveData);
        }

        [Fact]
        public void DeleteSheet_OnlyEmptySheetsGo()
        {
            WriterViewMode writer = NewSeries();
            Line("Hello there", 120f);
            writer.Enter(true);

            // The sheet holds a line as well as the beginning, so it is not empty and the
            // beginning must stay active.
            writer.DriveDeleteSheet(_sheet);
            Assert.NotNull(_registry.GetElement(_beginning));
            Assert.True(_registry.GetElement(_beginning).IsActiveData);
        }

        [Fact]
        public void StemEnding_SwitchesBetweenTheEndAndATurnOfThePage()
        {
            WriterViewMode writer = NewSeries();
            Line("Hello there", 120f);
            writer.Enter(true);

            // True must add an active EndOfChapter; false must take it away and leave an active
            // Turn. Suspended elements count for neither.
            writer.DriveSetStemEnding(true);
            Assert.Contains(_registry.GetElementsOnSheet(_sheet), e => e.elementType == ElementType.EndOfChapter && !e.suspended);

            writer.DriveSetStemEnding(false);
            Assert.DoesNotContain(_registry.GetElementsOnSheet(_sheet), e => e.elementType == ElementType.EndOfChapter && !e.suspended);
            Assert.Contains(_registry.GetElementsOnSheet(_sheet), e => e.elementType == ElementType.Turn && !e.suspended);
        }

        /// <summary>
        /// Converts a point offset from the rect's anchored position, in its parent's space, to a
        /// screen point.
        /// </summary>
        private static Vector2 Screen(RectTransform rt, Vector2 offset) =>
            RectTransformUtility.WorldToScreenPoint(null, rt.parent.TransformPoint((Vector3)(rt.anchoredPosition + offset)));

        private static void Mouse(WriterViewMode writer, Vector2 at, bool down)
        {
            UnityEngine.Input.SetMousePosition(at);
            UnityEngine.Input.SetMouseButton(0, down);
            EngineLoop.RunFrame();
            writer.HandleInput();
        }

        [Fact]
        public void DraggingTheExitArrowOntoItsPlus_TurnsThePageOntoANewSheet()
        {
            WriterViewMode writer = NewSeries();
            Line("Hello there", 120f);
            writer.Enter(true);
            EngineLoop.RunFrame();
            Transform arrows = Find("BlackboardArrows").transform;
            // The arrows are redrawn at the press, so both points are taken before it.
            Vector2 grip = Screen((RectTransform)arrows.Find("Arrow"), new Vector2(28f, 0f));
            Vector2 plus = Screen((RectTransform)arrows.Find("NewSheetZone"), Vector2.zero);

            // Press on the grip, move to the plus while held, then let go there.
            Mouse(writer, grip, true);
            Mouse(writer, plus, true);
            Mouse(writer, plus, false);
            UnityEngine.Input.SetMouseButton(0, false);

            // The destination half of the new Turn pair must lie on a new sheet, its paired half
            // must stay on the first sheet, and the view must follow onto the new sheet.
            Element dest = _registry.GetAllElements().Find(e => e.elementType == ElementType.Turn && e.IsTurnDestinationHalf);
            Assert.NotNull(dest);
            Assert.NotEqual(_sheet, dest.sheetId);
            Assert.Equal(_sheet, _registry.GetElement(dest.pairedTurnId).sheetId);
            Assert.Equal(dest.sheetId, writer.CurrentSheetId);
        }

        [Fact]
        public void VoiceTake_IsFiledWhereTheResolverFindsIt()
        {
            WriterViewMode writer = NewSeries();
            Element hello = Line("Hello there", 120f);
            writer.Enter(true);
            writer.SetPersona(WriterViewMode.Persona.VoiceActor);
            // With one line on the page, the voice actor's booth must pick that line.
            Assert.Equal(hello.id, writer.VoiceTheater.BoothLineId);

            writer.DriveVoiceTake(1f);

            DialogueData d = BankManager.Instance.Dialogues.Get(hello.id);
            // The take is looked up through the resolver from language, chapter and dialogue data,
            // not from a path the view reports.
            string path = VoiceFileResolver.ResolvePath(_registry.SelectedLanguage, _registry.CurrentChapterId, d);
            Assert.False(string.IsNullOrEmpty(path));
            Assert.EndsWith(".wav", path);
            // A canonical WAV header is 44 bytes, so a longer file holds recorded samples.
            Assert.True(new FileInfo(path).Length > 44);
        }
    }
}
