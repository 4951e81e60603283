using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CacheForRedis;
using ConsoleHost;
using GalvoBex.Business;
using GalvoBex.Models;
using Xunit;

namespace GalvoBex.Tests
{
    // The market page (EventDetailsPage) opened from NavPage, fed by the backend stand-in through Redis.
    [Collection("Backend")]
    public class MarketTests
    {
        // Logs dave in (balance 10000; a user of these tests only, so no other login signs him out) and selects the captions from NavPage's root down to a market.
        internal static Host Open(params string[] path)
        {
            var host = HostTests.Launch();
            host.Run("type LoginEntry dave");
            host.Run("type PasswordEntry dave1");
            host.Run("tap Login");
            host.WaitFor("DisclaimerPopup");
            host.Run("ok");
            foreach (var item in path)
            {
                // The leading space and trailing newline match the caption as a label's whole
                // text, not a longer caption containing it.
                host.WaitFor(" " + item + "\n");
                host.Run("select " + item);
            }
            host.WaitFor("Balance: ");
            // The feed's first book sets the market's status; then the runner rows are drawn, with
            // zeros, just before that book's prices reach them.
            host.WaitFor("Status: PLAY OPEN");
            // Polls for up to 5 s. The regex takes the label after the first tap cell, and no
            // match also yields "", so the loop runs until a nonzero price shows; after the time
            // limit it returns anyway.
            var end = DateTime.UtcNow.AddSeconds(5);
            while (Regex.Match(host.Run("show"), @"\(tap\)\n +\d+ Label: (.*)\n").Groups[1].Value is "" or "0" && DateTime.UtcNow < end)
                Thread.Sleep(100);
            return host;
        }

        // Taps the n-th tap cell after the line that ends with the text (a runner's back 0 and lay 1, a fancy's NO 0 and YES 1).
        internal static string TapAfter(Host host, string text, int n = 0)
        {
            // WaitFor guarantees the text is present; the last line ending with it is used, so the
            // newest rendering counts.
            var lines = host.WaitFor(": " + text + "\n").Split('\n');
            var at = Array.FindLastIndex(lines, l => l.EndsWith(": " + text));
            // The first token of the n-th "(tap)" line after it is the id to tap; ElementAt throws
            // if there are fewer cells.
            return host.Run("tap " + lines.Skip(at + 1).Where(l => l.Contains("(tap)")).ElementAt(n).Trim().Split(' ')[0]);
        }

        // Taps the last button showing the caption, by number ("+1" is read as a number).
        internal static string Press(Host host, string caption)
        {
            // Last throws when no button shows the caption, which fails the test at this point.
            var line = host.Run("show").Split('\n').Last(l => l.EndsWith("Button: " + caption));
            return host.Run("tap " + line.Trim().Split(' ')[0]);
        }

        // Adds or replaces an event on the backend stand-in (ids of its own, so no other backend's feed writes them).
        internal static void Post(string json)
        {
            using var http = new HttpClient();
            // EnsureSuccessStatusCode throws on a refused post, so a bad event fails the test
            // here.
            http.PostAsync(BackendFixture.Url + "/admin/event", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Reposting with another status or Ajax back price replaces the event of the same id,
        /// which drives the live updates below.
        /// </summary>
        static string Ajax(string status, decimal back) => $@"{{""Id"": ""39601"", ""Name"": ""Ajax v PSV"", ""TypeId"": ""1"", ""Start"": -10, ""InPlay"": true,
            ""Markets"": [{{""Id"": ""1.296001"", ""Name"": ""Match Odds"", ""Status"": ""{status}"", ""Matched"": 250000, ""Runners"": [
            {{""Id"": 1, ""Name"": ""Ajax"", ""Back"": [[{back}, 500]], ""Lay"": [[2.14, 400]]}}, {{""Id"": 2, ""Name"": ""PSV"", ""Back"": [[3.3, 200]], ""Lay"": [[3.4, 150]]}}]}}]}}";

