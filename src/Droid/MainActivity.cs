/*
 * Android launch activity that sets the tab and toolbar layouts, starts Xamarin.Forms and loads
 * the shared App. Size and orientation changes are declared as handled, so rotating the device
 * does not recreate the activity.
 */
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;

namespace ClockInByArea.Droid
{
    [Activity(Label = "ClockInByArea", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);

            // Forms must be initialized before LoadApplication builds App and its pages.
            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }
    }
}
