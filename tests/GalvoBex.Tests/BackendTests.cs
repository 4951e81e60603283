using System;
using System.Linq;
using System.Threading.Tasks;
using CacheForRedis;
using GalvoBex.Business;
using GalvoBex.Models;
using Xunit;

namespace GalvoBex.Tests
{
    [Collection("Backend")]
    public class BackendTests
    {
        [Fact]
        public async Task LoginWithTheRightPasswordSetsTokenAndSportLimitations()
        {
            Assert.True(await PelbeNoProvider.Login("alice", "secret"));
            Assert.False(string.IsNullOrEmpty(PelbeNoProvider.Token));
            // SportLimitations is keyed by event type id as a string; alice's limit for "1" is
            // 100000.
            Assert.Equal(100000m, PelbeNoProvider.SportLimitations["1"].MaxBetfairMatched);
        }

        [Fact]
        public async Task WrongPasswordAndEmptyLoginThrowTheServersMessage()
        {
            Assert.Equal("Wrong login or password.", (await Assert.ThrowsAsync<Exception>(() => PelbeNoProvider.Login("alice", "wrong"))).Message);
            Assert.Equal("Login and password are required.", (await Assert.ThrowsAsync<Exception>(() => PelbeNoProvider.Login(null, null))).Message);
        }

        [Fact]
        public async Task UpdateFundsFillsBalance()
        {
            await PelbeNoProvider.Login("alice", "secret");
            await PelbeNoProvider.UpdateFundsAsync();
            // The same figure is the newest running balance in alice's ledger.
            Assert.Equal(133970, PelbeNoProvider.Funds.Balance);
        }

        [Fact]
        public async Task InPlayMarketsAreOnlyThoseOfEventsInPlay()
        {
            var all = (await PelbeNoProvider.GetMarkets(false)).Select(m => m.Id).ToList();
            var inPlay = (await PelbeNoProvider.GetMarkets(true)).Select(m => m.Id).ToList();
            Assert.Contains("1.200001", inPlay);
            Assert.DoesNotContain("1.200003", inPlay);
            Assert.Contains("1.200003", all);
            // Every in-play id must also be in the full list.
            Assert.Empty(inPlay.Except(all));
        }

        [Fact]
        public async Task PlacedOrderIsListedAndItsStakeIsExposed()
        {
            await PelbeNoProvider.Login("alice", "secret");
            await PelbeNoProvider.UpdateFundsAsync();
            var exposure = PelbeNoProvider.Funds.Exposure;
            // The count is taken before the bet, so other tests' bets on this market don't matter.
            var count = (await PelbeNoProvider.GetCurrentBets("1.200005")).Count;
            Assert.True(await PelbeNoProvider.PlaceOrderAsync(new Order(6781206, "Iga Swiatek", OrderSide.Back, 1.7m) { MarketId = "1.200005", Size = 100 }));
            var bets = await PelbeNoProvider.GetCurrentBets("1.200005");
            Assert.Equal(count + 1, bets.Count);
            // The new bet is the last one listed, with its selection and stake.
            Assert.Equal((6781206, 100m), (bets.Last().SelectionId, bets.Last().Size));
            await PelbeNoProvider.UpdateFundsAsync();
            // A back stake of 100 raises exposure by exactly 100.
            Assert.Equal(exposure + 100, PelbeNoProvider.Funds.Exposure);
        }

        [Fact]
        public async Task ChangedPasswordIsTheOneThatLogsIn()
        {
            await PelbeNoProvider.Login("carol", "carol1");
            Assert.True(await PelbeNoProvider.ChangePassword("carol2"));
            try
            {
                await Assert.ThrowsAsync<Exception>(() => PelbeNoProvider.Login("carol", "carol1"));
                Assert.True(await PelbeNoProvider.Login("carol", "carol2"));
            }
            finally { await PelbeNoProvider.ChangePassword("carol1"); }
        }

        [Fact]
        public async Task SubscribingAMarketFillsItsInfoAndBook()
        {
            const string id = "1.200009";
            // Deleting both keys first means only a fresh write by the feed can satisfy the reads
            // below.
            Redis.DefaultCache.KeyDelete(new StackExchange.Redis.RedisKey[] { $"Market:{id}:info", $"Market:{id}:book" });
            // Publishing the market id on this channel asks the feed to fill that market's info
            // and book.
            Redis.Subscriber.Publish(StackExchange.Redis.RedisChannel.Literal("pelbeno subscribe"), id);
            MarketBook book = null;
            // Polls up to 50 times with a 100 ms delay after each miss, about 5 s in all.
            for (var i = 0; i < 50 && book == null; i++, await Task.Delay(100))
                book = Redis.DefaultCache.Get<MarketBook>($"Market:{id}:book");
            var info = Redis.DefaultCache.Get<MarketInfo>($"Market:{id}:info");
            Assert.Equal("Desert Crown", info.Runners[0].Name);
            // Desert Crown's best back price in the book is 3.2.
            Assert.Equal(3.2m, book.Runners.Single(r => r.Id == info.Runners[0].Id).BackPrices[0].Price);
        }
    }
}
