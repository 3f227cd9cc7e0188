// Sign in and out through MiriRoAccount against the services stand-in (stubs/services), reached through
// PT_SERVICE_HOST: the code from the site is traded for a session, a wrong code asks again, a revoked session is
// forgotten.
using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.UI;
using MiroRo.UI.Quiz;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Hosts
{
    [Collection("Engine")]
    public class AccountTests : ServicesTest
    {
        private readonly QuizRunner _runner;

        public AccountTests() : base("account")
        {
            // Forget any session left by an earlier test so each test begins signed out; Dispose
            // forgets it again so the next test class also starts signed out.
            MiriRoAccount.ForgetSession();
            // xUnit builds a new instance for each test, so every test drives the account's forms
            // through its own fresh QuizRunner.
            _runner = new GameObject("QuizRunner").AddComponent<QuizRunner>();
        }

        public override void Dispose()
        {
            MiriRoAccount.ForgetSession();
            base.Dispose();
        }

        [Fact]
        public void SignInWithTheSiteCode_ThenSignOut()
        {
            MiriRoAccount.Open();
            // Opening the account while signed out goes straight to the step that asks for the
            // code from the site.
            Assert.Contains("step 'code'", _runner.DriveDescribeStep());
            // The code is sent in lower case with spaces around it, while the other tests send
            // "K7Q2-9XZM"; the sign-in below only succeeds if the account accepts this looser
            // form.
            _runner.SubmitTextValue(" k7q2-9xzm ", null);
            // The code is exchanged for a session asynchronously, so frames run until the email
            // arrives with the session.
            RunFramesUntil(() => MiriRoAccount.Email.Length > 0);

            Assert.True(MiriRoAccount.IsSignedIn);
            Assert.Equal("writer@example.com", MiriRoAccount.Email);
            Assert.Equal("stand-in-uid", MiriRoAccount.Uid);
            // null means the callback has not run yet, which keeps it apart from the empty list
            // that a new account gets back.
            List<string> pens = null;
            MiriRoAccount.GetPenNames(p => pens = p);
            RunFramesUntil(() => pens != null);
            Assert.Empty(pens);

            MiriRoAccount.Open();
            // Opening while signed in offers "Sign out", which takes effect at once: the asserts
            // below run without any frames.
            _runner.DriveSelectOption("Sign out");
            Assert.False(MiriRoAccount.IsSignedIn);
            // After signing out, Email is an empty string rather than null.
            Assert.Equal("", MiriRoAccount.Email);
        }

        [Fact]
        public void WrongCode_AsksAgain_AndTheWaitingActionRunsAfterTheRightOne()
        {
            // This counts how often the waiting action runs; the count must end at 1, so a wrong
            // code neither runs it early nor queues it twice.
            int resumed = 0;
            MiriRoAccount.EnsureSignedIn(() => resumed++);
            _runner.SubmitTextValue("WRONG-CODE", null);
            // The runner goes idle while the code is checked, and it becomes active again once the
            // form asks for the code a second time.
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
            // Only the cached id token is dropped and the session is kept, so GetFreshIdToken has
            // to refresh against the new server.
            MiriRoAccount.ForgetIdToken();
            // "unset" is a marker because the callback is expected to hand back null.
            string token = "unset";
            MiriRoAccount.GetFreshIdToken(t => token = t);
            RunFramesUntil(() => token != "unset");

            Assert.Null(token);
            Assert.False(MiriRoAccount.IsSignedIn);
        }
    }
}
