// Stand-in for WinUI 3 (Microsoft.UI.Xaml, Microsoft.UI.Windowing, Microsoft.UI.Dispatching) and the small
// Windows SDK types the app uses, for the Linux build only: the members the app calls, with their real names.
// Windows and displays are plain objects; displays come from STANDIN_DISPLAYS ("1920x1080,1280x1024": side by
// side, the first primary; default one 1920x1080 display).
using System.Collections.Concurrent;
using Windows.Foundation;
using Windows.Graphics;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public struct PointInt32 { public int X; public int Y; public PointInt32(int x, int y) { X = x; Y = y; } }
    public struct SizeInt32 { public int Width; public int Height; public SizeInt32(int w, int h) { Width = w; Height = h; } }
    public struct RectInt32
    {
        public int X; public int Y; public int Width; public int Height;
        public RectInt32(int x, int y, int w, int h) { X = x; Y = y; Width = w; Height = h; }
    }
}

namespace Windows.System
{
    public enum VirtualKey
    {
        None = 0, Back = 8, Enter = 13, Escape = 27,
        Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
        NumberPad0 = 96, NumberPad1, NumberPad2, NumberPad3, NumberPad4, NumberPad5, NumberPad6, NumberPad7, NumberPad8, NumberPad9
    }
}

namespace Windows.System.Profile
{
    public sealed class AnalyticsVersionInfo
    {
        /// <summary>major&lt;&lt;48 | minor&lt;&lt;32 | build&lt;&lt;16 | revision of the Windows this stand-in answers as
        /// (STANDIN_WINDOWS_VERSION, default 10.0.19045.0).</summary>
        public string DeviceFamilyVersion
        {
            get
            {
                var v = Version.Parse(Environment.GetEnvironmentVariable("STANDIN_WINDOWS_VERSION") ?? "10.0.19045.0");
                return (((ulong)v.Major << 48) | ((ulong)v.Minor << 32) | ((ulong)v.Build << 16) | (ulong)Math.Max(v.Revision, 0)).ToString();
            }
        }
    }

    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new();
    }
}

namespace Windows.UI
{
    public struct Color { public byte A; public byte R; public byte G; public byte B; }
}

namespace Windows.UI.Input.Inking
{
    public enum InkDrawingAttributesKind { Default = 0, Pencil = 1 }
}

namespace Windows.ApplicationModel
{
    public sealed class Package { private Package() { } }
}

namespace Microsoft.UI
{
    public struct WindowId { public ulong Value; public WindowId(ulong value) { Value = value; } }
    public struct DisplayId { public ulong Value; public DisplayId(ulong value) { Value = value; } }
    /// <summary>
    /// Empty in this stub, whereas Microsoft.UI.Colors has a property for each named colour.
    /// </summary>
    public static class Colors { }
}

namespace Microsoft.UI.Dispatching
{
    public delegate void DispatcherQueueHandler();

    /// <summary>The UI thread's work queue: Application.Start runs it until the app ends.</summary>
    public sealed class DispatcherQueue
    {
        [ThreadStatic] private static DispatcherQueue _current;
        private readonly BlockingCollection<Action> _work = new();
        private Thread _thread;

        public static DispatcherQueue GetForCurrentThread() => _current;
        public bool HasThreadAccess => Thread.CurrentThread == _thread;

        public bool TryEnqueue(DispatcherQueueHandler callback)
        {
            try { _work.Add(() => callback()); return true; }
            catch (InvalidOperationException) { return false; }
        }

        internal static DispatcherQueue CreateForCurrentThread() => _current = new DispatcherQueue { _thread = Thread.CurrentThread };

        internal void Run()
        {
            foreach (var work in _work.GetConsumingEnumerable())
            {
                // This stub writes the exception to standard error and goes on with the next item,
                // whereas in WinUI an unhandled exception on the UI thread raises
                // Application.UnhandledException and, if nothing handles it, ends the app.
                try { work(); }
                catch (Exception ex) { Console.Error.WriteLine($"Unhandled exception on the UI thread: {ex}"); }
            }
            _current = null;
        }

        internal void Stop() => _work.CompleteAdding();
    }

    public class DispatcherQueueSynchronizationContext : SynchronizationContext
    {
        private readonly DispatcherQueue _queue;
        public DispatcherQueueSynchronizationContext(DispatcherQueue dispatcherQueue) { _queue = dispatcherQueue; }
        public override void Post(SendOrPostCallback d, object state) => _queue.TryEnqueue(() => d(state));

