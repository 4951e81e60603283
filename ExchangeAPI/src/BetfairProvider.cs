/*
 * Part of the Betfair exchange provider, built on the shared `_bettingClient`. It fills market
 * metadata from the market catalogue and refreshes prices and status from market books, sending
 * market ids in chunks whose size depends on a per-market request weight. It also merges price
 * ladder levels up to a minimum size, and reads current and cleared orders into `Order` objects.
 * Price refreshes are throttled per market through `LastGetPricesTime`, which the static
 * `GetMarketPrices` sets. Most public methods catch errors, log them and pass them to
 * `ProcessError`, so callers get empty or partial data instead of an exception.
 */
using Anotar.Serilog;
using Betfair_API_NG;
using Betfair_API_NG.TO;
using System.Monads;
using Newtonsoft.Json.Linq;
using ServiceStack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExchangeAPI.Data;
using MarketFilter = Betfair_API_NG.TO.MarketFilter;
using PriceData = Betfair_API_NG.TO.PriceData;

namespace ExchangeAPI
{
    public partial class BetfairProvider: ExchangeProvider
    {
        public override void FillMarketData(MarketData marketData)
        {
            // Runners are cleared before the request, so if the call fails the market is left with
            // no runners.
            marketData.Runners.Clear();
            try
            {
                // Only the first catalogue entry is used; if nothing matches the id, indexing
                // `[0]` throws and the general catch below reports it.
                FillMarketData(marketData, _bettingClient.listMarketCatalogue(new MarketFilter() { MarketIds = new HashSet<string>() { (string)marketData.Id } },
                    new HashSet<MarketProjection> { MarketProjection.RUNNER_METADATA, MarketProjection.EVENT, MarketProjection.EVENT_TYPE, MarketProjection.MARKET_START_TIME,
        MarketProjection.COMPETITION, MarketProjection.MARKET_DESCRIPTION }, null, maxResults: 1, locale: marketData.Locale)[0], true);
            }
            catch (APINGException ex)
            {
    
                LogTo.Error(ex, "");
                // API errors report the exchange's error code, and any other exception reports its
                // message.
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.ErrorCode);
            }
            catch (Exception ex)
            {
  
                LogTo.Error(ex, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.Message);
            }
        }


        /// <summary>
        /// Passes all ids in one request with default projections, without chunking or error
        /// handling.
        /// </summary>
        public List<MarketData> ListMarketBooks(IEnumerable marketIds)
        {
            return _bettingClient.listMarketBook(marketIds).Select(ToMarketData).ToList();
        }

        public override void  GetMarketPrices(MarketData marketData, PricesFilter pricesFilter = null)
        {
            GetMarketsPrices(new List<MarketData> { marketData }, pricesFilter);
        }

        public  override void GetMarketsPrices(List<MarketData> markets, PricesFilter pricesFilter = null)
        {
            // An empty list returns at once and sends no request.
            if(markets.With(m=> m.Count==0))
                return;

            pricesFilter = pricesFilter ?? new PricesFilter();

            // Keeps only markets whose last refresh is at least `Interval` ms old; with `Interval`
            // 1000, a market refreshed 400 ms ago is skipped. Later lookups by id search only this
            // filtered list.
            markets = markets.FindAll(m => (DateTime.Now - m.LastGetPricesTime).TotalMilliseconds >= pricesFilter.Interval);

            if (!markets.Any())
                return;

            // Weight is the estimated request cost per market, and it sets how many markets fit in
            // one request.
            int weight =2;

            HashSet<PriceData> priceData = new HashSet<PriceData>();

            ExBestOffersOverrides exBestOffersOverrides = null;

            // Depth -1 asks for the full ladder, which costs 17 per market.
            if (pricesFilter.Deep == -1)
            {
                priceData.Add(PriceData.EX_ALL_OFFERS);
                weight = 17;
            }
            else
            {
                priceData.Add(PriceData.EX_BEST_OFFERS);
                // Depth 3 sends no override and relies on the server's default depth.
                if (pricesFilter.Deep != 3)
                    exBestOffersOverrides = new ExBestOffersOverrides() { BestPricesDepth = pricesFilter.Deep };
                weight = 5;
            }
   
            if (pricesFilter.WithTradedVolumes)
            {
                priceData.Add(PriceData.EX_TRADED);
                weight += 17;
            }

            if (pricesFilter.WithSpAvailable)
            {
                priceData.Add(PriceData.SP_AVAILABLE);
                weight+=3;
            }

            // This also depends on `WithSpAvailable`, so setting that flag adds both
            // starting-price projections, 10 weight in total.
            if (pricesFilter.WithSpAvailable)
            {
                priceData.Add(PriceData.SP_TRADED);
                weight += 7;
            }

            PriceProjection priceProjection = new PriceProjection() { PriceData = priceData, ExBestOffersOverrides = exBestOffersOverrides };

            // A request allows up to 200 weight, so the markets are requested in chunks of 200 / weight
            foreach (var marketBook in MarketBooks(markets, weight, priceProjection, MatchProjection.ROLLED_UP_BY_PRICE))
                    GetMarketPrices(markets.First(m => (string)m.Id == marketBook.MarketId), marketBook, pricesFilter);

        }

