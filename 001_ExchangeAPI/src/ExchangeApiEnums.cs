namespace ExchangeAPI
{
    /// <summary>
    /// Types of events available from exchange
    /// </summary>
    public enum EventType
    {
        HorseRaces,
        Soccer,
        Greyhounds,
        Cricket,
    }

    public enum ExchangeErrorEnum
    {
        /// <summary>
        /// OK is 0, so an unset ExchangeErrorEnum value reads as success.
        /// </summary>
        OK,
        INVALID_USERNAME_OR_PASSWORD,
        PRODUCT_REQUIRES_FUNDED_ACCOUNT,
        SERVICE_NOT_AVAILABLE,
        OTHER_ERROR
    }
}
