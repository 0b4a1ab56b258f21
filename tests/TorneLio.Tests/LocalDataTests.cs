/*
 * Checks the local store behind profiles, downloads and expiry, plus two Utils helpers, against a
 * fresh Phone's storage. Each test seeds data through phone.LocalData and reads it back through
 * the same object or the file system. This covers both the returned values and what stays saved.
 * WriteLesson builds encrypted lesson archives the way the app expects to find them, and
 * LessonViewerTests reuses it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace TorneLio.Tests
{
    public class LocalDataTests
    {
        const string Ana = "{\"email\":\"ana@x.example\",\"passport\":\"P-1\",\"password\":\"pw\",\"fullName\":\"Ana\",\"properties\":{\"role\":\"teacher\",\"grade\":\"5\"}}";
        const string Bea = "{\"email\":\"bea@x.example\",\"passport\":\"P-2\",\"password\":\"pw2\",\"fullName\":\"Bea\",\"properties\":{\"role\":\"student\",\"grade\":\"3\"}}";

        [Fact]
        public void Profiles_are_added_replaced_updated_and_deleted()
        {
            using var phone = new Phone();
            var data = phone.LocalData;

            // addProfile takes either a JSON array or a single object and returns the user it
            // saved.
            Assert.Equal("Ana", data.addProfile("[" + Ana + "]").fullName);
            data.addProfile(Bea);
            // Re-adding an email replaces the saved entry and moves it to the end, so the order
            // becomes bea, ana.
            data.addProfile(Ana.Replace("\"Ana\"", "\"Ana María\""));
            Assert.Equal(new[] { "bea@x.example", "ana@x.example" }, data.getProfiles().ConvertAll(u => u.email));
            Assert.Equal("Ana María", data.getProfile("ana@x.example").fullName);

            // The update JSON has no password, so the saved one is kept while passport and grade
            // change.
            var updated = data.updateProfile("[{\"email\":\"ana@x.example\",\"passport\":\"P-9\",\"fullName\":\"Ana Ruiz\",\"firstName\":\"Ana\",\"lastName\":\"Ruiz\",\"properties\":{\"grade\":\"6\"}}]");
            Assert.Equal("P-9", updated.passport);
            Assert.Equal("pw", updated.password);
            Assert.Equal("6", (string)JArray.Parse(data.getProfilesJson())[1]["properties"]["grade"]);

            Directory.CreateDirectory(phone.UserFolder("bea@x.example"));
            // Without the second argument, the result leaves bea out but the saved list still has
            // two profiles.
            var without = data.deleteProfile("bea@x.example");
            Assert.DoesNotContain("bea@x.example", without);
            Assert.Equal(2, data.getProfiles().Count);

            // Passing true saves the removal and deletes bea's folder.
            data.deleteProfile("bea@x.example", true);
            Assert.Equal(new[] { "ana@x.example" }, data.getProfiles().ConvertAll(u => u.email));
            Assert.False(Directory.Exists(phone.UserFolder("bea@x.example")));
        }

        [Fact]
        public void Downloads_are_recorded_found_and_deleted()
        {
            using var phone = new Phone();
            var data = phone.LocalData;
            Assert.Equal("[]", data.getDownloads("ana@x.example"));

            // Double quotes inside a name are stored as single quotes, as read back below.
            data.addDownload("ana@x.example", "{\"id\":\"L7\",\"name\":\"Las \\\"plantas\\\"\"}");
            data.addDownload("ana@x.example", "{\"id\":\"L8\",\"name\":\"Agua\"}");
            // lessonExists is given a JSON array holding the id to look for.
            Assert.True(data.lessonExists("ana@x.example", "[{\"id\":\"L8\"}]"));
            Assert.False(data.lessonExists("ana@x.example", "[{\"id\":\"L9\"}]"));
            Assert.Equal("Las 'plantas'", (string)JArray.Parse(data.getDownloads("ana@x.example"))[0]["name"]);

            var lessonFile = Path.Combine(phone.UserFolder("ana@x.example"), "downloads", "L7");
            Directory.CreateDirectory(Path.GetDirectoryName(lessonFile));
            File.WriteAllText(lessonFile, "zip");
            data.deleteDownload("ana@x.example", "L9");
            Assert.Equal(2, JArray.Parse(data.getDownloads("ana@x.example")).Count);

            // Deleting a record also removes the lesson's file under downloads.
            data.deleteDownload("ana@x.example", "L7");
            Assert.Equal("L8", (string)Assert.Single(JArray.Parse(data.getDownloads("ana@x.example")))["id"]);
            Assert.False(File.Exists(lessonFile));
        }

        [Fact]
        public void Expiration_erases_every_profile_only_once_the_date_has_passed()
        {
            using var phone = new Phone();
            var data = phone.LocalData;
            data.addProfile(Ana);
            data.addProfile(Bea);
            Directory.CreateDirectory(phone.UserFolder("ana@x.example"));

            // A date still ahead returns false and keeps everything. A date already passed returns
            // true and erases every profile and its folder.
            Assert.False(data.checkExpiration(DateTime.Now.AddDays(1)));
            Assert.Equal(2, data.getProfiles().Count);

            Assert.True(data.checkExpiration(DateTime.Now.AddDays(-1)));
            Assert.Empty(data.getProfiles());
            Assert.False(Directory.Exists(phone.UserFolder("ana@x.example")));
        }

        [Fact]
        public void Lesson_archive_opens_with_the_password_of_its_file_name_and_stays_inside_temp()
        {
            using var phone = new Phone();
            var archive = Path.Combine(phone.Storage, "L7");
            // The ../escape.txt entry would land in Storage itself if its path were followed; the
            // test checks that it doesn't.
            WriteLesson(archive, ("manifest.json", "{}"), ("content/a/index.html", "<p>a</p>"), ("../escape.txt", "x"));

            var temp = Utils.unzipLesson(archive);

            // unzipLesson opens the archive with the password derived from its file name and
            // returns Storage/temp.
            Assert.Equal(Path.Combine(phone.Storage, "temp"), temp);
            Assert.Equal("<p>a</p>", File.ReadAllText(Path.Combine(temp, "content/a/index.html")));
            Assert.True(File.Exists(Path.Combine(temp, "manifest.json")));
            Assert.False(File.Exists(Path.Combine(phone.Storage, "escape.txt")));
        }

        [Fact]
        public void Password_box_answers_only_its_first_tap()
        {
            using var phone = new Phone();
            var answer = Utils.showPasswordInputBox(phone.Navigation);
            var box = (ContentPage)Assert.Single(phone.Navigation.ModalStack);
            // The box's fourth child holds the buttons, Ok first and Cancel second.
            var buttons = ((StackLayout)((StackLayout)box.Content).Children[3]).Children;

            // Ok, then Cancel before the box has closed.
            Phone.Tap(buttons[0]);
            Phone.Tap(buttons[1]);
            // Ok with nothing typed answers with an empty string. The later Cancel changes neither
            // the answer nor the page stack.
            Assert.Equal("", answer.Result);
            Assert.Empty(phone.Navigation.ModalStack);
            Assert.IsType<Login>(phone.Page);
        }

        // A lesson archive as the portal makes it: ZipCrypto, password from the file's name.
        public static void WriteLesson(string path, params (string Name, string Text)[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The password is the uppercase hex SHA-256 of a fixed seed followed by the file name,
            // 64 characters long. Each archive's password therefore follows its name, and the
            // archive has to keep that name to open.
            using var sha = SHA256.Create();
            var seed = Encoding.UTF8.GetBytes("LESSON_PASSWORD_SEED_PLACEHOLDER" + Path.GetFileName(path));
            using var zip = new ZipOutputStream(File.Create(path)) { Password = Convert.ToHexString(sha.ComputeHash(seed)) };
            foreach (var (name, text) in entries)
            {
                zip.PutNextEntry(new ZipEntry(name));
                var bytes = Encoding.UTF8.GetBytes(text);
                zip.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
