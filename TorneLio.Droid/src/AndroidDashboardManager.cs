/*
 * Keeps the dashboard HTML in Dashboard.html inside the current user's folder on external storage;
 * saveFileToDisk writes it as UTF-8, and getDashboardHtml returns that file's text when it exists.
 */
using Android.OS;
using System.IO;
using System.Text;

[assembly: Xamarin.Forms.Dependency(typeof(TorneLio.Droid.AndroidDashboardManager))]

namespace TorneLio.Droid
{
	public class AndroidDashboardManager : DashboardManager
	{
		public override string getDashboardHtml()
		{
			// With no connection and no saved file, the result stays an empty string.
			string dash = "";
			if (Utils.hasInternet())
			{
				dash = getUpdatedDashboard();

			}
			EduSystemUser currentUser = EduSystemUser.currentUser;
			string storagePath = Environment.ExternalStorageDirectory.AbsolutePath;
			string dashboardFile = Path.Combine(Path.Combine(storagePath, currentUser.userFolder), "Dashboard.html");
			if (File.Exists(dashboardFile))
			{
				dash = File.ReadAllText(dashboardFile, Encoding.UTF8);
			}
			return dash;
		}

		public override void saveFileToDisk(string html)
		{
			EduSystemUser currentUser = EduSystemUser.currentUser;
			string storagePath = Environment.ExternalStorageDirectory.AbsolutePath;
			var path = Path.Combine(storagePath, currentUser.userFolder);
			string filepath = Path.Combine(path, "Dashboard.html");
			// WriteAllText does not create missing folders, so the user's folder is made first.
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			File.WriteAllText(filepath, html, Encoding.UTF8);
		}
	}
}
