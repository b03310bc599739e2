// Stand-in for MAUI's Windows backend (Linux build only): MAUI's Windows-flavoured WebViewHandler and
// SwitchHandler (platform views WebView2 and ToggleSwitch), MauiWinUIApplication, and the host's part that
// WinUI and MAUI do for a real app: main thread and dispatcher, windows with handlers, Created/Activated,
// OpenWindow, a handler for each WebView through MAUI's registry, Quit. It also maps the Windows DLLs the app
// P/Invokes to the native stand-in (stubs/native).
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Maui.Handlers
{
    public partial class WebViewHandler : ViewHandler<IWebView, WebView2>, IWebViewDelegate
    {
        public static IPropertyMapper<IWebView, WebViewHandler> Mapper = new PropertyMapper<IWebView, WebViewHandler>(ViewMapper)
        {
            [nameof(IWebView.Source)] = (handler, view) => view.Source?.Load(handler),
        };

        public WebViewHandler() : base(Mapper) { }

        protected override WebView2 CreatePlatformView() => new WebView2();

        protected override void ConnectHandler(WebView2 platformView)
        {
            base.ConnectHandler(platformView);
            platformView.NavigationStarting += OnNavigationStarting;
            platformView.NavigationCompleted += OnNavigationCompleted;
        }

        protected override void DisconnectHandler(WebView2 platformView)
        {
            platformView.NavigationStarting -= OnNavigationStarting;
            platformView.NavigationCompleted -= OnNavigationCompleted;
            base.DisconnectHandler(platformView);
        }

        private void OnNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs e) =>
            e.Cancel = VirtualView?.Navigating(WebNavigationEvent.NewPage, e.Uri) ?? false;

        private void OnNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs e) =>
            VirtualView?.Navigated(WebNavigationEvent.NewPage, sender.CoreWebView2?.Source, e.IsSuccess ? WebNavigationResult.Success : WebNavigationResult.Failure);

        public void LoadUrl(string url) => PlatformView.Source = new Uri(url);
        public void LoadHtml(string html, string baseUrl) => PlatformView.NavigateToString(html);
    }

    public partial class SwitchHandler : ViewHandler<ISwitch, ToggleSwitch>
    {
        public static IPropertyMapper<ISwitch, SwitchHandler> Mapper = new PropertyMapper<ISwitch, SwitchHandler>(ViewMapper);

        public SwitchHandler() : base(Mapper) { }
        protected override ToggleSwitch CreatePlatformView() => new ToggleSwitch();
    }
}

namespace Microsoft.Maui
{
    using Microsoft.Maui.Handlers;

    public abstract class MauiWinUIApplication : UI.Xaml.Application, IPlatformApplication
    {
        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; protected set; }
        public IApplication Application { get; protected set; }

        protected override void OnLaunched(UI.Xaml.LaunchActivatedEventArgs args)
        {
            var queue = DispatcherQueue.GetForCurrentThread();
            var dispatcher = new StandInDispatcher(queue);
            DispatcherProvider.SetCurrent(new StandInDispatcherProvider(dispatcher));
            // MAUI's MainThread has no public hook on plain net10.0: its own internal one is set here.
            typeof(ApplicationModel.MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { (Func<bool>)(() => queue.HasThreadAccess), (Action<Action>)(a => queue.TryEnqueue(() => a())) });
            // The system browser is the host's to open: Browser takes it through its internal default too.
            typeof(ApplicationModel.Browser).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { new StandInBrowser() });
            IPlatformApplication.Current = this;

            var mauiApp = CreateMauiApp();
            Services = new StandInDialogs(mauiApp.Services);
            Application = Services.GetRequiredService<IApplication>();

            var commands = new CommandMapper<IApplication, ApplicationHandler>(ApplicationHandler.CommandMapper)
            {
                ["Terminate"] = (h, app, args) => Exit(),
                [nameof(IApplication.OpenWindow)] = (h, app, args) => CreatePlatformWindow((args as OpenWindowRequest)?.State),
            };
            var appHandler = new StandInApplicationHandler(this, commands);
            appHandler.SetMauiContext(new MauiContext(Services));
            Application.Handler = appHandler;

