using System;
using System.Collections.Generic;

namespace ExchangeAPI.Data
{
    /// <summary>
    /// Which markets or events to ask for. A null list puts no limit on its field. Some fields
    /// have a second name (EventCategoryIds, MarketCountries, MarketTypeCodes, StartDate,
    /// StopDate) that reads and writes the same value.
    /// </summary>
    public class MarketFilter
    {
        public string Locale { get; set; }
        public bool IncludeRunners { get; set; }
        public bool IncludeDescription { get; set; }
        public int MaxResults { get; set; } = 1000;
        public IEnumerable<object> EventTypeIds { get; set; }
        public IEnumerable<object> CompetitionIds { get; set; }
        public IEnumerable<object> EventIds { get; set; }
        public IEnumerable<object> MarketIds { get; set; }
        public IEnumerable<object> TypeCodes { get; set; }
        public IEnumerable<object> Countries { get; set; }
        public IEnumerable<object> MarketBettingTypes { get; set; }
        public IEnumerable<object> CardIds { get; set; }
        public DateTime? FromTime { get; set; }
        public DateTime? ToTime { get; set; }
        public bool? InPlayOnly { get; set; }
        public bool? TurnInPlayEnabled { get; set; }
        public bool WithOrders { get; set; }
        public string TextQuery { get; set; }
        public bool? OrderByTime { get; set; }
        public bool? SortPriceAscending { get; set; }
        public IEnumerable<string> Status { get; set; }
        public int? BestPricesDepth { get; set; }
        public IEnumerable<PriceData> PriceData { get; set; }
        /// <summary>The provider's cursor: only changes since it are asked for.</summary>
        public long Last { get; set; }

        public IEnumerable<object> EventCategoryIds { get => EventTypeIds; set => EventTypeIds = value; }
        public IEnumerable<object> MarketCountries { get => Countries; set => Countries = value; }
        public IEnumerable<object> MarketTypeCodes { get => TypeCodes; set => TypeCodes = value; }
        public DateTime? StartDate { get => FromTime; set => FromTime = value; }
        public DateTime? StopDate { get => ToTime; set => ToTime = value; }
    }

    public class PricesFilter
    {
        /// <summary>Milliseconds a market's prices stay fresh; fresher markets are not asked again.</summary>
        public double Interval { get; set; }
        /// <summary>Price levels per side: -1 for all, 3 by default.</summary>
        public int Deep { get; set; } = 3;
        public bool WithTradedVolumes { get; set; }
        public bool WithSpAvailable { get; set; }
        public bool IgnoreTotalMatched { get; set; }
        /// <summary>Levels are summed until they reach this size.</summary>
        public decimal MinSize { get; set; }
        public bool IsLive { get; set; }
        public long Last { get; set; }
    }

    public enum PriceData { SP_AVAILABLE, SP_TRADED, EX_BEST_OFFERS, EX_ALL_OFFERS, EX_TRADED }

    public enum Side { BACK, LAY, ALL }
}
