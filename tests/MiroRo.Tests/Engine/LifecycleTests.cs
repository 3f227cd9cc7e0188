// Tests of the engine stand-in's core: lifecycle order, Destroy, SetActive, coroutines, RectTransform maths, PlayerPrefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Engine
{
    /// <summary>
    /// Every test class in the "Engine" collection shares it, so xUnit runs them one after another.
    /// They all touch static engine state such as EngineLoop and, here, Recorder.Events.
    /// </summary>
    [Collection("Engine")]
    public class LifecycleTests
    {
        /// <summary>Writes "object:Message" for each message it receives into one shared list.</summary>
        private class Recorder : MonoBehaviour
        {
            /// <summary>
            /// Static, so every Recorder in every test writes to the same list. The constructor
            /// clears it before each test, and tests that build objects first clear it again after
            /// their setup frame.
            /// </summary>
            public static readonly List<string> Events = new List<string>();

            /// <summary>
            /// Entries use the GameObject's name, so the order across several objects can be
            /// checked, as with "p:OnDisable" before "p:OnDestroy".
            /// </summary>
            private void Awake() => Events.Add(name + ":Awake");
            private void OnEnable() => Events.Add(name + ":OnEnable");
            private void Start() => Events.Add(name + ":Start");
            private void Update() => Events.Add(name + ":Update");
            private void LateUpdate() => Events.Add(name + ":LateUpdate");
            private void OnDisable() => Events.Add(name + ":OnDisable");
            private void OnDestroy() => Events.Add(name + ":OnDestroy");
        }

        /// <summary>
        /// Has no members; it only gives coroutines a MonoBehaviour and GameObject to run on.
        /// </summary>
        private class Runner : MonoBehaviour { }

        /// <summary>
        /// xUnit builds a new instance for each test, so resetting the engine, setting Pace and
        /// clearing the event list happen before every test.
        /// </summary>
        public LifecycleTests()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            Recorder.Events.Clear();
        }

        [Fact]
        public void AwakeAndOnEnableRunAtAddComponentThenStartBeforeFirstUpdate()
        {
            var go = new GameObject("a");
            go.AddComponent<Recorder>();
            // Checked before any frame runs: Awake and OnEnable happen inside AddComponent itself.
            Assert.Equal(new[] { "a:Awake", "a:OnEnable" }, Recorder.Events);

            // Over two frames, Start runs once at the head of the first, then each frame adds one
            // Update and one LateUpdate.
            EngineLoop.RunFrame();
            EngineLoop.RunFrame();

            Assert.Equal(new[] { "a:Awake", "a:OnEnable", "a:Start", "a:Update", "a:LateUpdate", "a:Update", "a:LateUpdate" },
                Recorder.Events);
        }

        [Fact]
        public void DestroyTakesEffectAtEndOfFrameForObjectAndChildren()
        {
            var parent = new GameObject("p");
            var child = new GameObject("c");
            child.transform.SetParent(parent.transform, false);
            Recorder rec = child.AddComponent<Recorder>();
            parent.AddComponent<Recorder>();
            // One frame lets both components start; clearing afterwards leaves only the events
            // that Destroy causes.
            EngineLoop.RunFrame();
            Recorder.Events.Clear();

            // Only the parent is destroyed; the child must go with it.
            UnityEngine.Object.Destroy(parent);
            // Until the frame ends, the parent still compares non-null and keeps its child.
            Assert.True(parent != null);
            Assert.Equal(1, parent.transform.childCount);

            EngineLoop.RunFrame();

            // The variables still hold the objects, yet == null, the bool conversion and
            // Equals(null) all report them destroyed, as Unity's object equality does.
            Assert.True(parent == null);
            Assert.True(child == null);
            Assert.True(rec == null);
            Assert.False(child);
            Assert.True(rec.Equals(null));
            Assert.Contains("c:OnDisable", Recorder.Events);
            Assert.Contains("c:OnDestroy", Recorder.Events);
            // For the same object, OnDisable must come before OnDestroy.
            Assert.True(Recorder.Events.IndexOf("p:OnDisable") < Recorder.Events.IndexOf("p:OnDestroy"));
            Assert.Null(UnityEngine.Object.FindObjectOfType<Recorder>());
        }

        [Fact]
        public void SetActiveFalseDisablesChildrenAndTrueEnablesThemAgain()
        {
            var parent = new GameObject("p");
            var child = new GameObject("c");
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<Recorder>();
            EngineLoop.RunFrame();
            Recorder.Events.Clear();

            // OnDisable reaches the child at once, before any frame. Its own active flag stays
            // true while activeInHierarchy turns false.
            parent.SetActive(false);
            Assert.Equal(new[] { "c:OnDisable" }, Recorder.Events);
            Assert.True(child.activeSelf);
            Assert.False(child.activeInHierarchy);
            EngineLoop.RunFrame();
            Assert.DoesNotContain("c:Update", Recorder.Events);

            parent.SetActive(true);
            // Re-enabling adds only OnEnable: there is no second Awake or Start.
            Assert.Equal(new[] { "c:OnDisable", "c:OnEnable" }, Recorder.Events);
        }

        [Fact]
        public void CoroutinesWaitScaledSecondsNestedRoutinesAndEndOfFrame()
        {
            // Each frame advances time by 0.1 s, which is what WaitForSeconds counts against.
            EngineLoop.StepSeconds = 0.1;
            var runner = new GameObject("r").AddComponent<Runner>();
            var log = new List<string>();

            IEnumerator Inner()
            {
                yield return null;
                yield return null;
                log.Add("inner done " + Time.frameCount);
            }

            IEnumerator Outer()
            {
                log.Add("started " + Time.frameCount);
                yield return new WaitForSeconds(0.25f);
                log.Add("waited " + Time.frameCount);
                // Yielding a bare IEnumerator nests it, so Outer resumes only when Inner finishes
                // two frames later, on frame 5.
                yield return Inner();
                // Yielding the Coroutine returned by StartCoroutine waits for that separate
                // routine the same way, so it finishes on frame 7.
                yield return runner.StartCoroutine(Inner());
                // Resumes at the end of the same frame 7, not on frame 8.
                yield return new WaitForEndOfFrame();
                log.Add("end of frame " + Time.frameCount);
            }

            // StartCoroutine runs Outer up to its first yield right away, so "started 0" is logged
            // before any frame.
            Coroutine co = runner.StartCoroutine(Outer());
            Assert.Equal(new[] { "started 0" }, log);

            EngineLoop.RunFrames(8);

            // 0.25 s at 0.1 s a frame is over on frame 3; each Inner takes two more frames.
            Assert.Equal(new[] { "started 0", "waited 3", "inner done 5", "inner done 7", "end of frame 7" }, log);

            // A routine stops with its GameObject going inactive.
            int count = 0;
            IEnumerator Forever() { while (true) { count++; yield return null; } }
            // The first pass runs at once and makes count 1.
            runner.StartCoroutine(Forever());
            runner.gameObject.SetActive(false);
            // SetActive(false) stopped the routine, so three frames add nothing.
            EngineLoop.RunFrames(3);
            Assert.Equal(1, count);
        }

        [Fact]
        public void RectTransformRectFollowsAnchorsPivotAndParentSize()
        {
            // A root rect is its sizeDelta; placed so its lower-left corner is at the origin.
            var root = (RectTransform)new GameObject("root", typeof(RectTransform)).transform;
            // With the default centre pivot, the root's rect is (-200, -100, 400, 200); at
            // anchoredPosition (200, 100) it spans world (0, 0) to (400, 200).
            root.sizeDelta = new Vector2(400f, 200f);
            root.anchoredPosition = new Vector2(200f, 100f);

            var stretch = new GameObject("stretch").AddComponent<RectTransform>();
            stretch.SetParent(root, false);
            stretch.anchorMin = Vector2.zero;
            stretch.anchorMax = Vector2.one;
            stretch.offsetMin = new Vector2(10f, 20f);
            stretch.offsetMax = new Vector2(-30f, -40f);
            // Stretched anchors take the parent's 400 x 200 and subtract 10 + 30 across and 20 +
            // 40 down, giving 360 x 140. The centre pivot puts the rect's corner at (-180, -70).
            Assert.Equal(new Rect(-180f, -70f, 360f, 140f), stretch.rect);
            var corners = new Vector3[4];
            stretch.GetWorldCorners(corners);
            // The world lower-left is the parent's (0, 0) moved by offsetMin; the upper-right is
            // (400, 200) moved by offsetMax, giving (370, 160).
            Assert.Equal(new Vector3(10f, 20f, 0f), corners[0]);
            Assert.Equal(new Vector3(370f, 160f, 0f), corners[2]);

            // Pinned to the top-right corner, pivot at its own top-right.
            var corner = (RectTransform)new GameObject("corner", typeof(RectTransform)).transform;
            corner.SetParent(root, false);
            corner.anchorMin = corner.anchorMax = corner.pivot = Vector2.one;
            corner.sizeDelta = new Vector2(50f, 50f);
            corner.anchoredPosition = new Vector2(-5f, -5f);
            // The anchor is the parent's top-right, (200, 100) from the parent's pivot, and
            // anchoredPosition moves the pivot 5 back on each axis.
            Assert.Equal(new Vector3(195f, 95f, 0f), corner.localPosition);
            // The 50 x 50 rect ends at its pivot, so in world space it covers (345, 145) to (395,
            // 195). That puts (350, 150) inside and (398, 198) in the 5-unit gap outside.
            Assert.True(RectTransformUtility.RectangleContainsScreenPoint(corner, new Vector2(350f, 150f), null));
            Assert.False(RectTransformUtility.RectangleContainsScreenPoint(corner, new Vector2(398f, 198f), null));
            // With no camera, the screen point is used as a world point: (390, 190) less the pivot
            // at world (395, 195) gives (-5, -5).
            Assert.True(RectTransformUtility.ScreenPointToLocalPointInRectangle(corner, new Vector2(390f, 190f), null, out Vector2 local));
            Assert.Equal(new Vector2(-5f, -5f), local);

            // The parent growing carries both children with it.
            root.sizeDelta = new Vector2(800f, 200f);
            // At 800 wide the root spans world x from -200 to 600. The stretch keeps its offsets,
            // so its width is 800 - 40 = 760, and the corner's top-right follows to (600 - 5, 200
            // - 5).
            Assert.Equal(760f, stretch.rect.width);
            corner.GetWorldCorners(corners);
            Assert.Equal(new Vector3(595f, 195f, 0f), corners[2]);
        }

        [Fact]
        public void PlayerPrefsArePersistedToTheFileOnSave()
        {
            // A fresh directory per run keeps any earlier prefs file from leaking in.
            string dir = Path.Combine(Path.GetTempPath(), "miroro-prefs-" + Guid.NewGuid().ToString("N"));
            string before = Environment.GetEnvironmentVariable("PT_PERSISTENT_DATA_PATH");
            // The variable names the directory that holds prefs.json; its old value is kept so the
            // finally block can restore it.
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", dir);
            try
            {
                EngineLoop.Reset();
                PlayerPrefs.SetString("lang", "fr");
                PlayerPrefs.SetInt("seeded", 1);
                PlayerPrefs.Save();
                // Only checks that the key was written to the file, quoted as a JSON name.
                Assert.Contains("\"lang\"", File.ReadAllText(Path.Combine(dir, "prefs.json")));

                // Reset drops what is in memory, so these come back from the file.
                EngineLoop.Reset();
                Assert.Equal("fr", PlayerPrefs.GetString("lang", "en"));
                Assert.Equal(1, PlayerPrefs.GetInt("seeded"));
                Assert.True(PlayerPrefs.HasKey("seeded"));
                PlayerPrefs.DeleteKey("seeded");
                // DeleteKey removes the key, so HasKey turns false.
                Assert.False(PlayerPrefs.HasKey("seeded"));
            }
            finally
            {
                // Resets again so no prefs from this directory reach the next test. Setting the
                // variable back to null, when it was unset, removes it. A directory that cannot be
                // deleted is left behind.
                EngineLoop.Reset();
                Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", before);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
