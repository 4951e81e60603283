/*
 * Checks PinnacleProvider and the own-server Betfair provider against a stub web server that is
 * started on a free loopback port for each test. The constructor points the provider's environment
 * variables at that server before it builds the provider, because building a PinnacleProvider
 * already logs in and reads the account. Most tests go through PricedMarkets, which gets the
 * soccer markets and then fills their prices, and through Bet, which makes a back order at a
 * runner's best back price. Markets are picked by their index in the list of six, so the tests
 * depend on that order staying fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExchangeAPI.Data;
using ExchangeAPI.Providers;
using ExchangeAPI.Providers.Pinnacle;
using Microsoft.AspNetCore.Builder;
using PinnacleWrapper.Enums;
using Xunit;

namespace ExchangeAPI.Tests
{
    /// <summary>PinnacleProvider and OwnServerBetfairProvider against stubs/PinnacleServer, started afresh for each test.</summary>
    public class PinnacleTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own
        /// server; port 0 lets the system choose a free port.
        /// </summary>
        private readonly WebApplication _server = PinnacleServer.Program.Start("http://127.0.0.1:0");
        private readonly PinnacleProvider _pinnacle;

        public PinnacleTests()
        {
            // Reads the address the server actually bound to, since the chosen port is only known
            // once the server has started.
            var url = _server.Urls.First();
            Environment.SetEnvironmentVariable("PINNACLE_API_V1", url + "/v1");
            Environment.SetEnvironmentVariable("PINNACLE_API_V2", url + "/v2");
            Environment.SetEnvironmentVariable("ODDS_SERVER_URL", url + "/api");
            // Built only after the environment variables are set, because the constructor logs in
            // against these URLs at once.
            _pinnacle = new PinnacleProvider("alice", "secret");
        }

        /// <summary>
        /// Stops this test's server; ABetTheServerDoesNotAnswerFails has already stopped it before
        /// this runs.
        /// </summary>
        public void Dispose() => _server.StopAsync().Wait();

        /// <summary>
        /// Sport id 29 is Soccer, as TopLevelEventsAreTheSports shows.
        /// </summary>
        private MarketFilter Soccer() => new MarketFilter { EventTypeIds = new object[] { 29 } };

        /// <summary>
        /// Markets have no prices until GetMarketsPrices runs, so both calls must go through the
        /// same provider, in this order.
        /// </summary>
        private List<MarketData> PricedMarkets(PinnacleProvider pinnacle = null)
        {
            pinnacle ??= _pinnacle;
            var markets = pinnacle.GetMarkets(Soccer());
            pinnacle.GetMarketsPrices(markets);
            return markets;
        }

        /// <summary>
        /// Returns null when no runner has the given name; otherwise it backs that runner at its
        /// BestBack price and sets Selection, which PlaceBets uses to find the bet's market.
        /// </summary>
        private static Order Bet(MarketData market, string runner, decimal size) =>
            market.Runners.Find(r => r.Name == runner) is { } r ? new Order(r.Id, BetSide.Back, r.BestBack, size, BetPersistenceType.NONE) { Selection = r } : null;

        [Fact]
        public void LoginReadsTheBalanceAndCurrency()
        {
            Assert.True(_pinnacle.IsLoggedIn);
            Assert.Equal(1000m, _pinnacle.AvailableFunds);
            // Balance and currency are already filled in by the login done in the constructor.
            Assert.Equal("EUR", _pinnacle.Currency);
        }

        [Fact]
        public void AWrongPasswordFails()
        {
            // A bad password makes the constructor throw, so no provider object is ever returned.
            var e = Assert.Throws<Exception>(() => new PinnacleProvider("alice", "wrong"));
            Assert.Contains("INVALID_CREDENTIALS", e.Message);
        }

        [Fact]
        public void TopLevelEventsAreTheSports() =>
            Assert.Equal(new[] { "29 Soccer", "33 Tennis" }, _pinnacle.GetTopLevelEvents().Select(e => $"{e.Id} {e.Name}"));

        [Fact]
        public void EventsAreTheSportsFixturesLiveOnlyAndSinceTheLastCall()
        {
            var filter = Soccer();
            var events = _pinnacle.GetEvents(filter);
            Assert.Equal(new[] { "Arsenal v Chelsea", "Liverpool v Everton" }, events.Select(e => e.Name));
            // Both fixtures belong to league 1980.
            Assert.All(events, e => Assert.Equal(1980, e.Competition.Id));
            // A second call with the same filter returns nothing, since only fixtures changed
            // since the previous call are sent.
            Assert.Empty(_pinnacle.GetEvents(filter));
            // A new filter with InPlayOnly set still returns the one live fixture.
            Assert.Equal("Liverpool v Everton", _pinnacle.GetEvents(new MarketFilter { EventTypeIds = new object[] { 29 }, InPlayOnly = true }).Single().Name);
        }

        [Fact]
        public void MarketsComeFromFixturesAndOddsAndPricesFillTheirRunners()
        {
            var markets = PricedMarkets();
            // Six markets from two fixtures; the second MATCH_ODDS, at index 5, belongs to the
            // live fixture and is used by the pending-bet test.
            Assert.Equal(new[] { "MATCH_ODDS", "ASIAN_HANDICAP", "OVER_UNDER_25", "HALF_TIME", "FIRST_HALF_GOALS_15", "MATCH_ODDS" }, markets.Select(m => m.Type));
            var matchOdds = markets[0];
            Assert.Equal(5001L, (long)matchOdds.Id);
            Assert.Equal(MarketStatus.OPEN, matchOdds.Status);
            Assert.Equal(new[] { "Team1 2.15", "Team2 3.4", "Draw 3.3" }, matchOdds.Runners.Select(r => $"{r.Name} {r.BestBack}"));
            Assert.Equal(1000m, matchOdds.Runners[0].BestSize(BetSide.Back));
            var totals = markets[2].Runners;
            // Both total runners carry 7001 as their id, which is the AltLineId that GetLine
            // returns for the same line.
            Assert.Equal(new[] { "Under 2.5 1.935 7001", "Over 2.5 1.952 7001" }, totals.Select(r => $"{r.Name} {r.BestBack} {r.Id}"));
            // The first runner of the Asian handicap market carries a handicap of −0.5.
            Assert.Equal(-0.5m, markets[1].Runners[0].Handicap);
        }

        [Fact]
        public void MarketTypesUpdateMarketsAndFillMarketDataFollowTheOdds()
        {
            // MATCH_ODDS counts 2, one market for each fixture in the list of six.
            Assert.Contains(("MATCH_ODDS", 2), _pinnacle.GetMarketTypes(Soccer()).Select(t => (t.Id, t.MarketCount)));
            // Index 3 is the HALF_TIME market; it is the only market in the list passed to
            // UpdateMarkets.
            var markets = new List<MarketData> { _pinnacle.GetMarkets(Soccer())[3] };
            _pinnacle.UpdateMarkets(markets, Soccer());
            // The one market already in the list is kept and not added again, which brings the
            // list to exactly six.
            Assert.Equal(6, markets.Count);
            // FillMarketData puts back the half-time market's id 5002 and its prices.
            _pinnacle.FillMarketData(markets[0]);
            Assert.Equal(("HALF_TIME", 5002L, 2.9m), (markets[0].Type, (long)markets[0].Id, markets[0].Runners[0].BestBack));
        }

        [Fact]
        public void LineGivesPriceAndLimitsOrNotExists()
        {
            var @event = _pinnacle.GetEvents(Soccer()).First();
            var line = _pinnacle.GetLine(@event, BetType.Total_Points, SideType.Under, 2.5m);
            // The price 1.935 is the same as the Under 2.5 runner's BestBack in the market list.
            Assert.Equal((GetLineResponseStatus.Success, 1.935m, 5001L, 7001L, 500m), (line.Status, line.Price, line.LineId.Value, line.AltLineId.Value, line.MaxRiskStake));
            // A total of 9.5 is not offered, so the status is NOT_EXISTS.
            Assert.Equal(GetLineResponseStatus.NOT_EXISTS, _pinnacle.GetLine(@event, BetType.Total_Points, SideType.Under, 9.5m).Status);
        }

        [Fact]
        public void BetsAreAcceptedOnALineAndOnAMarket()
        {
            var @event = _pinnacle.GetEvents(Soccer()).First();
            // An order that holds only a size; placing it on the line fills in its id and whether
            // it was matched.
            var onLine = new Order { Size = 10 };
            Assert.True(_pinnacle.PlaceBet(_pinnacle.GetLine(@event, BetType.Total_Points, SideType.Under, 2.5m), @event, onLine, BetType.Total_Points, SideType.Under));
            var matchOdds = PricedMarkets()[0];
            var onMarket = Bet(matchOdds, "Draw", 20);
            Assert.True(_pinnacle.PlaceBet(matchOdds, onMarket));
            Assert.True(onLine.IsMatched && onMarket.IsMatched);
            // Bet ids are handed out in order by the stub, 1 and then 2.
            Assert.Equal(new object[] { 1L, 2L }, new[] { onLine.Id, onMarket.Id });
            _pinnacle.GetAccountFunds();
            // 1000 − 10 − 20 = 970: both stakes are taken from the funds.
            Assert.Equal(970m, _pinnacle.AvailableFunds);
        }

        [Fact]
        public void AFirstHalfTotalBetGoesOnItsAlternateLineAndSide()
        {
            var firstHalf = PricedMarkets()[4];
            // Both first-half total runners share the alternate line id 7002.
            Assert.Equal(new[] { 7002L, 7002L }, firstHalf.Runners.Select(r => (long)r.Id));
            Assert.True(_pinnacle.PlaceBet(firstHalf, Bet(firstHalf, "Under 1.5", 10)));
            // The placed bet's Price reads 1.5, the same as the figure in the runner's name, not
            // its odds.
            Assert.Equal(1.5m, _pinnacle.GetCurrentBets().Single().Price);
        }

        [Fact]
        public void ALiveBetIsPendingUntilUpdateBetsStatesFindsItAccepted()
        {
            // Index 5 is the match odds market of the live fixture, where a placed bet is not
            // accepted at once.
            var live = PricedMarkets()[5];
            var bet = Bet(live, "Team1", 10);
            Assert.True(_pinnacle.PlaceBet(live, bet));
            // PlaceBet still returns true, but the bet stays unmatched and shows
            // PENDING_ACCEPTANCE until its state is asked for again.
            Assert.False(bet.IsMatched);
            Assert.Equal("PENDING_ACCEPTANCE", bet.ErrorText);
            _pinnacle.UpdateBetsStates(new List<Order> { bet });
            Assert.True(bet.IsMatched);
            // Once the bet is accepted, its error text is cleared as well.
            Assert.Null(bet.ErrorText);
        }

        [Fact]
        public void ARefusedBetKeepsItsErrorCode()
        {
            var errors = new List<string>();
            // A provider of its own, so that the error handler sees both the code and the message
            // of the refusal.
            var pinnacle = new PinnacleProvider("alice", "secret", (code, message) => errors.Add($"{code} {message}"));
            var markets = PricedMarkets(pinnacle);
            // A stake of 5000 is more than the stub accepts on this market.
            var bet = Bet(markets[0], "Team1", 5000);
            Assert.False(pinnacle.PlaceBet(markets[0], bet));
            Assert.Equal("ASYNC_PLACE_BET_FAILED ABOVE_MAX_BET_AMOUNT", errors.Single());
            // The refusal reaches the handler and also stays on the order as PROCESSED_WITH_ERROR.
            Assert.Equal("PROCESSED_WITH_ERROR", bet.ErrorText);
        }

        [Fact]
        public void ABetTheServerDoesNotAnswerFails()
        {
            var errors = new List<string>();
            var pinnacle = new PinnacleProvider("alice", "secret", (code, message) => errors.Add(code.ToString()));
            var market = PricedMarkets(pinnacle)[0];
            // The server is stopped after the prices are read, so only the bet request goes
            // unanswered.
            _server.StopAsync().Wait();
            Assert.False(pinnacle.PlaceBet(market, Bet(market, "Team1", 10)));
            Assert.Equal("ASYNC_PLACE_BET_FAILED", errors.Single());
        }

        [Fact]
        public void PlaceBetsPlacesEachBetOnTheMarketOfItsSelection()
        {
            var markets = PricedMarkets();
            var bets = new List<Order> { Bet(markets[0], "Team2", 10), Bet(markets[2], "Over 2.5", 15) };
            // Market 5001 is passed, yet each bet goes on the market of its own selection, so the
            // Over 2.5 bet is placed on the totals market.
            Assert.True(_pinnacle.PlaceBets(5001L, bets));
            Assert.Equal(new[] { "3.4", "1.952" }, _pinnacle.GetCurrentBets().Select(o => o.Price.ToString()));
            // The From and To range covers 2024 and returns one settled order with a profit of 18.
            Assert.Equal(18m, _pinnacle.GetClearedOrders(new BetFilter { From = new DateTime(2024, 1, 1), To = new DateTime(2024, 12, 31) }).Single().ProfitAndLoss);
        }

        [Fact]
        public void InRunningGivesTheLiveEventsState()
        {
            var league = _pinnacle.GetInRunning().sports.Single().leagues.Single();
            // The league's event is converted to InRunningEvent through JSON, which types its id,
            // state and elapsed minutes.
            var e = Newtonsoft.Json.Linq.JObject.FromObject(league.events.Single()).ToObject<ExchangeAPI.Providers.Pinnacle.Data.InRunningEvent>();
            Assert.Equal((1600000002L, InRunningState.FirstHalf, 23), (e.Id, e.State, e.Elapsed));
        }

        [Fact]
        public void PinnacleLadderStepsInThousandths()
        {
            // Steps are 0.001 wide, and 1.9527 drops to 1.952 instead of rounding to the nearer
            // 1.953.
            Assert.Equal((1.953m, 1.951m, 1.952m), (_pinnacle.GetNextPrice(1.952m), _pinnacle.GetPrevPrice(1.952m), _pinnacle.NormalizePrice(1.9527m)));
            // 1.001 is the bottom of the ladder, so there is no step below it; 1.96 and 1.95 are
            // ten steps apart.
            Assert.Equal((1.001m, 10), (_pinnacle.GetPrevPrice(1.001m), _pinnacle.GetSpread(1.96m, 1.95m)));
        }

        [Fact]
        public void OwnServerReportsAMarketItHasNoBookFor() =>
            Assert.Contains("1.999", Assert.Throws<Exception>(() => new OwnServerBetfairProvider().GetMarketPrices(new MarketData("1.999", null))).Message);

        [Fact]
        public void OwnServerFillsTheMarketsRunnersPrices()
        {
            // The market has no provider, and its runners 11 and 12 must already be present before
            // prices can be filled in.
            var market = new MarketData("1.200", null) { Runners = { new RunnerData(11, "Home", 0), new RunnerData(12, "Away", 0) } };
            new OwnServerBetfairProvider().GetMarketPrices(market);
            Assert.Equal(1520.5m, market.TotalMatched);
            // Each string is the best back, the size of the first back level and the best lay,
            // formatted exactly as the decimals came back.
            Assert.Equal(new[] { "2.0 120 2.02", "1.97 60 2.0" }, market.Runners.Select(r => $"{r.BestBack} {r.BackPrices[0].Size} {r.BestLay}"));
        }
    }
}