            StandInConsole.Start(queue, () =>
            {
                // End of input: the user closes the windows, and the app ends.
                foreach (var window in UI.Xaml.Window.All.ToList()) window.CloseByUser();
                Exit();
            });
            CreatePlatformWindow(null);
        }

        private void CreatePlatformWindow(IPersistedState state)
        {
            var context = new MauiContext(Services);
            var window = Application.CreateWindow(state == null ? new ActivationState(context) : new ActivationState(context, state));
            var handler = new StandInWindowHandler();
            handler.SetMauiContext(context);
            window.Handler = handler;

            // The page's own views have no platform here, but the page gets one (its alerts need it) and every
            // WebView gets its handler from MAUI's registry.
            var page = (window as Controls.Window)?.Page;
            foreach (var view in page?.GetVisualTreeDescendants().Where(v => v == page || v is Controls.WebView) ?? Enumerable.Empty<IVisualTreeElement>())
            {
                var viewHandler = view == page ? new StandInPageHandler() : (IViewHandler)context.Handlers.GetHandler(view.GetType());
                viewHandler.SetMauiContext(context);
                ((IView)view).Handler = viewHandler;
                if (viewHandler.PlatformView is WebView2 platform) platform.PageName = page.GetType().Name;
            }

            window.Created();
            handler.PlatformView.Activate();
            window.Activated();
        }
    }

    internal sealed class StandInApplicationHandler : ApplicationHandler
    {
        private readonly MauiWinUIApplication _platform;
        public StandInApplicationHandler(MauiWinUIApplication platform, CommandMapper commands) : base(Mapper, commands) { _platform = platform; }
        protected override object CreatePlatformElement() => _platform;
    }

    internal sealed class StandInWindowHandler : ElementHandler<IWindow, UI.Xaml.Window>
    {
        public StandInWindowHandler() : base(new PropertyMapper<IWindow, StandInWindowHandler>
        {
            [nameof(ITitledElement.Title)] = (h, w) => h.PlatformView.Title = w.Title ?? "",
        }) { }

        protected override UI.Xaml.Window CreatePlatformElement() => new UI.Xaml.Window();
    }

    internal sealed class StandInPageHandler : ViewHandler<IView, UI.Xaml.FrameworkElement>
    {
        public StandInPageHandler() : base(ViewMapper) { }
        protected override UI.Xaml.FrameworkElement CreatePlatformView() => new UI.Xaml.FrameworkElement();
    }

    internal sealed class StandInDispatcherProvider : IDispatcherProvider
    {
        private readonly StandInDispatcher _ui;
        public StandInDispatcherProvider(StandInDispatcher ui) { _ui = ui; }
        public IDispatcher GetForCurrentThread() => _ui.IsDispatchRequired ? null : _ui;
    }

    internal sealed class StandInDispatcher : IDispatcher
    {
        private readonly DispatcherQueue _queue;
        public StandInDispatcher(DispatcherQueue queue) { _queue = queue; }
        public bool IsDispatchRequired => !_queue.HasThreadAccess;
        public bool Dispatch(Action action) => _queue.TryEnqueue(() => action());

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new Timer(this);

        private sealed class Timer : IDispatcherTimer
        {
            private readonly StandInDispatcher _dispatcher;
            private System.Threading.Timer _timer;
            public Timer(StandInDispatcher dispatcher) { _dispatcher = dispatcher; }
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer != null;
            public event EventHandler Tick;

            public void Start()
            {
                Stop();
                _timer = new System.Threading.Timer(_ => _dispatcher.Dispatch(() =>
                {
                    if (!IsRunning) return;
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop() { _timer?.Dispose(); _timer = null; }
        }
    }

    internal static class StandInNative
    {
        private static readonly string[] Mapped = { "Microsoft.ui.xaml.dll", "winspool.drv", "user32.dll", "d3d11.dll" };

        [ModuleInitializer]
        internal static void MapWindowsLibraries() =>
            NativeLibrary.SetDllImportResolver(typeof(StandInNative).Assembly, (name, assembly, path) =>
                Mapped.Contains(name, StringComparer.OrdinalIgnoreCase)
                    ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libstandin.so"))
                    : IntPtr.Zero);
    }
}
