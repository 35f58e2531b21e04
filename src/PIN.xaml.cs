/*
 * Shows a PIN prompt and, when the typed PIN equals the ID passed in, builds a clocking request
 * with each query value run through MainPage.mp.Encrypt, sends it with CallServerFunctionRetry
 * using HandleClock as the handler, then leaves the page. A wrong PIN only shows an alert and
 * keeps the page open, while Cancel leaves without sending anything.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ClockInByArea
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PIN : ContentPage
    {
        /// <summary>
        /// szID is the value the typed PIN must match; client comes before unit in the parameter
        /// order.
        /// </summary>
        public PIN(string szEmpID, string szClientID, string szUnitID, string szDirection, string szAppID, string szID)
        {
            m_szEmpID = szEmpID;
            m_szUnitID = szUnitID;
            m_szClientID = szClientID;
            m_szDirection = szDirection;
            m_szAppID = szAppID;
            m_szID = szID;
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
        }


        void OK_Tapped(object sender, EventArgs e)
        {
            // Plain string equality, so case and whitespace must match exactly.
            if (tbPIN.Text == m_szID)
            {
                string szURL = "MultiClientEmployeeClocking?";
                // The time uses the device's local clock in 24-hour form, and the unit ID is sent
                // under the "term" key.
                szURL += "time=" + MainPage.mp.Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                szURL += "&EmployeeID=" + MainPage.mp.Encrypt(m_szEmpID);
                szURL += "&ClientID=" + MainPage.mp.Encrypt(m_szClientID);
                szURL += "&direction=" + MainPage.mp.Encrypt(m_szDirection);
                szURL += "&term=" + MainPage.mp.Encrypt(m_szUnitID);
                szURL += "&appid=" + MainPage.mp.Encrypt(m_szAppID);
                MainPage.mp.CallServerFunctionRetry(szURL, false, MainPage.mp.HandleClock, true); //handles clocking
                // The page pops right after handing off the request.
                this.Navigation.PopAsync();
            }
            else
                DisplayAlert("Authorisation Failure", "PIN is incorrect", "Close");
        }

        void Cancel_Tapped(object sender, EventArgs e)
        {
            this.Navigation.PopAsync();
        }

        private string m_szEmpID = "";
        private string m_szUnitID = "";
        private string m_szClientID = "";
        private string m_szDirection = "";
        private string m_szAppID = "";
        private string m_szID = "";
    }
}
