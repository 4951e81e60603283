using System;
using System.Collections.Generic;
using System.Linq;
using ExchangeAPI.Data;
using Xunit;
using static ExchangeAPI.Tests.BetfairStandIn;

namespace ExchangeAPI.Tests
{
    /// <summary>Session, navigation, markets and account against the stand-in; bets here are bob's, on markets the bet tests leave alone.</summary>
    public class BetfairSessionMarketAccountTests
    {
        /// <summary>
        /// Created once for the class and shared by every test that only reads, so no test in this
        /// class may log it out.
        /// </summary>
        private static readonly BetfairProvider Alice = Login();

        [Fact]
        public void LoginKeepAliveAndLogout()
        {
            // A fresh provider, because logging out Alice would break every other test that uses
            // her.
            var betfair = Login();
            Assert.True(betfair.IsLoggedIn);
            Assert.Equal(("alice", "GBP", "en"), (betfair.UserName, betfair.Currency, betfair.Locale));
            // KeepAlive is true while the session is open; the last assertion shows it turns false
            // once Logout has closed the session.
            Assert.True(betfair.KeepAlive());
            Assert.True(betfair.Logout());
            Assert.False(betfair.IsLoggedIn);
            Assert.False(betfair.KeepAlive());
        }

        [Fact]
        public void LoginFailuresGoThroughProcessError()
        {
            var errors = new List<string>();
            // Both failing logins share one list, so the final assertion also checks the order in
            // which the two codes were reported.
            Assert.False(Login(password: "wrong", errors: errors).IsLoggedIn);
            var badKey = Login(errors: errors, appKey: "other-key");
            Assert.False(badKey.IsLoggedIn);
            // The vendor id is still read even though the login with the wrong app key fails.
            Assert.Equal("demo-vendor", badKey.VendorId);
            Assert.Equal(new[] { "INVALID_USERNAME_OR_PASSWORD", "INVALID_APP_KEY" }, errors);
            // Without an error list the same failure throws, and the exception message is the bare
            // error code.
            Assert.Equal("INVALID_USERNAME_OR_PASSWORD", Assert.Throws<Exception>(() => Login(password: "wrong")).Message);
        }

        [Fact]
        public void NavigationListsTypesEventsCompetitionsMarketTypesAndTheMenu()
        {
            Assert.Equal(new[] { "Soccer", "Tennis", "Horse Racing" }, Alice.GetTopLevelEvents().Select(e => e.Name));
            // Event type "2" picks out the single tennis event.
            Assert.Equal("Djokovic v Alcaraz", Assert.Single(Alice.GetEvents(new MarketFilter { EventTypeIds = new object[] { "2" } }, false)).Name);
            var league = Assert.Single(Alice.GetCompetitions(new MarketFilter { EventCategoryIds = new object[] { "1" } }));
            // The league reports 2 markets, which matches the two market types listed for category
            // "1" on the next line.
            Assert.Equal(("English Premier League", 2), (league.Name, league.MarketsCount));
            Assert.Equal(new[] { "MATCH_ODDS", "OVER_UNDER_25" }, Alice.GetMarketTypes(new MarketFilter { EventCategoryIds = new object[] { "1" } }).Select(t => t.Id));

            // Asks for the trees of event types "1" and "7" only, so Tennis is left out and the
            // order of the ids given is kept.
            var tree = Alice.GetNavigationTree(new object[] { "1", "7" }).ToList();
            Assert.Equal(new[] { "Soccer", "Horse Racing" }, tree.Select(e => e.Name));
            Assert.Equal(new[] { "Match Odds", "Over/Under 2.5 Goals" }, tree[0].Events.Single().Markets.Select(m => (string)m.Name));
            // Racing nests one level deeper than soccer: a "Races" node holds the race, which
            // carries its venue and its single market.
            var race = tree[1].Events.Single(e => e.Name == "Races").Events.Single();
            Assert.Equal(("Ascot", "1.401"), (race.Venue, (string)race.Markets.Single().Id));
        }

