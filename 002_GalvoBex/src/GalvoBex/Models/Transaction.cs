using System;
using System.ComponentModel;

namespace GalvoBex.Models
{
    /// <summary>
    /// Numeric values are not contiguous; keep them stable, since stored transactions may hold the
    /// number.
    /// </summary>
    public enum TransactionType
    {
        Unknown = 0,
        Sign_Up = 1,
        Match_Placing = 2,
        Unmatched_Return = 3,
        Market_Settlement = 4,
        Nmr_Spin = 9,
        Cash_Withdrawn = 101,
        Admin = 666
    }

    public class Transaction
    {
        public long Id { get; set; }
        public decimal Size { get; set; }
        /// <summary>
        /// DateTime.Now is already local, so ToLocalTime leaves it unchanged.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Now.ToLocalTime();
        [ReadOnly(true)]
        public TransactionType Type { get; set; }
        public string Description { get; set; }

        public Transaction() { }

        public Transaction(TransactionType type, decimal size, string desc)
        {
            Type = type;
            Size = size;
            Description = desc;
        }
    }
}
