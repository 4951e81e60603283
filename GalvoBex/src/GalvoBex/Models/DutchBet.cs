/*
 * Data shape for one bet spread over several selections of a market, sharing one side, price and
 * size; each selection carries an id and a name.
 */
using System.Collections.Generic;

namespace GalvoBex.Models
{
    public class DutchSelection
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class DutchBet
    {
        public string MarketId { get; set; }

        public List<DutchSelection> Selections { get; set; }

        public OrderSide Side { get; set; }

        public decimal Price { get; set; }

        public decimal Size { get; set; }
    }
}
