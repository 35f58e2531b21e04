using Xamarin.Forms;

namespace ClockInByArea
{
    public class App : Application
    {
        public App()
        {
            // The pages push and pop each other, and hide the navigation bar themselves.
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
