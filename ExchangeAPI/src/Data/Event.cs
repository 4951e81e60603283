/*
 * Models a sporting event for data-contract serialization, holding lists of child events and
 * markets. Name falls back to "Home v Away" when no name is set. Several members are hidden from
 * serializers that honour ShouldSerializeX methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ExchangeAPI.Data
{
    [DataContract]
    public class Event
    {
        private string _name;

        /// <summary>
        /// Leaves Events and Markets null, unlike the other constructor, so callers must allocate
        /// them before adding.
        /// </summary>
        public Event()
        {
        }

        public Event(
                dynamic eventId,
                string name = null,
                string countryCode = null)
        {
            Id = eventId;
            Name = name;
            CountryCode = countryCode;
            Events = new List<Event>();
            Markets = new List<MarketData>();
            // Only a string id "7" gets one child Event with a null id named Races. A numeric 7
            // fails the "is string" check.
            if (eventId is string && eventId == "7")
            {
                Events.Add(new Event(null, "Races"));
            }
        }

        [DataMember]
        public object Id { get; set; }

        [DataMember]
        public string Name
        {
            get
            {
                // An empty name counts as unset. If Home is set but Away isn't, the result ends in
                // " v ".
                if (!string.IsNullOrEmpty(_name))
                    return _name;
                else if (!string.IsNullOrEmpty(Home))
                    return $"{Home} v {Away}";
                else
                    return "";
            }
            set
            {
                _name = value;
            }
        }

        [DataMember]
        public string Home { get; set; }
        public bool ShouldSerializeHome()
        {
            return false;
        }

        [DataMember]
        public string Away { get; set; }
        public bool ShouldSerializeAway()
        {
            return false;
        }

        [DataMember]
        public string CountryCode { get; set; }

        [DataMember]
        public string Venue { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public object TypeId { get; set; }

        [DataMember]
        public string TypeName { get; set; }

        [DataMember]
        public bool IsAccessible { get; set; }
        public bool ShouldSerializeIsAccessible()
        {
            return false;
        }

        [DataMember]
        public Competition Competition { get; set; }

        /// <summary>
        /// Events, IsInactive, Score and Markets lack DataMember, so DataContractSerializer leaves
        /// them out.
        /// </summary>
        public List<Event> Events { get; set; }
        public bool IsInactive { get; set; }
        /// <summary>The event's score when it has one.</summary>
        public string Score { get; set; }
        public bool ShouldSerializeEvents()
        {
            return false;
        }

        public List<MarketData> Markets { get; set; }
        public bool ShouldSerializeMarkets()
        {
            return false;
        }
    }
}
