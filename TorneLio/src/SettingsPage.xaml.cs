/*
 * Lists the stored profiles as a column of trash-can buttons, each with the profile's full name
 * beneath it, and deletes a profile once the user confirms. The _users list is reloaded from
 * LocalData each time the page appears and after each deletion. Each button carries its position
 * in that list in ClassId, which lets the click handler find the matching user.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using Acr.UserDialogs;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Http;

namespace TorneLio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public delegate void permissionResult(bool result);

        /// <summary>
        /// Profiles in the order they were drawn. A button's ClassId is an index into this list, so
        /// the list may only be replaced together with a rebuild of the buttons.
        /// </summary>
        private List<EduSystemUser> _users;


        public SettingsPage()
        {
            InitializeComponent();

            // init runs only on a device, not in the XAML designer preview.
            if (!DesignMode.IsDesignModeEnabled)
            {
                init();
            }
        }


        private void init()
        {
            this.BackgroundColor = Color.FromHex("#E2E5E9");

            if (App.isAndroid)
            {
                appNameLabel.Margin = new Thickness(4, 4, 0, 4);
            }

            backButton.IsVisible = App.isIOS;
        }

        protected override void OnAppearing()
        {
            loadProfiles();
        }

        /// <summary>
        /// this method displays all profile in localhost.
        /// </summary>
        private void loadProfiles()
        {
            // Clearing first keeps a reload from adding a second set of buttons below the old
            // ones.
            if (buttonsStackLayout.Children.Count > 0)
            {
                buttonsStackLayout.Children.Clear();
            }


            _users = DependencyService.Get<LocalData>().getProfiles();

            for (int i = 0; i < _users.Count; i++)
            {
                EduSystemUser user = _users[i];

                StackLayout layout = new StackLayout() { HorizontalOptions = LayoutOptions.Center };

                // ClassId holds the loop index as text. For example, the third profile's button
                // gets "2", which imgBtn_Clicked parses back to pick _users[2].
                ImageButton imgBtn = new ImageButton { Source = "trash_can.png", WidthRequest = 100, HeightRequest = 100, BackgroundColor = Color.FromHex("#E2E5E9") , ClassId = i.ToString()};
                imgBtn.Clicked += imgBtn_Clicked;

                Label label = new Label { Text = user.fullName, HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, Margin = 5, FontSize= 14, TextColor= Color.FromHex("#4E576E") };

                layout.Children.Add(imgBtn);
                layout.Children.Add(label);

                buttonsStackLayout.Children.Add(layout);
            }
        }


        private async void imgBtn_Clicked(object sender, EventArgs e)
        {
            ImageButton btn = (ImageButton)sender;
            int index = int.Parse(btn.ClassId);

            EduSystemUser user = _users[index];

            ConfirmConfig cconfig = new ConfirmConfig()
            {
                Title = "Borrar Perfil",
                CancelText = "No",
                OkText = "Borrar",
                Message = "¿Está seguro que desea borrar el perfil? * Todas las lecciones descargadas serán tambien eliminadas de su dispositivo."
            };

            var result = await UserDialogs.Instance.ConfirmAsync(cconfig);

            if (result)
            {
                // After a deletion the buttons are rebuilt, so the remaining profiles get fresh
                // indices that match the new _users list.
                DependencyService.Get<LocalData>().deleteProfile(user.email, true);

                loadProfiles();
            }
        }

        async void backButton_Clicked(object sender, System.EventArgs e)
        {
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }
    }
}