        /// <summary>
        /// `chunkSize` is `200 / weight`; with weight 22 it is 9, so 25 markets go out as requests
        /// starting at index 0, 9 and 18, and the loop stops at index 27. The do-while sends at
        /// least one request, even for an empty list.
        /// </summary>
        private IEnumerable<MarketBook> MarketBooks(IList<MarketData> markets, int weight, PriceProjection priceProjection=null, MatchProjection? matchProjection=null)
        {
            List<MarketBook> marketList = new List<MarketBook>();
            int index = 0;
            var chunkSize = 200 / weight;

            do
            {

                marketList.AddRange(_bettingClient.listMarketBook(markets.Skip(index).Take(chunkSize).Select(m => (string)m.Id).ToList(), priceProjection: priceProjection, matchProjection: matchProjection));

                index += chunkSize;
                
            } while (markets.Count > index );

            return marketList;

        }

        /// <summary>
        /// Weight 2 with no price projection allows 100 markets per request, and only market-level
        /// status fields are updated.
        /// </summary>
        public override void UpdateMarketsStatus( IList<MarketData> markets)
        {

            foreach (var marketBook in MarketBooks(markets, 2))
                    UpdateMarketStatus(markets.First(m => (string)m.Id == marketBook.MarketId), marketBook);
        }

        /// <summary>
        /// Updates the market status first, then merges each runner of the book into
        /// `marketData.Runners`, then stamps the time that the throttle in `GetMarketsPrices`
        /// checks.
        /// </summary>
        static internal void GetMarketPrices(MarketData marketData, MarketBook book, PricesFilter filter = null)
        {
            filter = filter ?? new PricesFilter();

            UpdateMarketStatus(marketData, book, !filter.IgnoreTotalMatched);

            foreach (var runner in book.Runners)
            {
                // A runner is matched on both selection id and handicap, so the same selection at
                // different handicaps stays separate.
                RunnerData runnerData = marketData.Runners.With(rs => rs.FirstOrDefault(r => r.Id == runner.SelectionId && r.Handicap == (decimal?)runner.Handicap));
                if (runnerData == null)
                {
                    // Runners not seen before are created with placeholder constructor values and
                    // then given the book's id and handicap.
                    runnerData = new RunnerData(-1, "") { Id = runner.SelectionId , Handicap = (decimal?)runner.Handicap };
                    marketData.Runners.Add(runnerData);
                }
                // The cast uses the underlying value, so `Data.RunnerStatus` must keep the same
                // numeric values as the API enum.
                runnerData.Status = (Data.RunnerStatus)runner.Status;
                // A missing adjustment factor or last traded price is stored as 0.
                runnerData.ReductionFactor = (decimal) (runner.AdjustmentFactor??0);
                runnerData.TotalAmount = (decimal)runner.TotalMatched;
                runnerData.LastPriceMatched = (decimal)(runner.LastPriceTraded??0);
                // Ladders are only replaced when the book carries exchange prices; otherwise the
                // previous ones are kept.
                if (runner.ExchangePrices != null)
                {
                    runnerData.BackPrices = GetAccumulatedPriceSizes(filter.MinSize, runner.ExchangePrices.AvailableToBack);
                    runnerData.LayPrices = GetAccumulatedPriceSizes(filter.MinSize, runner.ExchangePrices.AvailableToLay);
                    runnerData.FillTradedVolumes(runner.ExchangePrices.TradedVolume);
                    // Starting prices are filled only when the book has them.
                    runner.StartingPrices.Do(runnerData.StartingPrices.Fill);
                }
            }
            marketData.LastGetPricesTime = DateTime.Now;
        }

        static private void UpdateMarketStatus(MarketData marketData, MarketBook book, bool updateTotalMatched = true)
        {
            marketData.IsMarketDataDelayed = book.IsMarketDataDelayed;
            // Same value-based enum cast as for runner status.
            marketData.Status = (Data.MarketStatus)book.Status;
            marketData.Inplay = book.IsInplay;
            marketData.BetDelay = book.BetDelay;
            marketData.NWinners = book.NumberOfWinners;
            marketData.NRunners = book.NumberOfActiveRunners;
            // Callers that set `IgnoreTotalMatched` skip this, leaving total and speed untouched.
            if (updateTotalMatched)
                marketData.UpdateTotalAndSpeed((decimal)book.TotalMatched);
        }

