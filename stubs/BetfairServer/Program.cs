// Stands in for Betfair's servers (not reachable here) on 127.0.0.1: the identity service
// (/api/login, keepAlive, logout), the JSON-RPC betting and account services
// (/exchange/{betting|account}/json-rpc/v1; either path answers every operation), the navigation
// menu (/exchange/betting/rest/v1/en/navigation/menu.json) and the live-score timeline
// (/inplayservice/v1/eventTimeline?eventId=). Seeded from seed.json beside it; sessions, orders and
// balances live in memory. A bet is matched against the seed's prices (taking their size) and the
// rest is left unmatched. A market that takes no bets or funds that do not cover them fail the whole
// placeOrders report; an instruction it refuses (runner, price off the ladder, stake) is reported as
// failed inside a SUCCESS report while the others are placed. listScores and listEventResults (not
// Betfair's own) answer from the seed's timelines; listScores refuses an account marked noScores.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BetfairServer;

public static class StandIn
{
    /// <summary>Starts the stand-in on the given address (e.g. http://127.0.0.1:5090) and returns at once.</summary>
    public static WebApplication Start(string url)
    {
        var app = Build(new[] { "--urls", url });
        app.Start();
        return app;
    }

    public static void Main(string[] args) =>
        Build(args.Contains("--urls") ? args : args.Concat(new[] { "--urls", "http://127.0.0.1:5090" }).ToArray()).Run();

    static readonly JsonSerializerSettings Settings = new() { NullValueHandling = NullValueHandling.Ignore, DateParseHandling = DateParseHandling.None };

    static IResult Json(object o) => Results.Content(JsonConvert.SerializeObject(o, Settings), "application/json");

    static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var ex = new Exchange(JsonConvert.DeserializeObject<JObject>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), Settings));
        app.MapPost("/api/{op}", async (string op, HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            lock (ex) return Json(ex.Identity(op, form?["username"], form?["password"], req.Headers["X-Application"], req.Headers["X-Authentication"]));
        });
        app.MapPost("/exchange/{service}/json-rpc/v1", async (HttpRequest req) =>
        {
            var call = JsonConvert.DeserializeObject<JObject>(await new StreamReader(req.Body).ReadToEndAsync(), Settings);
            var method = (string)call["method"] ?? "";
            try
            {
                lock (ex) return Json(new { jsonrpc = "2.0", result = ex.Rpc(method[(method.LastIndexOf('/') + 1)..], call["params"] as JObject ?? new JObject(), req.Headers["X-Application"], req.Headers["X-Authentication"]), id = call["id"] });
            }
            catch (Fault f)
            {
                var name = method.StartsWith("AccountAPING") ? "AccountAPINGException" : "APINGException";
                var data = f.Code == -32601 ? null : new Dictionary<string, object> { ["exceptionname"] = name, [name] = new { errorCode = f.Message, errorDetails = f.Message, requestUUID = Guid.NewGuid() } };
                return Json(new { jsonrpc = "2.0", error = new { code = f.Code, message = f.Code == -32601 ? "Method not found" : "ANGX-0001", data }, id = call["id"] });
            }
        });
        app.MapGet("/exchange/betting/rest/v1/{lang}/navigation/menu.json", (HttpRequest req) =>
        {
            lock (ex) return ex.User(req.Headers["X-Authentication"]) == null ? Results.Unauthorized() : Json(ex.Menu());
        });
        app.MapGet("/inplayservice/v1/eventTimeline", (string eventId) => ex.Timeline(eventId) is JToken t ? Json(t) : Results.NotFound());
        return app;
    }
}

class Fault(string error, int code = -32099) : Exception(error)
{
    public int Code => code;
}

