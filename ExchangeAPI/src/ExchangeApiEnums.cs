/*
 * Holds a few predefined event types, each an optional numeric id paired with an optional display
 * name, and the error codes the exchange layer reports.
 */
namespace ExchangeAPI
{
    /// <summary>
    /// Types of events available from exchange
    /// </summary>
    public class EventType
    {
        public static readonly EventType HorseRaces = new EventType(7, "Horse Racing");
        public static readonly EventType Soccer = new EventType(1, "Soccer");
        public static readonly EventType Greyhounds = new EventType(4339, "Greyhound Racing");
        public static readonly EventType Cricket = new EventType(4, "Cricket");

        /// <summary>
        /// Both arguments may be null; the get-only properties are set here and nowhere else, so an
        /// instance never changes after construction.
        /// </summary>
        public EventType(int? id, string name = null)
        {
            this.id = id;
            this.name = name;
        }

        /// <summary>Betfair's event type id and name.</summary>
        public int? id { get; }
        public string name { get; }
    }

    /// <summary>
    /// OK is declared first, so it is the default value of an unset field of this type.
    /// </summary>
    public enum ExchangeErrorEnum
    {
        OK,
        INVALID_USERNAME_OR_PASSWORD,
        PRODUCT_REQUIRES_FUNDED_ACCOUNT,
        SERVICE_NOT_AVAILABLE,
        OTHER_ERROR,
        EXECUTION_ERROR,
        ASYNC_PLACE_BET_FAILED,
        InstructionFailure
    }
}
