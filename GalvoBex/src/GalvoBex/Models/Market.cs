/*
 * Market record tied to its Event, with a flag that decides whether dutching is offered.
 */
using System.Reflection;

namespace GalvoBex.Models
{
    [System.Reflection.Obfuscation]
    public class Market
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// True only for horse race or greyhound events and not for the "To Be Placed" market;
        /// Event must be set before this is read.
        /// </summary>
        public bool AllowDutching => ((Event.TypeId == EventType.HorseRace.Value || Event.TypeId == EventType.Greyhound.Value) && 
            Name != "To Be Placed");

        public Event Event { get; set; }
    }
}
