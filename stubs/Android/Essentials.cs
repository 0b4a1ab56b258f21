// Stand-in for Xamarin.Essentials' Android platform hooks, which the netstandard package lacks.
namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Android.App.Activity CurrentActivity { get; private set; }

        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            CurrentActivity = activity;
        }

        // No Essentials permission request is ever pending here.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
