/*
 * Declares a single method that returns a hardware identifier as a string.
 */
namespace GalvoBex.Helpers
{
    public interface IHardwareID
    {
        string GetHardwareID();
    }
}
