/*
 * Carries the criteria for a bet query, grouped by bet and paged 1000 at a time by default, with a
 * constructor shortcut for one market and a set of bet ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace ExchangeAPI.Data
{
    public class BetFilter
    {
        public BetFilter() { }

        public BetFilter(dynamic marketId = null, IEnumerable<object> betIds = null)
        {
            if (marketId != null)
            {
                // A single market id is wrapped in a one-element array, which MarketId later reads
                // back.
                MarketIds = new[] { marketId };
            }
            if (betIds != null)
            {
                BetIds = betIds;
            }
        }

        /// <summary>
        /// This is null when MarketIds is null or empty. Otherwise the dynamic first element is
        /// converted to string at run time.
        /// </summary>
        public string MarketId => MarketIds?.FirstOrDefault();
        public GroupBy GroupBy { get; set; } = GroupBy.BET;
        public IEnumerable<object> EventTypeIds { get; set; }
        public IEnumerable<object> EventIds { get; set; }
        public IEnumerable<dynamic> MarketIds { get; set; }
        public IEnumerable<object> BetIds { get; set; }
        public BetStatus Status { get; set; }
        public BetSide? Side { get; set; }
        public bool? MatchedOnly { get; set; }
        public System.DateTime? From { get; set; }
        public System.DateTime? To { get; set; }
        public OrderBy? OrderBy { get; set; }
        /// <summary>Bets asked for in one page.</summary>
        public int? PageSize { get; set; } = 1000;
    }
}
