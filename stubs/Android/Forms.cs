// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init (the platform services Forms needs to run),
// FormsAppCompatActivity.LoadApplication (shows the app's pages, sends appearing/disappearing, hands
// alerts to the phone), the renderer base classes the head derives from, PlatformEffect and
// ExportRendererAttribute. Android.Stubs.PhoneScreen is what the phone reads and answers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Android.Stubs;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static Android.Content.Context Context { get; private set; }
        public static bool IsInitialized { get; private set; }

        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            IsInitialized = true;

            Device.PlatformServices = new PhonePlatformServices();
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, PhoneSystemResources>();
            DependencyService.Register<IDeserializer, PropertiesFile>();

            // The head and what it references (the shared app), loaded now: the scan for Dependency,
            // ExportRenderer and ExportEffect runs once.
            var head = activity.GetType().Assembly;
            Registrar.ExtraAssemblies = new[] { head }.Concat(head.GetReferencedAssemblies().Select(Assembly.Load)).Distinct().ToArray();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public TElement OldElement { get; }
        public TElement NewElement { get; }
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
    }

    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View>
    {
    }

    /// <summary>
    /// Unlike Xamarin.Forms, where PageRenderer derives from VisualElementRenderer&lt;Page&gt; and
    /// builds the page's native views, this stub is a bare ViewGroup that takes no element.
    /// </summary>
    public class PageRenderer : global::Android.Views.ViewGroup
    {
        public PageRenderer(global::Android.Content.Context context) : base(context) { }
    }

    /// <summary>Shows the toolbar (added as a child) with the current page's title in a TextView.</summary>
    public class NavigationRenderer : global::Android.Views.ViewGroup
    {
        public NavigationRenderer(global::Android.Content.Context context) : base(context) { Context = context; }

        protected global::Android.Content.Context Context { get; }
        public NavigationPage Element { get; private set; }
        public TextView TitleView { get; private set; }

        public void SetElement(NavigationPage element)
        {
            Element = element;
            var toolbar = new global::Android.Support.V7.Widget.Toolbar(Context) { Id = FormsAppCompatActivity.ToolbarId(Context) };
            AddView(toolbar);
            TitleView = new TextView(Context);
            toolbar.AddView(TitleView);
            UpdateTitle();
        }

        public void UpdateTitle() => TitleView.Text = Element.CurrentPage?.Title ?? "";
    }

    /// <summary>Holds the Entry's EditText; the text flows both ways.</summary>
    public class EntryRenderer : global::Android.Views.ViewGroup, IEffectControlProvider
    {
        public EntryRenderer(global::Android.Content.Context context) : base(context) { Context = context; }

        protected global::Android.Content.Context Context { get; }
        public Entry Element { get; private set; }
        public EditText Control { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Entry> e) { }

        public void SetElement(Entry element)
        {
            Element = element;
            Control = new EditText(Context) { Text = element.Text };
            AddView(Control);
            element.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == Entry.TextProperty.PropertyName)
                    Control.Text = element.Text;
            };
            Control.TextChanged += (s, e) =>
            {
                if ((element.Text ?? "") != Control.Text)
                    element.Text = Control.Text;
            };
            OnElementChanged(new ElementChangedEventArgs<Entry>(null, element));
            element.EffectControlProvider = this;
        }

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            var platformEffect = effect as PlatformEffect;
            if (platformEffect == null)
                return;
            platformEffect.SetContainer(this);
            platformEffect.SetControl(Control);
        }
    }

    /// <summary>
    /// This stub derives from Activity, whereas Xamarin.Forms derives it from AppCompatActivity,
    /// and LoadApplication hands the application to PhoneScreen instead of building native views
    /// for its pages.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>The id of the toolbar in the app's Toolbar layout (its Resource.Id.toolbar).</summary>
        internal static int ToolbarId(global::Android.Content.Context context)
        {
            var ids = context.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == "Id" && t.DeclaringType?.Name == "Resource");
            return (int?)ids?.GetField("toolbar")?.GetValue(null) ?? 0;
        }

        /// <summary>
        /// These ids are only stored here: this stub inflates no tab bar or toolbar layout from
        /// them, unlike Xamarin.Forms.
        /// </summary>
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application) => PhoneScreen.Load(this, application);
    }
}

namespace Android.Stubs
{
    /// <summary>What the phone shows: the application's pages, open alerts and the renderers made for them.</summary>
    public static class PhoneScreen
    {
        public const double Width = 411, Height = 731, ToolbarHeight = 56;

