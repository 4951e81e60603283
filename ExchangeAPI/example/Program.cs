// The library's short example: what a caller of ExchangeAPI does, one section per provider, printing
// what comes back. Without BETFAIR_BETTING_URL set it starts the Betfair stand-in (stubs/BetfairServer)
// here on 127.0.0.1:5090 and points the Betfair settings at it; likewise, without PINNACLE_API_V1 set, the
// Pinnacle and odds-server stand-in (stubs/PinnacleServer) on 127.0.0.1:5095.
using ExchangeAPI;
using ExchangeAPI.Data;
using ExchangeAPI.Providers;
using ExchangeAPI.Providers.Pinnacle;

// Only when BETFAIR_BETTING_URL is unset are the local Betfair server started and the four Betfair
// URLs set; if it is already set, the other three variables are left as the environment has them.
if (Environment.GetEnvironmentVariable("BETFAIR_BETTING_URL") == null)
{
    const string standIn = "http://127.0.0.1:5090";
    BetfairServer.StandIn.Start(standIn);
    // The four URLs share one base address and differ only in path; all of them are set before
    // Betfair(), Pinnacle() and OwnServer() run below, so no provider exists yet when they change.
    Environment.SetEnvironmentVariable("BETFAIR_BETTING_URL", standIn + "/exchange/betting");
    Environment.SetEnvironmentVariable("BETFAIR_ACCOUNT_URL", standIn + "/exchange/account");
    Environment.SetEnvironmentVariable("BETFAIR_IDENTITY_URL", standIn + "/api");
    Environment.SetEnvironmentVariable("BETFAIR_LIVESCORE_URL", standIn + "/inplayservice/v1");
}

// The same check for Pinnacle; ODDS_SERVER_URL is set in this block too, so the odds-server
// section runs against the same server on port 5095 unless PINNACLE_API_V1 was already set.
if (Environment.GetEnvironmentVariable("PINNACLE_API_V1") == null)
{
    const string standIn = "http://127.0.0.1:5095";
    PinnacleServer.Program.Start(standIn);
    Environment.SetEnvironmentVariable("PINNACLE_API_V1", standIn + "/v1");
    Environment.SetEnvironmentVariable("PINNACLE_API_V2", standIn + "/v2");
    Environment.SetEnvironmentVariable("ODDS_SERVER_URL", standIn + "/api");
}

Betfair();
Pinnacle();
OwnServer();

static void Pinnacle()
{
    var pinnacle = new PinnacleProvider("alice", "secret");
    Console.WriteLine($"Pinnacle: {pinnacle.AvailableFunds} {pinnacle.Currency}; sports: {string.Join(", ", pinnacle.GetTopLevelEvents().Select(e => e.Name))}");
}

static void OwnServer()
{
    // A market with id "1.200", no provider and two runners with selection ids 11 and 12; the next
    // lines read the prices back from these same runner objects.
    var market = new MarketData("1.200", null) { Runners = { new RunnerData(11, "Home", 0), new RunnerData(12, "Away", 0) } };
    new OwnServerBetfairProvider().GetMarketPrices(market);
    Console.WriteLine($"Odds server: {string.Join(", ", market.Runners.Select(r => $"{r.Name} {r.BestBack}/{r.BestLay}"))}");
}

static void Betfair()
{
    // Errors the provider reports reach this callback as a code and a message and are printed
    // indented under the current section.
    var betfair = new BetfairProvider((code, message) => Console.WriteLine($"  error: {code} {message}"));
    Console.WriteLine($"Login: {betfair.Login("alice", "secret", "demo-app-key")}, currency {betfair.Currency}");
    // The result is discarded; Balance, AvailableFunds and Exposure are read afterwards, so this
    // call has to come before the line that prints them.
    betfair.GetAccountFunds();
    Console.WriteLine($"Funds: balance {betfair.Balance}, available {betfair.AvailableFunds}, exposure {betfair.Exposure}");
    foreach (var e in betfair.GetEvents(new MarketFilter()))
        Console.WriteLine($"Event: {e.Id} {e.Name} {e.CountryCode} {e.StartTime:g}");

    // EventTypeIds "1" narrows the markets to that event type, and IncludeRunners is needed so
    // m.Runners has entries to print and to bet on.
    var markets = betfair.GetMarkets(new MarketFilter { EventTypeIds = new object[] { "1" }, IncludeRunners = true });
    betfair.GetMarketsPrices(markets);
    foreach (var m in markets)
    {
        Console.WriteLine($"Market: {m.Id} {m.Event.Name} / {m.Name}, {m.Status}, matched {m.TotalMatched}");
        foreach (var r in m.Runners)
            Console.WriteLine($"  {r.Name}: back {r.BestBack} lay {r.BestLay}");
    }

    // First throws if no market came back OPEN, and Runners[0] throws if that market has no
    // runners.
    var market = markets.First(m => m.Status == MarketStatus.OPEN);
    var runner = market.Runners[0];
    // Two back bets on the same runner: 10 at price 3, and 5 at whatever the runner's best back
    // price was.
    var bets = new List<Order>
    {
        new Order(runner.Id, BetSide.Back, 3m, 10m, BetPersistenceType.NONE),
        new Order(runner.Id, BetSide.Back, runner.BestBack, 5m, BetPersistenceType.NONE)
    };
    Console.WriteLine($"PlaceBets: {betfair.PlaceBets(market.Id, bets)}");
    // Prints the same Order objects that were passed to PlaceBets, so it shows whatever that call
    // wrote onto them.
    Print(bets);
    Console.WriteLine("GetCurrentBets:");
    Print(betfair.GetCurrentBets(new BetFilter(market.Id)));
    // Only the first bet gets a pending price; the second keeps NewPrice 0, and the whole list
    // goes to ModifyBets.
    bets[0].NewPrice = 3.5m;
    Console.WriteLine($"ModifyBets (price 3.5): {betfair.ModifyBets(market.Id, bets)}");
    Print(bets.Take(1));
    // Cancels only the first bet, picked by its id within this market.
    Console.WriteLine($"CancelBets: {betfair.CancelBets(new BetFilter(market.Id, new object[] { bets[0].Id }))}");
    Console.WriteLine("GetClearedOrders (settled, then cancelled):");
    Print(betfair.GetClearedOrders());
    // The first call has no filter; the second asks only for cancelled bets.
    Print(betfair.GetClearedOrders(new BetFilter { Status = BetStatus.Cancelled }));
    betfair.GetAccountFunds();
    Console.WriteLine($"Funds: balance {betfair.Balance}, available {betfair.AvailableFunds}, exposure {betfair.Exposure}");
    // An empty BetFilter with bets and transfers as the statement items; Event may be null, hence
    // the null-conditional read.
    foreach (var s in betfair.GetAccountStatements(new StatementFilter(new BetFilter(), new[] { StatementItem.Bets, StatementItem.Transfers })))
        Console.WriteLine($"Statement: {s.SettledDate:d} {s.MarketName} {s.Event?.Name} {s.Profit}");
    Console.WriteLine($"Logout: {betfair.Logout()}");
}

// One line per order: what was asked, what matched and at what average price, what remains, and
// any error text.
static void Print(IEnumerable<Order> orders)
{
    foreach (var o in orders)
        Console.WriteLine($"  bet {o.Id} {o.Side} {o.SelectionId} {o.Size} @ {o.Price}: matched {o.SizeMatched} @ {o.AveragePriceMatched}, remaining {o.SizeRemaining} {o.ErrorText}");
}
