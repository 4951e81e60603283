// Stand-in for Plugin.Connectivity (not served here): connected while the Xamarin.Essentials stand-in reports Internet.
using Xamarin.Essentials;

namespace Plugin.Connectivity
{
    public class CrossConnectivity
    {
        public static CrossConnectivity Current { get; } = new CrossConnectivity();

        public bool IsConnected => Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.Internet || Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.ConstrainedInternet;
    }
}
