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
    /// The shared code also calls the alerts from timer and thread-pool threads, so the toasts are made on the main thread.
    /// </summary>
    public class MessageAndroid : IMessage
    {
        public void LongAlert(string message) => Device.BeginInvokeOnMainThread(() => Toast.MakeText(Android.App.Application.Context, message, ToastLength.Long).Show());

        public void ShortAlert(string message) => Device.BeginInvokeOnMainThread(() => Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short).Show());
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
