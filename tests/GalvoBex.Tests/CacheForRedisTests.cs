/*
 * Tests the Redis helpers on their own: RedisSettingsClient reads numeric settings,
 * Redis.DefaultCache stores and reads typed objects, and Redis.Subscribe delivers objects
 * published with SetAndPublish. Keys and channels carry a fresh Guid so runs don't collide with
 * seeded data or with each other.
 */
using System;
using System.Threading.Tasks;
using CacheForRedis;
using GalvoBex.Models;
using Xunit;

namespace GalvoBex.Tests
{
    public class CacheForRedisTests
    {
        [Fact]
        public void SettingIsReadAsStoredValueDividedBy100AndMissingAsZero()
        {
            var key = $"GalvoBex_test_{Guid.NewGuid():N}";
            RedisSettingsClient.SettingsCache.StringSet(key, "250");
            // A stored "250" reads as 250 / 100 = 2.5.
            Assert.Equal(2.5, RedisSettingsClient.Get(key));
            Assert.Equal(0, RedisSettingsClient.Get(key + "_missing"));
        }

        [Fact]
        public void GetReadsBackWhatSetStored()
        {
            var key = $"Market:test-{Guid.NewGuid():N}:info";
            Redis.DefaultCache.Set(key, new SportLimitation { EventTypeId = "4", MaxBetfairMatched = 500 });
            var read = Redis.DefaultCache.Get<SportLimitation>(key);
            Assert.Equal(("4", 500m), (read.EventTypeId, read.MaxBetfairMatched));
            // A missing key reads as null, not as a default object.
            Assert.Null(Redis.DefaultCache.Get<SportLimitation>(key + "-missing"));
        }

        [Fact]
        public async Task SubscribeReceivesWhatIsPublishedOnItsChannel()
        {
            var channel = $"test-{Guid.NewGuid():N}";
            var received = new TaskCompletionSource<SportLimitation>();
            await Redis.Subscribe<SportLimitation>(channel, l => received.TrySetResult(l));
            Redis.DefaultCache.SetAndPublish(channel, new SportLimitation { EventTypeId = "2" });
            // Gives the message 5 s; Assert.Same then checks that the received task finished
            // first, not the delay.
            var done = await Task.WhenAny(received.Task, Task.Delay(5000));
            Assert.Same(received.Task, done);
            Assert.Equal("2", (await received.Task).EventTypeId);
        }
    }
}
