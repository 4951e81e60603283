/*
 * Holds one selection's result row: its id, integer handicap, name, back and lay prices and sizes,
 * and an integer WinLoss value.
 */
namespace Bookmakers.BookmakersAPI
{
    public class XMarketResultRow
    {
        public int SelectionId { get; set; }
        public int HandicapValue { get; set; }
        public string SelectionName { get; set; }
        public double BackPrice { get; set; }
        public double BackSize { get; set; }
        public double LayPrice { get; set; }
        public double LaySize { get; set; }
        public int WinLoss { get; set; }
    }
}
