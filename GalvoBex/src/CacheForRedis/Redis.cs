/*
 * Wraps one lazily opened Redis connection in static helpers that store values as JSON strings,
 * read them back and subscribe to pub/sub channels. The server comes from the GALVOBEX_REDIS
 * environment variable or a fallback host, with abortConnect=False so connecting does not throw
 * while the server is unreachable. Every helper catches RedisConnectionException and sets the
 * shared NoData flag instead of throwing, and NoInternet reads that flag. The GetAndSubscribe
 * helpers first pass the current cached value to the callback, then attach it to later messages on
 * the channel named by the same key.
 */
using System;
using StackExchange.Redis;
using Newtonsoft.Json;
using Serilog;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LogManager = Serilog.Log;
using Plugin.Connectivity;
using StackExchange.Redis.KeyspaceIsolation;

namespace CacheForRedis
{
	[Obfuscation]
    public static class Redis
    {
        /// <summary>
        /// Set to true by any helper that hits a connection failure; only a successful Get sets it
        /// back to false.
        /// </summary>
        public static bool NoData { get; set; }
		public static bool NoInternet {
	        get
	        {
		        if (NoData) return true;

		        return CrossConnectivity.Current.IsConnected == false;
	        }
	        }

        /// <summary>
        /// Connects on the first read of Value, and the options appended here hold for both the
        /// environment value and the fallback.
        /// </summary>
        static private readonly Lazy<ConnectionMultiplexer> LazyConnection = new(() =>
	        ConnectionMultiplexer.Connect($"{Environment.GetEnvironmentVariable("GALVOBEX_REDIS") ?? "cache.redis.example:6380,ssl=True"},abortConnect=False"));

        private static ConnectionMultiplexer Connection => LazyConnection.Value;

        /// <summary>
        /// With PublicationOnly, racing threads may each build a logger, but all of them then use
        /// the single instance that is kept.
        /// </summary>
        private static Lazy<ILogger> LazyAnotarLogger { get; } = new Lazy<ILogger>(() => LogManager.ForContext(typeof(Redis)), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// These initializers run before the static constructor, so the first use of any member of
        /// this class opens the connection; DefaultCache is database 1.
        /// </summary>
        public static readonly ISubscriber Subscriber = Connection.GetSubscriber();
        public static readonly IDatabase DefaultCache = Connection.GetDatabase(1);

        static Redis()
        {
	        // Sends connection failures, restores, server errors and internal errors to the
	        // Serilog logger with fixed context properties.
	        Connection.ConnectionFailed += (sender, args) =>
	        {
		        LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 46, false).Error(args.Exception, "{@Failure}", args.FailureType);
	        };
	        Connection.ConnectionRestored += (sender, args) =>
	        {
		        LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 51, false).Information("Connection restored", new object[0]);
	        };
	        Connection.ErrorMessage += (sender, args) =>
	        {
		        LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 53, false).Error(args.Message, new object[0]);
	        };
	        Connection.InternalError += (sender, args) =>
	        {
		        LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 54, false).Error(args.Exception, args.Origin, new object[0]);
	        };
		}

        /// <summary>
        /// Gives default(T) both for a missing key and for a failed connection. A value that is not
        /// valid JSON for T throws out of this method, because only RedisConnectionException is
        /// caught.
        /// </summary>
        public static T Get<T>(this IDatabase cache, string key)
        {
            RedisValue value = new();
            try
            {
				value = cache.StringGet(key);
				NoData = false;

				if (value.IsNull)
					return default;

                return JsonConvert.DeserializeObject<T>(value);
				}
            catch (RedisConnectionException)
            {
                NoData = true;
                return default;
            }            
        }

        public static void Set(this IDatabase cache, string key, object value)
        {
            try
            {
                cache.StringSet(key, JsonConvert.SerializeObject(value));
            }
            catch (RedisConnectionException)
            {
                NoData = true;
            }
        }

        /// <summary>
        /// Publishes and then stores the same JSON text. A subscriber that reads the key as soon as
        /// the message arrives can still see the value stored before.
        /// </summary>
        public static void SetAndPublish(this IDatabase cache, string key, object value)
        {
            try
            {
                var valueString = JsonConvert.SerializeObject(value);
                cache.Publish(key, valueString);
                cache.StringSet(key, valueString);
            }
            catch (RedisConnectionException)
            {
                NoData = true;
            }
        }

        /// <summary>
        /// Drops CTRL:PULSE messages before deserializing; every other message must be JSON that
        /// fits T.
        /// </summary>
        public static async Task Subscribe<T>(string channel, Action<T> action)
        {
            try
            {
                await Subscriber.SubscribeAsync(channel, (c, v) =>
                {
                    if (v != "CTRL:PULSE")
                    {
                        action(JsonConvert.DeserializeObject<T>(v));
                    }
                });
            }
            catch (RedisConnectionException)
            {
                NoData = true;
            }
        }

        /// <summary>
        /// As an async void method, it gives the caller nothing to await, so the handler may not be
        /// registered yet when the call returns. Each message, CTRL:PULSE included, is passed on as
        /// raw text.
        /// </summary>
        public static async void Subscribe(string channel, Action<string> action)
        {
            try
            {
                await Subscriber.SubscribeAsync(channel, (c, v) => action(v));
            }
            catch (RedisConnectionException)
            {
                NoData = true;
            }
        }

        /// <summary>
        /// Same as Subscribe(string, Action&lt;string&gt;), but it converts each message with
        /// ToString.
        /// </summary>
        public static async void SubscribeToString(string channel, Action<string> action)
        {
            try
            {
                await Subscriber.SubscribeAsync(channel, (c, v) => action(v.ToString()));
            }
            catch (RedisConnectionException)
            {
                NoData = true;
            }
        }

        /// <summary>
        /// Reads first and subscribes afterwards, so a message published between the two steps does
        /// not reach the callback. A missing key delivers default(T).
        /// </summary>
        public static async void GetAndSubscribe<T>(this IDatabase cache, string channelKey, Action<T> action)
        {
            action(cache.Get<T>(channelKey));
            await Subscribe(channelKey, action);
        }

        /// <summary>
        /// Reads from the given cache, or from DefaultCache when none is given, while the
        /// subscription always goes through the shared Subscriber.
        /// </summary>
        public static async void GetAndSubscribeAsync<T>(string channelKey, Action<T> action, IDatabase cache = null)
        {
            action((cache ?? DefaultCache).Get<T>(channelKey));
            await Subscribe(channelKey, action);
        }

        /// <summary>
        /// Calls UnsubscribeAsync without a handler, which removes every handler this connection
        /// has on the channel.
        /// </summary>
        public static async void Unsubscribe(this IDatabase cache, string channel)
        {
            try
            {
                await Subscriber.UnsubscribeAsync(channel);
            }
            catch (RedisConnectionException)
            {
                NoData = true;
            }
        }
    }
}
