/*
 * Starts the app in the console host and tests the login page and session behaviour. Launch resets
 * the process-wide state that a real restart would clear. LogIn fills in alice's credentials and
 * brings the Remember checkbox to the wanted state by reading the view before it taps Login. The
 * other test classes build on Launch, so each of their hosts starts logged out. The tests cover a
 * good login with its menu and disclaimer, server messages for bad credentials, what a new start
 * remembers, sign-out by a login elsewhere, and the no-network alert.
 */
using System.Collections.Generic;
using System.Net.Http;
using CacheForRedis;
using ConsoleHost;
using GalvoBex.Business;
using StackExchange.Redis;
using Xunit;

namespace GalvoBex.Tests
{
    // The app started in the console host as MainActivity starts it, against the backend stand-in and Redis.
    [Collection("Backend")]
    public class HostTests
    {
        // A start as a new process makes it: nobody logged in, no "logout" subscription of an earlier App left.
        internal static Host Launch()
        {
            Redis.Subscriber.Unsubscribe(RedisChannel.Literal("logout"));
            PelbeNoProvider.Logout();
            return Host.Start();
        }

        internal static Host LogIn(string password = "secret", bool remember = false)
        {
            var host = Launch();
            host.Run("type LoginEntry alice");
            // Typing returns the view, which shows the checkbox's state; it is toggled only when
            // that differs, so the call works whatever an earlier run stored.
            if (host.Run("type PasswordEntry " + password).Contains("[x] Remember") != remember)
                host.Run("check RememberPasswordCheck");
            host.Run("tap Login");
            return host;
        }

        [Fact]
        public void RightPasswordOpensNavPageWithItsMenuAndTheDisclaimer()
        {
            var host = LogIn();
            var view = host.WaitFor("Label: Administration");
            foreach (var item in new[] { "== NavPage", "Label: Sports", "Label: BARI DRAW", "Label: In play events", "popup DisclaimerPopup" })
                Assert.Contains(item, view);
            // Dismissing the disclaimer leaves no popup open.
            Assert.DoesNotContain("popup", host.Run("ok"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void WrongOrEmptyPasswordShowsTheServersMessageOnLoginPage()
        {
            var host = LogIn("wrong");
            Assert.Contains("\"Can't login\": Wrong login or password.", host.WaitFor("Can't login"));
            Assert.Contains("== LoginPage", host.Run("ok"));
            // Typing with no text leaves both entries empty, and the server answers with its
            // "required" message.
            host.Run("type LoginEntry");
            host.Run("type PasswordEntry");
            host.Run("tap Login");
            Assert.Contains("\"Can't login\": Login and password are required.", host.WaitFor("Can't login"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void StartShowsVersionAndRememberedLoginWithThePasswordOnlyWhenTicked()
        {
            LogIn(remember: true).WaitFor("NavPage");
            // After a login with Remember ticked, a new start fills in both the login and the
            // password.
            var view = Launch().Run("show");
            foreach (var item in new[] { "VersionLabel: version " + Host.AppVersion, "LoginEntry: alice", "PasswordEntry: secret", "[x] Remember password" })
                Assert.Contains(item, view);
            LogIn(remember: false).WaitFor("NavPage");
            view = Launch().Run("show");
            Assert.Contains("LoginEntry: alice", view);
            // Without the tick, only the login is kept, and the password entry shows its
            // placeholder.
            Assert.Contains("PasswordEntry: (Password)", view);
        }

        [Fact]
        public void LoginOfTheSameUserElsewhereSignsOut()
        {
            var host = LogIn();
            host.WaitFor("Label: Administration");
            using var elsewhere = new HttpClient();
            var view = "";
            // The app subscribes to "logout" in the background after login: log in elsewhere until it hears.
            for (int i = 0; i < 20 && !view.Contains("Signed in on other device"); i++)
            {
                // Each try logs alice in once more and then gives the app half a second; 20 tries
                // bound the wait.
                elsewhere.PostAsync(BackendFixture.Url + "/client/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = "alice", ["password"] = "secret" })).Result.EnsureSuccessStatusCode();
                view = host.WaitFor("Signed in on other device", 0.5);
            }
            Assert.Contains("\"Warning\": Signed in on other device", view);
            Assert.Contains("== LoginPage", host.Run("ok"));
        }

        [Fact]
        public void WithoutNetworkLoginStaysDisabledAndTheAlertRepeatsUntilItIsBack()
        {
            // The test relies on this host's network setting carrying over to the next Launch,
            // which then starts without network.
            Launch().Run("network off");
            var host = Launch();
            try
            {
                var view = host.Run("show");
                Assert.Contains("Button Login: Login (disabled)", view);
                Assert.Contains("\"No Internet detected\"", view);
                Assert.DoesNotContain("No Internet detected", host.Run("ok"));
                // After being dismissed, the alert returns within 5 s while the network is still
                // off.
                Assert.Contains("No Internet detected", host.WaitFor("No Internet detected", 5));
                host.Run("network on");
                host.Run("ok");
                // Once the network is back and the alert is dismissed, Login is enabled within 5
                // s.
                Assert.Contains("Button Login: Login\n", host.WaitFor("Button Login: Login\n", 5));
            }
            finally { host.Run("network on"); }
        }
    }
}
