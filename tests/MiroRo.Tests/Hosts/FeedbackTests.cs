// Send feedback through ComplaintBox's own form against the services stand-in (stubs/services), which keeps each
// complaint. Needs ComplaintBox (and so DiagnosticReport, TheaterServer) in the build (moved here from
// /work/notes/pending-tests/Hosts when they are).
using System;
using System.IO;
using System.IO.Compression;
using MiroRo.Data;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Hosts
{
    /// <summary>
    /// xUnit runs the classes in the "Engine" collection one after another, because they share
    /// static engine and bank state.
    /// </summary>
    [Collection("Engine")]
    public class FeedbackTests : ServicesTest
    {
        public FeedbackTests() : base("feedback") { }

        [Fact]
        public void SendFeedback_WithTheProjectsTextFiles()
        {
            StoryRegistry registry = CreateTale();
            // The project is saved first, so its files are on disk to be zipped into the
            // complaint.
            registry.SaveAll();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();

            ComplaintBox.Open();
            // The text is padded with spaces, and the stored complaint must hold it trimmed.
            runner.SubmitTextValue("  The fork button hides behind the map.  ", null);
            runner.DriveSelectOption("include");
            // The screens step is not always shown; when it is, it is declined so the send option
            // follows.
            if (runner.DriveDescribeStep().Contains("step 'screens'")) runner.DriveSelectOption("NOT allow");
            runner.DriveSelectOption("Send it to MiriRo");

            // The services host writes each complaint it receives as a file in this folder under
            // _root.
            string kept = Path.Combine(_root, "svc", "feedback");
            // Sending is asynchronous, so frames run until the first complaint file exists.
            RunFramesUntil(() => Directory.Exists(kept) && Directory.GetFiles(kept).Length > 0);
            JObject complaint = JObject.Parse(File.ReadAllText(Directory.GetFiles(kept)[0]));
            Assert.Equal("The fork button hides behind the map.", (string)complaint["text"]);
            Assert.Equal("Tale", (string)complaint["project"]);
            // Only the presence of install_uuid is checked, not its value.
            Assert.False(string.IsNullOrEmpty((string)complaint["install_uuid"]));
            // project_zip holds the project as a base64 zip, with entry paths relative to the
            // project folder and written with forward slashes.
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)complaint["project_zip"]))))
                Assert.NotNull(zip.GetEntry("Banks/globals.csv"));
        }
    }
}
