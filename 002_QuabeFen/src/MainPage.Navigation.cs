using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using QuabeFen.Helpers;
using QuabeFen;
using Microsoft.Maui.Media;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Linq;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

#if WINDOWS
using Windows.UI.Input.Inking;
using Microsoft.Maui.Platform;
using Colors = Microsoft.UI.Colors;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
#endif

namespace QuabeFen;

public partial class MainPage : ContentPage
{
    private void LoadSettingsIntoUI()
    {
        try
        {
            bool isFullscreen = AppSettings.Get("IsFullscreen", false);
            if (FullscreenStartupSwitch != null)
            {
                FullscreenStartupSwitch.IsToggled = isFullscreen;
            }

            bool useXmlPrinters = AppSettings.Get("UseXmlPrinters", false);
            _originalXmlPrintersValue = useXmlPrinters;
            if (XmlPrintersSwitch != null)
            {
                XmlPrintersSwitch.IsToggled = useXmlPrinters;
            }

            bool enableFullLogging = AppSettings.Get("EnableFullLogging", false);
            if (FullLoggingSwitch != null)
            {
                FullLoggingSwitch.IsToggled = enableFullLogging;
            }

            string lastUrl = AppSettings.Get("LastUrl", "");
            if (UrlEntry != null)
            {
                UrlEntry.Text = lastUrl;
                Logger.Info($"LoadSettingsIntoUI - Setting URL field to saved value: '{lastUrl}'");
            }

            string language = AppSettings.Get("AppLanguage", "pt");
            int languageIndex = language switch
            {
                "pt" => 0,
                "en" => 1,
                "es" => 2,
                _ => 0
            };
            if (LanguagePicker != null)
            {
                LanguagePicker.SelectedIndex = languageIndex;
            }

            bool pinEnabled = QuabeFen.Helpers.PinHelper.IsPinEnabled();

            if (PinProtectionSwitch != null)
            {
                PinProtectionSwitch.IsToggled = pinEnabled;
            }
            if (PinEntryLabel != null)
            {
                PinEntryLabel.IsVisible = pinEnabled;
            }
            if (PinEntry != null)
            {
                PinEntry.IsVisible = pinEnabled;
                PinEntry.Text = "";
            }

            bool showCustomerScreen = AppSettings.Get("ShowCustomerScreen", false);
            if (ShowCustomerScreenSwitch != null)
            {
                ShowCustomerScreenSwitch.IsToggled = showCustomerScreen;
            }

            FontFamilyPicker.SelectedIndex = AppSettings.Get("FontFamilyIndex", 0);
            FontSizePicker.SelectedIndex = AppSettings.Get("FontSizeIndex", 0);
            FontWeightPicker.SelectedIndex = AppSettings.Get("FontWeightIndex", 1);
            NormalLineColorButton.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(AppSettings.Get("NormalBackgroundLineColor", "#FFFFFF"));
            NormalLineColorButton.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(AppSettings.Get("NormalTextLineColor", "#000000"));
            SelectedLineColorButton.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(AppSettings.Get("SelectedBackgroundLineColor", "#00FFFF"));
            SelectedLineColorButton.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(AppSettings.Get("SelectedTextLineColor", "#000000"));

            if (CustomerScreenNumberPicker != null)
            {
                CustomerScreenNumberPicker.Items.Clear();

                try
                {
                    var displays = MultiMonitorHelper.GetAllDisplays();
                    Logger.Info($"LoadSettingsIntoUI - Found {displays.Count} displays");
                    
                    for (int i = 0; i < displays.Count; i++)
                    {
                        string monitorName = $"Monitor {i + 1}";
                        CustomerScreenNumberPicker.Items.Add(monitorName);
                        Logger.Info($"LoadSettingsIntoUI - Added {monitorName}");
                    }

                    if (displays.Count == 0)
                    {
                        CustomerScreenNumberPicker.Items.Add("Monitor 1");
                        Logger.Warning("LoadSettingsIntoUI - No displays detected, added default Monitor 1");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("LoadSettingsIntoUI - Failed to enumerate displays", ex);
                    CustomerScreenNumberPicker.Items.Add("Monitor 1");
                }

                int customerScreenNumber = AppSettings.Get("CustomerScreenNumber", 1);
                Logger.Info($"LoadSettingsIntoUI - Attempting to select monitor index: {customerScreenNumber}");

                if (customerScreenNumber < CustomerScreenNumberPicker.Items.Count)
                {
                    CustomerScreenNumberPicker.SelectedIndex = customerScreenNumber;
                    Logger.Info($"LoadSettingsIntoUI - Selected monitor: {CustomerScreenNumberPicker.Items[customerScreenNumber]}");
                }
                else
                {
                    CustomerScreenNumberPicker.SelectedIndex = 0;
                    Logger.Info($"LoadSettingsIntoUI - Index {customerScreenNumber} out of range, defaulting to Monitor 1");
                }
            }

            if (CustomerScreenTemplatePicker != null)
            {
                int savedTemplate = AppSettings.Get("CustomerScreenTemplate", 0);
                CustomerScreenTemplatePicker.SelectedIndex = savedTemplate;
            }

            if (CustomerScreenLinesPicker != null)
            {
                CustomerScreenLinesPicker.Items.Clear();
                for (int i = 1; i <= 30; i++)
                {
                    CustomerScreenLinesPicker.Items.Add(i.ToString());
                }

                int linesPerColumn = AppSettings.Get("CustomerScreenLinesPerColumn", 25);
                CustomerScreenLinesPicker.SelectedIndex = linesPerColumn - 1;
            }

            if (CustomerScreenEffectPicker != null)
            {
                int savedEffect = AppSettings.Get("CustomerScreenEffect", 0);
                CustomerScreenEffectPicker.SelectedIndex = savedEffect;
                Logger.Info($"LoadSettingsIntoUI - Customer screen effect: {savedEffect}");
            }

            // Populate font family picker
            if (FontFamilyPicker != null)
            {
                FontFamilyPicker.Items.Clear();
                var fonts = new[] 
                { 
                    "Courier New (Monospace)", 
                    "Consolas (Monospace)", 
                    "Lucida Console (Monospace)", 
                    "Monaco (Monospace)", 
                    "Source Code Pro (Monospace)", 
                    "Arial", 
                    "Arial Narrow", 
                    "Verdana", 
                    "Tahoma", 
                    "Trebuchet MS", 
                    "Segoe UI", 
                    "Roboto", 
                    "Helvetica", 
                    "Georgia", 
                    "Times New Roman", 
                    "Impact" 
                };
                foreach (var font in fonts)
                {
                    FontFamilyPicker.Items.Add(font);
                }
                var savedFontIndex = AppSettings.Get("FontFamilyIndex", 0);
                if (savedFontIndex >= 0 && savedFontIndex < FontFamilyPicker.Items.Count)
                {
                    FontFamilyPicker.SelectedIndex = savedFontIndex;
                }
                else
                {
                    FontFamilyPicker.SelectedIndex = 0; // Default to first font
                }
                Logger.Info($"Font family picker populated with {FontFamilyPicker.Items.Count} options, selected: {savedFontIndex}");
            }

            // Populate font size picker
            if (FontSizePicker != null)
            {
                FontSizePicker.Items.Clear();
                FontSizePicker.Items.Add("Automatic");
                var sizes = new[] { 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30, 32, 36, 40, 44, 48, 52, 56, 60, 64, 72, 80, 96, 120 };
                foreach (var size in sizes)
                {
                    FontSizePicker.Items.Add($"{size}px");
                }
                var savedSizeIndex = AppSettings.Get("FontSizeIndex", 0);
                if (savedSizeIndex >= 0 && savedSizeIndex < FontSizePicker.Items.Count)
                {
                    FontSizePicker.SelectedIndex = savedSizeIndex;
                }
                else
                {
                    FontSizePicker.SelectedIndex = 0; // Default to "Automatic"
                }
                Logger.Info($"Font size picker populated with {FontSizePicker.Items.Count} options");
            }

            // Populate font weight picker
            if (FontWeightPicker != null)
            {
                FontWeightPicker.Items.Clear();
                FontWeightPicker.Items.Add("Normal");
                FontWeightPicker.Items.Add("Bold");
                FontWeightPicker.Items.Add("Extra Bold");
                var savedWeightIndex = AppSettings.Get("FontWeightIndex", 1);
                if (savedWeightIndex >= 0 && savedWeightIndex < FontWeightPicker.Items.Count)
                {
                    FontWeightPicker.SelectedIndex = savedWeightIndex;
                }
                else
                {
                    FontWeightPicker.SelectedIndex = 1; // Default to "Bold"
                }
                Logger.Info($"Font weight picker populated with {FontWeightPicker.Items.Count} options, selected: {savedWeightIndex}");
            }

            if (CustomerScreenNumberLabel != null)
            {
                CustomerScreenNumberLabel.IsVisible = showCustomerScreen;
            }
            if (CustomerScreenNumberPicker != null)
            {
                CustomerScreenNumberPicker.IsVisible = showCustomerScreen;
            }

            if (CustomerScreenTemplateLabel != null)
            {
                CustomerScreenTemplateLabel.IsVisible = showCustomerScreen;
            }
            if (CustomerScreenTemplatePicker != null)
            {
                CustomerScreenTemplatePicker.IsVisible = showCustomerScreen;
            }

            if (CustomerScreenLinesLabel != null)
            {
                CustomerScreenLinesLabel.IsVisible = showCustomerScreen;
            }
            if (CustomerScreenLinesPicker != null)
            {
                CustomerScreenLinesPicker.IsVisible = showCustomerScreen;
            }

            if (CustomerScreenEffectLabel != null)
            {
                CustomerScreenEffectLabel.IsVisible = showCustomerScreen;
            }
            if (CustomerScreenEffectPicker != null)
            {
                CustomerScreenEffectPicker.IsVisible = showCustomerScreen;
            }

            if (FontFamilyLabel != null)
            {
                FontFamilyLabel.IsVisible = showCustomerScreen;
            }
            if (FontFamilyPicker != null)
            {
                FontFamilyPicker.IsVisible = showCustomerScreen;
            }

            if (FontSizeLabel != null)
            {
                FontSizeLabel.IsVisible = showCustomerScreen;
            }
            if (FontSizePicker != null)
            {
                FontSizePicker.IsVisible = showCustomerScreen;
            }

            if (FontWeightLabel != null)
            {
                FontWeightLabel.IsVisible = showCustomerScreen;
            }
            if (FontWeightPicker != null)
            {
                FontWeightPicker.IsVisible = showCustomerScreen;
            }

            Logger.Info($"Customer screen toggle changed to: {showCustomerScreen}");
        }
        catch (Exception ex)
        {
            Logger.Error("Error loading settings into UI", ex);
        }
    }

    private async Task LoadInitialUrl()
    {
        Logger.Info("LoadInitialUrl started");

        try
        {
            await Task.Delay(3000);

            Logger.Info($"LoadInitialUrl after delay - _isFirstRun = {_isFirstRun}");

            if (MainWebView == null)
            {
                Logger.Error("MainWebView is null in LoadInitialUrl - cannot proceed");
                return;
            }

            string savedUrl = AppSettings.Get("LastUrl", "").Trim();
            Logger.Info($"LoadInitialUrl - savedUrl = '{savedUrl}'");

            if (!string.IsNullOrEmpty(savedUrl))
            {
                LoadUrlLikeApplyButton(savedUrl);
            }
            else
            {
                Logger.Info("No saved URL found. Loading blank page to verify WebView runtime.");
                // Load a blank page to verify WebView is working
                _isUserNavigation = false;
                string html = GetBlankPageHtml();
                string dataUri = $"data:text/html;charset=utf-8,{Uri.EscapeDataString(html)}";
                MainWebView.Source = dataUri;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error in LoadInitialUrl", ex);
        }
    }

    private void LoadUrlLikeApplyButton(string url)
    {
        try
        {
            if (MainWebView == null)
            {
                Logger.Error("LoadUrlLikeApplyButton - MainWebView is null");
                return;
            }

            // Enhanced URL validation with proper protocol
            string processedUrl = url;
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                processedUrl = "http://" + url;
            }

            // Strict URI validation
            if (!Uri.TryCreate(processedUrl, UriKind.Absolute, out Uri? validatedUri) ||
                (validatedUri.Scheme != Uri.UriSchemeHttp && validatedUri.Scheme != Uri.UriSchemeHttps))
            {
                Logger.Error($"Invalid URL in LoadUrlLikeApplyButton: {processedUrl}");
                return;
            }

            Logger.Info($"Loading URL: {processedUrl}");

            // Show loading indicator before navigation
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (LoadingView != null && LoadingLabel != null)
                    {
                        string language = AppSettings.Get("AppLanguage", "pt");
                        LoadingView.IsVisible = true;
                        LoadingView.Opacity = 1.0;
                        LoadingLabel.Text = LocalizationHelper.GetText("LoadingPage", language);
                        Logger.Info("Loading indicator shown");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Failed to show loading indicator: {ex.Message}");
                }
            });

            // Navigate directly without any delays
            _isUserNavigation = true;
            MainWebView.Source = processedUrl; // Let MAUI handle the navigation timing
            Logger.Info($"Navigation initiated to: {processedUrl}");
        }
        catch (Exception ex)
        {
            Logger.Error($"LoadUrlLikeApplyButton exception: {ex.Message}");
        }
    }

    private string GetBlankPageHtml()
    {
        return @"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <style>
        body {
            margin: 0;
            padding: 0;
            background-color: #DBDBDB;
            width: 100%;
            height: 100vh;
        }
    </style>
</head>
<body></body>
</html>";
    }

    #region Navigation Handling

    private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        try
        {
            Logger.Info($"Navigating to: {e.Url}");

            // Cancel any existing timeout
            _navigationTimeoutCts?.Cancel();
            _navigationTimeoutCts?.Dispose();
            _navigationTimeoutCts = null;

            // Configure navigation timeout (15 seconds) for user-initiated navigation
            if (_isUserNavigation && !string.IsNullOrEmpty(e.Url) &&
                !e.Url.StartsWith("data:text/html") &&
                !e.Url.StartsWith("about:blank"))
            {
                _navigationTimeoutCts = new CancellationTokenSource();
                var timeoutToken = _navigationTimeoutCts.Token;
                var ctsToDispose = _navigationTimeoutCts; // Capture for cleanup
                int timeoutMs = 15000; // 15 seconds
                Logger.Info($"Starting {timeoutMs}ms navigation timeout for: {e.Url}");

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(timeoutMs, timeoutToken);

                    if (!timeoutToken.IsCancellationRequested && _isUserNavigation)
                    {
                        Logger.Warning($"Navigation timeout ({timeoutMs}ms) for: {e.Url}");

                        // Get localized timeout message
                        string language = AppSettings.Get("AppLanguage", "pt");
                        string timeoutMessage = LocalizationHelper.GetText("NavigationTimeout", language);

                        // Show timeout error on main thread
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                // Ensure WebView is shown if validation was complete
                                if (_isValidationComplete && !_hasShownWebView)
                                {
                                    _hasShownWebView = true;
                                    ShowWebViewContent();
                                }

                                // Cancel the timed-out navigation
                                if (MainWebView != null)
                                {
                                    _isUserNavigation = false;
                                    string blankHtml = GetBlankPageHtml();
                                    string dataUri = $"data:text/html;charset=utf-8,{Uri.EscapeDataString(blankHtml)}";
                                    MainWebView.Source = dataUri;
                                }

                                ShowNavigationError(timeoutMessage, e.Url);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Error showing timeout error", ex);
                            }
                        });
                    }
                }
                catch (TaskCanceledException)
                {
                    // Normal - navigation completed or another navigation started
                    Logger.Debug($"Navigation timeout cancelled for: {e.Url}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error in timeout monitoring task", ex);
                }
                finally
                {
                    // The field lets go of the source too, or the next Cancel would hit it disposed
                    Interlocked.CompareExchange(ref _navigationTimeoutCts, null, ctsToDispose);
                    ctsToDispose?.Dispose();
                }
            }, timeoutToken);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Navigation start error", ex);
        }
    }

    private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        try
        {
            Logger.Info($"OnWebViewNavigated: Result={e.Result}, URL={e.Url}, UserNavigation={_isUserNavigation}");

            // Cancel timeout monitoring task
            _navigationTimeoutCts?.Cancel();
            _navigationTimeoutCts?.Dispose();
            _navigationTimeoutCts = null;

            if (e.Result == WebNavigationResult.Success)
            {
                if (_isUserNavigation && !string.IsNullOrEmpty(e.Url) &&
                    !e.Url.StartsWith("data:text/html"))
                {
                    Logger.Info($"Successfully navigated to: {e.Url}");
                }

                // Hide loading screen when we get any successful navigation result
                if (_isValidationComplete && !_hasShownWebView)
                {
                    _hasShownWebView = true;
                    Logger.Info("Validation complete and webpage loaded - hiding loading screen");
                    ShowWebViewContent();
                }

                // Setup iframe monitoring if customer screen is enabled
                if (AppSettings.Get("ShowCustomerScreen", false))
                {
                    SetupIframeMonitoring();
                }
            }
            else if (_isUserNavigation && !string.IsNullOrEmpty(e.Url))
            {
                Logger.Warning($"Navigation failed with result: {e.Result} for URL: {e.Url}");

                // Display navigation error to user
                string language = AppSettings.Get("AppLanguage", "pt");
                string errorMessage = e.Result switch
                {
                    WebNavigationResult.Cancel => LocalizationHelper.GetText("NavigationCancelled", language),
                    WebNavigationResult.Timeout => LocalizationHelper.GetText("NavigationTimeout", language),
                    WebNavigationResult.Failure => LocalizationHelper.GetText("NavigationFailure", language),
                    _ => LocalizationHelper.GetText("NavigationUnknownError", language)
                };

                // Ensure loading screen is hidden to show the error
                if (_isValidationComplete && !_hasShownWebView)
                {
                    _hasShownWebView = true;
                    ShowWebViewContent();
                }

                // Show error overlay on main thread
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (MainWebView != null)
                    {
                        _isUserNavigation = false; // Prevent recursive error handling
                        string errorHtml = GetBlankPageHtml();
                        string dataUri = $"data:text/html;charset=utf-8,{Uri.EscapeDataString(errorHtml)}";
                        MainWebView.Source = dataUri;
                    }

                    ShowNavigationError(errorMessage, e.Url);
                });
            }

            // Reset user navigation flag after navigation completes
            _isUserNavigation = false;
        }
        catch (Exception ex)
        {
            Logger.Error($"Navigation completion error", ex);
            _isUserNavigation = false; // Reset on error
            _navigationTimeoutCts?.Cancel();
            _navigationTimeoutCts?.Dispose();
            _navigationTimeoutCts = null;
        }
    }

    private void OnShowCustomerScreenToggled(object sender, ToggledEventArgs e)
    {
        try
        {
            if (CustomerScreenNumberLabel != null)
                CustomerScreenNumberLabel.IsVisible = e.Value;
            if (CustomerScreenNumberPicker != null)
                CustomerScreenNumberPicker.IsVisible = e.Value;

            if (CustomerScreenTemplateLabel != null)
                CustomerScreenTemplateLabel.IsVisible = e.Value;
            if (CustomerScreenTemplatePicker != null)
                CustomerScreenTemplatePicker.IsVisible = e.Value;

            if (CustomerScreenLinesLabel != null)
                CustomerScreenLinesLabel.IsVisible = e.Value;
            if (CustomerScreenLinesPicker != null)
                CustomerScreenLinesPicker.IsVisible = e.Value;

            if (CustomerScreenEffectLabel != null)
                CustomerScreenEffectLabel.IsVisible = e.Value;
            if (CustomerScreenEffectPicker != null)
                CustomerScreenEffectPicker.IsVisible = e.Value;

            // Font customization options
            if (FontFamilyLabel != null)
                FontFamilyLabel.IsVisible = e.Value;
            if (FontFamilyPicker != null)
                FontFamilyPicker.IsVisible = e.Value;

            if (FontSizeLabel != null)
                FontSizeLabel.IsVisible = e.Value;
            if (FontSizePicker != null)
                FontSizePicker.IsVisible = e.Value;

            if (FontWeightLabel != null)
                FontWeightLabel.IsVisible = e.Value;
            if (FontWeightPicker != null)
                FontWeightPicker.IsVisible = e.Value;

            Logger.Info($"Customer screen toggle changed to: {e.Value}");
        }
        catch (Exception ex)
        {
            Logger.Error("Error toggling customer screen", ex);
        }
    }

    private async void SetupIframeMonitoring()
    {
        try
        {
            if (MainWebView?.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 platformWebView)
            {
                Logger.Info("MainPage - PlatformView is not WebView2 yet, skipping iframe setup");
                return;
            }

            // CoreWebView2 is initialized asynchronously by MAUI; poll until ready
            const int maxWaitMs = 5000;
            const int pollIntervalMs = 150;
            int elapsedMs = 0;
            while (platformWebView.CoreWebView2 == null && elapsedMs < maxWaitMs)
            {
                await Task.Delay(pollIntervalMs);
                elapsedMs += pollIntervalMs;
            }

            if (platformWebView.CoreWebView2 == null)
            {
                Logger.Warning($"MainPage - CoreWebView2 not available after {maxWaitMs}ms, skipping iframe setup");
                return;
            }

            // Remove any existing handler before adding (cleanup stale subscription)
            platformWebView.CoreWebView2.FrameNavigationCompleted -= OnIframeNavigationCompleted;
            platformWebView.CoreWebView2.WebMessageReceived -= OnWebView2MessageReceived;

            // Subscribe to iframe navigation events
            platformWebView.CoreWebView2.FrameNavigationCompleted += OnIframeNavigationCompleted;
            // Receive change notifications from QuabeFenObserver.js (MutationObserver messages)
            platformWebView.CoreWebView2.WebMessageReceived += OnWebView2MessageReceived;
            Logger.Info("MainPage - Iframe navigation monitoring setup complete");
        }
        catch (Exception ex)
        {
            Logger.Error("MainPage - Failed to setup iframe monitoring", ex);
        }
    }

    private void OnIframeNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            if (!e.IsSuccess)
            {
                Logger.Warning($"MainPage - Iframe navigation failed with status: {e.HttpStatusCode}");
                return;
            }

            Logger.Info($"MainPage - Iframe (POS.aspx) loaded, wiring observer...");

            // Delay very briefly to allow iframe DOM/polygons to exist
            _ = Task.Run(async () =>
            {
                await Task.Delay(1200);
                await MainThread.InvokeOnMainThreadAsync(async () => await RefreshFooterAndHeaderDataInternalAsync());
            });
        }
        catch (Exception ex)
        {
            Logger.Error("MainPage - Error in iframe navigation handler", ex);
        }
    }

    private async void OnWebView2MessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string message = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(message)) return;

            _lastObserverMessageUtc = DateTime.UtcNow;

            // Expected payload: JSON string
            if (message.StartsWith("{"))
            {
                using var doc = JsonDocument.Parse(message);
                if (doc.RootElement.TryGetProperty("type", out var typeProp) && typeProp.GetString() == "orderChanged")
                {
                    if (doc.RootElement.TryGetProperty("payload", out var payloadProp))
                    {
                        string payload = payloadProp.GetRawText();
                        await UpdateCustomerScreenDisplay(payload);
                        Logger.Debug($"MainPage - Customer screen updated via observer");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("MainPage - WebMessageReceived handling failed", ex);
        }
    }

    private void CleanupIframeMonitoring()
    {
        try
        {
            if (MainWebView?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 platformWebView)
            {
                if (platformWebView.CoreWebView2 != null)
                {
                    platformWebView.CoreWebView2.FrameNavigationCompleted -= OnIframeNavigationCompleted;
                    platformWebView.CoreWebView2.WebMessageReceived -= OnWebView2MessageReceived;
                    Logger.Info("MainPage - Iframe monitoring cleaned up");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("MainPage - Failed to cleanup iframe monitoring", ex);
        }
    }

    private async Task UpdateCustomerScreenDisplay(string orderJson)
    {
        try
        {
            await UpdateCustomerScreenAsync(orderJson);
            Logger.Info("UpdateCustomerScreenDisplay - Customer screen updated");
        }
        catch (Exception ex)
        {
            Logger.Error("UpdateCustomerScreenDisplay - Error updating customer screen", ex);
        }
    }

    // --- Unified error display methods ---
    private void ShowErrorWithSettings(string title, string message, string details = "")
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                string language = AppSettings.Get("AppLanguage", "pt");

                if (ErrorTitleLabel != null) ErrorTitleLabel.Text = title;
                if (ErrorMessageLabel != null) ErrorMessageLabel.Text = message;
                if (ErrorUrlLabel != null) ErrorUrlLabel.Text = details;

                _currentErrorButtonMode = ErrorButtonMode.Settings;
                if (ErrorConfigButton != null)
                    ErrorConfigButton.Text = LocalizationHelper.GetText("ConfigSettings", language);

                if (ErrorOverlay != null)
                    ErrorOverlay.IsVisible = true;

                Logger.Info($"Error overlay (with Settings) displayed: {title}");
            });
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to show error overlay with settings", ex);
        }
    }

    private void ShowErrorWithOK(string title, string message, string details = "")
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (ErrorTitleLabel != null) ErrorTitleLabel.Text = title;
                if (ErrorMessageLabel != null) ErrorMessageLabel.Text = message;
                if (ErrorUrlLabel != null) ErrorUrlLabel.Text = details;

                _currentErrorButtonMode = ErrorButtonMode.OK;
                if (ErrorConfigButton != null)
                    ErrorConfigButton.Text = "OK";

                if (ErrorOverlay != null)
                    ErrorOverlay.IsVisible = true;

                Logger.Info($"Error overlay (with OK) displayed: {title}");
            });
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to show error overlay with OK", ex);
        }
    }

    private void ShowNavigationError(string errorMessage, string? failedUrl)
    {
        string language = AppSettings.Get("AppLanguage", "pt");
        ShowErrorWithSettings(
            LocalizationHelper.GetText("NavigationError", language),
            errorMessage,
            failedUrl
        );
    }

    private void OnErrorConfigClicked(object sender, EventArgs e)
    {
        try
        {
            if (ErrorOverlay != null)
                ErrorOverlay.IsVisible = false;

            if (_currentErrorButtonMode == ErrorButtonMode.Settings)
            {
                if (ConfigOverlay != null)
                {
                    ConfigOverlay.IsVisible = true;
                    LoadSettingsIntoUI();
                }
                Logger.Info("Config opened from error modal");
            }
            else
            {
                Logger.Info("Error modal closed with OK");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error handling error button click", ex);
        }
    }

    #endregion

    private void OnLanguageChanged(object sender, EventArgs e)
    {
        try
        {
            if (LanguagePicker?.SelectedIndex >= 0)
            {
                string language = LanguagePicker.SelectedIndex switch
                {
                    0 => "pt",
                    1 => "en",
                    2 => "es",
                    _ => "pt"
                };

                AppSettings.Set("AppLanguage", language);
                ApplyLanguageToControls(language);
                Logger.Info($"Language changed to: {language}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Language change error", ex);
        }
    }
}