        [Fact]
        public void MarketShowsItsBookLiveAndASuspendedOneTakesNoBet()
        {
            Post(Ajax("Open", 2.1m));
            try
            {
                var host = Open("Sports", "Soccer - Fixtures", "Ajax v PSV", "Match Odds");
                foreach (var item in new[] { "Title: Ajax v PSV", "Countdown: -00:1", "Live:  (INPLAY)",
                    "Winners: WINER: 1", "Status: PLAY OPEN", "MatchedAmount: Mach: 25", "Label: Ajax\n", "Label: 2.1\n", "Label: 500\n", "Label: 2.14\n", "Label: 400\n", "Label: PSV\n", "Label: 3.4\n" })
                    Assert.Contains(item, host.WaitFor(item));
                // The new back price reaches the open page without navigation.
                Post(Ajax("Open", 2.2m));
                Assert.Contains("Label: 2.2\n", host.WaitFor("Label: 2.2\n"));
                Post(Ajax("Suspended", 2.2m));
                Assert.Contains("Status: SUSPENDED", host.WaitFor("Status: SUSPENDED"));
                TapAfter(host, "Ajax");
                Press(host, "+1");
                Press(host, "OK");
                // The slip opens on the suspended market, but OK is refused.
                Assert.Contains("\"Error\": Market is suspended.", host.WaitFor("\"Error\""));
                Assert.Empty(host.Errors);
            }
            finally { Post(Ajax("Closed", 2.2m)); }
        }

        [Fact]
        public void FundsComeFromTheBackendAndRefreshUpdatesThem()
        {
            var host = Open("Sports", "Soccer - Fixtures", "Barcelona v Sevilla", "Match Odds");
            PelbeNoProvider.UpdateFundsAsync().Wait();
            var (exposure, available) = (PelbeNoProvider.Funds.Exposure, PelbeNoProvider.Funds.AvailableFundsDisplay);
            var view = host.Run("show");
            Assert.Contains("Balance: 10000\n", view);
            // The minus sign shows only when exposure is above zero.
            Assert.Contains($"Spent: {(exposure > 0 ? "-" : "")}{exposure}\n", view);
            Assert.Contains($"Funds: {available}\n", view);
            // A bet from elsewhere: Refresh shows the funds it leaves.
            Assert.True(PelbeNoProvider.PlaceOrderAsync(new Order(46946, "Barcelona", OrderSide.Back, 1.6m) { MarketId = "1.200003", Size = 100 }).Result);
            host.Run("tap Refresh");
            Assert.Contains($"Spent: -{exposure + 100}\n", host.WaitFor($"Spent: -{exposure + 100}\n", 5));
        }

        [Fact]
        public void BackBetFromTheSlipShowsInBetsFundsAndProfits()
        {
            var host = Open("Sports", "Soccer - Fixtures", "Arsenal v Chelsea", "Match Odds");
            var before = PelbeNoProvider.Funds.Exposure;
            var view = TapAfter(host, "Arsenal");
            Assert.Contains("-- popup NewBet \"Place a bet\"", view);
            Assert.Contains("Label: Arsenal\n", view.Substring(view.IndexOf("popup NewBet")));
            Assert.Contains("SfNumericTextBox: 1.95\n", view);
            // Price steps go 1.95 + 0.01 - 0.01 - 0.01 = 1.94, and the stake presses add 1000 and
            // 5000 for 6000.
            Press(host, "+1");
            Press(host, "+");
            Press(host, "+5");
            Press(host, "-");
            view = Press(host, "-");
            Assert.Contains("SfNumericTextBox: 1.94\n", view);
            Assert.Contains("SfNumericTextBox: 6000\n", view);
            // After "00" and "+1" the stake is 1000, the amount later seen in Spent and the bets
            // list.
            Press(host, "00");
            Press(host, "+1");
            var clock = Stopwatch.StartNew();
            Press(host, "OK");
            view = host.WaitFor("Your bet is placed successfully!");
            // The seed's football bet delay (Redis db 2) is 1 s.
            Assert.True(clock.Elapsed.TotalSeconds >= 1, clock.Elapsed.ToString());
            view = host.WaitFor($"Spent: -{before + 1000}\n");
            // The latest screen section, after the last "== " header, no longer holds the bet
            // slip.
            Assert.DoesNotContain("popup NewBet", view.Substring(view.LastIndexOf("== ")));
            // Backing at 1.94 for 1000 wins 1000 × 0.94 = 940 on Arsenal and loses 1000 on the
            // others.
            Assert.Contains("Label: 940\n", view);
            Assert.Contains("Label: -1000\n", view);
            host.Run("tap ShowList");
            view = host.WaitFor("[row 1] Label: Back\n");
            Assert.Matches(@"(?s)popup BetsList.*\] Label: Arsenal\n.*\] Label: 1.94\n.*\] Label: 1000\n", view);
        }

