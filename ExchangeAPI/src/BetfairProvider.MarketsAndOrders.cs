/*
 * Turns the program's exchange-neutral filters and orders into Betfair API-NG JSON-RPC requests
 * and maps the responses back into its own data types. Most read methods copy each non-empty
 * filter set into a Betfair MarketFilter, run the call through ProcessError with a local handler
 * that returns true, and project the response with SelectOrDefault. GetMarketData feeds
 * StreamMarkets and GetMarketVolume; it builds each runner bare, and calls CreateRunnerData only
 * to decide that runner's in-play flag. Order methods send one market's batch through TimeProcess,
 * throw when the response carries an error code, and map the instruction reports back. State
 * written here includes AccountData, MarketOrders, Complete, RLimit and TLimit.
 */
using Betfair_API_NG;
using Betfair_API_NG.TO;
using ExchangeAPI.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MarketFilter = ExchangeAPI.Data.MarketFilter;
using Event = ExchangeAPI.Data.Event;
using Competition = ExchangeAPI.Data.Competition;
using CompetitionResult = ExchangeAPI.Data.CompetitionResult;
using MarketDescription = ExchangeAPI.Data.MarketDescription;
using MarketType = ExchangeAPI.Data.MarketType;
using Order = ExchangeAPI.Data.Order;