        /// <summary>
        /// This stub runs the callback synchronously, at once on the queue's own thread and
        /// otherwise by queueing it and blocking until it finishes, whereas the Windows App SDK's
        /// context throws NotSupportedException from Send.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (_queue.HasThreadAccess) { d(state); return; }
            using var done = new ManualResetEventSlim();
            if (_queue.TryEnqueue(() => { try { d(state); } finally { done.Set(); } })) done.Wait();
        }

        public override SynchronizationContext CreateCopy() => new DispatcherQueueSynchronizationContext(_queue);
    }
}

namespace Microsoft.UI.Windowing
{
    using Microsoft.UI;

    public enum DisplayAreaFallback { None = 0, Primary = 1, Nearest = 2 }

    public class AppWindowPresenter { }

    public class OverlappedPresenter : AppWindowPresenter
    {
        public bool IsResizable { get; set; } = true;
        public bool IsMaximizable { get; set; } = true;
        public bool IsMinimizable { get; set; } = true;
        public void SetBorderAndTitleBar(bool hasBorder, bool hasTitleBar) { } // no frame is drawn here
    }

    public class AppWindowClosingEventArgs { public bool Cancel { get; set; } }

    public class AppWindow
    {
        private static ulong _nextId = 1;
        internal AppWindow(PointInt32 position, SizeInt32 size) { Id = new WindowId(_nextId++); Position = position; Size = size; }

        public WindowId Id { get; }
        public PointInt32 Position { get; private set; }
        public SizeInt32 Size { get; private set; }
        public string Title { get; set; } = "";
        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();
        public event TypedEventHandler<AppWindow, AppWindowClosingEventArgs> Closing;

        public void Move(PointInt32 position) => Position = position;
        public void Resize(SizeInt32 size) => Size = size;
        public void MoveAndResize(RectInt32 rect) { Position = new PointInt32(rect.X, rect.Y); Size = new SizeInt32(rect.Width, rect.Height); }

        internal bool RaiseClosing()
        {
            var args = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, args);
            return !args.Cancel;
        }
    }

    public class DisplayArea
    {
        private const int TaskbarHeight = 48;

        public DisplayId DisplayId { get; private init; }
        public bool IsPrimary { get; private init; }
        public RectInt32 OuterBounds { get; private init; }
        /// <summary>
        /// This stub always takes a fixed 48 pixels off the bottom of every display, whereas
        /// Windows reports each display's work area from its actual taskbars.
        /// </summary>
        public RectInt32 WorkArea => new(OuterBounds.X, OuterBounds.Y, OuterBounds.Width, OuterBounds.Height - TaskbarHeight);

        public static IReadOnlyList<DisplayArea> FindAll()
        {
            var spec = Environment.GetEnvironmentVariable("STANDIN_DISPLAYS");
            var displays = new List<DisplayArea>();
            int x = 0;
            foreach (var size in (string.IsNullOrWhiteSpace(spec) ? "1920x1080" : spec).Split(','))
            {
                var wh = size.Trim().Split('x');
                int w = int.Parse(wh[0]), h = int.Parse(wh[1]);
                displays.Add(new DisplayArea { DisplayId = new DisplayId((ulong)displays.Count + 1), IsPrimary = displays.Count == 0, OuterBounds = new RectInt32(x, 0, w, h) });
                x += w;
            }
            return displays;
        }

        public static DisplayArea Primary => FindAll()[0];

        /// <summary>The display under the window's centre; otherwise the fallback.</summary>
        public static DisplayArea GetFromWindowId(WindowId windowId, DisplayAreaFallback fallback)
        {
            var window = Microsoft.UI.Xaml.Window.All.FirstOrDefault(w => w.AppWindow.Id.Value == windowId.Value)?.AppWindow;
            var displays = FindAll();
            if (window == null) return fallback == DisplayAreaFallback.None ? null : displays[0];
            int cx = window.Position.X + window.Size.Width / 2, cy = window.Position.Y + window.Size.Height / 2;
            var hit = displays.FirstOrDefault(d => cx >= d.OuterBounds.X && cx < d.OuterBounds.X + d.OuterBounds.Width && cy >= 0 && cy < d.OuterBounds.Height);
            if (hit != null || fallback == DisplayAreaFallback.None) return hit;
            return fallback == DisplayAreaFallback.Primary ? displays[0]
                : displays.OrderBy(d => Math.Abs(cx - (d.OuterBounds.X + d.OuterBounds.Width / 2))).First();
        }
    }
}