        [Fact]
        public void TheAppsOwnLimitsAndTheBackendsRefusalShowTheirMessages()
        {
            var host = Open("Sports", "Soccer - Fixtures", "Arsenal v Chelsea", "Match Odds");
            // Index 1 opens the lay side of Chelsea.
            TapAfter(host, "Chelsea", 1);
            for (int i = 0; i < 6; i++) Press(host, "+200");
            // Six "+200" presses push the stake past the app's own profit-loss check, so the app
            // refuses it before reaching the backend.
            Press(host, "OK");
            Assert.Contains("\"Bet isn't placed\": Profit lost is over limit of 1000000", host.WaitFor("Bet isn't placed"));
            host.Run("ok");
            Press(host, "00");
            Press(host, "+5");
            Press(host, "+1");
            // A smaller stake passes the app's check, but the backend refuses it for lack of
            // funds.
            Press(host, "OK");
            Assert.Contains("\"Error\": Insufficient funds.", host.WaitFor("\"Error\""));
            host.Run("ok");
            host.Run("cancel");
            host.Run("tap Home");
            // A new host opens a horse race whose betting is closed.
            host = Open("Sports", "Horse Races", "13:50 Ascot", "Win");
            TapAfter(host, "Baaeed");
            Press(host, "+1");
            Press(host, "OK");
            Assert.Contains("\"Bet isn't placed\": Betting is closed.", host.WaitFor("Bet isn't placed"));
            // A back bet loses its stake when another runner wins: a second 1000 on Ajax leaves PSV at -2000, over 1950.
            const string key = "GalvoBex_football_profit_loss_limit";
            // The current setting is saved so the finally block can restore it.
            var limit = RedisSettingsClient.SettingsCache.StringGet(key);
            RedisSettingsClient.SettingsCache.StringSet(key, "1950");
            Post(Ajax("Open", 1.95m));
            try
            {
                host = Open("Sports", "Soccer - Fixtures", "Ajax v PSV", "Match Odds");
                for (int i = 0; i < 2; i++)
                {
                    TapAfter(host, "Ajax");
                    Press(host, "+1");
                    Press(host, "OK");
                    // The first 1000 leaves PSV at -1000, within 1950; the second would make it
                    // -2000, so it is refused.
                    host.WaitFor(i == 0 ? "Your bet is placed successfully!" : "Bet isn't placed");
                }
                Assert.Contains("\"Bet isn't placed\": Profit lost is over limit of 1950", host.Run("show"));
            }
            finally { RedisSettingsClient.SettingsCache.StringSet(key, limit); Post(Ajax("Closed", 1.95m)); }
        }

        [Fact]
        public void HomeGoesToTheRootAndBackToWhereThePageWasOpened()
        {
            var host = Open("Sports", "Soccer - Fixtures", "Arsenal v Chelsea", "Match Odds");
            // Home returns to NavPage's root list.
            host.Run("tap Home");
            Assert.Contains("== NavPage", host.WaitFor("[row 1] Label: Sports"));
            host.Run("select Sports");
            host.WaitFor(": Tennis");
            host.Run("select Tennis");
            host.WaitFor("Alcaraz v Sinner");
            host.Run("select Alcaraz v Sinner");
            host.Run("select Match Odds");
            host.WaitFor("Balance: ");
            // Back from a market opened through NavPage returns to the list it was opened from.
            var view = host.Run("back");
            Assert.Contains("== NavPage", view);
            Assert.Contains("Label: Match Odds", view);
            // A bet on the tennis market makes it appear in the Bets tab.
            Assert.True(PelbeNoProvider.PlaceOrderAsync(new Order(7659748, "Jannik Sinner", OrderSide.Back, 2.2m) { MarketId = "1.200004", Size = 10 }).Result);
            host.Run("select Match Odds");
            host.WaitFor("Balance: ");
            host.Run("tap Home");
            host.WaitFor(" Administration\n");
            host.Run("select Administration");
            host.WaitFor("Tab: Bets");
            host.Run("tap Bets");
            host.WaitFor("Alcaraz v Sinner");
            host.Run("select Alcaraz v Sinner");
            Assert.Contains("== EventDetailsPage", host.WaitFor("Balance: "));
            // Back from a page opened from the Bets tab returns to that tab.
            Assert.Contains("Bets (current)", host.Run("back"));
        }

        [Fact]
        public void SoccerScoreShowsTimeHalvesAndEventDetails()
        {
            var host = Open("Sports", "Soccer - Fixtures", "Arsenal v Chelsea", "Match Odds");
            var view = host.WaitFor(" 23 Image\n");
            // At 50', with the score 1 - 0.
            Assert.Contains("TimeElapsed: 50'\n 18 Label Score: 1 - 0\n", view);
            // The goal (23') and the yellow cards (45' and 0') show as pictures on the first half's timeline.
            Assert.Matches(@"FirstHalfTimeProgress: 100\n.*Image\n.*Image\n.*Image\n.*SecondHalfTimeProgress: 11\.1", view);
            Assert.Empty(host.Errors);
        }
    }
}
