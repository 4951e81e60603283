// Stand-in for Syncfusion's licensing assembly (not served here): the app's call stays; no key is made or checked.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
