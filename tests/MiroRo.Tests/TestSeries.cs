// The set-up the engine tests share: a fresh engine and bank under a temporary persistentDataPath, and a new
// series made the way the launch screen makes one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Flow;
using MiroRo.Grid;
using MiroRo.UI.Quiz;
using StandIn.Services;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests
{
    /// <summary>
    /// A test on a reset engine and an empty bank, with PT_PERSISTENT_DATA_PATH pointing at its own temporary folder
    /// (<see cref="_root"/>, or a folder inside it), all undone and deleted on Dispose. Classes that clean up more
    /// override Dispose and call this one.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string _root;

        /// <param name="name">Names the folder: miroro-<paramref name="name"/>-guid.</param>
        /// <param name="dataFolder">When given, persistentDataPath is this folder inside the root rather than the root.</param>
        protected EngineTest(string name, string dataFolder = null)
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            BankManager.Instance.Dispose();
            _root = Path.Combine(Path.GetTempPath(), "miroro-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", dataFolder == null ? _root : Path.Combine(_root, dataFolder));
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            BankManager.Instance.Dispose();
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>A file of the open series' Banks folder.</summary>
        protected static string Banks(string file) => Path.Combine(ProjectFolderManager.BanksPath, file);

        /// <summary>Frames on the real clock until <paramref name="done"/> holds; fails after <paramref name="seconds"/>.</summary>
        protected static void RunFramesUntil(Func<bool> done, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
            {
                EngineLoop.RunFrame();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>A new series "Tale" made the way the launch screen makes one.</summary>
        protected static StoryRegistry CreateTale(GameObject host = null)
        {
            host = host ?? new GameObject("Story");
            StoryRegistry registry = host.AddComponent<StoryRegistry>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            registry.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            return registry;
        }

        /// <summary>A small "Tale", saved: a Beginning leading to one line, "Once upon a time".</summary>
        protected static StoryRegistry CreateSmallTale()
        {
            StoryRegistry registry = CreateTale();
            string beginning = registry.CreateElementAt(ElementType.Beginning, new Vector2(0, 0)).id;
            string dialogue = registry.CreateElementAt(ElementType.Dialogue, new Vector2(0, -2)).id;
            registry.UpdateElementConnections(beginning, new List<string> { dialogue });
            registry.SetLocalizedText(dialogue, "Once upon a time");
            registry.SaveAll();
            return registry;
        }

        /// <summary>
        /// A new series "Tale" as the launcher makes it, with the Writer view's helpers (cards, connections, forks,
        /// bubbles, quiz) and a Beginning on its own sheet. No frame has run yet.
        /// </summary>
        protected static StoryRegistry CreateTaleForWriter(out Element beginning)
        {
            StoryRegistry registry = new GameObject("Story").AddComponent<StoryRegistry>();
            new GameObject("CardManager").AddComponent<CardManager>();
            new GameObject("ConnectionRenderer").AddComponent<ConnectionRenderer>();
            new GameObject("ForkManager").AddComponent<ForkManager>();
            new GameObject("BubbleManager").AddComponent<BubbleManager>();
            new GameObject("QuizRunner").AddComponent<QuizRunner>();
            ProjectFolderManager.InitializeProject("Chapter 1", "Tale", ProjectFolderManager.ProjectRoot.Yours);
            ChapterFolderManager.InitializeForProject();
            registry.InitializeNew(ProjectFolderManager.BanksPath, "Tale", "English");
            beginning = registry.CreateElementAt(ElementType.Beginning, Vector2.zero, null, null);
            beginning.sheetId = "sheet_" + beginning.id;
            return registry;
        }
    }

    /// <summary>An <see cref="EngineTest"/> with the services stand-in (stubs/services) keeping its data in svc under the root.</summary>
    public abstract class ServicesTest : EngineTest
    {
        protected ServiceStandIn _services;

        protected ServicesTest(string name) : base(name)
        {
            _services = StartServices(Path.Combine(_root, "svc"));
        }

        public override void Dispose()
        {
            base.Dispose();
            _services.Dispose();
            Environment.SetEnvironmentVariable("PT_SERVICE_HOST", null);
        }

        /// <summary>The services stand-in on a free port, with requests for the outside hosts sent to it.</summary>
        protected static ServiceStandIn StartServices(string data)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var services = new ServiceStandIn(port, "K7Q2-9XZM", data);
            services.Start();
            Environment.SetEnvironmentVariable("PT_SERVICE_HOST", services.BaseUrl);
            return services;
        }
    }
}
