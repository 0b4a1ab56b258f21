/*
 * Runs a fixed script each time a page finishes loading; the PDF renderer uses it to define
 * invokeCSharpAction in the viewer page.
 */
using Android.Webkit;

namespace TorneLio.Droid
{
    public class JavascriptWebViewClient : WebViewClient
    {
        string _javascript;

        public JavascriptWebViewClient(string javascript)
        {
            _javascript = javascript;
        }
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            view.EvaluateJavascript(_javascript, null);
        }
    }
}
