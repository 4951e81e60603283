using Android.App;
using Android.Widget;
using GalvoBex.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(MessageAndroid))]
[assembly: Dependency(typeof(VersionInfoAndroid))]
[assembly: Dependency(typeof(CloseAppAndroid))]

namespace GalvoBex.Droid
{
    /// <summary>
    /// The shared app's platform services (FEPlatformServices.cs) on Android.
    /// </summary>
    public class MessageAndroid : IMessage
    {
        public void LongAlert(string message) => Toast.MakeText(Android.App.Application.Context, message, ToastLength.Long).Show();

        public void ShortAlert(string message) => Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short).Show();
    }

    public class VersionInfoAndroid : IVersionInfo
    {
        public string Version
        {
            get
            {
                var context = Android.App.Application.Context;
                return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            }
        }
    }

    public class CloseAppAndroid : ICloseApp
    {
        public void Close() => MainActivity.ActivityContext?.FinishAffinity();
    }
}
