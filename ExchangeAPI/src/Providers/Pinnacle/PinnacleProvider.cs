/*
 * Adapts a bookmaker's REST API to the ExchangeProvider contract by building requests, reading
 * their JSON replies and writing the results onto the shared ExchangeData objects. Login builds a
 * Basic authorization value that NewRequest copies into every request, and it checks that value by
 * reading the balance, so Login (or the constructor given a login) has to run before any other
 * call. GetEvents lists a sport's fixtures, and GetMarkets turns each fixture's odds periods into
 * typed markets and remembers them in _markets. GetMarketsPrices then matches the odds reply back
 * to markets by league and event id and fills their runners through GetMatchOdds, GetHalfTimeOdds,
 * GetTotals and GetMoneyLine. Bets go out one request each through PlaceBet and BetIsPlaced, which
 * write the outcome onto the Order; UpdateBetsStates and GetBets read the later state of bets. Two
 * clients serve two API versions: the v1 one for balance, fixtures, odds, lines and bet lists, the
 * v2 one for sports and bet placement.
 */
using ExchangeAPI.Providers.Pinnacle.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Serializers;
using Serilog;
using ServiceStack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Monads;
using System.Net;
using System.Text;
using System.Threading;

namespace ExchangeAPI.Providers.Pinnacle
{
    using ExchangeData = ExchangeAPI.Data;
    using PinnacleData = PinnacleWrapper.Data;
    using PinnacleEnums = PinnacleWrapper.Enums;
    using ExchangeAPI.Data;

