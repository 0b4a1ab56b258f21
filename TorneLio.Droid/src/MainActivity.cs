/*
 * Hosts the Xamarin.Forms app in one fullscreen landscape activity and passes Android runtime
 * storage permission results to a Login callback. The constructor puts the instance in static
 * fields so other code can reach the activity and its context. CheckAppPermissions stores the
 * callback, then either answers at once or sends a request whose answer arrives later in
 * OnRequestPermissionsResult.
 */
using System.Net;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Views;
using Android.Webkit;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Application = Xamarin.Forms.Application;
using CookieContainer = System.Net.CookieContainer;
using WebView = Android.Webkit.WebView;


namespace TorneLio.Droid
{
    [Activity(Label = "FenvoRia", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Landscape )]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static Context _context;
        public static MainActivity _activity;
        public Login.permissionResult _permissionResultCallback;

        public MainActivity()
        {
            _context = this;
            _activity = this;
        }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The layout resources are set before base.OnCreate, which reads them when it builds
            // the Forms host.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(savedInstanceState);


            Window.AddFlags(WindowManagerFlags.Fullscreen);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            global::Android.OS.StrictMode.SetVmPolicy(new StrictMode.VmPolicy.Builder().Build());
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            WebView.SetWebContentsDebuggingEnabled(true);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Acr.UserDialogs.UserDialogs.Init(this);
            LoadApplication(new App());
            // This needs Application.Current, which exists only after LoadApplication.
            Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,[GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Only the first result is reported, and for this activity's request that is read
            // storage; the callback runs whatever the request code is.
            _permissionResultCallback?.Invoke(grantResults.Length > 0 && grantResults[0] == Permission.Granted);
        }

        public bool CheckAppPermissions(Login.permissionResult permissionResultCallback)
        {
            _permissionResultCallback = permissionResultCallback;
            // Below API 23 permissions are granted at install, so the callback runs at once with
            // true.
            if ((int)Build.VERSION.SdkInt < 23)
            {
                _permissionResultCallback(true);
                return true;
            }
            // A request is made only when both permissions are missing; if either one is granted,
            // the method returns true and the callback is not run.
            if ((ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted)
                && (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Permission.Granted))
            {
                string[] storagePermissions =
                {
                    Android.Manifest.Permission.ReadExternalStorage,
                    Android.Manifest.Permission.WriteExternalStorage
                };

                ActivityCompat.RequestPermissions(this, storagePermissions, 1);
                // False means the answer is still pending and will come through
                // OnRequestPermissionsResult.
                return false;
            }
            return true;
        }
    }
}
