/*
 * Names a competition by an id of any type, with a separate count of its markets.
 */
namespace ExchangeAPI.Data
{
    public class Competition
    {
        public Competition(object leagueId, string name = null)
        {
            Id = leagueId;
            Name = name;
        }

        /// <summary>
        /// A string id picks this overload over the object one.
        /// </summary>
        public Competition(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public object Id { get; set; }
        public int MarketsCount { get; set; }
        public string Name { get; set; }
    }
}
