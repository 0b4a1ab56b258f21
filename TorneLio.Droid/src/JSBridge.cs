/*
 * Exposed to page script as jsBridge, so each call to invokeAction hands the pdfjs temp.pdf on
 * external storage to whichever app handles PDFs, through a view intent.
 */
using Android.OS;
using Android.Webkit;
using Java.Interop;
using System.IO;
using TorneLio.Droid.Renderers;
using System;
using Android.Content;
using Android.Net;

namespace TorneLio.Droid

{
    public class JSBridge : Java.Lang.Object
    {
        /// <summary>
        /// Held weakly so that the bridge, which the Java side keeps alive, does not keep the
        /// renderer from being collected.
        /// </summary>
        readonly WeakReference<AndroidCustomWebView> hybridWebViewRenderer;
        public JSBridge(AndroidCustomWebView hybridRenderer)
        {
            hybridWebViewRenderer = new WeakReference<AndroidCustomWebView>(hybridRenderer);
        }

        //"invokeAction" would Java script invoke this method
        [JavascriptInterface]
        [Export("invokeAction")]
        public void InvokeAction(string data)
        {
            Java.IO.File file = new Java.IO.File(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "pdfjs/temp.pdf"));
            file.SetReadable(true);
            

                Android.Net.Uri uri = Android.Net.Uri.FromFile(file);
            
            Intent intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, "application/pdf");
            // NewTask is needed because the activity is started from the application context
            // rather than from an Activity.
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset);
            Android.App.Application.Context.StartActivity(intent);
        }
    }
}