    /// <summary>
    /// Stateful per account: it holds the authorization value, the last balance and the markets
    /// last returned by GetMarkets, so one instance serves one login.
    /// </summary>
    public class PinnacleProvider : ExchangeProvider
    {
        /// <summary>
        /// Set only by GetAccountFunds; it stays 0 until a balance read succeeds.
        /// </summary>
        private decimal _availableFunds;
        /// <summary>
        /// "Basic " followed by the Base64 of "user:password"; null until Login runs, and
        /// NewRequest reads it when each request is built, so requests made before Login lack the
        /// credentials.
        /// </summary>
        private string _authorization;
        /// <summary>
        /// Base address from the PINNACLE_API_V1 environment variable, else a fixed v1 address;
        /// serves balance, fixtures, line, odds, bet lists and in-running requests.
        /// </summary>
        private readonly RestClient _client1 = new RestClient(Environment.GetEnvironmentVariable("PINNACLE_API_V1") ?? "https://api.pinnacle.com/v1");
        /// <summary>
        /// Base address from PINNACLE_API_V2, else a fixed v2 address; serves the sports list and
        /// both kinds of bet placement in BetIsPlaced.
        /// </summary>
        private readonly RestClient _client2 = new RestClient(Environment.GetEnvironmentVariable("PINNACLE_API_V2") ?? "https://api.pinnaclesports.com/v2");
        /// <summary>
        /// Built on first use; PublicationOnly lets concurrent first calls each build a logger, but
        /// only one is kept and returned to all.
        /// </summary>
        private static Lazy<ILogger> LazyAnotarLogger =
            new Lazy<ILogger>(() => Log.ForContext<PinnacleProvider>(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Login runs only when a login is given; its result is not returned from here but is kept
        /// in IsLoggedIn.
        /// </summary>
        public PinnacleProvider(string login = null, string password = null, ProcessErrorDelegate handler = null) : base(handler)
        {
            login.Do(l => Login(l, password));
        }

        /// <summary>
        /// Every request carries the current authorization header and the Json.NET serializer
        /// below, which writes POST bodies added with AddJsonBody.
        /// </summary>
        private IRestRequest NewRequest(Method method, string resource)
        {
            return new RestRequest { Method = method, Resource = resource, JsonSerializer = new JsonSerializer() }.AddHeader("Authorization", _authorization);
        }

        /// <summary>Writes request bodies with Json.NET, so the Pinnacle enums go as their names.</summary>
        private class JsonSerializer : ISerializer
        {
            public string ContentType { get; set; } = "application/json";
            public string Serialize(object obj) => JsonConvert.SerializeObject(obj);
        }

        public override decimal AvailableFunds => _availableFunds;

        /// <summary>
        /// The credentials are not checked on their own: a successful balance read is what counts
        /// as a successful login.
        /// </summary>
        public override bool Login(string userName, string password, string appKey = null)
        {
            // Sets TLS 1.2 for the whole process through ServicePointManager, so every other
            // connection in the process is affected too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Example: user "a" and password "b" give "Basic YTpi", the Base64 of the UTF-8 bytes
            // of "a:b".
            _authorization = $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}"))}";
            // The assignment's value is returned, so IsLoggedIn and the result always agree.
            return IsLoggedIn = GetAccountFunds();
        }

        /// <summary>
        /// Reads availableBalance and currency from the balance reply. A non-OK status is reported
        /// as OTHER_ERROR but parsing is still tried; the result is true only when parsing
        /// succeeded and the status was OK.
        /// </summary>
        public override bool GetAccountFunds()
        {
            var response = _client1.Execute(NewRequest(Method.GET, "client/balance"));

            if (response.StatusCode != HttpStatusCode.OK)
            {
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, response.Content);
            }

            try
            {
                // Read through dynamic, so a missing field or one that cannot convert to decimal
                // throws at run time and lands in the catch below.
                dynamic d = JsonConvert.DeserializeObject(response.Content);
                _availableFunds = d.availableBalance;
                LazyAnotarLogger.Value.Verbose("{Funds}", _availableFunds);
                Currency = d.currency;
            }
            catch (Exception e)
            {
                // The raw reply is logged with the exception, and false is returned without
                // reaching the status check.
                LazyAnotarLogger.Value.Error(e, response.Content);
                return false;
            }

            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Nothing needs ending, since each request carries its own authorization header; the
        /// stored header is kept.
        /// </summary>
        public override bool Logout()
        {
            return true;
        }

        /// <summary>
        /// Each entry of the sports array becomes an Event with its id and name and no parent. The
        /// request runs at call time, but the projection is deferred until the result is
        /// enumerated.
        /// </summary>
        public override IEnumerable<ExchangeAPI.Data.Event> GetTopLevelEvents(string locale = null)
        {
            dynamic sports = JsonConvert.DeserializeObject(_client2.Execute(NewRequest(Method.GET, "sports")).Content);

            return ((JArray) sports.sports).Select(s => new ExchangeData.Event((int)s["id"], s["name"].ToString(), null));
        }

        /// <summary>
        /// Asks for all the given orders in one request, their ids joined into a single betids
        /// parameter. Each returned bet is matched to an order by BetId; orders missing from the
        /// reply are left unchanged.
        /// </summary>
        public override void UpdateBetsStates(List<ExchangeData.Order> orders)
        {
            var betIds = orders.Select(o => o.Id).Join();

            var response = _client1.Execute(NewRequest(Method.GET, $"bets?betids={betIds}"));

            var getBetsResponse = JsonConvert.DeserializeObject<PinnacleData.GetBetsResponse>(response.Content);

            LazyAnotarLogger.Value.Debug("{@GetBetsResponse}", response.Content);

            getBetsResponse.Bets.Do(b =>
            {
                orders.FirstOrDefault(o => o.Id == b.BetId).Do(o =>
                {
                    // Only ACCEPTED and PENDING_ACCEPTANCE count as placed; every other status
                    // sets IsPlaced to false.
                    o.IsPlaced = b.BetStatus == PinnacleEnums.BetStatus.ACCEPTED || b.BetStatus == PinnacleEnums.BetStatus.PENDING_ACCEPTANCE;

                    // An accepted bet gets the same SetMatched(0) call that BetIsPlaced makes for
                    // an accepted bet, and its earlier error text is cleared.
                    if (b.BetStatus == PinnacleEnums.BetStatus.ACCEPTED)
                    {
                        o.SetMatched(0);
                        o.ErrorText = null;
                    }

                    // An order that is still not matched keeps the status name as its error text,
                    // e.g. "PENDING_ACCEPTANCE".
                    if (!o.IsMatched)
                    {
                        o.ErrorText = b.BetStatus.ToString();
                    }
                });
            });
        }

        /// <summary>
        /// The filter is required and must hold at least one sport id, because it is dereferenced
        /// and First throws on an empty list. The reply's last value is written back into the
        /// filter, so the next call with the same filter asks only for changes: a first call with
        /// Last 0 fetches everything, and if the reply's last is 123, the next call adds
        /// &amp;since=123.
        /// </summary>
        public override List<ExchangeData.Event> GetEvents(MarketFilter marketFilter = null, bool withMarkets = false)
        {
            var sportId = marketFilter.EventTypeIds.First();

            var result = new List<ExchangeData.Event>();

            var req = NewRequest(Method.GET, string.Format("fixtures?sportid={0}", sportId));

            // A null InPlayOnly counts as false.
            if (marketFilter.InPlayOnly ?? false)
            {
                req.Resource += "&islive=1";
            }

            if (marketFilter.Last != 0)
            {
                req.Resource += string.Format("&since={0}", marketFilter.Last);
            }

            var response = _client1.Execute(req);

            dynamic res = JsonConvert.DeserializeObject(response.Content);

            LazyAnotarLogger.Value.Verbose("{Fixtures}", response.Content);

            // When the reply deserializes to nothing, Last keeps its old value and an empty list
            // is returned.
            if (res != null)
            {
                marketFilter.Last = res.last;

                // Each league's id becomes its events' Competition id, which GetMarketsPrices and
                // GetLine later send back or match as the league id.
                foreach (var item in ((JArray) res.league).Children())
                {
                    var competitionId = (int) item["id"];

                    foreach (var s in item["events"].Children())
                    {
                        // Fixtures whose status is "H" are left out.
                        if ((string)s["status"] == "H")
                        {
                            continue;
                        }
                        // With TurnInPlayEnabled set, only fixtures whose liveStatus is 1 are
                        // kept; a null setting counts as false.
                        if (marketFilter.TurnInPlayEnabled ?? false)
                        {
                            if ((int)s["liveStatus"] != 1)
                            {
                                continue;
                            }
                        }

                        // Start times are turned into local time, so FromTime is compared as local
                        // time.
                        var starts = DateTime.Parse(s["starts"].ToString()).ToLocalTime();
                        if (marketFilter.FromTime != null && starts < marketFilter.FromTime)
                        {
                            continue;
                        }

                        var eventId = (int)s["id"];
                        // The sport id is kept as TypeId, which GetLine, GetOdds callers and both
                        // PlaceBet overloads send as the sport.
                        result.Add(new ExchangeData.Event(eventId)
                        {
                            Home = (string)s["home"],
                            Away = (string)s["away"],
                            StartTime = starts,
                            Competition = new ExchangeData.Competition(competitionId, null),
                            IsAccessible = s["status"].ToString() != "H",
                            TypeId = sportId
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// One market is priced as a list of one, so it shares the matching and error handling of
        /// GetMarketsPrices.
        /// </summary>
        public override void GetMarketPrices(ExchangeData.MarketData market, PricesFilter pricesFilter = null)
        {
            GetMarketsPrices(new List<ExchangeData.MarketData> { market }, pricesFilter);
        }

        /// <summary>
        /// Asks for one line in decimal odds. Enum values go into the query as their names, and a
        /// null side becomes an empty side= value. The reply's LineId and AltLineId feed the first
        /// PlaceBet overload.
        /// </summary>
        public PinnacleData.GetLineResponse GetLine(ExchangeData.Event @event, PinnacleEnums.BetType betType, PinnacleEnums.SideType? side = null, decimal handicap = 0, int periodNumber = 0)
        {
            var getLineRequest = NewRequest(Method.GET, string.Format("line?oddsFormat=DECIMAL&sportId={0}&leagueId={1}&eventId={2}&betType={3}&side={4}&handicap={5}&periodNumber={6}",
                @event.TypeId, @event.Competition.Id, @event.Id, betType, side, handicap, periodNumber));

            var getLineResult = _client1.Execute(getLineRequest);

            return JsonConvert.DeserializeObject<PinnacleData.GetLineResponse>(getLineResult.Content);
        }

        /// <summary>
        /// Only the first 100 league ids and the first 100 event ids are sent; a nonzero since asks
        /// only for changes after that value. The deserialized reply is returned as it is.
        /// </summary>
        public PinnacleData.GetOddsResponse GetOdds(int sportId, IEnumerable<long> eventIds = null, bool isLive = false, long since = 0, IEnumerable<int> leagueIds = null)
        {
            var getOddsRequest = NewRequest(Method.GET, $"odds?sportid={sportId}&oddsFormat=DECIMAL");

            if (leagueIds != null)
            {
                getOddsRequest.Resource += $"&leagueids={string.Join(",", leagueIds.Take(100))}";
            }
            if (eventIds != null)
            {
                getOddsRequest.Resource += $"&eventIds={string.Join(",", eventIds.Take(100))}";
            }
            if (isLive)
            {
                getOddsRequest.Resource += "&islive=1";
            }
            if (since != 0)
            {
                getOddsRequest.Resource += $"&since={since}";
            }

            var response = _client1.Execute<PinnacleData.GetOddsResponse>(getOddsRequest);

            return response.Data;
        }

        /// <summary>
        /// All markets are priced from one odds request, using the sport of the first market, so a
        /// list is expected to hold a single sport. Any exception, including one from a missing
        /// reply, is reported as OTHER_ERROR instead of thrown.
        /// </summary>
        public override void GetMarketsPrices(List<ExchangeData.MarketData> markets, PricesFilter pricesFilter = null)
        {
            if (!markets.Any())
            {
                return;
            }

            if (pricesFilter == null)
            {
                // A new filter makes the request ask for full odds; its updated Last is lost, so
                // incremental reads need a filter kept by the caller.
                pricesFilter = new PricesFilter();
            }

            try
            {
                var res = GetOdds(Convert.ToInt32(markets[0].Event.TypeId), markets.Select(m => Convert.ToInt64(m.Event.Id)), pricesFilter.IsLive, pricesFilter.Last);

                // Stored back so that the next call with the same filter asks only for odds
                // changed since this reply.
                pricesFilter.Last = (long)res.Last;

                // The ids are compared through dynamic, so the comparison is resolved at run time
                // on the ids' actual types; e.g. an int 5 equals a long 5.
                foreach (dynamic c in res.Leagues)
                {
                    var leagueId = c.Id;

                    var marketsByLeague = markets.FindAll(m => (dynamic)m.Event.Competition.Id == leagueId);

                    if (!marketsByLeague.Any())
                    {
                        continue;
                    }

                    foreach (dynamic e in c.Events)
                    {
                        var eventId = e.Id;

                        var marketsByEventAndLeague = marketsByLeague.FindAll(m => (dynamic)m.Event.Id == eventId);

                        if (!marketsByEventAndLeague.Any())
                        {
                            continue;
                        }

                        foreach (dynamic period in e.Periods)
                        {
                            var num = period.Number;
                            // Period 0 is the full match and period 1 the first half; other
                            // periods are ignored.
                            switch (num)
                            {
                                case 0:
                                    GetMatchOdds(period, marketsByEventAndLeague);
                                    break;
                                case 1:
                                    GetHalfTimeOdds(period, marketsByEventAndLeague);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, e.Message);
            }
        }

        /// <summary>
        /// Prices the HALF_TIME moneyline and the FIRST_HALF_GOALS_ totals from period 1. Runners
        /// are created once in a fixed order and later calls only overwrite BackPrices[0], so each
        /// market's runner order must not change between calls.
        /// </summary>
        private void GetHalfTimeOdds(PinnacleData.PeriodType period, List<ExchangeData.MarketData> markets)
        {
            ExchangeData.MarketData market;
            decimal maxMoneyLine;

            market = markets.Find(m => m.Type == "HALF_TIME");
            if (market != null)
            {
                maxMoneyLine = period.MaxMoneyLine;
                // With no moneyline stake limit, prices are left as they were and the market only
                // turns INACTIVE below.
                if (maxMoneyLine > 0)
                {
                    // create runners
                    if (!market.Runners.Any())
                    {
                        // The Draw runner is always created here, but it gets a price slot only
                        // for sport 29.
                        market.Runners.AddRange(new[]
                        {
                            new ExchangeData.RunnerData(0, "Team1"),
                            new ExchangeData.RunnerData(0, "Team2"),
                            new ExchangeData.RunnerData(0, "Draw"),
                        });

                        market.Runners[0].BackPrices.Add(null);
                        market.Runners[1].BackPrices.Add(null);

                        // Sport 29 maps to Soccer in ToBookmakerEventTypeId; only it gets a draw
                        // price.
                        if (Convert.ToInt32(market.Event.TypeId) == 29)
                        {
                            market.Runners[2].BackPrices.Add(null);
                        }
                    }

                    // update
                    market.Id = period.LineId;
                    // Runner 0 takes the home price and runner 1 the away price; the size of each
                    // PriceSize is the period's maximum moneyline stake.
                    market.Runners[0].BackPrices[0] = new PriceSize(period.MoneyLine.Home, maxMoneyLine);
                    market.Runners[1].BackPrices[0] = new PriceSize(period.MoneyLine.Away, maxMoneyLine);

                    if (Convert.ToInt32(market.Event.TypeId) == 29)
                    {
                        market.Runners[2].BackPrices[0] = new PriceSize(period.MoneyLine.Draw, maxMoneyLine);
                    }

                    market.IsUpdated = true;
                }

                // Set even when nothing was updated, so a market whose limit has dropped to 0
                // turns INACTIVE.
                market.Status = maxMoneyLine > 0 ? ExchangeData.MarketStatus.OPEN : ExchangeData.MarketStatus.INACTIVE;
            }

            // Market types carry the points without their dot: a total of 2.5 points is found
            // under "FIRST_HALF_GOALS_25".
            var firstHalfMarkets = markets.FindAll(m => m.Type.StartsWith("FIRST_HALF_GOALS_"));
            if (firstHalfMarkets.Any())
            {
                var maxTotal = (decimal)period.MaxTotal;
                if (maxTotal > 0)
                {
                    foreach (var total in period.Totals)
                    {
                        // The same text, dot kept, names the runners, e.g. "Under 2.5" and "Over
                        // 2.5".
                        string points = total.Points.ToString();
                        market = firstHalfMarkets.Find(m => m.Type == $"FIRST_HALF_GOALS_{points.Replace(".", "")}");
                        if (market != null)
                        {
                            // create runners
                            if (!market.Runners.Any())
                            {
                                market.Runners.AddRange(new[]
                                {
                                    new ExchangeData.RunnerData(0, $"Under {points}"),
                                    new ExchangeData.RunnerData(0, $"Over {points}")
                                });

                                market.Runners[0].BackPrices.Add(null);
                                market.Runners[1].BackPrices.Add(null);
                            }

                            // update
                            market.Id = period.LineId;
                            // As with full-time totals, both runners carry the total's alternate line id.
                            market.Runners.Do(r => r.Id = total.AltLineId);
                            // Runner 0 is always Under and runner 1 Over, matching the order in
                            // which they were created.
                            market.Runners[0].BackPrices[0] = new PriceSize(total.Under, maxTotal);
                            market.Runners[1].BackPrices[0] = new PriceSize(total.Over, maxTotal);
                            market.IsUpdated = true;
                            market.Status = ExchangeData.MarketStatus.OPEN;
                        }
                    }
                }

                // A first-half market not marked updated, e.g. one whose points are no longer
                // offered, turns INACTIVE. IsUpdated is not cleared here, so a market updated in
                // an earlier call stays OPEN unless UpdateMarkets reset it first.
                firstHalfMarkets.Where(m => m.IsUpdated != true).Do(m => m.Status = ExchangeData.MarketStatus.INACTIVE);
            }
        }

        /// <summary>
        /// Prices the full-match markets from period 0. The caller passes only non-empty lists, so
        /// markets[0] exists. A fixture whose home name contains "(Corners)" has its markets under
        /// the corner type names.
        /// </summary>
        private static void GetMatchOdds(PinnacleData.PeriodType period, List<ExchangeData.MarketData> markets)
        {
            bool cornersMarket = markets[0].Event.Home.Contains("(Corners)");
            decimal maxSpread;

            // moneyline
            ExchangeData.MarketData market = markets.Find(m => m.Type == (cornersMarket ? "CORNER_MATCH_BET" : "MATCH_ODDS"));

            // GetMoneyLine ignores a null market, so a fixture without a match-odds market still
            // gets its totals and spreads.
            GetMoneyLine(period, market);

            // totals
            var totalMarkets = markets.FindAll(m => m.Type.StartsWith("OVER_UNDER_"));
            // The format takes the points without their dot: 2.5 gives OVER_UNDER_25, or
            // OVER_UNDER_25_CORNR for corner fixtures.
            GetTotals(period, totalMarkets, (cornersMarket ? "OVER_UNDER_{0}_CORNR" : "OVER_UNDER_{0}"));

            // spreads
            market = markets.Find(m => m.Type == "ASIAN_HANDICAP");
            // One market holds a Team1 and Team2 runner pair for each home handicap offered; the
            // pair is created the first time that handicap appears.
            if (market != null)
            {
                maxSpread = period.MaxSpread;
                if (maxSpread > 0)
                {
                    // All prices are cleared first, so a handicap missing from this reply is left
                    // with a null price instead of a stale one. Every runner created here has
                    // exactly one price slot, which this step needs.
                    market.Runners.Do(r => r.BackPrices[0] = null);
                    foreach (var spread in period.Spreads)
                    {
                        // Both runners are keyed by the home handicap. Example: spreads with home
                        // handicaps -0.5 and -1.0 give four runners, Team1 and Team2 at -0.5 and
                        // at -1.0.
                        decimal hdp = spread.HomeHandicap;
                        if (!market.Runners.FindAll(r => r.Handicap == hdp).Any())
                        {
                            var rs = new ExchangeData.RunnerData[]
                            {
                                new ExchangeData.RunnerData(0, "Team1", hdp),
                                new ExchangeData.RunnerData(0, "Team2", hdp),
                            };

                            rs.Do(r => r.BackPrices.Add(null));
                            market.Runners.AddRange(rs);
                        }

                        // Every spread shares the period's line id; only the runners' ids tell the
                        // alternate lines apart.
                        market.Id = period.LineId;

                        // Both runners of a handicap take that spread's AltLineId as their id.
                        market.Runners.FindAll(r => r.Handicap == hdp).Do(r => r.Id = spread.AltLineId);

                        market.Runners.Find(r => r.Name == "Team1" && r.Handicap == hdp).BackPrices[0] =
                            new PriceSize(spread.Home, maxSpread);

                        market.Runners.Find(r => r.Name == "Team2" && r.Handicap == hdp).BackPrices[0] =
                            new PriceSize(spread.Away, maxSpread);
                    }

                    market.IsUpdated = true;
                }
                // Set even when no spread was read, so a market whose spread limit has dropped to
                // 0 turns INACTIVE.
                market.Status = maxSpread > 0 ? ExchangeData.MarketStatus.OPEN : ExchangeData.MarketStatus.INACTIVE;
            }
        }

        /// <summary>
        /// Shared by the full-match totals and their corner variant, which differ only in the type
        /// format. Each total's points pick the market by type; e.g. points 2.5 with
        /// "OVER_UNDER_{0}" pick OVER_UNDER_25. A market whose points are absent from the reply is
        /// left unpriced.
        /// </summary>
        private static void GetTotals(PinnacleData.PeriodType period, List<ExchangeData.MarketData> totalMarkets, string marketTypeFormat)
        {
            if (totalMarkets.Any())
            {
                ExchangeData.MarketData market;
                var maxTotal = (decimal)period.MaxTotal;
                if (maxTotal > 0)
                {
                    // With no total stake limit, no market is updated, so every one of them turns
                    // INACTIVE below unless an earlier call marked it updated.
                    foreach (var total in period.Totals)
                    {
                        string points = total.Points.ToString();
                        market = totalMarkets.Find(m => m.Type == string.Format(marketTypeFormat, points.Replace(".", "")));
                        if (market != null)
                        {
                            // create runners
                            if (!market.Runners.Any())
                            {
                                market.Runners.AddRange(new[]
                                {
                                    new ExchangeData.RunnerData(0, $"Under {points}"),
                                    new ExchangeData.RunnerData(0, $"Over {points}")
                                });

                                market.Runners[0].BackPrices.Add(null);
                                market.Runners[1].BackPrices.Add(null);
                            }

                            // update
                            market.Id = period.LineId;
                            // Both runners carry the total's alternate line id, so Under and Over
                            // share one id.
                            market.Runners.Do(r => r.Id = total.AltLineId);
                            market.Runners[0].BackPrices[0] = new PriceSize(total.Under, maxTotal);
                            market.Runners[1].BackPrices[0] = new PriceSize(total.Over, maxTotal);
                            market.IsUpdated = true;
                            market.Status = ExchangeData.MarketStatus.OPEN;
                        }
                    }
                }

                // Markets not marked updated turn INACTIVE; see UpdateMarkets for how the mark is
                // reset.
                totalMarkets.Where(m => m.IsUpdated != true).Do(m => m.Status = ExchangeData.MarketStatus.INACTIVE);
            }
        }

        /// <summary>
        /// Fills a two-way or, for sport 29, three-way moneyline; a null market is left alone.
        /// </summary>
        private static void GetMoneyLine(PinnacleData.PeriodType period, ExchangeData.MarketData market)
        {
            decimal maxMoneyLine;
            if (market != null)
            {
                maxMoneyLine = period.MaxMoneyLine;
                // With no moneyline stake limit, prices are left as they were and only the status
                // changes below.
                if (maxMoneyLine > 0)
                {
                    // create runners
                    if (!market.Runners.Any())
                    {
                        market.Runners.AddRange(new[]
                        {
                            new ExchangeData.RunnerData(0, "Team1"),
                            new ExchangeData.RunnerData(0, "Team2"),
                        });

                        market.Runners[0].BackPrices.Add(null);
                        market.Runners[1].BackPrices.Add(null);

                        // Unlike HALF_TIME, the Draw runner exists here only for sport 29, so
                        // other sports have two runners.
                        if (Convert.ToInt32(market.Event.TypeId) == 29)
                        {
                            market.Runners.Add(new ExchangeData.RunnerData(0, "Draw"));
                            market.Runners[2].BackPrices.Add(null);
                        }
                    }

                    // update
                    market.Id = period.LineId;
                    // Home goes to runner 0 and away to runner 1; the size is the period's maximum
                    // moneyline stake.
                    market.Runners[0].BackPrices[0] = new PriceSize(period.MoneyLine.Home, maxMoneyLine);
                    market.Runners[1].BackPrices[0] = new PriceSize(period.MoneyLine.Away, maxMoneyLine);

                    if (Convert.ToInt32(market.Event.TypeId) == 29)
                    {
                        market.Runners[2].BackPrices[0] = new PriceSize(period.MoneyLine.Draw, maxMoneyLine);
                    }

                    market.IsUpdated = true;
                }

                // Set even when nothing was updated, so a dropped limit turns the market INACTIVE.
                market.Status = maxMoneyLine > 0 ? ExchangeData.MarketStatus.OPEN : ExchangeData.MarketStatus.INACTIVE;
            }
        }

        /// <summary>
        /// Places a bet on a line read with GetLine; a null LineId is sent as 0.
        /// </summary>
        public bool PlaceBet(PinnacleData.GetLineResponse line, ExchangeData.Event @event, ExchangeData.Order bet, PinnacleEnums.BetType betType, PinnacleEnums.SideType? sideType = null,
            PinnacleEnums.TeamType? teamType = null, int periodNumber = 0)
        {
            return PlaceBet(line.LineId ?? 0, line.AltLineId, @event, bet, betType, sideType, teamType, periodNumber);
        }

        /// <summary>
        /// Posts a straight bet with explicit line, side and team. The stake is sent as the amount
        /// risked and better odds are accepted. Every call gets a new UniqueRequestId, so calling
        /// again sends a separate request, not a repeat of the first.
        /// </summary>
        public bool PlaceBet(long lineId, long? altLineId, ExchangeData.Event @event, ExchangeData.Order bet, PinnacleEnums.BetType betType, PinnacleEnums.SideType? sideType = null,
            PinnacleEnums.TeamType? teamType = null, int periodNumber = 0)
        {
            var placeBetRequest = NewRequest(Method.POST, "bets/straight");

            PinnacleData.PlaceBetRequest data;
            placeBetRequest.AddJsonBody(data = new PinnacleData.PlaceBetRequest
            {
                AcceptBetterLine = true,
                LineId = lineId,
                AltLineId = altLineId,
                BetType = betType,
                CustomerReference = null,
                EventId = @event.Id,
                OddsFormat = PinnacleEnums.OddsFormat.DECIMAL,
                PeriodNumber = periodNumber,
                UniqueRequestId = Guid.NewGuid(),
                Stake = bet.Size,
                WinRiskType = PinnacleEnums.WinRiskType.Risk,
                SportId = @event.TypeId,
                TeamType = teamType,
                SideType = sideType
            });

            LazyAnotarLogger.Value.Debug("\r\n{@PlaceBetRequest}", data);

            // The outcome is written onto the order as well as returned; see BetIsPlaced.
            return BetIsPlaced(placeBetRequest, bet);
        }

        /// <summary>
        /// Builds the bet from a market that GetMarkets or price updates have given a line id. A
        /// null bet returns true without any request.
        /// </summary>
        public override bool PlaceBet(ExchangeData.MarketData market, ExchangeData.Order bet, string strategy = null, bool async = false)
        {
            if (bet == null)
            {
                return true;
            }

            var placeBetRequest = NewRequest(Method.POST, "bets/place");

            PinnacleData.PlaceBetRequest data;
            // The period is 1 for any type containing "HALF" (HALF_TIME, FIRST_HALF_GOALS_...),
            // else 0. A positive SelectionId is sent as the alternate line id, and the selection's
            // name decides team and side.
            placeBetRequest.AddJsonBody(data = new PinnacleData.PlaceBetRequest
            {
                AcceptBetterLine = true,
                AltLineId = (int?)bet.If(b => b.SelectionId > 0)?.SelectionId,
                BetType = GetBetType(market.Type),
                CustomerReference = null,
                EventId = market.Event.Id,
                LineId = market.Id,
                OddsFormat = PinnacleEnums.OddsFormat.DECIMAL,
                PeriodNumber = market.Type.Contains("HALF") ? 1 : 0,
                UniqueRequestId = Guid.NewGuid(),
                Stake = bet.Size,
                WinRiskType = PinnacleEnums.WinRiskType.Risk,
                SportId = market.Event.TypeId,
                TeamType = GetTeamType(market.Type, bet.Selection.With(s => s.Name)),
                SideType = GetSide(market.Type, bet.Selection.With(s => s.Name))
            });

            LazyAnotarLogger.Value.Debug("\r\n{@PlaceBetRequest}", data);

            return BetIsPlaced(placeBetRequest, bet);
        }

        /// <summary>
        /// Executes a placement request on the v2 client and records the outcome on the order.
        /// IsPlaced is false only for PROCESSED_WITH_ERROR, or for ACCEPTED without a bet id. Other
        /// statuses, such as a pending one, keep IsPlaced true but store the status name as error
        /// text.
        /// </summary>
        private bool BetIsPlaced(IRestRequest request, ExchangeData.Order bet)
        {
            IRestResponse<PinnacleData.PlaceBetResponse> response = _client2.Execute<PinnacleData.PlaceBetResponse>(request);
            // No answer or an unreadable one counts as a refused bet.
            var placeBetResponse = response.Data ?? new PinnacleData.PlaceBetResponse
                { Status = PinnacleEnums.PlaceBetResponseStatus.PROCESSED_WITH_ERROR, ErrorCode = $"{(int)response.StatusCode} {response.ErrorMessage}" };

            LazyAnotarLogger.Value.Debug("\r\n{@PlaceBetResponse}", placeBetResponse);

            bet.IsPlaced = placeBetResponse.Status != PinnacleEnums.PlaceBetResponseStatus.PROCESSED_WITH_ERROR;

            if (placeBetResponse.Status == PinnacleEnums.PlaceBetResponseStatus.ACCEPTED)
            {
                if (placeBetResponse.BetId == null)
                {
                    LazyAnotarLogger.Value.Error(response.ErrorException, response.ErrorMessage + " " + response.Content);
                    bet.IsPlaced = false;
                }
                else
                {
                    bet.SetMatched(0);
                }
            }
            else
            {
                bet.ErrorText = placeBetResponse.Status.ToString();
            }

            // A failed bet is marked unsuccessful and reported as ASYNC_PLACE_BET_FAILED with the
            // reply's error code.
            if (!bet.IsPlaced)
            {
                bet.IsSuccess = false;
                ProcessError(ExchangeErrorEnum.ASYNC_PLACE_BET_FAILED, placeBetResponse.ErrorCode.ToString());
            }

            // Overwritten even on failure, so a refused bet ends with the reply's bet id, possibly
            // null.
            bet.Id = placeBetResponse.BetId;

            return bet.IsPlaced;
        }

        /// <summary>
        /// Only total types have a side: a runner named "Under 2.5" gives Under, and any other
        /// name, such as "Over 2.5", gives Over. Other types give null.
        /// </summary>
        private PinnacleEnums.SideType? GetSide(string type, string name)
        {
            PinnacleEnums.SideType? result = null;
            if (type.Contains("TOTAL_POINTS") || type.StartsWith("OVER_UNDER_") || type.StartsWith("FIRST_HALF_GOALS_"))
            {
                result = name.StartsWith("Under") ? PinnacleEnums.SideType.Under : PinnacleEnums.SideType.Over;
            }
            return result;
        }

        /// <summary>
        /// Names Team1, Team2 and Draw map to their team; any other name, such as a total's "Under
        /// 2.5", gives null. Only the exact type TOTAL_POINTS is skipped.
        /// </summary>
        private PinnacleEnums.TeamType? GetTeamType(string type, string name)
        {
            PinnacleEnums.TeamType? result = null;
            if (type != "TOTAL_POINTS")
            {
                switch (name)
                {
                    case "Team1":
                        result = PinnacleEnums.TeamType.Team1;
                        break;
                    case "Team2":
                        result = PinnacleEnums.TeamType.Team2;
                        break;
                    case "Draw":
                        result = PinnacleEnums.TeamType.Draw;
                        break;

                }
            }
            return result;
        }

        /// <summary>
        /// The four moneyline types give MoneyLine and ASIAN_HANDICAP gives Spread. Every other
        /// type, including OVER_UNDER_ and FIRST_HALF_GOALS_ markets, falls through to
        /// Total_Points.
        /// </summary>
        private PinnacleEnums.BetType GetBetType(string type)
        {
            if (new[] { "CORNER_MATCH_BET",
                    "MATCH_ODDS",
                    "HALF_TIME",
                    "MONEY_LINE"
                }.Any(t => type == t))
            {
                return PinnacleEnums.BetType.MoneyLine;
            }
            if (type == "ASIAN_HANDICAP")
            {
                return PinnacleEnums.BetType.Spread;
            }
            return PinnacleEnums.BetType.Total_Points;
        }

        /// <summary>
        /// Returns the deserialized reply of the in-running request, which carries no body.
        /// </summary>
        public GetInRunningResponse GetInRunning()
        {
            var getInRunningRequest = NewRequest(Method.GET, "inrunning");
            getInRunningRequest.JsonSerializer = null;

            var getInRunningResult = _client1.Execute<GetInRunningResponse>(getInRunningRequest);

            return getInRunningResult.Data;
        }

        // Pinnacle quotes decimal odds to three places, so its ladder moves in steps of 0.001.
        private const decimal PriceStep = 0.001m;
        /// <summary>
        /// Upper end of the ladder; NormalizePrice, GetNextPrice and GetPrevPrice never go past it.
        /// </summary>
        public override decimal MaxPrice => 1000;
        /// <summary>
        /// The lowest price is one step above evens, i.e. 1.001.
        /// </summary>
        public override decimal MinPrice => 1 + PriceStep;
        // Each line has its own stake limits (GetLine's MinRiskStake, MaxRiskStake); 1 is the floor.
        public override decimal MinSize => 1;

        /// <summary>
        /// Examples: GetPrevPrice(1.001) stays 1.001, and GetNextPrice(1.5004) first floors the
        /// price to 1.500 and then gives 1.501.
        /// </summary>
        public override decimal GetPrevPrice(decimal price) => Math.Max(MinPrice, NormalizePrice(price) - PriceStep);
        public override decimal GetNextPrice(decimal price) => Math.Min(MaxPrice, NormalizePrice(price) + PriceStep);
        // An off-ladder price takes the nearest lower tick, kept within MinPrice..MaxPrice.
        public override decimal NormalizePrice(decimal price) => Math.Min(MaxPrice, Math.Max(MinPrice, Math.Floor(price / PriceStep) * PriceStep));
        /// <summary>
        /// Counts ticks between the normalized prices in either order; e.g. back 1.95 and lay 2.05
        /// are 0.1 apart, which is 100 ticks.
        /// </summary>
        public override int GetSpread(decimal back, decimal lay) => (int)(Math.Abs(NormalizePrice(lay) - NormalizePrice(back)) / PriceStep);
        // Pinnacle offers back prices only, so a runner without a lay price has the 1000 ticks of a missing side.
        public override int GetSpread(RunnerData runner) => runner.BestBack == 0 || runner.BestLay == 0 ? 1000 : GetSpread(runner.BestBack, runner.BestLay);
        /// <summary>
        /// Always three decimals, e.g. 2.5 gives "2.500", using the current culture's separator.
        /// </summary>
        public override string PriceToString(decimal price) => price.ToString("0.000");

        // Running bets (accepted or pending acceptance) and settled bets come from GET bets with
        // betlist, over the filter's dates, else the 30 days up to tomorrow.
        public override List<ExchangeData.Order> GetCurrentBets(BetFilter betFilter = null) => GetBets(PinnacleEnums.BetListType.Running, betFilter);
        /// <summary>
        /// Same query as GetCurrentBets with the settled list.
        /// </summary>
        public override List<ExchangeData.Order> GetClearedOrders(BetFilter betFilter = null) => GetBets(PinnacleEnums.BetListType.Settled, betFilter);

        /// <summary>
        /// Without a filter, the window ends one day after now (UTC) and starts 30 days before that
        /// end. Filter dates go through ToUniversalTime, so an unspecified kind is taken as local,
        /// and both ends are sent with a trailing Z.
        /// </summary>
        private List<ExchangeData.Order> GetBets(PinnacleEnums.BetListType betList, BetFilter betFilter)
        {
            var to = (betFilter?.To ?? DateTime.UtcNow.AddDays(1)).ToUniversalTime();
            var from = (betFilter?.From ?? to.AddDays(-30)).ToUniversalTime();
            var response = _client1.Execute(NewRequest(Method.GET, $"bets?betlist={betList.ToString().ToUpper()}&fromDate={from:yyyy-MM-ddTHH:mm:ss}Z&toDate={to:yyyy-MM-ddTHH:mm:ss}Z"));
            // A failed request is reported as OTHER_ERROR and yields an empty list, not an
            // exception.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                ProcessError(ExchangeErrorEnum.OTHER_ERROR, response.Content);
                return new List<ExchangeData.Order>();
            }

            return JsonConvert.DeserializeObject<PinnacleData.GetBetsResponse>(response.Content).Bets.Select(b =>
            {
                // Every bet comes back as a placed, successful back order; its risk becomes the
                // size, and a null WinLoss gives a profit and loss of 0.
                var order = new ExchangeData.Order
                {
                    Id = b.BetId, Price = b.Price, Size = b.Risk, Side = BetSide.Back, PlacedDate = b.PlacedAt.ToLocalTime(),
                    ProfitAndLoss = b.WinLoss ?? 0, IsPlaced = true, IsSuccess = true
                };
                // A bet pending acceptance is not matched yet.
                order.SetMatched(b.BetStatus == PinnacleEnums.BetStatus.PENDING_ACCEPTANCE ? order.Size : 0);
                return order;
            }).ToList();
        }

        // Pinnacle has no statements, market profit and loss, sessions, cancelling or changing of bets.
        public override List<StatementReport> GetAccountStatements(StatementFilter filter) => throw new NotSupportedException();
        public override void GetMarketsProfitAndLoss(List<ExchangeData.MarketData> markets) => throw new NotSupportedException();
        public override void SetSessionToken(string sessionToken) => throw new NotSupportedException();
        public override bool CancelBets(BetFilter betFilter) => throw new NotSupportedException();
        public override bool CancelAllBetsOnMarket(object marketId) => throw new NotSupportedException();
        public override bool ModifyBets(object marketId, List<ExchangeData.Order> bets, string strategy = null) => throw new NotSupportedException();

        // The top of Pinnacle's tree is its sports; their fixtures come from GetEvents.
        public override IEnumerable<ExchangeData.Event> GetNavigationTree(IEnumerable<object> eventFilter = null) =>
            GetTopLevelEvents().Where(e => eventFilter == null || eventFilter.Any(id => Convert.ToString(id) == Convert.ToString(e.Id)));

        /// <summary>
        /// Only sport id 29 has an event type here; the id is compared as text, so 29 and "29" both
        /// match.
        /// </summary>
        public override EventType ToBookmakerEventTypeId(object eventTypeId)
        {
            // Pinnacle's sport 29 is soccer, the one sport whose markets get a draw. Others throw
            // ArgumentException as in BetfairProvider.
            if (Convert.ToString(eventTypeId) == "29") return EventType.Soccer;
            throw new ArgumentException();
        }

        // Markets are remembered so that PlaceBets can find each bet's market from its id.
        private readonly List<ExchangeData.MarketData> _markets = new List<ExchangeData.MarketData>();

        /// <summary>
        /// The markets of the filter's fixtures (GetEvents, so EventTypeIds is required) that have
        /// odds: from period 0 MATCH_ODDS (CORNER_MATCH_BET for corner fixtures), ASIAN_HANDICAP and
        /// OVER_UNDER_{points}; from period 1 HALF_TIME and FIRST_HALF_GOALS_{points}. Each market's
        /// id is its period's line id; GetMarketsPrices fills its runners.
        /// </summary>
        public override List<ExchangeData.MarketData> GetMarkets(MarketFilter marketFilter = null)
        {
            // The filter is required, since it is dereferenced here and in GetEvents. Event ids
            // are compared as text, so 123 and "123" match.
            var events = GetEvents(marketFilter, false).Where(e => marketFilter.EventIds == null || marketFilter.EventIds.Any(id => Convert.ToString(id) == Convert.ToString(e.Id))).ToList();
            var result = new List<ExchangeData.MarketData>();
            if (!events.Any())
            {
                return result;
            }

            // A single odds request for the first event's sport; GetOdds sends at most the first
            // 100 event ids.
            var odds = GetOdds(Convert.ToInt32(events[0].TypeId), events.Select(e => Convert.ToInt64(e.Id)));
            foreach (var oddsEvent in odds.Leagues.SelectMany(l => l.Events))
            {
                // Odds for events outside the filtered list are skipped.
                var @event = events.FirstOrDefault(e => Convert.ToInt64(e.Id) == oddsEvent.Id);
                if (@event == null) continue;
                var corners = @event.Home.Contains("(Corners)");
                // Only periods 0 (full match) and 1 (first half) yield markets, matching what
                // GetMarketsPrices can price.
                foreach (var period in oddsEvent.Periods.Where(p => p.Number <= 1))
                {
                    var types = new List<string>();
                    // Example: a period 0 of a non-corner fixture with moneyline, spreads and
                    // totals 2.5 and 3.5 gives MATCH_ODDS, ASIAN_HANDICAP, OVER_UNDER_25 and
                    // OVER_UNDER_35.
                    if (period.MaxMoneyLine > 0) types.Add(period.Number == 0 ? (corners ? "CORNER_MATCH_BET" : "MATCH_ODDS") : "HALF_TIME");
                    if (period.Number == 0 && period.MaxSpread > 0 && period.Spreads?.Any() == true) types.Add("ASIAN_HANDICAP");
                    if (period.MaxTotal > 0 && period.Totals != null)
                        types.AddRange(period.Totals.Select(t => string.Format(period.Number == 0 ? (corners ? "OVER_UNDER_{0}_CORNR" : "OVER_UNDER_{0}") : "FIRST_HALF_GOALS_{0}", t.Points.ToString().Replace(".", ""))));
                    // Every market of one period gets the period's line id as its id, so PlaceBets
                    // has to tell them apart by the runner that holds the selection.
                    result.AddRange(types.Select(t => new ExchangeData.MarketData(period.LineId, this)
                    {
                        Name = t, Type = t, Event = @event, IsHandicapMarket = t == "ASIAN_HANDICAP"
                    }));
                }
            }

            // The type filter runs before the count limit; a MaxResults of 0 makes Take return no
            // markets.
            result = result.Where(m => marketFilter.TypeCodes == null || marketFilter.TypeCodes.Contains(m.Type)).Take(marketFilter.MaxResults).ToList();
            // Remembered markets of the returned events are replaced by the new ones, while
            // markets of other events stay.
            _markets.RemoveAll(m => result.Any(r => Equals(r.Event.Id, m.Event.Id)));
            _markets.AddRange(result);
            return result;
        }

        public override IEnumerable<ExchangeData.Event> GetEvents(MarketFilter filter) => GetEvents(filter, false);

        /// <summary>
        /// Groups the markets GetMarkets returns by type and counts each group, with the same
        /// filter requirements.
        /// </summary>
        public override IEnumerable<MarketType> GetMarketTypes(MarketFilter marketFilter) =>
            GetMarkets(marketFilter).GroupBy(m => m.Type).Select(g => new MarketType(g.Key, g.Count()));

        /// <summary>Adds the filter's markets that the list lacks (same event and type); every market starts as not updated.</summary>
        public override void UpdateMarkets(IList<ExchangeData.MarketData> markets, MarketFilter marketFilter = null)
        {
            // Clearing the mark lets the next pricing pass set every total or first-half total
            // that it does not refresh to INACTIVE.
            markets.Do(m => m.IsUpdated = false);
            // Markets already in the list, matched by event id and type, keep their objects and
            // runners; only new ones are appended.
            GetMarkets(marketFilter).Where(n => !markets.Any(m => Equals(m.Event.Id, n.Event.Id) && m.Type == n.Type)).ToList().ForEach(markets.Add);
        }

        // A market's runners and status come with its odds.
        public override void FillMarketData(ExchangeData.MarketData marketData)
        {
            // Runners are cleared so the pricing code rebuilds them in its fixed order before
            // writing prices by index.
            marketData.Runners.Clear();
            GetMarketPrices(marketData);
        }

        /// <summary>
        /// The list is copied only to fit GetMarketsPrices; the MarketData objects themselves are
        /// updated.
        /// </summary>
        public override void UpdateMarketsStatus(IList<ExchangeData.MarketData> markets) => GetMarketsPrices(markets.ToList());

        /// <summary>
        /// The parent market is added if missing, so all markets are priced together in one
        /// request.
        /// </summary>
        public override void GetGroupsCommonValues(IEnumerable<ExchangeData.MarketData> res, ExchangeData.MarketData parentGroup)
        {
            var markets = res.ToList();
            if (parentGroup != null && !markets.Contains(parentGroup))
                markets.Add(parentGroup);
            GetMarketsPrices(markets);
        }

        /// <summary>
        /// Pinnacle takes one bet a request: each bet goes through PlaceBet on the market with this
        /// id (of those GetMarkets gave) that holds its selection. True when every bet was placed.
        /// </summary>
        public override bool PlaceBets(object marketId, List<ExchangeData.Order> bets, string customerStrategyRef = null, bool async = false)
        {
            // Equals compares boxed values, so marketId must have the same type as the markets' Id
            // as well as the same value.
            var markets = _markets.FindAll(m => Equals((object)m.Id, marketId));
            // Each bet's selection must be a runner of one of these markets, found through
            // Contains, or First throws. ToList makes every bet go out before All checks the
            // results, so one failure does not stop the others.
            return bets.Select(b => PlaceBet(markets.First(m => m.Runners.Contains(b.Selection)), b, customerStrategyRef, async)).ToList().All(placed => placed);
        }
    }
}
