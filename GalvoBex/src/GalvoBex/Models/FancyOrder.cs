/*
 * Order data for one side of a market at a runs line and price, with a default size of 500.
 */
using Newtonsoft.Json;

namespace GalvoBex.Models
{
    public class FancyOrder
    {
        public string MarketId { get; set; }

        public string FancyMarketId { get; set; }

        public OrderSide Side { get; set; }

        public decimal Runs { get; set; }

        public decimal Price { get; set; }

        public int Size { get; set; } = 500;

        /// <summary>
        /// Display-only text left out of JSON. Runs 45 and Price 1.90 give "45 / 1.90", because
        /// decimals keep their scale when formatted.
        /// </summary>
        [JsonIgnore]
        public string RunsPrice 
        {
            get { return string.Format("{0} / {1}", Runs, Price); } 
        }
    }
}