class Bet
{
    /// <summary>
    /// Persistence is stored and reported back, but nothing acts on it: on Betfair unmatched LAPSE
    /// bets lapse when the market turns in-play, while here no bet ever lapses and sizeLapsed is
    /// always 0.
    /// </summary>
    public string Id, MarketId, User, Side, Persistence, Ref;
    public long Sel;
    public double Price, Size, Matched, Avg, Cancelled;
    public DateTime Placed = DateTime.UtcNow, MatchedAt;
    public double Remaining => Math.Round(Size - Matched - Cancelled, 2);
    public double Liability => Side == "BACK" ? Remaining : Remaining * (Price - 1);
}

class Exchange(JObject seed)
{
    readonly Dictionary<string, string> _sessions = new();
    readonly List<Bet> _bets = new();
    long _nextBet = 300000;

    IEnumerable<JObject> Markets => seed["markets"].Cast<JObject>();
    JObject Market(object id) => Markets.FirstOrDefault(m => (string)m["marketId"] == id?.ToString());
    JToken Find(string list, JToken id) => seed[list].FirstOrDefault(x => (string)x["id"] == (string)id);
    JToken Event(JToken m) => Find("events", m["event"]);
    JObject Account(string user) => seed["users"].Cast<JObject>().First(u => (string)u["username"] == user);
    public string User(string token) => token != null && _sessions.TryGetValue(token, out var u) ? u : null;
    public JToken Timeline(string eventId) => seed["timelines"]?[eventId ?? ""];

