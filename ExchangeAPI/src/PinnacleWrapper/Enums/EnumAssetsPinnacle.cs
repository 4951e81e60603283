/*
 * Declares the enums used by the Pinnacle wrapper; those marked with StringEnumConverter are
 * written to and read from JSON by Newtonsoft as their member names, while the unmarked ones keep
 * Newtonsoft's default integer form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PinnacleWrapper.Enums
{
    public enum Status
    {
        Open,
        LowerMaximum,
        Unavailable,
        Cancelled
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum BetStatus
    {
        ACCEPTED,
        PENDING_ACCEPTANCE,
        REJECTED,
        REFUNDED,
        CANCELLED,
        LOSE,
        WON
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum OddsFormat
    {
        AMERICAN,
        DECIMAL,
        HONGKONG,
        INDONESIAN,
        MALAY,
        Fraction
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EventStatus
    {
        O,
        I,
        H
    }

    public enum LiveStatus
    {
        /// <summary>
        /// LiveStatus and InRunningState carry explicit numbers, so stored or received integers map
        /// to these members; InRunningState has no zero member, so its default value matches no
        /// named state.
        /// </summary>
        NoLiveBetting = 0,
        Live = 1,
        GoingLive = 2
    }

    public enum InRunningState
    {
        FirstHalf = 1,
        HalfTime = 2,
        SecondHalf = 3,
        EndRegularTime = 4,
        FirstHalfExtraTime = 5,
        HalfTimeExtraTime = 6,
        SecondHalfExtraTime = 7,
        EndOfExtraTime = 8,
        EndOfGame = 9,
        GameTemporarilySuspended = 10,
        PenaltiesInProgress = 11
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum BetType
    {
        /// <summary>
        /// Total_Points and Team_Total_Points appear in JSON with their underscores, because the
        /// converter uses member names exactly as written.
        /// </summary>
        Spread,
        MoneyLine,
        Total_Points,
        Team_Total_Points
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum WinRiskType
    {
        Risk,
        Win
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SideType
    {
        Over,
        Under
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum TeamType
    {
        Team1,
        Team2,
        Draw
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlaceBetResponseStatus
    {
        ACCEPTED,
        PENDING_ACCEPTANCE,
        PROCESSED_WITH_ERROR
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum GetLineResponseStatus
    {
        Success,
        NOT_EXISTS
    }

    /// <summary>
    /// With no converter, ParlayRestriction and BetListType serialize as their zero-based
    /// declaration positions.
    /// </summary>
    public enum ParlayRestriction
    {
        Available,
        Unavailable,
        OnlyOneLeg
    }

    public enum BetListType
    {
        Settled,
        Running
    }
}
