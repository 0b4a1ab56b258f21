/*
 * Shared string constants: the app folder name and two data file names.
 */
namespace TorneLio
{
    public class Constants
    {
        public const string APP_FOLDER = "FenvoRia";
        public const string PROFILES_FILENAME = "profiles.js";
        public const string DOWNLOADS_FILENAME = "downloads.js";


        public Constants()
        {
        }
    }
}
