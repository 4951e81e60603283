/*
 * Checks how BetfairProvider handles prices on the Betfair ladder: stepping, rounding, tick
 * spreads, formatting, weight of money and overtaking, together with the static
 * IsPriceCompetitive. Runner builds a RunnerData from back and lay tuples, and
 * RunnerAndScheduleTests uses it too.
 */
using System.Collections.Generic;
using System.Globalization;
using ExchangeAPI;
using ExchangeAPI.Data;
using Xunit;

namespace ExchangeAPI.Tests
{
    public class PricesTests
    {
        private readonly BetfairProvider _betfair = new BetfairProvider();

        /// <summary>
        /// Above 2 a step is 0.02, below it 0.01; at 1000, the top of the ladder, there is no next
        /// price, and at 1.01 there is no previous one.
        /// </summary>
        [Theory]
        [InlineData(2, 2.02, 1.99)]
        [InlineData(3, 3.05, 2.98)]
        [InlineData(10, 10.5, 9.8)]
        [InlineData(1000, 1000, 990)]
        [InlineData(1.01, 1.02, 1.01)]
        public void NextAndPrevPriceStepBetfairsLadder(decimal price, decimal next, decimal prev)
        {
            Assert.Equal(next, _betfair.GetNextPrice(price));
            Assert.Equal(prev, _betfair.GetPrevPrice(price));
        }

        /// <summary>
        /// Prices off the ladder round up: 2.03 goes to 2.04 and 35 to 36, 1 is lifted to the
        /// bottom step 1.01, and 4.2 is already on the ladder.
        /// </summary>
        [Theory]
        [InlineData(2.03, 2.04)]
        [InlineData(35, 36)]
        [InlineData(1, 1.01)]
        [InlineData(4.2, 4.2)]
        public void NormalizePriceRoundsUpToTheLadder(decimal price, decimal normal) => Assert.Equal(normal, _betfair.NormalizePrice(price));

        [Fact]
        public void SpreadCountsTicksEitherWayAndAMissingSideIs1000()
        {
            Assert.Equal(2, _betfair.GetSpread(2.04m, 2.00m));
            // The order of the arguments does not matter: 1.99 → 2.00 → 2.02 → 2.04 is three
            // ticks.
            Assert.Equal(3, _betfair.GetSpread(1.99m, 2.04m));
            // A runner with no lay prices gets 1000 as its spread instead of an error.
            Assert.Equal(1000, _betfair.GetSpread(Runner(new[] { (2m, 10m) }, new (decimal, decimal)[0])));
        }

        [Fact]
        public void PriceToStringShowsTheLadderDecimals()
        {
            // Sets the invariant culture so the decimal separator is a point whatever the
            // machine's culture is.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("1.50", _betfair.PriceToString(1.5m));
            Assert.Equal("4.5", _betfair.PriceToString(4.5m));
            Assert.Equal("25", _betfair.PriceToString(25m));
        }

        [Fact]
        public void WoMWeighsThreeAdjacentLevelsAndDividesBySpread()
        {
            Assert.Equal(68, _betfair.WoM(Runner(new[] { (2m, 100m), (1.99m, 40m) }, new[] { (2.02m, 60m) })));
            // A gap in the back ladder stops the count; the lay side then outweighs it.
            Assert.Equal(-33, _betfair.WoM(Runner(new[] { (2m, 100m), (1.95m, 400m) }, new[] { (2.04m, 120m), (2.06m, 100m) })));
            // With no prices on either side the result is null, not 0.
            Assert.Null(_betfair.WoM(Runner(new (decimal, decimal)[0], new (decimal, decimal)[0])));
        }

        [Fact]
        public void OvertakenPriceBacksDownAndLaysUp()
        {
            // Two ticks from 2: a back goes down to 1.98 and a lay goes up to 2.04, and 0 ticks
            // leaves the price as it is.
            Assert.Equal(1.98m, _betfair.GetOvertakenPrice(2m, BetSide.Back, 2));
            Assert.Equal(2.04m, _betfair.GetOvertakenPrice(2m, BetSide.Lay, 2));
            Assert.Equal(2m, _betfair.GetOvertakenPrice(2m, BetSide.Lay, 0));
        }

        [Fact]
        public void CompetitivePricesAndReverseSide()
        {
            // A back price is competitive only when it is strictly above the other price, a lay
            // only when it is strictly below; an equal price is not competitive.
            Assert.True(ExchangeProvider.IsPriceCompetitive(BetSide.Back, 3m, 2m));
            Assert.False(ExchangeProvider.IsPriceCompetitive(BetSide.Back, 2m, 2m));
            Assert.True(ExchangeProvider.IsPriceCompetitive(BetSide.Lay, 2m, 3m));
            Assert.False(ExchangeProvider.IsPriceCompetitive(BetSide.Lay, 3m, 2m));
            Assert.Equal(BetSide.Lay, _betfair.ReverseSide(BetSide.Back));
            Assert.Equal(BetSide.Back, _betfair.ReverseSide(BetSide.Lay));
        }

        /// <summary>
        /// The back and lay lists keep the order of the tuples they are given, and the id defaults
        /// to 1 unless a test needs it to match its orders.
        /// </summary>
        internal static RunnerData Runner((decimal, decimal)[] backs, (decimal, decimal)[] lays, long id = 1)
        {
            var runner = new RunnerData(id, "R");
            runner.BackPrices = new List<PriceSize>(System.Array.ConvertAll(backs, b => new PriceSize(b.Item1, b.Item2)));
            runner.LayPrices = new List<PriceSize>(System.Array.ConvertAll(lays, l => new PriceSize(l.Item1, l.Item2)));
            return runner;
        }
    }
}
