// Stands in for Pinnacle's API as PinnacleProvider calls it (v1: client/balance, bets, fixtures, line,
// odds, inrunning; v2: sports, bets/straight, bets/place; HTTP Basic authentication, else 401) and for
// the own odds server's GET api/marketBook?marketId= (a JSON array of Betfair API-NG MarketBooks) that
// OwnServerBetfairProvider calls. Seeded from pinnacle.json and marketBooks.json beside it; the
// balance and the bets are kept in memory while it runs.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace PinnacleServer
{
    public static class Program
    {
        public static void Main(string[] args) =>
            Start(args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5095").WaitForShutdown();

        /// <summary>Starts the stand-in on the given address (port 0 takes a free one: read app.Urls).</summary>
        public static WebApplication Start(string url)
        {
            JsonNode Load(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)));
            var seed = Load("pinnacle.json");
            var books = Load("marketBooks.json").AsArray();
            var account = seed["account"];
            var fixtures = seed["fixtures"].AsArray().ToList();
            var bets = seed["bets"].AsArray().ToList();
            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{account["user"]}:{account["password"]}"));
            var balance = (decimal)account["balance"];
            var nextBetId = 1L;
            var last = fixtures.Max(f => (long)f["version"]);

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.Urls.Add(url);
            app.Use(async (c, next) =>
            {
                if (c.Request.Path.StartsWithSegments("/api") || c.Request.Headers.Authorization == basic) await next();
                else
                {
                    c.Response.StatusCode = 401;
                    await c.Response.WriteAsJsonAsync(new { code = "INVALID_CREDENTIALS", message = "Invalid login or password" });
                }
            });

            // Fixtures of a sport; islive=1 keeps live ones, since= those changed after that cursor.
            IEnumerable<JsonNode> Pick(HttpRequest r) => fixtures.Where(f =>
                f["sportId"].ToString() == r.Query["sportid"]
                && (r.Query["islive"] != "1" || (int)f["liveStatus"] == 1)
                && (!long.TryParse(r.Query["since"], out var since) || (long)f["version"] > since)
                && (!r.Query.ContainsKey("eventIds") || r.Query["eventIds"].ToString().Split(',').Contains(f["id"].ToString())));
            JsonObject Copy(JsonNode n, params string[] keys) => new(keys.Select(k => KeyValuePair.Create(k, n[k]?.DeepClone())));
            JsonArray Leagues(IEnumerable<JsonNode> fs, params string[] keys) => new(fs.GroupBy(f => (int)f["leagueId"])
                .Select(g => (JsonNode)new JsonObject { ["id"] = g.Key, ["events"] = new JsonArray(g.Select(f => (JsonNode)Copy(f, keys)).ToArray()) }).ToArray());
            JsonNode Period(JsonNode f, int number) => f?["periods"].AsArray().FirstOrDefault(p => (int)p["number"] == number);
            // The price, the alternate line and the stake limit of one side of a period's line.
            (decimal Price, long? AltLineId, decimal Max)? Offer(JsonNode p, string betType, string team, string side, decimal? points, long? altLineId)
            {
                JsonNode Find(string list, string key) => p[list]?.AsArray().FirstOrDefault(x => altLineId != null ? (long)x["altLineId"] == altLineId : (decimal)x[key] == points);
                var home = !"Team2".Equals(team, StringComparison.OrdinalIgnoreCase);
                switch (betType?.ToUpperInvariant())
                {
                    case "MONEYLINE":
                        var ml = p["moneyLine"];
                        return ml == null ? null : ((decimal)ml["Draw".Equals(team, StringComparison.OrdinalIgnoreCase) ? "draw" : home ? "home" : "away"], null, (decimal)p["maxMoneyLine"]);
                    case "SPREAD":
                        var s = Find("spreads", "homeHandicap");
                        return s == null ? null : ((decimal)s[home ? "home" : "away"], (long)s["altLineId"], (decimal)p["maxSpread"]);
                    case "TOTAL_POINTS":
                        var t = Find("totals", "points");
                        return t == null ? null : ((decimal)t["Under".Equals(side, StringComparison.OrdinalIgnoreCase) ? "under" : "over"], (long)t["altLineId"], (decimal)p["maxTotal"]);
                }
                return null;
            }
            // A live bet waits out the live delay as PENDING_ACCEPTANCE, then counts as ACCEPTED.
            JsonNode State(JsonNode b)
            {
                // A pending bet turns ACCEPTED here, and only when read through this method, once
                // liveDelaySeconds have passed since placedAt; it never becomes NOT_ACCEPTED,
                // which Pinnacle can return for a live bet after its delay.
                if ((string)b["betStatus"] == "PENDING_ACCEPTANCE" && DateTime.UtcNow >= (DateTime)b["placedAt"] + TimeSpan.FromSeconds((double)account["liveDelaySeconds"]))
                    b["betStatus"] = "ACCEPTED";
                return b.DeepClone();
            }

            app.MapGet("/v1/client/balance", () =>
            {
                // givenCredit is fixed at 0 here, where Pinnacle reports the credit given to the
                // account.
                lock (bets) return new { availableBalance = balance, outstandingTransactions = bets.Where(b => (string)b["betStatus"] is "ACCEPTED" or "PENDING_ACCEPTANCE").Sum(b => (decimal)b["risk"]), givenCredit = 0, currency = (string)account["currency"] };
            });
            app.MapGet("/v2/sports", () => new JsonObject { ["sports"] = seed["sports"].DeepClone() });
            app.MapGet("/v1/fixtures", (HttpRequest r) => new JsonObject
            {
                ["sportId"] = int.Parse(r.Query["sportid"]), ["last"] = last,
                ["league"] = Leagues(Pick(r), "id", "starts", "home", "away", "status", "liveStatus")
            });
            app.MapGet("/v1/odds", (HttpRequest r) => new JsonObject { ["sportId"] = int.Parse(r.Query["sportid"]), ["last"] = last, ["leagues"] = Leagues(Pick(r), "id", "periods") });
            app.MapGet("/v1/inrunning", () => new JsonObject
            {
                ["sports"] = new JsonArray(fixtures.Where(f => (int)f["liveStatus"] == 1).GroupBy(f => (int)f["sportId"])
                    .Select(g => (JsonNode)new JsonObject { ["id"] = g.Key, ["leagues"] = Leagues(g, "id", "state", "elapsed") }).ToArray())
            });
            app.MapGet("/v1/line", (long eventId, int periodNumber, string betType, string side, decimal handicap) =>
            {
                // The team query parameter is ignored here: Offer gets a null team, which it takes
                // as the home side, so a moneyline or spread line always prices the home team,
                // while Pinnacle prices the team asked for.
                var o = Period(fixtures.FirstOrDefault(f => (long)f["id"] == eventId), periodNumber) is { } p ? Offer(p, betType, null, side, handicap, null) : null;
                return o == null ? new { status = "NOT_EXISTS" } : (object)new
                {
                    status = "SUCCESS", price = o.Value.Price, lineId = (long)Period(fixtures.First(f => (long)f["id"] == eventId), periodNumber)["lineId"],
                    altLineId = o.Value.AltLineId, minRiskStake = (decimal)account["minRiskStake"], maxRiskStake = o.Value.Max
                };
            });
            app.MapGet("/v1/bets", (HttpRequest r) =>
            {
                var ids = r.Query["betids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var list = r.Query["betlist"].ToString().ToUpperInvariant();
                // A missing or unreadable fromDate or toDate leaves that end of the range open
                // here, where Pinnacle requires both dates for a settled list; bets placed here
                // are never settled.
                DateTime.TryParse(r.Query["fromDate"], null, DateTimeStyles.AdjustToUniversal, out var from);
                var to = DateTime.TryParse(r.Query["toDate"], null, DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.MaxValue;
                lock (bets)
                    return new JsonObject
                    {
                        ["bets"] = new JsonArray(bets.Select(State).Where(b => ids.Length > 0 ? ids.Contains(b["betId"].ToString())
                            : ((string)b["betStatus"] is "ACCEPTED" or "PENDING_ACCEPTANCE") == (list == "RUNNING") && (DateTime)b["placedAt"] >= from && (DateTime)b["placedAt"] <= to).ToArray())
                    };
            });
            // An accepted bet takes its stake off the balance; one on a live event is first pending.
            async Task<object> Place(HttpRequest r)
            {
                var b = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync(), new JsonNodeOptions { PropertyNameCaseInsensitive = true });
                var stake = (decimal)b["stake"];
                lock (bets)
                {
                    var f = fixtures.FirstOrDefault(x => x["id"].ToString() == b["eventId"]?.ToString());
                    var p = Period(f, (int)b["periodNumber"]);
                    var o = p == null || (long)p["lineId"] != (long)b["lineId"] ? null
                        : Offer(p, (string)b["betType"], (string)b["teamType"], (string)b["sideType"], null, (long?)b["altLineId"]);
                    // Only these five errors are checked here: a repeated uniqueRequestId places a
                    // second bet instead of giving Pinnacle's DUPLICATE_UNIQUE_REQUEST_ID, and the
                    // stake is always taken as the risk, whatever winRiskStake says.
                    var error = f == null ? "INVALID_EVENT" : o == null ? "LINE_CHANGED" : stake < (decimal)account["minRiskStake"] ? "BELOW_MIN_BET_AMOUNT"
                        : stake > o.Value.Max ? "ABOVE_MAX_BET_AMOUNT" : stake > balance ? "INSUFFICIENT_FUNDS" : null;
                    if (error != null)
                        return new { status = "PROCESSED_WITH_ERROR", errorCode = error, uniqueRequestId = (string)b["uniqueRequestId"] };
                    balance -= stake;
                    var bet = new JsonObject
                    {
                        ["betId"] = nextBetId++, ["betStatus"] = (int)f["liveStatus"] == 1 ? "PENDING_ACCEPTANCE" : "ACCEPTED",
                        ["price"] = o.Value.Price, ["risk"] = stake, ["eventId"] = (long)f["id"], ["placedAt"] = DateTime.UtcNow
                    };
                    bets.Add(bet);
                    return new { status = (string)bet["betStatus"], betId = (long)bet["betId"], uniqueRequestId = (string)b["uniqueRequestId"] };
                }
            }
            app.MapPost("/v2/bets/straight", Place);
            app.MapPost("/v2/bets/place", Place);
            app.MapGet("/api/marketBook", (string marketId) => new JsonArray(books.Where(b => (string)b["marketId"] == marketId).Select(b => b.DeepClone()).ToArray()));

            app.Start();
            return app;
        }
    }
}
