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
			string dash = "";
			if (Utils.hasInternet())
			{
				dash = getUpdatedDashboard();

			}
			EduSystemUser currentUser = EduSystemUser.currentUser;
			string _settingsPath = Environment.ExternalStorageDirectory.AbsolutePath;
			string userDir = Path.Combine(Path.Combine(_settingsPath, currentUser.userFolder), "Dashboard.html");
			if (File.Exists(userDir))
			{
				dash = File.ReadAllText(userDir, Encoding.UTF8);
			}
			return dash;
		}

		public override void saveFileToDisk(string html)
		{
			EduSystemUser currentUser = EduSystemUser.currentUser;
			string _settingsPath = Environment.ExternalStorageDirectory.AbsolutePath;
			var path = Path.Combine(_settingsPath, currentUser.userFolder);
			string filepath = Path.Combine(path, "Dashboard.html");
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			File.WriteAllText(filepath, html, Encoding.UTF8);
		}
	}
}
