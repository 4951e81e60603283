/*
 * Drives the administration screen through the console host. Each test starts a fresh app, logs a
 * seeded user in and asserts on the view text that Host.Run and WaitFor return. LogIn and Admin
 * bring a host to NavPage or to the ledger tab, and Ledger filters the ledger by date and flattens
 * its rows for exact comparison. Bets placed straight through PelbeNoProvider act for the user the
 * host's app logged in, so they appear in the app's lists. The password test puts carol's password
 * back in a finally block so later logins with carol1 keep working.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ConsoleHost;
using GalvoBex.Business;
using GalvoBex.Models;
using Xunit;

namespace GalvoBex.Tests
{
    // Administration (AdminTabbedPage) opened from NavPage: the ledger, the current bets, the password change.
    [Collection("Backend")]
    public class AdminTests
    {
        /// <summary>
        /// Starts through HostTests.Launch so no earlier login survives, then taps Login without
        /// waiting; each caller waits for the page or alert it expects.
        /// </summary>
        static Host LogIn(string login, string password)
        {
            var host = HostTests.Launch();
            host.Run("type LoginEntry " + login);
            host.Run("type PasswordEntry " + password);
            host.Run("tap Login");
            return host;
        }

        /// <summary>
        /// Waits for NavPage's menu, dismisses the disclaimer, and checks that Administration opens
        /// on the Ledger tab.
        /// </summary>
        static Host Admin(string login, string password)
        {
            var host = LogIn(login, password);
            host.WaitFor("Label: Administration");
            host.Run("ok"); // the disclaimer
            Assert.Contains("Tab: Ledger (current)", host.Run("select Administration"));
            return host;
        }

        // The ledger's rows as "name|profit/loss|commission|running balance" (the settled day left out).
        static string[] Ledger(Host host, string start, string end = null)
        {
            // EndDate is typed only when given, so a null end keeps whatever the page already
            // holds.
            host.Run("type StartDate " + start);
            if (end != null) host.Run("type EndDate " + end);
            host.Run("tap Show");
            // Waits until the ledger collection follows the Show button in the view before reading
            // rows.
            host.WaitFor("Show\n  8 CollectionView LedgerCollection");
            // Each match is a row number and one label; grouping by row and skipping each row's
            // first label gives, for example, "Match Odds: Arsenal v Tottenham|1600|-80|101520".
            return Regex.Matches(host.Run("show"), @"\[row (\d+)\] Label: (.*)").GroupBy(m => m.Groups[1].Value)
                .Select(g => string.Join("|", g.Skip(1).Select(m => m.Groups[2].Value.Trim()))).ToArray();
        }

        [Fact]
        public void LedgerListsTheRangeNewestFirstWithRunningBalanceARowShowsItsBetsAndBackReturnsToNavPage()
        {
            var host = Admin("alice", "secret");
            // Newest first, each balance adds the row to the one below: 100000 deposit, plus 1600
            // less 80 commission gives 101520, minus 5000 gives 96520, and so on up to 133970.
            Assert.Equal(new[]
            {
                "Bari Draw 2D Morning:|39200|0|133970", ": Other|250|0|94770", "Match Odds: India v England|-2000|0|94520",
                ": Withdraw|-5000|0|96520", "Match Odds: Arsenal v Tottenham|1600|-80|101520", ": Deposit|100000|0|100000"
            }, Ledger(host, "2020-01-01"));
            var view = host.Run("select Match Odds: Arsenal v Tottenham");
            Assert.Contains("popup BetsList \"Bets for this market\"", view);
            // The popup lists each runner with its price and stake, Arsenal at 2.2 for 1000 and
            // Tottenham at 3.5 for 400.
            Assert.Matches(@"Arsenal\n.*2\.2\n.*1000\n.*\n.*Tottenham\n.*3\.5\n.*400\n", view);
            Assert.DoesNotContain("popup", host.Run("ok"));
            // A range ending on 2020-01-02 holds none of these rows, so the list comes back empty.
            Assert.Empty(Ledger(host, "2020-01-01", "2020-01-02"));
            Assert.Contains("== NavPage", host.Run("back"));
            Assert.Contains("== AdminTabbedPage", host.Run("select Administration"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void LedgerLeavesOutABetWhoseMarketIsInNeitherList()
        {
            var host = Admin("bob", "password2");
            Assert.Equal(new[] { ": Deposit|5500|0|5000" }, Ledger(host, "2020-01-01"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void BetsListsCurrentBetsAndOpensTheirMarketsWhoseBackReturnsToTheBetsTab()
        {
            var host = LogIn("bob", "password2");
            host.WaitFor("Label: Administration");
            // Both orders go through the provider as bob, the logged-in user, before the
            // disclaimer is dismissed, so the Bets tab loads them when first opened.
            Assert.True(PelbeNoProvider.PlaceOrderAsync(new Order(46946, "Barcelona", OrderSide.Back, 1.6m) { MarketId = "1.200003", Size = 100 }).Result);
            Assert.True(PelbeNoProvider.PlaceDrawOrderAsync(new { MarketId = 1, Number = 7, Amount = 100 }).Result);
            host.Run("ok");
            host.Run("select Administration");
            host.Run("tap Bets");
            var view = host.WaitFor("Bari Draw 3D Evening");
            Assert.Matches(@"Barcelona v Sevilla\n.*Barcelona\n.*Match Odds\n.*1\.6\n.*100(\.0)?\n", view);
            // The draw number shows padded to three digits, 7 as 007.
            Assert.Matches(@"Bari Draw 3D Evening\n.*007\n.*Bari Draw 3D Evening\n.*500\n.*100\n", view);
            host.Run("select Barcelona v Sevilla");
            Assert.Contains("== EventDetailsPage", host.WaitFor("== EventDetailsPage"));
            // Back from a market opened in the Bets tab returns to that tab.
            Assert.Contains("Tab: Bets (current)", host.Run("back"));
            host.WaitFor("007");
            host.Run("select Bari Draw 3D Evening");
            Assert.Contains("== DrawMarketDetailsPage", host.WaitFor("== DrawMarketDetailsPage"));
            // Back from the draw market page returns to NavPage instead.
            Assert.Contains("== NavPage", host.Run("back"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void PasswordChangeChecksItsEntriesThenTheNewPasswordLogsInAndTheOldOneNot()
        {
            var host = Admin("carol", "carol1");
            host.Run("tap Password");
            // Fills all three entries and taps Apply, returning the view so each call can be
            // checked for its result message.
            string Apply(string old, string @new, string confirm)
            {
                host.Run("type OldPassword " + old);
                host.Run("type NewPassword " + @new);
                host.Run("type ConfirmNewPassword " + confirm);
                return host.Run("tap Apply");
            }
            Assert.Contains("Result: Wrong current password!", Apply("carol0", "carol2", "carol2"));
            // The current password is compared first, so an empty one is "wrong" while someone is logged in.
            Assert.Contains("Result: Wrong current password!", Apply("", "carol2", "carol2"));
            Assert.Contains("Result: New password can't be empty!", Apply("carol1", "", ""));
            Assert.Contains("Result: Confirmation doesn't match!", Apply("carol1", "carol2", "carol3"));
            try
            {
                // Only this call changes the password; the earlier ones each stop at a check.
                Apply("carol1", "carol2", "carol2");
                Assert.Contains("\"Change password\": Password is changed.", host.WaitFor("Password is changed."));
                Assert.Contains("Wrong login or password.", LogIn("carol", "carol1").WaitFor("Can't login"));
                var again = LogIn("carol", "carol2");
                Assert.Contains("== NavPage", again.WaitFor("== NavPage"));
                Assert.Empty(host.Errors.Concat(again.Errors));
            }
            finally
            {
                // Puts carol1 back only when the provider holds carol2, so a test that failed
                // before the change leaves the password as it was.
                if (PelbeNoProvider.Password == "carol2") PelbeNoProvider.ChangePassword("carol1").Wait();
            }
        }
    }
}
