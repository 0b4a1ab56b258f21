/*
 * Static helpers for files, passwords and a modal prompt. The bundled pdfjs.zip is copied out of
 * the assembly resources and extracted into a pdfjs folder. A lesson archive is extracted into a
 * fresh temp folder, using a password derived from its file name. Saved login passwords are hashed
 * with PBKDF2 and later checked against either the hashed form or the older plain form. A modal
 * page hands the typed password back through a task.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TorneLio
{
    public class Utils
    {
        /// <summary>
        /// Put in front of a file name to form the embedded resource name, e.g.
        /// "TorneLio.Resources.pdfjs.zip".
        /// </summary>
        static string resourcePrefix = "TorneLio.Resources.";

        public static async Task unzipTools(string unzipFolderPath)
        {
            await Task.Run(() =>
            {
                var toolsFolderPath = Path.Combine(unzipFolderPath, "pdfjs");

                // On iOS, an existing pdfjs/web folder is taken as proof of an earlier extraction,
                // and the work is skipped. Otherwise the archive is copied out and extracted on
                // every call.
                if (App.isIOS && Directory.Exists((Path.Combine(toolsFolderPath, "web"))))
                    return;

                if (!Directory.Exists(toolsFolderPath))
                {
                    Directory.CreateDirectory(toolsFolderPath);
                }

                string zipPath;
                // FastZip is given a file path here, so the resource is first written out as
                // pdfjs.zip in unzipFolderPath. That copy is deleted only if extraction succeeds,
                // because a failure jumps to the catch first.
                using (Stream zipStream = typeof(Utils).GetTypeInfo().Assembly.GetManifestResourceStream(resourcePrefix + "pdfjs.zip"))
                    zipPath = saveStreamAsFile(unzipFolderPath, zipStream, "pdfjs.zip");

                try
                {
                    FastZip fastZip = new FastZip();
                    string fileFilter = null;

                    // Will always overwrite if target filenames already exist
                    fastZip.ExtractZip(zipPath, toolsFolderPath, fileFilter);

                    File.Delete(zipPath);
                }
                catch (Exception ex)
                {
                    // Extraction errors are only logged, so the returned task still completes
                    // normally and callers cannot tell that it failed.
                    Console.WriteLine(ex.ToString());
                }
            });
        }


        public static string unzipLesson(string lessonPath)
        {
            string tempfolder = Path.Combine(DependencyService.Get<LocalData>().getLocalPath(), "temp");

            // The temp folder is wiped and recreated on each call, so it only ever holds the most
            // recently unzipped lesson.
            if (Directory.Exists(tempfolder))
            {
                Directory.Delete(tempfolder, true);
            }

            Directory.CreateDirectory(tempfolder);

            // The file name with its extension, not the full path, feeds the password. Moving the
            // file leaves its password unchanged, but renaming it changes it.
            string code = Path.GetFileName(lessonPath);
            string password = generatePassword(code);

            UnZipFiles(lessonPath, tempfolder, password);

            return tempfolder;
        }


        private static string generatePassword(string code)
        {
            // The password is the SHA-256 of a fixed prefix plus the code, written as uppercase
            // hex. BitConverter turns the 32 bytes into "AB-CD-...", and removing the dashes
            // leaves 64 characters.
            string seed = ("LESSON_PASSWORD_SEED_PLACEHOLDER" + code);

            using (SHA256 hash = SHA256.Create())
            {
                return System.BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed))).Replace("-", "");
            }
        }


        // Saved passwords are kept as "pbkdf2:<salt>:<hash>": PBKDF2 over the typed text with a
        // random salt, so the typed text itself is never stored.
        const string passwordHashPrefix = "pbkdf2:";

        public static string hashPassword(string password, string salt = null)
        {
            byte[] saltBytes;
            if (salt != null)
                saltBytes = Convert.FromBase64String(salt);
            else
            {
                // When no salt is given, 16 random bytes are used, which appear as 24 Base64
                // characters in the saved string.
                saltBytes = new byte[16];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(saltBytes);
            }

            // 100000 PBKDF2 rounds yield 20 bytes (28 Base64 characters), giving "pbkdf2:" + the
            // 24-character salt + ":" + the 28-character hash. Base64 never contains ':', which
            // lets checkPassword split the string back apart.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, saltBytes, 100000))
                return passwordHashPrefix + Convert.ToBase64String(saltBytes) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(20));
        }

        // A password saved before they were hashed is still the typed text: it is compared as
        // such until Login saves it hashed.
        public static bool isPasswordHash(string saved)
        {
            return saved != null && saved.StartsWith(passwordHashPrefix);
        }

        public static bool checkPassword(string password, string saved)
        {
            if (!isPasswordHash(saved))
                return password == saved;
            // Field 1 of "pbkdf2:salt:hash" is the salt. Hashing the typed text again with that
            // salt reproduces the whole saved string only when the text matches.
            return hashPassword(password, saved.Split(':')[1]) == saved;
        }


        /// <summary>
        /// UnZips a File
        /// </summary>
        /// <param name="zipPathAndFile">source file path and filename</param>
        /// <param name="outputFolder">Output folder</param>
        /// <param name="password">Password</param>
        /// <param name="deleteZipFile">if true, will delete the zipfile after unzip.</param>
        public static void UnZipFiles(string zipPathAndFile, string outputFolder, string password, bool deleteZipFile = false)
        {
            using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipPathAndFile)))
            {
                if (password != null && password != String.Empty)
                    zipStream.Password = password;

                ZipEntry theEntry;
                while ((theEntry = zipStream.GetNextEntry()) != null)
                {
                    string directoryName = outputFolder;
                    string fileName = Path.GetFileName(theEntry.Name);
                    if (directoryName != "")
                        Directory.CreateDirectory(directoryName);

                    // Folder entries have an empty file name and are skipped. So is any entry
                    // whose name contains ".ini" anywhere, including "a.ini.txt".
                    if (fileName != String.Empty && theEntry.Name.IndexOf(".ini") < 0)
                    {
                        string fullPath = Path.Combine(directoryName, theEntry.Name);
                        // An entry whose combined path resolves outside outputFolder, such as a
                        // name starting with "../", is skipped rather than written.
                        if (!isInsideFolder(directoryName, fullPath))
                            continue;

                        string fullDirPath = Path.GetDirectoryName(fullPath);
                        if (!Directory.Exists(fullDirPath)) Directory.CreateDirectory(fullDirPath);

                        using (FileStream streamWriter = File.Create(fullPath))
                        {
                            int size = 2048;
                            byte[] data = new byte[size];
                            // Copies the current entry in 2048-byte chunks. Read returns 0 at the
                            // end of that entry, not at the end of the whole archive.
                            while (true)
                            {
                                size = zipStream.Read(data, 0, data.Length);
                                if (size > 0)
                                    streamWriter.Write(data, 0, size);
                                else
                                    break;
                            }
                        }
                    }
                }
            }


            if (deleteZipFile)
            {
                File.Delete(zipPathAndFile);
            }
        }


        private static bool isInsideFolder(string folder, string path)
        {
            // An empty folder means the current directory. The trailing separator keeps "/out2/x"
            // from matching the folder "/out", which a plain prefix test on "/out" would accept.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }


        public static string saveStreamAsFile(string filePath, Stream inputStream, string fileName)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(filePath);

            if (!directoryInfo.Exists)
                directoryInfo.Create();

            string path = Path.Combine(filePath, fileName);


            // FileMode.Create overwrites any file already at that path, and the input is copied
            // from its current position.
            using (FileStream outputFileStream = new FileStream(path, FileMode.Create))
            {
                inputStream.CopyTo(outputFileStream);
            }

            return path;
        }


        /// <summary>
        /// checks if this device has a connection to the Internet or not.
        /// </summary>
        /// <returns></returns>
        public static bool hasInternet()
        {
            bool hasInternet = false;

            try
            {
                // Any exception from opening the fixed address, such as a timeout or DNS failure,
                // counts as no connection. A successful open alone counts as online, and nothing
                // is read.
                using (var client = new WebClient())
                {
                    using (client.OpenRead("http://connectivity-check.example"))
                    {
                        hasInternet = true;
                    }
                }
            }
            catch
            {
                hasInternet = false;
            }

            return hasInternet;
        }


        public static Task<string> showPasswordInputBox(INavigation navigation)
        {
            // The returned task completes only when Ok (with the Entry text) or Cancel (with null)
            // is tapped, and only after the modal page has been popped.
            var tcs = new TaskCompletionSource<string>();

            var lblTitle = new Label { Text = "Login", HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };
            var lbl = new Label { Text = "Provea su contraseña" };
            var txtInput = new Entry { Text = "", IsPassword = true };
            

            var btnOk = new Button
            {
                Text = "Ok",
                WidthRequest = 100,
                BackgroundColor = Color.FromRgb(0.8, 0.8, 0.8)
            };

            // Only the first tap on Ok or Cancel answers: a second one, made before the page has
            // closed, would pop again and complete the task twice.
            var answered = false;

            btnOk.Clicked += async (s, e) =>
            {
                if (answered) return;
                answered = true;
                var result = txtInput.Text;
                await navigation.PopModalAsync();
                tcs.SetResult(result);
            };

            var btnCancel = new Button
            {
                Text = "Cancelar",
                WidthRequest = 100,
                BackgroundColor = Color.FromRgb(0.8, 0.8, 0.8)
            };

            btnCancel.Clicked += async (s, e) =>
            {
                if (answered) return;
                answered = true;
                await navigation.PopModalAsync();
                tcs.SetResult(null);
            };

            var loginButtonLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { btnOk, btnCancel } };

            var layout = new StackLayout {Padding = new Thickness(0,40,0,0), VerticalOptions= LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand, Orientation = StackOrientation.Vertical, Children = { lblTitle, lbl, txtInput, loginButtonLayout } };

            var page = new ContentPage
            {
                Content = layout,
                BackgroundColor = Color.Transparent
            };

            // The push is not awaited, so focus is requested and the task is returned while the
            // page may still be appearing.
            navigation.PushModalAsync(page);

            // Give Entry focus
            txtInput.Focus();

            return tcs.Task;
        }
    }
}
