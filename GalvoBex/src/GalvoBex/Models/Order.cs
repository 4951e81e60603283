/*
 * Holds order data for display: Order derives side colour, text and profit or loss figures from
 * its price, size and side. OrdersMarket groups CurrentOrder entries under one market's details,
 * and CurrentBetRecord pairs the same market details with a single CurrentOrder.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using Xamarin.Forms;

namespace GalvoBex.Models
{
    public class Order
    {
        public Order() { }

        public Order(int selectionId, string runnerName, OrderSide side, decimal price)
        {
            SelectionId = selectionId;
            SelectionName = runnerName;
            Side = side;
            Price = price;
        }

        public string MarketId { get; set; }
        public int SelectionId { get; set; }

        public string SelectionName { get; set; }

        public OrderSide Side { get; set; }
        public string OrderSideString { get => Side.ToString(); }
        public decimal Price { get; set; }
        public decimal Size { get; set; }
        /// <summary>
        /// The cast truncates toward zero, so a size of 10.9 shows as "10".
        /// </summary>
        public string SizeString { get => ((int)Size).ToString(); }

        public DateTime PlacingTime { get; set; }

        public bool IsFancyOrder { get; set; }

        /// <summary>
        /// Example: price 3.0, size 10 gives (3 - 1) * 10 = 20 for Back and -20 for Lay, rounded to
        /// a whole number.
        /// </summary>
        [JsonIgnore]
        public int ProfitLiability { get => (int)Math.Round((Price - 1) * Size * (Side == OrderSide.Lay ? -1 : 1)); }

        /// <summary>
        /// This has the same sign rule as ProfitLiability but stays decimal; Math.Round uses
        /// banker's rounding, so 2.5 becomes 2.
        /// </summary>
        [JsonIgnore]
        public decimal IfWin { get => Math.Round((Price - 1) * Size * (Side == OrderSide.Back ? 1 : -1)); }

        /// <summary>
        /// A back of size 10 loses 10 (-10) if the selection loses, while a lay of size 10 gains
        /// 10.
        /// </summary>
        [JsonIgnore]
        public decimal IfLose { get => Math.Round(Size * (Side == OrderSide.Back ? (-1) : 1)); }

        public Color SideColor
            => Side == OrderSide.Back ? Color.FromHex("#77BBEF") : Color.FromHex("#FAA9BA");

        public string SelectionIdDisplay => "Runs: " + SelectionId;

        public string PlacingTimeDisplay => PlacingTime.ToString("MM/dd/yy h:mm tt");// e.g. 10/09/19 5:58 AM
        public string SizeAtPriceDisplay => ((int)Size) + " @ " + Price;
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class OrdersMarket
    {
        public string MarketId { get; set; }
        public string MarketName { get; set; }
        public string EventName { get; set; }
        public string EventTypeId { get; set; }
        public DateTime StartTime { get; set; }
        public List<CurrentOrder> Orders { get; set; }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class CurrentOrder
    {
        public decimal MatchedPrice { get; set; }
        public decimal Price { get; set; }
        public decimal Size { get; set; }
        public DateTime PlacingTime { get; set; }
        public OrderSide Side { get; set; }
        public string SelectionName { get; set; }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class CurrentBetRecord
    {
        public string MarketId { get; set; }
        public string MarketName { get; set; }
        public string EventName { get; set; }
        public string EventTypeId { get; set; }
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Order must be set before this is read, or the getter throws NullReferenceException.
        /// </summary>
        public string PlaceTimeString { get => Order.PlacingTime.ToShortDateString() + " " + Order.PlacingTime.ToShortTimeString(); }

        public CurrentOrder Order { get; set; }
    }

}
