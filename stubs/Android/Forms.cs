// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android), which needs the Android
// workload: Forms.Init gives Xamarin.Forms what a platform gives it, and FormsAppCompatActivity renders the
// current page as text and takes typed input in place of touches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Called on the main thread, whose looper the services post to.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            // Unlike Xamarin.Forms' own Forms.Init, which also sets up the device info, idiom and
            // renderers, this ignores both arguments and only installs the services. It builds
            // them on the current synchronization context, so it must run on the looper's thread.
            Platform.Android.PlatformServices services = new Platform.Android.PlatformServices((Android.App.Looper)SynchronizationContext.Current);
            Device.PlatformServices = services;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(services);
            DependencyService.RegisterSingleton<IDeserializer>(services);
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class PlatformServices : IPlatformServices, ISystemResourcesProvider, IDeserializer
    {
        readonly global::Android.App.Looper looper;

        public PlatformServices(global::Android.App.Looper looper) => this.looper = looper;

        /// <summary>
        /// Application.Properties, in the app's data folder as on Android.
        /// </summary>
        static string PropertyStore => Path.Combine(global::Android.App.Launcher.FilesDir, "PropertyStore.forms");

        public bool IsInvokeRequired => Thread.CurrentThread != looper.Thread;

        /// <summary>
        /// This is fixed to Light here, whereas Xamarin.Forms on Android reads the theme from the
        /// device's configuration.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => looper.Post(_ => action(), null);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Android's text sizes, in sp.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size == NamedSize.Micro ? 10 : size == NamedSize.Medium ? 17 : size == NamedSize.Large ? 22 : 14;

        /// <summary>
        /// This is empty here, whereas Xamarin.Forms' Android provider fills it with the
        /// Device.Styles entries.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(PropertyStore))
            {
                using (FileStream stream = File.OpenRead(PropertyStore))
                {
                    properties = (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(stream);
                }
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            using (FileStream stream = File.Create(PropertyStore))
            {
                new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, new Dictionary<string, object>(properties));
            }
            return Task.CompletedTask;
        }

        // Nothing in the app reaches the rest: there is no native view, timer, animation or browser here.
        public Ticker CreateTicker() => throw new NotSupportedException();
        /// <summary>
        /// Both hashes throw here, whereas Xamarin.Forms' Android services return the MD5 of the
        /// input as hex.
        /// </summary>
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        readonly List<AlertArguments> alerts = new List<AlertArguments>();

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        Page CurrentPage => application.MainPage is NavigationPage navigation ? navigation.CurrentPage : application.MainPage;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => alerts.Add(alert));
            application.SendStart();
        }

        protected override void OnStop()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            application.SendSleep();
        }

        /// <summary>
        /// The page's named views, by the fields that XamlG declares for them.
        /// </summary>
        static List<(string Name, Element View)> Names(Page page) => page.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(field => typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) != null)
            .Select(field => (field.Name, (Element)field.GetValue(page))).ToList();

        /// <summary>
        /// The views under element in the order of the page, a list's rows left to Rows.
        /// </summary>
        static IEnumerable<Element> Descendants(Element element) => element is ListView ? Enumerable.Empty<Element>()
            : ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>
        /// A list's rows, each built from the ItemTemplate and bound to its item as Android's list builds it.
        /// </summary>
        static IEnumerable<ViewCell> Rows(ListView list)
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is ViewCell row)
                {
                    yield return row;
                }
            }
        }

        static string RowText(ViewCell row) => string.Join(" ", new[] { row.View }.Concat(Descendants(row.View))
            .Select(view => view is Label label ? label.Text : view is Switch toggle ? (toggle.IsToggled ? "[on]" : "[off]") : null)
            .Where(text => text != null));

        internal override void Draw(TextWriter output)
        {
            Page page = CurrentPage;
            page.IsPlatformEnabled = true;
            List<(string Name, Element View)> names = Names(page);
            output.WriteLine("== " + page.GetType().Name + " ==");
            foreach (Element view in Descendants(page))
            {
                string name = names.FirstOrDefault(n => n.View == view).Name;
                string text = view is Label label ? label.Text
                    : name == null ? null
                    : view is InputView input ? name + ": " + input.Text
                    : view is Switch toggle ? name + ": " + (toggle.IsToggled ? "on" : "off")
                    : view is Picker picker ? name + ": " + string.Join(" | ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? "[" + item + "]" : item))
                    : view is Button button ? name + ": (" + button.Text + ")" + (button.IsEnabled ? "" : " disabled")
                    : view is ListView list ? name + ":" + string.Concat(Rows(list).Select(row => Environment.NewLine + "  " + RowText(row)))
                    : null;
                if (text != null)
                {
                    output.WriteLine(text);
                }
            }
            foreach (AlertArguments alert in alerts)
            {
                output.WriteLine("!! " + alert.Title + ": " + alert.Message + " [" + alert.Cancel + "]");
                // Each alert is answered as dismissed as soon as it is printed. On Android the
                // dialog stays up, and its task completes only when the user taps a button.
                alert.SetResult(false);
            }
            alerts.Clear();
        }

        /// <summary>
        /// tap NAME, type NAME TEXT, pick NAME ITEM, toggle NAME (a switch, or the label of a list row).
        /// </summary>
        internal override void DispatchInput(string line, TextWriter output)
        {
            string[] words = line.Split(' ', 2);
            string verb = words[0];
            string argument = words.Length > 1 ? words[1] : "";
            string[] nameAndText = argument.Split(' ', 2);
            string text = nameAndText.Length > 1 ? nameAndText[1] : "";
            string name = verb == "tap" || verb == "toggle" ? argument : nameAndText[0];
            List<(string Name, Element View)> names = Names(CurrentPage);
            Element view = names.FirstOrDefault(n => n.Name == name).View;
            if (verb == "toggle" && view == null)
            {
                ViewCell row = names.Select(n => n.View).OfType<ListView>().SelectMany(Rows)
                    .FirstOrDefault(cell => Descendants(cell.View).OfType<Label>().Any(label => label.Text == name));
                view = row == null ? null : Descendants(row.View).OfType<Switch>().FirstOrDefault();
            }
            if (verb == "tap" && view is Button button)
            {
                if (button.IsEnabled)
                {
                    button.SendClicked();
                }
                else
                {
                    output.WriteLine(name + " is disabled");
                }
            }
            else if (verb == "type" && view is InputView input)
            {
                input.Text = text;
            }
            else if (verb == "pick" && view is Picker picker && picker.Items.Contains(text))
            {
                picker.SelectedIndex = picker.Items.IndexOf(text);
            }
            else if (verb == "toggle" && view is Switch toggle)
            {
                toggle.IsToggled = !toggle.IsToggled;
            }
            else
            {
                output.WriteLine("can't do: " + line + " (tap NAME, type NAME TEXT, pick NAME ITEM, toggle NAME, quit)");
            }
        }
    }
}
