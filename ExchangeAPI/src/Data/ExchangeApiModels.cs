using ExchangeAPI;
using ServiceStack.Text;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace ExchangeAPI.Data
{
    /// <summary>
    /// No explicit values are set, so each member's number is its position: EVENT_TYPE is 0 and BET
    /// is 4. Inserting or reordering members shifts the number of every later one, which changes
    /// any value stored or sent as a number rather than a name.
    /// </summary>
    public enum GroupBy
    {
        /// <summary> Group results by event type (e.g. horse races) </summary>
        EVENT_TYPE,
        /// <summary> Group results by event (e.g. Cheltenham) </summary>
        EVENT,
        /// <summary> Group results by market (e.g. Race 5) </summary>
        MARKET,
        /// <summary> Group results by side (e.g. PLACE or WIN) </summary>
        SIDE,
        /// <summary> Do not group results </summary>
        BET
    }
    /// <summary>
    /// BY_BET comes first, so an OrderBy that is never assigned holds 0 and means BY_BET.
    /// </summary>
    public enum OrderBy
    {
        /// <summary> 
        /// Order by the earliest bet placement time then by bet ID if multiple bets were placed at the same time.
        /// </summary>
        BY_BET,
        /// <summary> 
        /// Order by the overall latest matched, voided or lapsed date across the settled transactions for the market. 
        /// Specific details of all the settled transactions for a market can be calculated by calling listClearedOrders. 
        /// </summary>
        BY_MARKET,
        /// <summary> Order by the latest matched date of any transactions in the bet. </summary>
        BY_MATCH_TIME,
        /// <summary> Order by the placed date of the bet. </summary>
        BY_PLACE_TIME,
        /// <summary> Order by the latest bet settled date. </summary>
        BY_SETTLED_TIME,
        /// <summary> Order by the latest bet voided date. </summary>
        BY_VOID_TIME
    }
    /// <summary>
    /// ALL is 0, so a default SubscriptionStatus covers every licence rather than only active ones.
    /// </summary>
    public enum SubscriptionStatus
    {
        /// <summary> All licences associated with the account </summary>
        ALL,
        /// <summary> Active subscription licences associated with the account </summary>
        ACTIVATED,
        /// <summary> Unactivated subscription licences associated with the account </summary>
        UNACTIVATED,
        /// <summary> Cancelled subscription licences associated with the account </summary>
        CANCELLED,
        /// <summary> Expired subscription licences associated with the account </summary>
        EXPIRED,
    }
    /// <summary>
    /// Status of market.
    /// </summary>
    [DataContract]
    public enum MarketStatus
    {
        /// <summary> takes no bets and is visible in listMarketCatalogue based on event type,event and market startTime parameters are visible in listMarketCatalogue for up to seven days after market has been closed </summary>
        INACTIVE,
        /// <summary> visible in listMarketCatalogue and may be accepting bets </summary>
        OPEN,
        /// <summary> visible in listMarketCatalogue but not accepting bets </summary>
        SUSPENDED,
        /// <summary> visible in listMarketCatalogue, markets with a status of CLOSED have no market definition returned in listMarketBook, if all runners associated with the market are removed (i.e. onlyActiveRunners = TRUE) </summary>
        CLOSED,
    }
    /// <summary>
    /// Unlike most enums in this file, names are Pascal case; a serializer that writes names writes
    /// them as spelled, so changing their case changes that text.
    /// </summary>
    public enum StatementItem
    {
        /// <summary> settled bet historical data </summary>
        Bets,
        /// <summary> historical data regarding monthly charges levied by the vendor such as software charge and historical data regarding commission charges levied on net market winnings, charged at the end of the market and other charges associated with settled bets such as free bet fees. </summary>
        Charges,
        /// <summary> all transfers of funds into or out of the account from inception of account to current date. </summary>
        Transfers,
    }
    /// <summary>
    /// Status of runner.
    /// </summary>
    public enum RunnerStatus
    {
        /// <summary> The runner is active </summary>
        ACTIVE,
        /// <summary> The runner has won its market </summary>
        WINNER,
        /// <summary> The runner has lost its market </summary>
        LOSER,
        /// <summary> The runner has been placed </summary>
        PLACED,
        /// <summary> The runner was removed from the market before turning in play - it might have been a non-runner for example </summary>
        REMOVED_VACANT,
        /// <summary> The runner was removed from the market after turning in play - it might have been a non-runner for example </summary>
        REMOVED,
        /// <summary> The runner has been hidden </summary>
        HIDDEN
    }
    /// <summary>
    /// The mechanism used for placing bets with the exchange.
    /// </summary>
    public enum BetPersistenceType
    {
        /// <summary> No persistence is applied, any unmatched bets will be cancelled after the delay following turn in-play. </summary>
        NONE,
        /// <summary> 
        /// Orders that are placed at a price that crosses the spread (in a move that would cause an immediate match) will lapse after the delay following turn in-play.
        /// The portion of an order that is at the non-marketable limit will persist (assuming market not yet in-play)
        /// </summary>
        IP,
        /// <summary> An SP bet will participate in the industry defined starting price auction and any unmatched amount will become a limit order at the starting price after the market is turned in-play. </summary>
        SP
    }
    /// <summary>
    /// This name is also used by PinnacleWrapper.Enums.BetStatus, so code importing both namespaces
    /// has to qualify it. Settled is 0, so a default value reads as settled.
    /// </summary>
    public enum BetStatus
    {
        /// <summary> Bet Settled Successfully </summary>
        Settled,
        /// <summary> Bet was voided </summary>
        Voided,
        /// <summary> Lapsed </summary>
        Lapsed,
        /// <summary> Bet was cancelled before it was lapsed or matched </summary>
        Cancelled,
    }
    /// <summary>
    /// Type of back/lay bet - this side of the bet - i.e. we fact BACK or LAY?
    /// </summary>
    public enum BetSide
    {
        /// <summary> The bet is to BACK with the exchanges on these runners. </summary>
        Back,
        /// <summary> The bet is to LAY with the exchanges on these runners. </summary>
        Lay
    }
}
