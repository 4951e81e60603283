using GalvoBex.Models;
using Xamarin.Forms;

namespace GalvoBex.ViewModels
{
    /// <summary>
    /// A bet slip on the market page: a runner's (NewBet), the dutch runner's (NewDutchBet) or a
    /// fancy runner's (NewFancyBet). PropertyChanged.Fody raises the displays that follow
    /// Side, Price and Size.
    /// </summary>
    public class NewBetViewModel : BaseViewModel
    {
        readonly ExchangeMarketViewModel market;

        public NewBetViewModel()
        {
        }

        /// <summary>
        /// The dutch slip, which shows the market's full name of the selected runners.
        /// </summary>
        public NewBetViewModel(ExchangeMarketViewModel market)
        {
            this.market = market;
        }

        public string Name { get; set; }

        public decimal Price { get; set; }

        public int Size { get; set; }

        public OrderSide Side { get; set; }

        public Runner Runner { get; set; }

        public FancyMarket Fancy { get; set; }

        public string DutchRunnerFullName => market?.DutchRunnerFullName;

        /// <summary>
        /// The colours of the page's back and lay cells.
        /// </summary>
        public Color SideBackgroundColor => Color.FromHex(Side == OrderSide.Back ? "#77BBEF" : "#FAA9BA");

        /// <summary>
        /// YES (the blue cell) opens a lay slip and NO (the pink cell) a back slip.
        /// </summary>
        public Color FancySideBackgroundColor => Color.FromHex(Side == OrderSide.Lay ? "#77BBEF" : "#FAA9BA");

        /// <summary>
        /// The runs and rate the fancy order takes, e.g. "45 / 100".
        /// </summary>
        public string RunsPrice => new FancyOrder { Runs = Side == OrderSide.Lay ? Fancy.BackRuns : Fancy.LayRuns, Price = Price }.RunsPrice;

        /// <summary>
        /// What a fancy bet wins: YES (lay) wins Size x rate / 100, NO (back) wins Size.
        /// </summary>
        public decimal Profit => Side == OrderSide.Lay ? Size * Price / 100 : Size;

        public bool IsBettingEnabled => Price > 0 && (Runner == null || Runner.Status == RunnerStatus.ACTIVE);
    }
}
