// Stands in for the Betfair API-NG sample client's transfer objects (namespace Betfair_API_NG.TO),
// written from the members the providers read and set. JSON names are Betfair's camelCase ones;
// a lowercase member is a [JsonIgnore] second spelling of the Betfair-named one beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Betfair_API_NG.TO
{
    public class APINGException : Exception
    {
        public string ErrorCode { get; set; }
        public string ErrorDetails { get; set; }
        public string RequestUUID { get; set; }
        public override string Message => ErrorCode + " " + ErrorDetails;
    }

    public class LoginResponse
    {
        public string Token { get; set; }
        public string Product { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
    }

    public enum MarketProjection { COMPETITION, EVENT, EVENT_TYPE, MARKET_START_TIME, MARKET_DESCRIPTION, RUNNER_DESCRIPTION, RUNNER_METADATA }
    public enum MarketSort { MINIMUM_TRADED, MAXIMUM_TRADED, MINIMUM_AVAILABLE, MAXIMUM_AVAILABLE, FIRST_TO_START, LAST_TO_START }
    public enum MarketBettingType { ODDS, LINE, RANGE, ASIAN_HANDICAP_DOUBLE_LINE, ASIAN_HANDICAP_SINGLE_LINE, FIXED_ODDS }
    public enum MarketStatus { INACTIVE, OPEN, SUSPENDED, CLOSED }
    public enum RunnerStatus { ACTIVE, WINNER, LOSER, PLACED, REMOVED_VACANT, REMOVED, HIDDEN }
    public enum PriceData { SP_AVAILABLE, SP_TRADED, EX_BEST_OFFERS, EX_ALL_OFFERS, EX_TRADED }
    public enum MatchProjection { NO_ROLLUP, ROLLED_UP_BY_PRICE, ROLLED_UP_BY_AVG_PRICE }
    public enum OrderProjection { ALL, EXECUTABLE, EXECUTION_COMPLETE }
    /// <summary>MATCHED and FAILED are the states the providers give an order after a replace.</summary>
    public enum OrderStatus { PENDING, EXECUTION_COMPLETE, EXECUTABLE, EXPIRED, MATCHED, FAILED }
    public enum OrderType { LIMIT, LIMIT_ON_CLOSE, MARKET_ON_CLOSE }
    public enum Side { BACK, LAY }
    public enum PersistenceType { LAPSE, PERSIST, MARKET_ON_CLOSE }
    public enum BetStatus { SETTLED, VOIDED, LAPSED, CANCELLED }
    public enum IncludeItem { ALL, DEPOSITS_WITHDRAWALS, EXCHANGE, POKER_ROOM }
    public enum ExecutionReportStatus { SUCCESS, FAILURE, PROCESSED_WITH_ERRORS, TIMEOUT }
    public enum ExecutionReportErrorCode { ERROR_IN_MATCHER, PROCESSED_WITH_ERRORS, BET_ACTION_ERROR, INVALID_ACCOUNT_STATE, INVALID_WALLET_STATUS, INSUFFICIENT_FUNDS, LOSS_LIMIT_EXCEEDED, MARKET_SUSPENDED, MARKET_NOT_OPEN_FOR_BETTING, DUPLICATE_TRANSACTION, INVALID_ORDER, INVALID_MARKET_ID, PERMISSION_DENIED, DUPLICATE_BETIDS, NO_ACTION_REQUIRED, SERVICE_UNAVAILABLE, REJECTED_BY_REGULATOR, NO_CHASING, REGULATOR_IS_NOT_AVAILABLE, TOO_MANY_INSTRUCTIONS, INVALID_MARKET_VERSION }
    public enum InstructionReportStatus { SUCCESS, FAILURE, TIMEOUT }
    /// <summary>OK (no errorCode in the reply) is the default.</summary>
    public enum InstructionReportErrorCode { OK, INVALID_BET_SIZE, INVALID_RUNNER, BET_TAKEN_OR_LAPSED, BET_IN_PROGRESS, RUNNER_REMOVED, MARKET_NOT_OPEN_FOR_BETTING, LOSS_LIMIT_EXCEEDED, MARKET_NOT_OPEN_FOR_BSP_BETTING, INVALID_PRICE_EDIT, INVALID_ODDS, INSUFFICIENT_FUNDS, INVALID_PERSISTENCE_TYPE, ERROR_IN_MATCHER, INVALID_BACK_LAY_COMBINATION, ERROR_IN_ORDER, INVALID_BID_TYPE, INVALID_BET_ID, CANCELLED_NOT_PLACED, RELATED_ACTION_FAILED, NO_ACTION_REQUIRED }
    public enum OrderPriceByEnum { Ascending, Descending }
    public enum ScoreStatusEnum { NOT_STARTED, IN_PLAY, FINISHED }

    public class TimeRange
    {
        public TimeRange() { }
        public TimeRange(DateTime? from, DateTime? to) { From = from; To = to; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }

    public class MarketFilter
    {
        public string TextQuery { get; set; }
        public ISet<string> EventTypeIds { get; set; }
        public ISet<string> EventIds { get; set; }
        public ISet<string> CompetitionIds { get; set; }
        public ISet<string> MarketIds { get; set; }
        /// <summary>
        /// Betfair's MarketFilter has no marketCardIds, orderByTime or sortPriceAscending fields.
        /// When these are set, this stub still writes them under those camelCase names, and it
        /// writes SortPriceAscending as the text Ascending or Descending.
        /// </summary>
        public ISet<string> MarketCardIds { get; set; }
        public ISet<string> MarketCountries { get; set; }
        public ISet<string> MarketTypeCodes { get; set; }
        public ISet<string> MarketBettingTypes { get; set; }
        public TimeRange MarketStartTime { get; set; }
        public bool? InPlayOnly { get; set; }
        public bool? TurnInPlayEnabled { get; set; }
        public ISet<OrderStatus> WithOrders { get; set; }
        public bool? OrderByTime { get; set; }
        public OrderPriceByEnum? SortPriceAscending { get; set; }
        /// <summary>
        /// Locale is never written into a request. Only the locale argument of the list methods
        /// reaches Betfair, so a locale set on the filter alone is not sent.
        /// </summary>
        [JsonIgnore] public string Locale { get; set; }
    }

    public class EventType
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [JsonIgnore] public int id => int.Parse(Id);
        [JsonIgnore] public string name => Name;
    }

    public class EventTypeResult
    {
        public EventType EventType { get; set; }
        public int MarketCount { get; set; }
        [JsonIgnore] public EventType eventType => EventType;
    }

    public class Event
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public string Timezone { get; set; }
        public string Venue { get; set; }
        public DateTime? OpenDate { get; set; }
        [JsonIgnore] public string id => Id;
        [JsonIgnore] public string name => Name;
        [JsonIgnore] public string countryCode => CountryCode;
        [JsonIgnore] public string venue => Venue;
        [JsonIgnore] public DateTime openDate => OpenDate.GetValueOrDefault();
    }

    public class EventResult
    {
        public Event Event { get; set; }
        public int MarketCount { get; set; }
        /// <summary>The event's score, as listEventResults gives it.</summary>
        public string Score { get; set; }
        /// <summary>
        /// Betfair's EventResult holds only event and marketCount. For replies that carry no score,
        /// Score and score stay null.
        /// </summary>
        [JsonIgnore] public string score => Score;
        [JsonIgnore] public Event @event => Event;
    }

    public class Competition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [JsonIgnore] public string id => Id;
        [JsonIgnore] public string name => Name;
    }

    public class CompetitionResult
    {
        public Competition Competition { get; set; }
        public int MarketCount { get; set; }
        public string CompetitionRegion { get; set; }
        [JsonIgnore] public string Region => CompetitionRegion;
        [JsonIgnore] public Competition competition => Competition;
        [JsonIgnore] public int marketCount => MarketCount;
        [JsonIgnore] public string competitionRegion => CompetitionRegion;
    }

    public class MarketTypeResult
    {
        public string MarketType { get; set; }
        public int MarketCount { get; set; }
        [JsonIgnore] public string marketType => MarketType;
        [JsonIgnore] public int marketCount => MarketCount;
    }

    public class PriceLadderDescription { public string type { get; set; } }

    public class MarketDescription
    {
        public bool PersistenceEnabled { get; set; }
        public bool BspMarket { get; set; }
        public DateTime MarketTime { get; set; }
        public MarketBettingType BettingType { get; set; }
        [JsonProperty("turnInPlayEnabled")] public bool IsTurnInPlayEnabled { get; set; }
        public string MarketType { get; set; }
        public int NumberOfWinners { get; set; }
        public double? EachWayDivisor { get; set; }
        public PriceLadderDescription PriceLadderDescription { get; set; }
        [JsonIgnore] public bool bspMarket => BspMarket;
        [JsonIgnore] public DateTime marketTime => MarketTime;
        [JsonIgnore] public int numberOfWinners => NumberOfWinners;
        [JsonIgnore] public double? eachWayDivisor => EachWayDivisor;
    }

    public class AvailablePricesRange
    {
        public double? price { get; set; }
        public double? size { get; set; }
    }

    public class RunnerPricesRange
    {
        public List<AvailablePricesRange> availableToBack { get; set; }
        public List<AvailablePricesRange> availableToLay { get; set; }
    }

    public class RunnerDescription
    {
        public long SelectionId { get; set; }
        public string RunnerName { get; set; }
        public decimal? Handicap { get; set; }
        public int SortPriority { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        /// <summary>
        /// Betfair's catalogue runner entries carry selectionId, runnerName, handicap, sortPriority
        /// and metadata. Status, IsActiveRunner, runnerNumber and ex are not among them, so when
        /// read from Betfair they keep their defaults: null, false, null and null.
        /// </summary>
        public string Status { get; set; }
        public bool IsActiveRunner { get; set; }
        public string runnerNumber { get; set; }
        public RunnerPricesRange ex { get; set; }
        [JsonIgnore] public long selectionId => SelectionId;
        [JsonIgnore] public string runnerName => RunnerName;
        [JsonIgnore] public int sortPriority => SortPriority;
        [JsonIgnore] public string status => Status;
        [JsonIgnore] public bool isActiveRunner => IsActiveRunner;
    }

    public class MarketCatalogue
    {
        public string MarketId { get; set; }
        public string MarketName { get; set; }
        public DateTime MarketStartTime { get; set; }
        public MarketDescription Description { get; set; }
        public decimal TotalMatched { get; set; }
        public List<RunnerDescription> Runners { get; set; }
        public EventType EventType { get; set; }
        public Competition Competition { get; set; }
        public Event Event { get; set; }
        [JsonIgnore] public string marketId => MarketId;
        [JsonIgnore] public string marketName => MarketName;
        [JsonIgnore] public MarketDescription description => Description;
        [JsonIgnore] public double? totalMatched => (double)TotalMatched;
        [JsonIgnore] public List<RunnerDescription> runners => Runners;
        [JsonIgnore] public EventType eventType => EventType;
        [JsonIgnore] public Competition competition => Competition;
        [JsonIgnore] public Event @event => Event;
        [JsonIgnore] public PriceLadderDescription priceLadderDescription => Description?.PriceLadderDescription;
    }

    public class PriceSize
    {
        public decimal Price { get; set; }
        public decimal Size { get; set; }
    }

    public class StartingPrices
    {
        public double? NearPrice { get; set; }
        public double? FarPrice { get; set; }
        public List<PriceSize> BackStakeTaken { get; set; }
        public List<PriceSize> LayLiabilityTaken { get; set; }
        public double? ActualSP { get; set; }
    }

    public class ExchangePrices
    {
        public List<PriceSize> AvailableToBack { get; set; }
        public List<PriceSize> AvailableToLay { get; set; }
        public List<PriceSize> TradedVolume { get; set; }
    }

    public class Runner
    {
        /// <summary>
        /// Betfair's Runner also carries fields such as removalDate, orders and matches. This stub
        /// has no members for them, so they are dropped when a market book is read.
        /// </summary>
        public long SelectionId { get; set; }
        public double? Handicap { get; set; }
        public RunnerStatus Status { get; set; }
        public double? AdjustmentFactor { get; set; }
        public double? LastPriceTraded { get; set; }
        public double TotalMatched { get; set; }
        [JsonProperty("sp")] public StartingPrices StartingPrices { get; set; }
        [JsonProperty("ex")] public ExchangePrices ExchangePrices { get; set; }
    }

    public class MarketBook
    {
        /// <summary>
        /// Betfair's MarketBook also returns fields such as version, lastMatchTime, complete and
        /// totalAvailable. Only the members below are kept on reading.
        /// </summary>
        public string MarketId { get; set; }
        public bool IsMarketDataDelayed { get; set; }
        public MarketStatus Status { get; set; }
        public int BetDelay { get; set; }
        [JsonProperty("inplay")] public bool IsInplay { get; set; }
        public int NumberOfWinners { get; set; }
        public int NumberOfActiveRunners { get; set; }
        public double TotalMatched { get; set; }
        public List<Runner> Runners { get; set; }
    }

    public class ExBestOffersOverrides { public int BestPricesDepth { get; set; } }

    public class PriceProjection
    {
        public ISet<PriceData> PriceData { get; set; }
        public ExBestOffersOverrides ExBestOffersOverrides { get; set; }
    }

    public class CurrentOrderSummary
    {
        /// <summary>
        /// Betfair's CurrentOrderSummary also has sizeLapsed, sizeCancelled and sizeVoided. This
        /// stub has no members for them, so those amounts are dropped on reading.
        /// </summary>
        public string BetId { get; set; }
        public string MarketId { get; set; }
        public long SelectionId { get; set; }
        public decimal Handicap { get; set; }
        public PriceSize PriceSize { get; set; }
        public Side Side { get; set; }
        public OrderStatus Status { get; set; }
        public PersistenceType PersistenceType { get; set; }
        public OrderType OrderType { get; set; }
        public DateTime PlacedDate { get; set; }
        public DateTime MatchedDate { get; set; }
        public decimal AveragePriceMatched { get; set; }
        public decimal SizeMatched { get; set; }
        public decimal SizeRemaining { get; set; }
    }

    /// <summary>Enumerates its CurrentOrders; JSON still reads it as an object.</summary>
    [JsonObject]
    public class CurrentOrderSummaryReport : IEnumerable<CurrentOrderSummary>
    {
        public List<CurrentOrderSummary> CurrentOrders { get; set; } = new List<CurrentOrderSummary>();
        public bool MoreAvailable { get; set; }
        public IEnumerator<CurrentOrderSummary> GetEnumerator() => CurrentOrders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ItemDescription
    {
        public string EventTypeDesc { get; set; }
        public string EventDesc { get; set; }
        public string MarketDesc { get; set; }
        public DateTime MarketStartTime { get; set; }
        public string RunnerDesc { get; set; }
        public int NumberOfWinners { get; set; }
    }

    public class ClearedOrderSummary
    {
        /// <summary>
        /// Betfair's ClearedOrderSummary also has fields such as lastMatchedDate and betOutcome.
        /// With no members here, they are dropped on reading.
        /// </summary>
        public string EventTypeId { get; set; }
        public string EventId { get; set; }
        public string MarketId { get; set; }
        public long SelectionId { get; set; }
        public decimal Handicap { get; set; }
        public string BetId { get; set; }
        public DateTime PlacedDate { get; set; }
        public PersistenceType PersistenceType { get; set; }
        public OrderType OrderType { get; set; }
        public Side Side { get; set; }
        public ItemDescription ItemDescription { get; set; }
        public decimal PriceRequested { get; set; }
        public DateTime SettledDate { get; set; }
        public int BetCount { get; set; }
        public decimal Commission { get; set; }
        public decimal PriceMatched { get; set; }
        public decimal SizeSettled { get; set; }
        public decimal Profit { get; set; }
        public decimal SizeCancelled { get; set; }
    }

    /// <summary>Enumerates its ClearedOrders; JSON still reads it as an object.</summary>
    [JsonObject]
    public class ClearedOrderSummaryReport : IEnumerable<ClearedOrderSummary>
    {
        public List<ClearedOrderSummary> ClearedOrders { get; set; } = new List<ClearedOrderSummary>();
        public bool MoreAvailable { get; set; }
        public IEnumerator<ClearedOrderSummary> GetEnumerator() => ClearedOrders.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RunnerProfitAndLoss
    {
        public long SelectionId { get; set; }
        public decimal IfWin { get; set; }
        public decimal IfLose { get; set; }
    }

    public class MarketProfitAndLoss
    {
        public string MarketId { get; set; }
        public List<RunnerProfitAndLoss> ProfitAndLosses { get; set; }
    }

    public class LimitOrder
    {
        public double Size { get; set; }
        public double Price { get; set; }
        public PersistenceType PersistenceType { get; set; }
    }

    public class LimitOnCloseOrder
    {
        public double Liability { get; set; }
        public double Price { get; set; }
    }

    public class PlaceInstruction
    {
        /// <summary>
        /// Betfair's PlaceInstruction also has a marketOnCloseOrder part, which this stub has no
        /// member for. Only a limit or limit-on-close order can be written from here, whatever
        /// OrderType says.
        /// </summary>
        public OrderType OrderType { get; set; }
        public long SelectionId { get; set; }
        public double? Handicap { get; set; }
        public Side Side { get; set; }
        public LimitOrder LimitOrder { get; set; }
        public LimitOnCloseOrder LimitOnCloseOrder { get; set; }
    }

    public class CancelInstruction
    {
        public CancelInstruction() { }
        public CancelInstruction(string betId, double? sizeReduction = null) { BetId = betId; SizeReduction = sizeReduction; }
        public string BetId { get; set; }
        public double? SizeReduction { get; set; }
    }

    public class ReplaceInstruction
    {
        public string BetId { get; set; }
        public double NewPrice { get; set; }
    }

    public class UpdateInstruction
    {
        public string BetId { get; set; }
        public PersistenceType NewPersistenceType { get; set; }
    }

    public class InstructionReport<TInstruction>
    {
        public InstructionReportStatus Status { get; set; }
        public InstructionReportErrorCode ErrorCode { get; set; }
        public TInstruction Instruction { get; set; }
        public string BetId { get; set; }
        public DateTime? PlacedDate { get; set; }
        public DateTime? CancelledDate { get; set; }
        public double? AveragePriceMatched { get; set; }
        public double? SizeMatched { get; set; }
        public double? SizeCancelled { get; set; }
        public double? SizeRemaining { get; set; }
    }

    public class PlaceInstructionReport : InstructionReport<PlaceInstruction> { }
    public class CancelInstructionReport : InstructionReport<CancelInstruction> { }
    public class UpdateInstructionReport : InstructionReport<UpdateInstruction> { }

    public class ReplaceInstructionReport : InstructionReport<ReplaceInstruction>
    {
        public CancelInstructionReport CancelInstructionReport { get; set; }
        public PlaceInstructionReport PlaceInstructionReport { get; set; }
    }

    public class ExecutionReport<TReport>
    {
        public string CustomerRef { get; set; }
        public ExecutionReportStatus Status { get; set; }
        public ExecutionReportErrorCode? ErrorCode { get; set; }
        public string MarketId { get; set; }
        public List<TReport> InstructionReports { get; set; } = new List<TReport>();
    }

    public class PlaceExecutionReport : ExecutionReport<PlaceInstructionReport> { }
    public class CancelExecutionReport : ExecutionReport<CancelInstructionReport> { }
    public class ReplaceExecutionReport : ExecutionReport<ReplaceInstructionReport> { }
    public class UpdateExecutionReport : ExecutionReport<UpdateInstructionReport> { }

    public class AccountFundsResponse
    {
        public decimal AvailableToBetBalance { get; set; }
        public decimal Exposure { get; set; }
        public decimal RetainedCommission { get; set; }
        public decimal ExposureLimit { get; set; }
        public decimal DiscountRate { get; set; }
        public int PointsBalance { get; set; }
    }

    public class AccountDetailsResponse
    {
        public string CurrencyCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LocaleCode { get; set; }
        public string Region { get; set; }
        public string Timezone { get; set; }
        public double DiscountRate { get; set; }
        public int PointsBalance { get; set; }
        public string CountryCode { get; set; }
        [JsonIgnore] public string currencyCode => CurrencyCode;
        [JsonIgnore] public double discountRate => DiscountRate;
        [JsonIgnore] public int pointsBalance => PointsBalance;
    }

    public class StatementLegacyData
    {
        public string MarketName { get; set; }
        public string FullMarketName { get; set; }
        public DateTime PlacedDate { get; set; }
    }

    public class StatementItem
    {
        public string RefId { get; set; }
        public DateTime ItemDate { get; set; }
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public StatementLegacyData LegacyData { get; set; }
    }

    public class AccountStatementReport
    {
        public List<StatementItem> AccountStatement { get; set; }
        public bool MoreAvailable { get; set; }
    }

    /// <summary>Dates it lacks are left out when it is written, so a reader with plain DateTime members keeps their default.</summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class SubscriptionHistory
    {
        public string SubscriptionToken { get; set; }
        public DateTime? ExpiryDateTime { get; set; }
        public DateTime? ExpiredDateTime { get; set; }
        public DateTime? CreatedDateTime { get; set; }
        public DateTime? ActivationDateTime { get; set; }
        public DateTime? CancellationDateTime { get; set; }
        public string SubscriptionStatus { get; set; }
        public string ClientReference { get; set; }
    }

    public class NavigationMenu
    {
        public List<NavigationMenu> Children { get; set; }
        public string Type { get; set; }
        public object Id { get; set; }
        public string Name { get; set; }
        public string CountryCode { get; set; }
        public string Venue { get; set; }
        public string StartTime { get; set; }
        public string MarketStartTime { get; set; }
        public string MarketType { get; set; }
    }

    public class TeamScore { public int? Score { get; set; } }
    public class GetScoreResponse
    {
        public string EventId { get; set; }
        public string MarketId { get; set; }
        public ScoreStatusEnum Status { get; set; }
        public string CurrentPeriod { get; set; }
        public TeamScore HomeScore { get; set; }
        public TeamScore AwayScore { get; set; }
    }
}
