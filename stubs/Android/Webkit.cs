// Stand-in for Android's web view: it keeps what it is given and fetches or renders no page.
using System.Collections.Generic;

namespace Android.Webkit
{
    public class WebSettings
    {
        public bool AllowUniversalAccessFromFileURLs { get; set; }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;

        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    public class WebView
    {
        WebViewClient _client = new WebViewClient();

        public WebView(Content.Context context)
        {
        }

        public static void SetWebContentsDebuggingEnabled(bool enabled)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public string Html { get; private set; }
        public List<string> EvaluatedScripts { get; } = new List<string>();
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();

        public void SetWebViewClient(WebViewClient client)
        {
            _client = client;
        }

        public void LoadUrl(string url)
        {
            Url = url;
            Html = null;
            // OnPageFinished runs before LoadUrl returns here, while Android calls it later, once
            // the page has loaded. The same holds for LoadDataWithBaseURL.
            _client.OnPageFinished(this, url);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            Html = data;
            _client.OnPageFinished(this, baseUrl);
        }

        // The user taps a link in the page.
        public void TapLink(string url)
        {
            if (!_client.ShouldOverrideUrlLoading(this, url))
                LoadUrl(url);
        }

        // No script runs here: the page's answer is JavaScript's null.
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            lock (EvaluatedScripts)
                EvaluatedScripts.Add(script);
            resultCallback?.OnReceiveValue(null);
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            JavascriptInterfaces[interfaceName] = obj;
        }

        public void RemoveJavascriptInterface(string interfaceName)
        {
            JavascriptInterfaces.Remove(interfaceName);
        }
    }

    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();

        // This web view fetches no page, so no site has set a cookie.
        public string GetCookie(string url) => null;

        public void RemoveAllCookie()
        {
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class JavascriptInterfaceAttribute : System.Attribute
    {
    }
}
