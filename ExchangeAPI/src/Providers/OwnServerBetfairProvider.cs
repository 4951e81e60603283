/*
 * Fetches one market's price book over HTTP from a separate odds server and copies it into a
 * MarketData, in a provider otherwise shaped like the Betfair one. The server's base address is
 * read from the ODDS_SERVER_URL environment variable once, when the provider is built, with a
 * fixed fallback when it is unset. GetMarketPrices sends a single marketBook request, takes the
 * first book from the JSON reply, and passes it to BetfairProvider's static GetMarketPrices to
 * fill the market. A missing or failed reply goes to the provider's error handler, and the market
 * is left untouched. Price and stake bounds are fixed constants, not fetched from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExchangeAPI.Data;
using RestSharp;
using MarketBook = Betfair_API_NG.TO.MarketBook;

namespace ExchangeAPI.Providers
{
    public class OwnServerBetfairProvider : ExchangeProvider
    {

        /// <summary>
        /// Passes null to the base constructor; this constructor sets up nothing else.
        /// </summary>
        public OwnServerBetfairProvider() : base(null) { }

        /// <summary>
        /// Together with MinPrice and MinSize this fixes the valid range: prices from 1.01 to 1000
        /// and stakes from 2 upwards, the same for every market.
        /// </summary>
        public override decimal MaxPrice => 1000;

        public override decimal MinPrice => (decimal) 1.01;

        public override decimal MinSize => 2.0M;

        public override bool Login(string userName, string password, string appKey = null)
        {
            throw new NotImplementedException();
        }

        public override bool Logout()
        {
            throw new NotImplementedException();
        }

        public override void SetSessionToken(string sessionToken)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<Event> GetNavigationTree(IEnumerable<object> eventFilter = null)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<Event> GetTopLevelEvents(string locale = null)
        {
            throw new NotImplementedException();
        }

        public override List<Event> GetEvents(MarketFilter marketFilter = null, bool withMarkets = false)
        {
            throw new NotImplementedException();
        }

        public override EventType ToBookmakerEventTypeId(object eventTypeId)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<MarketType> GetMarketTypes(MarketFilter marketFilter)
        {
            throw new NotImplementedException();
        }

        public override List<MarketData> GetMarkets(MarketFilter marketFilter = null)
        {
            throw new NotImplementedException();
        }

        public override void UpdateMarkets(IList<MarketData> markets, MarketFilter marketFilter = null)
        {
            throw new NotImplementedException();
        }

        public override void FillMarketData(MarketData marketData)
        {
            throw new NotImplementedException();
        }
        public override List<Order> GetCurrentBets(BetFilter betFilter = null)
        {
            throw new NotImplementedException();
        }


        public override decimal GetPrevPrice(decimal price)
        {
            throw new NotImplementedException();
        }

        public override decimal GetNextPrice(decimal price)
        {
            throw new NotImplementedException();
        }

        public override decimal NormalizePrice(decimal price)
        {
            throw new NotImplementedException();
        }

        public override void UpdateBetsStates(List<Order> orders)
        {
            throw new NotImplementedException();
        }

        public override List<Order> GetClearedOrders(BetFilter betFilter = null)
        {
            throw new NotImplementedException();
        }

        public override void GetGroupsCommonValues(IEnumerable<MarketData> res, MarketData parentGroup)
        {
            throw new NotImplementedException();
        }


        public override int GetSpread(decimal back, decimal lay)
        {
            throw new NotImplementedException();
        }

        public override int GetSpread(RunnerData runner)
        {
            throw new NotImplementedException();
        }

        public override string PriceToString(decimal price)
        {
            throw new NotImplementedException();
        }

        public override bool GetAccountFunds()
        {
            throw new NotImplementedException();
        }

        public override List<StatementReport> GetAccountStatements(StatementFilter filter)
        {
            throw new NotImplementedException();
        }

        public override void GetMarketsProfitAndLoss(List<MarketData> markets)
        {
            throw new NotImplementedException();
        }

        public override void GetMarketsPrices(List<MarketData> markets, PricesFilter pricesFilter = null)
        {
        }

        /// <summary>
        /// Built once per provider instance, so a change to ODDS_SERVER_URL after construction has
        /// no effect on an existing provider; every request path is resolved against this base
        /// address.
        /// </summary>
        private RestClient _client= new RestClient(Environment.GetEnvironmentVariable("ODDS_SERVER_URL") ?? "http://odds-server.example/api");
        /// <summary>
        /// Fills one market's prices from the odds server: request, pick the first book, then hand
        /// it on. The call waits for the server's reply.
        /// </summary>
        public override void GetMarketPrices(MarketData marketData, PricesFilter pricesFilter = null)
        {
            // The market id goes into the query string as it stands, relative to the client's base
            // address. RestSharp's Execute records transport and HTTP failures on the response
            // rather than throwing, which is why IsSuccessful is checked next.
            var response = _client.Execute<List<MarketBook>>(new RestRequest($"marketBook?marketId={marketData.Id}"));
            // Only the first book in the reply is used; the request asks for one market, so one
            // book is expected. No answer, an error status or no book is reported as an error.
            var book = response.IsSuccessful ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<MarketBook>>(response.Content)?.FirstOrDefault() : null;
            if (book == null)
            {
                // The message carries the numeric status and RestSharp's error text, for example
                // "No market book for 1.5: 404 " on a not-found reply; a connection that never got
                // a reply shows status 0 and the transport message.
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, $"No market book for {marketData.Id}: {(int)response.StatusCode} {response.ErrorMessage}");
                // Returning here leaves marketData exactly as it was, so earlier prices stay in
                // place after a failed fetch.
                return;
            }
            // Copies the book into marketData through BetfairProvider's static GetMarketPrices;
            // the third argument is passed as null.
            BetfairProvider.GetMarketPrices(marketData, book, null);
        }

        public override void UpdateMarketsStatus(IList<MarketData> markets)
        {
            throw new NotImplementedException();
        }

        public override bool PlaceBets(object marketId, List<Order> bets, string customerStrategyRef = null, bool async = false)
        {
            throw new NotImplementedException();
        }

        public override bool CancelBets(BetFilter betFilter)
        {
            throw new NotImplementedException();
        }
        public override bool CancelAllBetsOnMarket(object marketId)
        {
            throw new NotImplementedException();
        }

        public override bool ModifyBets(object marketId, List<Order> bets, string strategy = null)
        {
            throw new NotImplementedException();
        }
    }
}
