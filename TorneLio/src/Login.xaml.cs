/*
 * Lists the locally saved profiles as image buttons, checks a chosen profile's password before
 * opening MainPage, and uses an embedded web view to create a profile, update one or reset a
 * password. loadProfiles rebuilds the buttons from LocalData. Each button's ClassId is its index
 * into the shared _users list, so the buttons and that list must come from the same load. The web
 * view's navigation handlers catch the injected cancel link and the profile endpoint.
 * completeRegistration then fetches the profile JSON, stores it through LocalData, sets the
 * current user and brings back the menu. App.loginReturnCommand tells OnAppearing which web flow
 * to open.
 */
using Acr.UserDialogs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TorneLio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Login : ContentPage
    {
        /// <summary>
        /// Callback handed to the file-permission check; it receives true once permission is
        /// granted, so profiles can load at that moment.
        /// </summary>
        public delegate void permissionResult(bool result);

        /// <summary>
        /// Profiles from the latest loadProfiles call; every profile button's ClassId is an index
        /// into this list.
        /// </summary>
        List<EduSystemUser> _users;

        public Login()
        {
            InitializeComponent();

            // Skipped in the designer, so the web view handlers and the expiration check run only
            // on a device.
            if (!DesignMode.IsDesignModeEnabled)
                init();
        }

        /// <summary>
        /// Being async void, this runs its awaited alert after the constructor has returned, so the
        /// page already exists when the expiration message shows.
        /// </summary>
        async void init()
        {
            webView.Navigating += webView_Navigating;
            webView.Navigated += webView_Navigated;

            BackgroundColor = Color.FromHex("#E2E5E9");

            // When LocalData reports the cutoff has passed, the alert is shown and the process is
            // then killed, so nothing else in the app runs.
            if (DependencyService.Get<LocalData>().checkExpiration(new DateTime(2020, 5, 31)))
            {
                await DisplayAlert("FenvoRia", "La aplicación ha expirado.", "Ok");
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        protected override async void OnAppearing()
        {
            
            if (App.isAndroid)
            {
                // Profiles load right away when CheckPermission returns true, or later in the
                // callback once permission is granted; loadProfiles clears before rebuilding, so
                // running both paths does not duplicate buttons.
                if (DependencyService.Get<ICheckFilePermission>().CheckPermission(new permissionResult(result =>
                {
                    if (result)
                        loadProfiles();
                })))
                    loadProfiles();
            }
            else
                loadProfiles();

            // The command is one-shot: each branch clears it so the web flow is not reopened on
            // the next appearance.
            if (!String.IsNullOrEmpty(App.loginReturnCommand))
            {
                if (App.loginReturnCommand == "change-password")
                {
                    // Cleared before the internet check, so the reset page is not retried on the
                    // next appearance even when offline.
                    App.loginReturnCommand = "";

                    if (!Utils.hasInternet())
                    {
                        await DisplayAlert("Cambiar contraseña", "Necesita estar conectado al Internet para cambiar su contraseña.", "Ok");
                        return;
                    }

                    // Swapping the row heights collapses the menu and lets the web view fill the
                    // page; cancelAddProfile swaps them back.
                    menuRow.Height = GridLength.Auto;
                    webViewRow.Height = GridLength.Star;

                    menuStackLayout.IsVisible = false;
                    webView.IsVisible = true;

                    webView.Source = "http://app.portal.example/#/es/reset-password";
                }
                else if (App.loginReturnCommand.Contains("update-profile"))
                {
                    // Unlike the reset branch, the command stays set while online so
                    // webView_Navigated can see it and store the result as an update; it is
                    // cleared there.
                    if (!Utils.hasInternet())
                    {
                        await DisplayAlert("Actualizar Perfil", "Necesita estar conectado al Internet para actualizar su perfil.", "Ok");
                        App.loginReturnCommand = "";
                        return;
                    }

                    menuRow.Height = GridLength.Auto;
                    webViewRow.Height = GridLength.Star;

                    menuStackLayout.IsVisible = false;
                    webView.IsVisible = true;

                    // Needs EduSystemUser.currentUser to be set already, since its passport
                    // identifies the profile to edit.
                    webView.Source = "http://api.portal.example/panama/login?id=" + EduSystemUser.currentUser.passport;
                }
            }

                
        }

        void loadProfiles()
        {
            // Clearing first makes every call a full rebuild rather than an append.
            if (buttonsStackLayout.Children.Count > 0)
                buttonsStackLayout.Children.Clear();

            _users = DependencyService.Get<LocalData>().getProfiles();

            for(int index= 0; index < _users.Count; ++index)
            {
                var user = _users[index];

                var layout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                };

                // ClassId carries the list index as text, parsed back in imgBtn_Clicked; the third
                // profile gets "2".
                var imgBtn = new ImageButton
                {
                    Source = "profile.png",
                    WidthRequest = 150,
                    HeightRequest = 150,
                    ClassId = index.ToString()
                };

                imgBtn.Clicked += imgBtn_Clicked;

                var lbl = new Label
                {
                    Text = user.fullName ,
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = 5,
                    FontSize = 14,
                    TextColor = Color.FromHex("#4E576E")
                };

                layout.Children.Add (imgBtn);
                layout.Children.Add (lbl);
                buttonsStackLayout.Children.Add(layout);
            }


            // The create button is always added last, even with zero profiles, so the screen never
            // shows an empty list.
            var createLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
            };

            var createBtn = new ImageButton
            {
                Source = "add_profile.png",
                WidthRequest = 150,
                HeightRequest = 150
            };

            createBtn.Clicked += addProfileButton_Clicked;

            var createLbl = new Label
            {
                Text = "Crear usuario",
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = 5,
                FontSize = 14,
                TextColor = Color.FromHex("#4E576E")
            };


            createLayout.Children.Add(createBtn);
            createLayout.Children.Add(createLbl);

            buttonsStackLayout.Children.Add(createLayout);
        }

        private async void imgBtn_Clicked(object sender, EventArgs e)
        {
            // Valid only while _users is unchanged since the buttons were built, because ClassId
            // is a position in it.
            var index = int.Parse(((ImageButton)sender).ClassId);
            var user = _users[index];

            var result = await UserDialogs.Instance.LoginAsync(new LoginConfig
            {
                Message = "Provea su contraseña",
                OkText = "Ok",
                CancelText = "Cancelar",
                Title = user.fullName,
                LoginValue = user.email
            });

            // Cancelling or giving no password ends quietly with no message.
            if (result?.Password == null || !result.Ok)
                return;

            // The stored password is checked locally first; only a mismatch leads to the online
            // check.
            if (!Utils.checkPassword(result.Password, user.password))
            {
                if (Utils.hasInternet())
                {
                    try
                    {
                        using (var client = new WebClient())
                        {
                            // Email and password are escaped so characters like & or + survive
                            // inside the query string.
                            string loginUrl = "https://api.portal.example/security/login?Domain=edupanama"
                                    + "&User=" + Uri.EscapeDataString(user.email)
                                    + "&Pin=" + Uri.EscapeDataString(result.Password);


                            var response = client.DownloadData(loginUrl);
                            string data = Encoding.UTF8.GetString(response);

                            // Success is judged by a case-insensitive substring in the response
                            // body; the new password is then hashed and saved over the stale local
                            // one before MainPage opens.
                            if (data.ToLower().Contains("visa"))
                            {
                                user.password = Utils.hashPassword(result.Password);

                                DependencyService.Get<LocalData>().updateProfilePassword(user);
                                EduSystemUser.currentUser = user;
                                await Navigation.PushAsync(new MainPage());
                                return;
                            }

                        }
                    }
                    catch { }
                }

                // Reached when offline, when the server rejects the password, or when the request
                // throws, since exceptions above are swallowed. A false result means the cancel
                // button, labelled as forgotten password, was pressed, which opens the reset page.
                if (!await UserDialogs.Instance.ConfirmAsync(
                    new ConfirmConfig
                    {
                        Message = "La contraseña no es válida.",
                        CancelText = "Olvide mi contraseña",
                        OkText = "Ok"
                    }))
                {
                    if (!Utils.hasInternet())
                    {
                        await DisplayAlert("Cambiar contraseña", "Necesita estar conectado al Internet para cambiar su contraseña.", "Ok");
                        return;
                    }

                    menuRow.Height = GridLength.Auto;
                    webViewRow.Height = GridLength.Star;

                    menuStackLayout.IsVisible = false;
                    webView.IsVisible = true;

                    webView.Source = "http://app.portal.example/#/es/reset-password";
                }

                // Ends the handler whether the user chose Ok or the reset page.
                return;
            }

            // A profile may still hold its password unhashed; after a successful check it is
            // replaced by the hash, so later checks compare hashes.
            if (!Utils.isPasswordHash(user.password))
            {
                user.password = Utils.hashPassword(result.Password);
                DependencyService.Get<LocalData>().updateProfilePassword(user);
            }

            EduSystemUser.currentUser = user;
            await Navigation.PushAsync(new MainPage());

        }

        private void webView_Navigating(object sender, WebNavigatingEventArgs e)
        {

            // The injected cancel button navigates to a pseudo-URL; it is caught here and
            // cancelled, so the web view never tries to load it.
            if (e.Url.Contains("js-call/cancel"))
            {
                cancelAddProfile();
                e.Cancel = true;
                return;
            }

            // A navigation to the web app's root is cancelled and sent to the update-profile route
            // instead.
            if (e.Url == "http://app.portal.example/")
            {
                e.Cancel = true;

                webView.Source = "http://app.portal.example/#/es/update-profile";
            }


        }

        private async void webView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Any address ending in "login" gets the script. It waits one second for the page to
            // render and adds the cancel button only if none exists. The button's click navigates
            // to the pseudo-URL handled in webView_Navigating.
            if (e.Url.EndsWith("login"))
            {
                string script = "setTimeout(()=> { if(document.querySelector('.cancel-button') ==null) { var b = document.createElement('button'); b.innerHTML = '<span class=\"MuiButton-label\">CANCELAR</span>'; b.setAttribute('style', 'display: block; height: 40px; background-color: #b16060; margin-top: 15px;'); b.setAttribute('class','MuiButtonBase-root MuiButton-root MuiButton-contained button MuiButton-containedPrimary cancel-button'); b.onclick=function() {document.location.href=\"http://js-call/cancel\";}; document.querySelector('.login .buttons').appendChild(b); } }, 1000);";
                await webView.EvaluateJavaScriptAsync(script);
            }
            else if (e.Url.Contains("http://api.portal.example/panama/profile"))
            {
                // Only an exact match stores the result as an update, and the command is cleared
                // so later registrations are added as new profiles.
                if (App.loginReturnCommand == "update-profile")
                {
                    App.loginReturnCommand = "";
                    completeRegistration(e.Url, true);
                }
                else
                    completeRegistration(e.Url);
            }
        }

        /// <summary>
        /// The menu is restored before any data arrives. On iOS the JSON is read from the page, and
        /// elsewhere the same URL is downloaded again with the saved cookie. Both paths store the
        /// profile, set it as current and rebuild the list.
        /// </summary>
        private async void completeRegistration(string url, bool update=false)
        {
            string data = "";

            menuRow.Height = GridLength.Star;
            webViewRow.Height = GridLength.Auto;

            menuStackLayout.IsVisible = true;
            webView.IsVisible = false;

            if (App.isIOS)
            {

                // The page shows the profile JSON inside its first pre element; every backslash is
                // stripped from the returned text before parsing.
                data = await webView.EvaluateJavaScriptAsync("(function() { return (document.getElementsByTagName('pre')[0].innerHTML); })();");
                data = data.Replace("\\", "");

                string loginUrl = "http://api.portal.example/panama/login?id=";
                // The passport field of the array's first element is used as the login id.
                string id = JArray.Parse(data)[0]["passport"].ToString();

                var cookieContainer = new CookieContainer();
                // The response body is never read; the request is made only so the cookie
                // container collects the session cookie.
                using (var client = new HttpClient(new HttpClientHandler() { CookieContainer = cookieContainer }))
                using (var response = await client.GetAsync(loginUrl + id))
                {
                    // Only the cookie that this login sets is used.
                }

                var uri = new Uri("http://portal.example");

                // Takes the first cookie held for the domain and saves it in the Downloader as
                // "name=value". At least one cookie must have been set by the login above.
                var cookie = cookieContainer.GetCookies(uri)[0];
                DependencyService.Get<Downloader>().setCookie(cookie.Name + "=" + cookie.Value);

                if (update)
                    EduSystemUser.currentUser = DependencyService.Get<LocalData>().updateProfile(data);
                else
                    EduSystemUser.currentUser = DependencyService.Get<LocalData>().addProfile(data);
                cancelAddProfile();
                loadProfiles();
                return;
            }


            // Outside iOS, the cookie saved by the Downloader is sent as the request's Cookie
            // header.
            string savedCookie = DependencyService.Get<Downloader>().getCookie();
            WebClient webClient = new WebClient
            {
                Headers ={ { HttpRequestHeader.Cookie, savedCookie} }
                
            };
            // The client is disposed as soon as the download ends. On error the menu comes back
            // and the message depends on whether this was an update.
            webClient.DownloadDataCompleted += async (object sender, DownloadDataCompletedEventArgs e) =>
            {
                webClient.Dispose();
                if (e.Error != null)
                {
                    cancelAddProfile();
                    if (update)
                        await DisplayAlert("Actualizar Perfil", "Necesita estar conectado al Internet para actualizar su perfil.", "Ok");
                    else
                        await DisplayAlert("Crear usuario", "Necesita estar conectado al Internet para crear un usuario.", "Ok");
                    return;
                }

                data = System.Text.Encoding.UTF8.GetString(e.Result, 0, e.Result.Length);

                if (update)
                    EduSystemUser.currentUser = DependencyService.Get<LocalData>().updateProfile(data);
                else
                    EduSystemUser.currentUser = DependencyService.Get<LocalData>().addProfile(data);
                cancelAddProfile();
                loadProfiles();
            };

            // completeRegistration returns before the data arrives; the store and the list refresh
            // happen in the handler above.
            webClient.DownloadDataAsync(new Uri(url));
        }

        private async void addProfileButton_Clicked(object sender, EventArgs e)
        {
            // Cookies are cleared so an earlier session does not carry into the new login; the
            // value getCookie returns is discarded.
            DependencyService.Get<Downloader>().clearCookies();
            DependencyService.Get<Downloader>().getCookie();

           

            if (!Utils.hasInternet())
            {
                await DisplayAlert("Crear usuario", "Necesita estar conectado al Internet para crear un usuario.", "Ok");
                return;
            }

            menuRow.Height = GridLength.Auto;
            webViewRow.Height = GridLength.Star;

            menuStackLayout.IsVisible = false;
            webView.IsVisible = true;
            
            // This address ends in "login", so webView_Navigated injects the cancel button once it
            // loads.
            webView.Source = "http://app.portal.example/#/es/login";

            
        }

        /// <summary>
        /// Shows the menu again and blanks the web view, so the loaded page stops and the next web
        /// flow starts fresh.
        /// </summary>
        void cancelAddProfile()
        {
            menuRow.Height = GridLength.Star;
            webViewRow.Height = GridLength.Auto;

            menuStackLayout.IsVisible = true;
            webView.IsVisible = false;
            webView.Source = "about:blank";
        }

        /// <summary>
        /// Opens the settings page on top of this one.
        /// </summary>
        private async void settingsButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage());
        }
    }
}
