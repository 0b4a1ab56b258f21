/*
 * Sets up the Xamarin.Forms app: records the platform in static flags, resizes Android's window
 * for the keyboard, and opens on Login inside navigation.
 */
using Xamarin.Forms;
using Newtonsoft.Json;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;


namespace TorneLio
{
    public partial class App : Xamarin.Forms.Application
    {
        public static string loginReturnCommand = "";
        public static bool isAndroid;
        public static bool isIOS;

        public App()
        {
            this.InitializeComponent();
			Current.On<Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
			
            // Exact string matches, so both flags stay false on any other platform.
            isAndroid = Device.RuntimePlatform == "Android";
            isIOS = Device.RuntimePlatform == "iOS";

			// Wrapping Login in a NavigationPage gives it a stack to push later pages onto.
			MainPage = new NavigationPage(new Login());
        }
        protected override void OnStart()
        {
            // Handle when your app starts
        }
        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }
        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
