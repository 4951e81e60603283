/*
 * Shapes Pinnacle's in-running response for Json.NET: sports contain leagues, and each league's
 * events stay untyped. InRunningEvent is the typed view of one event, with its id, elapsed time
 * and state.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using PinnacleWrapper.Enums;

namespace ExchangeAPI.Providers.Pinnacle.Data
{
    public class GetInRunningResponse
    {
        [JsonProperty(PropertyName = "sports")]
        public List<InRunningSport> sports { get; set; }
    }

    public class InRunningSport
    {
        public int id { get; set; }
        public List<InRunningLeague> leagues { get; set; }
    }

    public class InRunningLeague
    {
        public int id { get; set; }
        /// <summary>
        /// Under Json.NET these deserialize as JObject, so they must be converted, for example to
        /// InRunningEvent, before their fields can be read.
        /// </summary>
        public List<object> events { get; set; }
    }

    public class InRunningEvent
    {
        [JsonProperty(PropertyName = "elapsed")]
        public int Elapsed;

        [JsonProperty(PropertyName = "state")]
        public InRunningState State;

        [JsonProperty(PropertyName = "id")]
        public long Id;
    }
}
