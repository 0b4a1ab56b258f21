/*
 * Answers the app's file-permission check on Android: Xamarin.Forms resolves this class through
 * the Dependency attribute, and CheckPermission forwards the callback to
 * MainActivity._activity.CheckAppPermissions.
 */
using Android.App;
using Android.Content;
using static TorneLio.Login;

[assembly: Xamarin.Forms.Dependency(typeof(TorneLio.Droid.CheckFilePermission))]

namespace TorneLio.Droid
{
    public class CheckFilePermission : ICheckFilePermission
    {
        MainActivity mainActivity;
        public CheckFilePermission()
        {

        }

        public bool CheckPermission(permissionResult permissionResultCallback)
        {
            mainActivity = MainActivity._activity;
            return mainActivity.CheckAppPermissions(permissionResultCallback);
        }
    }
}
