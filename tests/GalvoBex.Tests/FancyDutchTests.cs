using System;
using ConsoleHost;
using GalvoBex.Business;
using Xunit;

namespace GalvoBex.Tests
{
    // Fancy bets and their book, dutch bets, and the pictures the market page draws.
    [Collection("Backend")]
    public class FancyDutchTests
    {
        /// <summary>
        /// Any status other than "Closed" leaves Match Odds Open; G1's status is always empty, so
        /// only G12 can be suspended.
        /// </summary>
        static string Perth(string status) => $@"{{""Id"": ""39701"", ""Name"": ""Perth v Hobart"", ""TypeId"": ""4"", ""Start"": -30, ""InPlay"": true,
            ""Markets"": [{{""Id"": ""1.297001"", ""Name"": ""Match Odds"", ""Status"": ""{(status == "Closed" ? status : "Open")}"", ""Matched"": 300000, ""Runners"": [
            {{""Id"": 11, ""Name"": ""Perth"", ""Back"": [[1.8, 500]], ""Lay"": [[1.82, 400]]}}, {{""Id"": 12, ""Name"": ""Hobart"", ""Back"": [[2.2, 300]], ""Lay"": [[2.24, 200]]}}],
            ""Fancy"": [{{""Id"": ""G1"", ""Name"": ""Perth 6 Over Runs"", ""BackRuns"": 50, ""BackPrice"": 100, ""LayRuns"": 48, ""LayPrice"": 100, ""Status"": """"}},
            {{""Id"": ""G12"", ""Name"": ""Perth 10 Over Runs"", ""BackRuns"": 80, ""BackPrice"": 90, ""LayRuns"": 78, ""LayPrice"": 110, ""Status"": ""{status}""}}]}}]}}";

        [Fact]
        public void FancyBetShowsItsBookAndASuspendedFancyIsRefused()
        {
            MarketTests.Post(Perth(""));
            try
            {
                var host = MarketTests.Open("Sports", "Cricket", "Perth v Hobart", "Match Odds");
                var view = host.WaitFor("Label: Perth 10 Over Runs\n");
                // YES (over: runs 50, rate 100) then NO (under: runs 48).
                Assert.Matches(@"Label: YES\n.*Label: NO\n.*Label: Perth 6 Over Runs\n.*\(tap\)\n.*Label: 50\n.*Label: 100\n.*\(tap\)\n.*Label: 48\n", view);
                MarketTests.TapAfter(host, "Perth 6 Over Runs");
                // Bet1 opens the fancy slip; size and profit are fixed at 1000 and can't be
                // edited.
                view = host.Run("tap Bet1");
                foreach (var item in new[] { "popup NewFancyBet \"Perth 6 Over Runs\"", "Label: 50 / 100\n", "Size: 1000 (disabled)", "Profit: 1000 (disabled)" })
                    Assert.Contains(item, view);
                // No book icon shows yet because no fancy bet exists.
                Assert.DoesNotContain("Image (tap)", view);
                host.Run("tap PlaceFancyBet");
                host.WaitFor("Your bet is placed successfully!");
                // The run-positions icon (GalvoBex.Images.Details.png) appears beside the fancy and opens its book.
                Assert.Matches(@"Label: Perth 6 Over Runs\n.*Image \(tap\)\n", host.WaitFor("Image (tap)"));
                // A bet on G12, whose id holds G1's, stays out of G1's book.
                MarketTests.TapAfter(host, "Perth 10 Over Runs");
                host.Run("tap Bet1");
                host.Run("tap PlaceFancyBet");
                host.WaitFor("Your bet is placed successfully!");
                MarketTests.TapAfter(host, "Perth 6 Over Runs");
                view = host.WaitFor("SelectionName: Perth 6 Over Runs");
                Assert.DoesNotContain("SelectionName: Perth 10 Over Runs", view);
                // A 1000 stake at 50 runs and rate 100 pays 1000 × 100 / 100 = 1000 from 50 runs
                // up and loses 1000 at 48 or 49.
                Assert.Matches(@"popup FancyBook.*\n.*Label: Run positions\n.*RunPositionsForMarket\n.*\] Label: 48\n.*\] Label: -1000\n.*\] Label: 49\n.*\] Label: -1000\n.*\] Label: 50\n.*\] Label: 1000\n", view);
                host.Run("ok");
                // Index 1 picks G12's second tap cell; the suspension is posted while its slip is
                // open, so placing is refused.
                MarketTests.TapAfter(host, "Perth 10 Over Runs", 1);
                host.Run("tap Bet1");
                MarketTests.Post(Perth("SUSPENDED"));
                host.WaitFor("Label: SUSPENDED");
                host.Run("tap PlaceFancyBet");
                Assert.Contains("\"Error\": Perth 10 Over Runs is suspended.", host.WaitFor("\"Error\""));
                Assert.Empty(host.Errors);
            }
            finally { MarketTests.Post(Perth("Closed")); }
        }

        // Ticks the box in front of the runner's name.
        static void Tick(Host host, string runner)
        {
            // The checkbox sits on the line just before the runner's name label; its first token
            // is the id that the check command takes.
            var lines = host.Run("show").Split('\n');
            host.Run("check " + lines[Array.FindIndex(lines, l => l.EndsWith("Label: " + runner)) - 1].Trim().Split(' ')[0]);
        }

        [Fact]
        public void DutchOfTickedRunnersIsPlacedAndAPlaceMarketHasNone()
        {
            // As on a fresh Redis: the runners arrive from the feed after the page opened.
            CacheForRedis.Redis.DefaultCache.KeyDelete("Market:1.200009:info");
            var host = MarketTests.Open("Sports", "Horse Races", "14:30 Ascot", "Win");
            // Until runners are ticked, no dutch row such as "1+2" is shown.
            Assert.DoesNotContain("Label: 1+2", host.WaitFor("Label: Westover\n"));
            Tick(host, "Desert Crown");
            Tick(host, "Westover");
            // 1 / (1/3.2 + 1/4.5) = 1.87 and 1 / (1/3.3 + 1/4.7) = 1.94, shown less one.
            Assert.Matches(@"Label: 1\+2\n.*\(tap\)\n.*Label: 0.87\n.*\(tap\)\n.*Label: 0.94\n", host.WaitFor("Label: 1+2\n"));
            // Exposure is read before the bet so the test can check that it grows.
            var before = PelbeNoProvider.Funds.Exposure;
            MarketTests.TapAfter(host, "1+2");
            var view = host.Run("tap Bet1");
            foreach (var item in new[] { "popup NewDutchBet", "Label: 1. Desert Crown + 2. Westover\n", "Price: 0.87\n", "Size: 1000\n" })
                Assert.Contains(item, view);
            host.Run("tap PlaceBet");
            host.WaitFor("Your dutch bet is placed successfully!");
            Assert.True(PelbeNoProvider.Funds.Exposure > before);
            // Spent shows the provider's exposure as a negative number.
            Assert.Contains($"Spent: -{PelbeNoProvider.Funds.Exposure}\n", host.Run("show"));
            host.Run("tap ShowList");
            view = host.WaitFor("] Label: Westover\n");
            // The 1000 stake is split in proportion to 1/price: 1000 × 0.3125 / 0.5347 ≈ 584 on
            // Desert Crown and 1000 × 0.2222 / 0.5347 ≈ 415 on Westover.
            Assert.Matches(@"(?s)popup BetsList.*\] Label: Desert Crown\n.*\] Label: 3.2\n.*\] Label: 584.*\] Label: Westover\n.*\] Label: 4.5\n.*\] Label: 415", view);
            host.Run("ok");
            host.Run("back");
            host.WaitFor(" To Be Placed\n");
            host.Run("select To Be Placed");
            // The place market shows its runners and prices, but no checkboxes.
            view = host.WaitFor("Label: 1.55\n");
            Assert.Contains("Label: Mishriff\n", view);
            Assert.DoesNotContain("SfCheckBox", view);
        }
    }
}
