/*
 * Registers a non-exported file provider, named after the application id, that shares the paths
 * listed in the provider_paths resource through per-URI permission grants.
 */
using Android.App;
using Android.Content;
using Android.Support.V4.Content;

namespace TorneLio.Droid
{
    [MetaData("android.support.FILE_PROVIDER_PATHS", Resource = "@xml/provider_paths")]
    [ContentProvider(new string[] { "${applicationId}.GenericFileProvider" }, Name = "com.pelsavex.fenvoria.GenericFileProvider", Exported = false, GrantUriPermissions = true)]
    public class GenericFileProvider : FileProvider
    {
        public GenericFileProvider() { }
    }

}