    static string Status(JToken r) => (string)r["status"] ?? "ACTIVE";
    static double Sum(JToken ladder) => ladder?.Sum(l => (double)l[1]) ?? 0;
    static double Total(JToken m) => m["runners"].Sum(r => Sum(r["traded"]));
    static double R2(double v) => Math.Round(v, 2);
    static DateTime D(JToken t) => t.Type == JTokenType.Date ? ((DateTime)t).ToUniversalTime() : DateTime.Parse((string)t, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
    static IEnumerable<object> Levels(JToken ladder, int depth) => (ladder ?? new JArray()).Take(depth).Select(l => new { price = (double)l[0], size = (double)l[1] });
    static HashSet<string> Set(JToken t) => t is JArray { Count: > 0 } a ? a.Select(x => (string)x).ToHashSet() : null;
    static bool In(JToken f, string key, JToken v) => Set(f?[key]) is not { } s || s.Contains((string)v);
    static bool Between(JToken range, JToken date) =>
        (range?["from"] == null || D(date) >= D(range["from"])) && (range?["to"] == null || D(date) <= D(range["to"]));

    static readonly double[] Bands = { 2, .01, 3, .02, 4, .05, 6, .1, 10, .2, 20, .5, 30, 1, 50, 2, 100, 5, 1000, 10 };

    /// <summary>Betfair's price ladder: 1.01 to 1000 in steps that widen with the price.</summary>
    static bool OnLadder(double p)
    {
        for (var i = 0; i < Bands.Length; i += 2)
            if (p <= Bands[i])
                return p >= 1.01 && Math.Abs(p / Bands[i + 1] - Math.Round(p / Bands[i + 1])) < 1e-6;
        return false;
    }

    public object Identity(string op, string user, string password, string appKey, string token)
    {
        if (op == "login")
        {
            var u = seed["users"].FirstOrDefault(x => (string)x["username"] == user && (string)x["password"] == password);
            if (u == null)
                return new { token = "", product = appKey, status = "FAIL", error = "INVALID_USERNAME_OR_PASSWORD" };
            token = Guid.NewGuid().ToString("N");
            _sessions[token] = user;
            return new { token, product = appKey, status = "SUCCESS", error = "" };
        }
        var ok = User(token) != null && op is "keepAlive" or "logout";
        if (ok && op == "logout")
            _sessions.Remove(token);
        return new { token, product = appKey, status = ok ? "SUCCESS" : "FAIL", error = ok ? "" : "NO_SESSION" };
    }

    public object Rpc(string op, JObject p, string appKey, string token)
    {
        var u = User(token);
        // A request with no application key gets through, and one with no session token gets
        // INVALID_SESSION_INFORMATION; Betfair answers these with NO_APP_KEY and NO_SESSION.
        if (appKey != null && !seed["appKeys"].Any(k => (string)k == appKey) && op != "getVendorClientId")
            throw new Fault("INVALID_APP_KEY");
        if (u == null && op != "getVendorClientId")
            throw new Fault("INVALID_SESSION_INFORMATION");
        var f = p["filter"];
        switch (op)
        {
            case "listEventTypes":
                return Select(f, u).GroupBy(m => (string)m["eventType"]).Select(g => new { eventType = Find("eventTypes", g.Key), marketCount = g.Count() });
            case "listEvents":
                return Select(f, u).GroupBy(m => (string)m["event"]).Select(g => new { @event = Event(g.First()), marketCount = g.Count() });
            case "listEventResults":
                return Select(f, u, true).GroupBy(m => (string)m["event"]).Where(g => Timeline(g.Key) != null).Select(g => new
                {
                    @event = Event(g.First()), marketCount = g.Count(), score = $"{Timeline(g.Key)["score"]["home"]["score"]}-{Timeline(g.Key)["score"]["away"]["score"]}"
                });
            case "listCompetitions":
                return Select(f, u).Where(m => m["competition"] != null).GroupBy(m => (string)m["competition"]).Select(g => (c: Find("competitions", g.Key), n: g.Count())).Select(x => new
                {
                    competition = new { id = x.c["id"], name = x.c["name"] }, marketCount = x.n, competitionRegion = x.c["region"]
                });
            case "listMarketTypes":
                return Select(f, u).GroupBy(m => (string)m["marketType"]).Select(g => new { marketType = g.Key, marketCount = g.Count() });
            case "listMarketCatalogue":
                // maxResults is optional here, defaulting to 1000, where Betfair requires it; the
                // sort parameter is not read, so markets always come earliest first.
                return Select(f, u).OrderBy(m => D(m["marketStartTime"])).Take((int?)p["maxResults"] ?? 1000).Select(m => Catalogue(m, p["marketProjection"]));
            case "listMarketBook":
                return p["marketIds"].Select(Market).Where(m => m != null).Select(m => Book(m, p["priceProjection"]));
            case "listScores":
                if ((bool?)Account(u)["noScores"] == true)
                    throw new Fault("ACCESS_DENIED");
                return p["eventIds"].Select(e => (e, t: Timeline((string)e))).Where(x => x.t != null).Select(x => new
                {
                    eventId = x.e, marketId = Markets.First(m => (string)m["event"] == (string)x.e)["marketId"],
                    status = (string)x.t["inPlayMatchStatus"] == "Finished" ? "FINISHED" : "IN_PLAY", currentPeriod = x.t["inPlayMatchStatus"],
                    homeScore = new { score = (int)x.t["score"]["home"]["score"] }, awayScore = new { score = (int)x.t["score"]["away"]["score"] }
                });
            case "placeOrders":
                return Place(u, p);
            case "cancelOrders":
                return Cancel(u, p);
            case "replaceOrders":
                return Replace(u, p);
            case "updateOrders":
                return Report(p, p["instructions"].Select(i =>
                {
                    if (Own(u, i, p) is not { Remaining: > 0 } b)
                        return Failed(i, "BET_TAKEN_OR_LAPSED");
                    b.Persistence = (string)i["newPersistenceType"];
                    return R(new { status = "SUCCESS", instruction = i, betId = b.Id });
                }));
            case "listCurrentOrders":
                return Current(u, p);
            case "listClearedOrders":
                return Cleared(u, p);
            case "listMarketProfitAndLoss":
                // commissionApplied is always 0, and the includeSettledBets and netOfCommission
                // options are not read; ifWin counts the matched part of every bet the user placed
                // on the market.
                return p["marketIds"].Select(Market).Where(m => m != null).Select(m => new
                {
                    marketId = m["marketId"], commissionApplied = 0,
                    profitAndLosses = m["runners"].Select(r => new { selectionId = r["selectionId"], ifWin = R2(Pnl(Open(u, m), (long)r["selectionId"])) })
                });
            case "getAccountFunds":
                var exposure = R2(Exposure(u));
                // retainedCommission, exposureLimit and wallet are fixed values here, and the
                // balance never moves with settled bets; only exposure follows this session's
                // bets.
                return new
                {
                    availableToBetBalance = R2((double)Account(u)["balance"] + exposure), exposure, retainedCommission = 0, exposureLimit = -10000,
                    discountRate = Account(u)["discountRate"], pointsBalance = Account(u)["pointsBalance"], wallet = "UK"
                };
            case "getAccountDetails":
                return new JObject(((JObject)Account(u)["details"]).Properties()) { ["discountRate"] = Account(u)["discountRate"], ["pointsBalance"] = Account(u)["pointsBalance"] };
            case "getVendorClientId":
                return seed["vendorClientId"];
            case "getAccountStatements":
                var inc = (string)p["includeItem"] ?? "ALL";
                return Page(Account(u)["statement"].Where(s =>
                {
                    var n = (string)s["legacyData"]["marketName"];
                    var transfer = n is "DEPOSIT" or "WITHDRAWAL";
                    return (inc == "ALL" || (inc == "DEPOSITS_WITHDRAWALS" ? transfer : inc == "EXCHANGE" && !transfer && n != "DEBIT")) && Between(p["itemDateRange"], s["itemDate"]);
                }), p, 100, "accountStatement");
            case "getApplicationSubscriptionHistory":
                return seed["subscriptions"];
            case "activateApplicationSubscription":
                var sub = seed["subscriptions"].FirstOrDefault(s => (string)s["subscriptionToken"] == (string)p["subscriptionToken"]) ?? throw new Fault("INVALID_INPUT_DATA");
                sub["subscriptionStatus"] = "ACTIVATED";
                sub["activationDateTime"] = DateTime.UtcNow;
                return "SUCCESS";
            default:
                throw new Fault(op, -32601);
        }
    }

    /// <summary>The markets a MarketFilter selects; closed ones only by id or when asked for.</summary>
    IEnumerable<JObject> Select(JToken f, string u, bool closed = false) => Markets.Where(m =>
        (closed || (string)m["status"] != "CLOSED" || Set(f?["marketIds"]) != null)
        && In(f, "eventTypeIds", m["eventType"]) && In(f, "eventIds", m["event"]) && In(f, "competitionIds", m["competition"]) && In(f, "marketIds", m["marketId"])
        && In(f, "marketTypeCodes", m["marketType"]) && In(f, "marketCountries", Event(m)["countryCode"]) && In(f, "marketBettingTypes", "ODDS")
        && (f?["inPlayOnly"] == null || (bool)f["inPlayOnly"] == (bool)m["inplay"])
        && (f?["textQuery"] == null || $"{Event(m)["name"]} {m["marketName"]}".Contains((string)f["textQuery"], StringComparison.OrdinalIgnoreCase))
        && Between(f?["marketStartTime"], m["marketStartTime"])
        && (f?["withOrders"] == null || _bets.Any(b => b.User == u && b.MarketId == (string)m["marketId"])));

    object Catalogue(JObject m, JToken projection)
    {
        bool P(string x) => projection == null || projection.Any(t => (string)t == x);
        // Every horse-race market (event type 7) is reported as BSP with each-way divisor 4 and
        // every other market as neither, and numberOfWinners is always 1, where Betfair gives each
        // market's own.
        var race = (string)m["eventType"] == "7";
        return new
        {
            marketId = m["marketId"], marketName = m["marketName"], marketStartTime = m["marketStartTime"], totalMatched = Total(m),
            description = P("MARKET_DESCRIPTION") ? new
            {
                persistenceEnabled = true, bspMarket = race, marketTime = m["marketStartTime"], bettingType = "ODDS", turnInPlayEnabled = true,
                marketType = m["marketType"], numberOfWinners = 1, eachWayDivisor = race ? 4 : (int?)null, priceLadderDescription = new { type = "CLASSIC" }
            } : null,
            runners = P("RUNNER_DESCRIPTION") || P("RUNNER_METADATA") ? m["runners"].Select(r => new
            {
                selectionId = r["selectionId"], runnerName = r["runnerName"], handicap = 0, sortPriority = r["sortPriority"],
                metadata = P("RUNNER_METADATA") ? new { runnerId = (string)r["selectionId"] } : null,
                status = Status(r), isActiveRunner = Status(r) == "ACTIVE", runnerNumber = (string)r["sortPriority"],
                ex = r["back"] == null && r["lay"] == null ? null : new { availableToBack = Levels(r["back"], 99), availableToLay = Levels(r["lay"], 99) }
            }) : null,
            eventType = P("EVENT_TYPE") ? Find("eventTypes", m["eventType"]) : null,
            competition = P("COMPETITION") && m["competition"] != null ? Find("competitions", m["competition"]) : null,
            @event = P("EVENT") ? Event(m) : null
        };
    }

    object Book(JObject m, JToken projection)
    {
        var data = projection?["priceData"]?.Select(t => (string)t).ToList() ?? new List<string>();
        var depth = data.Contains("EX_ALL_OFFERS") ? 999 : (int?)projection?["exBestOffersOverrides"]?["bestPricesDepth"] ?? 3;
        // isMarketDataDelayed is always false and betDelay a fixed 5 seconds in play, where
        // Betfair sets the first by application key and the second per market.
        return new
        {
            marketId = m["marketId"], isMarketDataDelayed = false, status = m["status"], betDelay = (bool)m["inplay"] ? 5 : 0, inplay = m["inplay"],
            numberOfWinners = 1, numberOfRunners = m["runners"].Count(), numberOfActiveRunners = m["runners"].Count(r => Status(r) == "ACTIVE"), totalMatched = Total(m),
            runners = m["runners"].Select(r => new
            {
                selectionId = r["selectionId"], handicap = 0, status = Status(r), lastPriceTraded = r["last"] ?? r["traded"]?.FirstOrDefault()?[0], totalMatched = Sum(r["traded"]),
                sp = data.Contains("SP_AVAILABLE") ? r["sp"] : null,
                ex = data.Any(d => d.StartsWith("EX_")) ? new
                {
                    availableToBack = Levels(r["back"], depth), availableToLay = Levels(r["lay"], depth),
                    tradedVolume = data.Contains("EX_TRADED") ? Levels(r["traded"], 999) : null
                } : null
            })
        };
    }

    object Place(string u, JObject p)
    {
        var m = Market(p["marketId"]);
        var orders = p["instructions"].Select(i =>
        {
            var limit = i["limitOrder"] ?? i["limitOnCloseOrder"];
            var bet = new Bet
            {
                MarketId = (string)p["marketId"], User = u, Side = (string)i["side"], Sel = (long)i["selectionId"], Price = (double)limit["price"],
                Size = (double?)limit["size"] ?? (double)limit["liability"], Persistence = (string)limit["persistenceType"] ?? "MARKET_ON_CLOSE", Ref = (string)p["customerStrategyRef"]
            };
            var error = m?["runners"].Any(r => (long)r["selectionId"] == bet.Sel) != true ? "INVALID_RUNNER"
                : !OnLadder(bet.Price) ? "INVALID_ODDS" : bet.Size < ((string)Account(u)["details"]["currencyCode"] == "USD" ? 4 : 2) ? "INVALID_BET_SIZE" : null;
            return (i, bet, error);
        }).ToList();
        var failure = m == null ? "INVALID_MARKET_ID" : (string)m["status"] != "OPEN" ? "MARKET_NOT_OPEN_FOR_BETTING"
            : orders.Where(o => o.error == null).Sum(o => o.bet.Liability) > (double)Account(u)["balance"] + Exposure(u) ? "INSUFFICIENT_FUNDS" : null;
        if (failure != null)
            return new { customerRef = p["customerRef"], status = "FAILURE", errorCode = failure, marketId = p["marketId"], instructionReports = orders.Select(o => Failed(o.i, "ERROR_IN_ORDER")) };
        return new
        {
            customerRef = p["customerRef"], status = "SUCCESS", marketId = p["marketId"],
            instructionReports = orders.Select(o => o.error == null ? Placed(m, o.bet, o.i) : Failed(o.i, o.error)).ToList()
        };
    }

    /// <summary>Takes the bet on: matches it against the seed's offers, best price first, and keeps it.</summary>
    JObject Placed(JObject m, Bet b, JToken instruction)
    {
        b.Id = (++_nextBet).ToString();
        var runner = m["runners"].First(r => (long)r["selectionId"] == b.Sel);
        var offers = runner[b.Side == "BACK" ? "back" : "lay"] as JArray;
        // Matches at once even in play, where Betfair first holds the bet for the market's bet
        // delay.
        while (offers is { Count: > 0 } && b.Remaining > 0)
        {
            double price = (double)offers[0][0], size = (double)offers[0][1], take = Math.Min(size, b.Remaining);
            if (b.Side == "BACK" ? price < b.Price : price > b.Price)
                break;
            b.Avg = (b.Avg * b.Matched + price * take) / (b.Matched + take);
            b.Matched += take;
            b.MatchedAt = DateTime.UtcNow;
            if (size > take) offers[0][1] = size - take;
            else offers.RemoveAt(0);
            runner["last"] = price;
            var traded = (JArray)(runner["traded"] ??= new JArray());
            if (traded.FirstOrDefault(l => (double)l[0] == price) is JToken level) level[1] = (double)level[1] + take;
            else traded.Add(new JArray(price, take));
        }
        _bets.Add(b);
        return R(new
        {
            status = "SUCCESS", instruction, betId = b.Id, placedDate = b.Placed, averagePriceMatched = R2(b.Avg), sizeMatched = b.Matched,
            orderStatus = b.Remaining > 0 ? "EXECUTABLE" : "EXECUTION_COMPLETE"
        });
    }

    object Cancel(string u, JObject p)
    {
        var instructions = p["instructions"] as JArray ?? new JArray(_bets
            .Where(b => b.User == u && b.Remaining > 0 && (p["marketId"] == null || b.MarketId == (string)p["marketId"]))
            .Select(b => new JObject { ["betId"] = b.Id }));
        return Report(p, instructions.Select(i =>
        {
            if (Own(u, i, p) is not { Remaining: > 0 } b)
                return Failed(i, "BET_TAKEN_OR_LAPSED");
            var size = Math.Min((double?)i["sizeReduction"] ?? b.Remaining, b.Remaining);
            b.Cancelled += size;
            return R(new { status = "SUCCESS", instruction = i, betId = b.Id, sizeCancelled = size, cancelledDate = DateTime.UtcNow });
        }));
    }

    object Replace(string u, JObject p)
    {
        var m = Market(p["marketId"]);
        if ((string)m?["status"] != "OPEN")
            return new { status = "FAILURE", errorCode = m == null ? "INVALID_MARKET_ID" : "MARKET_NOT_OPEN_FOR_BETTING", marketId = p["marketId"] };
        return Report(p, p["instructions"].Select(i =>
        {
            var b = Own(u, i, p);
            var error = b is not { Remaining: > 0 } ? "BET_TAKEN_OR_LAPSED" : !OnLadder((double)i["newPrice"]) ? "INVALID_ODDS" : null;
            if (error != null)
                return R(new { status = "FAILURE", errorCode = error, cancelInstructionReport = Failed(i, error), placeInstructionReport = Failed(null, "RELATED_ACTION_FAILED") });
            var size = b.Remaining;
            b.Cancelled += size;
            var bet = new Bet { MarketId = b.MarketId, User = u, Side = b.Side, Sel = b.Sel, Price = (double)i["newPrice"], Size = size, Persistence = b.Persistence, Ref = b.Ref };
            var instruction = new { orderType = "LIMIT", selectionId = b.Sel, handicap = 0, side = b.Side, limitOrder = new { size, price = bet.Price, persistenceType = b.Persistence } };
            return R(new
            {
                status = "SUCCESS",
                cancelInstructionReport = new { status = "SUCCESS", instruction = new { betId = b.Id }, sizeCancelled = size, cancelledDate = DateTime.UtcNow },
                placeInstructionReport = Placed(m, bet, JObject.FromObject(instruction))
            });
        }));
    }

    Bet Own(string u, JToken instruction, JObject p) =>
        _bets.FirstOrDefault(b => b.User == u && b.Id == (string)instruction["betId"] && (p["marketId"] == null || b.MarketId == (string)p["marketId"]));

    static JObject R(object o) => JObject.FromObject(o, JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));

