using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ClockInByArea.Database
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Import : ContentPage
    {
        /// <summary>
        /// Page that takes the settings line the user was given, "IPAddress:::ProductID", and hands
        /// both parts to the Settings page that opened it.
        /// </summary>
        public Import()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
        }

        void OK_Tapped(object sender, EventArgs e)
        {
            string[] szParts = (tbSettings.Text ?? "").Trim().Split(new[] { ":::" }, StringSplitOptions.None);
            if (szParts.Length == 2 && szParts[0] != "" && szParts[1] != "")
            {
                Settings.m_st.SetIP(szParts[0], szParts[1]);
                this.Navigation.PopAsync();
            }
            else
                DisplayAlert("Import Settings", "Settings are not valid", "Close");
        }

        void Cancel_Tapped(object sender, EventArgs e)
        {
            this.Navigation.PopAsync();
        }
    }
}
