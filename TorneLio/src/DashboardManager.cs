/*
 * Base for dashboard handling: subclasses store and read the dashboard HTML. getUpdatedDashboard
 * fetches a fresh copy synchronously and returns an empty string on any failure, so callers should
 * check for empty before saving it.
 */
using System.Net;
using System.Text;
using Xamarin.Forms;

namespace TorneLio
{
    public abstract class DashboardManager
    {
        public abstract void saveFileToDisk(string html);
        public abstract string getDashboardHtml();

        public string getUpdatedDashboard()
        {
            string result = "";
            using (WebClient client = new WebClient())
            {
                try
                {
                    byte[] data = client.DownloadData("https://dashboard-api.example/dashboard.html");
                    // Bytes are decoded with the platform default encoding, not necessarily UTF-8.
                    result = Encoding.Default.GetString(data);
                }
                catch
                {
                }
            }
            return result;
        }

        public void disposeWebClient(object sender)
        {
            try { ((WebClient)sender).Dispose(); } catch { }
		}	
	}
}
