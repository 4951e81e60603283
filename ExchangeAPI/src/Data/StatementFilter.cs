/*
 * Holds the settings for a paged statement query: an optional bet filter plus the statement items
 * to report on. Most query fields are read-only views that re-read BetFilter on each access, so
 * assigning a new filter changes them, and they yield null when it is null.
 */
using System.Collections.Generic;

namespace ExchangeAPI.Data
{
    public class StatementFilter
    {
        public StatementFilter(BetFilter betFilter = null, IEnumerable<StatementItem> statementItems = null)
        {
            BetFilter = betFilter;
            // A null statementItems gives a one-element array holding StatementItem's default
            // value, not an empty sequence.
            Items = statementItems ?? new StatementItem[1];
        }

        public BetFilter BetFilter { get; set; }

        public IEnumerable<StatementItem> Items;

        // The bet filter's fields as a statement report reads them.
        public IEnumerable<object> EventCategoryIds => BetFilter?.EventTypeIds;
        public IEnumerable<object> EventIds => BetFilter?.EventIds;
        public IEnumerable<object> MarketIds => BetFilter?.MarketIds;
        public System.DateTime? From => BetFilter?.From;
        public System.DateTime? To => BetFilter?.To;
        public GroupBy? GroupBy => BetFilter?.GroupBy;
        /// <summary>
        /// A missing filter or filter side yields Side.ALL; otherwise the side's value is cast to
        /// Side.
        /// </summary>
        public Side Side => BetFilter?.Side == null ? Side.ALL : (Side)BetFilter.Side.Value;
        public IEnumerable<object> Runners { get; set; }
        public int PageSize { get; set; } = 1000;
        /// <summary>Pages count from 1.</summary>
        public int CurrentPage { get; set; } = 1;
    }
}
