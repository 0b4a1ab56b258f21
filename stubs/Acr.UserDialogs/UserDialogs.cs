// Stand-in for Acr.UserDialogs (not served by the registry): only the members the app calls.
// Each dialog is shown through Xamarin.Forms' own page dialogs on the page on screen, and the
// user's answer comes back.
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public class LoginConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
        public string LoginValue { get; set; }
    }

    public class LoginResult
    {
        public LoginResult(bool ok, string loginText, string password)
        {
            Ok = ok;
            LoginText = loginText;
            Password = password;
        }

        public bool Ok { get; }
        public string LoginText { get; }
        public string Password { get; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
    }

    public interface IUserDialogs
    {
        Task<LoginResult> LoginAsync(LoginConfig config);
        Task<bool> ConfirmAsync(ConfirmConfig config);
        void ShowLoading(string title);
        void HideLoading();
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; private set; }

        public static void Init(Android.App.Activity activity)
        {
            Instance = new FormsUserDialogs();
        }
    }

    class FormsUserDialogs : IUserDialogs
    {
        Page _busyPage;

        static Page CurrentPage
        {
            get
            {
                var app = Application.Current;
                var page = app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
                return (page as NavigationPage)?.CurrentPage ?? page;
            }
        }

        public async Task<LoginResult> LoginAsync(LoginConfig config)
        {
            // Acr.UserDialogs asks for both a login and a password. This stub prompts only once,
            // returns the typed text as Password and returns LoginValue unchanged as LoginText.
            var password = await CurrentPage.DisplayPromptAsync(config.Title, config.Message, config.OkText, config.CancelText);
            return new LoginResult(password != null, config.LoginValue, password);
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            return CurrentPage.DisplayAlert(config.Title, config.Message, config.OkText, config.CancelText);
        }

        public void ShowLoading(string title)
        {
            // Here the title is ignored and only IsBusy is set on the page, while Acr.UserDialogs
            // shows the title in a loading dialog.
            _busyPage = CurrentPage;
            _busyPage.IsBusy = true;
        }

        public void HideLoading()
        {
            if (_busyPage != null)
                _busyPage.IsBusy = false;
            _busyPage = null;
        }
    }
}
