/*
 * Checks RunnerData's calculations over a runner's own orders and prices, and the schedule that
 * AutoUpdater sets for its timer. Schedule reads the timer's due time and period through private
 * fields, because Timer does not expose them.
 */
using System;
using System.Reflection;
using System.Threading;
using ExchangeAPI.Data;
using Xunit;

namespace ExchangeAPI.Tests
{
    public class RunnerAndScheduleTests
    {
        [Fact]
        public void MatchedPriceSizeNetsTheRunnersOwnMatchedOrders()
        {
            // Id 7 is given so that the runner's own orders can be told apart from the order on
            // selection 8.
            var runner = PricesTests.Runner(new[] { (2m, 10m) }, new[] { (2.5m, 10m) }, id: 7);
            var orders = new[]
            {
                new Order(7, BetSide.Back, 3m, 10m, BetPersistenceType.NONE) { SizeMatched = 10, AveragePriceMatched = 3m },
                new Order(7, BetSide.Lay, 2m, 5m, BetPersistenceType.NONE) { SizeMatched = 5, AveragePriceMatched = 2m },
                new Order(8, BetSide.Back, 4m, 50m, BetPersistenceType.NONE) { SizeMatched = 50, AveragePriceMatched = 4m }
            };
            // Only the two matched orders on selection 7 count towards the 20; the 50 at 4 on
            // selection 8 is left out.
            Assert.Equal(20m, runner.MatchedPriceSize(orders));
        }

        [Fact]
        public void OptimalSizeOfAnEmptyOppositeBookIsZero() =>
            Assert.Equal(0m, PricesTests.Runner(new[] { (2m, 10m) }, new (decimal, decimal)[0]).OptimalSize(BetSide.Back));

        [Fact]
        public void HedgingBetLaysAProfitAtBestLayAndIgnoresSmallSums()
        {
            var runner = PricesTests.Runner(new[] { (2m, 10m) }, new[] { (2.5m, 10m) }, id: 7);
            var hedge = runner.HedgingBet(10m);
            // The hedge lays at the best lay of 2.5, and there the 10 becomes a size of 4 (10 /
            // 2.5), placed on the runner's own id 7.
            Assert.Equal((BetSide.Lay, 2.5m, 4m, 7L), (hedge.Side, hedge.Price, hedge.Size, hedge.SelectionId));
            // A negative sum gives a hedge on the back side instead.
            Assert.Equal(BetSide.Back, runner.HedgingBet(-10m).Side);
            // 0.5 is too small, so no hedge is returned.
            Assert.Null(runner.HedgingBet(0.5m));
        }

        [Fact]
        public void AutoUpdaterRunsAtStartThenDailyAtItsHour()
        {
            var runs = 0;
            var thread = 0;
            // Two hours ahead, so the hour is never the current one; near midnight it wraps round,
            // for example 23 becomes 1.
            var hour = (DateTime.Now.Hour + 2) % 24;
            var updater = AutoUpdater.Start(() => { runs++; thread = Environment.CurrentManagedThreadId; }, hour);
            try
            {
                // Start runs the action once before it returns, on the caller's thread, which the
                // test shows by reading the values straight after the call.
                Assert.Equal(1, runs);
                Assert.Equal(Environment.CurrentManagedThreadId, thread);
                var (due, period) = Schedule(updater);
                var next = DateTime.Today.AddHours(hour);
                // When the hour has wrapped round, today's time is already past, so the next run
                // is tomorrow.
                if (next <= DateTime.Now) next = next.AddDays(1);
                // Allows 5 seconds either way for the time that passes between Start and this
                // check.
                Assert.InRange(due, (next - DateTime.Now).TotalMilliseconds - 5000, (next - DateTime.Now).TotalMilliseconds + 5000);
                Assert.Equal(TimeSpan.FromDays(1).TotalMilliseconds, period);
            }
            finally
            {
                // Stopped in finally, so the timer can't fire after the test has ended, even if an
                // assertion fails.
                updater.Stop();
            }
        }

        /// <summary>The due time and period the updater gave its timer, read from the runtime's timer.</summary>
        private static (double due, double period) Schedule(AutoUpdater updater)
        {
            // Reaches into private fields by name, so a change to the runtime's timer layout
            // breaks this helper, not the updater.
            const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            object timer = typeof(AutoUpdater).GetField("_refreshMarketsTimer", all).GetValue(updater);
            timer = typeof(Timer).GetField("_timer", all).GetValue(timer);
            timer = timer.GetType().GetField("_timer", all).GetValue(timer);
            var startTicks = (long)timer.GetType().GetField("_startTicks", all).GetValue(timer);
            var due = Convert.ToDouble(timer.GetType().GetField("_dueTime", all).GetValue(timer));
            // The stored due time counts from when the timer started, so the time already spent is
            // taken off to get the time left.
            var elapsed = Environment.TickCount64 - startTicks;
            return (due - elapsed, Convert.ToDouble(timer.GetType().GetField("_period", all).GetValue(timer)));
        }
    }
}