        [Fact]
        public void GetMarketsFillsCatalogueAndPricesFillTheBook()
        {
            // IncludeRunners and IncludeDescription make the catalogue fill in the runners, the
            // event and the competition.
            var market = Assert.Single(Alice.GetMarkets(new MarketFilter { MarketIds = new object[] { "1.201" }, IncludeRunners = true, IncludeDescription = true }));
            Assert.Equal(("Match Odds", "MATCH_ODDS", "Arsenal v Chelsea", "1", "English Premier League"),
                ((string)market.Name, (string)market.Type, market.Event.Name, (string)market.Event.TypeId, market.Event.Competition.Name));
            Assert.Equal(new[] { "Arsenal", "Chelsea", "The Draw" }, market.Runners.Select(r => r.Name));

            // WithTradedVolumes adds the traded volume at each price, the total amount and the
            // last matched price to the book.
            Alice.GetMarketPrices(market, new PricesFilter { WithTradedVolumes = true });
            var arsenal = market.Runners[0];
            // With no depth limit, Arsenal's back side comes back with all three of its levels.
            Assert.Equal((MarketStatus.OPEN, true, 2.1m, 2.12m, 3), (market.Status, market.Inplay, arsenal.BestBack, arsenal.BestLay, arsenal.BackPrices.Count));
            Assert.Equal((1500m, 2300m, 2.1m), (arsenal.TradedVolume(2.1m), arsenal.TotalAmount, arsenal.LastPriceMatched));

            // One level a side, and levels summed until they reach MinSize.
            Alice.GetMarketsPrices(new List<MarketData> { market }, new PricesFilter { Deep = 1 });
            // Deep = 1 trims the same runner to one back level; the call replaces the three levels
            // filled earlier.
            Assert.Single(arsenal.BackPrices);
            Alice.GetMarketsPrices(new List<MarketData> { market }, new PricesFilter { MinSize = 200 });
            Assert.Equal(new[] { (2.08m, 420m), (2.06m, 500m) }, arsenal.BackPrices.Select(p => (p.Price, p.Size)));
        }

        [Fact]
        public void StartingPricesWithNoStakesTakenLeaveTheStakeListsNull()
        {
            // A horse race market; the prices come from GetMarketsPrices on the list, not from
            // GetMarketPrices on one market.
            var race = Alice.GetMarkets(new MarketFilter { MarketIds = new object[] { "1.401" }, IncludeRunners = true });
            Alice.GetMarketsPrices(race, new PricesFilter { WithSpAvailable = true });
            var sp = race[0].Runners[0].StartingPrices;
            // Near and far prices are doubles, and BackStakeTaken stays null rather than 0 when no
            // stake has been taken.
            Assert.Equal((3.05, 2.9, null), (sp.NearPrice, sp.FarPrice, sp.BackStakeTaken));
        }

        [Fact]
        public void UpdateMarketsAddsNewOnesAndStatusFollowsTheBook()
        {
            // The starting list holds only a bare market with an id, so UpdateMarkets has to fill
            // it in as well as add to it.
            var markets = new List<MarketData> { new MarketData("1.201", Alice) };
            Alice.UpdateMarkets(markets, new MarketFilter { EventTypeIds = new object[] { "1" } });
            // The existing 1.201 is kept in first place and 1.202 is appended, with no duplicate
            // entry for 1.201.
            Assert.Equal(new[] { "1.201", "1.202" }, markets.Select(m => (string)m.Id));
            // The market that was already in the list reads false, while the newly added one reads
            // null.
            Assert.Equal(new bool?[] { false, null }, markets.Select(m => m.IsUpdated));
            Assert.Equal((3300m, "Over/Under 2.5 Goals"), (markets[0].TotalMatched, (string)markets[1].Name));
            // Status comes from the market book, so 1.202 shows SUSPENDED even though the
            // catalogue listed it.
            Alice.UpdateMarketsStatus(markets);
            Assert.Equal(new[] { MarketStatus.OPEN, MarketStatus.SUSPENDED }, markets.Select(m => m.Status));
        }

        [Fact]
        public void LiveResultReadsTheTimelineAndFailsForAnUnknownEvent()
        {
            var result = Alice.LiveResult("31001");
            // Score, elapsed time and half-time score are all read from event 31001's timeline.
            Assert.Equal(("HT", "1", "0", 45, "1 - 0"), (result.Status, result.HomeScore, result.AwayScore, result.TimeElapsed, result.HalfTimeScore));
            // Any exception is accepted for the unknown event "404", because the test does not pin
            // down its type.
            Assert.ThrowsAny<Exception>(() => Alice.LiveResult("404"));
        }

