/*
 * Connects the page's embedded WebView2 to iframe event handlers and pushes order data and
 * settings to a separate customer-facing window. SetupIframeMonitoringAsync polls the native
 * WebView2 until its core object exists, then subscribes to frame-navigation and web-message
 * events. UpdateCustomerScreenAsync and the settings test handler both find the customer window by
 * scanning the application's open windows for a CustomerScreenPage, and only log a warning when
 * none is open. Errors are caught and logged instead of being propagated.
 */
using Microsoft.UI.Xaml.Input;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Linq;
using QuabeFen.Services;

namespace QuabeFen;

public partial class MainPage : ContentPage
{
    private enum ErrorButtonMode
    {
        None,
        Settings,
        OK
    }

    /// <summary>
    /// This is async void, so no caller can await it or catch its exceptions, which is why the
    /// whole body sits inside try/catch.
    /// </summary>
    private async void SetupIframeMonitoringAsync()
    {
        try
        {
            Logger.Info("MainPage - Setting up iframe monitoring...");

            // Wait for CoreWebView2 to initialize - retry up to 10 times (5 seconds total)
            for (int i = 1; i <= 10; i++)
            {
                // The cast yields null while the handler or platform view is not yet attached, or
                // if the view is not a WinUI WebView2, and the loop then keeps retrying.
                var platformView = MainWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
                if (platformView?.CoreWebView2 != null)
                {
                    // Add frame navigation completed handler
                    platformView.CoreWebView2.FrameNavigationCompleted += OnIframeNavigationCompleted;

                    // Remove old handler first to avoid duplicates
                    platformView.CoreWebView2.WebMessageReceived -= OnWebView2MessageReceived;

                    // Add web message received handler for iframe commands
                    platformView.CoreWebView2.WebMessageReceived += OnWebView2MessageReceived;

                    Logger.Info($"MainPage - Iframe monitoring enabled (attempt {i})");
                    return; // Success!
                }

                Logger.Debug($"MainPage - CoreWebView2 not ready, attempt {i}/10, waiting 500ms...");
                // The delay also runs after the tenth failed check, so the error below is logged
                // only after the full wait.
                await Task.Delay(500);
            }

            Logger.Error("MainPage - Failed to setup iframe monitoring: CoreWebView2 never initialized", null);
        }
        catch (Exception ex)
        {
            Logger.Error("MainPage - Failed to setup iframe monitoring", ex);
        }
    }

    private static async Task UpdateCustomerScreenAsync(string orderJson)
    {
        try
        {
            // Only the first window whose page is a CustomerScreenPage is used, so if several are
            // open, the others are not updated.
            var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault(w => w.Page is CustomerScreenPage);
            if (window?.Page is CustomerScreenPage customerPage)
            {
                await customerPage.UpdateOrderDetails(orderJson);
                Logger.Debug("MainPage - Customer screen updated");
            }
            else
            {
                Logger.Warning("MainPage - Customer screen window not found");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("MainPage - Failed to update customer screen", ex);
        }
    }

    private async void OnSettingsTestClicked(object? sender, EventArgs e)
    {
        try
        {
            Logger.Info("[Settings] Test button clicked - START");

            // Save test values temporarily (without restart)
            AppSettings.Set("ShowCustomerScreen", true);
            // The flag is set first so the temporary save and the refresh below see the customer
            // screen as enabled.
            await SaveCurrentCustomerScreenSettingsTemporarilyAsync();

            // Find and refresh the customer screen window
            var customerWindow = Microsoft.Maui.Controls.Application.Current?.Windows
                .FirstOrDefault(w => w.Page is CustomerScreenPage);

            if (customerWindow?.Page is CustomerScreenPage customerPage)
            {
                await customerPage.RefreshFontSettings();
                await customerPage.InitializeMedia();
                Logger.Info("[Settings] Customer screen refreshed with new settings");
            }
            else
            {
                Logger.Warning("[Settings] Customer screen window not found - fonts will apply when window opens");
            }

            // Test order data is sent even when no customer window was found.
            await SendTestOrderDataAsync();

            Logger.Info("[Settings] Test button clicked - COMPLETE");
        }
        catch (Exception ex)
        {
            // Only the alert title is localized, with "pt" as the default language; the message
            // text and button label are fixed.
            var currentLanguage = AppSettings.Get("AppLanguage", "pt");
            Logger.Error("[Settings] Test customer screen error", ex);
            await DisplayAlert(LocalizationHelper.GetText("Error", currentLanguage), $"Falha ao testar ecrã de cliente:\n{ex.Message}", "OK");
        }
    }
}
