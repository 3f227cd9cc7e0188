// Tests for the map's input pieces that are in the build: the board pan/zoom gestures, making an
// element through the preview panel, and the frame stacking of a sheet, in a series under a
// temporary persistentDataPath.
using System;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.UI;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Grid
{
    /// <summary>
    /// Runs in the "Engine" collection and builds on EngineTest, so these tests share the simulated
    /// Input and EngineLoop one at a time.
    /// </summary>
    [Collection("Engine")]
    public class MapInputTests : EngineTest
    {
        public MapInputTests() : base("grid") { }

        public override void Dispose()
        {
            // Simulated button and key state outlives the test, so it is released before teardown.
            // Otherwise the next test in the collection would start with them held.
            UnityEngine.Input.SetMouseButton(0, false);
            UnityEngine.Input.SetKey(KeyCode.Return, false);
            base.Dispose();
        }

        /// <summary>
        /// Sets the pointer and button first, then runs one frame, so that frame reads the new
        /// input.
        /// </summary>
        private static void Frame(Vector2 mouse, bool down)
        {
            UnityEngine.Input.SetMousePosition(mouse);
            UnityEngine.Input.SetMouseButton(0, down);
            EngineLoop.RunFrame();
        }

        [Fact]
        public void Board_DragPansWithoutClicking_AndStillPressClicks()
        {
            RectTransform viewport = new GameObject("Viewport").AddComponent<RectTransform>();
            var gestures = new PanZoomGestures(null);
            int clicks = 0, changes = 0;
            gestures.OnClick = _ => clicks++;
            gestures.OnChanged = () => changes++;

            // Press at (500,500), drag to (560,470), then release: a move of +60, -30. The pan
            // should move right and down in pan terms (x > 0, y < 0), and the drag should not
            // count as a click.
            Frame(new Vector2(500, 500), true);
            gestures.HandleDrag(viewport, true);
            Frame(new Vector2(560, 470), true);
            gestures.HandleDrag(viewport, true);
            Frame(new Vector2(560, 470), false);
            gestures.HandleDrag(viewport, true);
            Assert.Equal(0, clicks);
            Assert.True(changes > 0);
            Assert.True(gestures.Nav.Pan.x > 0f && gestures.Nav.Pan.y < 0f, "pan follows the pointer");

            Vector2 pan = gestures.Nav.Pan;
            // A press and release only (2,1) apart counts as a click and leaves the pan exactly as
            // it was.
            Frame(new Vector2(700, 300), true);
            gestures.HandleDrag(viewport, true);
            Frame(new Vector2(702, 301), false);
            gestures.HandleDrag(viewport, true);
            Assert.Equal(1, clicks);
            Assert.Equal(pan, gestures.Nav.Pan);
        }

        [Fact]
        public void Board_PanClamp_KeepsSomeContentInView()
        {
            // Content spans -100..100 at zoom 1 in a view of half-width 400; 50 must stay in view.
            Vector2 far = PanZoomGestures.ClampPanToBounds(new Vector2(5000f, -5000f), 1f,
                new Vector2(-100f, -100f), new Vector2(100f, 100f), new Vector2(400f, 300f), 50f);
            // With content at -100..100 and half-extents 400x300, keeping 50 in view caps x at
            // 400+100-50 = 450 and y at -(300+100-50) = -350. Shifted by -350, the content spans y
            // -450..-250, so 50 of it stays inside the view's -300.
            Assert.Equal(new Vector2(450f, -350f), far);
            Vector2 near = PanZoomGestures.ClampPanToBounds(new Vector2(20f, -30f), 1f,
                new Vector2(-100f, -100f), new Vector2(100f, 100f), new Vector2(400f, 300f), 50f);
            // A pan already inside the limits comes back unchanged.
            Assert.Equal(new Vector2(20f, -30f), near);
        }

        [Fact]
        public void PreviewPanel_EnterMakesTheElementOffTheMap_EscCancels()
        {
            StoryRegistry registry = CreateTale();
            ElementPreviewPanel panel = new GameObject("Preview").AddComponent<ElementPreviewPanel>();
            string made = null;
            bool cancelled = false;

            // The first callback receives the new element's id; the second runs on cancel.
            panel.Open(ElementType.Description, id => made = id, () => cancelled = true);
            Assert.True(panel.IsOpen);
            // Return is held for one frame only, then released, so the panel sees a single press.
            UnityEngine.Input.SetKey(KeyCode.Return, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetKey(KeyCode.Return, false);

            Assert.False(panel.IsOpen);
            Element el = registry.GetElement(made);
            Assert.NotNull(el);
            Assert.Equal(ElementType.Description, el.elementType);
            // The new element is parked far left of the map, beyond x -5000, until it is placed.
            Assert.True(el.position.x < -5000f, "staged off the map until placed");

            panel.Open(ElementType.Action, _ => { }, () => cancelled = true);
            // Cancel runs the cancel callback and closes the panel; no Return is needed.
            panel.Cancel();
            Assert.True(cancelled);
            Assert.False(panel.IsOpen);
        }

        [Fact]
        public void FrameLayers_SeatPutsAFrameOnTopOfItsSheet()
        {
            StoryRegistry registry = CreateTale();
            // Two frames on the same sheet take places 0 and 1 in the order they were made.
            Element a = registry.CreateElementAt(ElementType.Frame, new Vector2(1f, 0f), "sheet_x");
            Element b = registry.CreateElementAt(ElementType.Frame, new Vector2(2f, 0f), "sheet_x");
            Assert.Equal(0, FrameLayers.PlaceOf(a.id));
            Assert.Equal(1, FrameLayers.PlaceOf(b.id));

            // Seat moves a to the top of its sheet. The stack then reads b, a, and a's stored
            // z_index becomes 1.
            FrameLayers.Seat(a.id);

            Assert.Equal(new[] { b.id, a.id }, FrameLayers.Stack("sheet_x").ConvertAll(e => e.id).ToArray());
            Assert.Equal(1, BankManager.Instance.Frames.Get(a.id).z_index);
        }
    }
}