        [Fact]
        public void FundsExposureAndProfitAndLossFollowBobsBets()
        {
            var errors = new List<string>();
            // Bob's provider takes an error list, so the failing bet at the end is reported
            // through the list instead of throwing.
            var bob = Login("bob", "hunter2", errors);
            // Set before GetAccountFunds, yet the Commission read back afterwards is 4.
            bob.BaseCommission = 5;
            Assert.True(bob.GetAccountFunds());
            Assert.Equal((250m, 0m, 250m, 4m), (bob.AvailableFunds, bob.Exposure, bob.Balance, bob.Commission));

            // Backs selection 1096 for 10 at 5 and, on the next line, selection 101 for 4 at 3.
            Assert.True(bob.PlaceBets("1.201", new List<Order> { new Order(1096, BetSide.Back, 5m, 10m, BetPersistenceType.NONE) }));
            Assert.True(bob.PlaceBets("1.401", new List<Order> { new Order(101, BetSide.Back, 3m, 4m, BetPersistenceType.NONE) }));
            bob.GetAccountFunds();
            // Exposure is the two back stakes, 10 + 4 = 14, and available funds drop from 250 to
            // 236 while the balance stays at 250.
            Assert.Equal((236m, 14m, 250m), (bob.AvailableFunds, bob.Exposure, bob.Balance));

            var race = bob.GetMarkets(new MarketFilter { MarketIds = new object[] { "1.401" }, IncludeRunners = true });
            bob.GetMarketsProfitAndLoss(race);
            // Bob's back of 4 at 3 on the first runner would win 4 × (3 − 1) = 8 if that runner
            // wins; if either other runner wins, the stake of 4 is lost.
            Assert.Equal(new[] { 8m, -4m, -4m }, race[0].Runners.Select(r => r.IfWin));

            // Bets the funds cannot cover fail the whole report.
            bob.PlaceBets("1.201", new List<Order> { new Order(1096, BetSide.Back, 5m, 1000m, BetPersistenceType.NONE) });
            // A back of 1000 is far above bob's 236 available, so this is the only error reported;
            // the earlier calls added nothing to the list.
            Assert.Equal("FAILURE INSUFFICIENT_FUNDS", Assert.Single(errors));
        }

        [Fact]
        public void AccountDetailsStatementsClearedOrdersAndSubscriptions()
        {
            Assert.True(Alice.GetAccountDetails());
            // With all three statement items requested, bets come first, then charges and
            // transfers, and the order is checked exactly.
            var all = Alice.GetAccountStatements(new StatementFilter(new BetFilter(), new[] { StatementItem.Bets, StatementItem.Charges, StatementItem.Transfers }));
            Assert.Equal(new[] { "Match Odds", "Match Odds", "DEPOSIT", "DEBIT", "WITHDRAWAL" }, all.Select(s => s.MarketName));
            Assert.Equal((15m, "Liverpool v Everton"), (all[0].Profit, all[0].Event.Name));
            // Starting from 2 March 2024 leaves a single transfer, which carries its own running
            // balance.
            var transfers = Alice.GetAccountStatements(new StatementFilter(new BetFilter { From = new DateTime(2024, 3, 2) }, new[] { StatementItem.Transfers }));
            Assert.Equal((-14.25m, 1000m), (Assert.Single(transfers).Profit, transfers[0].Balance));

            var settled = Alice.GetClearedOrders();
            Assert.Equal(new[] { ("900001", 15m), ("900002", 5m) }, settled.Select(o => ((string)o.Id, o.ProfitAndLoss)));
            // The Side filter removes the back order, leaving only the lay order.
            Assert.Equal(BetSide.Lay, Assert.Single(Alice.GetClearedOrders(new BetFilter { Side = BetSide.Lay })).Side);

            // SubscriptionHistory and GetSubscriptionHistory list the same two subscriptions: the
            // first call is checked by token, the second by status.
            Assert.Equal(new[] { "sub-1", "sub-2" }, Alice.SubscriptionHistory().Select(s => s.SubscriptionToken));
            Assert.Equal(new[] { SubscriptionStatus.ACTIVATED, SubscriptionStatus.UNACTIVATED }, Alice.GetSubscriptionHistory().Select(s => s.Status));
        }

