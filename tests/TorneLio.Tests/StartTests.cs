/*
 * Starts the app through Phone and checks its first screens. One test writes a profile before the
 * activity starts and expects the expiry alert, with that profile and its folder erased. The other
 * checks the storage permission and the login button list before and after AddProfile.
 */
using System.IO;
using System.Linq;
using Android.Content.PM;
using Android.Support.V4.Content;
using Xamarin.Forms;
using Xunit;

namespace TorneLio.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_shows_login_erases_the_profiles_and_says_the_app_has_expired()
        {
            // The profile is written before the activity starts, so the start-up check already
            // finds it.
            using var phone = new Phone(beforeStart: data => data.addProfile("{\"email\":\"ana@x.example\",\"fullName\":\"Ana\",\"properties\":{\"role\":\"teacher\"}}"));

            var alert = phone.WaitForAlert("La aplicación ha expirado.");
            Assert.Equal("FenvoRia", alert.Title);
            Assert.IsType<Login>(phone.Page);
            Assert.Empty(phone.LocalData.getProfiles());
            Assert.False(Directory.Exists(phone.UserFolder("ana@x.example")));
        }

        [Fact]
        public void Login_asks_for_storage_and_lists_the_profiles_then_create_user()
        {
            using var phone = new Phone();
            Assert.Equal(Permission.Granted, ContextCompat.CheckSelfPermission(phone.Activity, Android.Manifest.Permission.ReadExternalStorage));
            // With no profiles yet, the list holds only the create-user entry.
            Assert.Single(phone.Find<StackLayout>("buttonsStackLayout").Children);
            phone.AddProfile("ana@x.example", "pw");

            var buttons = phone.Find<StackLayout>("buttonsStackLayout").Children.Cast<StackLayout>()
                .Select(b => ((Label)b.Children[1]).Text).ToList();
            // The profile's button comes before the create-user entry.
            Assert.Equal(new[] { "Name of ana@x.example", "Crear usuario" }, buttons);
        }
    }
}
