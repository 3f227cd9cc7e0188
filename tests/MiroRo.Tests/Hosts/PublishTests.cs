// Publish and unpublish through StoryPublisher's own form against the services stand-in (stubs/services): the gate,
// sign-in, the first-publish form, then the manage form's take-down. Needs StoryPublisher, TheaterExporter and
// MiriRoAccount in the build (moved here from /work/notes/pending-tests/Hosts when they are).
using System;
using System.IO;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Hosts
{
    [Collection("Engine")]
    public class PublishTests : ServicesTest
    {
        public PublishTests() : base("publish")
        {
            // Publishing needs a session, so each test starts signed out and must pass through the
            // code step.
            MiriRoAccount.ForgetSession();
        }

        public override void Dispose()
        {
            MiriRoAccount.ForgetSession();
            base.Dispose();
        }

        [Fact]
        public void PublishThroughTheForm_ThenTakeItDown()
        {
            StoryRegistry registry = CreateSmallTale();
            // A TheaterExporter has to exist in the scene for the publish flow; the test adds one
            // and never refers to it again.
            new GameObject("Exporter").AddComponent<TheaterExporter>();
            QuizRunner runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();

            StoryPublisher.Open();
            // These three choices get through the gate: pick public publishing, then confirm twice
            // on two steps that share the same label.
            runner.DriveSelectOption("Publish to the public");
            runner.DriveSelectOption("Continue to publish publicly");
            runner.DriveSelectOption("Continue to publish publicly");
            // Not signed in yet: the sign-in comes first and the publish form follows it.
            Assert.Contains("step 'code'", runner.DriveDescribeStep());
            runner.SubmitTextValue("K7Q2-9XZM", null);
            // The code exchange is asynchronous, so frames run until the first-publish form
            // reaches its story step.
            RunFramesUntil(() => runner.DriveDescribeStep().Contains("step 'story'"));
            // The title and pen name set the address asserted below: "Mo Ro" becomes "mo-ro" and
            // "My Tale" becomes "my-tale".
            runner.SubmitTextValue("My Tale", null);
            runner.SubmitTextValue("Mo Ro", null);
            runner.DriveSelectOption("Add it");
            runner.SubmitTextValue("For fans of tea.", null);
            runner.DriveSelectOption("Share it!");

            // publish.json in the project folder records the published story, and its removal is
            // what the take-down waits for.
            string record = Path.Combine(ProjectFolderManager.CurrentProjectPath, "publish.json");
            // The services host keeps each story under svc/stories/<story id>, where the id comes
            // from BankManager.GetOrCreateStoryId.
            string kept = Path.Combine(_root, "svc", "stories", BankManager.Instance.GetOrCreateStoryId());
            // The wait covers both the local record and the host's story.json holding the blurb,
            // because those are separate writes.
            RunFramesUntil(() => File.Exists(record) && File.ReadAllText(Path.Combine(kept, "story.json")).Contains("blurb"));
            Assert.Equal("https://reader-site.example/s/mo-ro/my-tale", (string)JObject.Parse(File.ReadAllText(record))["url"]);
            Assert.True(File.Exists(Path.Combine(kept, "chapters", "ch_1.json")));
            Assert.Equal("For fans of tea.", (string)JObject.Parse(File.ReadAllText(Path.Combine(kept, "story.json")))["blurb"]);

            StoryPublisher.Open();
            // Once the story is published, opening the publisher lands on the manage form's action
            // step after frames run.
            RunFramesUntil(() => runner.DriveDescribeStep().Contains("step 'action'"));
            runner.DriveSelectOption("Unpublish");
            // "Unpublish" alone does nothing yet; "Take it down" confirms it.
            runner.DriveSelectOption("Take it down");
            RunFramesUntil(() => !File.Exists(record));

            Assert.False(File.Exists(record));
            // Taking the story down removes the local record and also deletes the host's whole
            // story folder.
            Assert.False(Directory.Exists(kept));
        }
    }
}
