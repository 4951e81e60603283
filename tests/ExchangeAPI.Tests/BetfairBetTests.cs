using System.Collections.Generic;
using System.Linq;
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using Xunit;
using static ExchangeAPI.Tests.BetfairStandIn;
using MarketFilter = ExchangeAPI.Data.MarketFilter;
using Order = ExchangeAPI.Data.Order;
using BetStatus = ExchangeAPI.Data.BetStatus;

namespace ExchangeAPI.Tests
{
    /// <summary>Alice's bets on the tennis market 1.301 (Djokovic backs at 1.9 for 200; Alcaraz at 2.08) against the stand-in.</summary>
    public class BetfairBetTests
    {
        private const long Djokovic = 2249229, Alcaraz = 10141426;

        private static Order Back(long runner, decimal price, decimal size) => new Order(runner, BetSide.Back, price, size, BetPersistenceType.NONE);

        /// <summary>
        /// Assert.Single fails unless exactly one current bet carries the id, so a lookup also
        /// checks that the bet still counts as current.
        /// </summary>
        private static Order Current(BetfairProvider betfair, object id) => Assert.Single(betfair.GetCurrentBets(new BetFilter(null, new[] { id })));

        [Fact]
        public void PlaceBetsMapsAcceptedAndRefusedInstructionsAndTheStatesReadBack()
        {
            var betfair = Login();
            // Worked case: a back at 1.9 for 10 takes 10 of the 200 offered and is fully matched;
            // at 2.5, above the best price, all 10 stay unmatched; runner 999 does not exist; 2.51
            // is off the price ladder, whose steps between 2 and 3 are 0.02.
            var orders = new List<Order> { Back(Djokovic, 1.9m, 10), Back(Djokovic, 2.5m, 10), Back(999, 2.5m, 10), Back(Djokovic, 2.51m, 10) };
            // With two of the four orders refused, PlaceBets returns false, yet the accepted ones
            // still get their fills written back; a refused order keeps its whole size as
            // remaining.
            Assert.False(betfair.PlaceBets("1.301", orders));
            Assert.Equal(new[] { (true, 10m, 0m), (true, 0m, 10m), (false, 0m, 10m), (false, 0m, 10m) }, orders.Select(o => (o.IsSuccess, o.SizeMatched, o.SizeRemaining)));
            Assert.Equal(new[] { null, null, "INVALID_RUNNER", "INVALID_ODDS" }, orders.Select(o => o.ErrorText));

            var current = betfair.GetCurrentBets(new BetFilter(null, new object[] { orders[0].Id, orders[1].Id }));
            Assert.Equal(new[] { (1.9m, 10m, 0m), (2.5m, 0m, 10m) }, current.Select(o => (o.Price, o.SizeMatched, o.SizeRemaining)));
            // A fresh Order holding only the Id shows that UpdateBetsStates fills matched size,
            // average price and remaining from the exchange, not from the placed object.
            var copy = new Order { Id = orders[0].Id };
            betfair.UpdateBetsStates(new List<Order> { copy });
            Assert.Equal((10m, 1.9m, 0m), (copy.SizeMatched, copy.AveragePriceMatched, copy.SizeRemaining));
        }

        [Fact]
        public void AMarketThatTakesNoBetsFailsTheWholeReport()
        {
            var errors = new List<string>();
            var betfair = Login(errors: errors);
            var order = new Order(47972, BetSide.Back, 1.8m, 5m, BetPersistenceType.NONE) { MarketId = "1.202" };
            Assert.False(betfair.PlaceBets("1.202", new List<Order> { order }));
            Assert.Equal("FAILURE MARKET_NOT_OPEN_FOR_BETTING", Assert.Single(errors));
            Assert.False(order.IsPlaced);
            // PlaceOrders does not report false for the same refusal but throws.
            Assert.Throws<BetfairAsyncException>(() => betfair.PlaceOrders(new[] { order }));
        }

        [Fact]
        public void ABetBelowTheMinimumStakeGoesThroughPlaceLowBets()
        {
            var betfair = Login();
            // A stake of 1, backed at 3 while 2.08 is offered, leaves the whole 1 unmatched.
            var order = Back(Alcaraz, 3m, 1m);
            Assert.True(betfair.PlaceBets("1.301", new List<Order> { order }));
            Assert.True(order.IsPlaced);
            var placed = Current(betfair, order.Id);
            Assert.Equal((3m, 1m, 1m), (placed.Price, placed.Size, placed.SizeRemaining));
        }

        [Fact]
        public void ModifyBetsReplacesThePriceUpdatesPersistenceCancelsDownToTheNewSizeAndLeavesAMatchedBet()
        {
            var betfair = Login();
            // Backing at 3 while 1.9 is offered leaves all 10 unmatched, so each later change
            // applies to an open bet.
            var order = Back(Djokovic, 3m, 10m);
            betfair.PlaceBets("1.301", new List<Order> { order });
            var firstId = order.Id;
            // A new price makes ModifyBets replace the bet, so the order comes back with a
            // different Id; the later persistence change and size cut act on that new bet.
            order.NewPrice = 3.5m;
            Assert.True(betfair.ModifyBets("1.301", new List<Order> { order }));
            Assert.NotEqual(firstId, order.Id);
            order.NewPersistenceType = BetPersistenceType.IP;
            Assert.True(betfair.ModifyBets("1.301", new List<Order> { order }));
            // Cutting the size from 10 to 4 leaves 4 remaining, and NewPersistenceType is cleared
            // once it has been applied.
            order.NewSize = 4m;
            Assert.True(betfair.ModifyBets("1.301", new List<Order> { order }));
            Assert.Equal((3.5m, BetPersistenceType.IP, 4m, (BetPersistenceType?)null), (order.Price, order.PersistenceType, order.SizeRemaining, order.NewPersistenceType));
            var placed = Current(betfair, order.Id);
            Assert.Equal((3.5m, BetPersistenceType.IP, 4m), (placed.Price, placed.PersistenceType, placed.SizeRemaining));

            // A matched bet cannot be cancelled, so none is placed in its stead.
            var matched = Back(Djokovic, 1.9m, 10m);
            betfair.PlaceBets("1.301", new List<Order> { matched });
            var matchedId = matched.Id;
            matched.NewPrice = 2m;
            matched.NewSize = 5m;
            Assert.False(betfair.ModifyBets("1.301", new List<Order> { matched }));
            Assert.Equal((matchedId, 1.9m), (matched.Id, matched.Price));
        }

