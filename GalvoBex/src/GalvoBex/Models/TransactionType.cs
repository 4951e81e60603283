/*
 * Lists five transaction categories: deposit, withdrawal, profit or loss, commission, and other.
 */
namespace GalvoBex.Models
{
    public enum TransactionType
    {
        Deposit,
        Withdraw,
        ProfitLoss,
        Commission,
        Other
    }
}
