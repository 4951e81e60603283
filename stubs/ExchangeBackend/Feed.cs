// Stands in for the feed that fills the app's Redis: settings in database 2 at start; Market:{id}:info and
// Market:{id}:book (:toss for the toss market), "Fancy {id}" and Score:{eventId} in database 1, written and
// published when the app asks on "pelbeno subscribe", "obderix subscribe" and "score subscribe", and again
// every two seconds while the market is open. Logins are published on "logout".
using System.Text.Json;
using StackExchange.Redis;

namespace ExchangeBackend
{
    public partial class Backend
    {
        IDatabase db;
        Timer timer;
        readonly HashSet<string> books = new(), fancies = new(), scores = new();

        void StartFeed(string redis)
        {
            try
            {
                var mux = ConnectionMultiplexer.Connect(redis + ",abortConnect=false");
                db = mux.GetDatabase(1);
                var settings = mux.GetDatabase(2);
                foreach (var (k, v) in S.Settings)
                    settings.StringSet(k, v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText());
                var sub = mux.GetSubscriber();
                sub.Subscribe(RedisChannel.Literal("pelbeno subscribe"), (_, v) => Ask(books, v, id => Book(id, true)));
                sub.Subscribe(RedisChannel.Literal("obderix subscribe"), (_, v) => Ask(fancies, v, Fancies));
                sub.Subscribe(RedisChannel.Literal("score subscribe"), (_, v) => Ask(scores, v, Score));
                timer = new Timer(_ => Tick(), null, 2000, 2000);
            }
            catch (Exception e) { Console.Error.WriteLine($"ExchangeBackend: no Redis feed ({e.Message})"); }
        }

        void Ask(HashSet<string> set, RedisValue v, Action<string> send)
        {
            lock (gate) { set.Add(v); send(v); }
        }

        void Tick()
        {
            lock (gate)
            {
                foreach (var id in books)
                {
                    var (m, e) = Find(id);
                    if (m?.Status != MStatus.Open) continue;
                    if (e.InPlay) m.Matched += 50;
                    Book(id, false);
                }
                foreach (var id in fancies.Where(id => Find(id).Item1?.Status == MStatus.Open)) Fancies(id);
                foreach (var id in scores) Score(id);
            }
        }

        /// <summary>After the admin call replaced an event: sends what the app has asked for of it.</summary>
        void Resend(Ev e)
        {
            foreach (var m in e.Markets)
            {
                if (books.Contains(m.Id)) Book(m.Id, true);
                if (fancies.Contains(m.Id)) Fancies(m.Id);
            }
            if (scores.Contains(e.Id)) Score(e.Id);
        }

        void Put(string key, object value)
        {
            var s = JsonSerializer.Serialize(value, Json);
            db?.StringSet(key, s, flags: CommandFlags.FireAndForget);
            db?.Publish(RedisChannel.Literal(key), s, CommandFlags.FireAndForget);
        }

        // Waited for: the app that logged in subscribes only after the answer, so it never hears its own login.
        void Publish(string channel, string message) => db?.Publish(RedisChannel.Literal(channel), message);

        void Book(string id, bool info)
        {
            var (m, e) = Find(id);
            if (m == null) return;
            if (info) Put($"Market:{id}:info", new { Event = EventOut(e), m.Name, Runners = m.Runners.Select(r => new { r.Id, r.Name, r.ClothNumber }) });
            object Ladder(decimal[][] l) => l.Take(3).Select(x => new { Price = x[0], Size = x[1] });
            Put($"Market:{id}:{(m.Name == "To Win the Toss" ? "toss" : "book")}", new
            {
                MarketDefinition = new { m.Status, IsInplay = e.InPlay, TotalMatched = m.Matched, NRunners = m.Runners.Count, NWinners = m.Winners },
                Runners = m.Runners.Select(r => new { r.Id, r.Status, BackPrices = Ladder(r.Back), LayPrices = Ladder(r.Lay) })
            });
        }

        void Fancies(string id)
        {
            var m = Find(id).Item1;
            if (m?.Fancy != null) Put($"Fancy {id}", m.Fancy);
        }

        void Score(string eventId)
        {
            var e = S.Events.Find(x => x.Id == eventId);
            if (e?.Score != null) Put($"Score:{eventId}", e.Score);
        }
    }
}
