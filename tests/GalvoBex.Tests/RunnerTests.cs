/*
 * Runner.Copy carries IfWin and ProfitLossLimit over and compares equal to its original. The
 * copy's price entries still raise PropertyChanged when they are edited.
 */
using System.ComponentModel;
using GalvoBex.Models;
using Xunit;

namespace GalvoBex.Tests
{
    public class RunnerTests
    {
        [Fact]
        public void CopyKeepsProfitWithinItsLimitAndEqualsTheOriginalByPrices()
        {
            var runner = new Runner { Id = 7, Name = "Arsenal", ProfitLossLimit = 100 };
            runner.IfWin = 50;
            runner.BackPrices[0].CopyPropertiesFrom(new PriceSize { Price = 1.95m, Size = 1200 });
            var copy = runner.Copy();
            // Comparing tuples checks both values in one assertion.
            Assert.Equal((50m, 100), (copy.IfWin, copy.ProfitLossLimit));
            Assert.True(copy.Equals(runner));
            string changed = null;
            ((INotifyPropertyChanged)copy.BackPrices[0]).PropertyChanged += (s, e) => changed = e.PropertyName;
            copy.BackPrices[0].Price = 2;
            Assert.Equal(nameof(PriceSize.Price), changed);
        }
    }
}
