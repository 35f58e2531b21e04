/*
 * Edits connection and mode settings kept on the shared MainPage.mp instance. The constructor
 * copies those values into the text boxes and switch. The handlers copy them back and write them
 * to Application.Current.Properties under "IPAddress", "Project", "UnitID", "ClientID" and "Mode".
 * Back, opening Areas, WorkGroups or Import, and each switch flip all save every field. Cancel
 * only pops the page, though any earlier flip has already saved. The switch decides which one of
 * the Areas and WorkGroups buttons is enabled.
 */
using ClockInByArea.Database;
using ClockInByArea.Droid;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ClockInByArea
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Settings : ContentPage
    {
        /// <summary>
        /// Set by every constructor call, so it points at the most recently created Settings page
        /// and stays set after that page is popped.
        /// </summary>
        public static Settings m_st;
        public Settings()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            m_st = this;

            // MainPage.mp must already exist here. The project number is shown as its decimal
            // text.
            tbIP.Text = MainPage.mp.m_szServer;
            tbProduct.Text = MainPage.mp.m_nProject.ToString();
            tbUnitID.Text = MainPage.mp.m_szUnitID;
            tbClientID.Text = MainPage.mp.m_szClientID;
            swWG.IsToggled = MainPage.mp.m_bMode;

            // On, only WorkGroups is enabled; off, only Areas. swWG_Toggled applies the same rule
            // when the switch changes.
            if (swWG.IsToggled)
            {
                btnAreas.IsEnabled = false;
                btnWorkGroups.IsEnabled = true;
            }
            else
            {
                btnAreas.IsEnabled = true;
                btnWorkGroups.IsEnabled = false;
            }
        }

        /// <summary>
        /// Updates only the server and project, on screen, in MainPage.mp and in Properties; unit
        /// ID, client ID and mode are left untouched.
        /// </summary>
        public void SetIP(string IP, string prod)
        {
            tbIP.Text = IP;
            tbProduct.Text = prod;

            MainPage.mp.m_szServer = tbIP.Text;
            // m_nProject gets the parsed number, while Properties below keeps the raw text of
            // prod.
            MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);

            Xamarin.Forms.Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
         }

        private void Back_Tapped(object sender, EventArgs e)
        {
            // PopAsync is not awaited, so the copy-back below runs right after navigation starts,
            // reading this page's controls.
            Navigation.PopAsync();

            MainPage.mp.m_szServer = tbIP.Text;
            MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);
            MainPage.mp.m_szUnitID = tbUnitID.Text;
            MainPage.mp.m_szClientID = tbClientID.Text;
            MainPage.mp.m_bMode = swWG.IsToggled;

            Xamarin.Forms.Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
            // The project is stored as the box text, not as the parsed m_nProject, so the saved
            // value is exactly what was typed.
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["UnitID"] = tbUnitID.Text;
            Xamarin.Forms.Application.Current.Properties["ClientID"] = tbClientID.Text;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled;
        }

        private void Cancel_Tapped(object sender, EventArgs e)
        {
            // Nothing is written back, but edits saved by an earlier switch flip remain in
            // MainPage.mp and Properties.
            Navigation.PopAsync();
        }

        private void Areas_Tapped(object sender, EventArgs e)
        {
            MainPage.mp.m_szServer = tbIP.Text;
            MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);
            MainPage.mp.m_szUnitID = tbUnitID.Text;
            MainPage.mp.m_szClientID = tbClientID.Text;
            MainPage.mp.m_bMode = swWG.IsToggled;

            Xamarin.Forms.Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["UnitID"] = tbUnitID.Text;
            Xamarin.Forms.Application.Current.Properties["ClientID"] = tbClientID.Text;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled;

            // The save happens first, so MainPage.mp already holds the edited values when the
            // Areas constructor runs.
            Navigation.PushAsync(new Areas());
        }

        private void WorkGroups_Tapped(object sender, EventArgs e)
        {
            MainPage.mp.m_szServer = tbIP.Text;
            MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);
            MainPage.mp.m_szUnitID = tbUnitID.Text;
            MainPage.mp.m_szClientID = tbClientID.Text;
            MainPage.mp.m_bMode = swWG.IsToggled;

            Xamarin.Forms.Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["UnitID"] = tbUnitID.Text;
            Xamarin.Forms.Application.Current.Properties["ClientID"] = tbClientID.Text;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled;

            // Same save-then-push order as Areas_Tapped.
            Navigation.PushAsync(new WorkGroups());
        }

        private void Import_Tapped(object sender, EventArgs e)
        {
            // Unlike Areas and WorkGroups, Import is constructed and pushed before the save below,
            // so its constructor sees the previous values in MainPage.mp.
            Navigation.PushAsync(new Import());

            MainPage.mp.m_szServer = tbIP.Text;
            MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);
            MainPage.mp.m_szUnitID = tbUnitID.Text;
            MainPage.mp.m_szClientID = tbClientID.Text;
            MainPage.mp.m_bMode = swWG.IsToggled;

            Xamarin.Forms.Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["UnitID"] = tbUnitID.Text;
            Xamarin.Forms.Application.Current.Properties["ClientID"] = tbClientID.Text;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled;

        }

        private void swWG_Toggled(object sender, ToggledEventArgs e)
        {
            if (swWG.IsToggled)
            {
                btnAreas.IsEnabled = false;
                btnWorkGroups.IsEnabled = true;
            }
            else
            {
                btnAreas.IsEnabled = true;
                btnWorkGroups.IsEnabled = false;
            }

            // Each flip saves every field, not just the mode, so pending edits to server, project
            // and IDs are committed as well.
            MainPage.mp.m_szServer = tbIP.Text;
            MainPage.mp.m_nProject = MainPage.mp.Int32Parse(tbProduct.Text);
            MainPage.mp.m_szUnitID = tbUnitID.Text;
            MainPage.mp.m_szClientID = tbClientID.Text;
            MainPage.mp.m_bMode = swWG.IsToggled;

            Xamarin.Forms.Application.Current.Properties["IPAddress"] = MainPage.mp.m_szServer;
            Xamarin.Forms.Application.Current.Properties["Project"] = tbProduct.Text;
            Xamarin.Forms.Application.Current.Properties["UnitID"] = tbUnitID.Text;
            Xamarin.Forms.Application.Current.Properties["ClientID"] = tbClientID.Text;
            Xamarin.Forms.Application.Current.Properties["Mode"] = swWG.IsToggled;
        }
    }
}
