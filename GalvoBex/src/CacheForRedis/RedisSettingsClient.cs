/*
 * Reads numeric and text settings from Redis over its own connection, and never lets a connection
 * failure escape to the caller. That connection sets defaultDatabase=2, and SettingsCache asks for
 * database -1, which StackExchange.Redis maps to the configured default, so every read goes to
 * database 2. Each named getter reads one fixed key as text and returns a built-in default when
 * the key is missing, is not an integer, or the connection fails. Get(key) works differently: it
 * decodes JSON as a double and divides it by 100. Connection events are logged the same way as in
 * the Redis class.
 */
using System;
using StackExchange.Redis;
using Newtonsoft.Json;
using Serilog;
using System.Threading;
using LogManager = Serilog.Log;

namespace CacheForRedis
{
    public abstract class RedisSettingsClient
    {
	    /// <summary>
	    /// This multiplexer is separate from the one in the Redis class, so the two hold their own
	    /// sockets and fail independently.
	    /// </summary>
	    static private readonly Lazy<ConnectionMultiplexer> LazyConnection = new Lazy<ConnectionMultiplexer>(() =>
										  ConnectionMultiplexer.Connect($"{Environment.GetEnvironmentVariable("GALVOBEX_REDIS") ?? "cache.redis.example:6380,ssl=True"},defaultDatabase=2,abortConnect=False"));

        private static ConnectionMultiplexer Connection => LazyConnection.Value;

        /// <summary>
        /// Because this is a static initializer, first use of any member of the class opens the
        /// connection.
        /// </summary>
        public static readonly IDatabase SettingsCache = Connection.GetDatabase(-1);

		/// <summary>
		/// With PublicationOnly, concurrent first calls may each build a logger, but all of them
		/// use the one instance that is kept.
		/// </summary>
		private static Lazy<ILogger> LazyAnotarLogger { get; } = new Lazy<ILogger>(LogManager.ForContext<RedisSettingsClient>, LazyThreadSafetyMode.PublicationOnly);

