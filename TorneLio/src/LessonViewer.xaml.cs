/*
 * Unpacks a downloaded lesson archive, reads its manifest and metadata JSON into a list of items,
 * builds a column of icon buttons with short labels, and shows the chosen item in a custom web
 * view. The constructor that takes an id calls init. init wires the navigation handlers and calls
 * unzipLesson, which fills _lessonName, _lessonItems, _tempFolder and the menu. It then sets the
 * title and platform chrome, awaits tool extraction, and shows the first item. Each button stores
 * its list index in ClassId so clicks map back to _lessonItems, and showItem records
 * _currentItemType for the disappearing handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Newtonsoft.Json.Linq;

namespace TorneLio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LessonViewer : ContentPage
    {
        /// <summary>
        /// Lesson id, used to locate the downloaded archive and stripped from item paths when
        /// building local URLs.
        /// </summary>
        string _lessonId;
        string _lessonName;
        /// <summary>
        /// Filled in manifest order; a menu button's ClassId is its index here, so the list and the
        /// buttons must stay in step.
        /// </summary>
        List<LessonItem> _lessonItems;
        /// <summary>
        /// Type of the item on screen, read when the page disappears to decide whether to blank the
        /// web view.
        /// </summary>
        string _currentItemType = "";
        string _tempFolder;
        /// <summary>
        /// Highlighted menu button; it starts as the first item's button, so the first click can
        /// reset its colour.
        /// </summary>
        ImageButton _selectedItemButton;

        // constructor
        public LessonViewer()
        {
            InitializeComponent();
        }
        public LessonViewer(string id)
        {
            InitializeComponent();
            // init runs synchronously up to its first await, so the lesson, title and menu exist
            // when the constructor returns, while tool extraction and the first item finish
            // afterwards.
            init(id);
        }

        // Init page, load lesson and tools
        public async void init(string id)
        {
            _lessonId = id;

            customWebView.Navigating += WebView_Navigating;
            customWebView.Navigated += WebView_Navigated;

            // load lesson json from downloads folder
            unzipLesson(id);

            // _lessonName is set inside unzipLesson, so this must come after it.
            titleLabel.Text = "- Lección " + _lessonName;

            // Barra de Titulo para android
            if (App.isAndroid)
            {
                appNameLabel.Margin = new Thickness(4, 4, 0, 4);
            }
            if (App.isIOS)
            {
                this.Title = "Lección " + _lessonName;
                appNameLabel.Margin = new Thickness(4, 4, 0, 4);
            }

            backButton.IsVisible = App.isIOS;
            printPdfButton.IsVisible = App.isIOS;

            // unzip tools
            await Utils.unzipTools(DependencyService.Get<LocalData>().getLocalPath());

            // Assumes the manifest lists at least one item; an empty Items array throws here.
            showItem(_lessonItems[0]);
            UserDialogs.Instance.HideLoading();
        }

        void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // Only ms-appx-web links ending in .pdf are cancelled; every other URL navigates
            // normally.
            if (e.Url.StartsWith("ms-appx-web") && e.Url.EndsWith(".pdf"))
            {
                e.Cancel = true;
                return;
            }
        }

        void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
        }

        // Unzip lesson's downloaded file and read the manifest.json file
        void unzipLesson(string lessonId)
        {
            EduSystemUser currentUser = EduSystemUser.currentUser;
            string lessonPath = Path.Combine(DependencyService.Get<LocalData>().getLocalPath(), currentUser.userFolder, "downloads", lessonId);
            
            // The returned folder is where both manifest.json and metadata.json are read from.
            _tempFolder = Utils.unzipLesson(lessonPath);

            // read json file
            string manifestPath = Path.Combine(_tempFolder, "manifest.json");
            string manifestJson = File.ReadAllText(manifestPath, System.Text.Encoding.UTF8);
            JObject manifest = JObject.Parse(manifestJson);
            // Each entry supplies DisplayName, FileName and ContentType, plus Url for web pages.
            JArray itemsArray = manifest["Items"] as JArray;

            // Read metadata.json file
            string metadataPath = Path.Combine(_tempFolder, "metadata.json");
            string metadataJson = File.ReadAllText(metadataPath, System.Text.Encoding.UTF8);
            JObject metadata = JObject.Parse(metadataJson);
            JToken lessonToken = metadata["Lesson"];

            // Lesson name is the first Title of the first Header entry in the metadata's Lesson
            // object.
            _lessonName = (string)lessonToken["Header"][0]["Title"][0];
            // MetadataSdo -> Header, Content -> 0: Section: (Item): item Id, Title, class id
            // Metadata: Idioma:es-ES; Nivel: ; Area: ; Tema: ; Objetivo: (string)
            JArray sectionArray = lessonToken["Content"][0]["Item"] as JArray;

            // read lesson items            
            _lessonItems = new List<LessonItem>();
            for (int i = 0; i < itemsArray.Count; i++)
            {
                JToken item = itemsArray[i];
                string itemtitle = (string)item["DisplayName"]; // this is the file's item title
                string itemPath = (string)item["FileName"];// this is the file's name
                string itemType = (string)item["ContentType"]; // Exercise/Bdoreference/Introduction/SiteFile/File
                // For WebPage entries the URL serves as both the menu name and the path showItem
                // loads.
                if (itemType == "WebPage")
                {
                    itemtitle = (string)item["Url"];
                    itemPath = itemtitle; // is the file url for website
                }

                _lessonItems.Add(new LessonItem()
                {
                    name = itemtitle,
                    path = itemPath,
                    type = itemType
                });
            }

            // Create lesson items menu
            for (int i = 0; i < _lessonItems.Count; i++)
            {
                string icon = "lesson_content_document.png";
                // Type picks the icon first, case-insensitively: "File" or "Unknown" get the PDF
                // icon, "WebSite" the website icon, anything else such as "Exercise" the generic
                // document icon. A path starting with http, www or m. then switches to the website
                // icon whatever the type.
                switch (_lessonItems[i].type.ToLower())
                {
                    case "file":
                    case "unknown":
                        icon = "pdf_document.png"; break;
                    case "website":
                        icon = "website_document.png"; break;
                    default:
                        break;
                }
                if (_lessonItems[i].path.StartsWith("http") || _lessonItems[i].path.StartsWith("www") || _lessonItems[i].path.StartsWith("m."))
                {
                    // is url
                    icon = "website_document.png";
                }

                // ClassId holds the item index as text, which itemButton_Clicked parses back.
                ImageButton imgButton = new ImageButton()
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    Source = icon,
                    BackgroundColor = Color.Transparent,
                    ClassId = i.ToString(),
                    Padding = new Thickness(10, 5)
                };
                imgButton.Clicked += itemButton_Clicked;

                Label itemName = new Label
                {
                    Text = _lessonItems[i].name.Substring(0, Math.Min(_lessonItems[i].name.Length, 20)),
                    FontSize = 12,
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center
                };

                // Each item adds a button then a label, so item i's button is child 2*i and child
                // 0 is the first item's button.
                itemsStackLayout.Children.Add(imgButton);
                itemsStackLayout.Children.Add(itemName);
            }
            if (itemsStackLayout.Children.Count > 0)
            {
                // Highlights the first button to match the first item shown by init.
                _selectedItemButton = (ImageButton)itemsStackLayout.Children[0];
                _selectedItemButton.BackgroundColor = Color.Blue;
            }
        }

        private void itemButton_Clicked(object sender, EventArgs e)
        {
            // ClassId was set from the loop index when the button was built.
            int idx = int.Parse(((ImageButton)sender).ClassId);

            if (_selectedItemButton != null)
            {
                _selectedItemButton.BackgroundColor = Color.Transparent;
            }
            _selectedItemButton = (ImageButton)sender;
            _selectedItemButton.BackgroundColor = Color.Blue;

            showItem(_lessonItems[idx]);
        }
        string cleanItemName(string name)
        {
            if (name.StartsWith("C"))
            {
                name = name.Substring(name.IndexOf('_') + 1);
            }
            name = name.Replace(".pdf", "").Replace(".html", "");
            return name;
        }
        string cleanFilePath(string path)
        {
            if (path.StartsWith("http") || path.StartsWith("www") || path.StartsWith("m."))
            {
                // is url
                return path;
            }
            // clear item path
            if (path.Contains("\\"))
            {
                path = path.Split('\\')[path.Split('\\').Length - 1];
            }
            if (path.Contains("/"))
            {
                path = path.Split('/')[path.Split('/').Length - 1];
            }
            if (path.StartsWith("C"))
            {
                path = path.Substring(path.IndexOf('_') + 1);
            }
            path = path.Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u").Replace("ñ", "n");
            path = path.Replace("Á", "A").Replace("É", "E").Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U").Replace("Ñ", "N");
            path = path.Replace("_", "-").Replace(" ", "-"); // clean file name with "-"
            return path;
        }

        // Show the selected lesson item in the webview
        void showItem(LessonItem item)
        {
            _currentItemType = item.type;
            printPdfButton.IsVisible = false;

            // Site packages open their index.html under temp/content/<lowercased name without
            // .html>/.
            if (item.type == "SiteFile")
            {
                // check if index.html exist for webview
                string itemName = item.path.Replace(".html", "").ToLower();
                string indexFile = DependencyService.Get<IBaseUrl>().GetLocalUrl() + "temp/content/" + itemName + "/index.html";
                if (App.isIOS)
                {
                    // On iOS the base URL and "temp" join without a slash, so the separator is put
                    // back.
                    indexFile = indexFile.Replace("Documentstemp", "Documents/temp");
                }
                if (App.isAndroid || App.isIOS)
                {
                    if (!indexFile.StartsWith("file"))
                    {
                        indexFile = "file://" + indexFile;
                    }
                }
                // Existence is checked on the plain path; if missing, the "/<lessonId>" segment is
                // dropped and that URL is used without a second check.
                if (!File.Exists(indexFile.Replace("file://", "")))
                {
                    indexFile = indexFile.Replace("/" + _lessonId, "");
                }
                customWebView.Uri = indexFile;
                return;
            }
            if (item.type == "WebPage")
            {
                customWebView.Uri = item.path;
                return;
            }

            // Example: path "L12_intro.pdf" with id "L12" becomes "_intro.pdf", then the text
            // after the last underscore, "intro.pdf".
            string itemPath = item.path.Replace(_lessonId, "");
            if (itemPath.Contains("_"))
            {
                itemPath = itemPath.Substring(itemPath.LastIndexOf('_') + 1);
            }
            // Print is offered only for PDFs on iOS; showItem hid it first, so other items leave
            // it hidden.
            printPdfButton.IsVisible = itemPath.ToLower().EndsWith(".pdf") && App.isIOS;
            // Files are served from temp/content under the platform's local base URL.
            customWebView.Uri = DependencyService.Get<IBaseUrl>().GetLocalUrl() + "/temp/content/" + itemPath;
        }

        void ContentPage_Disappearing(object sender, EventArgs e)
        {
            base.OnDisappearing();
            if(_currentItemType == "SiteFile")
            {
                // Only site packages are blanked when the page goes away; other item types keep
                // their URL.
                customWebView.Uri = string.Empty;
            }
        }

        async void backButton_Clicked(object sender, EventArgs e)
        {
            // The page is expected to be on the modal stack of the main page.
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }
        void printPdfButton_Clicked(object sender, EventArgs e)
        {
            // Printing is handed to the custom web view for the document currently loaded.
            customWebView.printPdf();
        }
    }
}