        static readonly List<object> dialogs = new List<object>();
        static readonly HashSet<Page> prepared = new HashSet<Page>();
        static readonly Dictionary<Entry, EntryRenderer> entries = new Dictionary<Entry, EntryRenderer>();
        static Android.App.Activity activity;
        static NavigationRenderer navRenderer;
        static Page shown;

        public static Application Application { get; private set; }

        /// <summary>Open alerts and action sheets (AlertArguments / ActionSheetArguments), the last on top.</summary>
        public static IReadOnlyList<object> Dialogs { get { lock (dialogs) return dialogs.ToList(); } }

        public static EditText EditTextOf(Entry entry) => entries.TryGetValue(entry, out var r) ? r.Control : null;

        /// <summary>The page in front.</summary>
        public static Page CurrentPage
        {
            get
            {
                var page = Application?.MainPage;
                return (page as NavigationPage)?.CurrentPage ?? page;
            }
        }

        internal static void Load(Android.App.Activity owner, Application application)
        {
            activity = owner;
            Application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(owner, Page.AlertSignalName, (p, a) => { lock (dialogs) dialogs.Add(a); });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(owner, Page.ActionSheetSignalName, (p, a) => { lock (dialogs) dialogs.Add(a); });
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    PhoneHost.Post(() => Show(application.MainPage));
            };
            Show(application.MainPage);
            application.SendStart();
        }

        static void Show(Page root)
        {
            if (root is NavigationPage nav)
                Hook(nav);
            root.Layout(new Rectangle(0, 0, Width, Height));
            Prepare(root);
            ((IPageController)shown)?.SendDisappearing();
            shown = (root as NavigationPage)?.CurrentPage ?? root;
            ((IPageController)root).SendAppearing();
        }

