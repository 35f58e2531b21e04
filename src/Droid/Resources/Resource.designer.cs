// The resource ids that MainActivity names, as Xamarin.Android generates them from Resources/layout.
namespace ClockInByArea.Droid
{
    public partial class Resource
    {
        public partial class Layout
        {
            public const int Tabbar = 0x7f0b0001;
            public const int Toolbar = 0x7f0b0002;
        }
    }
}
