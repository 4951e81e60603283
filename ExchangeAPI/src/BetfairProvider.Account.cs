/*
 * Account, statement and navigation calls for the provider. They go through the account and
 * betting clients and map the replies into ExchangeAPI.Data types. Account details set Locale,
 * which later statement and event requests use unless a filter supplies its own. Statement
 * requests page through the service: account items 100 at a time, cleared bets 1,000 at a time.
 * Market profit-and-loss figures are written onto the runners of the markets passed in. API errors
 * are logged and forwarded to ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using BetFilter = ExchangeAPI.Data.BetFilter;
using BetStatus = Betfair_API_NG.TO.BetStatus;
using CompetitionResult = ExchangeAPI.Data.CompetitionResult;
using Event = ExchangeAPI.Data.Event;
using IncludeItem = Betfair_API_NG.TO.IncludeItem;
using MarketFilter = ExchangeAPI.Data.MarketFilter;
using MarketType = ExchangeAPI.Data.MarketType;
using NavigationMenu = Betfair_API_NG.TO.NavigationMenu;
using Side = Betfair_API_NG.TO.Side;
using StatementItem = ExchangeAPI.Data.StatementItem;
using static System.Monads.MaybeIEnumerable;
using static System.Monads.MaybeObjects;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
        /// <summary>
        /// Picks fewer decimals as the price rises: 25 gives "25", 5.2 gives "5.2" and 2.5 gives
        /// "2.50". The "N" formats use the current culture's separators.
        /// </summary>
        public override string PriceToString(decimal price) =>
            price >= 20 ? price.ToString("N0") :
                price >= 4 ? price.ToString("N1") :
                    price.ToString("N2");

        /// <summary>
        /// On success the reply goes into Funds. An APINGException is logged and passed to
        /// ProcessError with its error code, while any other exception is only logged; both cases
        /// return false.
        /// </summary>
        public override bool GetAccountFunds()
        {
            try
            {
                Funds = _accountClient.getAccountFunds();
            }
            catch (APINGException e)
            {
                LazyAnotarLogger.Value.Error(e, "{0}: {1}", e.ErrorCode, e.ErrorDetails);
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.ErrorCode);
                return false;
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the details and copies their locale into Locale, which later statement and event
        /// calls send.
        /// </summary>
        public bool GetAccountDetails()
        {
            try
            {
                _accountDetails = _accountClient.getAccountDetails();
                Locale = _accountDetails.LocaleCode;
            }
            catch (APINGException e)
            {
                LazyAnotarLogger.Value.Error(e, "{0}: {1}", e.ErrorCode, e.ErrorDetails);
                // For this one error code the vendor client id is fetched into VendorId before the
                // error is reported. The method still returns false.
                if (e.ErrorCode == "INVALID_APP_KEY")
                {
                    VendorId = _accountClient.getVendorClientId();
                }
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.ErrorCode);
                return false;
            }
            catch (Exception ex)
            {
                LazyAnotarLogger.Value.Error(ex, "");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has no return value; it fills IfWin and IfLose on the runners of the markets passed in.
        /// Unlike GetAccountFunds, any exception here is reported to ProcessError, using its
        /// message when there is no API error code.
        /// </summary>
        public override void GetMarketsProfitAndLoss(List<MarketData> markets)
        {
            try
            {
                var skip = 0;
                List<MarketProfitAndLoss> pls = new List<MarketProfitAndLoss>();
                // Asks for 50 market ids per request: 120 markets give requests at skip 0, 50 and
                // 100. An empty list still makes one request with no ids.
                do
                {
                    pls.AddRange(_bettingClient.listMarketProfitAndLoss(markets.Skip(skip).Take(50).Select(m => (string) m.Id).ToList()));
                    skip += 50;
                } while (markets.Count > skip);
                // Every request finishes before any runner is changed, so a failed fetch leaves
                // all markets as they were.
                if (pls.Count == 0)
                {
                    return;
                }
                foreach (var marketProfitAndLoss in pls)
                {
                    var market = markets.Find(m => m.Id == marketProfitAndLoss.MarketId);
                    foreach (var runnerProfitAndLoss in marketProfitAndLoss.ProfitAndLosses)
                    {
                        // Matches runners by SelectionId and hands the runner Find returns to the
                        // Do helper, which sets its win and lose figures.
                        market.Runners.Find(r => r.Id == runnerProfitAndLoss.SelectionId).Do(r => {
                            r.IfWin = runnerProfitAndLoss.IfWin;
                            r.IfLose = runnerProfitAndLoss.IfLose;
                        });
                    }
                }
            }
            catch (APINGException e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.ErrorCode);
            }
            catch (Exception e)
            {
                LazyAnotarLogger.Value.Error(e, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Bet statements come first, then charges and transfers. The account-item call is always
        /// made, even when only Bets is requested. Both parts use the bet filter's From and To.
        /// </summary>
        public override List<StatementReport> GetAccountStatements(StatementFilter filter)
        {
            var ret = new List<StatementReport>();
            if (filter.Items.Contains(StatementItem.Bets))
            {
                ret.AddRange(GetBetStatements(filter.BetFilter));
            }
            ret.AddRange(GetAccountStatements(filter.BetFilter.From, filter.BetFilter.To, filter.Items));
            return ret;
        }

        /// <summary>
        /// Charges need IncludeItem.ALL and keep DEBIT entries. Transfers alone need
        /// DEPOSITS_WITHDRAWALS and keep DEPOSIT and WITHDRAWAL entries. With neither item, no
        /// request is made and an empty list is returned.
        /// </summary>
        private IEnumerable<StatementReport> GetAccountStatements(DateTime? from, DateTime? to, IEnumerable<StatementItem> items)
        {
            var ret = new List<StatementReport>();
            var includeItem = IncludeItem.EXCHANGE;
            List<string> marketNames = new List<string>();
            if (items.Contains(StatementItem.Charges))
            {
                includeItem = IncludeItem.ALL;
                marketNames.Add("DEBIT");
            }
            if (items.Contains(StatementItem.Transfers))
            {
                if (includeItem != IncludeItem.ALL)
                {
                    includeItem = IncludeItem.DEPOSITS_WITHDRAWALS;
                }
                marketNames.Add("DEPOSIT");
                marketNames.Add("WITHDRAWAL");
            }
            if (includeItem != IncludeItem.EXCHANGE)
            {
                var index = 0;
                AccountStatementReport accountStatements;
                do
                {
                    accountStatements = _accountClient.getAccountStatements(new TimeRange(from, to), includeItem, index, 100, Locale);
                    // Entries are kept only when their market name is in marketNames. The extra
                    // local-time date check applies only when Transfers was requested without
                    // Charges. SettledDate takes the placed date, as the entry has no separate
                    // settle time.
                    ret.AddRange(
                        accountStatements.AccountStatement.With(j => j.Where(x => marketNames.Contains(x.LegacyData.MarketName) &&
                        (includeItem == IncludeItem.DEPOSITS_WITHDRAWALS
                            ? (!from.HasValue || x.LegacyData.PlacedDate.ToLocalTime() >= from) && (!to.HasValue || x.LegacyData.PlacedDate.ToLocalTime() <= to)
                            : true)).Select(g =>
                            new StatementReport
                            {
                                MarketName = g.LegacyData.MarketName,
                                Event = new Event(0, g.LegacyData.FullMarketName),
                                PlacedDate = g.LegacyData.PlacedDate.ToLocalTime(),
                                SettledDate = g.LegacyData.PlacedDate.ToLocalTime(),
                                Profit = g.Amount,
                                Balance = g.Balance
                            }).ToList()));
                    // Pages of 100 are requested until the service reports no more available.
                    index += 100;
                } while (accountStatements.MoreAvailable);
            }
            return ret;
        }

        /// <summary>
        /// Same paging as the private overload, but for exchange entries only, and every entry is
        /// kept with no name or date filter.
        /// </summary>
        public IEnumerable<StatementReport> GetAccountExchangeStatements(DateTime? from, DateTime? to)
        {
            var ret = new List<StatementReport>();
            var index = 0;
            AccountStatementReport accountStatements;
            do
            {
                accountStatements = _accountClient.getAccountStatements(new TimeRange(from, to), IncludeItem.EXCHANGE, index, 100, Locale);
                ret.AddRange(
                                accountStatements.AccountStatement.Select(g =>
                                        new StatementReport
                                        {
                                            MarketName = g.LegacyData.MarketName,
                                            Event = new Event(0, g.LegacyData.FullMarketName),
                                            PlacedDate = g.LegacyData.PlacedDate.ToLocalTime(),
                                            SettledDate = g.LegacyData.PlacedDate.ToLocalTime(),
                                            Profit = g.Amount,
                                            Balance = g.Balance
                                        }).ToList());
                index += 100;
            } while (accountStatements.MoreAvailable);

            return ret;
        }

        /// <summary>
        /// Pages on two levels. Bet ids are sent 1,000 at a time (skip), and each batch's results
        /// are read in pages of 1,000 (index).
        /// </summary>
        private IEnumerable<StatementReport> GetBetStatements(BetFilter bf)
        {
            var ret = new List<StatementReport>();
            var index = 0;
            ClearedOrderSummaryReport orders = null;
            var skip = 0;
            do
            {
                orders = _bettingClient.listClearedOrders(
                    BetStatus.SETTLED,
                    bf.EventTypeIds?.With(ids => new HashSet<string>(ids.Cast<string>())),
                    bf.EventIds?.With(ids => new HashSet<string>(ids.Cast<string>())),
                    bf.MarketIds?.With(ids => new HashSet<string>(ids.Cast<string>())),
                    null,
                    bf.BetIds?.Skip(skip).Take(1000),
                    bf.Side?.ToSide(),
                    new TimeRange(bf.From, bf.To),
                    bf.GroupBy,
                    true,
                    "en", index);
                ret.AddRange(orders.ClearedOrders.Select(x => x.ToStatement()));
                // While more results remain for the current batch, only index moves. The continue
                // goes to the loop condition, which is true here.
                if (orders.MoreAvailable)
                {
                    index += 1000;
                    continue;
                }
                // Moves to the next id batch and restarts its paging. With 2,500 ids, batches
                // start at 0, 1,000 and 2,000, and the loop ends when skip reaches 3,000.
                skip += 1000;
                index = 0;
            } while (orders.MoreAvailable || bf.BetIds?.Count() > skip);
            return ret;
        }

        public override List<Event> GetEvents(MarketFilter marketFilter  = null, bool withMarkets = false)
        {
            // The filter's locale wins over Locale. A missing OpenDate gives the default DateTime.
            return _bettingClient.listEvents(GetBetfairMarketFilter(marketFilter), marketFilter?.Locale ?? Locale)
                .Select(e => new Event(e.Event.Id, e.Event.Name, e.Event.CountryCode)
                {
                    StartTime = e.Event.OpenDate.GetValueOrDefault(),
                    Venue = e.Event.Venue
                }).ToList();
        }

        public override IEnumerable<Event> GetNavigationTree(IEnumerable<object> eventFilter = null)
        {
            // The whole menu is fetched at call time, but the filtering and the building of Event
            // objects are deferred. Each enumeration of the result rebuilds the events. A null
            // eventFilter keeps every top-level node.
            return this._bettingClient.getNavigationMenu().Children
                .Where(c => eventFilter == null || eventFilter.Contains(c.Id))
                .Select(@event => CreateEvent(@event));
        }
        /// <summary>
        /// Walks the menu recursively, turning each node's children into nested events or markets.
        /// </summary>
        private Event CreateEvent(NavigationMenu @event, bool withMarkets = true)
        {
            var newEvent = new Event(@event.Id, @event.Name, @event.CountryCode);
            @event.Children.Do(c => AddChild(newEvent, c, withMarkets));
            return newEvent;
        }

        /// <summary>
        /// MARKET nodes are added only when withMarkets is set. Their start time is carried on a
        /// placeholder Event with id 0 and an empty name.
        /// </summary>
        private void AddChild(Event newEvent, NavigationMenu child, bool withMarkets)
        {
            switch (child.Type)
            {
                case "MARKET":
                    if (withMarkets)
                    {
                        newEvent.Markets.Add(new MarketData(child.Id, this)
                        {
                            Name = child.Name,
                            Event = new Event(0, "")
                                {StartTime = DateTime.Parse(child.MarketStartTime).ToLocalTime()},
                            Type = child.MarketType
                        });
                    }
                    break;
                case "RACE":
                    var e = CreateEvent(child, withMarkets);
                    e.Venue = child.Venue;
                    e.StartTime = DateTime.Parse(child.StartTime).ToLocalTime();
                    // A race goes under the parent's first child event, not the parent itself. So
                    // that child event must already have been added when the race node is reached.
                    newEvent.Events[0].Events.Add(e);
                    break;
                default:
                    // Any other node type becomes a nested event.
                    newEvent.Events.Add(CreateEvent(child, withMarkets));
                    break;
            }
        }

        /// <summary>
        /// Uses the provider's own Commission rate.
        /// </summary>
        public decimal PremiumCharge(decimal profitLoss)
        {
            return PremiumCharges(profitLoss, Commission);
        }
        
        public static decimal PremiumCharges(decimal profitLoss, decimal commission)
        {
            // A positive profit is charged at commission/200: 100 at commission 5 gives 2.5. Zero
            // or a loss is multiplied by -0.015, so -100 gives 1.5 and zero gives 0. Math.Round's
            // default rounding to even applies at 3 decimals.
            return Math.Round((profitLoss) * (profitLoss > 0 ? (commission/200M) : -0.0150M), 3);
        }
    }
}