    static JObject Failed(JToken instruction, string error) => R(new { status = "FAILURE", errorCode = error, instruction });

    static object Report(JObject p, IEnumerable<JObject> reports)
    {
        var list = reports.ToList();
        var ok = list.All(r => (string)r["status"] == "SUCCESS");
        return new { customerRef = p["customerRef"], status = ok ? "SUCCESS" : "PROCESSED_WITH_ERRORS", errorCode = ok ? null : "PROCESSED_WITH_ERRORS", marketId = p["marketId"], instructionReports = list };
    }

    List<Bet> Open(string u, JToken m) => _bets.Where(b => b.User == u && b.MarketId == (string)m["marketId"]).ToList();

    /// <summary>The account's profit on a market's matched bets should the runner win.</summary>
    static double Pnl(IEnumerable<Bet> bets, long winner) => bets.Sum(b =>
        b.Side == "BACK" ? (b.Sel == winner ? b.Matched * (b.Avg - 1) : -b.Matched) : (b.Sel == winner ? -b.Matched * (b.Avg - 1) : b.Matched));

    /// <summary>Worst outcome of each market's matched bets plus everything unmatched could cost, as a negative number.</summary>
    double Exposure(string u) => _bets.Where(b => b.User == u).GroupBy(b => b.MarketId).Sum(g =>
        Math.Min(0, Market(g.Key)["runners"].Min(r => Pnl(g, (long)r["selectionId"]))) - g.Sum(b => b.Liability));

