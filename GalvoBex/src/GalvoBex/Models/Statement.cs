/*
 * Records one bet's requested and matched price and size, with placing and matching times,
 * settlement and a change flag. SetMatched copies the requested size into MatchedPriceSize, which
 * makes IsMatched true.
 */
using System;
using System.Reflection;

namespace GalvoBex.Models
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Statement
    {
        public Statement() { }

        public long Id { get; set; }
        public string MarketId { get; set; }
        public long SelectionId { get; set; }
        public string SelectionName { get; set; }
        public string BetId { get; set; }
        public OrderSide Side { get; set; }

        public DateTime PlacingTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Defaults to the creation time even before any match, so a non-null value does not mean
        /// the bet was matched.
        /// </summary>
        public DateTime? MatchingTime { get; set; } = DateTime.Now;

        public PriceSize PriceSize { get; set; }

        public PriceSize MatchedPriceSize { get; set; } = new PriceSize();

        /// <summary>
        /// Compares sizes only; this throws if PriceSize was never assigned, since it has no
        /// default.
        /// </summary>
        public bool IsMatched => PriceSize.Size == MatchedPriceSize.Size;

        public bool Settled { get; set; }

        public bool IsChanged { get; set; }

        public decimal ProfitLoss { get; set; }
       

        public void SetMatched(decimal price)
        {
            MatchedPriceSize.Size = PriceSize.Size;
            MatchedPriceSize.Price = price;
            MatchingTime = DateTime.Now;
        }

        public void SetSettled()
        {
            Settled = true;
        }

        /// <summary>
        /// Always overwrites the flag: true clears IsChanged and false sets it.
        /// </summary>
        public void SetChangedIfNot(bool condition)
        {
            IsChanged = !condition;
        }
    }
}