		/// <summary>
		/// Logs failures, restores, server errors and internal errors for this connection with
		/// fixed context properties.
		/// </summary>
		static RedisSettingsClient()
        {
			Connection.ConnectionFailed += (sender, args) =>
			{
				LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 205, false).Error(args.Exception, "{@Failure}", args.FailureType);
			};
			Connection.ConnectionRestored += (sender, args) =>
			{
				LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 210, false).Information("Connection restored", new object[0]);
			};
			Connection.ErrorMessage += (sender, args) =>
			{
				LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 212, false).Error(args.Message, new object[0]);
			};
			Connection.InternalError += (sender, args) =>
			{
				LazyAnotarLogger.Value.ForContext("MethodName", "Void .cctor()", false).ForContext("LineNumber", 213, false).Error(args.Exception, args.Origin, new object[0]);
			};
        }

        /// <summary>
        /// Scales the stored number down by 100: a stored "250" gives 2.5 and "12.5" gives 0.125. A
        /// missing key gives 0 and a connection failure gives -1. Text that is not valid JSON
        /// throws, because only RedisConnectionException is caught.
        /// </summary>
        public static double Get(string key)
        {
            try
            {
                RedisValue value = new();

                value = SettingsCache.StringGet(key);
                if (value.IsNull) return 0;
                return JsonConvert.DeserializeObject<double>(value) / 100;
            }
            catch (RedisConnectionException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the stored text as it is, with no JSON decoding; a missing key or a failed
        /// connection both give an empty string.
        /// </summary>
        public static string GetUpdateLink()
        {
            try
            {
                RedisValue value = new();

				value = SettingsCache.StringGet("GalvoBex_update_url");
                if (value.IsNull) return string.Empty;
                return value.ToString();
            }
            catch (RedisConnectionException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gives the default 4 for a missing key, for text int.TryParse rejects such as "3.5", and
        /// for a failed connection, so the caller cannot tell these cases apart. A negative value
        /// such as "-2" parses and is returned.
        /// </summary>
        public static int GetCricketBetDelay()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_cricket_bet_delay");
		        if (value.IsNull) return 4;
		        if (!int.TryParse(value.ToString(), out var parse)) return 4;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 4;
	        }
        }

        /// <summary>
        /// The same pattern as the cricket delay, with a default of 1.
        /// </summary>
        public static int GetCricketFancyBetDelay()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_cricket_fancy_bet_delay");
		        if (value.IsNull) return 1;
		        if (!int.TryParse(value.ToString(), out var parse)) return 1;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 1;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 3.
        /// </summary>
        public static int GetTennisBetDelay()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_tennis_bet_delay");
		        if (value.IsNull) return 3;
		        if (!int.TryParse(value.ToString(), out var parse)) return 3;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 3;
	        }
        }
        
        /// <summary>
        /// The same pattern, with a default of 3, matching the tennis delay.
        /// </summary>
        public static int GetFootballBetDelay()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_football_bet_delay");
		        if (value.IsNull) return 3;
		        if (!int.TryParse(value.ToString(), out var parse)) return 3;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 3;
	        }
        }

        /// <summary>
        /// The value must fit in an int. "3000000000" overflows, TryParse fails, and the method
        /// returns 2,500,000, the same as for a missing key.
        /// </summary>
        public static int GetCricketProfitLossLimit()
        {
	        try
	        {
		        RedisValue value = new();

				value = SettingsCache.StringGet("GalvoBex_cricket_profit_loss_limit");
		        if (value.IsNull) return 2_500_000;
		        if (!int.TryParse(value.ToString(), out var parse)) return 2_500_000;
				return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 2_500_000;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 500,000.
        /// </summary>
        public static int GetFancyCricketProfitLossLimit()
        {
	        try
	        {
		        RedisValue value = new();

				value = SettingsCache.StringGet("GalvoBex_fancy_cricket_profit_loss_limit");
		        if (value.IsNull) return 500_000;
		        if (!int.TryParse(value.ToString(), out var parse)) return 500_000;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 500_000;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 500,000.
        /// </summary>
        public static int GetTennisProfitLossLimit()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_tennis_profit_loss_limit");
		        if (value.IsNull) return 500_000;
		        if (!int.TryParse(value.ToString(), out var parse)) return 500_000;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 500_000;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 1,000,000.
        /// </summary>
        public static int GetFootballProfitLossLimit()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_football_profit_loss_limit");
		        if (value.IsNull) return 1_000_000;
		        if (!int.TryParse(value.ToString(), out var parse)) return 1_000_000;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 1_000_000;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 1,000,000.
        /// </summary>
        public static int GetHorseRaceProfitLossLimit()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_horse_race_profit_loss_limit");
		        if (value.IsNull) return 1_000_000;
		        if (!int.TryParse(value.ToString(), out var parse)) return 1_000_000;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 1_000_000;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 1,000,000.
        /// </summary>
        public static int GetGreyhoundProfitLossLimit()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_greyhound_profit_loss_limit");
		        if (value.IsNull) return 1_000_000;
		        if (!int.TryParse(value.ToString(), out var parse)) return 1_000_000;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 1_000_000;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 2.
        /// </summary>
        public static int GetHorseRaceBettingTime()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_horse_race_betting_time");
		        if (value.IsNull) return 2;
		        if (!int.TryParse(value.ToString(), out var parse)) return 2;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 2;
	        }
        }

        /// <summary>
        /// The same pattern, with a default of 2, matching the horse race value.
        /// </summary>
        public static int GetGreyhoundBettingTime()
        {
	        try
	        {
		        RedisValue value = new();

		        value = SettingsCache.StringGet("GalvoBex_greyhound_betting_time");
		        if (value.IsNull) return 2;
		        if (!int.TryParse(value.ToString(), out var parse)) return 2;
		        return parse;
	        }
	        catch (RedisConnectionException)
	        {
		        return 2;
	        }
        }
    }
}
