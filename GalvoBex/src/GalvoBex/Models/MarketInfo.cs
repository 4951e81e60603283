/*
 * Data shapes describing a market, its event and its runners. The event carries country, start
 * time, competition and the type id that EventType values are compared against.
 */
using System;
using System.Collections.Generic;

namespace GalvoBex.Models
{
    public class MarketInfo
    {
        public Event Event { get; set; }

        public string Name { get; set; }

        public List<Runner> Runners { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string CountryCode { get; set; }

        public DateTime StartTime { get; set; }

        public string TypeId { get; set; }

        public string TypeName { get; set; }

        public Competition Competition { get; set; }
    }

    public class Competition
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
