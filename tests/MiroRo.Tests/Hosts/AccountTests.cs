// Sign in and out through MiriRoAccount against the services stand-in (stubs/services), reached through
// PT_SERVICE_HOST: the code from the site is traded for a session, a wrong code asks again, a revoked session is
// forgotten.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using StandIn.Services;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Hosts
{
    [Collection("Engine")]
    public class AccountTests : IDisposable
    {
        private readonly string _root;
        private readonly QuizRunner _runner;
        private ServiceStandIn _services;

        public AccountTests()
        {
            EngineLoop.Reset();
            EngineLoop.Pace = false;
            _root = Path.Combine(Path.GetTempPath(), "miroro-account-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", _root);
            _services = StartServices(Path.Combine(_root, "svc"));
            MiriRoAccount.ForgetSession();
            _runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
        }

        public void Dispose()
        {
            MiriRoAccount.ForgetSession();
            EngineLoop.Reset();
            _services.Dispose();
            Environment.SetEnvironmentVariable("PT_SERVICE_HOST", null);
            Environment.SetEnvironmentVariable("PT_PERSISTENT_DATA_PATH", null);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>The services stand-in on a free port, with requests for the outside hosts sent to it.</summary>
        internal static ServiceStandIn StartServices(string data)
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

        internal static void RunFramesUntil(Func<bool> done, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
            {
                EngineLoop.RunFrame();
                System.Threading.Thread.Sleep(5);
            }
        }

        [Fact]
        public void SignInWithTheSiteCode_ThenSignOut()
        {
            MiriRoAccount.Open();
            Assert.Contains("step 'code'", _runner.DriveDescribeStep());
            _runner.SubmitTextValue(" k7q2-9xzm ", null);
            RunFramesUntil(() => MiriRoAccount.Email.Length > 0);

            Assert.True(MiriRoAccount.IsSignedIn);
            Assert.Equal("writer@example.com", MiriRoAccount.Email);
            Assert.Equal("stand-in-uid", MiriRoAccount.Uid);
            List<string> pens = null;
            MiriRoAccount.GetPenNames(p => pens = p);
            RunFramesUntil(() => pens != null);
            Assert.Empty(pens);

            MiriRoAccount.Open();
            _runner.DriveSelectOption("Sign out");
            Assert.False(MiriRoAccount.IsSignedIn);
            Assert.Equal("", MiriRoAccount.Email);
        }

        [Fact]
        public void WrongCode_AsksAgain_AndTheWaitingActionRunsAfterTheRightOne()
        {
            int resumed = 0;
            MiriRoAccount.EnsureSignedIn(() => resumed++);
            _runner.SubmitTextValue("WRONG-CODE", null);
            RunFramesUntil(() => _runner.IsActive);

            Assert.False(MiriRoAccount.IsSignedIn);
            Assert.Contains("step 'code'", _runner.DriveDescribeStep());
            _runner.SubmitTextValue("K7Q2-9XZM", null);
            RunFramesUntil(() => resumed > 0);
            Assert.Equal(1, resumed);
        }

        [Fact]
        public void RevokedSession_IsForgottenOnTheNextRefresh()
        {
            MiriRoAccount.Open();
            _runner.SubmitTextValue("K7Q2-9XZM", null);
            RunFramesUntil(() => MiriRoAccount.Email.Length > 0);
            Assert.True(MiriRoAccount.IsSignedIn);

            // A server that never issued this session answers the refresh with 400.
            _services.Dispose();
            _services = StartServices(Path.Combine(_root, "svc2"));
            MiriRoAccount.ForgetIdToken();
            string token = "unset";
            MiriRoAccount.GetFreshIdToken(t => token = t);
            RunFramesUntil(() => token != "unset");

            Assert.Null(token);
            Assert.False(MiriRoAccount.IsSignedIn);
        }
    }
}
