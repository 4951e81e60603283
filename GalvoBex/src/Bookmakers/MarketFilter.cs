/*
 * Carries a set of event types, a name and an optional start time for filtering markets.
 */
using System;
using System.Collections.Generic;

namespace Bookmakers
{
	public class MarketFilter
    {
        public ISet<EventType> EventTypes { get; set; }
        public string Name { get; set; }
        public DateTime? StartTime { get; set; }
	}
}
