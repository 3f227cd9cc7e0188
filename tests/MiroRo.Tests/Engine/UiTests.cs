// Tests for the engine stand-in's uGUI: raycast order, alpha hit testing, a click reaching a Button through Input and the EventSystem, a vertical layout.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace MiroRo.Tests.Engine
{
    [Collection("Engine")]
    public class UiTests
    {
        /// <summary>
        /// Makes an overlay canvas. Only a canvas with a GraphicRaycaster takes part in raycasts,
        /// as the "NoRaycaster" image shows.
        /// </summary>
        private static Canvas MakeCanvas(string name, int sortingOrder, bool raycaster)
        {
            var go = new GameObject(name);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            if (raycaster) go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        // An image stretched over its parent.
        private static Image MakeImage(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // A zero sizeDelta with full-stretch anchors makes the image exactly the parent's
            // rect.
            rt.sizeDelta = Vector2.zero;
            return go.AddComponent<Image>();
        }

        /// <summary>
        /// Returns names in the order RaycastAll sorts hits, front first. It needs an EventSystem
        /// made earlier in the test.
        /// </summary>
        private static List<string> HitNames(Vector2 point)
        {
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, hits);
            return hits.ConvertAll(h => h.gameObject.name);
        }

        [Fact]
        public void RaycastAll_PutsHigherSortingCanvasesAndLaterSiblingsFirst()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            new GameObject("EventSystem").AddComponent<EventSystem>();

            // Every image here covers its whole canvas, so each point hits every image that can be
            // hit.
            Canvas low = MakeCanvas("Low", 0, true);
            var scaler = low.gameObject.AddComponent<CanvasScaler>();
            // The 960 x 540 reference against the 1920 x 1080 screen gives a scale of 2 on both
            // axes.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(960f, 540f);
            MakeImage(low.transform, "Back");
            MakeImage(low.transform, "Front");
            // Ghost opts out through raycastTarget and Blocked through its CanvasGroup, so neither
            // is hit.
            MakeImage(low.transform, "Ghost").raycastTarget = false;
            MakeImage(low.transform, "Blocked").gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            MakeImage(MakeCanvas("High", 5, true).transform, "Top");
            // This canvas has the highest sortingOrder but no raycaster, so nothing on it is hit.
            MakeImage(MakeCanvas("Unraycast", 10, false).transform, "NoRaycaster");

            // The scaled root canvas covers the screen: 960 x 540 units at scale 2.
            var corners = new Vector3[4];
            ((RectTransform)low.transform).GetWorldCorners(corners);
            Assert.Equal(2f, low.scaleFactor, 3);
            Assert.Equal(960f, ((RectTransform)low.transform).rect.width, 3);
            Assert.Equal(new Vector3(1920f, 1080f, 0f), corners[2]);

            // Top comes first, from the canvas sorted at 5. Within Low, Front is the later sibling
            // and comes before Back.
            Assert.Equal(new[] { "Top", "Front", "Back" }, HitNames(new Vector2(100f, 100f)));
            // A point left of the screen hits nothing.
            Assert.Empty(HitNames(new Vector2(-5f, 100f)));
        }

        [Fact]
        public void AlphaHitTest_ClicksPassThroughSeeThroughPartsOfTheSprite()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            Canvas canvas = MakeCanvas("Canvas", 0, true);
            MakeImage(canvas.transform, "Back");
            Image bubble = MakeImage(canvas.transform, "Bubble");
            var tex = new Texture2D(2, 2);    // left column clear, right column opaque
            // Pixels fill row by row from the bottom: (0,0) clear, (1,0) white, (0,1) clear, (1,1)
            // white, so the left column is clear.
            tex.SetPixels(new[] { Color.clear, Color.white, Color.clear, Color.white });
            bubble.sprite = Sprite.Create(tex, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));

            // The bubble covers the screen, so x 100 lands on the clear left half; at the default
            // threshold it is still hit.
            Assert.Equal(new[] { "Bubble", "Back" }, HitNames(new Vector2(100f, 540f)));
            bubble.alphaHitTestMinimumThreshold = 0.5f;
            // At 0.5, the clear texel with alpha 0 lets the ray through to Back.
            Assert.Equal(new[] { "Back" }, HitNames(new Vector2(100f, 540f)));
            // x 1800 is in the opaque right half, alpha 1, so Bubble is hit again.
            Assert.Equal(new[] { "Bubble", "Back" }, HitNames(new Vector2(1800f, 540f)));
        }

        [Fact]
        public void Click_ThroughInputAndEventSystem_InvokesOnClickOnlyWhenReleasedOnTheButton()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            var es = new GameObject("EventSystem");
            es.AddComponent<EventSystem>();
            es.AddComponent<StandaloneInputModule>();
            Canvas canvas = MakeCanvas("Canvas", 0, true);
            var buttonGo = new GameObject("Button", typeof(RectTransform));
            buttonGo.transform.SetParent(canvas.transform, false);
            ((RectTransform)buttonGo.transform).sizeDelta = new Vector2(200f, 100f);   // centred: (860,490)..(1060,590)
            buttonGo.AddComponent<Image>();
            var button = buttonGo.AddComponent<Button>();
            int clicks = 0;
            button.onClick.AddListener(() => clicks++);

            // Sets the mouse state and then runs a frame, so the StandaloneInputModule acts on it.
            void Frame(float x, float y, bool down)
            {
                UnityEngine.Input.SetMousePosition(new Vector3(x, y, 0f));
                UnityEngine.Input.SetMouseButton(0, down);
                EngineLoop.RunFrame();
            }

            Frame(960f, 540f, false);
            // A frame with the button up is enough for the pointer to register as over the button.
            Assert.True(EventSystem.current.IsPointerOverGameObject());
            // Pressing selects the button but does not click it yet.
            Frame(960f, 540f, true);
            Assert.Equal(0, clicks);
            Assert.Same(buttonGo, EventSystem.current.currentSelectedGameObject);
            // Releasing on the button completes the click.
            Frame(960f, 540f, false);
            Assert.Equal(1, clicks);

            // Pressed on the button but released off it: no click.
            Frame(960f, 540f, true);
            // Drags off with the button still down, then releases at (100, 100), where no image
            // lies.
            Frame(100f, 100f, true);
            Frame(100f, 100f, false);
            Assert.Equal(1, clicks);
            Assert.False(EventSystem.current.IsPointerOverGameObject());

            // A non-interactable button ignores a full press and release on it.
            button.interactable = false;
            Frame(960f, 540f, true);
            Frame(960f, 540f, false);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void VerticalLayoutGroup_StacksActiveChildren_AndTheFitterSizesThePanel()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            Canvas canvas = MakeCanvas("Canvas", 0, false);
            var panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(canvas.transform, false);
            var panelRect = (RectTransform)panel.transform;
            // Height starts at 0; the ContentSizeFitter sets it from the layout.
            panelRect.sizeDelta = new Vector2(300f, 0f);
            var group = panel.AddComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(10, 10, 20, 20);
            group.spacing = 5f;
            group.childForceExpandHeight = false;
            panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            RectTransform Child(string name, float height)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(panel.transform, false);
                go.AddComponent<LayoutElement>().preferredHeight = height;
                return (RectTransform)go.transform;
            }
            RectTransform a = Child("A", 40f);
            // Neither the inactive child nor the one with ignoreLayout takes space, so only A and
            // B are stacked.
            Child("Hidden", 500f).gameObject.SetActive(false);
            Child("Ignored", 500f).GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform b = Child("B", 60f);

            // Runs the group and the fitter now, without waiting for a frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRect);
            Assert.Equal(145f, panelRect.rect.height, 3);   // 20 + 40 + 5 + 60 + 20
            // The width is 300 less the 10 + 10 side padding.
            Assert.Equal(280f, a.rect.width, 3);
            // x is the left padding 10 plus half of 280; y is the 20 top padding plus half of A's
            // 40, downwards.
            Assert.Equal(new Vector2(150f, -40f), a.anchoredPosition);   // pivot centre, 20 down from the top
            Assert.Equal(new Vector2(150f, -95f), b.anchoredPosition);   // 20 + 40 + 5 + 30

            // Layout is redone each frame without being asked.
            a.GetComponent<LayoutElement>().preferredHeight = 50f;
            EngineLoop.RunFrame();
            // With A at 50 the height is 20 + 50 + 5 + 60 + 20 = 155, and B moves to -(20 + 50 + 5
            // + 30).
            Assert.Equal(155f, panelRect.rect.height, 3);
            Assert.Equal(-105f, b.anchoredPosition.y, 3);
        }
    }
}
