/*
 * Page that shows either a web page in webView or a PDF in pdfView, chosen by PreviewType, by
 * giving that grid row Star height while the other stays Auto. Navigating to a URL ending in "pdf"
 * cancels and pushes a new ContentPdf page, except http URLs on iOS, which load in place.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Acr.UserDialogs;

namespace TorneLio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PreviewLesson : ContentPage
    {

        public enum PreviewType { Content = 0, ContentPdf = 1, Summary = 2, Key = 3, Overview = 4, Guide = 5, Link = 6 };

        public PreviewLesson()
        {
            InitializeComponent();
        }

        public PreviewLesson(string url, PreviewType previewType)
        {
            InitializeComponent();
            // unzipTools is async void, so construction goes on before extraction ends and its
            // exceptions are not observed here.
            unzipTools();
            webView.Navigating += WebView_Navigating;
            webView.Navigated += WebView_Navigated;
            DependencyService.Get<Downloader>().getCookie();
            
            previewRow.Height = GridLength.Auto;
            pdfRow.Height = GridLength.Auto;

            if (previewType == PreviewType.Content)
            {
                // For "...?id=3" the title becomes " - Lección 3"; a URL with no '=' throws
                // IndexOutOfRangeException.
                titleLabel.Text = " - Lección " + url.Split('=')[1];
                webView.Source = url;
                previewRow.Height = GridLength.Star;
            }

            else if (previewType == PreviewType.Link)
            {
                webView.Source = url;
                previewRow.Height = GridLength.Star;
            }

            else
            {
                // Backslashes become '/' so the last segment is the file name, e.g. "docs\a.pdf"
                // gives the title " a.pdf".
                titleLabel.Text = url.Replace("\\", "/");
                titleLabel.Text = " " + titleLabel.Text.Split('/')[titleLabel.Text.Split('/').Length - 1];
                pdfView.Uri = url;
                pdfRow.Height = GridLength.Star;
            }

            if (App.isAndroid || App.isIOS)
            {
                appNameLabel.Margin = new Thickness(4, 4, 0, 4);
            }

        }

        private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            if (e.Url.EndsWith("pdf"))
            {

                // On iOS a remote PDF is left to webView to load itself.
                if(App.isIOS && e.Url.StartsWith("http"))
                {
                    return;
                }

                e.Cancel = true;
                PreviewLesson nextLesson = new PreviewLesson(e.Url, PreviewType.ContentPdf);

                if (App.isIOS)
                {
                    // On iOS the new page is wrapped in its own NavigationPage before pushing.
                    await Navigation.PushAsync(new NavigationPage(nextLesson));
                }
                else
                {
                    await Navigation.PushAsync(nextLesson);
                }
            }
            else
            {
                // Any non-PDF navigation gives the whole height back to the web row.
                pdfRow.Height = GridLength.Auto;
                previewRow.Height = GridLength.Star;
            }

        }

        private void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Not on iOS, one second after each load, the script sets target _self on
            // a.pdf-document links so they open inside webView, where WebView_Navigating can catch
            // the PDFs.
            if(!App.isIOS)
            webView.EvaluateJavaScriptAsync("setTimeout(()=> {var b=document.querySelectorAll('a.pdf-document'); console.log('a: ' + b.length);b.forEach((a)=> {a.setAttribute('target','_self');console.log(a.getAttribute('target'));});}, 1000);");
        }

        private async void unzipTools()
        {
            string lpath = DependencyService.Get<LocalData>().getLocalPath();
            await Utils.unzipTools(lpath);
        }

    }
}
