// Stands in for the Betfair API-NG sample client (namespace Betfair_API_NG): each operation the
// providers call is posted as JSON-RPC 2.0 to {endpoint}/json-rpc/v1 with the X-Application and
// X-Authentication headers; identity login, keepAlive and logout go to IdentityEndpoint and the
// navigation menu is read from {endpoint}/rest/v1/en/navigation/menu.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Betfair_API_NG.TO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Betfair_API_NG
{
    public class JsonRpcClient
    {
        /// <summary>Betfair's identity (login) address; BETFAIR_IDENTITY_URL or the caller may point it elsewhere.</summary>
        public static string IdentityEndpoint { get; set; } = Environment.GetEnvironmentVariable("BETFAIR_IDENTITY_URL") ?? "https://identitysso.betfair.com/api";

        private const string Sports = "SportsAPING/v1.0/", Account = "AccountAPING/v1.0/";
        private static readonly HttpClient Http = new HttpClient();
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        public string EndPoint { get; }
        public IDictionary<string, string> CustomHeaders { get; } = new Dictionary<string, string>();

        public JsonRpcClient(string endPoint, string appKey, string sessionToken)
        {
            EndPoint = endPoint.TrimEnd('/');
            CustomHeaders["X-Application"] = appKey;
            CustomHeaders["X-Authentication"] = sessionToken;
        }

        public static LoginResponse login(string username, string password, string appKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, IdentityEndpoint + "/login")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password })
            };
            request.Headers.Add("X-Application", appKey);
            return Send<LoginResponse>(request);
        }

        public bool keepAlive() => Identity("keepAlive").Status == "SUCCESS";

        public bool logout() => Identity("logout").Status == "SUCCESS";

        private LoginResponse Identity(string operation) => Send<LoginResponse>(WithHeaders(new HttpRequestMessage(HttpMethod.Post, IdentityEndpoint + "/" + operation)));

        public NavigationMenu getNavigationMenu() =>
            Send<NavigationMenu>(WithHeaders(new HttpRequestMessage(HttpMethod.Get, EndPoint + "/rest/v1/en/navigation/menu.json")));

        private HttpRequestMessage WithHeaders(HttpRequestMessage request)
        {
            foreach (var h in CustomHeaders.Where(h => h.Value != null))
                request.Headers.TryAddWithoutValidation(h.Key, h.Value);
            request.Headers.Accept.ParseAdd("application/json");
            return request;
        }

        private static T Send<T>(HttpRequestMessage request)
        {
            request.Headers.Accept.ParseAdd("application/json");
            using (var response = Http.SendAsync(request).GetAwaiter().GetResult())
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    throw new APINGException { ErrorCode = ((int)response.StatusCode).ToString(), ErrorDetails = body };
                return JsonConvert.DeserializeObject<T>(body, Settings);
            }
        }

        /// <summary>Posts one JSON-RPC 2.0 call and returns its result; an error reply raises APINGException.</summary>
        protected T Invoke<T>(string method, object args)
        {
            var call = new { jsonrpc = "2.0", method, @params = args, id = 1 };
            var request = WithHeaders(new HttpRequestMessage(HttpMethod.Post, EndPoint + "/json-rpc/v1")
            {
                Content = new StringContent(JsonConvert.SerializeObject(call, Settings), System.Text.Encoding.UTF8, "application/json")
            });
            var reply = Send<JObject>(request);
            var error = reply["error"];
            if (error != null && error.Type != JTokenType.Null)
            {
                var ex = error.SelectToken("data.APINGException") ?? error.SelectToken("data.AccountAPINGException");
                throw ex != null ? ex.ToObject<APINGException>(JsonSerializer.Create(Settings))
                    : new APINGException { ErrorCode = (string)error["code"], ErrorDetails = (string)error["message"] };
            }
            var result = reply["result"];
            return result == null ? default : result.ToObject<T>(JsonSerializer.Create(Settings));
        }

        public IList<EventTypeResult> listEventTypes(MarketFilter filter, string locale = null) =>
            Invoke<List<EventTypeResult>>(Sports + "listEventTypes", new { filter, locale });

        public IList<EventResult> listEvents(MarketFilter filter, string locale = null) =>
            Invoke<List<EventResult>>(Sports + "listEvents", new { filter, locale });

        public IList<EventResult> listEventResults(MarketFilter filter, string locale = null) =>
            Invoke<List<EventResult>>(Sports + "listEventResults", new { filter, locale });

        public IList<CompetitionResult> listCompetitions(MarketFilter filter, string locale = null) =>
            Invoke<List<CompetitionResult>>(Sports + "listCompetitions", new { filter, locale });

        public IList<MarketTypeResult> listMarketTypes(MarketFilter filter, string locale = null) =>
            Invoke<List<MarketTypeResult>>(Sports + "listMarketTypes", new { filter, locale });

        public IList<MarketCatalogue> listMarketCatalogue(MarketFilter filter, ISet<MarketProjection> marketProjection = null,
            MarketSort? sort = null, int maxResults = 1000, string locale = null) =>
            Invoke<List<MarketCatalogue>>(Sports + "listMarketCatalogue", new { filter, marketProjection, sort, maxResults, locale });

        public IList<MarketBook> listMarketBook(IEnumerable marketIds, PriceProjection priceProjection = null,
            MatchProjection? matchProjection = null, string locale = null) =>
            Invoke<List<MarketBook>>(Sports + "listMarketBook", new { marketIds, priceProjection, matchProjection, locale });

        /// <summary>Ids may be any objects (sent as given); orderBy and sortDir take any enum and send its name.</summary>
        public CurrentOrderSummaryReport listCurrentOrders(IEnumerable<object> betIds = null, IEnumerable<object> marketIds = null,
            OrderProjection? orderProjection = null, TimeRange dateRange = null, Enum orderBy = null, Enum sortDir = null,
            int fromRecord = 0, int pageSize = 0) =>
            Invoke<CurrentOrderSummaryReport>(Sports + "listCurrentOrders", new
            {
                betIds, marketIds, orderProjection, dateRange, orderBy = Name(orderBy), sortDir = Name(sortDir), fromRecord,
                recordCount = pageSize == 0 ? (int?)null : pageSize
            });

        /// <summary>betStatus, side and groupBy take any enum of Betfair's names in any letter case.</summary>
        public ClearedOrderSummaryReport listClearedOrders(Enum betStatus, IEnumerable<object> eventTypeIds = null,
            IEnumerable<object> eventIds = null, IEnumerable<object> marketIds = null, IEnumerable<object> runnerIds = null,
            IEnumerable<object> betIds = null, Enum side = null, TimeRange settledDateRange = null, Enum groupBy = null,
            bool includeItemDescription = false, string locale = null, int fromRecord = 0, int pageSize = 0) =>
            Invoke<ClearedOrderSummaryReport>(Sports + "listClearedOrders", new
            {
                betStatus = Name(betStatus), eventTypeIds, eventIds, marketIds, runnerIds, betIds, side = Name(side),
                settledDateRange, groupBy = Name(groupBy), includeItemDescription, locale, fromRecord,
                recordCount = pageSize == 0 ? (int?)null : pageSize
            });

        private static string Name(Enum value) => value?.ToString().ToUpperInvariant();

        public IList<MarketProfitAndLoss> listMarketProfitAndLoss(IList<string> marketIds) =>
            Invoke<List<MarketProfitAndLoss>>(Sports + "listMarketProfitAndLoss", new { marketIds });

        public PlaceExecutionReport placeOrders(string marketId, IList<PlaceInstruction> instructions,
            string customerStrategyRef = null, bool async = false, string customerRef = null) =>
            Invoke<PlaceExecutionReport>(Sports + "placeOrders", new { marketId, instructions, customerRef, customerStrategyRef, async });

        public CancelExecutionReport cancelOrders(string marketId, IEnumerable<CancelInstruction> instructions, string customerRef = null) =>
            Invoke<CancelExecutionReport>(Sports + "cancelOrders", new { marketId, instructions, customerRef });

        public ReplaceExecutionReport replaceOrders(string marketId, IEnumerable<ReplaceInstruction> instructions, string customerRef = null) =>
            Invoke<ReplaceExecutionReport>(Sports + "replaceOrders", new { marketId, instructions, customerRef });

        public UpdateExecutionReport updateOrders(string marketId, IEnumerable<UpdateInstruction> instructions, string customerRef = null) =>
            Invoke<UpdateExecutionReport>(Sports + "updateOrders", new { marketId, instructions, customerRef });

        public GetScoreResponse[] listScores(IList<string> eventIds) =>
            Invoke<GetScoreResponse[]>(Sports + "listScores", new { eventIds });

        public AccountFundsResponse getAccountFunds() => Invoke<AccountFundsResponse>(Account + "getAccountFunds", new { });

        public AccountDetailsResponse getAccountDetails() => Invoke<AccountDetailsResponse>(Account + "getAccountDetails", new { });

        public string getVendorClientId() => Invoke<string>(Account + "getVendorClientId", new { });

        public AccountStatementReport getAccountStatements(TimeRange itemDateRange, IncludeItem includeItem, int fromRecord, int recordCount, string locale = null) =>
            Invoke<AccountStatementReport>(Account + "getAccountStatements", new { itemDateRange, includeItem, fromRecord, recordCount, locale });

        public IList<SubscriptionHistory> getApplicationSubscriptionHistory(string vendorClientId = null) =>
            Invoke<List<SubscriptionHistory>>(Account + "getApplicationSubscriptionHistory", new { vendorClientId });

        public string activateApplicationSubscription(string subscriptionToken) =>
            Invoke<string>(Account + "activateApplicationSubscription", new { subscriptionToken });
    }
}
