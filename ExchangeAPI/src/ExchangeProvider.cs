/*
 * Abstract base for betting-exchange providers: subclasses supply the price ladder (tick stepping,
 * normalising, spread), market, order and account calls, and the base builds shared helpers on top
 * of them. WoM and GetOvertakenPrice walk the ladder only through GetNextPrice and GetPrevPrice,
 * so their results follow each subclass's tick rules. The single-item PlaceBet, CancelBet and
 * GetMarketPrices wrap a one-element list and pass it to the list form. Errors go through the
 * ProcessError delegate, which throws by default. Optional calls throw NotSupportedException
 * unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using Anotar.Serilog;
using ExchangeAPI;
using ExchangeAPI.Data;
using Newtonsoft.Json;
using Proxy.Models;
using RestSharp;
using Order = ExchangeAPI.Data.Order;
using ServiceStack;

namespace ExchangeAPI
{
    public abstract class ExchangeProvider : INotifyPropertyChanged
    {
        public delegate void ProcessErrorDelegate(ExchangeErrorEnum errorCode, string errorMessage = null);

        /// <summary>
        /// Set once in the constructor and never null; with no handler given it falls back to
        /// ProcessErrorDefault, so reported errors become exceptions.
        /// </summary>
        protected readonly ProcessErrorDelegate ProcessError;
        public List<object> FavoriteMarkets = new List<object>();
        public string Locale;

        protected ExchangeProvider(ProcessErrorDelegate errorHandler = null)
        {
            ProcessError = errorHandler ?? ProcessErrorDefault;
        }


        public string UserName { get; protected set; }
        /// <summary>
        /// Removes every "Provider" occurrence from the runtime type name, so a BetfairProvider
        /// instance reports "Betfair".
        /// </summary>
        public virtual string Name => GetType().Name.Replace("Provider", "");
        public int ExchangeId { get; set; }
        public string Proxy { get; set; }
        public bool IsLoggedIn { get; set; }
        public object Tag { get; set; }

        public abstract decimal MaxPrice { get; }
        public abstract decimal MinPrice { get; }
        public abstract decimal MinSize { get; }

        public abstract List<Order> GetCurrentBets(BetFilter betFilter = null);

        public abstract decimal GetPrevPrice(decimal price);
        public abstract decimal GetNextPrice(decimal price);

        /// <summary>
        /// Привести цену к допустимым биржей (например: 1.416 -> 1.42). Для переменных цен - ближайшую меньшую (1.666 -> 1.66)
        /// </summary>
        /// <param name="price">Исходная цена</param>
        public abstract decimal NormalizePrice(decimal price);

        public abstract void UpdateBetsStates(List<Order> orders);
        public abstract List<Order> GetClearedOrders(BetFilter betFilter = null);

        /// <summary>
        /// Заполнить значения, выравнивающые объекты относительно друг друга (например - размер ставки, сумма ставки)
        /// </summary>
        public abstract void GetGroupsCommonValues(IEnumerable<MarketData> res, MarketData parentGroup);

        public abstract int GetSpread(decimal back, decimal lay);
        public abstract int GetSpread(RunnerData runner);
        public abstract string PriceToString(decimal price);

        /// <summary>
        /// Returns a signed weight-of-money percentage scaled down by the spread, or null when
        /// neither side holds volume. Positive means back volume dominates; negative means lay
        /// volume dominates.
        /// </summary>
        public int? WoM(RunnerData runner)
        {
            decimal layWeight = 0;
            // Takes at most three lay levels and stops at the first level that is not exactly one
            // tick above the previous one. The weights are 1, 0.75 and 0.5, so the best level
            // counts most.
            for (var i = 0; i < runner.LayPrices.Count && i < 3 && (i == 0 || runner.LayPrices[i].Price == GetNextPrice(runner.LayPrices[i - 1].Price)); i++)
            {
                layWeight += runner.LayPrices[i].Size * (1 - i * 0.25m);
            }
            decimal backWeight = 0;
            // The back side mirrors this: each further level must sit exactly one tick below the
            // previous one.
            for (var i = 0; i < runner.BackPrices.Count && i < 3 && (i == 0 || runner.BackPrices[i].Price == GetPrevPrice(runner.BackPrices[i - 1].Price)) ; i++)
            {
                backWeight += runner.BackPrices[i].Size * (1 - i * 0.25m);
            }

            var totalWeight = layWeight + backWeight;
            // An empty or zero-size ladder would give a zero total, so it returns null here
            // instead of dividing.
            if (Math.Abs(totalWeight) < 0.001m)
            {
                return null;
            }

            // Worked example: back 100 at 2.0 plus 50 one tick lower gives 100 + 37.5 = 137.5, and
            // lay 60 gives 60, for a total of 197.5. 137.5 × 100 / 197.5 ≈ 69.6, which rounds to
            // 70. Back wins, so the sign stays +1. Integer division by a spread of 2 then gives
            // 35. Equal weights keep a positive sign.
            return (int) Math.Round(Math.Max(backWeight, layWeight) * 100 / totalWeight) * (layWeight > backWeight ? -1 : 1) / GetSpread(runner);
        }


        /// <summary>
        /// Moves a price the given number of ticks in the direction that beats the other side: down
        /// for Back, up for Lay. For example, Back 2.0 with 2 ticks gives two GetPrevPrice steps.
        /// Zero or negative ticks return the price unchanged.
        /// </summary>
        public decimal GetOvertakenPrice(decimal price, BetSide side, int ticks)
        {
            for (var i = 0; i < ticks; i++)
                price = side == BetSide.Back ? GetPrevPrice(price) : GetNextPrice(price);

            return price;
        }

        protected decimal ReservedPrice(BetSide side)
        {
            // Back maps to the ladder's maximum price and Lay to its minimum.
            return side == BetSide.Back ? MaxPrice : MinPrice;
        }

        private void ProcessErrorDefault(ExchangeErrorEnum errorCode, string errorMessage = null)
        {
            // For OTHER_ERROR the exception message is the caller's text, which may be null. For
            // any other code it is the enum member's name.
            throw new Exception(errorCode == ExchangeErrorEnum.OTHER_ERROR ? errorMessage : errorCode.ToString());
        }

        public abstract bool GetAccountFunds();
        public abstract List<StatementReport> GetAccountStatements(StatementFilter filter);

        public abstract void GetMarketsProfitAndLoss(List<MarketData> markets);

        private WebClient CreateWebClient()
        {
            var wc = new WebClient {Encoding = Encoding.UTF8};
            // The Proxy string, when set, is used as the WebProxy address; an empty or null Proxy
            // leaves the default proxy in place.
            if (!string.IsNullOrEmpty(Proxy))
                wc.Proxy = new WebProxy(Proxy);
            return wc;
        }

        /// <summary>
        /// Built from the environment variable read once at type initialisation. LiveResult instead
        /// reads LiveScoreUrl again on every call.
        /// </summary>
        private static readonly RestClient Client = new RestClient(LiveScoreUrl);

        /// <summary>Betfair's in-play service; BETFAIR_LIVESCORE_URL points it elsewhere.</summary>
        private static string LiveScoreUrl => Environment.GetEnvironmentVariable("BETFAIR_LIVESCORE_URL") ?? "https://ips.betfair.com/inplayservice/v1";

        /// <summary>
        /// Fetches the in-play timeline JSON for an event and maps it to a Result with status,
        /// scores, elapsed time and half-time score. It returns null for any runtime type other
        /// than exactly BetfairProvider, including subclasses of it.
        /// </summary>
        public Result LiveResult(object eventId)
        {
            if (GetType() != typeof(BetfairProvider))
                return null;

            var url =
                LiveScoreUrl + "/eventTimeline?alt=json&eventId={0}&language=en&locale=en_GB&productType=EXCHANGE&regionCode=UK";

            // eventId replaces the {0} placeholder through its ToString form.
            var path = string.Format(url, eventId);

            try
            {
                var reply = ServiceStack.HttpUtils.GetJsonFromUrl(path);
                var res = JsonConvert.DeserializeObject<EventTimeline>(reply);

                // A reply that deserialises to null is turned into an exception, so it is logged
                // and rethrown like a transport failure.
                if (res == null)
                    throw new Exception("No live result");

                return new Result(statusConvert(res.inPlayMatchStatus), res.score.home.score, res.score.away.score)
                {
                    TimeElapsed = res.timeElapsed,
                    HalfTimeScore = (res.score.home.halfTimeScore + " - " + res.score.away.halfTimeScore)
                };
            }
            catch (Exception e)
            {
                var enrichers = new object[0];
                // The request URL is logged with the exception before rethrowing, so callers still
                // see the original failure.
                LogTo.Verbose(e, path + "\r\n", enrichers);

                throw;
            }


            // Converts timeline phases to short codes: KickOff becomes 1H, FirstHalfEnd becomes
            // HT, SecondHalfKickOff becomes 2H, and Finished becomes FT. Any other status passes
            // through unchanged.
            string statusConvert(string status)
            {
                switch (status)
                {
                    case "KickOff": return "1H";
                    case "FirstHalfEnd": return "HT";
                    case "SecondHalfKickOff": return "2H";
                    case "Finished": return "FT";
                    default: return status;
                }
            }
        }

        public ExchangeAPI.Data.BetSide ReverseSide(BetSide side)
        {
            return side == BetSide.Back ? BetSide.Lay : BetSide.Back;
        }
        public virtual string Currency { get; set; }
        public string CurrencySign { get; set; }
        public virtual decimal AvailableFunds { get; set; }
        public virtual decimal Exposure { get; set; }
        public virtual decimal Balance { get; set; }
        public virtual decimal BaseCommission { get; set; }
        public virtual decimal Commission { get; set; }
        public virtual int PointsBalance { get; set; }
        public virtual decimal DiscountRate { get; set; }

        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public decimal DecreasingKef { get; set; } = 1;

        public virtual void GetMarketPrices(MarketData marketData, PricesFilter pricesFilter = null)
        {
            // Wraps the market in a one-element list, so subclasses only need to implement the
            // batch GetMarketsPrices.
            GetMarketsPrices(new List<MarketData> {marketData}, pricesFilter);
        }

        public abstract bool Login(string userName, string password, string appKey = null);
        public abstract bool Logout();
        public abstract void SetSessionToken(string sessionToken);

        /// <summary>
        /// A back price beats another only when it is higher, and a lay price only when it is
        /// lower. Equal prices are never competitive.
        /// </summary>
        public static bool IsPriceCompetitive(BetSide side, decimal price, decimal thanPrice)
        {
            return side == BetSide.Back ? price > thanPrice : price < thanPrice;
        }

        public abstract IEnumerable<Event> GetNavigationTree(IEnumerable<dynamic> eventFilter = null);
        public abstract IEnumerable<Event> GetTopLevelEvents(string locale = null);
        public abstract List<Event> GetEvents(MarketFilter marketFilter = null, bool withMarkets = false);
        public abstract EventType ToBookmakerEventTypeId(dynamic eventTypeId);
        public abstract IEnumerable<MarketType> GetMarketTypes(MarketFilter marketFilter);
        public abstract List<MarketData> GetMarkets(MarketFilter marketFilter = null);
        public abstract void UpdateMarkets(IList<MarketData> markets, MarketFilter marketFilter = null);

        public abstract void FillMarketData(MarketData marketData);

        public abstract void GetMarketsPrices(List<MarketData> markets, PricesFilter pricesFilter = null);

        public abstract void UpdateMarketsStatus(IList<MarketData> markets);

        public abstract bool PlaceBets(dynamic marketId, List<Order> bets, string customerStrategyRef = null, bool async = false);

        public virtual bool PlaceBet(MarketData market, Order bet, string customerStrategyRef = null,
            bool async = false)
        {
            // Uses market.Id as the market identifier for the batch call.
            return PlaceBets(market.Id, new List<Order>() {bet}, customerStrategyRef, async);
        }

        public virtual bool CancelBets(IList<Order> bets)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Relies on a subclass override of CancelBets(IList), because the base version throws.
        /// When the batch reports success, the result comes from the bet's own IsSuccess, which the
        /// batch call is expected to set.
        /// </summary>
        public virtual bool CancelBet(Order bet)
        {
            if (CancelBets(new List<Order>() {bet}))
            {
                return bet.IsSuccess;
            }

            return false;
        }

        public abstract bool CancelBets(BetFilter betFilter);
        public abstract bool CancelAllBetsOnMarket(dynamic marketId);
        public abstract bool ModifyBets(dynamic marketId, List<Order> bets, string strategy = null);

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Does nothing when there are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Calls only some providers support; the others throw NotSupportedException.
        public virtual void GetDeveloperTools() => throw new NotSupportedException();
        /// <summary>
        /// A call with only a filter binds to this overload rather than the abstract GetEvents,
        /// because C# prefers the candidate that needs no default arguments.
        /// </summary>
        public virtual IEnumerable<Event> GetEvents(MarketFilter filter) => throw new NotSupportedException();
        public virtual IEnumerable<Competition> GetCompetitions(MarketFilter filter) => throw new NotSupportedException();
        public virtual IEnumerable<CompetitionResult> GetCompetitionsResults(MarketFilter filter) => throw new NotSupportedException();
        public virtual IEnumerable<MarketData> StreamMarkets(MarketFilter filter) => throw new NotSupportedException();
        public virtual IEnumerable<OrderResult> PlaceOrders(IEnumerable<Order> placeOrders, bool async = false) => throw new NotSupportedException();
        public virtual OrderResult UpdateOrder(Order updateOrder) => throw new NotSupportedException();
        public virtual IEnumerable<Order> ReplaceOrders(IEnumerable<Order> replaceOrders) => throw new NotSupportedException();
        public virtual IEnumerable<OrderResult> CancelOrders(IEnumerable<Order> cancelOrders) => throw new NotSupportedException();
        public virtual void DownloadAllBets(BetFilter betFilter) => throw new NotSupportedException();
        public virtual bool HasMatchingStationKey(string stationKey) => throw new NotSupportedException();
        public virtual MarketVolumeResult GetMarketVolume(string marketId, double depth) => throw new NotSupportedException();
        public virtual IEnumerable<StatementReport> GetStatementReport(StatementFilter filter) => throw new NotSupportedException();
        public virtual List<ApplicationSubscriptionHistory> GetSubscriptionHistory() => throw new NotSupportedException();
        public virtual IEnumerable<ScoresData> GetScoresData(MarketFilter filter) => throw new NotSupportedException();
        public virtual IEnumerable<Event> GetEventResults(MarketFilter filter) => throw new NotSupportedException();
    }
}
