// Tests for the quiz engine: steps in order with conditions, validation, cancel, and park/resume by key.
using System;
using System.Collections.Generic;
using MiroRo.UI.Quiz;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Quiz
{
    /// <summary>
    /// Runs QuizRunner on small quiz definitions built in place, answers them through its drive and
    /// submit calls, and checks the answer dictionary handed to the done callback. The tests cover
    /// which steps are asked, how option labels map to stored values, validation, cancel, parking a
    /// half-done quiz under its kind and key and resuming it, and an option interceptor that
    /// answers later. Each test makes its own runner on a reset engine loop, with no bank or
    /// series.
    /// </summary>
    [Collection("Engine")]
    public class QuizRunnerTests
    {
        private static QuizRunner NewRunner()
        {
            // Reset and unpaced as EngineTest does, but without a bank or temporary folder, since
            // these tests touch neither.
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            return new GameObject("QuizRunner").AddComponent<QuizRunner>();
        }

        /// <summary>
        /// A text step whose prompt is its id plus "?"; the condition reads the answers given so
        /// far.
        /// </summary>
        private static QuizStep Text(string id, Func<Dictionary<string, string>, bool> condition = null) =>
            new QuizStep { Id = id, Prompt = id + "?", InputType = QuizInputType.Text, Condition = condition };

        /// <summary>
        /// neverParks sets NeverParks, which keeps a cancelled quiz from being stashed.
        /// </summary>
        private static QuizDefinition Def(bool neverParks, params QuizStep[] steps) =>
            new QuizDefinition { Title = "T", Steps = new List<QuizStep>(steps), NeverParks = neverParks };

        [Fact]
        public void Run_SkipsStepWhoseConditionFails_AndStoresOptionValueNotLabel()
        {
            QuizRunner runner = NewRunner();
            var kind = new QuizStep
            {
                Id = "kind", Prompt = "I want {0}.", InputType = QuizInputType.Options,
                Options = new[] { "x", "y" }, OptionLabels = new[] { "Ex", "Why" },
            };
            Dictionary<string, string> got = null;
            // "why" is asked only when kind is "y"; picking the label "Ex" stores "x", so the
            // runner goes straight to "note" and "why" never appears in the answers.
            runner.Run(Def(false, kind, Text("why", a => a["kind"] == "y"), Text("note")), a => got = a, null, QuizKind.Publish);

            runner.DriveSelectOption("Ex");
            Assert.Contains("step 'note'", runner.DriveDescribeStep());
            runner.SubmitTextValue("hello", null);

            Assert.False(runner.IsActive);
            Assert.Equal("x", got["kind"]);
            Assert.Equal("hello", got["note"]);
            Assert.False(got.ContainsKey("why"));
        }

        [Fact]
        public void Submit_ValidationError_KeepsStepOpen()
        {
            QuizRunner runner = NewRunner();
            QuizStep step = Text("name");
            // Validate returns an error message or null; "  " is whitespace, so the step stays
            // open showing the message and done isn't called.
            step.Validate = (v, _) => string.IsNullOrWhiteSpace(v) ? "needs a name" : null;
            Dictionary<string, string> got = null;
            runner.Run(Def(false, step), a => got = a, null, QuizKind.SheetName);

            runner.SubmitTextValue("  ", null);
            Assert.True(runner.IsActive);
            Assert.Null(got);
            Assert.Contains("needs a name", runner.DriveDescribeStep());

            runner.SubmitTextValue("Act one", null);
            Assert.Equal("Act one", got["name"]);
        }

        [Fact]
        public void Cancel_CallsOnCancel_NotDone()
        {
            QuizRunner runner = NewRunner();
            bool done = false, cancelled = false;
            runner.Run(Def(false, Text("a")), _ => done = true, () => cancelled = true, QuizKind.Complain);

            runner.Cancel();

            Assert.False(runner.IsActive);
            Assert.True(cancelled);
            Assert.False(done);
        }

        [Fact]
        public void Cancel_PartWay_ParksByKey_AndNextRunResumes()
        {
            QuizRunner runner = NewRunner();
            // The last argument is the stash key; cancelling after answering "a" parks the quiz
            // under kind Complain and that key only.
            runner.Run(Def(false, Text("a"), Text("b")), _ => { }, null, QuizKind.Complain, "complain");
            runner.SubmitTextValue("first", null);
            runner.Cancel();
            Assert.True(runner.HasStash(QuizKind.Complain, "complain"));
            Assert.False(runner.HasStash(QuizKind.Publish, "complain"));

            Dictionary<string, string> got = null;
            // A new Run with the same kind and key resumes at "b" and keeps the parked "first";
            // finishing clears the stash.
            runner.Run(Def(false, Text("a"), Text("b")), a => got = a, null, QuizKind.Complain, "complain");
            Assert.Contains("step 'b'", runner.DriveDescribeStep());
            runner.SubmitTextValue("second", null);

            Assert.Equal("first", got["a"]);
            Assert.Equal("second", got["b"]);
            Assert.False(runner.HasStash(QuizKind.Complain, "complain"));

            // A quiz that never parks leaves nothing behind.
            runner.Run(Def(true, Text("a"), Text("b")), _ => { }, null, QuizKind.Complain, "complain");
            runner.SubmitTextValue("first", null);
            runner.Cancel();
            Assert.False(runner.HasStash(QuizKind.Complain, "complain"));
        }

        [Fact]
        public void OptionInterceptor_ResumeNullKeepsStep_ResumeValueAnswers()
        {
            QuizRunner runner = NewRunner();
            Action<string, string> resume = null;
            var pick = new QuizStep
            {
                Id = "value", Prompt = "Track {0}.", InputType = QuizInputType.Options,
                Options = new[] { "this value" }, OptionInterceptor = (o, r) => resume = r,
            };
            Dictionary<string, string> got = null;
            runner.Run(Def(true, pick), a => got = a, null, QuizKind.CreateAction);

            // The interceptor takes over the pick and hands back resume; resume(null, null) leaves
            // the step open to pick again, while a value answers it, storing its first argument,
            // "g12".
            runner.DriveSelectOption("this value");
            resume(null, null);
            Assert.True(runner.IsActive);
            Assert.Contains("step 'value'", runner.DriveDescribeStep());

            runner.DriveSelectOption("this value");
            resume("g12", "\"coins\"");
            Assert.Equal("g12", got["value"]);
        }
    }
}
