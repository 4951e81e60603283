/*
 * Names four event kinds, which take implicit values 0 to 3.
 */
namespace Bookmakers
{
    public enum EventType
    {
        HorseRaces,
        Soccer,
        Greyhounds,
        Cricket
    }
}