    object Current(string u, JObject p)
    {
        var ids = Set(p["betIds"]);
        var markets = Set(p["marketIds"]);
        var projection = (string)p["orderProjection"] ?? "ALL";
        return Page(_bets.Where(b => b.User == u && (ids == null || ids.Contains(b.Id)) && (markets == null || markets.Contains(b.MarketId))
                && (projection == "ALL" || projection == "EXECUTABLE" == b.Remaining > 0) && Between(p["dateRange"], b.Placed))
            .OrderBy(b => b.Placed).Select(b => JObject.FromObject(new
            {
                betId = b.Id, marketId = b.MarketId, selectionId = b.Sel, handicap = 0, priceSize = new { price = b.Price, size = b.Size }, bspLiability = 0,
                side = b.Side, status = b.Remaining > 0 ? "EXECUTABLE" : "EXECUTION_COMPLETE", persistenceType = b.Persistence, orderType = "LIMIT",
                placedDate = b.Placed, matchedDate = b.MatchedAt, averagePriceMatched = R2(b.Avg), sizeMatched = b.Matched, sizeRemaining = b.Remaining,
                sizeLapsed = 0, sizeCancelled = b.Cancelled, sizeVoided = 0, customerStrategyRef = b.Ref
            })), p, 1000, "currentOrders");
    }

