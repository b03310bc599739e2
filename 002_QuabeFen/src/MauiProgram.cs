using Microsoft.Extensions.Logging;
using QuabeFen.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;

namespace QuabeFen;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.Services.AddSingleton<PrinterService>();

        // Register custom WebView2 handler with frame monitoring
#if WINDOWS
        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<Microsoft.Maui.Controls.WebView, QuabeFen.Platforms.Windows.MauiWebView2Handler>();
        });
#endif

        // Disable text in MAUI Switch toggles (must be after UseMauiApp/AddMaui)
        Microsoft.Maui.Handlers.SwitchHandler.Mapper.AppendToMapping("Custom", (h, _) =>
        {
            h.PlatformView.OffContent = string.Empty;
            h.PlatformView.OnContent = string.Empty;
            h.PlatformView.MinWidth = 0; // Ensures WinUI ToggleSwitch renders compactly without extra space
        });

        // Append custom User-Agent to WebView2 (signals to website this is desktop ZendeNor app)
        Microsoft.Maui.Handlers.WebViewHandler.Mapper.AppendToMapping("CustomUserAgent", (handler, view) =>
        {
            handler.PlatformView.NavigationCompleted += (s, e) =>
            {
                if (handler.PlatformView.CoreWebView2 is { } coreWebView2)
                {
                    // Check if custom user agent is already set
                    var customSuffix = "ZendeNor";
                    if (coreWebView2.Settings.UserAgent.IndexOf(customSuffix) < 0)
                    {
                        // Get assembly version from MAUI assembly
                        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                            ?? new Version(1, 0, 0);
                        var runtime = "Windows";
                        var userAgentSuffix = $" {customSuffix}/{version.Major}.{version.Minor}.{version.Build} ({runtime})";
                        coreWebView2.Settings.UserAgent = coreWebView2.Settings.UserAgent + userAgentSuffix;
                    }
                }
            };
        });

        return builder.Build();
    }
}
