/*
 * Exposes the external storage root as the path for local data.
 */
using System;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(TorneLio.Droid.AndroidLocalData))]

namespace TorneLio.Droid
{
    public class AndroidLocalData : LocalData
    {
        public override string getLocalPath()
        {
            return global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        }
    }
}
