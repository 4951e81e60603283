/*
 * Holds one exchange runner's live state and raises PropertyChanged from each setter only when the
 * stored value actually changes. A change to a source property also notifies the property derived
 * from it: Status with IsRemoved, BackPrices with BestBack, and LayPrices with BestLay. Back and
 * lay offers are PriceSize lists whose first entry is read as the best offer, and BestPrice,
 * BestSize, OptimalSize and HedgingBet all build on that. FillTradedVolumes keeps the previous
 * fill as a baseline, so TradedVolume and IsTraded report only what traded since then.
 * MatchedPriceSize and HedgingBet turn bet totals into a net figure and a new Order for this
 * selection.
 */
using Betfair_API_NG.TO;
using ExchangeAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Monads;

namespace ExchangeAPI.Data
{
    public class RunnerData : INotifyPropertyChanged
    {
        private decimal? handicap;
        private RunnerStatus status;
        private decimal lastPriceMatched;
        private decimal totalAmount;
        private long id;
        /// <summary>
        /// Traded volume per price, keyed by the price in hundredths as a whole number, so 2.02 is
        /// stored under 202.
        /// </summary>
        private Dictionary<decimal, decimal> tradedMap;
        /// <summary>
        /// Copy of tradedMap taken just before the latest refill, which TradedVolume subtracts to
        /// get the recent volume.
        /// </summary>
        private Dictionary<decimal, decimal> oldTradedMap;
        private List<PriceSize> backPrices;
        private List<PriceSize> layPrices;
        private string name;
        private decimal ifWin;
        private decimal ifLose;
        private short resetCount;
        private int sortPriority;
        public int OrderIndex;
        public decimal ReductionFactor;
        /// <summary>
        /// Created up front, so StartingPrices is non-null until something replaces it.
        /// </summary>
        private StartingPrices startingPrices = new StartingPrices();
        private Dictionary<string, string> metadata;

        // Constructor
        public RunnerData(long selectionId = -1, string selectionName = "", decimal? handicap = null)
        {
            // The lists start empty rather than null because BestBack, BestLay, OptimalSize and
            // FirstBackPriceListed read them without a null check.
            BackPrices = new List<PriceSize>();
            LayPrices = new List<PriceSize>();
            Id = selectionId;
            Name = selectionName;
            Handicap = handicap;
        }

        /// <summary>
        /// A runner from Betfair's catalogue with its offers: prices paired with their volumes by
        /// position (a missing volume counts 0).
        /// </summary>
        public RunnerData(long id, string name, int sortPriority, string runnerStatus, List<double?> backPrices, List<double?> layPrices,
            List<double?> backVolumes, List<double?> layVolumes, RunnerDescription runnerSummary)
            : this(id, name, runnerSummary?.Handicap)
        {
            // RunnerSummary is assigned last, and from then on Index reads the summary's
            // SortPriority instead of the value set here.
            SortPriority = sortPriority;
            BackPrices = ToPriceSizes(backPrices, backVolumes);
            LayPrices = ToPriceSizes(layPrices, layVolumes);
            RunnerSummary = runnerSummary;
        }

        /// <summary>
        /// A null price list gives an empty list, and a null price becomes 0. For example, prices
        /// [2.0, 2.02] with volumes [100] give (2.0, 100) and (2.02, 0).
        /// </summary>
        private static List<PriceSize> ToPriceSizes(List<double?> prices, List<double?> volumes) =>
            prices?.Select((p, i) => new PriceSize((decimal)(p ?? 0), (decimal)(volumes != null && i < volumes.Count ? volumes[i] ?? 0 : 0))).ToList()
            ?? new List<PriceSize>();

        #region Properties

        /// <summary>The catalogue entry the runner was built from.</summary>
        public RunnerDescription RunnerSummary { get; set; }
        public bool IsInPlay { get; set; }
        /// <summary>Position in the market: the catalogue's sort priority.</summary>
        public int Index => RunnerSummary?.SortPriority ?? SortPriority;
        /// <summary>
        /// Prefers the top of BackPrices. When that list is empty, it falls back to the first back
        /// price in the catalogue's exchange data, and it is null when neither has one.
        /// </summary>
        public decimal? FirstBackPriceListed => BackPrices.FirstOrDefault()?.Price ?? (decimal?)RunnerSummary?.ex?.availableToBack?.FirstOrDefault()?.price;

