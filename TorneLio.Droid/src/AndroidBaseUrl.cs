using System;
using TorneLio.Droid;
using Java.IO;

[assembly: Xamarin.Forms.Dependency(typeof(TorneLio.Droid.AndroidBaseUrl))]

namespace TorneLio.Droid
{
    /// <summary>
    /// gets the base url for local and embeded content in android if you need
    /// to load local html/references only
    /// </summary>
    public class AndroidBaseUrl : IBaseUrl
    {
        public override string GetEmbededUrl()
        {
            return "file:///android_asset/";
        }

        public override string GetLocalUrl()
        {
            var storagePath = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            // Ensures a trailing slash so callers can append a relative path directly, e.g.
            // "/storage/emulated/0" becomes "/storage/emulated/0/".
            if (!storagePath.EndsWith("/"))
            {
                storagePath += "/";
            }
            return storagePath;
        }
    }
}