namespace ExchangeAPI
{
    public partial class BetfairProvider : ExchangeProvider
    {
        /// <summary>
        /// Reads the account currency with a fresh getAccountDetails call on every get; nothing is
        /// cached, so each read costs one request.
        /// </summary>
        public string BalanceCurrency
        {
            get
            {

                // The local handler returns true for every error kind and payload; ProcessError
                // receives it together with the request delegate, and the same pattern repeats in
                // the methods below.
                bool AccountDetailsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }
                return ProcessError(AccountDetailsFromBetfairRestError,
                    () => JsonRpcClient.getAccountDetails()).SelectOrDefault(r => r.currencyCode);

            }
        }
        /// <summary>
        /// Overwrites AccountData with a new Wallet built from the account details. The rPT field
        /// is 100 divided by the discount rate, so a rate of 4 gives 25. The default commission
        /// divides the points balance by 100.0, which forces floating division, so a balance of 250
        /// gives 2.5. GetSettings calls this before it resets the usage counters.
        /// </summary>
        public override void GetDeveloperTools()
        {
            bool AccountDetailsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }
            AccountData = ProcessError(AccountDetailsFromBetfairRestError,
                () => JsonRpcClient.getAccountDetails()).SelectOrDefault(o => new Wallet(
                    name: WalletName,
                    currencyCode: o.currencyCode,
                    rPT: 100 / o.discountRate,
                    defaultCommission: o.pointsBalance / 100.0)
                );

        }
        /// <summary>
        /// Works in two stages. It lists event types that match the filter, then lists events
        /// separately for each type found, and finally joins the two sets so that each event
        /// carries its type's name. An event only comes back if its type survived the first stage.
        /// Both intermediate lists are built eagerly, but the join is lazy and runs only when the
        /// caller enumerates it.
        /// </summary>
        public override IEnumerable<Event> GetEvents(MarketFilter filter)
        {
            bool EventsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }
            // This is null when the filter gives no category ids or an empty set. In that case the
            // Where below falls back to true through "?? true", and every returned type is kept.
            // With ids {"1","7"}, only types whose id text is "1" or "7" pass, which repeats on
            // the client the EventTypeIds restriction that is also sent to the server.
            ISet<string> eventTypeIds =
                filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount();

            // Each surviving type becomes an Event whose third argument is the type name run
            // through ToId. A null response becomes an empty list, so the per-type loop below then
            // makes no calls.
            var eventTypes = ProcessError(EventsFromBetfairRestError,
                () => JsonRpcClient.listEventTypes(
                    filter: new Betfair_API_NG.TO.MarketFilter()
                    {
                        InPlayOnly = filter.InPlayOnly.NullIfFalse(),
                        MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        TextQuery = filter.TextQuery,
                        Locale = filter.Locale,
                        EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        EventTypeIds = filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount()
                    })
                    ).SelectOrDefault(o => o.
                        Where(s => eventTypeIds.SelectOrDefault(r => r.Contains(s.eventType.id.ToString())) ?? true).
                        Select(r => new Event(r.eventType.id, r.eventType.name, r.eventType.name.ToId())))?.ToList() ?? new List<Event>();
            // Asked once per event type, so each event knows its TypeId for the join below.
            var events = eventTypes.SelectMany(t => ProcessError(EventsFromBetfairRestError,
                () => JsonRpcClient.listEvents(
                    filter: new Betfair_API_NG.TO.MarketFilter()
                    {
                        EventTypeIds = new HashSet<string> { t.Id.ToString() },
                        EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        TextQuery = filter.TextQuery,
                        Locale = filter.Locale,
                        MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        MarketIds = filter.MarketIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        MarketStartTime = filter.StartDate.SelectOrDefault(f => new TimeRange(from: f, to: filter.StopDate)),
                        InPlayOnly = filter.InPlayOnly.NullIfFalse()
                    })
                    ).SelectOrDefault(o => o.Select(s => new Event(s.@event.id, s.@event.name, s.@event.countryCode) { Venue = s.@event.venue, StartTime = s.@event.openDate.ToLocalTime(), TypeId = t.Id }).Where(s => !s.IsInactive)) ?? new List<Event>()).ToList();


            // Join pairs events to types on Id equal to TypeId and writes TypeName into the event
            // object itself before returning that same instance. Enumerating the result twice runs
            // the join twice, but it only sets the same name again.
            return eventTypes.Join(events, l => l.Id, r => r.TypeId, (l, r) =>
            {
                r.TypeName = l.Name;
                return r;
            });
        }

        /// <summary>
        /// Calls listCompetitions directly rather than through ProcessError, so whatever the client
        /// throws reaches the caller. The request carries the in-play, country, betting-type, text,
        /// locale, event and category parts of the filter; competition and market ids are not sent.
        /// </summary>
        public override IEnumerable<Competition> GetCompetitions(MarketFilter filter)
        {
            var competitions = JsonRpcClient.listCompetitions(
           filter: new Betfair_API_NG.TO.MarketFilter()
           {
               InPlayOnly = filter.InPlayOnly.NullIfFalse(),
               MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
               MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),

               Locale = filter.Locale,
               TextQuery = filter.TextQuery,
               EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
               EventTypeIds = filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount()
           }
           );
            // The projection is lazy. Each competition keeps only its id, its name and its market
            // count.
            return competitions.Select(o => new Data.Competition(id: o.competition.id, name: o.competition.name)
            {
                MarketsCount = o.marketCount,
            });
        }
        /// <summary>
        /// Sends the same request as GetCompetitions, but through ProcessError, and maps the
        /// competition region into countryCode. No empty-list fallback is applied here, so whatever
        /// SelectOrDefault yields for a missing response is what the caller gets.
        /// </summary>
        public override IEnumerable<CompetitionResult> GetCompetitionsResults(MarketFilter filter)
        {
            bool CompetitionResultsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }

            return ProcessError(CompetitionResultsFromBetfairRestError,
                () => JsonRpcClient.listCompetitions(
                    filter: new Betfair_API_NG.TO.MarketFilter()
                    {
                        InPlayOnly = filter.InPlayOnly.NullIfFalse(),
                        MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        TextQuery = filter.TextQuery,
                        Locale = filter.Locale,
                        EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                        EventTypeIds = filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount()
                    })
                    ).SelectOrDefault(o => o.Select(s => new CompetitionResult(
                        id: s.competition.id,
                        name: s.competition.name,
                        countryCode: s.competitionRegion,
                        marketCount: s.marketCount)));

        }
        /// <summary>
        /// Both the id and the name of each MarketType are filled from the market type code. Unlike
        /// GetCompetitions, this request also carries competition ids, type codes, market ids and
        /// the start-time range.
        /// </summary>
        public override IEnumerable<MarketType> GetMarketTypes(MarketFilter filter)
        {
            bool MarketsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }

            return ProcessError(MarketsFromBetfairRestError,
                () => JsonRpcClient.listMarketTypes(
                filter: new Betfair_API_NG.TO.MarketFilter()
                {
                    CompetitionIds = filter.CompetitionIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    EventTypeIds = filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    InPlayOnly = filter.InPlayOnly.NullIfFalse(),
                    Locale = filter.Locale,
                    MarketTypeCodes = filter.MarketTypeCodes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    MarketIds = filter.MarketIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                    TextQuery = filter.TextQuery,
                    MarketStartTime = filter.StartDate.SelectOrDefault(f => new TimeRange(from: f, to: filter.StopDate)),
                })
                    ).SelectOrDefault(o => o.Select(s => new MarketType(id: s.marketType, name: s.marketType, marketCount: s.marketCount)));
        }
        /// <summary>
        /// Returns the list of market data for the markets matching the filter, including the event information, whether the market 
        /// is in-play, the current description of the runners and the state of the market.
        /// </summary>
        /// <param name="filter">The filter selecting the markets to obtain data for.</param>
        /// <returns>A market data list with the data for the matching markets.</returns>
        private IEnumerable<MarketData> GetMarketData(MarketFilter filter, bool bSP, bool ignorePriceValidity, EventType eventType)
        {
            // The handler accepts every error. If ProcessError yields nothing, the trailing "??
            // new List<MarketData>()" makes the method return an empty list rather than null.
            bool MarketsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }

            // Lowers a runner description's SortPriority by one, so 1 becomes 0. It is applied
            // only to runners of the tote event type, and it changes the RunnerDescription from
            // the response itself.
            Action<RunnerDescription> decrementSortPriority = (RunnerDescription r) => { r.SortPriority = r.SortPriority - 1; };
            // Fills RunnerNumbers with each runner's runnerNumber, taken in Index order, but only
            // when the MarketData does not already hold a list, so an existing list is never
            // replaced.
            Action<MarketData> addExtraRunnerData = (MarketData b) =>
            {
                if (b.RunnerNumbers == null)
                    b.RunnerNumbers = b.Runners.OrderBy(r => r.Index).Select(r => r.RunnerSummary.runnerNumber).ToList();
            };

            // The catalogue request forwards every filter set, including card ids, the time
            // ordering and the price sort. A null SortPriceAscending sends no ordering; true sends
            // Ascending and false sends Descending. When eventType is the greyhound type, only
            // markets with a price ladder description whose type is not "CLASSIC" pass; for a null
            // or any other eventType, every market passes.
            return ProcessError(MarketsFromBetfairRestError,
              () => JsonRpcClient.listMarketCatalogue(
              filter: new Betfair_API_NG.TO.MarketFilter()
              {
                  MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  InPlayOnly = filter.InPlayOnly.NullIfFalse(),
                  Locale = filter.Locale,
                  MarketIds = filter.MarketIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  TextQuery = filter.TextQuery,
                  CompetitionIds = filter.CompetitionIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  EventTypeIds = filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  MarketCardIds = filter.CardIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  MarketTypeCodes = filter.MarketTypeCodes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                  MarketStartTime = filter.StartDate.SelectOrDefault(f => new TimeRange(from: f, to: filter.StopDate)),
                  OrderByTime = filter.OrderByTime.NullIfFalse(),
                  SortPriceAscending = filter.SortPriceAscending == null ? null : (OrderPriceByEnum?)(filter.SortPriceAscending.Value ? OrderPriceByEnum.Ascending : OrderPriceByEnum.Descending)
              })
                  ).SelectOrDefault(o => o.Where(s => eventType == null || eventType.id != EventType.Greyhounds.id || (s.priceLadderDescription != null && s.priceLadderDescription.type != "CLASSIC")).
                    Select(m =>
                    {
                        // The competition id falls back to the event type id when the market has
                        // no competition. The event id falls back to the competition id when the
                        // market has no event. isInplay is false for the e-sport type and null for
                        // all others. After the build, markets flagged IsInactive are dropped from
                        // the result.
                        var market =
                            new MarketData(
                            description: new MarketDescription(
                                id: m.marketId,
                                name: m.marketName,
                                startDate: m.description.marketTime.ToLocalTime(),
                                isDesignatedBSP: m.description.bspMarket,
                                competitionId: m.competition == null ? m.eventType.id.ToString() : m.competition.id.ToString()),
                            isInplay: m.eventType.id == Betfair.ESportEventTypeId ? false : (bool?)null,
                            eventTypeId: m.eventType.id.ToString(),
                            eventId: m.@event != null ? m.@event.id.ToString() : m.competition.id.ToString(),
                            runners: m.runners.Select(j =>
                            {
                                // The priced runner is used only to set IsInPlay below. A null
                                // eventType passes "" as the name, and "" is not null, so
                                // CreateRunnerData takes its non-baseball branch, and none of its
                                // StartsWith checks can match.
                                var pricedRunner = this.CreateRunnerData(j, m.totalMatched, m.runners,
                                    bSP, ignorePriceValidity, eventType == null ? "" : eventType.name);
                                // The runner that is returned carries no price or volume lists and
                                // always has the OPEN status. Prices are read from
                                // CreateRunnerData but are not copied into this object.
                                var runnerData = new RunnerData(
                                    id: j.selectionId,
                                    name: j.runnerName,
                                    sortPriority: j.sortPriority,
                                    runnerStatus: ((int)Bet.MarketStatus.OPEN).ToString(),
                                    layPrices: null,
                                    backPrices: null,
                                    layVolumes: null,
                                    backVolumes: null,
                                    runnerSummary: j);
                                // This changes the RunnerSummary, which is the same
                                // RunnerDescription that was passed in as j. Runners are then
                                // ordered by SortPriority.
                                if (m.eventType.id == Betfair.ToteEventTypeId)
                                    decrementSortPriority(runnerData.RunnerSummary);
                                // True for every e-sport runner. For other runners it is true only
                                // when the priced runner exists and has at least one back or lay
                                // price; a null priced runner counts as false.
                                runnerData.IsInPlay = m.eventType.id == Betfair.ESportEventTypeId ||
                                    (pricedRunner?.LayPrices?.Any() ?? false) || (pricedRunner?.BackPrices?.Any() ?? false);
                                return runnerData;
                            }
                            ).OrderBy(r => r.SortPriority).ToList(),
                            totalMatched: null,
                            bspReconciled: null,
                            complete: true,
                            crossMatching: null,
                            inplay: null,
                            isMarketDataDelayed: null,
                            lastMatchTime: null,
                            numberOfActiveRunners: m.runners.Count(r => r.IsActiveRunner),
                            numberOfRunners: m.runners.Count,
                            numberOfWinners: m.description.numberOfWinners,
                            runnersVoidable: null,
                            status: null,
                            totalAvailable: null,
                            version: null);
                        // The each-way divisor is copied only for greyhound racing.
                        if (m.eventType.id == EventType.Greyhounds.id)
                            market.EachWayDivisor = m.description.eachWayDivisor;
                        // The delegate is assigned above, so this call always runs. It only fills
                        // RunnerNumbers when that list is still null.
                        if (addExtraRunnerData != null) addExtraRunnerData(market);
                        return market;
                    }
                    ).Where(m => !m.IsInactive)
                    )?.ToList() ?? new List<MarketData>();
        }

        /// <summary>
        /// Builds a RunnerData holding prices for one runner, or returns null when no price list
        /// ends up with an entry. Events that are not baseball use thread-local list holders and
        /// may switch to the synthetic pricing path. Baseball uses lists that are created lazily
        /// through closures, and it checks runner.status against CRActiveStatus instead of
        /// isActiveRunner.
        /// </summary>
        private RunnerData CreateRunnerData(RunnerDescription runner, double? totalMatched, List<RunnerDescription> runners,
            bool bSP = false, bool ignorePriceValidity = false, string eventType = null)
        {
            if (eventType != BaseballEvent)
            {

                // Counts over every runner in the market, not just this one, so a single runner
                // with the empty status rules out the synthetic path for the whole market.
                int emptyStatusCount = runners.Count(y => y.Status == CREmptyStatus);

                // The synthetic path needs all of these: no runner with the empty status,
                // totalMatched exactly 0, and a type name starting with "Crick", "USA" or
                // "Soccer". A null totalMatched fails "== 0", so it goes to the normal path. For
                // example, a "Soccer ..." market with 0 matched and no empty-status runners is
                // priced synthetically.
                if (emptyStatusCount == 0 && totalMatched == 0 && eventType != null && (eventType.StartsWith("Crick") || eventType.StartsWith("USA") || eventType.StartsWith("Soccer")))
                {
                    return CreateSyntheticRunnerData(runner,  runners);
                }
                else
                {

                    // Each call creates its own four holders, each with a factory that makes a new
                    // empty list, so no price list is shared between runners or between calls.
                    var xd = new ThreadLocal<List<double?>>(() => new List<double?>());
                    var xd1 = new ThreadLocal<List<double?>>(() => new List<double?>());
                    var xd2 = new ThreadLocal<List<double?>>(() => new List<double?>());
                    var xd3 = new ThreadLocal<List<double?>>(() => new List<double?>());
                    var ebspDataNew = new ExBestOffersOverestimatedNew(xd, xd1, xd2, xd3);

                    // Only in bSP mode, and only when exchange data exists, are the back prices,
                    // lay prices, back sizes and lay sizes copied, each into two lists. A missing
                    // side is skipped and leaves its lists untouched.
                    if (bSP && runner.ex != null)
                    {
                        if (runner.ex.availableToBack != null)
                        {
                            // Reading Value creates the list on this thread, so each check holds
                            // and the prices land, as in the baseball path below.
                            if (ebspDataNew.AvailableToBack.Value != null)
                                ebspDataNew.AvailableToBack.Value.AddRange(runner.ex.availableToBack?.Select(p => p.price));
                            if (ebspDataNew.AvailPrices.Value != null) 
                                ebspDataNew.AvailPrices.Value.AddRange(runner.ex.availableToBack?.Select(p => p.price));
                        }
                        if (runner.ex.availableToLay != null)
                        {
                            if (ebspDataNew.AvailableToLay.Value != null)
                                ebspDataNew.AvailableToLay.Value.AddRange(runner.ex.availableToLay?.Select(p => p.price));
                            if (ebspDataNew.OfferPrices.Value != null)
                                ebspDataNew.OfferPrices.Value.AddRange(runner.ex.availableToLay?.Select(p => p.price));
                        }
                        if (runner.ex.availableToBack != null)
                        {
                            if (ebspDataNew.AvailVolToBack.Value != null)
                                ebspDataNew.AvailVolToBack.Value.AddRange(runner.ex.availableToBack?.Select(p => p.size));
                            if (ebspDataNew.AvailSizes.Value != null)
                                ebspDataNew.AvailSizes.Value.AddRange(runner.ex.availableToBack?.Select(p => p.size));
                        }
                        if (runner.ex.availableToLay != null)
                        {
                            if (ebspDataNew.AvailVolToLay.Value != null)
                                ebspDataNew.AvailVolToLay.Value.AddRange(runner.ex.availableToLay?.Select(p => p.size));
                            if (ebspDataNew.OfferSizes.Value != null)
                                ebspDataNew.OfferSizes.Value.AddRange(runner.ex.availableToLay?.Select(p => p.size));
                        }
                    }

                    // In this branch, an active runner, or any runner when ignorePriceValidity is
                    // set, can add its full back-then-lay offers to the two SP lists. This happens
                    // only in bSP mode, and only if one of the sides that exists has its SP list
                    // available.
                    if (ignorePriceValidity || (runner.isActiveRunner))
                    {
                        List<AvailablePricesRange> offers = null;
                        if (bSP && runner.ex != null && ((runner.ex.availableToLay != null && ebspDataNew.OfferSP.Value != null) ||
                            (runner.ex.availableToBack != null && ebspDataNew.AvailSP.Value != null)))
                        {
                            offers = (runner.ex.availableToBack ?? new List<AvailablePricesRange>()).
                                Concat(runner.ex.availableToLay ?? new List<AvailablePricesRange>()).ToList();
                        }
                        if (offers != null)
                        {
                            if (ebspDataNew.OfferSP.Value != null)
                                ebspDataNew.OfferSP.Value.AddRange(offers);
                            if (ebspDataNew.AvailSP.Value != null)
                                ebspDataNew.AvailSP.Value.AddRange(offers);
                        }
                    }
                    else
                    {
                        // For an inactive runner when validity is not ignored, only lay offers
                        // priced exactly 1.01 and back offers priced exactly 1000 are kept, and
                        // only their prices; sizes are not copied.
                        if (runner.ex != null && runner.ex.availableToLay != null)
                            ebspDataNew.OfferPrices.Value.AddRange(runner.ex.availableToLay.Where(r => r.price == 1.01).Select(p => p.price));
                        if (runner.ex != null && runner.ex.availableToBack != null)
                            ebspDataNew.AvailPrices.Value.AddRange(runner.ex.availableToBack.Where(p => p.price == 1000).Select(p => p.price));
                    }

                    // A runner is returned only when at least one of the four price lists has an
                    // entry. For example, an active runner with bSP false adds nothing and yields
                    // null. Volume lists are passed only if their holder reports a created value,
                    // and null otherwise.
                    return ebspDataNew.AvailableToBack.Value.Concat(ebspDataNew.AvailableToLay.Value).Any() || ebspDataNew.OfferPrices.Value.Concat(ebspDataNew.AvailPrices.Value).Any() ? new RunnerData(
                        id: runner.selectionId,
                        name: runner.runnerName,
                        sortPriority: runner.sortPriority,
                        runnerStatus: ((int)Bet.MarketStatus.OPEN).ToString(),
                        backPrices: ebspDataNew.AvailPrices.IsValueCreated ? ebspDataNew.AvailPrices.Value : null,
                        layPrices: ebspDataNew.OfferPrices.IsValueCreated ? ebspDataNew.OfferPrices.Value : null,
                        backVolumes: ebspDataNew.AvailSizes.IsValueCreated ? ebspDataNew.AvailSizes.Value : null,
                        layVolumes: ebspDataNew.OfferSizes.IsValueCreated ? ebspDataNew.OfferSizes.Value : null,
                        runnerSummary: runner) : null;
                }
            }
            else
            {

                // The four lists start as null. Each factory creates its list on first use and
                // keeps returning that same list afterwards, because the closure writes it back to
                // the local variable.
                List<double?> xd = null; List<double?> xd1 = null; List<double?> xd2 = null; List<double?> xd3 = null;
                var ebspData = new ExBestOffersOverestimated(() => xd ?? (xd = new List<double?>()), () => xd1 ?? (xd1 = new List<double?>()),
                                    () => xd2 ?? (xd2 = new List<double?>()), () => xd3 ?? (xd3 = new List<double?>()));

                // This mirrors the bSP copy in the other branch: prices and sizes from each side
                // that exists, each written into two lists, and each list guarded by a null check.
                if (bSP && runner.ex != null)
                {
                    if (runner.ex.availableToBack != null)
                    {
                        if (ebspData.av1 != null)
                            ebspData.av1.AddRange(runner.ex.availableToBack?.Select(p => p.price));
                        if (ebspData.ap != null)
                            ebspData.ap.AddRange(runner.ex.availableToBack?.Select(p => p.price));
                    }
                    if (runner.ex.availableToLay != null)
                    {
                        if (ebspData.av2 != null)
                            ebspData.av2.AddRange(runner.ex.availableToLay?.Select(p => p.price));
                        if (ebspData.op != null)
                            ebspData.op.AddRange(runner.ex.availableToLay?.Select(p => p.price));
                    }
                    if (runner.ex.availableToBack != null)
                    {
                        if (ebspData.av3 != null)
                            ebspData.av3.AddRange(runner.ex.availableToBack?.Select(p => p.size));
                        if (ebspData.as1 != null)
                            ebspData.as1.AddRange(runner.ex.availableToBack?.Select(p => p.size));
                    }
                    if (runner.ex.availableToLay != null)
                    {
                        if (ebspData.av4 != null)
                            ebspData.av4.AddRange(runner.ex.availableToLay?.Select(p => p.size));
                        if (ebspData.os != null)
                            ebspData.os.AddRange(runner.ex.availableToLay?.Select(p => p.size));
                    }
                }

                // Validity here is decided by comparing runner.status with CRActiveStatus, whereas
                // the other branch uses isActiveRunner.
                if (ignorePriceValidity || (runner.status == CRActiveStatus))
                {
                    List<AvailablePricesRange> offers = null;
                    // Offers are combined back side first, then lay side. A missing side is
                    // replaced with an empty list, so a runner with only lay offers still passes
                    // just those lay offers.
                    if (bSP && runner.ex != null && ((runner.ex.availableToLay != null && ebspData.os1 != null) ||
                        (runner.ex.availableToBack != null && ebspData.ap1 != null)))
                    {
                        offers = (runner.ex.availableToBack ?? new List<AvailablePricesRange>()).
                            Concat(runner.ex.availableToLay ?? new List<AvailablePricesRange>()).ToList();
                    }
                    if (offers != null)
                    {
                        if (ebspData.op1 != null)
                            ebspData.op1.AddRange(offers);
                        if (ebspData.ap1 != null)
                            ebspData.ap1.AddRange(offers);
                    }
                }
                else
                {
                    // As in the other branch, an inactive runner keeps only lay prices of exactly
                    // 1.01 and back prices of exactly 1000.
                    if (ebspData.op != null && runner.ex != null && runner.ex.availableToLay != null)
                        ebspData.op.AddRange(runner.ex.availableToLay.Where(r => r.price == 1.01).Select(p => p.price));
                    if (ebspData.ap != null && runner.ex != null && runner.ex.availableToBack != null)
                        ebspData.ap.AddRange(runner.ex.availableToBack.Where(p => p.price == 1000).Select(p => p.price));
                }

                // Returns null when none of the four lists has an entry. Otherwise the lists are
                // passed through as they are, and the conditionals map null to null.
                return ebspData.av1.Concat(ebspData.av2).Any() || ebspData.op.Concat(ebspData.ap).Any() ? new RunnerData(
                    id: runner.selectionId,
                    name: runner.runnerName,
                    sortPriority: runner.sortPriority,
                    runnerStatus: ((int)Bet.MarketStatus.OPEN).ToString(),
                    backPrices: ebspData.ap != null ? ebspData.ap : null,
                    layPrices: ebspData.op != null ? ebspData.op : null,
                    backVolumes: ebspData.as1 != null ? ebspData.as1 : null,
                    layVolumes: ebspData.os != null ? ebspData.os : null,
                    runnerSummary: runner) : null;

            }
        }
        /// <summary>
        /// Gives a runner exactly one back price. It uses the runner's own first back price when
        /// that list has entries. Otherwise it takes the lowest first back price across all
        /// runners, counting any runner without one as 999999999.99, and subtracts 0.01.
        /// CopyPricesToAvailable then mirrors that price into both available lists.
        /// </summary>
        private RunnerData CreateSyntheticRunnerData(RunnerDescription runner,  List<RunnerDescription> runners)
        {
            var xd = new ThreadLocal<List<double?>>(() => new List<double?>());
            var xd1 = new ThreadLocal<List<double?>>(() => new List<double?>());
            var xd2 = new ThreadLocal<List<double?>>(() => new List<double?>());
            var xd3 = new ThreadLocal<List<double?>>(() => new List<double?>());
            var ebspDataNew = new ExBestOffersOverestimatedNew(xd, xd1, xd2, xd3);
            double maxodd = 999999999.99;
            var xd11 = new ThreadLocal<List<double?>>(() => new List<double?>());
            var xd22 = new ThreadLocal<List<double?>>(() => new List<double?>());
            var xd33 = new ThreadLocal<List<double?>>(() => new List<double?>());
            var xd44 = new ThreadLocal<List<double?>>(() => new List<double?>());
            // A second holder used only as scratch space for the loop below. Its AvailableToLay
            // list collects one candidate price per runner.
            var ebspDataNew1 = new ExBestOffersOverestimatedNew(xd11, xd22, xd33, xd44);

            // Reads only index 0; a present but empty back list counts as missing.
            if (runner.ex != null && (runner.ex.availableToBack?.Count > 0))

                ebspDataNew.AvailPrices.Value.Add((double)runner.ex.availableToBack[0].price);

            else
            {

                // The loop also visits this runner, which has no back price, so it always
                // contributes the 999999999.99 candidate. For example, first back prices of 2.5,
                // none and 3.0 give the candidates 2.5, 999999999.99 and 3.0, whose minimum is
                // 2.5, so the price is 2.49.
                foreach (var otherRunner in runners)
                {

                    if (otherRunner.ex != null && (otherRunner.ex.availableToBack?.Count > 0))
                    {

                        ebspDataNew1.AvailableToLay.Value.Add((double)otherRunner.ex.availableToBack[0].price);
                    }

                    else
                    {
                        ebspDataNew1.AvailableToLay.Value.Add(maxodd);
                    }

                }
                // When no runner has a back price, every candidate is 999999999.99 and the price
                // becomes 999999999.98.
                ebspDataNew.AvailPrices.Value.Add(ebspDataNew1.AvailableToLay.Value.Min() - 0.01);
            }
            // This must run after the back price is set, because it copies AvailPrices into both
            // AvailableToBack and AvailableToLay.
            CopyPricesToAvailable(ebspDataNew);
            // Unlike CreateRunnerData, this path never returns null.
            return new RunnerData(
            id: runner.selectionId,
            name: runner.runnerName,
            sortPriority: runner.sortPriority,
            runnerStatus: ((int)Bet.MarketStatus.OPEN).ToString(),
            backPrices: ebspDataNew.AvailPrices.IsValueCreated ? ebspDataNew.AvailPrices.Value : null,
            layPrices: ebspDataNew.OfferPrices.IsValueCreated ? ebspDataNew.OfferPrices.Value : null,
            backVolumes: ebspDataNew.AvailSizes.IsValueCreated ? ebspDataNew.AvailSizes.Value : null,
            layVolumes: ebspDataNew.OfferSizes.IsValueCreated ? ebspDataNew.OfferSizes.Value : null,
            runnerSummary: runner);

        }
        /// <summary>
        /// A lazy iterator: nothing is requested until the caller enumerates it. Markets are
        /// fetched only when some status equals "open" ignoring case; otherwise the sequence is
        /// empty. bSP is set when BestPricesDepth is above 0, and ignorePriceValidity when
        /// PriceData contains SP_AVAILABLE; "== true" turns null into false. Each market is copied
        /// field by field into a new MarketData.
        /// </summary>
        public override IEnumerable<MarketData> StreamMarkets(MarketFilter filter)
        {
            if (filter.Status.Any(r => r.ToLower() == "open"))
            {
                foreach (var o in GetMarketData(filter,
                    bSP: filter.BestPricesDepth > 0 == true,
                    ignorePriceValidity: filter.PriceData.Contains(Data.PriceData.SP_AVAILABLE) == true, eventType: null))
                    yield return new MarketData(o.DownloadDate, o.Description, o.IsInplay, o.EventId, o.EventTypeId, o.Runners, o.TotalMatched, o.BspReconciled, o.Complete, o.CrossMatching,
                        o.Inplay, o.IsMarketDataDelayed, o.LastMatchTime, o.NumberOfActiveRunners, o.NumberOfRunners, o.NumberOfWinners, o.RunnersVoidable, o.Status, o.TotalAvailable, o.Version);
            }
            else
                yield break;
        }

        /// <summary>
        /// Sends every order in one request under the first order's market id. SP persistence
        /// becomes a LIMIT_ON_CLOSE instruction whose Liability is the order's Size. Any other
        /// persistence becomes a LIMIT instruction carrying price, size and persistence type. Side
        /// and persistence are cast straight between the two enum types.
        /// </summary>
        public override IEnumerable<OrderResult> PlaceOrders(IEnumerable<Order> placeOrders, bool async = false)
        {
            // Records the submitted price in OriginalPrice, rounded to the number of decimals that
            // GetBetFairDecimalNumber returns for that price. The value passes through double on
            // its way to decimal.
            foreach (var po in placeOrders)
                po.OriginalPrice = (decimal)(double)Math.Round(po.Price, GetBetFairDecimalNumber((double)po.Price));

            var instructions = placeOrders.
            Select(b => new PlaceInstruction()
            {
                OrderType = b.PersistenceType == BetPersistenceType.SP ?
                    OrderType.LIMIT_ON_CLOSE : OrderType.LIMIT,
                Side = (Betfair_API_NG.TO.Side)b.Side,
                SelectionId = b.SelectionId,
                Handicap = (double?)b.Handicap,
                LimitOrder = b.PersistenceType == BetPersistenceType.SP ? null : new LimitOrder()
                {
                    PersistenceType = (PersistenceType)b.PersistenceType,
                    Price = (double)b.Price,
                    Size = (double)b.Size,
                },
                LimitOnCloseOrder = b.PersistenceType == BetPersistenceType.SP ? new LimitOnCloseOrder()
                {
                    Liability = (double)b.Size,
                    Price = (double)b.Price,
                } : null
            }).ToList();
            // Takes Value from TimeProcess. Any response-level error code throws
            // BetfairAsyncException, which carries the numeric code, and no per-instruction
            // results come back.
            var orderResults = TimeProcess(placeOrders, () => JsonRpcClient.placeOrders(marketId: placeOrders.First().MarketId, instructions: instructions, customerRef: YPBetRef, async: async)).Value;
            if (orderResults.ErrorCode != null)
            {
                throw new BetfairAsyncException((int)orderResults.ErrorCode, "Max instructions error AFTER SENDING THE BETS");
            }
            // One OrderResult per instruction report, projected lazily, with the decimal amounts
            // converted to nullable doubles.
            return orderResults.InstructionReports.Select(r => new OrderResult(
                betId: r.BetId,
                averagePriceMatched: (double?)r.AveragePriceMatched,
                sizeCancelled: (double?)r.SizeCancelled,
                sizeMatched: (double?)r.SizeMatched,
                sizeRemaining: (double?)r.SizeRemaining,
                status: r.Status,
                errorCode: r.ErrorCode)
                );
        }
        /// <summary>
        /// Acts only when AvailableToBack is empty. It then appends OfferPrices followed by
        /// AvailPrices to both AvailableToBack and AvailableToLay, so with AvailPrices [2.49] and
        /// no offers, both lists become [2.49]. An AvailableToBack list that already has entries is
        /// left unchanged, and so is AvailableToLay.
        /// </summary>
        private void CopyPricesToAvailable(ExBestOffersOverestimatedNew ebspDataNew)
        {
            if (ebspDataNew.AvailableToBack.Value.Count == 0)
            {
                if (ebspDataNew.OfferPrices.IsValueCreated)
                {
                    ebspDataNew.AvailableToBack.Value.AddRange(ebspDataNew.OfferPrices.Value);
                    ebspDataNew.AvailableToLay.Value.AddRange(ebspDataNew.OfferPrices.Value);
                }
                if (ebspDataNew.AvailPrices.IsValueCreated)
                {
                    ebspDataNew.AvailableToBack.Value.AddRange(ebspDataNew.AvailPrices.Value);
                    ebspDataNew.AvailableToLay.Value.AddRange(ebspDataNew.AvailPrices.Value);
                }
            }

        }
        /// <summary>
        /// Changes only the persistence type of an existing bet. An order marked IsNew throws
        /// before any request is made. Reading NewPersistenceType.Value on a nullable with no value
        /// throws InvalidOperationException. The result is built from the first instruction report
        /// only.
        /// </summary>
        public override OrderResult UpdateOrder(Order updateOrder)
        {
            if (updateOrder.IsNew == true)
                throw new ExchangeException(ErrorCode.InstructionFailure, ExchangeErrorEnum.InstructionFailure, YPBetRef, "Order with IsNew true not accepted");

            UpdateInstruction instruction = new UpdateInstruction()
            {
                BetId = updateOrder.Id,
                NewPersistenceType = (PersistenceType)updateOrder.NewPersistenceType.Value,
            };

            var orderResults = TimeProcess(updateOrder, () => JsonRpcClient.updateOrders(marketId: updateOrder.MarketId, instructions: new UpdateInstruction[] { instruction }, customerRef: YPBetRef)).Value;
            var ir = orderResults.InstructionReports[0];
            return new OrderResult(
                    betId: ir.BetId,
                    averagePriceMatched: (double?)ir.AveragePriceMatched,
                    sizeCancelled: (double?)ir.SizeCancelled,
                    sizeMatched: (double?)ir.SizeMatched,
                    sizeRemaining: (double?)ir.SizeRemaining,
                    status: ir.Status,
                    errorCode: ir.ErrorCode);
        }

        /// <summary>
        /// Moves existing bets to new prices within one market and updates the given Order objects
        /// in place. An empty input throws, and so does input spanning more than one market. The
        /// reports are matched to orders by position, so report j must belong to order j.
        /// </summary>
        public override IEnumerable<Order> ReplaceOrders(IEnumerable<Order> replaceOrders)
        {
            
            if (!replaceOrders.Any())
                throw new ExchangeException(ErrorCode.InstructionFailure, ExchangeErrorEnum.InstructionFailure, YPBetRef, "No sequence has been entered");
            // The market id is read through dynamic at run time. For example, orders on markets
            // "1.1", "1.1" and "1.2" give two distinct ids, and the call throws.
            if (replaceOrders.Cast<dynamic>().Select(r => (string)r.MarketId).Distinct().Count() != 1)
                throw new ExchangeException(ErrorCode.InstructionFailure, ExchangeErrorEnum.InstructionFailure, YPBetRef, "The collection does distinct more than 1 markets");
            var orders = replaceOrders.ToList();
            foreach (var po in orders)
            {
                po.OriginalPrice = Math.Round(po.Price, GetBetFairDecimalNumber(po.Price));
            }
            // Each instruction carries only the bet id and the new price, converted to double.
            var instructions = replaceOrders.
                Select(b => new ReplaceInstruction()
                {
                    BetId = b.Id,
                    NewPrice = (double)b.Price
                }).ToList();

            var orderResults = TimeProcess(orders,
                () => JsonRpcClient.replaceOrders(marketId: replaceOrders.First().MarketId, instructions: instructions, customerRef: YPBetRef)).Value;


            if (orderResults.ErrorCode != null)
            {
                throw new BetfairAsyncException((ExchangeErrorEnum)orderResults.ErrorCode, "Max instructions error AFTER SENDING THE BETS");
            }

            // SUCCESS marks the order MATCHED and any other status marks it FAILED. PlacedDate is
            // the local time now. When the place report leaves a field null, the order keeps its
            // old Id, its AveragePriceMatched falls back to its own Price, SizeMatched becomes 0,
            // and SizeRemaining becomes NewSize.
            return orderResults.InstructionReports.Select((ir, j) =>
            {
                var order = orders[j];
                order.Status = ir.Status == Bet.ExecutionReportStatus.SUCCESS ? OrderStatus.MATCHED : OrderStatus.FAILED;
                order.IsNew = false;
                order.PlacedDate = DateTime.Now;
                order.Id = ir.PlaceInstructionReport.BetId == null ? (string)orders[j].Id :
                                    ir.PlaceInstructionReport.BetId;
                order.AveragePriceMatched = ir.PlaceInstructionReport.AveragePriceMatched == null ? orders[j].Price :
                                    (decimal)ir.PlaceInstructionReport.AveragePriceMatched;
                order.SizeMatched = ir.PlaceInstructionReport.SizeMatched == null ? 0 :
                        (decimal)ir.PlaceInstructionReport.SizeMatched;
                order.SizeRemaining = ir.PlaceInstructionReport.SizeRemaining == null ? orders[j].NewSize :
                                    (decimal)ir.PlaceInstructionReport.SizeRemaining;
                return order;
            }).ToList();
        }
        /// <summary>
        /// Cancels bets on a single market; more than one distinct MarketId throws ChartException.
        /// An order becomes a full cancel or a cancel of its unmatched size, and null instructions
        /// are dropped. If the reports show a change, the method refreshes the market's bets and
        /// writes this call's price and match figures back onto them.
        /// </summary>
        public override IEnumerable<OrderResult> CancelOrders(IEnumerable<Order> cancelOrders)
        {

            if (cancelOrders.Select(r => r.MarketId).Distinct().Count() != 1)
                throw new ChartException(ErrorCode.InstructionFailure, ExchangeErrorEnum.InstructionFailure, YPBetRef, "The collection does distinct more than 1 markets");


            var instructions = cancelOrders.Select(FromOrderToCancel).Where(r => r != null);
            var orderResults = TimeProcess(cancelOrders, () => JsonRpcClient.cancelOrders(marketId: cancelOrders.First().MarketId, instructions: instructions, customerRef: YPBetRef)).Value;
            if (orderResults.ErrorCode != null)
            {
                throw new ExchangeException(orderResults.ErrorCode.Value, YPBetRef, "Max instructions error AFTER SENDING THE BETS");
            }
            // Returns null, not an empty sequence, when the response has no instruction reports.
            if (orderResults.InstructionReports.Any() != true)
                return null;
            // Lazy. A report without a CancelledDate gets InvalidIDPlaceHolder in place of its bet
            // id.
            var results = orderResults.InstructionReports.Select(r => new OrderResult(
                        betId: r.CancelledDate == null ? InvalidIDPlaceHolder : r.BetId,
                        averagePriceMatched: (double?)r.AveragePriceMatched,
                        sizeCancelled: (double?)r.SizeCancelled,
                        sizeMatched: (double?)r.SizeMatched,
                        sizeRemaining: (double?)r.SizeRemaining,
                        errorCode: r.ErrorCode,
                        status: r.Status
                    ));

            if (TestIfChangedCancel(orderResults.InstructionReports))
            {
                foreach (var or in cancelOrders)
                {
                    or.ClearBetSnapshot();
                }
                // Requires the first order's MarketFilter to be this program's MarketFilter with
                // at least one market id. The bets on that first market are downloaded again with
                // the second argument set to true.
                GetBets((cancelOrders.First().MarketFilter as MarketFilter).MarketIds.First(), true);
                // Keeps the refreshed bets whose Id appears among the cancelled orders' ids; each
                // Id is boxed to object for the Contains check.
                var refreshedBets = AccountData?.BetsOnMarket.Where(f => cancelOrders.Select(c => c.Id).Contains((object)f.Id)).ToList();
                foreach (var cancelOrder in cancelOrders)
                {
                    var m = refreshedBets?.Where(o => o.Id == cancelOrder.Id)?.FirstOrDefault();
                    if (m != null)
                    {
                        // The price, the average matched price and the matched size are copied
                        // from the cancelled order before NormalizeSizeForPartiallyMatchedOrders
                        // runs on the refreshed bet.
                        m.Price = cancelOrder.Price;
                        m.AveragePriceMatched = cancelOrder.AveragePriceMatched;
                        m.SizeMatched = cancelOrder.SizeMatched;
                        m.NormalizeSizeForPartiallyMatchedOrders();
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// When Bsp is false and part of the order is unmatched, the instruction carries that
        /// remainder: Size 10 with 4 matched gives 6, while Size 10 with 10 matched gives null. Any
        /// Bsp value other than false produces a cancel with the bet id only.
        /// </summary>
        private CancelInstruction FromOrderToCancel(Order r)
        {
            return r.Bsp == false ? new CancelInstruction(r.Id.ToString(), r.Size - r.SizeMatched > 0 ? (double?)(r.Size - r.SizeMatched) : null) :
                              new CancelInstruction(r.Id.ToString());
        }
        /// <summary>
        /// Downloads current orders into MarketOrders and sets Complete. MatchedOnly true asks for
        /// EXECUTION_COMPLETE orders and false asks for EXECUTABLE. PageSize must have a value,
        /// because .Value is read. Matched and remaining sizes are rounded to 2 decimals, and the
        /// dates are converted to local time.
        /// </summary>
        public override void DownloadAllBets(BetFilter betFilter)
        {
            bool CancelledBetsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }

            ISet<string> betIds = betFilter.BetIds.SelectOrDefault(r => r.Cast<string>().ToHashSet());
            OrderProjection projection = betFilter.MatchedOnly.SelectOrDefault(m => m == true ? OrderProjection.EXECUTION_COMPLETE : OrderProjection.EXECUTABLE);
            var dateRange = betFilter.From.SelectOrDefault(f => new TimeRange(from: f, to: betFilter.To));
            ISet<string> marketIds = betFilter.MarketIds.SelectOrDefault(r => r.Cast<string>().ToHashSet());
            var orderByWay = betFilter.OrderBy;

            // When IsForeign returns true, the date range is left out of the request. All other
            // arguments are the same in both branches.
            var response = BetfairProvider.ProcessError(CancelledBetsFromBetfairRestError,
               () => !IsForeign() ? JsonRpcClient.listCurrentOrders(
                       betIds: betIds,
                       marketIds: marketIds,
                       orderProjection: projection,
                       pageSize: betFilter.PageSize.Value,
                       dateRange: dateRange,
                       orderBy: orderByWay
                   ) :
                    JsonRpcClient.listCurrentOrders(
                        betIds: betIds,
                        marketIds: marketIds,
                        orderProjection: projection,
                        pageSize: betFilter.PageSize.Value,
                        orderBy: orderByWay
                    )
                );
            var result = response.SelectOrDefault(rs => rs.Select(o => new Order(
                    selectionId: o.SelectionId,
                    side: o.Side,
                    price: (decimal?)o.PriceSize.Price,
                    size: (decimal?)o.PriceSize.Size,
                    persistenceType: o.PersistenceType)
            {
                MarketId = o.MarketId,
                IsNew = false,
                Id = o.BetId,
                SizeMatched = Math.Round(o.SizeMatched, 2),
                SizeRemaining = Math.Round(o.SizeRemaining, 2),
                AveragePriceMatched = o.AveragePriceMatched,
                Handicap = (decimal?)o.Handicap,
                PlacedDate = o.PlacedDate.ToLocalTime(),
                MatchedDate = o.MatchedDate.ToLocalTime()
            }));
            // A page shorter than PageSize marks the download as complete. With PageSize 100, 37
            // results set Complete to true and 100 results set it to false. A missing response
            // sets MarketOrders to null and leaves Complete unchanged.
            if (result != null)
            {
                MarketOrders = result.ToList();
                Complete = MarketOrders.Count < betFilter.PageSize;
            }
            else
                MarketOrders = null;
        }
        /// <summary>
        /// True only when the two strings match exactly, since string equality here is ordinal and
        /// case-sensitive.
        /// </summary>
        public override bool HasMatchingStationKey(string stationKey)
        {
            return GetSettings().StationKey == stationKey;
        }
        /// <summary>
        /// Refreshes the account wallet first. It then restarts both usage counters at 0, with
        /// their ceilings set to RestUsage and TotalUsage cast to ulong.
        /// </summary>
        private void GetSettings(Settings defSettings)
        {
            GetDeveloperTools();
            RLimit = new MethodStats() { top = (ulong)RestUsage, value = 0 };
            TLimit = new MethodStats() { top = (ulong)TotalUsage, value = 0 };
        }
        /// <summary>
        /// Sums the sizes, truncated to whole units, of back and lay offers within a price band
        /// around each runner's first back price. The market data is fetched with bSP and
        /// ignorePriceValidity both set. First() throws if no market comes back. One is added at
        /// the end, so a market with no offers still reports 1.
        /// </summary>
        public override MarketVolumeResult GetMarketVolume(string marketId, double depth)
        {
            // The step of 2 hundredths used in the band limits. For a lowest lay price of 2.5:
            // 2.5*100-100 is 150, 150/2 in integer division is 75, 1+75 is 76, 76*2 is 152, and
            // 152/100.0 gives a lower back limit of 1.52.
            sbyte marketTickValue = 2;
            MarketData market = GetMarketData(new MarketFilter() { MarketIds = new string[] { marketId } }, true, true, new EventType(null)).First();

            // max is the highest back price offered by any runner, and min is the lowest lay
            // price. Runners without the relevant side are skipped.
            double? max = market.Runners.Where(r => r.RunnerSummary.ex?.availableToBack != null).Max(c => c.RunnerSummary.ex.availableToBack.Max(v => v.price));
            double? min = market.Runners.Where(r => r.RunnerSummary.ex?.availableToLay != null).Min(c => c.RunnerSummary.ex.availableToLay.Min(v => v.price));

            // A back offer counts when its price is at least the larger of the tick limit taken
            // from min and Round(first back price*(1-depth)). A lay offer counts when its price is
            // at most the smaller of the tick limit taken from max and Round(first back
            // price*(1+depth)). Each size is cast to int before summing, so 12.9 adds 12.
            double totalAmounts = (market.Runners.Aggregate(0, (c, r) =>
               c +
                (r.RunnerSummary.ex?.availableToBack == null ? 0 : (int)r.RunnerSummary.ex.availableToBack.Where(x => x.price >= Math.Max((int)(1 + (long)(min.Value * 100 - 100) / marketTickValue) * marketTickValue / 100.0,
                    Round((double)r.FirstBackPriceListed * (1 - depth))))
                     .Aggregate(0, (d, av) => d + (int)av.size))
                + (r.RunnerSummary.ex?.availableToLay == null ? 0 : (int)r.RunnerSummary.ex.availableToLay.Where(x => x.price <= Math.Min((int)(1 + (long)(max.Value * 100 - 100) / (marketTickValue)) * (marketTickValue) / 100.0,
                Round((double)r.FirstBackPriceListed * (1 + depth))))
                     .Aggregate(0, (d, av) => d + (int)av.size))
                )
            ) + 1;
            return new MarketVolumeResult() { MarketId = marketId, TotalAmountOfMoney = totalAmounts };


        }

        /// <summary>
        /// Moves a value up to the next multiple of 0.2, with a floor of 1.01. For 40: 40/20*100 is
        /// 200, 1+200 is 201, 201*20 is 4020, and 4020/100.0 is 40.2. An input of 0 gives 0.2,
        /// which is raised to 1.01.
        /// </summary>
        private double Round(double value)
        {
            return Math.Max((1 + (int)((value) / 20 * 100)) * 20 / 100.0, 1.01);
        }

        #region StatementReport
        /// <summary>
        /// Builds one report row per cleared order. Size is the settled size plus the cancelled
        /// size, SizeMatched is the settled size, and SizeRemained is the cancelled size.
        /// Persistence type and side are cast straight to this program's enums. A missing response
        /// becomes an empty list.
        /// </summary>
        public override IEnumerable<StatementReport> GetStatementReport(StatementFilter filter)
        {
            bool StatementReportsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }

            return ProcessError(StatementReportsFromBetfairRestError,
                () => GetClearedOrders(filter, JsonRpcClient)).
                SelectOrDefault(rs => rs.Select(o => new StatementReport()
                {
                    Event = new Event(o.EventId, o.ItemDescription.EventDesc)
                    {
                        TypeName = o.ItemDescription.EventTypeDesc,
                        TypeId = o.EventTypeId,
                        StartTime = o.ItemDescription.MarketStartTime.ToLocalTime()
                    },
                    BetCount = o.BetCount,
                    Commission = o.Commission,
                    Handicap = o.Handicap,
                    MarketId = o.MarketId,
                    MarketName = o.ItemDescription.MarketDesc,
                    NumberOfWinners = o.ItemDescription.NumberOfWinners,
                    PersistenceType = (BetPersistenceType)o.PersistenceType,
                    PlacedDate = o.PlacedDate.ToLocalTime(),
                    SettledDate = o.SettledDate.ToLocalTime(),
                    PriceMatched = o.PriceMatched,
                    PriceRequested = o.PriceRequested,
                    Profit = o.Profit,
                    SelectionName = o.ItemDescription.RunnerDesc,
                    Side = (BetSide)o.Side,
                    SizeMatched = o.SizeSettled,
                    SizeRemained = o.SizeCancelled,
                    Size = o.SizeSettled + o.SizeCancelled,
                    BetId = o.BetId
                }))?.ToList() ?? new List<StatementReport>();
        }

        /// <summary>
        /// Runs ValidateResponseError on the raw response before mapping it. Each history entry is
        /// wrapped in a new ApplicationSubscriptionHistory, and the method can return null when
        /// SelectOrDefault yields nothing.
        /// </summary>
        public override List<ApplicationSubscriptionHistory> GetSubscriptionHistory()
        {
            bool subscriptionHistoryErrorFromBetfair(ExchangeErrorEnum err, dynamic data) { return true; }

            var response = BetfairProvider.ProcessError(subscriptionHistoryErrorFromBetfair,
               () => JsonRpcClient.getApplicationSubscriptionHistory());
            ValidateResponseError(response);

            var result = response.SelectOrDefault(rs => rs.Select(o => new ApplicationSubscriptionHistory(o)));
            return result?.ToList();
        }

        /// <summary>
        /// Cast throws InvalidCastException for any element that is not a string, and duplicate ids
        /// collapse into one set entry.
        /// </summary>
        private static HashSet<string> ToStringSet(IEnumerable<object> s) => new HashSet<string>(s.Cast<string>());

        /// <summary>
        /// Asks only for SETTLED bets. The ALL side becomes null, so no side restriction is sent.
        /// Paging skips PageSize*(CurrentPage-1) records, so PageSize 50 on page 3 starts at record
        /// 100 and page 1 starts at 0. The response is materialised with ToList.
        /// </summary>
        private static IEnumerable<ClearedOrderSummary> GetClearedOrders<T>(T filter, JsonRpcClient rpc)
            where T : StatementFilter
        {
            ISet<string> eventTypeIds = filter.EventCategoryIds.SelectOrDefault(ToStringSet);
            // Both ends of the settled range are converted to UTC.
            var settledFrom = filter.From.SelectOrDefault(o => Betfair.ChangeTimeToUTC(o));
            var response = rpc.listClearedOrders(
                    betStatus: Betfair_API_NG.TO.BetStatus.SETTLED,
                    eventTypeIds: eventTypeIds,
                    eventIds: filter.EventIds.SelectOrDefault(ToStringSet),
                    marketIds: filter.MarketIds.SelectOrDefault(ToStringSet),
                    runnerIds: filter.Runners.SelectOrDefault(ToStringSet),
                    side: filter.Side == Data.Side.ALL ? null : (Betfair_API_NG.TO.Side?)filter.Side,
                    settledDateRange: new TimeRange(from: settledFrom, to: filter.To.SelectOrDefault(o => (DateTime?)Betfair.ChangeTimeToUTC(o))),
                    groupBy: filter.GroupBy.SelectOrDefault(s => (GroupBy)s),
                    pageSize: (int)filter.PageSize,
                    fromRecord: (int)(filter.PageSize * (filter.CurrentPage - 1)),
                    includeItemDescription: true
                );
            return response.ToList();

        }
        #endregion

        /// <summary>
        /// Event results that carry a score supply distinct event ids for one listScores call. When
        /// no event has a score, an empty array is returned without any score request. Scores with
        /// neither a home nor an away value are dropped, and SelectionId is always 0.
        /// </summary>
        public override IEnumerable<ScoresData> GetScoresData(MarketFilter filter)
        {
            var eventList = GetEventResults(filter) ?? new Event[] { };
            List<string> eventIds = eventList.Where(r => r.Score != null).Select(r => (string)r.Id).Distinct().ToList();
            if (eventIds.Any())
            {
                bool ScoresFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }
                var scores =
                    ProcessError(ScoresFromBetfairRestError,
                                () => JsonRpcClient.listScores(eventIds)) ?? new GetScoreResponse[] { };
                return scores.Where(s => s.HomeScore != null || s.AwayScore != null).
                        Select(r => new ScoresData()
                        {
                            MatchId = r.EventId,
                            MarketId = r.MarketId,
                            SelectionId = 0,
                            ScoreHome = r.HomeScore?.Score,
                            ScoreAway = r.AwayScore?.Score,
                            InPlay = r.Status == ScoreStatusEnum.IN_PLAY,
                            PrevailingPeriod = r.CurrentPeriod
                        });
            }
            else
                return new ScoresData[] { };
        }
        /// <summary>
        /// Maps each event result to an Event with its venue, its local start time and its score.
        /// The projection is lazy, and no fallback is applied when SelectOrDefault yields nothing;
        /// GetScoresData replaces a null here with an empty array.
        /// </summary>
        public override IEnumerable<Event> GetEventResults(MarketFilter filter)
        {
            bool EventResultsFromBetfairRestError(ExchangeErrorEnum err, dynamic data) { return true; }

            return ProcessError(EventResultsFromBetfairRestError,
               () => JsonRpcClient.listEventResults(
                   filter: new Betfair_API_NG.TO.MarketFilter()
                   {
                       InPlayOnly = filter.InPlayOnly.NullIfFalse(),
                       MarketCountries = filter.MarketCountries.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                       MarketBettingTypes = filter.MarketBettingTypes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                       TextQuery = filter.TextQuery,
                       Locale = filter.Locale,
                       EventIds = filter.EventIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                       MarketIds = filter.MarketIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                       MarketTypeCodes = filter.MarketTypeCodes.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                       CompetitionIds = filter.CompetitionIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                       EventTypeIds = filter.EventCategoryIds.SelectOrDefault(s => s.Cast<string>().ToHashSet()).NullIfZeroCount(),
                   }
                   )
                   ).SelectOrDefault(
                r => r.Select(s => new Event(s.@event.id, s.@event.name, s.@event.countryCode)
                            {
                                Venue = s.@event.venue,
                                StartTime = s.@event.openDate.ToLocalTime(),
                                Score = s.score,
                            }));



        }
    }
}
