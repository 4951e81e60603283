using System;
using System.Linq;
using System.Text.RegularExpressions;
using ConsoleHost;
using GalvoBex.ViewModels;
using Xunit;

namespace GalvoBex.Tests
{
    // Draw markets (BARI DRAW) on DrawMarketDetailsPage. Bets are carol's, so alice's funds stay as others expect.
    [Collection("Backend")]
    public class DrawTests
    {
        const string Open3D = "Bari Draw 3D Evening", Closed2D = "Bari Draw 2D Morning";

        static Host Open(string user, string password, string market)
        {
            var host = HostTests.Launch();
            host.Run("type LoginEntry " + user);
            host.Run("type PasswordEntry " + password);
            host.Run("tap Login");
            host.WaitFor("popup DisclaimerPopup");
            host.Run("ok");
            host.WaitFor("Label: BARI DRAW");
            host.Run("tap BARI DRAW");
            return Tap(host, market);
        }

        /// <summary>
        /// The tap itself must land on DrawMarketDetailsPage; the wait for Balance comes before any
        /// test reads funds.
        /// </summary>
        static Host Tap(Host host, string market)
        {
            host.WaitFor("Label: " + market);
            Assert.Contains("== DrawMarketDetailsPage", host.Run("tap " + market));
            host.WaitFor("Label Balance: ");
            return host;
        }

        // The last value the screen showed for a named label or entry.
        static string Value(string view, string name) => Regex.Matches(view, $" {name}: (.*)\n").Last().Groups[1].Value;

        [Fact]
        public void OpeningShowsNameClosingTimeTickingCountdownStakesWinnersAndFunds()
        {
            var host = Open("carol", "carol1", Open3D);
            var view = host.Run("show");
            var now = DateTime.Now;
            foreach (var item in new[] { "Label Name: " + Open3D, "Label MinBetSize: 100", "Label MaxBetSize: 20000", "Label Winners: 1",
                "Label Balance: 20000", "Label Numbers: 000 - 999", "Entry Number: 000", "SfNumericTextBox Size: 100", "Label WinningAmount: 50000" })
                Assert.Contains(item, view);
            // The countdown parses as a TimeSpan; the seeded open market closes between 200 and
            // 240 minutes ahead.
            var left = TimeSpan.Parse(Value(view, "Countdown"));
            Assert.InRange(left, TimeSpan.FromMinutes(200), TimeSpan.FromMinutes(240));
            // The closing time shown must be now plus the countdown to the minute; the extra
            // second allows for truncated seconds pushing it into the next minute.
            Assert.Contains(Value(view, "Time"), new[] { now + left, now + left + TimeSpan.FromSeconds(1) }.Select(t => t.ToString("dd MMM HH:mm")));
            var spent = int.Parse(Value(view, "Spent"));
            // Spent is zero or negative; a Spent of -250 gives Funds 19750, and 0 leaves 20000.
            Assert.Equal((20000 + Math.Min(spent, 0)).ToString(), Value(view, "Funds"));
            // Waits up to 3 s for the countdown to drop by one second, then allows one to four
            // seconds less in case the tick was slow.
            view = host.WaitFor("Label Countdown: " + (left - TimeSpan.FromSeconds(1)).ToString(@"hh\:mm\:ss"), 3);
            Assert.InRange(TimeSpan.Parse(Value(view, "Countdown")), left - TimeSpan.FromSeconds(4), left - TimeSpan.FromSeconds(1));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void PlacingANumberBetAddsThePositionAndUpdatesFundsWithinTheRulesOfPageAndMarket()
        {
            var host = Open("carol", "carol1", Open3D);
            // Spent is shown negative, so it is negated and kept as a positive total.
            var spent = -int.Parse(Value(host.Run("show"), "Spent"));
            Assert.Contains("Entry Number: 007", host.Run("type Number 7"));
            // 1000 is outside 000 - 999, so an alert appears, and dismissing it leaves 007 in
            // place.
            Assert.Contains("alert \"Error\": Number is out of range!", host.Run("type Number 1000"));
            Assert.Contains("Entry Number: 007", host.Run("ok"));
            // WinningAmount is 500 times the stake: 100 showed 50000, so 250 gives 125000.
            Assert.Contains("Label WinningAmount: 125000", host.Run("type Size 250"));
            host.Run("tap Place");
            // With a prior spent of 300, Spent becomes -550 and Funds 20000 - 300 - 250 = 19450.
            Assert.Contains("Label Funds: " + (20000 - spent - 250), host.WaitFor("Label Spent: -" + (spent + 250)));
            // The new position is row 1, and the number entry is back at 000.
            var view = host.WaitFor("[row 1] Label: 007\n");
            Assert.Contains("[row 1] Label: 250\n", view);
            Assert.Contains("[row 1] Label: 125000\n", view);
            Assert.Contains("Entry Number: 000", view);
            // A second bet within the page's five-second cooldown only warns; after it, the entry as the page
            // reset it bets on 000, and the first number's row stays.
            Assert.Contains("alert \"Warning\": Please wait before placing next bet.", host.Run("tap Place"));
            host.Run("ok");
            host.Run("wait 5");
            host.Run("tap Place");
            // Newest first: the 000 bet takes row 1 and pushes 007 to row 2.
            view = host.WaitFor("[row 1] Label: 000\n");
            foreach (var item in new[] { "[row 1] Label: 250\n", "[row 2] Label: 007\n", "[row 2] Label: 250\n" })
                Assert.Contains(item, view);
            // A new page has no cooldown; an amount under MinBetSize is refused by the view model.
            Assert.Contains("== NavPage", host.Run("back"));
            // Back then Tap reopens the market page on the same host and login.
            Tap(host, Open3D).Run("type Size 50");
            host.Run("tap Place");
            view = host.WaitFor("[row 2] Label: 007");
            Assert.Contains("Amount must be between 100 and 20000!", host.Toasts);
            // The 50 bet adds no third row.
            Assert.DoesNotContain("[row 3]", view);
            // Only the two 250 bets count, so Spent has grown by 500 in all.
            Assert.Contains("Label Spent: -" + (spent + 500), host.WaitFor("Label Spent: -"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void GetResultShowsItAndMarksTheWinningPositionsAClosedMarketRefusesBetsAndBackReturns()
        {
            var host = Open("alice", "secret", Closed2D);
            var view = host.WaitFor("[row 2] Label: 40000");
            Assert.Contains("Label Countdown: Closed", view);
            foreach (var item in new[] { "[row 1] Label: 17\n", "[row 1] Label: 24000\n", "[row 2] Label: 42\n", "[row 2] Label: 500\n" })
                Assert.Contains(item, view);
            host.Run("tap GetResult");
            Assert.Contains("Label Results: Result: 42", host.WaitFor("Label Results: R"));
            // Reads the page's view model directly to check IsWin after GetResult: only 42, the
            // result, is marked.
            var positions = ((DrawMarketViewModel)host.App.MainPage.BindingContext).DrawPositions;
            Assert.Equal(new[] { (17, false), (42, true) }, positions.Select(p => (p.Number, p.IsWin)));
            host.Run("tap Place");
            // A closed market refuses the bet with an error naming the market.
            Assert.Contains("alert \"Error\": " + Closed2D + " is closed.", host.WaitFor("alert"));
            host.Run("ok");
            Assert.Contains("== NavPage", host.Run("back"));
            Tap(host, Open3D).Run("tap GetResult");
            // The open 3D market has no result yet.
            Assert.Contains("Label Results: No result yet.", host.WaitFor("Label Results: N"));
            Assert.Empty(host.Errors);
        }
    }
}