        static void Hook(NavigationPage nav)
        {
            var type = Registrar.Registered.GetHandlerType(nav.GetType());
            if (type != null && typeof(NavigationRenderer).IsAssignableFrom(type))
            {
                navRenderer = (NavigationRenderer)Activator.CreateInstance(type, activity);
                activity.ContentView.AddView(navRenderer);
                navRenderer.SetElement(nav);
            }
            nav.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(NavigationPage.CurrentPage))
                    navRenderer?.UpdateTitle();
            };

            // Forms has already put a pushed page on the stack, still holds a popped one, and has
            // already emptied the stack when popping to the root.
            var controller = (INavigationPageController)nav;
            // Each navigation request completes at once with true, followed only by the
            // disappearing and appearing events, whereas Xamarin.Forms completes it after the
            // native page transition.
            controller.PushRequested += (s, e) =>
            {
                e.Task = Task.FromResult(true);
                Prepare(e.Page);
                PhoneHost.Post(() => Switch(e.Page));
            };
            controller.PopRequested += (s, e) =>
            {
                e.Task = Task.FromResult(true);
                var stack = nav.Navigation.NavigationStack;
                var next = stack.Count > 1 ? stack[stack.Count - 2] : null;
                PhoneHost.Post(() => Switch(next));
            };
            controller.PopToRootRequested += (s, e) =>
            {
                e.Task = Task.FromResult(true);
                PhoneHost.Post(() => Switch(nav.RootPage));
            };
            controller.RemovePageRequested += (s, e) => e.Task = Task.FromResult(true);
            controller.InsertPageBeforeRequested += (s, e) => e.Task = Task.FromResult(true);
        }

        /// <summary>Another activity (the calendar editor) covers the app's page, and later leaves it.</summary>
        internal static void Covered() => ((IPageController)shown)?.SendDisappearing();
        internal static void Uncovered() => ((IPageController)shown)?.SendAppearing();

        /// <summary>The page on screen changes: the one shown disappears, the coming one appears.</summary>
        static void Switch(Page coming)
        {
            if (coming == shown)
                return;
            ((IPageController)shown)?.SendDisappearing();
            shown = coming;
            ((IPageController)coming)?.SendAppearing();
        }

        /// <summary>Makes the page live: platform enabled (so alerts flow), laid out, renderers for its entries.</summary>
        internal static void Prepare(Page page)
        {
            if (page is NavigationPage nav)
            {
                nav.IsPlatformEnabled = true;
                page = nav.CurrentPage;
            }
            if (page == null)
                return;
            Enable(page);
            if (prepared.Add(page))
                page.Layout(new Rectangle(0, 0, Width, Height - ToolbarHeight));
        }

        static void Enable(Element element)
        {
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            if (element is Entry entry && !entries.ContainsKey(entry))
            {
                var type = Registrar.Registered.GetHandlerType(entry.GetType()) ?? typeof(EntryRenderer);
                var renderer = (EntryRenderer)Activator.CreateInstance(type, activity);
                entries[entry] = renderer;
                renderer.SetElement(entry);
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                Enable(child);
        }

        /// <summary>Answers the alert or action sheet on top with one of its buttons; false when it has none such.
        /// A null button dismisses an action sheet as Android does (back or a tap outside): it answers null.</summary>
        public static bool Answer(string button)
        {
            lock (dialogs)
            {
                var top = dialogs.LastOrDefault();
                if (top is AlertArguments alert)
                {
                    bool? result = Same(button, alert.Accept) ? true : Same(button, alert.Cancel) ? false : (bool?)null;
                    if (result == null)
                        return false;
                    dialogs.Remove(top);
                    alert.SetResult(result.Value);
                    return true;
                }
                if (top is ActionSheetArguments sheet)
                {
                    var choice = button == null ? null : new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons ?? new string[0]).FirstOrDefault(b => Same(button, b));
                    if (choice == null && button != null)
                        return false;
                    dialogs.Remove(top);
                    sheet.SetResult(choice);
                    return true;
                }
                return false;
            }
        }

        static bool Same(string a, string b) => b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    class PhoneDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// This stub uses fixed sizes, whereas Xamarin.Forms reads them from the display metrics;
        /// 1080 pixels divided by 2.625 gives about 411 units, the scaled width.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(PhoneScreen.Width, PhoneScreen.Height);
        public override double ScalingFactor => 2.625;
    }

    class PhoneSystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// This stub always returns an empty dictionary, so the Device.Styles keys that
        /// Xamarin.Forms fills on Android find nothing here.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties, kept in a file in the app's private folder.</summary>
    class PropertiesFile : IDeserializer
    {
        static readonly object gate = new object();
        static string FilePath => Path.Combine(PhoneHost.PrivateDir, "Properties.xml");
        static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            lock (gate)
            {
                if (!File.Exists(FilePath))
                    return Task.FromResult<IDictionary<string, object>>(null);
                using (var stream = File.OpenRead(FilePath))
                    return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)serializer.ReadObject(stream));
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (gate)
            {
                Directory.CreateDirectory(PhoneHost.PrivateDir);
                var temp = FilePath + ".tmp";
                using (var stream = File.Create(temp))
                    serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                File.Move(temp, FilePath, true);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>Signals animations while one runs, on the main loop.</summary>
    class PhoneTicker : Ticker
    {
        Timer timer;

        /// <summary>
        /// This stub ticks every 16 ms from a timer whose callback is posted to the main loop,
        /// whereas Xamarin.Forms drives ticks from an Android animator.
        /// </summary>
        protected override void EnableTimer() =>
            timer = new Timer(_ => PhoneHost.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    class PhonePlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Thread.CurrentThread != PhoneHost.MainThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// This stub always answers Light, whereas Xamarin.Forms reads the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => PhoneHost.Post(action);
        public Ticker CreateTicker() => new PhoneTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => PhoneHost.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Header: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 18;
                default: return 14;
            }
        }

        /// <summary>
        /// This stub always answers Color.Default, whereas Xamarin.Forms looks the name up among
        /// Android's system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// This stub gives a fixed height of 40 and caps the width constraint at the screen width
        /// (an infinite constraint gives 411), whereas Xamarin.Forms measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(double.IsInfinity(widthConstraint) ? PhoneScreen.Width : Math.Min(widthConstraint, PhoneScreen.Width), 40));

        public IIsolatedStorageFile GetUserStoreForApplication() => new PrivateStore();

        /// <summary>
        /// This stub writes QUIT to the phone's output instead of finishing the activity.
        /// </summary>
        public void QuitApplication() => PhoneHost.Event("QUIT");

        /// <summary>
        /// These throw in this stub, whereas Xamarin.Forms computes the hash or downloads the
        /// stream.
        /// </summary>
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        /// <summary>
        /// This stub writes OPEN and the URI to the phone's output instead of starting an activity
        /// to view it.
        /// </summary>
        public void OpenUriAction(Uri uri) => PhoneHost.Event("OPEN " + uri);
    }

    /// <summary>Forms' per-app store, a folder in the app's private folder.</summary>
    class PrivateStore : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(PhoneHost.PrivateDir, ".isolated", path);

        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