namespace Microsoft.UI.Xaml.Markup
{
    public interface IXamlType
    {
        string FullName { get; }
        Type UnderlyingType { get; }
    }

    public struct XmlnsDefinition { public string XmlNamespace; public string Namespace; }

    public interface IXamlMetadataProvider
    {
        IXamlType GetXamlType(Type type);
        IXamlType GetXamlType(string fullName);
        XmlnsDefinition[] GetXmlnsDefinitions();
    }

    public class XamlParseException : Exception { public XamlParseException(string message) : base(message) { } }
}

namespace Microsoft.UI.Xaml.Input
{
    using global::Windows.System;

    public class KeyRoutedEventArgs : EventArgs
    {
        internal KeyRoutedEventArgs(VirtualKey key) { Key = key; }
        public VirtualKey Key { get; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush { }
}

namespace Microsoft.UI.Xaml
{
    using System.Xml.Linq;
    using Microsoft.UI.Dispatching;
    using Microsoft.UI.Windowing;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Markup;

    public enum FocusState { Unfocused = 0, Pointer = 1, Keyboard = 2, Programmatic = 3 }

    public class UIElement
    {
        public event KeyEventHandler KeyDown;

        /// <summary>A key pressed while this element has the focus (the keyboard, here).</summary>
        internal bool RaiseKeyDown(global::Windows.System.VirtualKey key)
        {
            var args = new KeyRoutedEventArgs(key);
            KeyDown?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class FrameworkElement : UIElement
    {
        public double MinWidth { get; set; }
        public bool IsTabStop { get; set; }
        /// <summary>
        /// This stub moves no focus and only returns IsTabStop, whereas WinUI moves the focus to
        /// the element when it can take it.
        /// </summary>
        public bool Focus(FocusState value) => IsTabStop;
    }

    public class WindowEventArgs : EventArgs { public bool Handled { get; set; } }

    public class Window
    {
        internal static readonly List<Window> All = new();

        public Window()
        {
            var work = DisplayArea.Primary.WorkArea;
            AppWindow = new AppWindow(new global::Windows.Graphics.PointInt32(work.X + 100, work.Y + 100), new global::Windows.Graphics.SizeInt32(1280, 800));
            All.Add(this);
        }

        public AppWindow AppWindow { get; }
        public UIElement Content { get; set; } = new FrameworkElement();
        public string Title { get => AppWindow.Title; set => AppWindow.Title = value; }
        public event global::Windows.Foundation.TypedEventHandler<object, WindowEventArgs> Closed;

        /// <summary>
        /// An empty body in this stub, whereas WinUI shows the window and brings it to the
        /// foreground.
        /// </summary>
        public void Activate() { }

        public void Close()
        {
            if (!All.Remove(this)) return;
            Closed?.Invoke(this, new WindowEventArgs());
        }

        /// <summary>The user closes the window: AppWindow.Closing, then Closed.</summary>
        internal void CloseByUser()
        {
            if (AppWindow.RaiseClosing()) Close();
        }
    }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public class ApplicationInitializationCallbackParams { }
    public class LaunchActivatedEventArgs { }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        /// <summary>Runs the app on the calling thread, which becomes the UI thread, until Exit.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            var queue = DispatcherQueue.CreateForCurrentThread();
            callback(new ApplicationInitializationCallbackParams());
            queue.TryEnqueue(() => Current.OnLaunched(new LaunchActivatedEventArgs()));
            queue.Run();
        }

        public void Exit() => DispatcherQueue.GetForCurrentThread()?.Stop();

        /// <summary>Applies a XAML file to an existing object: here, checks that the markup's root type and
        /// x:Class fit the component, resolving the root through the app's own XAML metadata provider.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var file = Path.Combine(AppContext.BaseDirectory, resourceLocator.AbsolutePath.TrimStart('/'));
            var root = XDocument.Load(file).Root;
            var xClass = (string)root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
            var ns = root.Name.NamespaceName;
            var typeName = (ns.StartsWith("using:") ? ns.Substring(6) + "." : "") + root.Name.LocalName;
            var rootType = (component as IXamlMetadataProvider)?.GetXamlType(typeName);
            if (xClass != component.GetType().FullName || rootType == null || !rootType.UnderlyingType.IsInstanceOfType(component))
                throw new XamlParseException($"{resourceLocator}: root {typeName} / x:Class {xClass} does not fit {component.GetType().FullName}");
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class ToggleSwitch : FrameworkElement
    {
        public object OnContent { get; set; } = "On";
        public object OffContent { get; set; } = "Off";
    }
}
