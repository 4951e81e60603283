/*
 * Helpers that providers use to shape data: null-safe selection for reference, value and nullable
 * sources, and filter helpers that turn empty sets and false flags into null so that no constraint
 * is sent. It also turns a display name into a dashed id, maps BetSide onto Betfair's Side, and
 * builds a StatementReport from a cleared order. The exception types carry either an ErrorCode
 * with an exchange error or an execution-report code, alongside the bet reference.
 */
using System;
using System.Collections.Generic;
using Betfair_API_NG.TO;

namespace ExchangeAPI.Data
{
    /// <summary>The selector's result, or null when the source is null (reference results).</summary>
    public static class SelectOrDefaultObjects
    {
        /// <summary>
        /// The selector is not called for a null source; for example, order.SelectOrDefault(o =&gt;
        /// o.MarketId) gives null for a null order.
        /// </summary>
        public static TResult SelectOrDefault<TSource, TResult>(this TSource source, Func<TSource, TResult> selector)
            where TSource : class where TResult : class
            => source == null ? null : selector(source);
    }

    /// <summary>The selector's result, or null when the source is null (value results).</summary>
    public static class SelectOrDefaultValues
    {
        /// <summary>
        /// Struct results come back nullable, so a null source gives null instead of zero; for
        /// example, market.SelectOrDefault(m =&gt; m.NRunners) is an int?.
        /// </summary>
        public static TResult? SelectOrDefault<TSource, TResult>(this TSource source, Func<TSource, TResult> selector)
            where TSource : class where TResult : struct
            => source == null ? (TResult?)null : selector(source);
    }

    /// <summary>The selector's result, or default when the nullable source has no value.</summary>
    public static class SelectOrDefaultNullables
    {
        /// <summary>
        /// With no value, the result is default(TResult): null for reference types and zero for
        /// numbers.
        /// </summary>
        public static TResult SelectOrDefault<TSource, TResult>(this TSource? source, Func<TSource, TResult> selector)
            where TSource : struct
            => source.HasValue ? selector(source.Value) : default;
    }

    /// <summary>
    /// NullIfZeroCount returns the same set instance when it has items. NullIfFalse maps both false
    /// and null to null.
    /// </summary>
    public static class FilterExtensions
    {
        /// <summary>An empty set becomes null, so it sends no constraint.</summary>
        public static ISet<T> NullIfZeroCount<T>(this ISet<T> set) => set == null || set.Count == 0 ? null : set;

        /// <summary>False becomes null, so it sends no constraint.</summary>
        public static bool? NullIfFalse(this bool? value) => value == true ? true : (bool?)null;

        /// <summary>A name as an id: lower case, words joined by dashes ("Horse Racing" gives "horse-racing").</summary>
        public static string ToId(this string name) => name?.Trim().ToLowerInvariant().Replace(' ', '-');

        /// <summary>
        /// A plain cast with no check: the result is only right as long as the numbering of BetSide
        /// matches that of Side.
        /// </summary>
        public static Betfair_API_NG.TO.Side ToSide(this BetSide side) => (Betfair_API_NG.TO.Side)side;

        /// <summary>
        /// Size is rebuilt as settled plus cancelled: 7 settled and 3 cancelled give Size 10,
        /// SizeMatched 7 and SizeRemained 3. The dates are converted to local time, and a missing
        /// ItemDescription leaves the names null, StartTime default and NumberOfWinners 0.
        /// </summary>
        public static StatementReport ToStatement(this ClearedOrderSummary o) => new StatementReport
        {
            Event = new Event(o.EventId, o.ItemDescription?.EventDesc)
            {
                TypeName = o.ItemDescription?.EventTypeDesc,
                TypeId = o.EventTypeId,
                StartTime = o.ItemDescription?.MarketStartTime.ToLocalTime() ?? default
            },
            BetCount = o.BetCount,
            Commission = o.Commission,
            Handicap = o.Handicap,
            MarketId = o.MarketId,
            MarketName = o.ItemDescription?.MarketDesc,
            NumberOfWinners = o.ItemDescription?.NumberOfWinners ?? 0,
            PersistenceType = (BetPersistenceType)o.PersistenceType,
            PlacedDate = o.PlacedDate.ToLocalTime(),
            SettledDate = o.SettledDate.ToLocalTime(),
            PriceMatched = o.PriceMatched,
            PriceRequested = o.PriceRequested,
            Profit = o.Profit,
            SelectionName = o.ItemDescription?.RunnerDesc,
            Side = (BetSide)o.Side,
            SizeMatched = o.SizeSettled,
            SizeRemained = o.SizeCancelled,
            Size = o.SizeSettled + o.SizeCancelled,
            BetId = o.BetId
        };
    }

    public enum ErrorCode { InstructionFailure }

    public class ExchangeException : Exception
    {
        /// <summary>
        /// This form sets Code and Error and leaves ReportErrorCode null.
        /// </summary>
        public ExchangeException(ErrorCode code, ExchangeErrorEnum error, string betRef, string message) : base(message)
        {
            Code = code;
            Error = error;
            BetRef = betRef;
        }

        /// <summary>
        /// This form sets only ReportErrorCode, so Code stays at its default, InstructionFailure,
        /// and Error stays at its default too; ReportErrorCode.HasValue tells the two forms apart.
        /// </summary>
        public ExchangeException(ExecutionReportErrorCode reportErrorCode, string betRef, string message) : base(message)
        {
            ReportErrorCode = reportErrorCode;
            BetRef = betRef;
        }

        public ErrorCode Code { get; }
        public ExchangeErrorEnum Error { get; }
        public ExecutionReportErrorCode? ReportErrorCode { get; }
        public string BetRef { get; }
    }

    /// <summary>
    /// Only the ErrorCode form is available here, so ReportErrorCode is always null.
    /// </summary>
    public class ChartException : ExchangeException
    {
        public ChartException(ErrorCode code, ExchangeErrorEnum error, string betRef, string message) : base(code, error, betRef, message) { }
    }

    /// <summary>Raised when the exchange refuses a batch after the bets were sent.</summary>
    public class BetfairAsyncException : Exception
    {
        public BetfairAsyncException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        /// <summary>
        /// The exchange error is stored as its integer value.
        /// </summary>
        public BetfairAsyncException(ExchangeErrorEnum error, string message) : this((int)error, message) { }
        public int ErrorCode { get; }
    }
}
