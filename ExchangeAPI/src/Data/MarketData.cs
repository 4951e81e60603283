/*
 * Holds one exchange market: its catalogue fields, runners, book state and matching speed. One
 * constructor takes just an id and provider and leaves everything else to be filled in later. The
 * other builds a market from downloaded book values, replacing missing values with defaults.
 * UpdateTotalAndSpeed is the one place that sets Speed; it works from TotalMatched and the private
 * time of the previous total.
 */
using System;
using System.Collections.Generic;

namespace ExchangeAPI.Data
{
    /// <summary>
    /// One exchange market: its catalogue data, its runners and its book state.
    /// </summary>
    public class MarketData
    {
        /// <summary>
        /// Stays default until the first UpdateTotalAndSpeed, which is how that first call knows it
        /// has no earlier total.
        /// </summary>
        private DateTime _totalTime;

        /// <summary>
        /// Provider is set only here. Runners starts empty from its initializer, and DownloadDate
        /// stays default(DateTime).
        /// </summary>
        public MarketData(dynamic id, ExchangeProvider provider, string locale = null)
        {
            Id = id;
            Provider = provider;
            Locale = locale;
        }

        public MarketData(DateTime? downloadDate = null, MarketDescription description = null, bool? isInplay = null, string eventTypeId = null,
            string eventId = null, List<RunnerData> runners = null, decimal? totalMatched = null, bool? bspReconciled = null, bool? complete = null,
            bool? crossMatching = null, bool? inplay = null, bool? isMarketDataDelayed = null, DateTime? lastMatchTime = null,
            int? numberOfActiveRunners = null, int? numberOfRunners = null, int? numberOfWinners = null, bool? runnersVoidable = null,
            MarketStatus? status = null, double? totalAvailable = null, long? version = null)
        {
            // Id and Name come only from the description, so without one both stay null and
            // Provider is null too.
            DownloadDate = downloadDate ?? DateTime.Now;
            Description = description;
            Id = description?.Id;
            Name = description?.Name;
            IsInplay = isInplay;
            EventTypeId = eventTypeId;
            EventId = eventId;
            // The given list itself becomes Runners, and a null list gets an empty one.
            Runners = runners ?? new List<RunnerData>();
            TotalMatched = totalMatched ?? 0;
            BspReconciled = bspReconciled;
            Complete = complete;
            CrossMatching = crossMatching;
            Inplay = inplay ?? false;
            IsMarketDataDelayed = isMarketDataDelayed ?? false;
            LastMatchTime = lastMatchTime;
            // The active-runner count and winner count are stored in NRunners and NWinners, and
            // NumberOfActiveRunners and NumberOfWinners read back through them.
            NRunners = numberOfActiveRunners ?? 0;
            NumberOfRunners = numberOfRunners;
            NWinners = numberOfWinners ?? 0;
            RunnersVoidable = runnersVoidable;
            // A missing status is taken as OPEN.
            Status = status ?? MarketStatus.OPEN;
            TotalAvailable = totalAvailable;
            Version = version;
        }

        public dynamic Id { get; set; }
        public ExchangeProvider Provider { get; }
        public string Locale { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Event Event { get; set; }
        public List<RunnerData> Runners { get; set; } = new List<RunnerData>();
        public DateTime LastGetPricesTime { get; set; }
        public bool IsMarketDataDelayed { get; set; }
        public MarketStatus Status { get; set; }
        public bool Inplay { get; set; }
        public int BetDelay { get; set; }
        public int NWinners { get; set; }
        /// <summary>Active runners.</summary>
        public int NRunners { get; set; }
        /// <summary>
        /// Setting TotalMatched directly does not move the stored time, so the next
        /// UpdateTotalAndSpeed measures from the new total over the old interval.
        /// </summary>
        public decimal TotalMatched { get; set; }
        /// <summary>Money matched per second between the last two totals.</summary>
        public decimal Speed { get; private set; }
        public bool IsTurningInPlay { get; set; }
        public bool IsHandicapMarket { get; set; }
        public bool? IsUpdated { get; set; }

        public DateTime DownloadDate { get; set; }
        public MarketDescription Description { get; set; }
        public bool? IsInplay { get; set; }
        public string EventTypeId { get; set; }
        public string EventId { get; set; }
        public bool? BspReconciled { get; set; }
        public bool? Complete { get; set; }
        public bool? CrossMatching { get; set; }
        public DateTime? LastMatchTime { get; set; }
        public int NumberOfActiveRunners => NRunners;
        public int? NumberOfRunners { get; set; }
        public int NumberOfWinners => NWinners;
        public bool? RunnersVoidable { get; set; }
        public double? TotalAvailable { get; set; }
        public long? Version { get; set; }
        public double? EachWayDivisor { get; set; }
        public List<string> RunnerNumbers { get; set; }
        public bool IsInactive { get; set; }

        /// <summary>
        /// Takes a new total matched and updates Speed from the money matched since the previous
        /// total; the first total gives no speed.
        /// </summary>
        public void UpdateTotalAndSpeed(decimal totalMatched)
        {
            var now = DateTime.Now;
            // Skipped on the first call and whenever the clock has not moved forward, which avoids
            // dividing by zero seconds; Speed then keeps its last value. Example: a total of 1000
            // followed by 1300 ten seconds later gives 30.00. A total that falls gives a negative
            // speed.
            if (_totalTime != default && now > _totalTime)
                Speed = Math.Round((totalMatched - TotalMatched) / (decimal)(now - _totalTime).TotalSeconds, 2);
            _totalTime = now;
            TotalMatched = totalMatched;
        }
    }
}
