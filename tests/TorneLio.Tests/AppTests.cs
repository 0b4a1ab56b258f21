/*
 * Runs the app's offline screens end to end on a Phone test host. Each test builds a fresh Phone
 * and seeds profiles, folders or download records through its LocalData. It then taps controls and
 * answers the prompts, alerts and action sheets in the order the app raises them. The assertions
 * check what is on screen, such as the current page, labels, icons, the visible web view and the
 * scripts run in it, and what is stored, such as profiles, download records and user folders. The
 * using declarations dispose each Phone when its test ends.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace TorneLio.Tests
{
    // The on-device jobs, each tried behind the expiry check.
    public class AppTests
    {
        [Fact]
        public void Right_password_opens_MainPage_and_a_wrong_one_offline_is_not_valid()
        {
            using var phone = new Phone();
            // There is one saved profile, so ProfileButton(0) is that profile's button.
            phone.AddProfile("ana@x.example", "pw");

            Phone.Tap(phone.ProfileButton(0));
            var prompt = phone.WaitForPrompt();
            Assert.Equal("Name of ana@x.example", prompt.Title);
            prompt.SetResult("wrong");
            // This Phone has no proxy, so the wrong password is judged only against the saved one.
            // Closing the alert leaves the Login page showing.
            phone.WaitForAlert("La contraseña no es válida.").SetResult(true);
            Assert.IsType<Login>(phone.Page);

            Phone.Tap(phone.ProfileButton(0));
            phone.WaitForPrompt().SetResult("pw");
            var main = phone.WaitForPage<MainPage>();
            Assert.Equal("Name of ana@x.example", main.FindByName<Label>("usernameLabel").Text);
            Assert.Equal("ana@x.example", EduSystemUser.currentUser.email);

            // The password saved as typed is saved hashed from then on, and still opens.
            Assert.NotEqual("pw", phone.LocalData.getProfile("ana@x.example").password);
            // Popping MainPage returns to Login, so the second login below has to match the stored
            // hash rather than the plain password.
            phone.Navigation.PopAsync();
            phone.WaitForPage<Login>();
            Phone.Tap(phone.ProfileButton(0));
            phone.WaitForPrompt().SetResult("pw");
            phone.WaitForPage<MainPage>();
        }

        [Fact]
        public void Settings_deletes_a_confirmed_profile_with_its_folder()
        {
            using var phone = new Phone();
            phone.AddProfile("ana@x.example", "pw");
            phone.AddProfile("bea@x.example", "pw");
            Directory.CreateDirectory(phone.UserFolder("ana@x.example"));

            Phone.Tap(phone.Find<ImageButton>("settingsButton"));
            phone.WaitForPage<SettingsPage>();
            var buttons = phone.Find<StackLayout>("buttonsStackLayout");
            Assert.Equal(2, buttons.Children.Count);
            // Each entry in buttonsStackLayout is itself a StackLayout. Its first child is the
            // delete control for that profile, here ana's, since ana was added first.
            Phone.Tap(((StackLayout)buttons.Children[0]).Children[0]);
            var confirm = phone.WaitForAlert("¿Está seguro que desea borrar el perfil?");
            Assert.Equal(("Borrar Perfil", "Borrar", "No"), (confirm.Title, confirm.Accept, confirm.Cancel));
            confirm.SetResult(true);

            // The list shrinks only after the confirm is handled, so the test waits for one entry
            // instead of asserting at once.
            Phone.WaitFor(() => buttons.Children.Count == 1, "the shorter list");
            Assert.Equal("bea@x.example", Assert.Single(phone.LocalData.getProfiles()).email);
            Assert.False(Directory.Exists(phone.UserFolder("ana@x.example")));
        }

        [Fact]
        public void Downloads_screen_lists_deletes_and_opens_the_teacher_extras()
        {
            using var phone = new Phone();
            var folder = phone.UserFolder("ana@x.example");
            // Lays out keys/L7, summaries/L7 and overviews/G3 in the user folder. Keys and
            // summaries are named by lesson id, and the overview by the id at the end of its
            // overview link.
            foreach (var (part, id) in new[] { ("keys", "L7"), ("summaries", "L7"), ("overviews", "G3") })
            {
                Directory.CreateDirectory(Path.Combine(folder, part));
                File.WriteAllText(Path.Combine(folder, part, id), "%PDF " + part);
            }
            phone.LocalData.addDownload("ana@x.example", "{\"id\":\"L7\",\"name\":\"Plantas\",\"key\":\"http://content.example/k\",\"summary\":\"http://content.example/s\",\"overview\":\"http://content.example/guides/G3\"}");
            // L8 carries 'False' and an empty string where L7 has links. The list below only needs
            // both ids to appear.
            phone.LocalData.addDownload("ana@x.example", "{\"id\":\"L8\",\"name\":\"Agua\",\"key\":\"False\",\"summary\":\"\",\"overview\":\"False\"}");
            var main = phone.LogIn("ana@x.example", "pw");
            var downloadsView = main.FindByName<WebView>("downloadsWebView");
            var downloads = Phone.Control(downloadsView);
            // The downloads view starts on the bundled Downloads.html page. The list arrives only
            // after the page asks for it with the loadDownloads link.
            Assert.Equal("file:///android_asset/html/Downloads.html", downloads.Url);

            downloads.TapLink("http://js-call/loadDownloads");
            Phone.WaitFor(() => Phone.Scripts(downloadsView).Any(s => s.StartsWith("window.Downloads.init(")), "the list");
            Assert.Contains("window.isStudent = false", Phone.Scripts(downloadsView));
            var init = Phone.Scripts(downloadsView).Last();
            Assert.Contains("\"L7\"", init);
            Assert.Contains("\"L8\"", init);

            // Deleting asks for confirmation naming the lesson id. It then tells the page through
            // downloadDeleted and drops the record.
            downloads.TapLink("http://js-call/deleteDownload=L8");
            phone.WaitForAlert("¿Está seguro que desea borrar esta lección: L8?").SetResult(true);
            Phone.WaitFor(() => Phone.Scripts(downloadsView).Contains("window.Downloads.downloadDeleted('L8')"), "the page told");
            Assert.DoesNotContain("L8", phone.LocalData.getDownloads("ana@x.example"));

            // Each open copies the part's file to pdfjs/temp.pdf under Storage, overwriting the
            // previous one. The viewer is pointed at ../temp.pdf relative to pdfjs/web. Reading
            // temp.pdf after each tap shows which file was copied.
            foreach (var (command, part) in new[] { ("openKey=L7", "keys"), ("openSummary=L7", "summaries"), ("openOverview=G3", "overviews") })
            {
                downloads.TapLink("http://js-call/" + command);
                var preview = phone.WaitForPage<PreviewLesson>();
                var viewer = Phone.Control(preview.FindByName<PDFView>("pdfView"));
                Assert.Equal($"file://{phone.Storage}/pdfjs/web/viewer.html?file=../temp.pdf", viewer.Url);
                Assert.Equal("%PDF " + part, File.ReadAllText(Path.Combine(phone.Storage, "pdfjs", "temp.pdf")));
                phone.Navigation.PopAsync();
                phone.WaitForPage<MainPage>();
            }
        }

        [Fact]
        public void Help_button_opens_the_help_site()
        {
            using var phone = new Phone();
            var main = phone.LogIn("ana@x.example", "pw");
            Phone.Tap(main.FindByName<ImageButton>("helpButton"));
            var help = phone.WaitForPage<PreviewLesson>();
            Assert.Equal("http://learning-help.example/#/help", Phone.Control(help.FindByName<WebView>("webView")).Url);
        }

        [Fact]
        public void Options_sign_out_and_delete_the_profile()
        {
            using var phone = new Phone();
            var main = phone.LogIn("ana@x.example", "pw");
            Phone.Tap(main.FindByName<ImageButton>("settingsButton2"));
            var options = phone.WaitForActionSheet();
            // The options sheet offers four choices. This test covers the first and the last; the
            // other two need the portal.
            Assert.Equal(new[] { "Cerrar sesión", "Cambiar contraseña", "Editar Perfil", "Borrar perfil" }, options.Buttons);
            options.SetResult("Cerrar sesión");
            phone.WaitForPage<Login>();
            Assert.Single(phone.LocalData.getProfiles());

            // The folder is made now so the delete below can be seen to remove it along with the
            // profile.
            Directory.CreateDirectory(phone.UserFolder("ana@x.example"));
            main = phone.LogIn("ana@x.example", "pw");
            Phone.Tap(main.FindByName<ImageButton>("settingsButton2"));
            phone.WaitForActionSheet().SetResult("Borrar perfil");
            phone.WaitForAlert("¿Está seguro que desea borrar el perfil?").SetResult(true);
            phone.WaitForPage<Login>();
            Assert.Empty(phone.LocalData.getProfiles());
            Assert.False(Directory.Exists(phone.UserFolder("ana@x.example")));
        }

        [Fact]
        public void Menu_buttons_switch_the_view_and_their_icons()
        {
            using var phone = new Phone();
            var main = phone.LogIn("ana@x.example", "pw");
            var (dashboard, catalog, downloads) = (main.FindByName<ImageButton>("dashboardButton"), main.FindByName<ImageButton>("catalogButton"), main.FindByName<ImageButton>("downloadsButton"));
            // Icons lists the three buttons' image files in order, and Shown lists the names of
            // the visible web views. Each step checks both in one tuple.
            string Icons() => string.Join(" ", new[] { dashboard, catalog, downloads }.Select(b => ((FileImageSource)b.Source).File));
            string Shown() => string.Join(" ", new[] { "dashBoardWebView", "catalogWebView", "downloadsWebView" }.Where(n => main.FindByName<WebView>(n).IsVisible));

            Phone.Tap(downloads);
            Assert.Equal(("dashboard.png catalog.png downloads_selected.png", "downloadsWebView"), (Icons(), Shown()));
            Phone.Tap(catalog);
            // Offline, tapping the catalog raises this alert. Its icon is still marked selected,
            // but the downloads view stays shown.
            phone.WaitForAlert("Necesita estar conectado al Internet para ver el catálogo.");
            Assert.Equal(("dashboard.png catalog_selected.png downloads.png", "downloadsWebView"), (Icons(), Shown()));
            Phone.Tap(dashboard);
            Assert.Equal(("dashboard_selected.png catalog.png downloads.png", "dashBoardWebView"), (Icons(), Shown()));
        }
    }
}
