/*
 * Account fields for one user, with a static currentUser shared across the app. The per-user
 * folder is the app folder combined with the email.
 */
using System.Security.Cryptography;
using Xamarin.Forms;
using System.IO;

namespace TorneLio
{
    public class EduSystemUser
    {
        public string passport;
        public string fullName;
        public string email;
        public string password;
        public string domain;
        public string role;

        public static EduSystemUser currentUser;

        public string userFolder
        {
            get
            {
                return Path.Combine(Constants.APP_FOLDER, email);
            }
        }

        public bool isStudent
        {
            get
            {
                // Exact, case-sensitive comparison.
                return role == "student";
            }
        }
    }
}
