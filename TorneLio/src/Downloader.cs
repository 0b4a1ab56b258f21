/*
 * Downloads a lesson and its companion files with WebClient, sending getCookie's value on every
 * request. downloadFile fetches a JSON lesson list. The completion handler then takes the first
 * lesson and queues its items: key, summary and overview for non-students, then the lesson itself.
 * Each queued item gets a HEAD request for its size, then is downloaded and passed to
 * saveFileToDisk, until the emptied queue fires onFileDownloaded. The handlers read
 * _currentDownloadItem to know which item just finished, so items run strictly one after another.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using static TorneLio.DownloadTypes;

namespace TorneLio
{
    public abstract class Downloader
    {
        /// <summary>
        /// The item being downloaded now. Progress and completion handlers read it, and
        /// downloadNextItemInQueue replaces it.
        /// </summary>
        protected DownloadItem _currentDownloadItem;
        /// <summary>
        /// Content-Length from the HEAD request, reported as the progress total.
        /// </summary>
        protected long _downloadFileSize;
        protected string _downloadJson;

        /// <summary>
        /// Pending items after the JSON list is parsed. It is created fresh for each list, so
        /// leftovers from an earlier lesson are dropped.
        /// </summary>
        private Queue<DownloadItem> _downloadQueue;

        public static string _cookie;
        public event EventHandler<downloadEventArgs> onFileDownloaded;
        public event EventHandler<downloadProgressEventArgs> onDownloadProgress;
        public event EventHandler<downloadErrorEventArgs> onDownloadError;

        public abstract string getCookie();
        public abstract void saveFileToDisk(byte[] data);
        public abstract void setCookie(string cookie);
        public abstract void clearCookies();

        /// <summary>
        /// Starts the chain: with downloadType Json, url should return a JSON array of lessons. The
        /// result arrives in webClient_DownloadDataCompleted.
        /// </summary>
        public void downloadFile(string url, DownloadTypes.Types downloadType)
        {
            _currentDownloadItem = new DownloadItem() { url = url, downloadType = downloadType };
            using (WebClient client = new WebClient())
            {
                client.Headers.Add(HttpRequestHeader.Cookie, getCookie());
                client.DownloadDataCompleted += webClient_DownloadDataCompleted;
                client.DownloadDataAsync(new Uri(url));
            }
        }

        private WebClient _webClient;
        public void downloadLesson()
        {
            using (WebClient client = new WebClient())
            {
                _webClient = client;                
                client.Headers.Add(HttpRequestHeader.Cookie, getCookie());
                client.DownloadProgressChanged += webClient_DownloadProgressChanged;
                client.DownloadDataCompleted += webClient_DownloadDataCompleted;

                // A HEAD request learns the file size before the body download, so progress events
                // can report a total.
                WebRequest webRequest = WebRequest.Create(_currentDownloadItem.url);
                webRequest.Method = "HEAD";
                webRequest.Headers.Add(HttpRequestHeader.Cookie, getCookie());

                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    // If the header is missing or not a number, _downloadFileSize keeps its
                    // earlier value.
                    if (long.TryParse(webResponse.Headers.Get("Content-Length"), out long fileSize))
                    {
                        _downloadFileSize = fileSize;
                    }
                }
                client.DownloadDataAsync(new Uri(_currentDownloadItem.url));
            }
        }

        /// <summary>
        /// Relays WebClient progress with the current item's id and name. Percent comes from
        /// WebClient, total from the HEAD request.
        /// </summary>
        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            onDownloadProgress.Invoke(this, new downloadProgressEventArgs(_currentDownloadItem.id, _currentDownloadItem.name, e.BytesReceived, _downloadFileSize, e.ProgressPercentage));
        }

        /// <summary>
        /// Handles completion of every download, both the JSON list and each queued file, telling
        /// them apart by _currentDownloadItem.downloadType.
        /// </summary>
        private void webClient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            string errorMsg = "No se puede descargar la leccion en este momento. Por favor verifique su conexión al Internet.";

            // A transport failure ends the chain, and no further queued items are fetched.
            if (e.Error != null)
            {
                onDownloadError.Invoke(this, new downloadErrorEventArgs(errorMsg));
            }
            else
            {
                try
                {
                    if (_currentDownloadItem.downloadType == DownloadTypes.Types.Json)
                    {
                        string downloadedBuffer = Encoding.UTF8.GetString(e.Result, 0, e.Result.Length);
                        // lessonExists receives the user's email and the raw JSON text. When it
                        // returns true, no file is fetched.
                        bool lessonDownloaded = DependencyService.Get<LocalData>().lessonExists(EduSystemUser.currentUser.email, downloadedBuffer);
                        if (lessonDownloaded)
                        {
                            disposeWebClient(sender);
                            errorMsg = "Esta leccion ya está descargada.";
                            onDownloadError.Invoke(this, new downloadErrorEventArgs(errorMsg));
                            return;
                        }

                        _downloadQueue = new Queue<DownloadItem>();
                        // Only the first array element is used. An empty array throws and is
                        // reported through the catch below.
                        JToken firstLesson = JArray.Parse(downloadedBuffer)[0];
                        _downloadJson = firstLesson.ToString();

                        string id = (string)firstLesson["id"];
						string name = (string)firstLesson["name"];
                        if (!EduSystemUser.currentUser.isStudent)
                        { 
                            //add other downloads to queue if not student
                            string key = (string)firstLesson["key"];
                            string summary = (string)firstLesson["summary"];
                            string overview = (string)firstLesson["overview"];

                            // Fields that are empty or the literal "False" are skipped, so a
                            // lesson may queue only some companion files.
                            if (!string.IsNullOrEmpty(key) && key != "False")
                            {
                                _downloadQueue.Enqueue(new DownloadItem() { id = id, name = name + ": Clave", url = key, downloadType = DownloadTypes.Types.Key });
                            }
                            if (!string.IsNullOrEmpty(summary) && summary != "False")
                            {
                                _downloadQueue.Enqueue(new DownloadItem() { id = id, name = name + ": Ficha descriptiva", url = summary, downloadType = DownloadTypes.Types.Summary });
                            }
                            if (!string.IsNullOrEmpty(overview) && overview != "False")
                            {
                                // The overview id is the last path segment of its URL, e.g.
                                // "a/b/guide" gives "guide". The key and summary items reuse the
                                // lesson id instead.
                                string overviewId = overview.Split('/')[overview.Split('/').Length - 1];
                                _downloadQueue.Enqueue(new DownloadItem() { id = overviewId, name = name + ": Guía temática", url = overview, downloadType = DownloadTypes.Types.Overview });
                            }
                        }
                        //lesson always last item in the queue
                        _downloadQueue.Enqueue(new DownloadItem() { id = id, name = name + ": Lección", url = (string)firstLesson["url"], downloadType = DownloadTypes.Types.Lesson });
                        
						disposeWebClient(sender);
                        downloadNextItemInQueue();

                        return;
                    }
                    
                    // Each file item is saved before the next one starts, so a failure mid-chain
                    // leaves earlier files on disk.
                    saveFileToDisk(e.Result);
                    disposeWebClient(sender);
                    if (_downloadQueue.Count > 0)
                    {
                        downloadNextItemInQueue();
                    }
                    else
                    {
                        // Fires only after the last item, the lesson, is saved.
                        onFileDownloaded.Invoke(this, new downloadEventArgs(true));
                    }
                }
                catch (Exception ex)
                {
                    string errMsg = ex.ToString();
                    // An exception whose text mentions "full" is reported with a storage-full
                    // message. Any other exception uses the connection message.
                    if (errMsg.ToLower().Contains("full"))
                    {
                        errorMsg = "La memoria de su dispositivo esta llena.";
                    }
                    onDownloadError.Invoke(this, new downloadErrorEventArgs(errorMsg));
                }
            }
        }

        /// <summary>
        /// Advances the chain. Callers check the queue first, since Dequeue throws on an empty
        /// queue.
        /// </summary>
        private void downloadNextItemInQueue()
        {
            _currentDownloadItem = _downloadQueue.Dequeue();
            downloadLesson();
        }

        /// <summary>
        /// Cancels the WebClient last used by downloadLesson. Any error, including none having
        /// started yet, is ignored.
        /// </summary>
        public void cancelDownload()
        {
            try
            {
                _webClient.CancelAsync();
            }
            catch
            {
            }
        }

        public void disposeWebClient(object sender)
        {
            try { ((WebClient)sender).Dispose(); } catch { }
        }
    }

    public class downloadEventArgs : EventArgs
    {
        public bool fileSaved;
        public downloadEventArgs(bool fileSaved)
        {
            this.fileSaved = fileSaved;
        }
    }

    /// <summary>
    /// Progress snapshot: bytes received, expected total and WebClient's percentage for the item
    /// with this id and title.
    /// </summary>
    public class downloadProgressEventArgs : EventArgs
    {
        public string id = "";
        public string title = "";
        public long progress;
        public long total;
        public int percent;

        public downloadProgressEventArgs(string idValue, string titleValue, long progressValue, long totalValue, int percentValue)
        {
            id = idValue;
            title = titleValue;
            progress = progressValue;
            total = totalValue;
            percent = percentValue;
        }
    }

    public class downloadErrorEventArgs : EventArgs
    {
        public string error;
        public downloadErrorEventArgs(string errorValue)
        {
            error = errorValue;
        }
    }

    public class DownloadItem
    {
        public string id;
        public string name;
        public string url;
        public DownloadTypes.Types downloadType;
    }
    /// <summary>
    /// Json marks the lesson list. The other values mark files passed to saveFileToDisk.
    /// </summary>
    public class DownloadTypes
    {
        public enum Types
        {
            Json,
            Key,
            Overview,
            Summary,
            Lesson
        }
    }
}