        [Fact]
        public void CancelBetsAndCancelAllLeaveNothingExecutableAndListAsCancelled()
        {
            var betfair = Login();
            // Backs at 4 and 4.1 against the 2.08 offered stay fully unmatched, so both can be
            // cancelled.
            var orders = new List<Order> { Back(Alcaraz, 4m, 5m), Back(Alcaraz, 4.1m, 5m) };
            betfair.PlaceBets("1.301", orders);
            Assert.True(betfair.CancelBets(new BetFilter("1.301", new object[] { orders[0].Id })));
            Assert.Equal(5m, Current(betfair, orders[1].Id).SizeRemaining);
            Assert.True(betfair.CancelAllBetsOnMarket("1.301"));
            // MatchedOnly = false lets unmatched bets be listed too, so the empty result shows
            // that none is left.
            Assert.Empty(betfair.GetCurrentBets(new BetFilter("1.301") { MatchedOnly = false }));
            var cancelled = betfair.GetClearedOrders(new BetFilter { Status = BetStatus.Cancelled }).Select(o => (string)o.Id).ToList();
            Assert.Contains((string)orders[0].Id, cancelled);
            Assert.Contains((string)orders[1].Id, cancelled);
        }

        [Fact]
        public void CancelBetOfAPlacedBetSucceedsAndLeavesNothingExecutable()
        {
            var errors = new List<string>();
            var betfair = Login(errors: errors);
            var order = Back(Alcaraz, 4.2m, 5m);
            betfair.PlaceBets("1.301", new List<Order> { order });
            Assert.True(betfair.CancelBet(order));
            Assert.True(order.IsSuccess);
            Assert.Empty(errors);
            Assert.DoesNotContain(betfair.GetCurrentBets(new BetFilter("1.301") { MatchedOnly = false }), o => (string)o.Id == (string)order.Id);
        }

        [Fact]
        public void BetfairProvider6PlacesUpdatesReplacesCancelsAndDownloadsOrders()
        {
            var betfair = Login();
            // IsNew is false because UpdateOrder throws for an order still marked new, as the end
            // of the test shows.
            var order = new Order(Djokovic, BetSide.Back, 4m, 5m, BetPersistenceType.NONE)
                { MarketId = "1.301", IsNew = false, MarketFilter = new MarketFilter { MarketIds = new object[] { "1.301" } } };
            var placed = Assert.Single(betfair.PlaceOrders(new[] { order }));
            // SizeRemaining may come back null; the ?? 5 reads that as the whole stake unmatched.
            Assert.Equal((InstructionReportStatus.SUCCESS, 0d, 5d), (placed.Status, placed.SizeMatched, placed.SizeRemaining ?? 5));
            order.Id = placed.BetId;
            order.NewPersistenceType = BetPersistenceType.IP;
            Assert.Equal(InstructionReportStatus.SUCCESS, betfair.UpdateOrder(order).Status);
            // The price is changed on the order itself, not through NewPrice, before
            // ReplaceOrders.
            order.Price = 4.5m;
            var replaced = Assert.Single(betfair.ReplaceOrders(new[] { order }));
            Assert.Equal((OrderStatus.MATCHED, 4.5m), (replaced.Status, Current(betfair, replaced.Id).Price));
            Assert.NotEqual(placed.BetId, (string)replaced.Id);

            var cancelled = Assert.Single(betfair.CancelOrders(new[] { order }));
            Assert.Equal(((string)order.Id, 5d), (cancelled.BetId, cancelled.SizeCancelled));
            // The cancelled bet stays in AccountData.BetsOnMarket, and DownloadAllBets then brings
            // it into MarketOrders and sets Complete.
            Assert.Contains(betfair.AccountData.BetsOnMarket, b => b.Id == order.Id);
            betfair.DownloadAllBets(new BetFilter("1.301") { PageSize = 100 });
            Assert.Contains(betfair.MarketOrders, o => o.Id == order.Id);
            Assert.True(betfair.Complete);

            // An order still marked new cannot be updated, and one call cannot replace or cancel
            // orders of two markets; the cancel throws ChartException rather than
            // ExchangeException.
            Assert.Throws<ExchangeException>(() => betfair.UpdateOrder(new Order { IsNew = true }));
            var elsewhere = new Order { MarketId = "1.201" };
            Assert.Throws<ExchangeException>(() => betfair.ReplaceOrders(new[] { order, elsewhere }));
            Assert.Throws<ChartException>(() => betfair.CancelOrders(new[] { order, elsewhere }));
        }
    }
}
