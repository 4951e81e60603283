/*
 * Request and reply bodies for the Pinnacle API, shaped as JSON objects. GetOddsResponse nests
 * leagues, then events, then periods, and each period carries a money line, spreads and totals,
 * each with stake limits. GetLineResponse gives the line and stake range for a single bet.
 * PlaceBetRequest is sent, PlaceBetResponse comes back, and GetBetsResponse reports the later
 * state of placed bets.
 */
using System;
using System.Collections.Generic;
using PinnacleWrapper.Enums;

namespace PinnacleWrapper.Data
{
    /// <summary>Reply of GET bets?betids=: the state of each bet asked for.</summary>
    public class GetBetsResponse
    {
        public List<PlacedBet> Bets { get; set; }
    }

    public class PlacedBet
    {
        public long BetId { get; set; }
        public BetStatus BetStatus { get; set; }
        public decimal Price { get; set; }
        public decimal Risk { get; set; }
        /// <summary>
        /// Nullable, so a bet with no value here keeps null instead of zero.
        /// </summary>
        public decimal? WinLoss { get; set; }
        public DateTime PlacedAt { get; set; }
    }

    /// <summary>Reply of GET line: the line a bet would be placed on.</summary>
    public class GetLineResponse
    {
        public GetLineResponseStatus Status { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// LineId and AltLineId are nullable here, but PlaceBetRequest.LineId is not, so a null
        /// line needs a value before it can be copied into a request.
        /// </summary>
        public long? LineId { get; set; }
        public long? AltLineId { get; set; }
        public decimal MinRiskStake { get; set; }
        public decimal MaxRiskStake { get; set; }
    }

    /// <summary>Reply of GET odds: leagues, their events and each event's periods.</summary>
    public class GetOddsResponse
    {
        public int SportId { get; set; }
        public long Last { get; set; }
        public List<OddsLeague> Leagues { get; set; }
    }

    public class OddsLeague
    {
        public int Id { get; set; }
        public List<OddsEvent> Events { get; set; }
    }

    public class OddsEvent
    {
        public long Id { get; set; }
        public List<PeriodType> Periods { get; set; }
    }

    /// <summary>One period's lines (0 the match, 1 the first half) with their stake limits.</summary>
    public class PeriodType
    {
        /// <summary>
        /// Each period has one LineId, while each spread and total carries its own AltLineId.
        /// </summary>
        public long LineId { get; set; }
        public int Number { get; set; }
        public decimal MaxSpread { get; set; }
        public decimal MaxMoneyLine { get; set; }
        public decimal MaxTotal { get; set; }
        public MoneyLineType MoneyLine { get; set; }
        public List<SpreadType> Spreads { get; set; }
        public List<TotalType> Totals { get; set; }
    }

    public class MoneyLineType
    {
        public decimal Home { get; set; }
        public decimal Away { get; set; }
        public decimal Draw { get; set; }
    }

    public class SpreadType
    {
        public long AltLineId { get; set; }
        public decimal HomeHandicap { get; set; }
        public decimal Home { get; set; }
        public decimal Away { get; set; }
    }

    public class TotalType
    {
        public long AltLineId { get; set; }
        public decimal Points { get; set; }
        public decimal Over { get; set; }
        public decimal Under { get; set; }
    }

    /// <summary>Body of POST bets/straight and bets/place.</summary>
    public class PlaceBetRequest
    {
        /// <summary>
        /// One Guid per request, and PlaceBetResponse echoes it back as a nullable value.
        /// </summary>
        public Guid UniqueRequestId { get; set; }
        public bool AcceptBetterLine { get; set; }
        public string CustomerReference { get; set; }
        public OddsFormat OddsFormat { get; set; }
        public decimal Stake { get; set; }
        public WinRiskType WinRiskType { get; set; }
        /// <summary>
        /// SportId and EventId are typed object, so either numbers or strings can be sent as they
        /// are.
        /// </summary>
        public object SportId { get; set; }
        public object EventId { get; set; }
        public int PeriodNumber { get; set; }
        public BetType BetType { get; set; }
        public long LineId { get; set; }
        /// <summary>
        /// AltLineId, TeamType and SideType are nullable, so a request can leave any of them out.
        /// </summary>
        public long? AltLineId { get; set; }
        public TeamType? TeamType { get; set; }
        public SideType? SideType { get; set; }
    }

    public class PlaceBetResponse
    {
        public PlaceBetResponseStatus Status { get; set; }
        public string ErrorCode { get; set; }
        /// <summary>
        /// Nullable, so a reply without a bet id gives null instead of 0.
        /// </summary>
        public long? BetId { get; set; }
        public Guid? UniqueRequestId { get; set; }
    }
}
