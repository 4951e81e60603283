/*
 * Market record with defaults for provider and winner count, plus a settled time that marks the
 * market as settled once it is set.
 */
using System;

namespace GalvoBex.Models
{
    public class DbMarket
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string EventName { get; set; }

        public string EventTypeId { get; set; }

        public string Provider { get; set; } = "Betfair";

        public DateTime StartTime { get; set; }

        public int NRunners { get; set; }

        public int NWinners { get; set; } = 1;

        public DateTime? SettledTime { get; set; }

        public int Result { get; set; }

        /// <summary>
        /// Stamps local time; IsSettled then reports true until SettledTime is cleared.
        /// </summary>
        public void SetSettled() => SettledTime = DateTime.Now;

        public bool IsSettled() => SettledTime != null;
    }
}
