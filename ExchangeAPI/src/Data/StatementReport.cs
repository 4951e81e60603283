/*
 * A settable data record for one statement line: the event, market, selection and handicap, how
 * the bet was placed, matched and settled, and its money figures.
 */
using System;

namespace ExchangeAPI.Data
{
    public class StatementReport
    {
        public Event Event { get; set; }

        public string MarketName { get; set; }

        /// <summary>
        /// Typed as object, so any id representation can be stored and readers must check its
        /// runtime type.
        /// </summary>
        public object MarketId { get; set; }

        public string SelectionName { get; set; }

        public decimal Handicap { get; set; }

        public int NumberOfWinners { get; set; }

        public DateTime MatchedDate { get; set; }

        public BetPersistenceType PersistenceType { get; set; }

        public BetSide Side { get; set; }

        public decimal PriceRequested { get; set; }

        public DateTime PlacedDate { get; set; }

        public DateTime SettledDate { get; set; }

        public int BetCount { get; set; }

        public decimal Commission { get; set; }

        public decimal PriceMatched { get; set; }

        public decimal Size { get; set; }

        public decimal SizeMatched { get; set; }

        public decimal SizeRemained { get; set; }

        public decimal Profit { get; set; }

        public decimal Balance { get; set; }

        public string BetId { get; set; }
    }
}
