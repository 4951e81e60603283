// Stands in for the app's backend server: every REST call Business/PelbeNoProvider.cs makes, answered
// in the shapes the app's Models read, from seed.json and state kept in memory. Feed.cs is the Redis feed.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExchangeBackend
{
    public partial class Backend
    {
        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { PropertyNamingPolicy = null, IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        static readonly Dictionary<string, string> TypeNames = new()
        { ["1"] = "Soccer", ["2"] = "Tennis", ["4"] = "Cricket", ["7"] = "Horse Racing", ["4339"] = "Greyhound Racing" };

        readonly Seed S;
        readonly DateTime T0 = DateTime.Now;
        readonly Dictionary<string, User> tokens = new();
        readonly object gate = new();

        Backend(string seed) => S = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seed), Json);

        public static async Task Main(string[] args) =>
            await Create(args, Environment.GetEnvironmentVariable("GALVOBEX_REDIS") ?? "127.0.0.1:6379").RunAsync();

        /// <summary>Starts the stand-in in this process on url (port 0 picks a free one: read app.Urls).</summary>
        public static async Task<WebApplication> StartAsync(string url, string redis)
        {
            var app = Create(new[] { "--urls", url }, redis);
            await app.StartAsync();
            return app;
        }

        static WebApplication Create(string[] args, string redis)
        {
            var b = WebApplication.CreateBuilder(new WebApplicationOptions
            { Args = args, ContentRootPath = AppContext.BaseDirectory, ApplicationName = typeof(Backend).Assembly.GetName().Name });
            b.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = b.Build();
            var be = new Backend(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            be.Map(app.MapGroup("/api"));
            be.StartFeed(redis);
            return app;
        }

        class Fail(int code, string message) : Exception(message) { public int Code = code; }
        static Fail Bad(string message) => new(400, message);
        DateTime At(int minutes) => T0.AddMinutes(minutes);

        IResult Run(Func<object> f)
        {
            try
            {
                lock (gate)
                {
                    var r = f();
                    return r as IResult ?? Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(r, Json), "application/json; charset=utf-8");
                }
            }
            catch (Fail e) { return Results.Json(new { e.Message }, Json, statusCode: e.Code); }
        }

        static T Parse<T>(string text)
        {
            if (typeof(T) == typeof(string) && !text.TrimStart().StartsWith('"')) return (T)(object)text;
            try { return JsonSerializer.Deserialize<T>(text, Json) ?? throw Bad("The request has no body."); }
            catch (JsonException) { throw Bad("The request is not valid JSON."); }
        }

        User Auth(HttpContext c)
        {
            var h = c.Request.Headers.Authorization.ToString();
            return tokens.GetValueOrDefault(h[(h.LastIndexOf(' ') + 1)..])
                ?? throw new Fail(401, "Authorization has been denied for this request.");
        }

        void Map(RouteGroupBuilder api)
        {
            void Get(string path, Func<HttpContext, object> f) => api.MapGet(path, (HttpContext c) => Run(() => f(c)));
            void Post<T>(string path, Func<HttpContext, T, object> f) => api.MapPost(path, async (HttpContext c) =>
            {
                var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
                return Run(() => f(c, Parse<T>(text)));
            });

            api.MapPost("client/login", async (HttpContext c) => { var form = await c.Request.ReadFormAsync(); return Run(() =>
            {
                string login = form["login"], password = form["password"];
                if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password)) throw Bad("Login and password are required.");
                var u = S.Users.Find(x => x.Login == login);
                if (u == null || u.Password != password) throw Bad("Wrong login or password.");
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = u;
                c.Response.Headers["Authorization"] = token;
                c.Response.Headers["SportLimitations"] = JsonSerializer.Serialize(S.SportLimitations, Json);
                Publish("logout", login);
                return $"Welcome, {login}";
            }); });
            Get("client/funds", c => { var u = Auth(c); return new { Item1 = u.Balance, Item2 = Exposure(u) }; });
            Get("markets/all", c => Markets(false));
            Get("markets/inplay", c => Markets(true));

            Post<Ord>("client/placeBet", (c, o) =>
            {
                var u = Auth(c);
                var m = Open(o.MarketId);
                var r = m.Runners.Find(x => x.Id == o.SelectionId) ?? throw Bad("Runner not found.");
                if (o.Price <= 1 || o.Size <= 0) throw Bad("Price must be above 1 and size above 0.");
                o.SelectionName ??= r.Name;
                o.PlacingTime = DateTime.Now;
                return Commit(u, u.Orders, o);
            });
            Post<Dutch>("client/placeDutchBet", (c, d) =>
            {
                var u = Auth(c);
                var m = Open(d.MarketId);
                var rs = d.Selections?.Select(s => m.Runners.Find(r => r.Id == s.Id)).ToList();
                if (rs == null || rs.Count < 2 || rs.Contains(null)) throw Bad("Choose two or more runners of the market.");
                if (d.Size <= 0) throw Bad("Size must be above 0.");
                var ps = rs.Select(r => (d.Side == Side.Back ? r.Back : r.Lay).FirstOrDefault()?[0] ?? 0).ToList();
                if (ps.Any(p => p <= 1)) throw Bad("A chosen runner has no price.");
                var book = 1 / ps.Sum(p => 1 / p);
                return Commit(u, u.Orders, rs.Select((r, i) => new Ord
                {
                    MarketId = m.Id, SelectionId = r.Id, SelectionName = r.Name, Side = d.Side, Price = ps[i],
                    Size = Math.Round(d.Size * book / ps[i], 2), PlacingTime = DateTime.Now
                }).ToArray());
            });
            Post<FOrd>("orders/placeBetProFancy", (c, o) =>
            {
                var u = Auth(c);
                var f = Open(o.MarketId).Fancy?.Find(x => x.Id == o.FancyMarketId) ?? throw Bad("Fancy market not found.");
                if (!string.IsNullOrWhiteSpace(f.Status)) throw Bad($"{f.Name} is {f.Status.ToLower()}.");
                if (o.Price <= 0 || o.Size <= 0) throw Bad("Price and size must be above 0.");
                o.Name = f.Name;
                o.PlacingTime = DateTime.Now;
                return Commit(u, u.Fancy, o);
            });
            Post<DOrd>("orders/placeDrawBet", (c, o) =>
            {
                var u = Auth(c);
                var d = Draw(o.MarketId.ToString());
                if (At(d.Closing) <= DateTime.Now) throw Bad($"{d.Name} is closed.");
                if (o.Number < 0 || o.Number > d.MaxNumber) throw Bad($"Number must be between 0 and {d.MaxNumber}.");
                if (o.Amount < d.MinBetSize || o.Amount > d.MaxBetSize) throw Bad($"Amount must be between {d.MinBetSize} and {d.MaxBetSize}.");
                if ((Positions(u, d).FirstOrDefault(p => p.Number == o.Number)?.Amount ?? 0) + o.Amount > d.MaxNumberProfit / d.Price)
                    throw Bad($"Winnings on one number are limited to {d.MaxNumberProfit}.");
                o.Time = DateTime.Now;
                return Commit(u, u.Draws, o);
            });
            Post<string>("client/changePassword", (c, p) =>
            {
                var u = Auth(c);
                if (string.IsNullOrWhiteSpace(p)) throw Bad("Password can't be empty.");
                u.Password = p;
                return Results.Ok();
            });

            Get("client/currentOrders", c =>
            {
                var u = Auth(c);
                string id = c.Request.Query["marketId"];
                if (id != null)
                    return u.Orders.Where(o => o.MarketId == id).Select(o => new
                    { o.MarketId, o.SelectionId, o.SelectionName, o.Side, o.Price, o.Size, o.PlacingTime, IsFancyOrder = false }).ToList();
                object Current(decimal price, decimal size, DateTime time, Side side, string name) =>
                    new { MatchedPrice = price, Price = price, Size = size, PlacingTime = time, Side = side, SelectionName = name };
                return u.Orders.Select(o => (o.MarketId, Order: Current(o.Price, o.Size, o.PlacingTime, o.Side, o.SelectionName)))
                    .Concat(u.Fancy.Select(o => (o.MarketId, Order: Current(o.Price, o.Size, o.PlacingTime, o.Side, o.Name))))
                    .GroupBy(x => x.MarketId).Select(g =>
                    {
                        var (m, e) = Find(g.Key);
                        return new { MarketId = g.Key, MarketName = m.Name, EventName = e.Name, EventTypeId = e.TypeId, StartTime = At(e.Start), Orders = g.Select(x => x.Order) };
                    })
                    .Concat(u.Draws.GroupBy(o => o.MarketId).Select(g =>
                    {
                        var d = Draw(g.Key.ToString());
                        return new { MarketId = g.Key.ToString(), MarketName = d.Name, EventName = d.Name, EventTypeId = "Draw", StartTime = At(d.Closing),
                            Orders = g.Select(o => Current(d.Price, o.Amount, o.Time, Side.Back, o.Number.ToString().PadLeft(d.MaxNumber.ToString().Length, '0'))) };
                    })).ToList();
            });
            Get("client/fancyOrders", c =>
            {
                string id = c.Request.Query["marketId"];
                return Auth(c).Fancy.Where(o => o.MarketId == id).Select(o => new
                {
                    MarketId = o.MarketId + "-" + o.FancyMarketId, SelectionId = (int)o.Runs, SelectionName = o.Name,
                    o.Side, o.Price, o.Size, o.PlacingTime, IsFancyOrder = true
                }).ToList();
            });
            Get("orders/runPositions", c =>
            {
                string id = c.Request.Query["marketId"];
                return RunPositions(Auth(c).Fancy.Where(o => o.MarketId + "-" + o.FancyMarketId == id).ToList());
            });
            Get("client/drawOrders", c =>
            {
                var u = Auth(c);
                var d = Draw(c.Request.Query["marketId"]);
                var won = (d.Result ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                return Positions(u, d).Select(p => new
                { p.Number, TotalAmountPlaced = p.Amount, IsWin = won.Contains(p.Number), Price = (int)d.Price, d.MaxNumber }).ToList();
            });
            Get("draw/result", c => Results.Text(Draw(c.Request.Query["marketId"]).Result ?? ""));
            Get("client/bets", c =>
            {
                var u = Auth(c);
                var n = S.Users.IndexOf(u) * 1000;
                return u.Bets.Select((b, i) => new
                {
                    Id = n + i + 1, b.MarketId, b.SelectionId, b.SelectionName, BetId = (n + i + 1).ToString(), b.Side,
                    PlacingTime = At(b.Placed), MatchingTime = At(b.Placed), PriceSize = new { b.Price, b.Size },
                    MatchedPriceSize = new { b.Price, b.Size }, Settled = true, IsChanged = false, b.ProfitLoss
                }).ToList();
            });
            Get("client/transactions", c =>
            {
                var u = Auth(c);
                var n = S.Users.IndexOf(u) * 1000;
                return u.Transactions.Select((t, i) => new { Id = n + i + 1, t.Size, Date = At(t.At), t.Type, t.Description }).ToList();
            });
            Post<List<string>>("client/markets", (c, ids) =>
            {
                Auth(c);
                return S.Settled.Select(m => new
                {
                    m.Id, m.Name, m.EventName, m.EventTypeId, Provider = "Betfair", StartTime = At(m.Start), NRunners = m.Runners,
                    NWinners = 1, SettledTime = (DateTime?)At(m.Settled), m.Result
                })
                .Concat(S.Events.SelectMany(e => e.Markets.Select(m => new
                {
                    m.Id, m.Name, EventName = e.Name, EventTypeId = e.TypeId, Provider = "Betfair", StartTime = At(e.Start), NRunners = m.Runners.Count,
                    NWinners = m.Winners, SettledTime = (DateTime?)null, Result = 0
                }))).Where(m => ids.Contains(m.Id)).ToList();
            });
            Post<List<string>>("client/drawMarkets", (c, ids) =>
            {
                Auth(c);
                return S.DrawMarkets.Where(d => ids.Contains(d.Id.ToString()) || At(d.Closing) > DateTime.Now).Select(d => new
                {
                    d.Id, d.Type, d.Name, d.NWinners, d.Price, d.MinBetSize, d.MaxBetSize, d.MaxNumberProfit, ClosingTime = At(d.Closing), d.Result
                }).ToList();
            });
            // Not the app's: lets a run or test add an event, or replace one (same Id) to change its markets, prices or status.
            Post<Ev>("admin/event", (c, e) =>
            {
                S.Events.RemoveAll(x => x.Id == e.Id);
                S.Events.Add(e);
                Resend(e);
                return Results.Ok();
            });
        }

        object Markets(bool inplay) => S.Events.Where(e => !inplay || e.InPlay).SelectMany(e => e.Markets
            .Where(m => m.Status is MStatus.Open or MStatus.Suspended).Select(m => new { m.Id, m.Name, m.Type, Event = EventOut(e) })).ToList();

        object EventOut(Ev e) => new { e.Id, e.Name, e.CountryCode, StartTime = At(e.Start), e.TypeId, TypeName = TypeNames.GetValueOrDefault(e.TypeId), e.Competition };

        (Mk, Ev) Find(string id)
        {
            foreach (var e in S.Events)
                foreach (var m in e.Markets)
                    if (m.Id == id) return (m, e);
            return (null, null);
        }

        Mk Open(string id)
        {
            var m = Find(id).Item1 ?? throw Bad("Market not found.");
            return m.Status == MStatus.Open ? m : throw Bad($"Market is {m.Status.ToString().ToLower()}.");
        }

        Draw Draw(string id) => S.DrawMarkets.Find(d => d.Id.ToString() == id) ?? throw Bad("Draw market not found.");

        /// <summary>The user's draw positions on d: this session's orders and the seed's settled bets, by number.</summary>
        List<DOrd> Positions(User u, Draw d) => u.Draws.Where(o => o.MarketId == d.Id).Select(o => (o.Number, o.Amount))
            .Concat(u.Bets.Where(b => b.MarketId == d.Id.ToString()).Select(b => ((int)b.SelectionId, (int)b.Size)))
            .GroupBy(x => x.Item1).OrderBy(g => g.Key).Select(g => new DOrd { Number = g.Key, Amount = g.Sum(x => x.Item2) }).ToList();

        /// <summary>Adds the orders, or refuses them when the exposure they bring passes the balance.</summary>
        object Commit<T>(User u, List<T> list, params T[] items)
        {
            list.AddRange(items);
            if (Exposure(u) <= u.Balance) return Results.Ok();
            list.RemoveRange(list.Count - items.Length, items.Length);
            throw Bad("Insufficient funds.");
        }

        int Exposure(User u) => (int)Math.Ceiling(
            u.Orders.GroupBy(o => o.MarketId).Sum(g => MarketExposure(Find(g.Key).Item1, g.ToList()))
            + u.Fancy.GroupBy(o => o.MarketId + "-" + o.FancyMarketId).Sum(g => -Math.Min(0, RunPositions(g.ToList()).Values.Min()))
            + u.Draws.Sum(o => o.Amount));

        /// <summary>The most the orders can lose: over the runner that wins, or runner by runner where several win.</summary>
        static decimal MarketExposure(Mk m, List<Ord> os)
        {
            static decimal Win(Ord o) => (o.Price - 1) * o.Size * (o.Side == Side.Back ? 1 : -1);
            static decimal Lose(Ord o) => o.Size * (o.Side == Side.Back ? -1 : 1);
            if (m.Winners > 1)
                return os.GroupBy(o => o.SelectionId).Sum(g => -Math.Min(0, Math.Min(g.Sum(Win), g.Sum(Lose))));
            return -Math.Min(0, m.Runners.Min(r => os.Sum(o => o.SelectionId == r.Id ? Win(o) : Lose(o))));
        }

        /// <summary>Profit or loss for each final score around the fancy orders' runs. YES (Lay) wins Size x Price / 100
        /// when the score reaches its runs and loses Size; NO (Back) wins Size below its runs and loses Size x Price / 100.</summary>
        static Dictionary<string, decimal> RunPositions(List<FOrd> os)
        {
            var d = new Dictionary<string, decimal>();
            if (os.Count == 0) return d;
            for (var s = (int)os.Min(o => o.Runs) - 2; s <= (int)os.Max(o => o.Runs) + 2; s++)
                d[s.ToString()] = os.Sum(o => o.Side == Side.Lay
                    ? (s >= o.Runs ? o.Size * o.Price / 100 : -o.Size)
                    : (s < o.Runs ? o.Size : -o.Size * o.Price / 100));
            return d;
        }
    }
}
