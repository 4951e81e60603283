/*
 * Pairs a Competition with its region and market count. The count stays here and is not copied
 * into Competition.MarketsCount.
 */
namespace ExchangeAPI.Data
{
    public class CompetitionResult
    {
        public CompetitionResult(
                dynamic leagueId,
                string name = null,
                string region = null,
                int marketCount = 0)
        {
            Competition = new Competition(leagueId, name);
            Region = region;
            MarketCount = marketCount;
        }

        /// <summary>
        /// The cast to object selects the dynamic-parameter constructor, and countryCode is stored
        /// as Region.
        /// </summary>
        public CompetitionResult(string id, string name, string countryCode, int marketCount)
            : this((object)id, name, countryCode, marketCount)
        {
        }

        public Competition Competition { get; set; }
        public string Region { get; set; }
        public int MarketCount { get; set; }
    }
}
