namespace GalvoBex.Models
{
    /// <summary>
    /// Only Open accepts bets; Suspended still shows prices and Closed hides the market.
    /// </summary>
    public enum MarketStatus
    {
        /// <summary>
        /// Market not accepting bets and not visible to the user
        /// </summary>
        Inactive,

        /// <summary>
        /// Market accepting bets and visible to the users normally
        /// </summary>
        Open,

        /// <summary>
        /// Market showing prices but not accepting bets
        /// </summary>
        Suspended,

        /// <summary>
        /// Market closed to the user and not visible any more
        /// </summary>
        Closed
    }

    /// <summary>
    /// Back bets on an outcome happening; Lay bets against it.
    /// </summary>
    public enum OrderSide
    {
        Back,
        Lay
    }
}
