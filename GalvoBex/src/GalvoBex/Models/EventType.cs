/*
 * Fixed set of event types built on Ardalis SmartEnum, each pairing a display name with a string
 * value.
 */
using Ardalis.SmartEnum;

namespace GalvoBex.Models
{
    public class EventType : SmartEnum<EventType, string>
    {
        /// <summary>
        /// These string values are what Market.AllowDutching compares against Event.TypeId, so
        /// changing one changes which markets allow dutching.
        /// </summary>
        public static readonly EventType Soccer = new EventType("Soccer", "1");
        public static readonly EventType Tennis = new EventType("Tennis", "2");
        public static readonly EventType Cricket = new EventType("Cricket", "4");
        public static readonly EventType HorseRace = new EventType("Horse Race", "7");
        public static readonly EventType Greyhound = new EventType("Greyhound", "4339");

        public EventType(string name, string value)
        : base(name, value)
        {
        }
    }
}
