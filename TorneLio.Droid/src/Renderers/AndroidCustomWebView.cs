/*
 * Renders CustomWebView on Android and reloads it whenever its Uri changes. A Uri ending in pdf is
 * shown in the local pdf.js viewer. A web document is downloaded into pdfjs/temp.pdf, and a local
 * one is copied there. The page also gets a jsBridge object and an invokeCSharpAction function, so
 * its script can ask JSBridge to open the file in another app. Any other Uri is loaded directly,
 * with YouTube links rewritten to embed links. Before that load, the bridge and file-URL access
 * are removed.
 */
using System;
using System.ComponentModel;
using TorneLio;
using Android.Content;
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using TorneLio.Droid.Renderers;

[assembly: ExportRenderer(typeof(CustomWebView), typeof(AndroidCustomWebView))]

namespace TorneLio.Droid.Renderers
{
    public class AndroidCustomWebView : WebViewRenderer
    {
        /// <summary>
        /// Injected after each viewer page loads, so page script can call invokeCSharpAction(data)
        /// instead of using the bridge object by name.
        /// </summary>
        const string JavascriptFunction = "function invokeCSharpAction(data){jsBridge.invokeAction(data);}";

        public AndroidCustomWebView(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            // The control is reused, so the bridge the previous element's page was given is
            // detached first.
            if (e.OldElement != null)
            {
                Control.RemoveJavascriptInterface("jsBridge");
            }

            if (e.NewElement != null)
            {
                handleWebView();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == CustomWebView.UriProperty.PropertyName)
            {
                handleWebView();
            }
        }

        void handleWebView()
        {
            var customWebView = this.Element as CustomWebView;
            if (customWebView.Uri == null)
                return;
            string visitUrl = customWebView.Uri;
            // Only the ending is checked, so a link such as .../file.pdf?x=1 ends in "1" and is
            // loaded as an ordinary page.
            if (visitUrl.EndsWith("pdf"))
            {
                this.renderPdf();
            }
            else
            {
                if (visitUrl.Contains("http") && visitUrl.Contains("youtube"))
                {
                    if (visitUrl.Contains("/v/"))
                    {
                        var source = visitUrl.Split('?')[0].Split('/');
                        visitUrl = "https://www.youtube.com/embed/" + source[source.Length - 1];
                    }
                    else if (visitUrl.Contains("v="))
                    {
                        // For .../watch?v=abc123&t=5, the second piece after splitting on '=' is
                        // abc123&t, and cutting at '&' leaves abc123.
                        var source = visitUrl.Split('=');
                        visitUrl = "https://www.youtube.com/embed/" + source[1].Split('&')[0];
                    }
                           
                }
                // Ordinary pages lose the bridge and the cross-origin file access that renderPdf
                // granted.
                Control.RemoveJavascriptInterface("jsBridge");
                Control.Settings.AllowUniversalAccessFromFileURLs = false;
                Control.LoadUrl(visitUrl);
            }
        }

        private void renderPdf()
        {
            var customWebView = this.Element as CustomWebView;
            if (customWebView.Uri == null)
                return;

            var docFilePath = customWebView.Uri;
            Control.SetWebViewClient(new JavascriptWebViewClient($"javascript: {JavascriptFunction}"));
            Control.AddJavascriptInterface(new JSBridge(this), "jsBridge");

            var pdfjsFolder = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath + "/pdfjs";
            var tempPdf = System.IO.Path.Combine(pdfjsFolder, "temp.pdf");
            // The viewer resolves file=../temp.pdf relative to pdfjs/web, so the document must sit
            // at pdfjs/temp.pdf.
            var viewerUrl = "file://" + pdfjsFolder + "/web/viewer.html?file=../" + "temp.pdf";
            Control.Settings.AllowUniversalAccessFromFileURLs = true;
            if (docFilePath.StartsWith("http"))
            {
                // A document on the web is fetched into the viewer's folder, where a local one is
                // copied; one that could not be fetched is not shown.
                var client = new System.Net.WebClient();
                client.DownloadFileCompleted += (s, args) =>
                {
                    client.Dispose();
                    // The viewer is loaded only from the completion callback, after the download
                    // has finished.
                    if (args.Error == null)
                        Control.LoadUrl(viewerUrl);
                };
                client.DownloadFileAsync(new Uri(docFilePath), tempPdf);
                return;
            }

            // Every occurrence of the user's email gains the app folder in front, so
            // .../{email}/doc.pdf becomes .../{APP_FOLDER}/{email}/doc.pdf.
            docFilePath = docFilePath.Replace(EduSystemUser.currentUser.email, Constants.APP_FOLDER + "/" + EduSystemUser.currentUser.email);

            // Passing true lets each new document overwrite the previous temp.pdf.
            System.IO.File.Copy(docFilePath, tempPdf, true);
            Control.LoadUrl(viewerUrl);
        }
    }
}
