// Tests for the engine stand-in's IMGUI part: buttons answer a release inside them, GUILayout gives real rects.
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Engine
{
    [Collection("Engine")]
    public class ImguiTests
    {
        public sealed class ButtonProbe : MonoBehaviour
        {
            public int Clicks;

            private void OnGUI()
            {
                if (GUI.Button(new Rect(100f, 100f, 200f, 50f), "Go", GUI.skin.button)) Clicks++;
            }
        }

        public sealed class LayoutProbe : MonoBehaviour
        {
            public int Clicks;
            public Rect ButtonRect;

            private void OnGUI()
            {
                GUILayout.BeginArea(new Rect(100f, 50f, 400f, 300f), GUI.skin.box);
                GUILayout.Space(20f);
                if (GUILayout.Button("Go", GUI.skin.button, GUILayout.Height(40f))) Clicks++;
                ButtonRect = GUILayoutUtility.GetLastRect();
                GUILayout.EndArea();
            }
        }

        // IMGUI counts y from the top; Input counts it from the bottom of the 1920x1080 screen.
        private static void Click(float guiX, float guiY, float releaseX, float releaseY)
        {
            UnityEngine.Input.SetMousePosition(new Vector3(guiX, 1080f - guiY, 0f));
            UnityEngine.Input.SetMouseButton(0, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetMousePosition(new Vector3(releaseX, 1080f - releaseY, 0f));
            UnityEngine.Input.SetMouseButton(0, false);
            EngineLoop.RunFrame();
        }

        [Fact]
        public void Button_IsTrueOnlyWhenReleasedInsideAfterPressInside()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            var probe = new GameObject("probe").AddComponent<ButtonProbe>();
            for (int i = 0; i < 3; i++) EngineLoop.RunFrame();
            Assert.Equal(0, probe.Clicks);

            Click(150f, 120f, 160f, 125f);
            Assert.Equal(1, probe.Clicks);
            EngineLoop.RunFrame();
            Assert.Equal(1, probe.Clicks);

            // Pressed inside, released outside: no click.
            Click(150f, 120f, 600f, 600f);
            Assert.Equal(1, probe.Clicks);
        }

        [Fact]
        public void LayoutButton_GetsRealRectInsideAreaPadding_AndClicks()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            var probe = new GameObject("layout").AddComponent<LayoutProbe>();
            for (int i = 0; i < 3; i++) EngineLoop.RunFrame();

            // Box padding 4 + button margin 4 on the left; padding 4 + space 20 + margin 3 on top.
            Assert.Equal(new Rect(8f, 27f, 384f, 40f), probe.ButtonRect);

            // Area corner (100, 50) + the rect: (208, 97) lies in the button.
            Click(208f, 97f, 208f, 97f);
            Assert.Equal(1, probe.Clicks);
        }
    }
}
