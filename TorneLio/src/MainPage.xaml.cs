/*
 * Runs the app's main screen, where three web views (dashboard, catalog and downloads) share one
 * grid, and the menu buttons show one of them at a time. A progress panel takes the grid's place
 * while a lesson downloads. The web views send requests back to the page by navigating. Catalog
 * links with path markers such as /download/ or /preview/ are cancelled and turned into a download
 * or a pushed preview page. The downloads page sends commands as URLs under a js-call host. The
 * shared downloader reports progress, completion and errors through events wired in init, and
 * profile actions set App.loginReturnCommand before popping this page.
 */
using System;
using System.IO;
using System.IO.Compression;
using Acr.UserDialogs;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace TorneLio
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Signed-in user, copied from EduSystemUser.currentUser in init; loadDownloads and
        /// deleteDownload return early while it is null.
        /// </summary>
        public static EduSystemUser _user;
        public static string _downloadsFolderPath;

        public enum CurrentContentView
        {
            Dashboard,
            Catalog,
            Downloads
        }

        public CurrentContentView _currentContentView;

        /// <summary>
        /// Set when showCatalog finds no connection; the next connected showCatalog reloads the
        /// catalog login address once and clears it, so a catalog that failed to load offline gets
        /// a fresh start.
        /// </summary>
        bool _wasOffline = false;
        
        /// <summary>
        /// Resolved once when the page is built, so every download, cancel and event subscription
        /// in this page goes through the same instance.
        /// </summary>
        private readonly Downloader _downloader = DependencyService.Get<Downloader>();

        public MainPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            // Runs after InitializeComponent because it reads and changes the named controls that
            // call creates.
            init();
        }

        public void init()
        {
            // The designer preview skips all setup, which reads the current user, resolves
            // platform services and loads web content.
            if (!DesignMode.IsDesignModeEnabled)
            {
                NavigationPage.SetHasNavigationBar(this, false);
                this._currentContentView = CurrentContentView.Dashboard;

                // On mobile the settings button is hidden and the user name is pushed to the right
                // edge in its place.
                if (App.isAndroid || App.isIOS)
                {
                    settingsButton.IsVisible = false;
                    usernameLabel.HorizontalOptions = LayoutOptions.End;
                }

                _user = EduSystemUser.currentUser;
                usernameLabel.Text = _user.fullName ?? "";

                // Hooked before any source is set, so js-call requests from the downloads page are
                // caught from its first load.
                downloadsWebView.Navigating += DownloadsWebView_Navigating;

                loadDashboard();

                downloadsWebView.Source = Path.Combine(DependencyService.Get<IBaseUrl>().GetEmbededUrl(), "html/Downloads.html");
                // The catalog opens through a login address that carries the user's passport value
                // as its id; showCatalog rebuilds the same address after an offline spell.
                catalogWebView.Source =
                    $"https://api.lesson-catalog.example/panama/login?id={EduSystemUser.currentUser.passport}";
                catalogWebView.Navigating += catalogWebView_Navigating;
                catalogWebView.Navigated += catalogWebView_Navigated;

                // These three handlers drive the progress panel; each ends by hiding it, except
                // progress, which only updates it.
                _downloader.onDownloadProgress += _downloader_onDownloadProgress;
                _downloader.onFileDownloaded += _downloader_OnFileDownloaded;
                _downloader.onDownloadError += _downloader_onDownloadError;

                // Start with the main grid shown and the progress panel hidden.
                showDownloading(false);
            }
        }

        private void loadDashboard()
        {
            // Uses dashboard HTML from DashboardManager when it is non-empty, and only then hooks
            // the update-profile handler; otherwise it falls back to the bundled Dashboard.html
            // under the embedded base URL, with no handler attached.
            var html = DependencyService.Get<DashboardManager>().getDashboardHtml();

            if (!string.IsNullOrEmpty(html))
            {
                dashBoardWebView.Navigating += DashBoardWebView_Navigating;
                dashBoardWebView.Source = new HtmlWebViewSource()
                {
                    Html = html
                };
            }
            else
            {
                dashBoardWebView.Source = Path.Combine(DependencyService.Get<IBaseUrl>().GetEmbededUrl(), "html/Dashboard.html");
            }
        }
        
        private async void DashBoardWebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // Any dashboard link containing update-profile is cancelled and becomes a command for
            // the page beneath, reached by popping this one.
            if (e.Url.Contains("update-profile"))
            {
                e.Cancel = true;
                App.loginReturnCommand = "update-profile";
                await Navigation.PopAsync();
                return;
            }
        }

        private async void _downloader_onDownloadError(object sender, downloadErrorEventArgs e)
        {
            // Resets the panel before the alert so the main grid is back when the message shows.
            downloadPercentLabel.Text = "0%";
            showDownloading(false);
            await DisplayAlert("Descargar lección", e.error, "Ok");
        }

        private void _downloader_onDownloadProgress(object sender, downloadProgressEventArgs e)
        {
            // The double cast makes the division floating point; for example, progress 512 of
            // total 2048 gives 0.25 × 100 = 25, so the label reads "25%" and the bar gets 0.25.
            double progress = (double) e.progress / e.total * 100;
            downloadTitleLabel.Text = e.title;
            downloadPercentLabel.Text = ((int) progress).ToString() + "%";
            downloadProgressBar.Progress = progress * 0.01;
        }

        private void _downloader_OnFileDownloaded(object sender, downloadEventArgs e)
        {
            downloadPercentLabel.Text = "100%";
            // Refreshes the downloads list so the new lesson appears before the panel is hidden.
            loadDownloads();
            showDownloading(false);
        }
        
        private async void catalogWebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // The checks run in order and the first match wins, so a URL holding both /download/
            // and /preview/ is treated as a download. Each branch cancels navigation so the
            // catalog page stays where it was. The preview markers map to Content, Summary, Key,
            // Overview and Guide preview types.
            if (e.Url.Contains("/download/"))
            {
                // The panel is shown and reset to zero before the download starts, so progress
                // events from it land on a clean display.
                showDownloading();

                downloadTitleLabel.Text = "Downloading...";
                downloadPercentLabel.Text = "0%";
                downloadProgressBar.Progress = 0;

                _downloader.downloadFile(e.Url, DownloadTypes.Types.Json);
                e.Cancel = true;
                
                return;
            }

            if (e.Url.Contains("/preview/"))
            {
                e.Cancel = true;

                if (App.isIOS)
                {
                    settingsButton.IsVisible = false;
                    usernameLabel.HorizontalOptions = LayoutOptions.End;
                }
                
                if (App.isIOS)
                {
                    // On iOS, previews are wrapped in a NavigationPage before being pushed, here
                    // and in every other push in this page.
                    await Navigation.PushAsync(new NavigationPage(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Content)));
                    return;
                }

                await Navigation.PushAsync(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Content));
                
                return;
            }

            if (e.Url.Contains("/summary/"))
            {
                e.Cancel = true;


                if (App.isIOS)
                {
                    await Navigation.PushAsync(new NavigationPage(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Summary)));
                    return;
                }

                await Navigation.PushAsync(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Summary));
                
                return;
            }
            
            if (e.Url.Contains("/key/"))
            {
                e.Cancel = true;


                if (App.isIOS)
                {
                    await Navigation.PushAsync(new NavigationPage(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Key)));
                    return;
                }

                await Navigation.PushAsync(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Key));
                
                return;
            }

            if (e.Url.Contains("/overview/"))
            {
                e.Cancel = true;


                if (App.isIOS)
                {
                    await Navigation.PushAsync(new NavigationPage(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Overview)));
                    return;
                }

                await Navigation.PushAsync(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Overview));
                
                return;
            }

            if (e.Url.Contains("/guide/"))
            {
                e.Cancel = true;

                if (App.isIOS)
                {
                    await Navigation.PushAsync(new NavigationPage(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Guide)));
                    return;
                }

                await Navigation.PushAsync(new PreviewLesson(e.Url, PreviewLesson.PreviewType.Guide));
            }
        }
        
        private void catalogWebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Once a loaded URL contains loginas, the catalog is sent to the catalog home; every
            // navigation result is logged.
            if (e.Url.Contains("loginas"))
            {
                catalogWebView.Source = $"http://lesson-catalog.example/";
            }

            Console.WriteLine(e.Result);
        }

        private void DownloadsWebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            if (e.Url.Contains("js-call"))
            {
                var command = e.Url.Replace("http://js-call/", "");

                if (command.Contains("loadDownloads"))
                {
                    loadDownloads();
                }
                else if (command.Contains("deleteDownload"))
                {
                    deleteDownload(command.Split('=')[1]);
                }
                else if (command.Contains("openLesson"))
                {
                    openLesson(command.Split('=')[1]);
                }
                else if (command.Contains("openOverview"))
                {
                    openCourseOverview(command.Split('=')[1]);
                }
                else if (command.Contains("openSummary"))
                {
                    openLessonSummary(command.Split('=')[1]);
                }
                else if (command.Contains("openKey"))
                {
                    openLessonKey(command.Split('=')[1]);
                }

                // Every js-call URL is cancelled, even when no command matches, so the downloads
                // page never actually leaves.
                e.Cancel = true;
            }
        }

        private async void openCourseOverview(string overviewId)
        {
            // Builds a local path from the local base URL, the user's email and a per-kind folder,
            // e.g. id "a.pdf" gives "<local url><email>/overviews/a.pdf". Summaries and keys
            // follow the same pattern, and all three open as ContentPdf.
            var path = $"{DependencyService.Get<IBaseUrl>().GetLocalUrl()}{EduSystemUser.currentUser.email}/overviews/{overviewId}";

            if (App.isIOS)
            {
                await Navigation.PushAsync(new NavigationPage(new PreviewLesson(path, PreviewLesson.PreviewType.ContentPdf)));
                return;
            }
            
            await Navigation.PushAsync(new PreviewLesson(path, PreviewLesson.PreviewType.ContentPdf));
        }
        
        private async void openLessonSummary(string id)
        {
            var path = $"{DependencyService.Get<IBaseUrl>().GetLocalUrl()}{EduSystemUser.currentUser.email}/summaries/{id}";

            if (App.isIOS)
            {
                await Navigation.PushAsync(new NavigationPage(new PreviewLesson(path, PreviewLesson.PreviewType.ContentPdf)));
                return;
            }
            
            await Navigation.PushAsync(new PreviewLesson(path, PreviewLesson.PreviewType.ContentPdf));
        }
        
        
        private async void openLessonKey(string id)
        {
            var path = $"{DependencyService.Get<IBaseUrl>().GetLocalUrl()}{EduSystemUser.currentUser.email}/keys/{id}";

            if (App.isIOS)
            {
                await Navigation.PushAsync(new NavigationPage(new PreviewLesson(path, PreviewLesson.PreviewType.ContentPdf)));
                return;
            }
            
            await Navigation.PushAsync(new PreviewLesson(path, PreviewLesson.PreviewType.ContentPdf));
        }
        
        private async void openLesson(string id)
        {
            // The loading dialog is not dismissed in this method.
            Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Abriendo la lección...");

            if (App.isIOS)
            {
                // On iOS the lesson opens modally with its navigation bar and back button hidden;
                // elsewhere it is pushed without animation.
                var navigationPage = new NavigationPage(new LessonViewer(id));
                NavigationPage.SetHasNavigationBar(navigationPage, false);
                NavigationPage.SetHasBackButton(navigationPage, false);
                await Navigation.PushModalAsync(navigationPage);
                return;
            }

            var lessonViewer = new LessonViewer(id);
            await Navigation.PushAsync(lessonViewer, false);
        }

        private async void loadDownloads()
        {
            if (_user == null)
            {
                return;
            }
            
            try
            {
                // bool.ToString gives "True" or "False", so lowercasing yields a JavaScript
                // literal such as "window.isStudent = true".
                await downloadsWebView.EvaluateJavaScriptAsync("window.isStudent = " +
                    _user.isStudent.ToString().ToLower());

                var downloads =
                    DependencyService.Get<LocalData>().getDownloads(_user.email).Replace("\r", "").Replace("\n", "");
                
                await downloadsWebView.EvaluateJavaScriptAsync("window.Downloads.init(" + downloads + ")");

            }
            catch (Exception e)
            {
                // Script or storage failures are only logged, so the list simply stays as it was.
                Console.WriteLine(e);
            }
        }

        private async void deleteDownload(string downloadId)
        {
            if (_user == null)
            {
                return;
            }
            
            // The user must confirm; "Cancelar" leaves the lesson and the list untouched.
            var result = await DisplayAlert("Borrar Lección", "¿Está seguro que desea borrar esta lección: " + downloadId + "?", "Si", "Cancelar");

            if (result)
            {
                DependencyService.Get<LocalData>().deleteDownload(_user.email, downloadId);
                // After the local delete, the page is told which id went away so it can update its
                // list without a full reload.
                await downloadsWebView.EvaluateJavaScriptAsync("window.Downloads.downloadDeleted('" + downloadId + "')");
            }
        }

        private void CancelDownloadButton_Clicked(object sender, EventArgs e)
        {
            // Cancels the shared downloader and returns to the main grid straight away.
            _downloader.cancelDownload();
            showDownloading(false);
        }

        #region menu stuff

        private void showDashboard()
        {
            // Each show method makes one web view visible and gives its row Star height while the
            // others get Auto, so the visible view fills the grid.
            dashBoardWebView.IsVisible = true;
            catalogWebView.IsVisible = false;
            downloadsWebView.IsVisible = false;

            dashboardWebViewRow.Height = GridLength.Star;
            catalogWebViewRow.Height = GridLength.Auto;
            downloadsWebViewRow.Height = GridLength.Auto;
        }

        private async void showCatalog()
        {
            // With no connection the catalog stays hidden and the current view does not change;
            // _wasOffline marks that a reload is due.
            if (!Utils.hasInternet())
            {
                await DisplayAlert("Catálogo", "Necesita estar conectado al Internet para ver el catálogo.", "Ok");
                _wasOffline = true;
                return;
            }

            if (_wasOffline)
            {
                _wasOffline = false;
                catalogWebView.Source = $"https://api.lesson-catalog.example/panama/login?id={EduSystemUser.currentUser.passport}";
            }
            
            dashBoardWebView.IsVisible = false;
            catalogWebView.IsVisible = true;
            downloadsWebView.IsVisible = false;

            dashboardWebViewRow.Height = GridLength.Auto;
            catalogWebViewRow.Height = GridLength.Star;
            downloadsWebViewRow.Height = GridLength.Auto;
        }

        private void showDownloads()
        {
            dashBoardWebView.IsVisible = false;
            catalogWebView.IsVisible = false;
            downloadsWebView.IsVisible = true;

            dashboardWebViewRow.Height = GridLength.Auto;
            catalogWebViewRow.Height = GridLength.Auto;
            downloadsWebViewRow.Height = GridLength.Star;
        }

        private void showDownloading(bool show = true)
        {
            // Swaps the main grid and the progress panel; the default argument shows the panel,
            // and passing false restores the grid.
            mainGrid.IsVisible = !show;
            downloadProgressGrid.IsVisible = show;
            downloadProgressGrid.VerticalOptions = LayoutOptions.Fill;

            if (show)
            {
                
                // The panel fills and expands only while shown; the row heights move the Star size
                // to the panel's row, and back to the main row when hidden.
                downloadProgressGrid.VerticalOptions = LayoutOptions.FillAndExpand;
                
                parentGridRow1.Height = GridLength.Auto;
                parentGridRow2.Height = GridLength.Star;
                return;
            }
            
            parentGridRow1.Height = GridLength.Star;
            parentGridRow2.Height = GridLength.Auto;
        }

        private void dashboardButton_Clicked(object sender, EventArgs e)
        {
            // All icons are reset first so exactly one menu button looks selected after any click.
            unselectAllMenuButtons();
            dashboardButton.Source = "dashboard_selected.png";
            showDashboard();
        }

        private void catalogButton_Clicked(object sender, EventArgs e)
        {
            unselectAllMenuButtons();
            catalogButton.Source = "catalog_selected.png";
            showCatalog();
        }

        private void downloadsButton_Clicked(object sender, EventArgs e)
        {
            unselectAllMenuButtons();
            downloadsButton.Source = "downloads_selected.png";
            showDownloads();
        }

        private void unselectAllMenuButtons()
        {
            // Reassigns an icon only when its current source lacks the plain file name;
            // "dashboard_selected.png" does not contain "dashboard.png", so a selected icon is
            // reset.
            if (!dashboardButton.Source.ToString().Contains("dashboard.png"))
            {
                dashboardButton.Source = "dashboard.png";
            }

            if (!catalogButton.Source.ToString().Contains("catalog.png"))
            {
                catalogButton.Source = "catalog.png";
            }

            if (!downloadsButton.Source.ToString().Contains("downloads.png"))
            {
                downloadsButton.Source = "downloads.png";
            }
        }

        private async void settingsButton_Clicked(object sender, EventArgs e)
        {
            var action = "Opciones:";
            var cancel = "Cancelar";
            var signout = "Cerrar sesión";
            var password = "Cambiar contraseña";
            var profile = "Editar Perfil";
            var delete = "Borrar perfil";

            // The choice comes back as the chosen label text, so each branch compares against the
            // same strings passed in.
            var result = await DisplayActionSheet(action, cancel, null, signout, password, profile, delete);

            if (result == cancel)
            {
                return;
            }
            
            if (result == signout)
            {
                // Signing out just pops this page, with no return command set.
                await Navigation.PopAsync();
                return;
            }

            if (result == password)
            {
                // Password and profile changes need a connection; offline they stop at an alert,
                // without a command and without popping.
                if (!Utils.hasInternet())
                {
                    await DisplayAlert("Cambiar contraseña", "Necesita estar conectado al Internet para cambiar su contraseña.", "Ok");
                    return;
                }
                
                App.loginReturnCommand = "change-password";
                await Navigation.PopAsync();
                return;
            }

            if (result == profile)
            {
                if (!Utils.hasInternet())
                {
                    await DisplayAlert("Editar Perfil", "Necesita estar conectado al Internet para editar su perfil.", "Ok");
                    return;
                }
                
                App.loginReturnCommand = "update-profile";
                await Navigation.PopAsync();
                return;
            }

            if (result == delete)
            {
                var confirmed =
                    await DisplayAlert("Borrar perfil", "¿Está seguro que desea borrar el perfil? * Todas las lecciones descargadas serán tambien eliminadas de su dispositivo.", "Borrar", "No");

                if (confirmed)
                {
                    // Runs only after confirmation and pops this page once the profile is removed.
                    DependencyService.Get<LocalData>().deleteProfile(_user.email, true);
                    await Navigation.PopAsync();
                }
            }
        }

        private async void helpButton_Clicked(object sender, EventArgs e)
        {
            // Opens a fixed help address as a Link preview.
            if (App.isIOS)
            {
                await Navigation.PushAsync(new NavigationPage(new PreviewLesson("http://learning-help.example/#/help",
                    PreviewLesson.PreviewType.Link)));
                return;
            }
            
            await Navigation.PushAsync(
                new PreviewLesson("http://learning-help.example/#/help", PreviewLesson.PreviewType.Link));
        }

        #endregion
    }
}