        [Fact]
        public void ListingsTheExchangeRefusesAreEmpty()
        {
            // A session that has been closed, to show that refused listings come back empty
            // instead of throwing or returning null.
            var gone = Login();
            gone.Logout();
            Assert.Empty(gone.GetEvents(new MarketFilter()));
            Assert.Empty(gone.StreamMarkets(new MarketFilter { Status = new[] { "OPEN" }, PriceData = new PriceData[0] }));
            Assert.Empty(gone.GetStatementReport(new StatementFilter(new BetFilter())));
            Assert.Empty(gone.GetScoresData(new MarketFilter()));
            // Bob is logged in, yet his scores for category "1" still come back empty, while the
            // same call for Alice returns two scores.
            Assert.Empty(Login("bob", "hunter2").GetScoresData(new MarketFilter { EventCategoryIds = new object[] { "1" } }));
        }

        [Fact]
        public void StreamedRunnersWithBestPricesAreInPlayAndVolumeSkipsRunnersWithoutPrices()
        {
            // BestPricesDepth = 3 together with the market id narrows the stream to the single
            // tennis market.
            var stream = Assert.Single(Alice.StreamMarkets(new MarketFilter { Status = new[] { "OPEN" }, MarketIds = new object[] { "1.301" }, PriceData = new PriceData[0], BestPricesDepth = 3 }));
            Assert.All(stream.Runners, r => Assert.True(r.IsInPlay));
            // Market 1.203 gives a volume of 1; the test name says this is because runners without
            // prices are skipped.
            Assert.Equal(1, Alice.GetMarketVolume("1.203", 0.1).TotalAmountOfMoney);
        }

        [Fact]
        public void BetfairProvider6ReadsEventsCompetitionsScoresStatementsAndVolume()
        {
            // The balance currency is available straight from the session, before any account call
            // is made.
            Assert.Equal("GBP", Alice.BalanceCurrency);
            // Fills AccountData, which the next line checks for name, currency and default
            // commission.
            Alice.GetDeveloperTools();
            Assert.Equal(("UK", "GBP", 1.2), (Alice.AccountData.Name, Alice.AccountData.CurrencyCode, Alice.AccountData.DefaultCommission));
            // With null as the key, HasMatchingStationKey still returns true.
            Assert.True(Alice.HasMatchingStationKey(null));

            var events = Alice.GetEvents(new MarketFilter()).ToList();
            // An empty filter returns every event, and each one carries the name of its event
            // type.
            Assert.Equal(new[] { ("Arsenal v Chelsea", "Soccer"), ("Djokovic v Alcaraz", "Tennis"), ("Ascot 14:30", "Horse Racing") }, events.Select(e => (e.Name, e.TypeName)));
            var region = Assert.Single(Alice.GetCompetitionsResults(new MarketFilter { EventCategoryIds = new object[] { "2" } }));
            Assert.Equal(("Wimbledon", "GBR", 1), (region.Competition.Name, region.Region, region.MarketCount));

            Assert.Equal(new[] { ("31001", "1-0"), ("31002", "2-1") }, Alice.GetEventResults(new MarketFilter { EventCategoryIds = new object[] { "1" } }).Select(e => ((string)e.Id, e.Score)));
            var scores = Alice.GetScoresData(new MarketFilter { EventCategoryIds = new object[] { "1" } }).ToList();
            Assert.Equal(new[] { ("31001", "1.201", 1, 0, true), ("31002", "1.203", 2, 1, false) },
                scores.Select(s => (s.MatchId, s.MarketId, s.ScoreHome.Value, s.ScoreAway.Value, s.InPlay)));

            var statement = Alice.GetStatementReport(new StatementFilter(new BetFilter())).ToList();
            // Each statement line carries the selection, the event type of its event and the stake
            // size.
            Assert.Equal(new[] { ("Liverpool", "Soccer", 10m), ("Everton", "Soccer", 5m) }, statement.Select(s => (s.SelectionName, s.Event.TypeName, s.Size)));

            var stream = Assert.Single(Alice.StreamMarkets(new MarketFilter { Status = new[] { "OPEN" }, MarketIds = new object[] { "1.301" }, PriceData = new PriceData[0] }));
            Assert.Equal(new[] { "Novak Djokovic", "Carlos Alcaraz" }, stream.Runners.Select(r => r.Name));
            // A status filter that no market matches returns an empty stream rather than throwing.
            Assert.Empty(Alice.StreamMarkets(new MarketFilter { Status = new[] { "CLOSED" } }));
            Assert.Equal(1881, Alice.GetMarketVolume("1.201", 0.1).TotalAmountOfMoney);
        }
    }
}
