/*
 * Picks where a downloaded file goes from the current download item's type, writes the bytes there
 * once, and for lessons also records the download JSON through AndroidLocalData. The cookie
 * methods use the WebView's shared CookieManager: reading returns the cookies stored for one fixed
 * site, and clearing removes every cookie. The item and JSON come from inherited Downloader state,
 * so they must be set before saveFileToDisk runs.
 */
using System;
using System.IO;
using Android.Webkit;
using Java.Lang;
using Android.App;
using Android.OS;
using Acr.UserDialogs;

[assembly: Xamarin.Forms.Dependency(typeof(TorneLio.Droid.AndroidDownloader))]

namespace TorneLio.Droid
{
    public class AndroidDownloader : Downloader
    {
        public override string getCookie()
        {
            CookieManager manager = CookieManager.Instance;
            // GetCookie returns the Cookie header string for that address, or null when none is
            // stored.
            string cookies = manager.GetCookie("http://downloads.example");
            return cookies;
        }

        public override void setCookie(string cookie)
        {
            
        }

        public override void clearCookies()
        {
            CookieManager manager = CookieManager.Instance;
            // This clears the cookies of all sites, not only the one read in getCookie.
            manager.RemoveAllCookie();
        }

        public override void saveFileToDisk(byte[] data)
        {
            // A current user is required, because its folder name becomes one level of the path.
            EduSystemUser user = EduSystemUser.currentUser;

            string storagePath = global::Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            string folderName = "downloads";
            switch (_currentDownloadItem.downloadType)
            {
                case DownloadTypes.Types.Key:
                    folderName = "keys";
                    break;
                case DownloadTypes.Types.Overview:
                    folderName = "overviews";
                    break;
                case DownloadTypes.Types.Summary:
                    folderName = "summaries";
                    break;

            }

            // Files land under storage root, then the user's folder, then a per-type folder; any
            // type not listed in the switch, the lesson included, goes to "downloads".
            string folderPath = System.IO.Path.Combine(storagePath, user.userFolder, folderName);
            string filePath = System.IO.Path.Combine(folderPath, _currentDownloadItem.id ?? "");


            if (!System.IO.Directory.Exists(folderPath))
            {
                System.IO.Directory.CreateDirectory(folderPath);
            }

            // An existing file is kept as it is, so downloading the same id again does not replace
            // its bytes.
            if (!System.IO.File.Exists(filePath))
            {
                File.WriteAllBytes(filePath, data);
            }

            // Lesson downloads are recorded against the user's email after the write step,
            // whether or not the file already existed.
            if (_currentDownloadItem.downloadType == DownloadTypes.Types.Lesson)
            {
                new AndroidLocalData().addDownload(user.email, _downloadJson);
            }
        }
    }
}
