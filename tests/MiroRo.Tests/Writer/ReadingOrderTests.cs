// The Writer view's reading-order pass on a page with a fork: it must settle, not flip a fork or
// its case's units between two places on every rebuild.
using System;
using System.Collections.Generic;
using MiroRo.Data;
using MiroRo.Flow;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Writer
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, not in parallel, so these cases
    /// never share the running engine at the same time.
    /// </summary>
    [Collection("Engine")]
    public class ReadingOrderTests : EngineTest
    {
        /// <summary>
        /// Warnings logged while a case runs; both settle cases require that none of them contains
        /// "still changing".
        /// </summary>
        private readonly List<string> _warnings = new List<string>();

        public ReadingOrderTests() : base("order")
        {
            // Application.logMessageReceived is a static event, so this handler sees every message
            // logged by the view while the case runs.
            Application.logMessageReceived += OnLog;
        }

        public override void Dispose()
        {
            // Unhooked before the base teardown, because the static event would otherwise keep
            // this instance alive and go on collecting after the case ends.
            Application.logMessageReceived -= OnLog;
            base.Dispose();
        }

        private void OnLog(string message, string stack, LogType type)
        {
            // Only warnings are kept; errors and plain logs are dropped.
            if (type == LogType.Warning) _warnings.Add(message);
        }

        [Fact]
        public void ForkWithAUnitOnItsCase_SettlesAtItsCasesPlace()
        {
            StoryRegistry reg = CreateTaleForWriter(out _);
            EngineLoop.RunFrame();
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            writer.Enter(true);

            writer.DriveSpawnFork();
            writer.DriveAddContentToFork();
            // Four rounds of a frame followed by input handling let the reading-order pass run
            // again and again; a pass that kept moving the fork would show in the warnings or the
            // final position.
            for (int i = 0; i < 4; i++)
            {
                EngineLoop.RunFrame();
                writer.HandleInput();
            }
            // One more rebuild after the frames; the fork must then share its first case's x to
            // three decimal places.
            writer.BuildFilmstrip();

            Element fork = reg.GetAllElements().Find(e => e.IsFork && e.IsActiveData);
            // The first outgoing connection is taken as the fork's first case.
            Element firstCase = reg.GetElement(fork.outgoingConnections[0]);
            Assert.Equal(firstCase.position.x, fork.position.x, 3);
            Assert.DoesNotContain(_warnings, w => w.Contains("still changing"));
        }
    

        [Fact]
        public void LineReadAfterATurningCase_SettlesInsteadOfSlidingDown()
        {
            StoryRegistry reg = CreateTaleForWriter(out Element b);
            EngineLoop.RunFrame();
            WriterViewMode writer = new GameObject("WriterViewMode").AddComponent<WriterViewMode>();
            writer.Enter(true);
            writer.DriveSpawnFork();
            writer.DriveAddContentToFork();
            // A line below the fork, as the map writes it: no writer row of its own.
            Element line = reg.CreateElementAt(ElementType.Dialogue, new Vector2(18f, 0f), b.sheetId, null);

            writer.BuildFilmstrip();
            writer.DriveToggleLeafTurn();
            for (int i = 0; i < 4; i++)
            {
                EngineLoop.RunFrame();
                writer.HandleInput();
            }
            // The x is read after the frames and compared after one more rebuild, so a line that
            // kept sliding on each rebuild would fail the equality.
            float settled = line.position.x;
            writer.BuildFilmstrip();

            Assert.Equal(settled, line.position.x, 3);
            Assert.DoesNotContain(_warnings, w => w.Contains("still changing"));
        }

        [Fact]
        public void EndingLeftOfAFork_StillTakesTheForksBranch()
        {
            StoryRegistry reg = CreateTale();
            // Each element is placed on "sheet_s" at y 0, so only x sets the order: start at 0,
            // ending at 1, fork at 2.
            Element At(ElementType type, float x) => reg.CreateElementAt(type, new Vector2(x, 0), "sheet_s");
            Element start = At(ElementType.Beginning, 0), ending = At(ElementType.EndOfChapter, 1), fork = At(ElementType.Choice, 2);
            // The single connection id has no element behind it.
            fork.outgoingConnections = new List<string> { "co_branch" };

            // The ending goes last in the page's column, after the fork, so the fork's empty branch runs into it.
            List<Connection> wiring = CardinalResolver.ResolveConnections(new List<Element> { start, ending, fork });
            // The ending sits left of the fork in x, yet the resolver must still wire the branch
            // "co_branch" into it.
            Assert.Contains(wiring, c => c.fromElementId == "co_branch" && c.toElementId == ending.id);
        }
    }
}
