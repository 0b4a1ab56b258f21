/*
 * Renders PDFView in the local pdf.js viewer when an element is attached. A Uri containing http is
 * fetched with the web view's cookies and written to pdfjs/temp.pdf. A /storage path is mapped
 * into the app folder, URL-decoded and copied there. Either way, the viewer page is then loaded
 * with file-URL access enabled.
 */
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
			// Any Uri containing http anywhere takes the download branch; any other Uri that does
			// not start with /storage shows nothing.
			if (url.Contains("http"))
			{
				// The web view's cookies for that host are reused in the request; when there are
				// none, an empty Cookie header is sent.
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
					string pdfjsFolder = Environment.ExternalStorageDirectory.AbsolutePath + "/pdfjs";
					string filepath = Path.Combine(pdfjsFolder, filename);
					if (!Directory.Exists(pdfjsFolder))
						Directory.CreateDirectory(pdfjsFolder);

					// WriteAllBytes replaces any earlier temp.pdf with the downloaded bytes.
					System.IO.File.WriteAllBytes(filepath, args.Result);
					

					this.Control.Settings.AllowUniversalAccessFromFileURLs = true;
					url = "file://" + pdfjsFolder + "/web/viewer.html?file=../" + filename;
					this.Control.LoadUrl(url);

				};
				wc.DownloadDataAsync(new Uri(url));
			}
			else
             if (url.StartsWith("/storage"))
			{
				var docFilePath = url.Replace(EduSystemUser.currentUser.email, Constants.APP_FOLDER + "/" + EduSystemUser.currentUser.email);
				// Decoding after the replace turns escapes such as %20 back into the spaces of the
				// real file name.
				docFilePath = WebUtility.UrlDecode(docFilePath);
				var pdfjsFolder = Environment.ExternalStorageDirectory.AbsolutePath + "/pdfjs";
				// The viewer's folder may not be unpacked yet (PreviewLesson does not wait for it).
				Directory.CreateDirectory(pdfjsFolder);
				File.Copy(docFilePath,
				Path.Combine(pdfjsFolder, "temp.pdf"), true);
				this.Control.Settings.AllowUniversalAccessFromFileURLs = true;
				this.Control.LoadUrl("file://" + pdfjsFolder + "/web/viewer.html?file=../" + "temp.pdf");
			}
		}
	}
}
