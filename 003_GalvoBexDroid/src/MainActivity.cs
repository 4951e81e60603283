using Android.App;
using Android.Content.PM;
using Android_Content=Android.Content;
using Android_Runtime=Android.Runtime;
using Android_Views   =Android.Views;
using Android_OS      =Android.OS;
using Android_Plat=Xamarin.Essentials.Platform;
using Android.Runtime;
using System;

namespace GalvoBex.Droid
{
    /// <summary>
    /// Rotation and resizing don't recreate this activity.
    /// </summary>
    [Activity(Label = "GalvoBex", MainLauncher = true, Icon = "@mipmap/icon", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static Android.App.Activity ActivityContext { get; private set; }

        protected override void OnCreate(Android_OS.Bundle savedInstanceState)
        {

            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;

            // These handlers only log. The exception is not marked handled, so the process still
            // terminates.
            AndroidEnvironment.UnhandledExceptionRaiser += HandleAndroidException;

            ActivityContext = this;

            // Layout resources must be set before base.OnCreate, which reads them when building
            // the tab and toolbar views.
            TabLayoutResource = Resource.Layout.tabbars;
            ToolbarResource = Resource.Layout.toolbar;

            base.OnCreate(savedInstanceState);

            Android_Plat.Init(this, savedInstanceState);

            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Popup renderer registration has to come before LoadApplication so that popups in the
            // shared app find their renderer.
            Syncfusion.XForms.Android.PopupLayout.SfPopupLayoutRenderer.Init();

            LoadApplication(new App());

            Window.AddFlags(Android_Views.WindowManagerFlags.KeepScreenOn);
        }

        private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Android.Util.Log.Debug("ERROR", e.ExceptionObject.ToString());
        }
        void HandleAndroidException(object sender, RaiseThrowableEventArgs e)
        {
            Android.Util.Log.Debug("ERROR", e.Exception.ToString());
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android_Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Essentials needs these results to finish its pending permission requests.
            Android_Plat.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
