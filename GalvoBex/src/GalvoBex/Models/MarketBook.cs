/*
 * Data shapes for a market's live state: its definition (status, in-play flag, total matched,
 * runner and winner counts) and, for each runner, a status with lists of back and lay prices.
 */
using System.Collections.Generic;

namespace GalvoBex.Models
{
    public class MarketBook
    {
        public MarketDefinition MarketDefinition { get; set; }

        public List<RunnerBook> Runners { get; set; }
    }

    public class MarketDefinition
    {
        public MarketStatus Status { get; set; }

        public bool IsInplay { get; set; }

        public decimal TotalMatched { get; set; }

        public int NRunners { get; set; }

        public int NWinners { get; set; }
    }

    public class RunnerBook
    {
        public int Id { get; set; }

        public RunnerStatus Status { get; set; }

        public List<PriceSize> BackPrices { get; set; }

        public List<PriceSize> LayPrices { get; set; }
    }
}
