/*
 * Exposes a read-only market id and market type, both as strings rather than an enum.
 */
namespace GalvoBex.ViewModels
{
    public interface IMarketViewModel
    {
        string Id { get; }

        string MarketType { get; }
    }
}
