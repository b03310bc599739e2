/*
 * Builds the app's main window and, when the customer screen is enabled and more than one monitor
 * exists, a second borderless window showing CustomerScreenPage. The constructor first reads
 * AppSettings to set the WebView2 browser arguments, and this must happen before MainPage and any
 * WebView are created. CreateWindow hooks the main window's Created event, because the native
 * WinUI window only exists from then on, so PositionMainWindow and CreateCustomerScreenWindow run
 * from that handler. The secondary window positions itself from its own Created event. Both
 * windows pick their monitor from the CustomerScreenNumber setting, used as a zero-based index
 * into MultiMonitorHelper.GetAllDisplays().
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.UI.Windowing;
using QuabeFen.Helpers;

namespace QuabeFen
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only when the customer-screen path runs. Otherwise it stays null, and
        /// GetCustomerScreenPage passes that null on to its callers.
        /// </summary>
        private Window _secondaryWindow;
        private CustomerScreenPage _customerScreenPage;
        /// <summary>
        /// Kept from CreateWindow so PositionMainWindow can reach the native window after Created
        /// fires.
        /// </summary>
        private Window _mainWindow;

        public App()
        {
            InitializeComponent();

            // A failure while reading settings or setting the variable is logged and startup goes
            // on, leaving the WebView2 arguments as they were.
            try
            {
                // Runs the one-time INI migration and default filling before any setting below is
                // read.
                AppSettings.CreateDefaultIniFile();

                // XML printers are reached over plain http from the page, so WebView2 allows that
                // content; certificate and origin checks stay on
                var useXmlPrinters = AppSettings.Get("UseXmlPrinters", false);
                if (useXmlPrinters)
                {
                    Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--allow-running-insecure-content");
                    Logger.Info("WebView2 arguments set via environment variable for XML printers");
                }
                else
                {
                    // In .NET an empty value removes the variable from the process environment, so
                    // an inherited value doesn't reach WebView2 either.
                    Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "");
                    Logger.Info("XML printers disabled - WebView2 arguments not set");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to configure WebView2 arguments for XML printers", ex);
            }

            // Comes after the arguments are set because WebView2 reads them when its browser
            // environment is created.
            MainPage = new MainPage();
        }

        protected override Window CreateWindow(IActivationState activationState)
        {
            var window = base.CreateWindow(activationState);
            _mainWindow = window;

            // Handler and PlatformView are only ready once Created fires, so all positioning waits
            // for this event.
            window.Created += (s, e) =>
            {
                Logger.Info("App - Main window.Created event fired");

                var showCustomerScreen = AppSettings.Get("ShowCustomerScreen", false);
                var hasMultipleMonitors = MultiMonitorHelper.HasMultipleMonitors();

                // Both checks must hold. If either fails, the saved position is restored instead,
                // and a lone monitor is only logged as a warning.
                if (showCustomerScreen & hasMultipleMonitors)
                {
                    Logger.Info("App - Customer screen enabled and multiple monitors detected");
                    PositionMainWindow();
                    CreateCustomerScreenWindow();
                    return;
                }

                WindowHelper.RestoreWindowPositionAndSize();

                if (showCustomerScreen && !hasMultipleMonitors)
                {
                    Logger.Warning("App - Customer screen enabled but only one monitor detected");
                }
            };

            return window;
        }

        private void PositionMainWindow()
        {
            try
            {
                // Without a native window or AppWindow there is nothing to move, so the method
                // returns without changes.
                var nativeWindow = _mainWindow?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (nativeWindow == null)
                    return;

                var appWindow = nativeWindow.AppWindow;
                if (appWindow == null)
                    return;

                var customerScreenNumber = AppSettings.Get("CustomerScreenNumber", 1);
                List<DisplayArea> displays = MultiMonitorHelper.GetAllDisplays();
                Logger.Info($"App - Positioning main window (total monitors: {displays.Count}, customer screen on: {customerScreenNumber})");

                // The main window goes on a monitor other than the customer screen
                var mainMonitor = 0;
                if (displays.Count > 1)
                {
                    // Customer screen 0 puts the main window on monitor 1, while 1, 2 or any other
                    // value puts it on monitor 0. With one display it is always monitor 0.
                    mainMonitor = customerScreenNumber == 0 ? 1 : 0;
                }
                Logger.Info($"App - Main window will use monitor {mainMonitor}");

                if (mainMonitor < displays.Count)
                {
                    var display = displays[mainMonitor];
                    var isFullscreen = AppSettings.Get("IsFullscreen", false);

                    // Fullscreen strips the frame and covers OuterBounds, the whole monitor
                    // including the taskbar area.
                    if (isFullscreen)
                    {
                        if (appWindow.Presenter is OverlappedPresenter presenter)
                        {
                            presenter.SetBorderAndTitleBar(false, false);
                            presenter.IsResizable = false;
                            presenter.IsMaximizable = false;
                            presenter.IsMinimizable = false;
                        }

                        appWindow.MoveAndResize(display.OuterBounds);
                        Logger.Info($"App - Main window fullscreen: {display.OuterBounds.Width}x{display.OuterBounds.Height} at ({display.OuterBounds.X}, {display.OuterBounds.Y})");
                    }
                    else
                    {
                        var workArea = display.WorkArea;
                        var width = AppSettings.Get("WindowWidth", 1200);
                        var height = AppSettings.Get("WindowHeight", 800);
                        // Centers in WorkArea, which excludes the taskbar. For example, a
                        // 1920x1040 work area at (0,0) with 1200x800 gives x = 360 and y = 120.
                        var x = workArea.X + (workArea.Width - width) / 2;
                        var y = workArea.Y + (workArea.Height - height) / 2;

                        var bounds = new Windows.Graphics.RectInt32(x, y, width, height);
                        appWindow.MoveAndResize(bounds);
                        Logger.Info($"App - Main window windowed: {width}x{height} at ({x}, {y})");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("App - Failed to position main window", ex);
                // Any failure falls back to the same restore used when no customer screen is
                // shown.
                WindowHelper.RestoreWindowPositionAndSize();
            }
        }

        private void CreateCustomerScreenWindow()
        {
            try
            {
                _customerScreenPage = new CustomerScreenPage();
                _secondaryWindow = new Window(_customerScreenPage)
                {
                    Title = "ZendeNor - Customer Display"
                };

                // The new window's native handle is also only available after its own Created
                // event, so positioning is deferred to it.
                _secondaryWindow.Created += (s, e) =>
                {
                    Logger.Info("App - Customer screen window created");
                    PositionCustomerScreenWindow();
                };

                // Opening triggers the Created handler above. If Application.Current is null, the
                // window is never opened and nothing is positioned.
                Application.Current?.OpenWindow(_secondaryWindow);
                Logger.Info("App - Customer screen window opened successfully");
            }
            catch (Exception ex)
            {
                Logger.Error("App - Failed to create customer screen window", ex);
            }
        }

        private void PositionCustomerScreenWindow()
        {
            try
            {
                var nativeWindow = _secondaryWindow?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (nativeWindow == null)
                    return;

                var appWindow = nativeWindow.AppWindow;
                if (appWindow == null)
                    return;

                var customerScreenNumber = AppSettings.Get("CustomerScreenNumber", 1);
                List<DisplayArea> displays = MultiMonitorHelper.GetAllDisplays();
                Logger.Info($"App - Positioning customer screen on monitor {customerScreenNumber} (Total monitors: {displays.Count})");

                // The index is zero-based, so the default of 1 means the second entry of
                // GetAllDisplays.
                if (customerScreenNumber >= 0 && customerScreenNumber < displays.Count)
                {
                    var display = displays[customerScreenNumber];

                    if (appWindow.Presenter is OverlappedPresenter presenter)
                    {
                        presenter.SetBorderAndTitleBar(false, false);
                        presenter.IsResizable = false;
                        presenter.IsMaximizable = false;
                        presenter.IsMinimizable = false;
                    }

                    appWindow.MoveAndResize(display.OuterBounds);
                    Logger.Info($"App - Customer screen positioned: {display.OuterBounds.Width}x{display.OuterBounds.Height} at ({display.OuterBounds.X}, {display.OuterBounds.Y})");
                }
                else
                {
                    // Out-of-range numbers fall back to index 1, such as 3 with two displays or a
                    // negative value. With a single display the window is left where it opened.
                    Logger.Warning($"App - Invalid customer screen number {customerScreenNumber}. Using monitor 1.");

                    if (displays.Count > 1)
                    {
                        var display = displays[1];

                        if (appWindow.Presenter is OverlappedPresenter presenter)
                        {
                            presenter.SetBorderAndTitleBar(false, false);
                            presenter.IsResizable = false;
                        }

                        appWindow.MoveAndResize(display.OuterBounds);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("App - Failed to position customer screen window", ex);
            }
        }

        /// <summary>
        /// Returns null unless CreateCustomerScreenWindow has run and constructed the page.
        /// </summary>
        public CustomerScreenPage GetCustomerScreenPage()
        {
            return _customerScreenPage;
        }
    }
}
