// Stands in for the app's backend server: the data it keeps, read from seed.json (times are minutes from the
// stand-in's start) and added to while it runs.
using System.Text.Json;

namespace ExchangeBackend
{
    enum Side { Back, Lay }
    enum MStatus { Inactive, Open, Suspended, Closed }
    enum TxType { Deposit, Withdraw, ProfitLoss, Commission, Other }
    enum DrawType { Type1 = 1, Type2, Type3, Type4 }

    class Seed
    {
        public Dictionary<string, JsonElement> Settings = new();
        public JsonElement SportLimitations;
        public List<User> Users = new();
        public List<Ev> Events = new();
        public List<Old> Settled = new();
        public List<Draw> DrawMarkets = new();
    }

    class User
    {
        public string Login, Password;
        public int Balance;
        public List<Bet> Bets = new();
        public List<Tx> Transactions = new();
        public List<Ord> Orders = new();
        public List<FOrd> Fancy = new();
        public List<DOrd> Draws = new();
    }

    class Bet { public string MarketId, SelectionName; public long SelectionId; public Side Side; public decimal Price, Size, ProfitLoss; public int Placed; }
    class Tx { public TxType Type; public decimal Size; public int At; public string Description; }
    class Ev { public string Id, Name, CountryCode, TypeId; public JsonElement? Competition; public int Start; public bool InPlay; public JsonElement? Score; public List<Mk> Markets = new(); }
    class Mk { public string Id, Name, Type; public MStatus Status; public decimal Matched; public int Winners = 1; public List<Rn> Runners = new(); public List<Fancy> Fancy; }
    class Rn { public int Id; public string Name, ClothNumber, Status = "ACTIVE"; public decimal[][] Back = [], Lay = []; }
    class Fancy { public string Id, Name, Status; public decimal BackRuns, BackPrice, LayRuns, LayPrice; }
    class Old { public string Id, Name, EventName, EventTypeId; public int Start, Settled, Runners, Result; }
    class Draw
    {
        public int Id, NWinners = 1, MinBetSize = 500, MaxBetSize = 100000, MaxNumberProfit = 10000, Closing;
        public DrawType Type = DrawType.Type3;
        public string Name, Result;
        public decimal Price;
        public int MaxNumber => (int)Math.Pow(10, (int)Type) - 1;
    }

    // Bodies the app posts, kept as the user's orders.
    class Ord { public string MarketId, SelectionName; public int SelectionId; public Side Side; public decimal Price, Size; public DateTime PlacingTime; }
    class FOrd { public string MarketId, FancyMarketId, Name; public Side Side; public decimal Runs, Price, Size; public DateTime PlacingTime; }
    class DOrd { public int MarketId, Number, Amount; public DateTime Time; }
    class Dutch { public string MarketId; public List<Rn> Selections; public Side Side; public decimal Price, Size; }
}
