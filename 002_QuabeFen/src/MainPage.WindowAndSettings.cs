using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using QuabeFen.Config;
using QuabeFen.Helpers;
using QuabeFen.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml;
using Windows.Graphics;
#endif

namespace QuabeFen
{
    public partial class MainPage : ContentPage
    {
        private string GetApplicationTitle(string languageCode)
        {
            var appName = LocalizationHelper.GetText("AppName", languageCode);
            var titleTemplate = LocalizationHelper.GetText("AppTitle", languageCode);

            // Get version from assembly
            var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            var versionString = $"{version.Major}.{version.Minor}.{version.Build}";

            var formattedTitle = string.Format(titleTemplate, appName, versionString);
            return string.Format(formattedTitle, ""); // Remove placeholder for brand
        }

        private void ApplyLanguageToControls(string languageCode)
        {
            try
            {
                // Update header labels
                var title = GetApplicationTitle(languageCode);

                // Update the main application title
                SetWindowTitle(title);

                // Update header
                if (HeaderLabel != null)
                {
                    HeaderLabel.Text = title;
                }

                // Update navigation controls
                if (UrlLabel != null)
                {
                    UrlLabel.Text = LocalizationHelper.GetText("UrlLabel", languageCode);
                }
                
                // Update config labels
                if (FullscreenLabel != null)
                {
                    FullscreenLabel.Text = LocalizationHelper.GetText("FullscreenLabel", languageCode);
                }
                
                if (XmlPrintersLabel != null)
                {
                    XmlPrintersLabel.Text = LocalizationHelper.GetText("XmlPrintersLabel", languageCode);
                }
                
                if (FullLoggingLabel != null)
                {
                    FullLoggingLabel.Text = LocalizationHelper.GetText("FullLoggingLabel", languageCode);
                }
                
                if (LanguageLabel != null)
                {
                    LanguageLabel.Text = LocalizationHelper.GetText("LanguageLabel", languageCode);
                }
                
                // Update button texts
                if (ExitButton != null)
                {
                    ExitButton.Text = LocalizationHelper.GetText("ExitButton", languageCode);
                }
                
                if (CancelButton != null)
                {
                    CancelButton.Text = LocalizationHelper.GetText("CancelButton", languageCode);
                }
                
                if (ApplyButton != null)
                {
                    ApplyButton.Text = LocalizationHelper.GetText("ApplyButton", languageCode);
                }
                
                // Update URL entry placeholder
                if (UrlEntry != null)
                {
                    UrlEntry.Placeholder = LocalizationHelper.GetText("UrlPlaceholder", languageCode);
                }

                // Update status label if it contains "Ready"
                if (StatusLabel != null && StatusLabel.Text.Contains("Ready"))
                {
                    StatusLabel.Text = "🌐 " + LocalizationHelper.GetText("Ready", languageCode);
                }

                // Update loading labels
                if (LoadingLabel != null)
                {
                    LoadingLabel.Text = LocalizationHelper.GetText("LoadingTitle", languageCode);
                }
                
                if (LoadingSubtitleLabel != null)
                {
                    LoadingSubtitleLabel.Text = LocalizationHelper.GetText("LoadingSubtitle", languageCode);
                }
                
                // Update install dependencies button
                if (ManualInstallButton != null)
                {
                    ManualInstallButton.Text = LocalizationHelper.GetText("DownloadButton", languageCode);
                }
                
                // Update force revalidation button
                if (ForceRevalidationButton != null)
                {
                    ForceRevalidationButton.Text = LocalizationHelper.GetText("ForceRevalidationButton", languageCode);
                }

                // Update error button if visible
                if (ErrorOverlay != null && ErrorOverlay.IsVisible)
                {
                    if (_currentErrorButtonMode == ErrorButtonMode.Settings)
                    {
                        if (ErrorConfigButton != null)
                        {
                            ErrorConfigButton.Text = LocalizationHelper.GetText("ConfigSettings", languageCode);
                        }
                    }
                    else
                    {
                        if (ErrorConfigButton != null)
                        {
                            ErrorConfigButton.Text = "OK";
                        }
                    }
                }

                // Update tab labels
                if (GeneralTabButton != null)
                {
                    GeneralTabButton.Text = LocalizationHelper.GetText("TabGeneral", languageCode);
                }
                
                if (CustomerScreenTabButton != null)
                {
                    CustomerScreenTabButton.Text = LocalizationHelper.GetText("TabCustomerScreen", languageCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error applying language to controls", ex);
            }
        }

        private void SetWindowTitle(string title)
        {
            try
            {
                // Method 1: Update MAUI page title
                this.Title = title;

                // Method 2: Update the native window title bar
                UpdateWindowTitle(title);
                
                // Method 3: Add delayed update to ensure title sticks
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        this.Title = title;
                    });
                });
            }
            catch (Exception ex)
            {
                Logger.Error("SetWindowTitle error", ex);
            }
        }


        private void ToggleWindowFullscreen()
        {
            try
            {
                // Always toggles and saves the persistent setting

                // Get the *current* state from settings instead of AppWindow
                bool currentSettingState = AppSettings.Get("IsFullscreen", false);
                bool newState = !currentSettingState;

                // Leaving fullscreen saves first: the position restore below reads the setting
                if (!newState) AppSettings.Set("IsFullscreen", false);
                
                // Apply the new state to the window
                SetWindowFullscreen(newState);

                // ALWAYS save the new state to persistent settings
                AppSettings.Set("IsFullscreen", newState);

                // Update config checkbox if it's open
                if (FullscreenStartupSwitch != null)
                {
                    FullscreenStartupSwitch.IsToggled = newState;
                }

                Logger.Info($"Fullscreen toggled to: {newState}");
            }
            catch (Exception ex)
            {
                Logger.Error("Fullscreen toggle error", ex);
            }
        }
        
        private void HookupWindowEvents()
        {
            try
            {
                if (_windowEventsHooked) return;
                    
                var window = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                var nativeWindow = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                
                if (nativeWindow != null)
                {
                    // Hook window closing events
                    nativeWindow.Closed += (s, e) => {
                        Logger.Info("Window.Closed event fired - saving position");
                        SaveWindowPosition();
                    };
                    
                    // Also hook AppWindow closing if available
                    if (nativeWindow.AppWindow != null)
                    {
                        nativeWindow.AppWindow.Closing += (s, e) => {
                            Logger.Info("AppWindow.Closing event fired - saving position");
                            SaveWindowPosition();
                        };
                    }
                    
                    _windowEventsHooked = true;
                    Logger.Info("Window closing events hooked up successfully");
                }
                else
                {
                    Logger.Warning("Could not hook window events - window not available");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to hook up window closing events", ex);
            }
        }

        private void SaveWindowPosition()
        {
            try
            {
                var window = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                var nativeWindow = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                
                if (nativeWindow != null)
                {
                    var appWindow = nativeWindow.AppWindow;
                    if (appWindow != null)
                    {
                        bool isFullscreen = AppSettings.Get("IsFullscreen", false);

                        // Save position and size (only when not in persistent fullscreen)
                        if (!isFullscreen) 
                        {
                            var position = appWindow.Position;
                            var size = appWindow.Size;
                            
                            AppSettings.Set("WindowX", position.X);
                            AppSettings.Set("WindowY", position.Y);
                            AppSettings.Set("WindowWidth", size.Width);
                            AppSettings.Set("WindowHeight", size.Height);
                            
                            Logger.Info($"Window position saved: X={position.X}, Y={position.Y}, W={size.Width}, H={size.Height}");
                        }
                        else
                        {
                            Logger.Info("Fullscreen mode - window position not saved");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save window position", ex);
            }
        }

        private void RestoreWindowPosition()
        {
            try
            {
                // Check if fullscreen is enabled
                bool isFullscreen = AppSettings.Get("IsFullscreen", false);
                
                if (isFullscreen)
                {
                    // In fullscreen mode, don't restore size/position
                    // SetWindowFullscreen will handle the window positioning
                    Logger.Info("Fullscreen mode enabled - skipping position restore");
                    return;
                }

                var window = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                var nativeWindow = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                
                if (nativeWindow != null)
                {
                    var appWindow = nativeWindow.AppWindow;
                    if (appWindow != null)
                    {
                        // Get saved position and size
                        int savedX = AppSettings.Get("WindowX", -1);
                        int savedY = AppSettings.Get("WindowY", -1);
                        int savedWidth = AppSettings.Get("WindowWidth", 1200); // Default to wider layout
                        int savedHeight = AppSettings.Get("WindowHeight", 800);

                        if (savedX >= 0 && savedY >= 0)
                        {
                            // Get the display area for position validation
                            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
                            
                            if (displayArea != null)
                            {
                                var workArea = displayArea.WorkArea;
                                
                                // Ensure the saved position is still valid (within screen bounds)
                                int maxX = workArea.X + workArea.Width - Math.Min(savedWidth, workArea.Width);
                                int maxY = workArea.Y + workArea.Height - Math.Min(savedHeight, workArea.Height);
                                
                                int validX = Math.Max(workArea.X, Math.Min(savedX, maxX));
                                int validY = Math.Max(workArea.Y, Math.Min(savedY, maxY));
                                
                                // Limit window size to the work area
                                int validWidth = Math.Min(savedWidth, workArea.Width);
                                int validHeight = Math.Min(savedHeight, workArea.Height);
                                
                                // Apply position and size
                                var rect = new Windows.Graphics.RectInt32(validX, validY, validWidth, validHeight);
                                appWindow.MoveAndResize(rect);
                                
                                Logger.Info($"Window position restored: X={validX}, Y={validY}, W={validWidth}, H={validHeight}");
                            }
                            else
                            {
                                // Fallback: just resize without position validation
                                appWindow.Resize(new Windows.Graphics.SizeInt32(savedWidth, savedHeight));
                                Logger.Info($"Window size restored (no position): W={savedWidth}, H={savedHeight}");
                            }
                        }
                        else
                        {
                            // No saved position, just apply default size
                            appWindow.Resize(new Windows.Graphics.SizeInt32(savedWidth, savedHeight));
                            Logger.Info($"Default window size applied: W={savedWidth}, H={savedHeight}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to restore window position", ex);
            }
        }
        
        private void SetWindowFullscreen(bool fullscreen)
        {
            try
            {
                var window = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                var nativeWindow = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                
                if (nativeWindow != null)
                {
                    var appWindow = nativeWindow.AppWindow;
                    
                    if (fullscreen)
                    {
                        // Save current position before going fullscreen (only if not already in fullscreen)
                        if (appWindow.Presenter is OverlappedPresenter)
                        {
                            SaveWindowPosition();
                        }
                        
                        // Go fullscreen - remove borders and title bar
                        var presenter = appWindow.Presenter as OverlappedPresenter;
                        if (presenter != null)
                        {
                            presenter.SetBorderAndTitleBar(false, false);
                            presenter.IsResizable = false;
                            presenter.IsMaximizable = false;
                            presenter.IsMinimizable = false;
                        }
                        
                        // Maximize to fill screen
                        var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
                        if (displayArea != null)
                        {
                            appWindow.MoveAndResize(displayArea.OuterBounds);
                        }
                    }
                    else
                    {
                        // Exit fullscreen - restore normal window
                        var presenter = appWindow.Presenter as OverlappedPresenter;
                        if (presenter != null)
                        {
                            presenter.SetBorderAndTitleBar(true, true);
                            presenter.IsResizable = true;
                            presenter.IsMaximizable = true;
                            presenter.IsMinimizable = true;
                        }
                        
                        // Restore saved position and size (handled by RestoreWindowPosition)
                        RestoreWindowPosition();
                        
                        // Re-apply window title after fullscreen change using localization
                        var currentLanguage = AppSettings.Get("AppLanguage", "pt");
                        var title = GetApplicationTitle(currentLanguage);
                        nativeWindow.Title = title;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Window resize error", ex);
            }
        }

        #region Config Overlay Events

        private void OnConfigClicked(object sender, EventArgs e)
        {
            try
            {
                ConfigOverlay.IsVisible = !ConfigOverlay.IsVisible;
                if (ConfigOverlay.IsVisible)
                {
                    LoadSettingsIntoUI();
                }
                Logger.Info($"Config overlay toggled: {ConfigOverlay.IsVisible}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error opening config", ex);
            }
        }

        private void OnFullscreenStartupToggled(object sender, ToggledEventArgs e)
        {
            try
            {
                AppSettings.Set("IsFullscreen", e.Value);
                Logger.Info($"Fullscreen startup setting changed to: {e.Value}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving fullscreen setting", ex);
            }
        }

        private void OnFullLoggingToggled(object sender, ToggledEventArgs e)
        {
            try
            {
                AppSettings.Set("EnableFullLogging", e.Value);
                Logger.Info($"Full logging setting changed to: {e.Value} ({Logger.GetLoggingStatus()})");
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving logging setting", ex);
            }
        }

        private void OnXmlPrintersToggled(object sender, ToggledEventArgs e)
        {
            try
            {
                // Settings are saved only when user clicks Apply button
                // This prevents automatic application without user confirmation
                Logger.Info($"XML printers toggle changed to: {e.Value} (will be applied when user clicks Apply)");
            }
            catch (Exception ex)
            {
                Logger.Error("Error handling XML printers toggle", ex);
            }
        }

        // Language codes in LanguagePicker order; the panel has no "set as default language" box, so it stays unchecked
        private readonly List<LanguageOption> _languages = [new("pt"), new("en"), new("es")];
        private readonly Microsoft.Maui.Controls.CheckBox LanguageSetDefaultCheckBox = new();

        private async void OnOkApplyClicked(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Apply button clicked - saving settings");

                // Get current selected language from UI
                var currentLanguage = (LanguagePicker.SelectedIndex >= 0 && LanguagePicker.SelectedIndex < _languages.Count)
                    ? _languages[LanguagePicker.SelectedIndex].Code
                    : "pt";

                Logger.Info($"Language selection - Current: {AppSettings.Get("AppLanguage", "pt")}, Selected: {currentLanguage}");

                // Apply all settings
                await SettingsHandler.ApplyAllSettingsAsync(this);

                // Check if user checked "Set as default language" and save to Settings.ini
                bool isLanguageChange = AppSettings.Get("AppLanguage", "pt") != currentLanguage;
                if (isLanguageChange && LanguageSetDefaultCheckBox.IsChecked)
                {
                    Logger.Info("User checked 'Set as default language' - saving to Settings.ini");

                    // Update [QuabeFen] Language in Settings.ini
                    var settingsHandler = new Services.SettingsHandler();
                    settingsHandler.SaveLanguageSetting(currentLanguage);

                    Logger.Info($"Language '{currentLanguage}' saved to [QuabeFen] section in Settings.ini");
                }

                // Close overlay
                ConfigOverlay.IsVisible = false;

                Logger.Info($"Settings applied successfully - overlay closed");
            }
            catch (Exception ex)
            {
                Logger.Error("Error applying settings", ex);
                ConfigOverlay.IsVisible = false;
            }
        }
        
        #endregion

        #region Window Controls
        
        private void OnConfigButtonClicked(object sender, EventArgs e)
        {
            try
            {
                // Check if PIN is enabled
                if (QuabeFen.Helpers.PinHelper.IsPinEnabled())
                {
                    // Show PIN keypad first
                    ShowPinKeypad(isForConfig: true);
                }
                else
                {
                    // No PIN, open config directly
                    OnConfigClicked(sender, e);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error opening config with PIN check", ex);
            }
        }

        private void OnWindowFullscreenToggle(object sender, EventArgs e)
        {
            ToggleWindowFullscreen();
        }
        
        private void OnCloseConfigClicked(object sender, EventArgs e)
        {
            ConfigOverlay.IsVisible = false;
        }
        
        #endregion

        #region Navigation Events

        private void OnGoClicked(object sender, EventArgs e)
        {
            try
            {
                var url = UrlEntry?.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(url))
                {
                    Logger.Info("Empty URL entered");
                    return;
                }

                // Ensure URL has protocol
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = "http://" + url;
                }

                // Validate the URL is well-formed
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || 
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    Logger.Error($"Invalid URL format: {url}", null);
                    return;
                }
                
                // Save this as the last typed URL
                AppSettings.Set("LastUrl", url);

                // Mark as user navigation to prevent OnNavigating interference
                _isUserNavigation = true;

                MainWebView.Source = url;
                Logger.Info($"Navigating to: {url}");
            }
            catch (Exception ex)
            {
                Logger.Error("Navigation error", ex);
            }
        }
        
        private void OnExitAppClicked(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Application exit requested via Exit button");
                
                // Save window position before exiting
                SaveWindowPosition();
                
                // Give a moment for async operations
                Task.Delay(100).Wait();
                
                // Exit the application
                Microsoft.Maui.Controls.Application.Current?.Quit();
            }
            catch (Exception ex)
            {
                Logger.Error("Exit error", ex);
            }
        }
        
        private void OnCancelClicked(object sender, EventArgs e)
        {
            try
            {
                // Close the config overlay
                if (ConfigOverlay != null)
                {
                    ConfigOverlay.IsVisible = false;
                }
                
                Logger.Info("Config cancelled by user");
            }
            catch (Exception ex)
            {
                Logger.Error("Cancel error", ex);
            }
        }

        #endregion

        #region Lifecycle Events

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            Logger.Info("OnAppearing called");
            
            // Check keyboard availability for virtual keyboard
            CheckKeyboardAvailability();

            // Order messages again after OnDisappearing cleaned the monitoring up
            if (AppSettings.Get("ShowCustomerScreen", false)) SetupIframeMonitoring();
            
            // Initialize window when the page appears (window should be ready now)
            _ = Task.Run(async () =>
            {
                // Multiple attempts with increasing delays to ensure window is ready
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    await Task.Delay(attempt * 500); // 0.5s, 1s, 1.5s, 2s, 2.5s
                    
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // Try to hook up window events (will succeed when window is available)
                            if (!_windowEventsHooked)
                            {
                                Logger.Info($"Attempting to hook window events (attempt {attempt})");
                                HookupWindowEvents();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"Window event hookup attempt {attempt} failed: {ex.Message}");
                        }
                    });
                    
                    // Break early if window events are successfully hooked
                    if (_windowEventsHooked)
                        break;
                }

                // Final title application after a longer delay
                await Task.Delay(1000);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        // Check if starting in fullscreen mode
                        bool isFullscreen = AppSettings.Get("IsFullscreen", false);
                        if (isFullscreen)
                        {
                            SetWindowFullscreen(true);
                        }

                        // Re-apply the correct window title after restoration
                        var currentLanguage = AppSettings.Get("AppLanguage", "pt");
                        var title = GetApplicationTitle(currentLanguage);
                        SetWindowTitle(title);
                        
                        Logger.Info($"OnAppearing: Window setup completed - Title: {title}, Fullscreen: {isFullscreen}, Events hooked: {_windowEventsHooked}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("OnAppearing error", ex);
                    }
                });
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            
            try
            {
                // Clean up standard navigation timeout CTS
                _navigationTimeoutCts?.Cancel();
                _navigationTimeoutCts?.Dispose();
                _navigationTimeoutCts = null;
                
                // Clean up OSK closing timer/event to prevent leaks/warnings
                QuabeFen.Helpers.OskHelper.CloseOSK(); 
                
                // Clean up iframe monitoring
                CleanupIframeMonitoring();
                
                Logger.Info("MainPage resources cleaned up");
            }
            catch (Exception ex)
            {
                Logger.Error("Error during page cleanup", ex);
            }
        }

        #endregion

        #region PIN Protection Events

        private void OnPinProtectionToggled(object sender, ToggledEventArgs e)
        {
            try
            {
                // Show/hide PIN entry field based on toggle state
                if (PinEntryLabel != null)
                {
                    PinEntryLabel.IsVisible = e.Value;
                }
                
                if (PinEntry != null)
                {
                    PinEntry.IsVisible = e.Value;
                    
                    // Clear PIN entry
                    PinEntry.Text = "";
                }
                
                Logger.Info($"PIN protection toggled: {e.Value}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error toggling PIN protection", ex);
            }
        }

        private void ShowPinKeypad(bool isForConfig)
        {
            try
            {
                _isPinEntryForConfig = isForConfig;
                _enteredPin = "";

                var currentLanguage = AppSettings.Get("AppLanguage", "pt");

                // Update text
                if (PinKeypadTitle != null)
                {
                    PinKeypadTitle.Text = LocalizationHelper.GetText("PinKeypadTitle", currentLanguage);
                }
                if (PinKeypadCancel != null)
                {
                    PinKeypadCancel.Text = LocalizationHelper.GetText("CancelButton", currentLanguage);
                }

                // Clear display
                if (PinDisplay != null)
                {
                    PinDisplay.Text = "";
                }

                // Show overlay
                if (PinKeypadOverlay != null)
                {
                    PinKeypadOverlay.IsVisible = true;
                    
                    // Hook up keyboard event handler
                    HookPinKeypadKeyboardEvents();
                }

                Logger.Info($"PIN keypad shown (for config: {isForConfig})");
            }
            catch (Exception ex)
            {
                Logger.Error("Error showing PIN keypad", ex);
            }
        }

        // Hook WinUI keyboard events for PIN keypad without focusing WebView
        private void HookPinKeypadKeyboardEvents()
        {
            try
            {
                // Get WinUI Window and hook KeyDown on content
                var window = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                var nativeWindow = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                
                if (nativeWindow != null)
                {
                    _keyDownHandler = (sender, args) =>
                    {
                        try
                        {
                            if (PinKeypadOverlay == null || !PinKeypadOverlay.IsVisible)
                                return;
                            
                            // Capture key immediately to avoid object disposal
                            var key = args.Key;
                            Logger.Debug($"Key pressed on PIN keypad: {key}");
                            
                            // Numbers 0-9 (VirtualKey.Number0-9 = 48-57)
                            // Note: VirtualKey represents the physical key, not the character
                            if (key >= Windows.System.VirtualKey.Number0 && key <= Windows.System.VirtualKey.Number9)
                            {
                                int digit = key - Windows.System.VirtualKey.Number0;
                                if (_enteredPin.Length < 6)
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        _enteredPin += digit.ToString();
                                        UpdatePinDisplay();
                                    });
                                    Logger.Debug($"PIN digit added: {digit}");
                                }
                                args.Handled = true;
                            }
                            // Numpad 0-9 (VirtualKey.NumberPad0-9 = 96-105)
                            else if (key >= Windows.System.VirtualKey.NumberPad0 && key <= Windows.System.VirtualKey.NumberPad9)
                            {
                                int digit = key - Windows.System.VirtualKey.NumberPad0;
                                if (_enteredPin.Length < 6)
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        _enteredPin += digit.ToString();
                                        UpdatePinDisplay();
                                    });
                                    Logger.Debug($"PIN digit added (numpad): {digit}");
                                }
                                args.Handled = true;
                            }
                            // Backspace
                            else if (key == Windows.System.VirtualKey.Back)
                            {
                                if (_enteredPin.Length > 0)
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        _enteredPin = _enteredPin.Substring(0, _enteredPin.Length - 1);
                                        UpdatePinDisplay();
                                    });
                                    Logger.Debug("PIN digit removed (backspace)");
                                }
                                args.Handled = true;
                            }
                            // Enter/Confirm
                            else if (key == Windows.System.VirtualKey.Enter)
                            {
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    OnPinKeypadConfirm(this, EventArgs.Empty);
                                });
                                args.Handled = true;
                                Logger.Debug("PIN confirmed (Enter key)");
                            }
                            // Escape/Cancel
                            else if (key == Windows.System.VirtualKey.Escape)
                            {
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    OnPinKeypadCancelClicked(this, EventArgs.Empty);
                                });
                                args.Handled = true;
                                Logger.Debug("PIN entry cancelled (Escape key)");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Error handling PIN keypad keyboard input", ex);
                        }
                    };
                    
                    // Hook KeyDown event
                    nativeWindow.Content.KeyDown += _keyDownHandler;
                    
                    // Ensure WinUI content can receive focus
                    if (nativeWindow.Content is Microsoft.UI.Xaml.FrameworkElement content)
                    {
                        content.IsTabStop = true;
                        content.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                    }
                    
                    Logger.Info("PIN keypad keyboard events hooked (WinUI)");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to hook PIN keypad keyboard events", ex);
            }
        }
        
        // Unhook PIN keypad keyboard events
        private void UnhookPinKeypadKeyboardEvents()
        {
            try
            {
                if (_keyDownHandler != null)
                {
                    var window = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                    var nativeWindow = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                    
                    if (nativeWindow != null)
                    {
                        nativeWindow.Content.KeyDown -= _keyDownHandler;
                        _keyDownHandler = null;
                        Logger.Info("PIN keypad keyboard events unhooked");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to unhook PIN keypad keyboard events", ex);
            }
        }

        private void OnPinKeypadNumber(object sender, EventArgs e)
        {
            var button = sender as Microsoft.Maui.Controls.Button;
            if (button != null && _enteredPin.Length < 6)
            {
                _enteredPin += button.Text;
                UpdatePinDisplay();
            }
        }

        private void OnPinKeypadBackspace(object sender, EventArgs e)
        {
            if (_enteredPin.Length > 0)
            {
                _enteredPin = _enteredPin.Substring(0, _enteredPin.Length - 1);
                UpdatePinDisplay();
            }
        }

        private void UpdatePinDisplay()
        {
            if (PinDisplay != null)
            {
                PinDisplay.Text = new string('●', _enteredPin.Length);
            }
        }

        #endregion
    }
}
