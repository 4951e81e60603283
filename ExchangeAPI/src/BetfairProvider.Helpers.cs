using Betfair_API_NG;
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BetFilter = ExchangeAPI.Data.BetFilter;
using Order = ExchangeAPI.Data.Order;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
        // Values the market and order calls (BetfairProvider.MarketsAndOrders.cs) compare with or give back.
        private const string BaseballEvent = "Baseball";
        private const string CRActiveStatus = "ACTIVE";
        private const string CREmptyStatus = null;
        private const string InvalidIDPlaceHolder = "0";

        /// <summary>The betting client, by the name the market and order calls use for it.</summary>
        private JsonRpcClient JsonRpcClient => _bettingClient;

        public Wallet AccountData { get; private set; }
        public string WalletName { get; set; } = "UK";
        public string YPBetRef { get; set; }
        public Settings Settings { get; set; } = new Settings();
        public List<Order> MarketOrders { get; private set; }
        public bool Complete { get; private set; }
        public int RestUsage { get; set; }
        public int TotalUsage { get; set; }
        public MethodStats RLimit { get; private set; }
        public MethodStats TLimit { get; private set; }

        public override void SetSessionToken(string sessionToken)
        {
            LoginBySession(sessionToken, ApplicationKey);
        }

        /// <summary>
        /// Brings the markets of a group level with each other: their prices and this account's
        /// profit and loss on them, in one batch each, with the parent group among them when given.
        /// </summary>
        public override void GetGroupsCommonValues(IEnumerable<MarketData> res, MarketData parentGroup)
        {
            var markets = res.ToList();
            if (parentGroup != null && !markets.Contains(parentGroup))
                markets.Add(parentGroup);
            if (!markets.Any())
                return;
            GetMarketsPrices(markets);
            GetMarketsProfitAndLoss(markets);
        }

        /// <summary>Reports an error through the provider's handler.</summary>
        protected new void ProcessError(ExchangeErrorEnum errorCode, string errorMessage = null)
        {
            base.ProcessError(errorCode, errorMessage);
        }

        /// <summary>
        /// Runs a call; an API error goes to the handler, and when the handler takes it the call
        /// gives default instead of throwing.
        /// </summary>
        private static T ProcessError<T>(Func<ExchangeErrorEnum, dynamic, bool> handler, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (APINGException e) when (handler(ExchangeErrorEnum.OTHER_ERROR, e))
            {
                LazyAnotarLogger.Value.Error(e, "{0}: {1}", e.ErrorCode, e.ErrorDetails);
                return default;
            }
        }

        /// <summary>Runs an exchange call for the given orders and logs how long it took.</summary>
        private (T Value, TimeSpan Elapsed) TimeProcess<T>(object orders, Func<T> process)
        {
            var watch = Stopwatch.StartNew();
            var value = process();
            LazyAnotarLogger.Value.Debug("{@Orders} took {Elapsed} ms", orders, watch.ElapsedMilliseconds);
            return (value, watch.Elapsed);
        }

        /// <summary>Decimal places of a price on Betfair's ladder: two below 4, one below 20, none from 20.</summary>
        private static int GetBetFairDecimalNumber(double price) => price >= 20 ? 0 : price >= 4 ? 1 : 2;

        private static int GetBetFairDecimalNumber(decimal price) => GetBetFairDecimalNumber((double)price);

        /// <summary>A reply the error handler let through as null is logged.</summary>
        private static void ValidateResponseError(object response)
        {
            if (response == null)
                LazyAnotarLogger.Value.Warning("No response from the exchange");
        }

        /// <summary>Whether the account is held outside Great Britain.</summary>
        private bool IsForeign() => _accountDetails?.Region != null && _accountDetails.Region != "GBR";

        private Settings GetSettings() => Settings;

        /// <summary>True when any cancel took money off the exchange.</summary>
        private static bool TestIfChangedCancel(IEnumerable<CancelInstructionReport> reports) =>
            reports.Any(r => r.Status == InstructionReportStatus.SUCCESS && r.SizeCancelled > 0);

        /// <summary>Loads the account's current bets on a market into AccountData.</summary>
        private void GetBets(object marketId, bool refresh)
        {
            if (AccountData == null)
                GetDeveloperTools();
            if (AccountData != null && (refresh || AccountData.BetsOnMarket == null))
                AccountData.BetsOnMarket = GetCurrentBets(new BetFilter(marketId));
        }

        private Order ToOrder(CurrentOrderSummary o) => new Order(o.SelectionId, o.Side, o.PriceSize?.Price, o.PriceSize?.Size, o.PersistenceType)
        {
            Id = o.BetId,
            MarketId = o.MarketId,
            Handicap = o.Handicap,
            AveragePriceMatched = o.AveragePriceMatched,
            SizeMatched = o.SizeMatched,
            SizeRemaining = o.SizeRemaining,
            PlacedDate = o.PlacedDate.ToLocalTime(),
            MatchedDate = o.MatchedDate.ToLocalTime(),
            IsPlaced = true,
            IsSuccess = true
        };

        /// <summary>A limit order at the bet's own price, size and persistence.</summary>
        private static PlaceInstruction ToInstruction(Order b) => new PlaceInstruction
        {
            OrderType = OrderType.LIMIT,
            Side = (Betfair_API_NG.TO.Side)b.Side,
            SelectionId = b.SelectionId,
            Handicap = (double?)b.Handicap,
            LimitOrder = new LimitOrder { PersistenceType = (PersistenceType)b.PersistenceType, Price = (double)b.Price, Size = (double)b.Size }
        };
    }
}