    /// <summary>Settled bets come from the seed; the cancelled part of this session's bets is listed as CANCELLED.</summary>
    object Cleared(string u, JObject p)
    {
        var status = (string)p["betStatus"];
        var rows = status == "SETTLED" ? Account(u)["cleared"].Select(c => (JObject)c.DeepClone())
            : status == "CANCELLED" ? _bets.Where(b => b.User == u && b.Cancelled > 0).Select(b => JObject.FromObject(new
            {
                betId = b.Id, marketId = b.MarketId, selectionId = b.Sel, side = b.Side, priceRequested = b.Price, priceMatched = R2(b.Avg), sizeSettled = b.Matched,
                sizeCancelled = b.Cancelled, profit = 0, commission = 0, placedDate = b.Placed, settledDate = b.Placed
            })) : Enumerable.Empty<JObject>();
        return Page(rows.Select(c =>
        {
            var m = Market(c["marketId"]);
            c["eventTypeId"] = m["eventType"];
            c["eventId"] = m["event"];
            c["handicap"] = 0;
            // groupBy is not read, so each row is one bet with betCount 1; persistenceType and
            // orderType are fixed, and betOutcome follows only the sign of profit.
            c["persistenceType"] = "LAPSE";
            c["orderType"] = "LIMIT";
            c["betCount"] = 1;
            c["betOutcome"] = (double)c["profit"] >= 0 ? "WON" : "LOST";
            if ((bool?)p["includeItemDescription"] == true)
                c["itemDescription"] = JObject.FromObject(new
                {
                    eventTypeDesc = Find("eventTypes", m["eventType"])["name"], eventDesc = Event(m)["name"], marketDesc = m["marketName"], marketType = m["marketType"],
                    marketStartTime = m["marketStartTime"], runnerDesc = m["runners"].First(r => (long)r["selectionId"] == (long)c["selectionId"])["runnerName"], numberOfWinners = 1
                });
            return c;
        }).Where(c => In(p, "eventTypeIds", c["eventTypeId"]) && In(p, "eventIds", c["eventId"]) && In(p, "marketIds", c["marketId"])
            && In(p, "runnerIds", c["selectionId"]) && In(p, "betIds", c["betId"]) && (p["side"] == null || (string)p["side"] == (string)c["side"])
            && Between(p["settledDateRange"], c["settledDate"])), p, 1000, "clearedOrders");
    }

