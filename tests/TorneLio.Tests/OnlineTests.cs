using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Portal;
using Xamarin.Forms;
using Xunit;

namespace TorneLio.Tests
{
    // The online jobs, with the app's proxy pointing at the server replacement on the test's data.
    public sealed class OnlineTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "tornelio-portal-" + Guid.NewGuid().ToString("N"));
        readonly PortalServer _server;

        public OnlineTests()
        {
            // Ana's portal password pw+&1 holds + and &, which carry meaning in URL-encoded text.
            // Accepting it shows the password reaches the portal intact.
            Write("users.json", "[{\"email\":\"ana@x.example\",\"passport\":\"P-1\",\"password\":\"pw+&1\",\"fullName\":\"Ana Ruiz\",\"firstName\":\"Ana\",\"properties\":{\"role\":\"teacher\",\"grade\":\"6\"}}," +
                "{\"email\":\"bea@x.example\",\"passport\":\"P-2\",\"password\":\"pw\",\"fullName\":\"Bea\",\"properties\":{\"role\":\"student\",\"grade\":\"3\"}}]");
            Write("lessons/L7.json", "{\"id\":\"L7\",\"name\":\"Plantas\",\"url\":\"http://files.lesson-catalog.example/lessons/L7.zip\"," +
                "\"key\":\"http://content.example/keys/L7.pdf\",\"summary\":\"http://content.example/summaries/L7.pdf\",\"overview\":\"http://content.example/guides/G3\"}");
            // L9's record points at an archive that is never written below, which is how the
            // download test gets a failing server. L8 has no record at all.
            Write("lessons/L9.json", "{\"id\":\"L9\",\"name\":\"Perdida\",\"url\":\"http://files.lesson-catalog.example/lessons/L9.zip\",\"key\":\"False\",\"summary\":\"False\",\"overview\":\"False\"}");
            // content.example/summary/L7 serves the catalog's summary preview. No summary/L9
            // exists, for the preview that finds nothing.
            foreach (var file in new[] { "files.lesson-catalog.example/lessons/L7.zip", "content.example/keys/L7.pdf", "content.example/summaries/L7.pdf", "content.example/guides/G3", "content.example/summary/L7" })
                Write("files/" + file, "%PDF " + file);
            _server = new PortalServer(_data);
            // The app reaches the https servers through the server replacement, whose root only
            // these tests trust.
            var root = X509Certificate2.CreateFromPem(File.ReadAllText(_server.CaFile));
            // ServicePointManager is process-wide, so this callback affects every HTTPS request
            // made while the test runs.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                using var portalChain = new X509Chain();
                portalChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                portalChain.ChainPolicy.CustomTrustStore.Add(root);
                // Revocation isn't checked, so the chain can build without revocation data for the
                // test root.
                portalChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Chain errors from the platform's own check are masked out, since the server's
                // root isn't in the system store. Any other error, such as a name mismatch, still
                // rejects, and the certificate must then build a chain to the test root.
                return (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 && portalChain.Build(new X509Certificate2(certificate));
            };
        }

        void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_data, name)));
            File.WriteAllText(Path.Combine(_data, name), text);
        }

        /// <summary>
        /// Phones for online steps route through the server's proxy URL.
        /// </summary>
        Phone NewPhone() => new Phone(_server.ProxyUrl);

        static Android.Webkit.WebView Catalog(MainPage main) => Phone.Control(main.FindByName<WebView>("catalogWebView"));

        [Fact]
        public void Portal_accepts_a_new_password_and_a_refused_one_leads_to_the_reset_page()
        {
            using var phone = NewPhone();
            phone.AddProfile("ana@x.example", "old");
            Phone.Tap(phone.ProfileButton(0));
            phone.WaitForPrompt().SetResult("pw+&1");
            phone.WaitForPage<MainPage>();
            // The local password was 'old'. The portal accepted pw+&1, and the stored value is now
            // a hash of it that Utils.checkPassword accepts.
            var saved = phone.LocalData.getProfile("ana@x.example").password;
            Assert.DoesNotContain("pw+&1", saved);
            Assert.True(Utils.checkPassword("pw+&1", saved));

            phone.Navigation.PopAsync();
            phone.WaitForPage<Login>();
            Phone.Tap(phone.ProfileButton(0));
            phone.WaitForPrompt().SetResult("bad");
            // A refused password brings an alert whose cancel button is the forgotten-password
            // choice. Choosing it shows the reset-password page inside the Login page's web view.
            var alert = phone.WaitForAlert("La contraseña no es válida.");
            Assert.Equal("Olvide mi contraseña", alert.Cancel);
            alert.SetResult(false);
            var webView = phone.Find<WebView>("webView");
            Phone.WaitFor(() => Phone.Control(webView).Url == "http://app.portal.example/#/es/reset-password", "the reset page");
            Assert.True(webView.IsVisible);
        }

        [Fact]
        public void Create_user_opens_the_portal_login_cancels_and_saves_the_profile_page()
        {
            using var phone = NewPhone();
            var webView = phone.Find<WebView>("webView");
            // With no saved profile, the first button opens the portal's login page in the Login
            // page's web view. The app injects a CANCELAR button whose link is js-call/cancel.
            Phone.Tap(phone.ProfileButton(0));
            Phone.WaitFor(() => Phone.Control(webView).Url == "http://app.portal.example/#/es/login", "the portal login");
            Phone.WaitFor(() => Phone.Scripts(webView).Any(s => s.Contains("CANCELAR") && s.Contains("http://js-call/cancel")), "the cancel button");

            Phone.Control(webView).TapLink("http://js-call/cancel");
            // Cancel hides the web view and blanks it.
            Assert.False(webView.IsVisible);
            Assert.Equal("about:blank", Phone.Control(webView).Url);

            Phone.Tap(phone.ProfileButton(0));
            Phone.WaitFor(() => webView.IsVisible, "the portal");
            // The profile link carries the passport id. P-404 matches no portal user, so nothing
            // is saved, the app shows this alert and the view is blanked.
            Phone.Control(webView).TapLink("http://api.portal.example/panama/profile?id=P-404");
            phone.WaitForAlert("Necesita estar conectado al Internet para crear un usuario.");
            Assert.Empty(phone.LocalData.getProfiles());
            Assert.Equal("about:blank", Phone.Control(webView).Url);

            Phone.Tap(phone.ProfileButton(0));
            Phone.WaitFor(() => webView.IsVisible, "the portal");
            Phone.Control(webView).TapLink("http://api.portal.example/panama/profile?id=P-2");
            // A known id saves the portal's profile for that passport, P-2 being bea, and the
            // Login list grows to two buttons.
            Phone.WaitFor(() => phone.Find<StackLayout>("buttonsStackLayout").Children.Count == 2, "the new profile");
            var bea = Assert.Single(phone.LocalData.getProfiles());
            Assert.Equal(("bea@x.example", "Bea", "student"), (bea.email, bea.fullName, bea.role));
            Assert.False(webView.IsVisible);
        }

        [Fact]
        public void Options_change_the_password_and_edit_the_profile_online_only()
        {
            using (var phone = NewPhone())
            {
                Phone.Tap(phone.LogIn("ana@x.example", "pw").FindByName<ImageButton>("settingsButton2"));
                phone.WaitForActionSheet().SetResult("Cambiar contraseña");
                phone.WaitForPage<Login>();
                var webView = phone.Find<WebView>("webView");
                // Changing the password leaves MainPage for Login and opens the portal's reset
                // page there.
                Phone.WaitFor(() => Phone.Control(webView).Url == "http://app.portal.example/#/es/reset-password", "the reset page");

                Phone.Tap(phone.LogIn("ana@x.example", "pw").FindByName<ImageButton>("settingsButton2"));
                phone.WaitForActionSheet().SetResult("Editar Perfil");
                phone.WaitForPage<Login>();
                // Editing the profile opens the portal by passport id. Following the profile link
                // copies the portal's fullName into the saved profile, while the local password
                // stays valid.
                Phone.WaitFor(() => Phone.Control(webView).Url == "http://api.portal.example/panama/login?id=P-1", "the portal");
                Phone.Control(webView).TapLink("http://api.portal.example/panama/profile?id=P-1");
                Phone.WaitFor(() => phone.LocalData.getProfile("ana@x.example").fullName == "Ana Ruiz", "the updated profile");
                Assert.True(Utils.checkPassword("pw", phone.LocalData.getProfile("ana@x.example").password));
            }

            // A Phone without a proxy is offline, and both options only show an alert and stay on
            // MainPage.
            using (var phone = new Phone())
            {
                var main = phone.LogIn("ana@x.example", "pw");
                foreach (var (option, message) in new[] { ("Cambiar contraseña", "para cambiar su contraseña."), ("Editar Perfil", "para editar su perfil.") })
                {
                    Phone.Tap(main.FindByName<ImageButton>("settingsButton2"));
                    phone.WaitForActionSheet().SetResult(option);
                    phone.WaitForAlert("Necesita estar conectado al Internet " + message);
                    Assert.IsType<MainPage>(phone.Page);
                }
            }
        }

        [Fact]
        public void Dashboard_shows_the_embedded_page_the_cached_one_or_the_server_one_whose_update_link_returns_to_login()
        {
            using (var phone = new Phone())
            {
                var main = phone.LogIn("ana@x.example", "pw");
                // Offline with nothing cached, the dashboard shows the bundled Dashboard.html.
                Assert.Equal("file:///android_asset/html/Dashboard.html", Phone.Control(main.FindByName<WebView>("dashBoardWebView")).Url);
            }

            using (var phone = new Phone())
            {
                phone.AddProfile("bea@x.example", "pw");
                Directory.CreateDirectory(phone.UserFolder("bea@x.example"));
                // A Dashboard.html in the user's folder takes the place of the bundled page.
                File.WriteAllText(Path.Combine(phone.UserFolder("bea@x.example"), "Dashboard.html"), "<a href='http://app.portal.example/update-profile'>Perfil</a>");
                var main = phone.LogIn("bea@x.example", "pw");
                var dashboard = Phone.Control(main.FindByName<WebView>("dashBoardWebView"));
                Assert.Contains("update-profile", dashboard.Html);

                // Offline, the update-profile link goes back to Login with an alert and leaves the
                // command in App.loginReturnCommand.
                dashboard.TapLink("http://app.portal.example/update-profile");
                phone.WaitForPage<Login>();
                phone.WaitForAlert("Necesita estar conectado al Internet para actualizar su perfil.");
                Assert.Equal("update-profile", App.loginReturnCommand);
            }

            // Online with no cached page: the dashboard server's page, over https.
            Write("files/dashboard-api.example/dashboard.html", "<a href='http://app.portal.example/update-profile'>Portal</a>");
            using (var phone = NewPhone())
            {
                var dashboard = Phone.Control(phone.LogIn("ana@x.example", "pw").FindByName<WebView>("dashBoardWebView"));
                // The page body is exactly the file written above, fetched from the dashboard
                // server.
                Assert.Equal("<a href='http://app.portal.example/update-profile'>Portal</a>", dashboard.Html);

                dashboard.TapLink("http://app.portal.example/update-profile");
                var login = phone.WaitForPage<Login>();
                // Online, the same link lands on the portal's login for ana's passport P-1.
                Phone.WaitFor(() => Phone.Control(login.FindByName<WebView>("webView")).Url == "http://api.portal.example/panama/login?id=P-1", "the portal's profile page");
            }
        }

        [Fact]
        public void Catalog_shows_the_users_catalog_and_goes_home_after_loginas()
        {
            using var phone = NewPhone();
            var main = phone.LogIn("ana@x.example", "pw");
            // The catalog loads on login, before its button is tapped, signed in by passport id
            // over https.
            Assert.Equal("https://api.lesson-catalog.example/panama/login?id=P-1", Catalog(main).Url);

            Phone.Tap(main.FindByName<ImageButton>("catalogButton"));
            Assert.True(main.FindByName<WebView>("catalogWebView").IsVisible);
            Catalog(main).TapLink("http://api.lesson-catalog.example/loginas?id=P-1");
            // A loginas link sends the catalog back to the site's home page.
            Assert.Equal("http://lesson-catalog.example/", Catalog(main).Url);
        }

        [Fact]
        public void Download_gives_a_teacher_every_part_and_a_student_the_lesson()
        {
            // Each tuple lists the files that user should end with, relative to the user folder.
            foreach (var (email, role, parts) in new[] { ("ana@x.example", "teacher", new[] { "downloads/L7", "guides/G3", "keys/L7", "summaries/L7" }), ("bea@x.example", "student", new[] { "downloads/L7" }) })
            {
                using var phone = NewPhone();
                var main = phone.LogIn(email, "pw", role);
                Catalog(main).TapLink("http://api.lesson-catalog.example/download/L7");
                var folder = phone.UserFolder(email);
                // Read, not getDownloads: that would write the file the app is about to write.
                Phone.WaitFor(() => File.ReadAllText(Path.Combine(folder, "downloads.js")).Contains("\"L7\""), "the recorded lesson");

                // A link under guides/ is saved under overviews/. Paths without '/', such as
                // downloads.js, are top-level files and are left out of the comparison.
                Assert.Equal(parts.Select(p => p.Replace("guides/", "overviews/")).OrderBy(p => p),
                    Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Where(f => f.Contains('/')).OrderBy(p => p));
                Assert.Equal("%PDF files.lesson-catalog.example/lessons/L7.zip", File.ReadAllText(Path.Combine(folder, "downloads", "L7")));
                var downloadsView = main.FindByName<WebView>("downloadsWebView");
                Phone.WaitFor(() => Phone.Scripts(downloadsView).Any(s => s.Contains("window.Downloads.init([") && s.Contains("L7")), "the list refreshed");
                // After a finished download the progress reads 100% and its grid is hidden again.
                Assert.Equal("100%", main.FindByName<Label>("downloadPercentLabel").Text);
                Assert.False(main.FindByName<Grid>("downloadProgressGrid").IsVisible);
            }
        }

        [Fact]
        public void Download_stops_for_a_recorded_lesson_a_failing_server_and_a_cancel()
        {
            using var phone = NewPhone();
            phone.LocalData.addDownload("ana@x.example", "{\"id\":\"L7\",\"name\":\"Plantas\"}");
            var main = phone.LogIn("ana@x.example", "pw");
            Catalog(main).TapLink("http://api.lesson-catalog.example/download/L7");
            // An id already recorded stops with this alert.
            phone.WaitForAlert("Esta leccion ya está descargada.");
            Catalog(main).TapLink("http://api.lesson-catalog.example/download/L9");
            phone.WaitForAlert("No se puede descargar la leccion en este momento.");
            // A failed fetch leaves no downloads folder behind.
            Assert.False(Directory.Exists(Path.Combine(phone.UserFolder("ana@x.example"), "downloads")));

            Catalog(main).TapLink("http://api.lesson-catalog.example/download/L8");
            Assert.True(main.FindByName<Grid>("downloadProgressGrid").IsVisible);
            // The grid's first child holds the single cancel Button. Tapping it hides the progress
            // and shows mainGrid again.
            Phone.Tap(((StackLayout)main.FindByName<Grid>("downloadProgressGrid").Children[0]).Children.OfType<Button>().Single());
            Assert.False(main.FindByName<Grid>("downloadProgressGrid").IsVisible);
            Assert.True(main.FindByName<Grid>("mainGrid").IsVisible);
        }

        [Fact]
        public void Previews_show_the_lesson_page_and_remote_pdfs_in_the_viewer()
        {
            using var phone = NewPhone();
            var main = phone.LogIn("ana@x.example", "pw");
            var viewerUrl = $"file://{phone.Storage}/pdfjs/web/viewer.html?file=../temp.pdf";

            // No summary/L9 file exists, but a PreviewLesson still opens. Its PDF view is checked
            // at the end to have no URL.
            Catalog(main).TapLink("http://content.example/summary/L9");
            var missing = phone.WaitForPage<PreviewLesson>();
            phone.Navigation.PopAsync();
            phone.WaitForPage<MainPage>();

            Catalog(main).TapLink("http://content.example/summary/L7");
            var summary = phone.WaitForPage<PreviewLesson>();
            Phone.WaitFor(() => Phone.Control(summary.FindByName<PDFView>("pdfView")).Url == viewerUrl, "the summary");
            Assert.Equal("%PDF content.example/summary/L7", File.ReadAllText(Path.Combine(phone.Storage, "pdfjs", "temp.pdf")));
            phone.Navigation.PopAsync();
            phone.WaitForPage<MainPage>();

            // A preview link opens its page in the PreviewLesson web view, with the lesson id in
            // the title.
            Catalog(main).TapLink("http://lesson-catalog.example/preview/?id=L7");
            var preview = phone.WaitForPage<PreviewLesson>();
            Assert.Equal(" - Lección L7", preview.FindByName<Label>("titleLabel").Text);
            var page = Phone.Control(preview.FindByName<WebView>("webView"));
            Assert.Equal("http://lesson-catalog.example/preview/?id=L7", page.Url);

            // A PDF link inside a preview opens another PreviewLesson on top, which fetches that
            // PDF into temp.pdf.
            page.TapLink("http://content.example/keys/L7.pdf");
            var nested = phone.WaitForPage<PreviewLesson>();
            Assert.NotSame(preview, nested);
            Phone.WaitFor(() => Phone.Control(nested.FindByName<PDFView>("pdfView")).Url == viewerUrl, "the nested pdf");
            Assert.Equal("%PDF content.example/keys/L7.pdf", File.ReadAllText(Path.Combine(phone.Storage, "pdfjs", "temp.pdf")));
            // This is checked last so every later PDF load has had the chance to reach the missing
            // summary's viewer.
            Assert.Null(Phone.Control(missing.FindByName<PDFView>("pdfView")).Url);
        }

        public void Dispose()
        {
            // The callback is cleared before the server stops, so no later HTTPS request uses this
            // test's root.
            ServicePointManager.ServerCertificateValidationCallback = null;
            _server.Dispose();
            Directory.Delete(_data, true);
        }
    }
}
