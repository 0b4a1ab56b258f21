/*
 * Opens a downloaded lesson in the LessonViewer and checks how its manifest items become a menu
 * and a shown page. OpenLesson writes an encrypted lesson archive under downloads/leccion7,
 * records it, logs in and taps the page link that opens it. ShownItem waits until the viewer's web
 * view reaches a given URL and hands back the Android control for further checks. The first test
 * needs a portal server only for its last item, a remote PDF. The second test drives the page's
 * bridge object directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Java.Interop;
using Portal;
using Xamarin.Forms;
using Xunit;

namespace TorneLio.Tests
{
    public class LessonViewerTests
    {
        static LessonViewer OpenLesson(Phone phone)
        {
            // The intro item's file name L7_C1_intro.pdf is expected to resolve to
            // content/intro.pdf, and the site item's leccion7/Sitio.html to
            // content/leccion7/sitio/index.html. Web page items carry only a Url.
            LocalDataTests.WriteLesson(Path.Combine(phone.UserFolder("ana@x.example"), "downloads", "leccion7"),
                ("manifest.json", "{\"Items\":[{\"DisplayName\":\"Intro\",\"FileName\":\"L7_C1_intro.pdf\",\"ContentType\":\"File\"}," +
                    "{\"DisplayName\":\"Sitio\",\"FileName\":\"leccion7/Sitio.html\",\"ContentType\":\"SiteFile\"}," +
                    "{\"Url\":\"https://www.youtube.com/watch?v=abc123&t=42\",\"ContentType\":\"WebPage\"}," +
                    "{\"Url\":\"http://content.example/docs/guia.pdf\",\"ContentType\":\"WebPage\"}]}"),
                ("metadata.json", "{\"Lesson\":{\"Header\":[{\"Title\":[\"Plantas\"]}],\"Content\":[{\"Item\":[]}]}}"),
                ("content/intro.pdf", "%PDF intro"),
                ("content/leccion7/sitio/index.html", "<p>sitio</p>"));
            phone.LocalData.addDownload("ana@x.example", "{\"id\":\"leccion7\",\"name\":\"Plantas\"}");
            var main = phone.LogIn("ana@x.example", "pw");
            Phone.Control(main.FindByName<WebView>("downloadsWebView")).TapLink("http://js-call/openLesson=leccion7");
            return phone.WaitForPage<LessonViewer>();
        }

        static Android.Webkit.WebView ShownItem(Phone phone, LessonViewer viewer, string url)
        {
            var control = Phone.Control(viewer.FindByName<CustomWebView>("customWebView"));
            Phone.WaitFor(() => control.Url == url, url);
            return control;
        }

        [Fact]
        public void Lesson_viewer_unpacks_the_lesson_shows_its_menu_and_switches_items()
        {
            var data = Path.Combine(Path.GetTempPath(), "tornelio-portal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "files", "content.example", "docs"));
            File.WriteAllText(Path.Combine(data, "files", "content.example", "docs", "guia.pdf"), "%PDF guia");
            using var server = new PortalServer(data);
            using var phone = new Phone(server.ProxyUrl);
            var viewer = OpenLesson(phone);

            Assert.Equal("- Lección Plantas", viewer.FindByName<Label>("titleLabel").Text);
            var menu = viewer.FindByName<StackLayout>("itemsStackLayout").Children;
            Assert.Equal(new[] { "Intro", "Sitio", "https://www.youtube.", "http://content.examp" }, menu.OfType<Label>().Select(l => l.Text));
            Assert.Equal(new[] { "pdf_document.png", "lesson_content_document.png", "website_document.png", "website_document.png" },
                menu.OfType<ImageButton>().Select(b => ((FileImageSource)b.Source).File));

            // The first item is shown on opening, and the viewer's pdfjs files are in place under
            // Storage.
            ShownItem(phone, viewer, $"file://{phone.Storage}/pdfjs/web/viewer.html?file=../temp.pdf");
            Assert.Equal("%PDF intro", File.ReadAllText(Path.Combine(phone.Storage, "pdfjs", "temp.pdf")));
            Assert.True(File.Exists(Path.Combine(phone.Storage, "pdfjs", "web", "viewer.html")));
            Assert.True(File.Exists(Path.Combine(phone.Storage, "pdfjs", "build", "pdf.js")));

            // Menu children alternate icon button and label, so indexes 0, 2, 4 and 6 are the four
            // items' buttons.
            Phone.Tap(menu[2]);
            ShownItem(phone, viewer, $"file://{phone.Storage}/temp/content/leccion7/sitio/index.html");
            Phone.Tap(menu[4]);
            // A YouTube watch link is shown as its embed URL: v=abc123 gives /embed/abc123, and
            // the t=42 parameter is dropped.
            ShownItem(phone, viewer, "https://www.youtube.com/embed/abc123");
            // The selected item's button turns blue and the others go transparent.
            Assert.Equal(Color.Blue, menu[4].BackgroundColor);
            Assert.Equal(Color.Transparent, menu[0].BackgroundColor);

            // A web page that is a PDF is fetched into the viewer.
            Phone.Tap(menu[6]);
            // The test waits on the file content first, because the viewer URL is the same as for
            // the intro PDF and would match too early.
            Phone.WaitFor(() => File.ReadAllText(Path.Combine(phone.Storage, "pdfjs", "temp.pdf")) == "%PDF guia", "the fetched pdf");
            ShownItem(phone, viewer, $"file://{phone.Storage}/pdfjs/web/viewer.html?file=../temp.pdf");
            Directory.Delete(data, true);
        }

        [Fact]
        public void Viewer_bridge_opens_the_shown_pdf_in_a_pdf_app()
        {
            using var phone = new Phone();
            var viewer = OpenLesson(phone);
            var control = ShownItem(phone, viewer, $"file://{phone.Storage}/pdfjs/web/viewer.html?file=../temp.pdf");
            Assert.Contains(control.EvaluatedScripts, s => s.Contains("function invokeCSharpAction(data){jsBridge.invokeAction(data);}"));

            // The page's script calls jsBridge.invokeAction, as Android routes it.
            var bridge = control.JavascriptInterfaces["jsBridge"];
            // Picks the one public method whose Export attribute names invokeAction and calls it
            // with 'print'.
            bridge.GetType().GetMethods().Single(m => m.GetCustomAttribute<ExportAttribute>()?.Name == "invokeAction").Invoke(bridge, new object[] { "print" });

            var intent = Android.App.Application.Context.StartedIntents.Last();
            Assert.Equal((Intent.ActionView, "application/pdf"), (intent.Action, intent.Type));
            // The intent opens the PDF shown in the viewer, pdfjs/temp.pdf, in another app.
            Assert.Equal($"file://{phone.Storage}/pdfjs/temp.pdf", intent.Data.ToString());
            Assert.Equal(ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset, intent.Flags);
        }
    }
}