    static object Page(IEnumerable<JToken> rows, JObject p, int size, string name)
    {
        var list = rows.ToList();
        int from = (int?)p["fromRecord"] ?? 0, count = (int?)p["recordCount"] ?? size;
        return new JObject { [name] = new JArray(list.Skip(from).Take(count)), ["moreAvailable"] = list.Count > from + count };
    }

    /// <summary>
    /// The tree holds only event types, their events and markets, with closed markets left out;
    /// Betfair's menu also has GROUP nodes between these levels.
    /// </summary>
    public object Menu() => new
    {
        type = "GROUP", id = 0, name = "ROOT",
        children = seed["eventTypes"].Select(t => new
        {
            type = "EVENT_TYPE", id = t["id"], name = t["name"],
            children = Markets.Where(m => (string)m["eventType"] == (string)t["id"] && (string)m["status"] != "CLOSED").GroupBy(m => (string)m["event"]).Select(g => new
            {
                type = (string)t["id"] == "7" ? "RACE" : "EVENT", id = g.Key, name = Event(g.First())["name"], countryCode = Event(g.First())["countryCode"],
                venue = Event(g.First())["venue"], startTime = Event(g.First())["openDate"],
                children = g.Select(m => new { type = "MARKET", id = m["marketId"], name = m["marketName"], exchangeId = "1", marketType = m["marketType"], marketStartTime = m["marketStartTime"], numberOfWinners = 1 })
            })
        })
    };
}
