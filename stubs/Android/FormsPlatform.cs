// Stand-in for Xamarin.Forms' Android platform: Forms.Init, the activity that loads the app and
// shows its top page, and the plain web view renderer. Nothing is drawn: a page is "on screen"
// once it is platform-enabled, its web views have renderers and it has had Appearing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using AWebView = Android.Webkit.WebView;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => false;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// The action runs at once on the calling thread, while Xamarin.Forms on Android queues it
        /// on the UI thread. Code after a BeginInvokeOnMainThread call already sees the action's
        /// effects.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action) => action();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                default: return 18;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Every view measures 0 by 0 here, while Xamarin.Forms on Android asks the view's renderer
        /// for its size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            // The callback runs on a thread-pool thread, while Xamarin.Forms on Android runs it on
            // the UI thread. It first runs after one interval and repeats for as long as it
            // returns true.
            Task.Run(async () =>
            {
                do await Task.Delay(interval);
                while (callback());
            });
        }

        // What this screenless device cannot do.
        public Ticker CreateTicker() => throw new NotSupportedException("no animations on this device");
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => Environment.Exit(0);
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        readonly ModalNavigation _modal;
        Page _shown;

        public FormsAppCompatActivity()
        {
            _modal = new ModalNavigation(this);
        }

        protected void LoadApplication(Application application)
        {
            application.NavigationProxy.Inner = _modal;
            if (application.MainPage is NavigationPage navigationPage)
            {
                navigationPage.Pushed += (s, e) => ShowTopPage();
                navigationPage.Popped += (s, e) => ShowTopPage();
                navigationPage.PoppedToRoot += (s, e) => ShowTopPage();
            }
            ShowTopPage();
        }

        internal void ShowTopPage()
        {
            var top = _modal.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
            var page = (top as NavigationPage)?.CurrentPage ?? top;
            if (page == _shown)
                return;

            _shown?.SendDisappearing();
            _shown = page;
            top.IsPlatformEnabled = true;
            page.IsPlatformEnabled = true;
            foreach (var webView in page.Descendants().OfType<WebView>())
            {
                if (Platform.GetRenderer(webView) != null)
                    continue;
                var renderer = Registrar.Registered.GetHandlerForObject<WebViewRenderer>(webView, this) ?? new WebViewRenderer(this);
                Platform.Renderers.Add(webView, renderer);
                renderer.SetElement(webView);
            }
            page.SendAppearing();
        }

        // The modal stack of the application, as the platform keeps it.
        class ModalNavigation : INavigation
        {
            readonly FormsAppCompatActivity _activity;
            readonly List<Page> _stack = new List<Page>();

            public ModalNavigation(FormsAppCompatActivity activity)
            {
                _activity = activity;
            }

            public IReadOnlyList<Page> ModalStack => _stack;
            public IReadOnlyList<Page> NavigationStack => new Page[0];

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            public Task PushModalAsync(Page page, bool animated)
            {
                page.Parent = Application.Current;
                _stack.Add(page);
                _activity.ShowTopPage();
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                var page = _stack.Last();
                _stack.Remove(page);
                _activity.ShowTopPage();
                return Task.FromResult(page);
            }

            // Page stacks belong to NavigationPage, not to the platform.
            public void InsertPageBefore(Page page, Page before) => throw new NotSupportedException();
            public Task<Page> PopAsync() => throw new NotSupportedException();
            public Task<Page> PopAsync(bool animated) => throw new NotSupportedException();
            public Task PopToRootAsync() => throw new NotSupportedException();
            public Task PopToRootAsync(bool animated) => throw new NotSupportedException();
            public Task PushAsync(Page page) => throw new NotSupportedException();
            public Task PushAsync(Page page, bool animated) => throw new NotSupportedException();
            public void RemovePage(Page page) => throw new NotSupportedException();
        }
    }

    public static class Platform
    {
        internal static readonly ConditionalWeakTable<VisualElement, WebViewRenderer> Renderers = new ConditionalWeakTable<VisualElement, WebViewRenderer>();

        /// <summary>
        /// Only web views get renderers here, so any other element gives null. In Xamarin.Forms,
        /// every element placed on screen has a renderer.
        /// </summary>
        public static WebViewRenderer GetRenderer(VisualElement element) => Renderers.TryGetValue(element, out var renderer) ? renderer : null;
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    // As Xamarin.Forms' Android renderer does: loads the element's Source into Control, sends
    // Navigating before a load and Navigated when the page has finished, and evaluates scripts.
    public class WebViewRenderer : IRegisterable, IWebViewDelegate
    {
        readonly global::Android.Content.Context _context;

        public WebViewRenderer(global::Android.Content.Context context)
        {
            _context = context;
        }

        public WebView Element { get; private set; }
        public AWebView Control { get; private set; }

        public void SetElement(WebView element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
                ((IWebViewController)oldElement).EvaluateJavaScriptRequested -= EvaluateJavaScript;
            }
            Element = element;
            element.PropertyChanged += OnElementPropertyChanged;
            ((IWebViewController)element).EvaluateJavaScriptRequested += EvaluateJavaScript;
            OnElementChanged(new ElementChangedEventArgs<WebView>(oldElement, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null)
            {
                Control = new AWebView(_context);
                Control.SetWebViewClient(new FormsWebViewClient(this));
            }
            if (e.NewElement != null)
                Element.Source?.Load(this);
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Element.Source?.Load(this);
        }

        public void LoadUrl(string url)
        {
            if (!SendNavigatingCanceled(url))
                Control.LoadUrl(url);
        }

        public void LoadHtml(string html, string baseUrl)
        {
            Control.LoadDataWithBaseURL(baseUrl ?? "file:///android_asset/", html, "text/html", "UTF-8", null);
        }

        internal bool SendNavigatingCanceled(string url)
        {
            // Every navigation is reported as NewPage here, while Xamarin.Forms' renderer reports
            // back, forward and refresh navigations as such.
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ((IWebViewController)Element).SendNavigating(args);
            return args.Cancel;
        }

        /// <summary>
        /// Every load is reported here as a NewPage success. Xamarin.Forms' renderer also reports
        /// failed loads, with a failure result.
        /// </summary>
        internal void SendNavigated(string url)
        {
            ((IWebViewController)Element).SendNavigated(
                new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, WebNavigationResult.Success));
        }

        Task<string> EvaluateJavaScript(string script)
        {
            var callback = new ValueCallback();
            Control.EvaluateJavascript(script, callback);
            return callback.Result.Task;
        }

        class ValueCallback : global::Android.Webkit.IValueCallback
        {
            public TaskCompletionSource<string> Result { get; } = new TaskCompletionSource<string>();
            public void OnReceiveValue(global::Java.Lang.Object value) => Result.TrySetResult(value?.ToString());
        }

        class FormsWebViewClient : global::Android.Webkit.WebViewClient
        {
            readonly WebViewRenderer _renderer;

            public FormsWebViewClient(WebViewRenderer renderer)
            {
                _renderer = renderer;
            }

            public override bool ShouldOverrideUrlLoading(AWebView view, string url) => _renderer.SendNavigatingCanceled(url);
            /// <summary>
            /// Navigated is sent here for every finished page, including the default asset base of
            /// an HTML load, which Xamarin.Forms' Android client skips.
            /// </summary>
            public override void OnPageFinished(AWebView view, string url) => _renderer.SendNavigated(url);
        }
    }
}
