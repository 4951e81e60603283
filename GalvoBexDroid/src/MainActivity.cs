/*
 * Starts the Xamarin.Forms app on Android as the launcher activity. It first hooks crash logging
 * and stores itself in a static activity reference, then sets the tab and toolbar layouts. Next it
 * initialises Essentials, Forms and the Syncfusion popup renderer, loads App and keeps the screen
 * on. Permission results are passed to Essentials before the base handler.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using System;

namespace GalvoBex.Droid
{
    /// <summary>
    /// Rotation and resize are handled in place, so the activity is not recreated and OnCreate does
    /// not run again for them.
    /// </summary>
    [Activity(Label = "GalvoBex", MainLauncher = true, Icon = "@mipmap/icon", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static Android.App.Activity ActivityContext { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {

            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;

            AndroidEnvironment.UnhandledExceptionRaiser += HandleAndroidException;

            // Assigned before LoadApplication, so it is already set while App is being built.
            ActivityContext = this;

            // Both layouts are set before base.OnCreate, which reads them when creating the Forms
            // platform views.
            TabLayoutResource = Resource.Layout.tabbars;
            ToolbarResource = Resource.Layout.toolbar;

            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            Syncfusion.XForms.Android.PopupLayout.SfPopupLayoutRenderer.Init();

            LoadApplication(new App());

            // Keeps the display awake while this activity's window is visible.
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
        }

        private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Android.Util.Log.Debug("ERROR", e.ExceptionObject.ToString());
        }
        void HandleAndroidException(object sender, RaiseThrowableEventArgs e)
        {
            // Only logs to logcat; Handled stays false, so the runtime still ends the process.
            Android.Util.Log.Debug("ERROR", e.Exception.ToString());
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Lets Essentials complete any permission request it is waiting on.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
