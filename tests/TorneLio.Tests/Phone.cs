/*
 * Runs the app for one test on a storage folder of its own and records what it puts on screen. The
 * constructor sets up the folder, the proxy and the MessagingCenter subscriptions, then starts
 * MainActivity, so every alert, action sheet and prompt is caught from the first screen on. Tests
 * poll the screen through WaitFor, and each question they answer is taken out of its list.
 * AddProfile and LogIn drive the login screen the way a user would. Dispose undoes the
 * process-wide settings, which is also why the assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using TorneLio;
using TorneLio.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using AWebView = Android.Webkit.WebView;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneLio.Tests
{
    // The app started on the device stand-in as Android starts it, on a storage folder of the
    // test's own; what it puts on screen is collected for the test to read and answer.
    public sealed class Phone : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each Phone gets a fresh folder
        /// under /storage/tornelio-tests.
        /// </summary>
        public readonly string Storage = "/storage/tornelio-tests/" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// This list and the two below are filled by MessagingCenter callbacks that may run off the
        /// test thread, so every read or write locks the list itself.
        /// </summary>
        public readonly List<AlertArguments> Alerts = new List<AlertArguments>();
        public readonly List<ActionSheetArguments> ActionSheets = new List<ActionSheetArguments>();
        public readonly List<PromptArguments> Prompts = new List<PromptArguments>();
        public readonly MainActivity Activity;

        /// <summary>
        /// beforeStart runs after the folder and subscriptions are ready but before the activity
        /// starts, so whatever it writes is already there when the app starts.
        /// </summary>
        public Phone(string proxy = "http://127.0.0.1:9", Action<LocalData> beforeStart = null)
        {
            // The device has no UI loop of xunit's: the app's continuations run on the thread pool.
            SynchronizationContext.SetSynchronizationContext(null);
            // UserFolder builds its paths under this FenvoRia folder.
            Directory.CreateDirectory(Path.Combine(Storage, "FenvoRia"));
            Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Storage);
            // This is process-wide: every WebRequest that sets no proxy of its own goes through
            // this address until Dispose changes it.
            WebRequest.DefaultWebProxy = new WebProxy(proxy);
            // A static field keeps the value a previous test left in it, so it is emptied before
            // each start.
            App.loginReturnCommand = "";
            // Subscribing with this as the subscriber lets Dispose remove exactly these three
            // handlers.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => { lock (Alerts) Alerts.Add(a); });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) => { lock (ActionSheets) ActionSheets.Add(a); });
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (p, a) => { lock (Prompts) Prompts.Add(a); });
            beforeStart?.Invoke(new AndroidLocalData());
            Activity = (MainActivity)Android.App.Instrumentation.StartMainActivity(typeof(MainActivity).Assembly);
        }

        public LocalData LocalData => DependencyService.Get<LocalData>();
        public INavigation Navigation => Application.Current.MainPage.Navigation;
        /// <summary>
        /// The top page of the navigation stack.
        /// </summary>
        public Page Page => ((NavigationPage)Application.Current.MainPage).CurrentPage;
        public string UserFolder(string email) => Path.Combine(Storage, "FenvoRia", email);

        public static void WaitFor(Func<bool> condition, string what)
        {
            // The deadline is 15 s from the call and the condition is polled every 20 ms, so there
            // are at most about 750 checks before the TimeoutException.
            var until = DateTime.Now.AddSeconds(15);
            while (!Holds(condition))
            {
                // The condition is checked before the deadline, so a condition that holds on the
                // last pass still succeeds.
                if (DateTime.Now > until)
                    throw new TimeoutException("waited for " + what);
                Thread.Sleep(20);
            }
        }

        // A file the app is writing may be read half-written: that is "not yet".
        static bool Holds(Func<bool> condition)
        {
            try
            {
                // Any other exception leaves WaitFor at once instead of being retried.
                return condition();
            }
            catch (Exception ex) when (ex is IOException || ex is Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        public T WaitForPage<T>() where T : Page
        {
            WaitFor(() => Page is T, typeof(T).Name);
            return (T)Page;
        }

        public T Find<T>(string name) where T : Element => Page.FindByName<T>(name);

        public static AWebView Control(WebView view)
        {
            // The renderer appears only once the view is laid out, so its native control can be
            // read only after this wait.
            WaitFor(() => Xamarin.Forms.Platform.Android.Platform.GetRenderer(view) != null, "a renderer");
            return Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).Control;
        }

        public static IList<string> Scripts(WebView view)
        {
            // Scripts may still be added while the test reads them, so the list is copied under
            // its own lock and the caller gets a snapshot.
            var scripts = Control(view).EvaluatedScripts;
            lock (scripts)
                return scripts.ToList();
        }

        /// <summary>
        /// This is a substring match, so part of the alert's text is enough.
        /// </summary>
        public AlertArguments WaitForAlert(string message) => WaitForQuestion(Alerts, a => a.Message.Contains(message), message);
        public ActionSheetArguments WaitForActionSheet() => WaitForQuestion(ActionSheets, a => true, "an action sheet");
        public PromptArguments WaitForPrompt() => WaitForQuestion(Prompts, a => true, "a prompt");

        static T WaitForQuestion<T>(List<T> asked, Func<T, bool> match, string what)
        {
            T found = default;
            WaitFor(() =>
            {
                lock (asked)
                {
                    found = asked.FirstOrDefault(match);
                    // Removing the match means the same question is never returned twice: with two
                    // matching alerts, the first call takes the first and the next call takes the
                    // second.
                    return found != null && asked.Remove(found);
                }
            }, what);
            return found;
        }

        /// <summary>
        /// This raises Clicked as a tap would; an element that does not implement IButtonController
        /// makes the cast throw InvalidCastException.
        /// </summary>
        public static void Tap(Element button) => ((IButtonController)button).SendClicked();

        // Profiles go in behind the expiry check, then the login screen is shown again.
        public void AddProfile(string email, string password, string role = "teacher", string passport = "P-1")
        {
            LocalData.addProfile($"{{\"email\":\"{email}\",\"passport\":\"{passport}\",\"password\":\"{password}\",\"fullName\":\"Name of {email}\",\"properties\":{{\"role\":\"{role}\",\"grade\":\"5\"}}}}");
            Tap(Find<ImageButton>("settingsButton"));
            // Waiting for SettingsPage first makes the pop remove that page, and waiting for Login
            // makes later Find calls read the login screen.
            WaitForPage<SettingsPage>();
            Navigation.PopAsync();
            WaitForPage<Login>();
        }

        /// <summary>
        /// Each entry of buttonsStackLayout is a StackLayout whose first child is the ImageButton
        /// and whose second is its Label.
        /// </summary>
        public ImageButton ProfileButton(int index) =>
            (ImageButton)((StackLayout)Find<StackLayout>("buttonsStackLayout").Children[index]).Children[0];

        // Taps the profile and types its password.
        public MainPage LogIn(string email, string password, string role = "teacher")
        {
            AddProfile(email, password, role);
            // Button order follows the order of getProfiles; an unknown email gives index -1, and
            // Children then throws ArgumentOutOfRangeException.
            Tap(ProfileButton(LocalData.getProfiles().FindIndex(u => u.email == email)));
            // Answering the password prompt is what lets the login go on to MainPage.
            WaitForPrompt().SetResult(password);
            return WaitForPage<MainPage>();
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            // The proxy goes back to the constructor's default address, so the next test does not
            // inherit this one's proxy.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            // An IOException while deleting is ignored, but any other exception still leaves
            // Dispose.
            try { Directory.Delete(Storage, true); } catch (IOException) { }
        }
    }
}
