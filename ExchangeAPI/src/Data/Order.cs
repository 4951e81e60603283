using System;
using Betfair_API_NG.TO;

namespace ExchangeAPI.Data
{
    /// <summary>
    /// A bet: what was asked (price, size, side), what the exchange did with it (matched,
    /// remaining) and a pending change (NewPrice, NewSize, NewPersistenceType).
    /// </summary>
    public class Order
    {
        public Order() { }

        public Order(long selectionId, BetSide side, decimal? price, decimal? size, BetPersistenceType persistenceType)
        {
            SelectionId = selectionId;
            Side = side;
            Price = price ?? 0;
            Size = size ?? 0;
            SizeRemaining = Size;
            PersistenceType = persistenceType;
        }

        /// <summary>Takes Betfair's side and persistence names, which line up with BetSide and BetPersistenceType.</summary>
        public Order(long selectionId, Betfair_API_NG.TO.Side side, decimal? price, decimal? size, PersistenceType persistenceType)
            : this(selectionId, (BetSide)side, price, size, (BetPersistenceType)persistenceType) { }

        public dynamic Id { get; set; }
        public string MarketId { get; set; }
        public long SelectionId { get; set; }
        public RunnerData Selection { get; set; }
        public decimal Price { get; set; }
        public decimal Size { get; set; }
        public BetSide Side { get; set; }
        public BetPersistenceType PersistenceType { get; set; }
        public decimal? Handicap { get; set; }
        public decimal ProfitAndLoss { get; set; }
        public decimal AveragePriceMatched { get; set; }
        public decimal SizeMatched { get; set; }
        public decimal SizeRemaining { get; set; }
        public DateTime? MatchedDate { get; set; }
        public DateTime PlacedDate { get; set; }
        public decimal NewPrice { get; set; }
        public decimal NewSize { get; set; }
        public BetPersistenceType? NewPersistenceType { get; set; }
        public bool IsPlaced { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorText { get; set; }
        public short ResetCount { get; set; }
        public bool? IsNew { get; set; }
        public decimal OriginalPrice { get; set; }
        public OrderStatus Status { get; set; }
        public bool Bsp => PersistenceType == BetPersistenceType.SP;
        public object MarketFilter { get; set; }

        public bool IsMatched => SizeMatched > 0 && SizeRemaining == 0;

        /// <summary>
        /// Marks the order matched but for sizeRemaining, at its own price when the exchange gave
        /// no average price.
        /// </summary>
        public void SetMatched(decimal sizeRemaining)
        {
            SizeRemaining = sizeRemaining;
            SizeMatched = Size - sizeRemaining;
            if (AveragePriceMatched == 0) AveragePriceMatched = Price;
        }

        /// <summary>
        /// Applies the pending change once the exchange took it: the given price, else NewPrice
        /// when set, and NewSize as the remaining size when set; both are then cleared.
        /// </summary>
        public void SetPrice(decimal? price)
        {
            var newPrice = price ?? NewPrice;
            if (newPrice > 0) Price = newPrice;
            if (NewSize > 0) SizeRemaining = NewSize;
            NewPrice = NewSize = 0;
        }

        /// <summary>Drops the pending change.</summary>
        public void ClearBetSnapshot()
        {
            NewPrice = NewSize = 0;
            NewPersistenceType = null;
        }

        /// <summary>Whatever is not matched remains.</summary>
        public void NormalizeSizeForPartiallyMatchedOrders()
        {
            SizeRemaining = Math.Max(0, Size - SizeMatched);
        }
    }
}
