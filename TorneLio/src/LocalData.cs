/*
 * Keeps user profiles and each user's downloaded lessons as JSON text files under the path
 * returned by the subclass's getLocalPath. Profile reads go through getProfilesJson, which creates
 * the folder and an empty "[]" file on first use, and are then parsed with JArray. Profile writes
 * replace the whole file, either through saveProfilesJson or, in addProfile, by splicing text.
 * Downloads follow the same pattern per user folder, with getDownloads creating the folder and
 * file on first use. checkExpiration ties it together by removing every profile and its downloads
 * once a given date has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using System.IO;

namespace TorneLio
{
    /// <summary>
    /// Stores profiles in &lt;local path&gt;/FenvoRia/profiles.js as one JSON array, and each user's
    /// downloads in &lt;local path&gt;/FenvoRia/&lt;email&gt;/downloads.js.
    /// </summary>
    public abstract class LocalData
    {
        /// <summary>
        /// Root folder for all stored data; every path below is built on it.
        /// </summary>
        public abstract string getLocalPath();
        /// <summary>
        /// Scans the profiles for the first email equal to the argument. If none matches, the new
        /// EduSystemUser is returned with none of its fields set by this method. domain is always
        /// set to the same constant on a match.
        /// </summary>
        public EduSystemUser getProfile(string email)
        {
            var user = new EduSystemUser();
            var json = getProfilesJson();
            var profiles = JArray.Parse(json);
            foreach (var profile in profiles)
            {
                if ((string)profile["email"] == email)
                {
                    user.email = (string)profile["email"];
                    user.passport = (string)profile["passport"];
                    user.password = (string)profile["password"];
                    user.fullName = (string)profile["fullName"];
                    user.role = (string)profile["properties"]["role"];
                    user.domain = "pribenex";
                    break;
                }

            }
            return user;
        }

        /// <summary>
        /// Builds one EduSystemUser per stored entry in file order, including duplicates, with the
        /// same field mapping as getProfile.
        /// </summary>
        public List<EduSystemUser> getProfiles()
        {
            var users = new List<EduSystemUser>();

            var json = getProfilesJson();
            var profiles = JArray.Parse(json);

            foreach (var profile in profiles)
            {
                var user = new EduSystemUser();
                user.email = (string)profile["email"];
                user.passport = (string)profile["passport"];
                user.password = (string)profile["password"];
                user.fullName = (string)profile["fullName"];
                user.role = (string)profile["properties"]["role"];
                user.domain = "pribenex";
                users.Add(user);
            }

            return users;
        }

        /// <summary>
        /// jsonString must be an array, and only its first element is used. Only the name fields,
        /// passport and properties.grade are copied onto the first stored entry with the same
        /// email; password and role are left as stored. The file is rewritten even when no email
        /// matched, and the result is re-read from disk.
        /// </summary>
        public EduSystemUser updateProfile(string jsonString)
        {
            var json = getProfilesJson();
            var profiles = JArray.Parse(json);

            var updatedProfiles = JArray.Parse(jsonString);
            
            var updatedProfile = updatedProfiles[0];
            
            string email = "";

            foreach (var profile in profiles)
            {
                
                email = (string)profile["email"];
                if (email != (string)updatedProfile["email"]) continue;
                profile["passport"] = (string)updatedProfile["passport"];
                profile["firstName"] = (string)updatedProfile["firstName"];
                profile["fullName"] = (string)updatedProfile["fullName"];
                profile["lastName"] = (string)updatedProfile["lastName"];
                profile["maidenName"] = (string)updatedProfile["maidenName"];
                profile["middleName"] = (string)updatedProfile["middleName"];
                profile["properties"]["grade"] = (string)updatedProfile["properties"]["grade"];
                break;
            }

            saveProfilesJson(profiles.ToString());

            return getProfile((string)updatedProfile["email"]);
        }

        /// <summary>
        /// Side effect on first call: creates the app folder and writes "[]", so every later parse
        /// starts from a valid empty array.
        /// </summary>
        public string getProfilesJson()
        {
            string profiles = "[]";

            var appFolder = Path.Combine(getLocalPath(), Constants.APP_FOLDER);
            if (!Directory.Exists(appFolder))
            {
                Directory.CreateDirectory(appFolder);
            }
            var profilesFile = Path.Combine(appFolder, Constants.PROFILES_FILENAME);
            if (!File.Exists(profilesFile))
            {
                File.WriteAllText(profilesFile, profiles, Encoding.UTF8);
            }
            profiles = File.ReadAllText(profilesFile, Encoding.UTF8);

            return profiles;
        }

        /// <summary>
        /// Stores a single profile. An input such as "[{...}]" has its first and last characters
        /// cut, giving "{...}", so an array holding more than one object is not split.
        /// </summary>
        public EduSystemUser addProfile(string jsonString)
        {
            if (jsonString.StartsWith("[")) jsonString = jsonString.Substring(1, jsonString.Length - 2);

            var profile = JToken.Parse(jsonString);
            var email = (string)profile["email"];

            var profilesFile = Path.Combine(Path.Combine(getLocalPath(), Constants.APP_FOLDER), Constants.PROFILES_FILENAME);
            if (!File.Exists(profilesFile))
            {
                File.WriteAllText(profilesFile, "[]", Encoding.UTF8);
            }

            var json = File.ReadAllText(profilesFile, Encoding.UTF8);
            // This is a plain text search, so the email appearing anywhere in the file counts, not
            // only in an "email" field.
            if (json.Contains(email))
            {
                // With eraseDownloads false the shortened list is only returned, and the write
                // below is what saves it.
                json = deleteProfile(email, false);
            }

            // Text splice: "[]" loses its "]" and stays "[" (length 1, no comma), giving
            // "[{...}]"; "[{a}]" becomes "[{a}" and then "[{a}, {...}]".
            json = json.Substring(0, json.Length - 1);
            if (json.Length > 1) json += ", ";
            json = json + jsonString + "]";

            File.WriteAllText(profilesFile, json, Encoding.UTF8);

            return this.getProfile(email);
        }

        /// <summary>
        /// Copies only the password from user onto the first entry with the same email. The file is
        /// saved whether or not a match was found.
        /// </summary>
        internal void updateProfilePassword(EduSystemUser user)
        {
            var json = getProfilesJson();
            var profiles = JArray.Parse(json);

            foreach(JToken profile in profiles) {
                if((string)profile["email"] == user.email)
                {
                    profile["password"] = user.password;
                    break;
                }
            }

            this.saveProfilesJson(profiles.ToString());
        }

        public string deleteProfile(string email, bool eraseDownloads = false)
        {
            var json = getProfilesJson();
            var users = JArray.Parse(json);
            var newUsers = JArray.Parse("[]");

            foreach (var user in users)
            {
                // Keeps every entry whose email differs, so duplicates of the email are all
                // dropped.
                if ((string)user["email"] != email) newUsers.Add(user);
            }

            if(eraseDownloads)
            {
                try
                {
                    var userFolder = Path.Combine(new string[] { this.getLocalPath(), Constants.APP_FOLDER, email });
                    if(Directory.Exists(userFolder)) {
                        Directory.Delete(userFolder, true);
                    }
                } catch(Exception ex) { }
                // The shortened list is written only on this branch, even when the folder could
                // not be removed; with eraseDownloads false the caller receives the text and must
                // save it itself.
                this.saveProfilesJson(newUsers.ToString());
            }

            return newUsers.ToString();
        }

        /// <summary>
        /// Overwrites the whole profiles file with json, so callers must pass the complete array,
        /// never a single entry.
        /// </summary>
        void saveProfilesJson(string json)
        {

            var profilesFile = Path.Combine(Path.Combine(getLocalPath(), Constants.APP_FOLDER), Constants.PROFILES_FILENAME);
            if (!File.Exists(profilesFile))
            {
                File.WriteAllText(profilesFile, "[]", Encoding.UTF8);
            }

            File.WriteAllText(profilesFile, json, Encoding.UTF8);

        }

        /// <summary>
        /// username is used directly as a folder name. Escaped quotes are turned into single quotes
        /// on the way out, so "say \"hi\"" reads back as "say 'hi'".
        /// </summary>
        public string getDownloads(string username)
        {
            string downloads = "[]";

            var userFolder = Path.Combine(new string[] { this.getLocalPath(), Constants.APP_FOLDER, username });
            if (!Directory.Exists(userFolder))
            {
                Directory.CreateDirectory(userFolder);
            }
            var downloadsFile = Path.Combine(userFolder, Constants.DOWNLOADS_FILENAME);
            if (!File.Exists(downloadsFile))
            {
                File.WriteAllText(downloadsFile, downloads, Encoding.UTF8);
            }
            downloads = File.ReadAllText(downloadsFile, Encoding.UTF8);

            return downloads.Replace("\\\"", "'");
        }

        /// <summary>
        /// lessonJson must be an array; only its first element's id is compared, as a string,
        /// against each stored download's id.
        /// </summary>
        public bool lessonExists(string username, string lessonJson)
        {
            bool lessonExists = false;

            var downloads = getDownloads(username);
            var lessons = JArray.Parse(lessonJson);
            var lesson = lessons[0];
            var id = (string)lesson["id"];

            var downloadsArray = JArray.Parse(downloads);

            foreach (var download in downloadsArray)
            {
                if ((string)download["id"] == id)
                {
                    lessonExists = true;
                    break;
                }
            }
            return lessonExists;
        }

        /// <summary>
        /// Applies the same quote replacement as getDownloads so stored and returned text agree.
        /// The getDownloads call also ensures the folder and file exist before the write below.
        /// </summary>
        public void addDownload(string username, string jsonString)
        {
            jsonString = jsonString.Replace("\\\"", "'");

            var download_file = Path.Combine(Path.Combine(new string[] { this.getLocalPath(), Constants.APP_FOLDER, username }), Constants.DOWNLOADS_FILENAME);

            string downloads = this.getDownloads(username);

            // Same splice as addProfile: jsonString is appended as the last element with no
            // duplicate check; lessonExists is the separate check for that.
            downloads = downloads.Substring(0, downloads.Length - 1);
            if (downloads.Length > 1) downloads += ", ";
            downloads = downloads + jsonString + "]";

            File.WriteAllText(download_file, downloads, Encoding.UTF8);

        }

        /// <summary>
        /// Reads the downloads file directly, so it must already exist, for example from an earlier
        /// getDownloads call.
        /// </summary>
        public void deleteDownload(string username, string downloadId)
        {
            var download_file = Path.Combine(Path.Combine(new string[] { this.getLocalPath(), Constants.APP_FOLDER, username }), Constants.DOWNLOADS_FILENAME);

            var downloadsjson = File.ReadAllText(download_file, Encoding.UTF8);
            var downloadsArray = JArray.Parse(downloadsjson);


            var index = -1;
            for(int i = 0; i < downloadsArray.Count; i++)
            {
                if(downloadsArray[i]["id"].ToString() == downloadId)
                {
                    index = i;
                    break;
                }
            }
            // No matching id means the file and lesson files are left untouched. Otherwise only
            // the first match is removed.
            if (index < 0) return;
            
            downloadsArray.RemoveAt(index);

            File.WriteAllText(download_file, downloadsArray.ToString(), Encoding.UTF8); 

            // Lesson content is expected at <user folder>/downloads/<id>. Failure to delete it is
            // ignored after the list has already been saved.
            var lessonFile = Path.Combine(new string[] { this.getLocalPath(), Constants.APP_FOLDER, username, "downloads", downloadId ?? "" });
            try {
                File.Delete(lessonFile);
            } catch {}
        }
        
        /// <summary>
        /// Compares against local time. Once expired, every profile is deleted with its downloads
        /// folder; each deleteProfile call re-reads and rewrites the profiles file, so the list
        /// empties one entry at a time.
        /// </summary>
        public bool checkExpiration(DateTime expirationDate)
        {
            bool expired = false;
            if(DateTime.Now >= expirationDate) {
                expired = true;
                foreach(EduSystemUser user in getProfiles()) {
                    deleteProfile(user.email, true);
                }
            }
            return expired;
        }

    }
}