        /// <summary>
        /// Sums consecutive levels until the running total reaches `minSize` and reports the sum at
        /// the price of the level that reached it. With `minSize` 10 and sizes 4, 3, 5, 2, the
        /// first three give one entry of 12 at the third price. With `minSize` 0, each level stands
        /// on its own. Null input gives an empty list.
        /// </summary>
        private static List<ExchangeAPI.Data.PriceSize> GetAccumulatedPriceSizes(decimal minSize, List<Betfair_API_NG.TO.PriceSize> exchangePrices)
        {
            var result = new List<ExchangeAPI.Data.PriceSize>();
            if (exchangePrices != null)
            {
                decimal totalSize = 0;
                foreach (var ps in exchangePrices)
                {
                    totalSize += ps.Size;
                    if (totalSize >= minSize)
                    {
                        result.Add(new ExchangeAPI.Data.PriceSize(ps.Price, totalSize));
                        totalSize = 0;
                    }
                }

                // A remainder below `minSize`, 2 in the example above, is reported at the last
                // level's price.
                if (totalSize > 0)
                    result.Add(new ExchangeAPI.Data.PriceSize(exchangePrices.Last().Price, totalSize));
            }
            return result;
        }

        /// <summary>
        /// Copies matched amounts, average price and matched date from the exchange into the order
        /// with the same id. There is no catch here, so errors reach the caller.
        /// </summary>
        public override void UpdateBetsStates(List<Order> orders)
        {
            if (orders.IsNullOrEmpty())
                return;

            _bettingClient.listCurrentOrders(orders.Select(b => (string)b.Id)).CurrentOrders.Do(o =>
                orders.First(b => b.Id == o.BetId).Do(b =>
                    {
                        b.AveragePriceMatched = o.AveragePriceMatched;
                        b.SizeRemaining = o.SizeRemaining;
                        b.SizeMatched = o.SizeMatched;
                        b.MatchedDate = o.MatchedDate;
                    })
             );

        }

        /// <summary>
        /// Reads current orders page by page until the exchange reports no more. A null filter
        /// leaves every criterion unset.
        /// </summary>
        public override List<Order> GetCurrentBets(BetFilter betFilter = null)
        {

            var result = new List<Order>();
             int fromRecord = 0;

            try
            {
                CurrentOrderSummaryReport ordersReport;
                do
                {
                    // `MatchedOnly` true asks for completed orders, false for executable ones, and
                    // unset for all; a time range is sent only when `From` is set.
                    ordersReport = _bettingClient.listCurrentOrders(
                        betFilter.With(f => f.BetIds),
                        betFilter.With(f => f.MarketIds.Return(s => new HashSet<string>(s.Cast<string>()), null)),
                        betFilter.With(f => f.MatchedOnly.Return(m => m.Value ? OrderProjection.EXECUTION_COMPLETE : OrderProjection.EXECUTABLE, OrderProjection.ALL)),
                        betFilter.With(f => f.From).With(f => new TimeRange(f, betFilter.To)), 
                        betFilter.With(f => f.OrderBy),
                        null,
                        fromRecord);

                    result.AddRange(ordersReport.CurrentOrders.Select(ToOrder));

                    // Each page is taken to hold 1000 records, so the next request starts 1000
                    // further on.
                    fromRecord += 1000;

                } while (ordersReport.MoreAvailable);
            

            }
            catch (APINGException ex)
            {
                LogTo.Error(ex, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                LogTo.Error(ex, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.Message);
            }
            // After an error, the orders gathered from earlier pages are still returned.
            return result;
        }

        /// <summary>
        /// Sends a single request from record 0 with locale "en" and reads no further pages.
        /// `SizeCancelled` is stored in `NewSize`.
        /// </summary>
        public override List<Order> GetClearedOrders(BetFilter bf = null)
        {
            var result = new List<Order>();

            // With no filter, cleared orders are grouped per bet.
            if (bf == null)
                bf = new BetFilter(){GroupBy = GroupBy.BET};

            try
            {
                _bettingClient.listClearedOrders(
                    bf.Status,
                    bf.EventTypeIds,
                    bf.EventIds,
                    bf.MarketIds,
                    null,
                    bf.BetIds,
                    bf.Side,
                    new TimeRange(bf.From, bf.To),
                    bf.GroupBy,
                    true,
                    "en",
                    0)
                                .ClearedOrders.ForEach(o => result.Add(
                                new Order()
                                {
                                    Id = o.BetId,
                                    MarketId = o.MarketId,
                                    SelectionId = o.SelectionId,
                                    Price = o.PriceRequested,
                                    ProfitAndLoss = o.Profit,
                                    AveragePriceMatched = o.PriceMatched,
                                    SizeMatched = o.SizeSettled,
                                    Side = (BetSide)o.Side,
                                    NewSize = o.SizeCancelled
                                }
                                ));
            }
            catch (APINGException ex)
            {
                LogTo.Error(ex, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                LogTo.Error(ex, "");
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, ex.Message);
            }
            // After an error, the result holds whatever was added before the failure, often
            // nothing.
            return result;
        }
    }
}
