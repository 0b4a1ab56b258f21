using Android.App;
using Android.Content;
using static TorneLio.Login;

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
            var result = mainActivity.CheckAppPermissions(permissionResultCallback);
            if(result)
            return true;
            return false;
        }
    }
}
