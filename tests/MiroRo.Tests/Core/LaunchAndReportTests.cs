// The licence card at start, the feedback report's rules, the phone QR code and the toasts every job
// reports through.
using System;
using System.IO;
using MiroRo.Analytics;
using MiroRo.Core;
using MiroRo.UI;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Core
{
    /// <summary>
    /// Part of the Engine collection, so xUnit runs these tests one after another with the other
    /// engine tests rather than in parallel.
    /// </summary>
    [Collection("Engine")]
    public class LaunchAndReportTests : EngineTest
    {
        public LaunchAndReportTests() : base("launch") { }

        public override void Dispose()
        {
            base.Dispose();
            // The button is released after the base clean-up, so a failed click test does not
            // leave it held for the next test.
            UnityEngine.Input.SetMouseButton(0, false);
        }

        /// <summary>The scene as the start builds it.</summary>
        private static void StartEditor()
        {
            // A camera tagged MainCamera, which Camera.main looks up, and a GameManager, then two
            // frames so their start-up code has run.
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            new GameObject("GameManager").AddComponent<GameManager>();
            EngineLoop.RunFrames(2);
        }

        [Fact]
        public void LicenceCard_BlocksTheLaunchUntilItsButtonIsPressed()
        {
            StartEditor();
            Assert.True(LicenceCard.IsBlockingLaunch);
            EngineLoop.RunFrames(5);
            Assert.True(LicenceCard.IsBlockingLaunch);   // time passing agrees to nothing
            Assert.True(LicenceCard.ShouldShow);

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 are opposite and their mean is the centre of the Agree button.
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find("Agree").transform).GetWorldCorners(corners);
            UnityEngine.Input.SetMousePosition((corners[0] + corners[2]) / 2f);
            UnityEngine.Input.SetMouseButton(0, true);
            EngineLoop.RunFrame();
            UnityEngine.Input.SetMouseButton(0, false);
            EngineLoop.RunFrames(2);

            Assert.False(LicenceCard.IsBlockingLaunch);
            Assert.False(LicenceCard.ShouldShow);
            EngineLoop.Reset();                          // a new launch remembers the agreement
            StartEditor();
            Assert.False(LicenceCard.IsBlockingLaunch);
        }

        [Fact]
        public void FeedbackReport_ScrubsPrivateDataAndKeepsTheTrailInOrder()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string scrubbed = BlackBox.Scrub($"{home}/Stories/a.csv mail ana@example.org Bearer abc.DEF-123");
            Assert.DoesNotContain(home + "/", scrubbed);
            Assert.DoesNotContain("ana@example.org", scrubbed);
            Assert.DoesNotContain("abc.DEF-123", scrubbed);
            Assert.Contains("~/Stories/a.csv", scrubbed);

            // Quoted text is replaced by its length: You came back. counts 14 characters, the
            // empty quote 0.
            Assert.Equal("said \"<14 chars>\" to \"<0 chars>\"", DiagnosticReport.ScrubQuoted("said \"You came back.\" to \"\""));
            // Neighbouring equal lines fold into one with a count, so the three leading a lines
            // become a (x3), while the last a, after b, stays separate.
            Assert.Equal("a (x3)\nb\na", DiagnosticReport.Dedupe("a\na\na\nb\na"));

            // Suffixing with _root keeps both entries unique to this run; the trail must list the
            // noted one before the consumed one, which follows a > marker.
            PulseLedger.Note("first-" + _root);
            PulseLedger.Consume("second-" + _root);
            string trail = PulseLedger.Trail();
            Assert.True(trail.IndexOf("first-" + _root) < trail.IndexOf("> second-" + _root));
        }

        [Fact]
        public void PhoneQrCode_IsASquareCodeWithItsQuietZoneAndFinder()
        {
            // With 4 pixels a module the four-module quiet zone is 16 pixels wide, so (16, top -
            // 16), with y counted from the bottom, is the finder's dark corner.
            Texture2D qr = QRCodeGenerator.Generate("http://192.168.1.20:8123/", 4);
            Assert.Equal(qr.width, qr.height);
            Assert.Equal(0, qr.width % 4);
            int top = qr.height - 1;
            Assert.Equal(Color.white, qr.GetPixel(0, top));                 // quiet zone
            Assert.Equal(Color.black, qr.GetPixel(4 * 4, top - 4 * 4));     // the finder's corner
            Assert.NotEqual(qr.width, QRCodeGenerator.Generate(new string('x', 200), 4).width);
        }

        [Fact]
        public void Toasts_ShowTheirButtonsAndGoAway()
        {
            // Half a second a frame, so the ten frames below run five seconds, long enough for the
            // plain toast to hide itself.
            EngineLoop.StepSeconds = 0.5;
            string zip = Path.Combine(_root, "Tale.zip");
            ZipShareToast.ShowSuccess("Saved as Tale.zip", zip, "link", "https://example.org/s/tale");
            // Show in folder opens the zip's folder, recorded as its file URI; Copy link puts the
            // third argument on the clipboard.
            GameObject.Find("Show in folder").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal(new Uri(_root).AbsoluteUri, Application.LastOpenedUrl);
            GameObject.Find("Copy link").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("link", GUIUtility.systemCopyBuffer);

            MessageToast.Show("Saved.");
            GameObject panel = GameObject.Find("MessageToast").transform.Find("Panel").gameObject;
            Assert.True(panel.activeSelf);
            Assert.Null(GameObject.Find("Show in folder"));                // a plain toast has no buttons
            EngineLoop.RunFrames(10);
            Assert.False(panel.activeSelf);
        }
    }
}