        public decimal? Handicap
        {
            get
            {
                return handicap;
            }
            set
            {
                if (Equals(Handicap, value)) return;
                handicap = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Handicap)));
            }
        }

        public RunnerStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                if (status == value) return;
                status = value;
                // IsRemoved is computed from Status, so listeners are told to re-read it as well.
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsRemoved)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        public decimal LastPriceMatched
        {
            get
            {
                return lastPriceMatched;
            }
            set
            {
                if (Equals(lastPriceMatched, value)) return;
                lastPriceMatched = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(LastPriceMatched)));
            }
        }

        public decimal TotalAmount
        {
            get
            {
                return totalAmount;
            }
            set
            {
                if (Equals(totalAmount, value)) return;
                totalAmount = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TotalAmount)));
            }
        }

        public long Id
        {
            get
            {
                return id;
            }
            set
            {
                if (id == value) return;
                id = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Id)));
            }
        }

        public Dictionary<decimal, decimal> TradedMap
        {
            get
            {
                return tradedMap;
            }
            set
            {
                if (Equals(TradedMap, value)) return;
                tradedMap = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TradedMap)));
            }
        }

        public Dictionary<decimal, decimal> OldTradedMap
        {
            get
            {
                return oldTradedMap;
            }
            set
            {
                if (Equals(OldTradedMap, value)) return;
                oldTradedMap = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(OldTradedMap)));
            }
        }

        public List<PriceSize> BackPrices
        {
            get
            {
                return backPrices;
            }
            set
            {
                // List references are compared, so adding or removing items in the current list
                // raises no notification. Only assigning a different list does.
                if (Equals(BackPrices, value))
                    return;
                backPrices = value;
                // BestBack is derived from the first entry of this list, so it is announced
                // together with the list.
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(BestBack)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(BackPrices)));
            }
        }

        public List<PriceSize> LayPrices
        {
            get
            {
                return layPrices;
            }
            set
            {
                if (Equals(LayPrices, value))
                    return;
                layPrices = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(BestLay)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(LayPrices)));
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;
                name = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Name)));
            }
        }

        public decimal BestBack
        {
            get
            {
                // The first entry is treated as the best offer. An empty book reads as 0, which
                // HedgingBet takes to mean no usable price.
                return !BackPrices.Any() ? Decimal.Zero : BackPrices[0].Price;
            }
        }

        public decimal BestLay
        {
            get
            {
                return !LayPrices.Any() ? Decimal.Zero : LayPrices[0].Price;
            }
        }

        public decimal IfWin
        {
            get
            {
                return ifWin;
            }
            set
            {
                if (Equals(ifWin, value)) return;
                ifWin = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IfWin)));
            }
        }

        public decimal IfLose
        {
            get
            {
                return ifLose;
            }
            set
            {
                if (Equals(ifLose, value)) return;
                ifLose = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IfLose)));
            }
        }

        public bool IsRemoved
        {
            get
            {
                return Status == RunnerStatus.REMOVED || Status == RunnerStatus.REMOVED_VACANT || Status == RunnerStatus.HIDDEN;
            }
        }

        public short ResetCount
        {
            get
            {
                return resetCount;
            }
            set
            {
                if (resetCount == value) return;
                resetCount = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(ResetCount)));
            }
        }

        public int SortPriority
        {
            get
            {
                return sortPriority;
            }
            set
            {
                if (sortPriority == value) return;
                sortPriority = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SortPriority)));
            }
        }

        public Dictionary<string, string> Metadata
        {
            get
            {
                return metadata;
            }
            set
            {
                if (Equals(Metadata, value)) return;
                metadata = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Metadata)));
            }
        }

        public decimal BestPrice(BetSide side)
        {
            return side == BetSide.Back ? this.BestBack : this.BestLay;
        }

        public decimal BestSize(BetSide side)
        {
            // Reads the size at the top of the chosen side's own book; an empty book gives 0.
            // Unlike OptimalSize, it does not look at the opposite book.
            return side == BetSide.Lay ? LayPrices.If(lp => lp.Count > 0 && lp[0] != null).With(lp => lp[0].Size) : BackPrices.If(bp => bp.Count > 0 && bp[0] != null).With(bp => bp[0].Size);
        }

        public decimal OptimalSize(BetSide side)
        {
            // Sizes come from the opposite book, which holds the offers a bet on this side would
            // match against. The result averages the top two levels and halves it: sizes 100 and
            // 50 give 150 / 2 / 2 = 37.5. An empty book gives 0.
            var allPrices = side == BetSide.Back ? this.LayPrices : this.BackPrices;
            decimal sum = 0;
            const int maxLevel = 2;
            int count = 0;
            for (; count < maxLevel && allPrices.Count > count; count++)
            {
                sum += allPrices[count].Size;
            }
            // count is the number of levels actually read, so a one-level book with size 40 gives
            // 40 / 1 / 2 = 20.
            return count == 0 ? 0 : Math.Round(sum / count / 2, 2);
        }

        public bool IsTraded(decimal price)
        {
            return this.TradedVolume(price) > Decimal.Zero;
        }

        public decimal TradedVolume(decimal price)
        {
            // Turns the price into the same hundredths key that FillTradedVolumes writes. For
            // example, 2.5 becomes 250.
            var priceKey = (int)Math.Round(price * 100);
            decimal r = 0;
            // A missing map or an unlisted price gives 0. Otherwise the baseline is subtracted:
            // 300 now and 120 at the previous fill give 180.
            if (TradedMap.Return(tm => tm.ContainsKey(priceKey), false))
            {
                r = TradedMap[priceKey];
                if (OldTradedMap.ContainsKey(priceKey))
                {
                    r -= OldTradedMap[priceKey];
                }
            }
            return r;
        }

        /// <summary>
        /// Builds an order that offsets a signed amount on this runner. A positive sum is laid at
        /// BestLay and a negative one is backed at BestBack.
        /// </summary>
        public Order HedgingBet(decimal sum)
        {
            const decimal minValue = 0.5M;
            // Amounts of 0.5 or less in either direction, and an empty book on the needed side,
            // return null instead of an order.
            if (Math.Abs(sum) > minValue)
            {
                decimal price = sum > Decimal.Zero ? BestLay : BestBack;
                if (price > Decimal.Zero)
                {
                    // The size is the amount divided by the price, rounded to two places. For
                    // example, a sum of 10 with a best lay of 4 gives a lay of 2.50, and -9 with a
                    // best back of 3 gives a back of 3.00.
                    decimal size = sum / price;
                    return new Order(Id, sum > Decimal.Zero ? BetSide.Lay : BetSide.Back, price, Math.Round(Math.Abs(size), 2), BetPersistenceType.NONE)
                    {
                        // The runner's ResetCount is carried onto the new order.
                        ResetCount = this.ResetCount
                    };
                }
            }
            return null;
        }

        public decimal MatchedPriceSize(IEnumerable<Order> selectionBets)
        {
            var bets = selectionBets.Where(b => b.SelectionId == this.Id);
            // Backs count positive and lays negative. Back 10 at 2 and lay 4 at 2.5 give 20 - 10 =
            // 10, and no bets for this Id give 0.
            return bets.Sum(b => b.SizeMatched * b.AveragePriceMatched * (b.Side == BetSide.Back ? 1 : -1));
        }

        public StartingPrices StartingPrices
        {
            get
            {
                return startingPrices;
            }
            set
            {
                if (Equals(startingPrices, value))
                    return;
                startingPrices = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(StartingPrices)));
            }
        }
        #endregion Properties

        /// <summary>
        /// Each call with a non-null list makes the previous contents the baseline that
        /// TradedVolume subtracts, so the results depend on how often this is called.
        /// </summary>
        internal void FillTradedVolumes(List<Betfair_API_NG.TO.PriceSize> volumes)
        {
            if (volumes != null)
            {
                if (this.TradedMap == null)
                {
                    // Nothing was traded before the first fill.
                    this.OldTradedMap = new Dictionary<decimal, decimal>();
                    this.TradedMap = new Dictionary<decimal, decimal>();
                }
                else
                {
                    // Copy the previous volumes before clearing, because TradedMap is cleared and
                    // refilled in place. Without the copy, OldTradedMap would share the cleared
                    // dictionary. A null list leaves both maps untouched.
                    this.OldTradedMap = new Dictionary<decimal, decimal>(this.TradedMap);
                    this.TradedMap.Clear();
                }
                // Keyed by the price in hundredths, as TradedVolume looks it up.
                foreach (var tv in volumes)
                {
                    // When the list holds two entries that round to the same key, the later one
                    // overwrites the earlier.
                    this.TradedMap[(int)Math.Round(tv.Price * 100)] = tv.Size;
                }
            }
        }

        #region Implementation of INotifyPropertyChanged

        /// <summary>
        /// Keeps the event's handler delegates out of serialization of the backing field.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // With no subscribers the event is null and nothing is raised.
            this.PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion Implementation of INotifyPropertyChanged
    }
}
