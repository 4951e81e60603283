/*
 * Plain record of one balance movement, holding its type, size, description and a Date that
 * defaults to the local time at creation.
 */
using System;
using System.ComponentModel;

namespace GalvoBex.Models
{
    public class Transaction
    {
        public long Id { get; set; }
        public decimal Size { get; set; }
        public DateTime Date { get; set; } = DateTime.Now.ToLocalTime();
        /// <summary>
        /// This attribute only informs designers and property grids; the public setter still works.
        /// </summary>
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
