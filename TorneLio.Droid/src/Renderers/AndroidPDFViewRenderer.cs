using Android.Content;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Webkit;
using Android.Runtime;
using System;
using System.Net;
using System.IO;
using Environment = Android.OS.Environment;
using WebView = Xamarin.Forms.WebView;

[assembly: ExportRenderer(typeof(TorneLio.PDFView), typeof(TorneLio.Droid.Renderers.AndroidPDFViewRenderer))]

namespace TorneLio.Droid.Renderers
{
	public class AndroidPDFViewRenderer : WebViewRenderer
	{
		public AndroidPDFViewRenderer(Context context) : base(context)
		{

		}

		protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement != null)
			{
				renderPdf();               
			}
		}

		void renderPdf()
		{
			var view = this.Element as PDFView;
			if (view.Uri == null)
				return;
			string url = view.Uri;
			if (url.Contains("http"))
			{
				var cookieString = CookieManager.Instance.GetCookie("http://content.example");
				WebClient wc = new WebClient();
				wc.Headers.Add(HttpRequestHeader.Cookie, cookieString ?? "");				

				wc.DownloadDataCompleted += (object s, DownloadDataCompletedEventArgs args) =>
				{
					wc.Dispose();
					// A document that could not be fetched leaves the viewer empty.
					if (args.Error != null)
						return;
					var filename = "temp.pdf";
					var currentUser = EduSystemUser.currentUser;
					string _settingsPath = Environment.ExternalStorageDirectory.AbsolutePath + "/pdfjs";
					var path = _settingsPath;
					string filepath = Path.Combine(path, filename);
					if (!Directory.Exists(path))
						Directory.CreateDirectory(path);

					System.IO.File.WriteAllBytes(filepath, args.Result);
					

					url = Environment.ExternalStorageDirectory.AbsolutePath;
					this.Control.Settings.AllowUniversalAccessFromFileURLs = true;
					url = "file://" + _settingsPath + "/web/viewer.html?file=../" + filename;
					this.Control.LoadUrl(url);

				};
				wc.DownloadDataAsync(new Uri(url));
			}
			else
             if (url.StartsWith("/storage"))
			{
				var docFilePath = url.Replace(EduSystemUser.currentUser.email, "FenvoRia/" + EduSystemUser.currentUser.email);
				docFilePath = WebUtility.UrlDecode(docFilePath);
				var _settingsPath = Environment.ExternalStorageDirectory.AbsolutePath + "/pdfjs";
				// The viewer's folder may not be unpacked yet (PreviewLesson does not wait for it).
				Directory.CreateDirectory(_settingsPath);
				File.Copy(docFilePath,
				Path.Combine(_settingsPath, "temp.pdf"), true);
				this.Control.Settings.AllowUniversalAccessFromFileURLs = true;
				url = Environment.ExternalStorageDirectory.AbsolutePath;
				this.Control.LoadUrl("file://" + _settingsPath + "/web/viewer.html?file=../" + "temp.pdf");
			}
		}
	}
}
