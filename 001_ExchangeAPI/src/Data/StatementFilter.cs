using System.Collections.Generic;

namespace ExchangeAPI.Data
{
    public class StatementFilter
    {
        public StatementFilter(BetFilter betFilter = null, IEnumerable<StatementItem> statementItems = null)
        {
            BetFilter = betFilter;
            // Without items, the list defaults to one element holding StatementItem's default
            // value, not to an empty list.
            Items = statementItems ?? new StatementItem[1];
        }

        public BetFilter BetFilter { get; set; }

        public IEnumerable<StatementItem> Items;
    }
}
