/*
 * Holds, for one event type ID, a minimum and a maximum decimal bound on the Betfair matched
 * amount.
 */
namespace GalvoBex.Models
{
    public class SportLimitation
    {
        public string EventTypeId { get; set; }
        public decimal MinBetfairMatched { get; set; }
        public decimal MaxBetfairMatched { get; set; }
    }
}
