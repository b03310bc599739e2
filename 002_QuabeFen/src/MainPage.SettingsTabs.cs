/*
 * Handles the settings overlay of the main page. A numeric keypad either checks the stored PIN
 * hash before opening the configuration overlay or captures a new PIN into PinEntry, depending on
 * _isPinEntryForConfig. Focus handlers show and hide the on-screen keyboard when the cached
 * _hasHardwareKeyboard flag is false. Two tab buttons swap which settings panel is visible, and a
 * colour picker and an image manager are hosted in overlays, with their results copied back onto
 * the page. Customer screen choices are written to AppSettings for a preview, and JSON messages
 * that clear the customer display or fill it with a sample order go through
 * UpdateCustomerScreenDisplay.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System;
using System.Threading.Tasks;
using System.Linq;
using QuabeFen.Services;
using QuabeFen.Helpers;
using QuabeFen;

namespace QuabeFen;

public partial class MainPage : ContentPage
{
    #region Config PIN Methods
    
    /// <summary>
    /// The keypad's confirm button serves two modes chosen by _isPinEntryForConfig. When it is
    /// true, the typed digits are checked against the stored hash to unlock configuration. When it
    /// is false, the digits are taken as a new PIN and only copied into PinEntry.
    /// </summary>
    private void OnPinKeypadConfirm(object sender, EventArgs e)
    {
        try
        {
            // The language defaults to "pt" when none is stored, and it is used only to pick the
            // localized error texts below.
            string currentLanguage = AppSettings.Get("AppLanguage", "pt");

            if (_isPinEntryForConfig)
            {
                // Configuration access verification
                string storedPinHash = AppSettings.Get("SecurityPinHash", "");
                // The typed digits are compared with the hash saved under SecurityPinHash, which
                // falls back to an empty string when no key exists.
                if (QuabeFen.Helpers.PinHelper.VerifyPin(_enteredPin, storedPinHash))
                {
                    // Unsubscribe from window keyboard events
                    UnhookPinKeypadKeyboardEvents();

                    // PIN correct - close keypad and open config
                    if (PinKeypadOverlay != null)
                        PinKeypadOverlay.IsVisible = false;

                    // LoadSettingsIntoUI runs only when the overlay exists, so the controls are
                    // filled with stored values at the moment the overlay becomes visible.
                    if (ConfigOverlay != null)
                    {
                        ConfigOverlay.IsVisible = true;
                        // Load current settings into UI
                        LoadSettingsIntoUI();
                    }

                    Logger.Info("PIN verified successfully - config opened");
                }
                else
                {
                    // PIN incorrect
                    // Show error
                    if (PinKeypadOverlay != null)
                        PinKeypadOverlay.IsVisible = false;

                    // The keypad is hidden before the error is raised, and the typed digits are
                    // then cleared so the next attempt starts from nothing.
                    ShowErrorWithOK(
                        LocalizationHelper.GetText("EnterPinTitle", currentLanguage),
                        LocalizationHelper.GetText("PinIncorrect", currentLanguage)
                    );

                    // Clear and reopen
                    _enteredPin = "";
                    // The continuation after Task.Delay runs on a thread-pool thread, so
                    // re-showing the keypad and refreshing its display are marshalled back to the
                    // main thread. Changing IsVisible from the pool thread would touch UI off its
                    // thread.
                    Task.Delay(100).ContinueWith(_ =>
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (PinKeypadOverlay != null)
                            {
                                PinKeypadOverlay.IsVisible = true;
                                UpdatePinDisplay();
                            }
                        });
                    });

                    // Only the fact of a failure is logged, never the digits that were typed.
                    Logger.Warning("Incorrect PIN entered");
                }
            }
            else
            {
                // New PIN configuration
                // Validate it has at least 4 digits
                if (_enteredPin.Length < 4)
                {
                    // With fewer than four digits, for example "123" (length 3), the keypad
                    // closes, the error is shown and the digits are cleared. The early return
                    // skips the write to PinEntry, so whatever PinEntry held before stays
                    // unchanged.
                    if (PinKeypadOverlay != null)
                        PinKeypadOverlay.IsVisible = false;

                    ShowErrorWithOK(
                        LocalizationHelper.GetText("EnterPinTitle", currentLanguage),
                        LocalizationHelper.GetText("PinTooShort", currentLanguage)
                    );

                    _enteredPin = "";
                    return;
                }

                // Put the new PIN into the PIN entry
                if (PinEntry != null)
                {
                    // This branch only copies the new PIN into PinEntry.Text. Nothing here hashes
                    // it or writes it to AppSettings.
                    PinEntry.Text = _enteredPin;
                    Logger.Info("New PIN entered via keypad");
                }

                // Unsubscribe from window keyboard events
                UnhookPinKeypadKeyboardEvents();

                // Close keypad
                if (PinKeypadOverlay != null)
                    PinKeypadOverlay.IsVisible = false;

                // The digits are cleared after they are copied, so the next keypad session opens
                // empty.
                _enteredPin = "";
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged. Overlays keep whatever visibility they had when the
            // exception was thrown.
            Logger.Error("Error confirming PIN", ex);
        }
    }

    /// <summary>
    /// Cancel runs the same steps in both modes: unhook keyboard events, hide the keypad and drop
    /// the typed digits. Nothing is verified or copied.
    /// </summary>
    private void OnPinKeypadCancelClicked(object sender, EventArgs e)
    {
        // Unsubscribe from window keyboard events
        UnhookPinKeypadKeyboardEvents();

        if (PinKeypadOverlay != null)
            PinKeypadOverlay.IsVisible = false;
        _enteredPin = "";
        Logger.Info("PIN entry cancelled");
    }
    
    #endregion
    
    #region OSK (On-Screen Keyboard) Methods
    
    /// <summary>
    /// Checks if the device has a physical keyboard at app startup
    /// </summary>
    private void CheckKeyboardAvailability()
    {
        try
        {
            // The result is cached in _hasHardwareKeyboard. The four focus handlers below read
            // this field instead of asking the device again.
            _hasHardwareKeyboard = OskHelper.HasHardwareKeyboard();
            Logger.Info($"Keyboard availability checked: Hardware keyboard = {_hasHardwareKeyboard}");
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to check keyboard availability", ex);
            // With the flag forced to true, the focus handlers never show the on-screen keyboard
            // after a failed check.
            _hasHardwareKeyboard = true; // Safe fallback: assume physical keyboard
        }
    }
    
    /// <summary>
    /// Handler for URL Entry focus event
    /// </summary>
    private void OnUrlEntryFocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        try
        {
            // The on-screen keyboard is requested only when the cached flag says there is no
            // hardware keyboard.
            if (!_hasHardwareKeyboard)
            {
                Logger.Info("URL Entry focused - showing OSK (no hardware keyboard)");
                OskHelper.ShowOSK();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error handling URL entry focus", ex);
        }
    }
    
    /// <summary>
    /// Handler for URL Entry unfocus event
    /// </summary>
    private void OnUrlEntryUnfocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        try
        {
            if (!_hasHardwareKeyboard)
            {
                Logger.Info("URL Entry unfocused - hiding OSK");
                // The hide is scheduled 200 ms later. Because the delay's continuation is not on
                // the UI thread, the HideOSK call is posted back to the main thread.
                Task.Delay(200).ContinueWith(_ =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OskHelper.HideOSK();
                    });
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error handling URL entry unfocus", ex);
        }
    }
    
    /// <summary>
    /// Handler for PIN Entry focus event
    /// </summary>
    private void OnPinEntryFocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        try
        {
            // This mirrors the URL entry handler: show the on-screen keyboard only when no
            // hardware keyboard was detected.
            if (!_hasHardwareKeyboard)
            {
                Logger.Info("PIN Entry focused - showing OSK (no hardware keyboard)");
                OskHelper.ShowOSK();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error handling PIN entry focus", ex);
        }
    }
    
    /// <summary>
    /// Handler for PIN Entry unfocus event
    /// </summary>
    private void OnPinEntryUnfocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        try
        {
            if (!_hasHardwareKeyboard)
            {
                Logger.Info("PIN Entry unfocused - hiding OSK");
                // This has the same 200 ms delayed hide as the URL entry, and it is likewise
                // marshalled to the main thread.
                Task.Delay(200).ContinueWith(_ =>
                {
                    MainThread.BeginInvokeOnMainThread(() => 
                    {
                        OskHelper.HideOSK();
                    });
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error handling PIN entry unfocus", ex);
        }
    }
    
    #endregion

    #region Configuration Tab Navigation Methods


    /// <summary>
    /// The General panel is shown and the Customer Screen panel is hidden. The active tab button is
    /// painted white with black text and the inactive one grey (#E0E0E0 with #666666 text). Each
    /// element is null-checked, so a missing control is simply skipped.
    /// </summary>
    private void OnGeneralTabClicked(object sender, EventArgs e)
    {
        try
        {
            if (GeneralTabContent != null)
            {
                GeneralTabContent.IsVisible = true;
            }
            if (CustomerScreenTabContent != null)
            {
                CustomerScreenTabContent.IsVisible = false;
            }
            
            if (GeneralTabButton != null)
            {
                GeneralTabButton.BackgroundColor = Colors.White;
                GeneralTabButton.TextColor = Colors.Black;
            }
            if (CustomerScreenTabButton != null)
            {
                CustomerScreenTabButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                CustomerScreenTabButton.TextColor = Color.FromArgb("#666666");
            }
            
            Logger.Info("Switched to General tab");
        }
        catch (Exception ex)
        {
            Logger.Error("Error switching to General tab", ex);
        }
    }
    
    /// <summary>
    /// This is the exact mirror of the General tab handler: the panel visibility and the active and
    /// inactive button colours are swapped.
    /// </summary>
    private void OnCustomerScreenTabClicked(object sender, EventArgs e)
    {
        try
        {
            if (GeneralTabContent != null)
            {
                GeneralTabContent.IsVisible = false;
            }
            if (CustomerScreenTabContent != null)
            {
                CustomerScreenTabContent.IsVisible = true;
            }
            
            if (GeneralTabButton != null)
            {
                GeneralTabButton.BackgroundColor = Color.FromArgb("#E0E0E0");
                GeneralTabButton.TextColor = Color.FromArgb("#666666");
            }
            if (CustomerScreenTabButton != null)
            {
                CustomerScreenTabButton.BackgroundColor = Colors.White;
                CustomerScreenTabButton.TextColor = Colors.Black;
            }
            
            Logger.Info("Switched to Customer Screen tab");
        }
        catch (Exception ex)
        {
            Logger.Error("Error switching to Customer Screen tab", ex);
        }
    }

    #endregion

    /// <summary>
    /// The picker opens with the normal-line button's current colours and LineType.Unselected. That
    /// type comes back from GetSelectedColors and decides which button receives the result.
    /// </summary>
    private async void OnNormalLineColorClicked(object sender, EventArgs e)
    {
        await ShowColorPickerPage(
            NormalLineColorButton.TextColor,
            NormalLineColorButton.BackgroundColor,
            ColorPickerView.LineType.Unselected
        );
    }

    /// <summary>
    /// This is the same flow as the normal-line button, but it is tagged LineType.Selected so the
    /// close handler writes back to SelectedLineColorButton.
    /// </summary>
    private async void OnSelectedLineColorClicked(object sender, EventArgs e)
    {
        await ShowColorPickerPage(
            SelectedLineColorButton.TextColor,
            SelectedLineColorButton.BackgroundColor,
            ColorPickerView.LineType.Selected
        );
    }

    /// <summary>
    /// A fresh ColorPickerView is built on each call, subscribed to RequestClose and placed in
    /// ColorPickerHost before the overlay is shown. If construction fails, the error message is
    /// logged and shown in an alert instead.
    /// </summary>
    private async Task ShowColorPickerPage(Color initialTextColor, Color initialBackgroundColor, ColorPickerView.LineType lineType)
    {
        try
        {
            // Create embedded ColorPickerView and host it in the overlay
            _embeddedColorPickerView = new ColorPickerView(initialTextColor, initialBackgroundColor, lineType);
            _embeddedColorPickerView.RequestClose += OnEmbeddedColorPickerRequestClose;

            ColorPickerHost.Content = _embeddedColorPickerView;
            ColorPickerOverlay.IsVisible = true;
            await Task.Delay(50);
        }
        catch (Exception ex)
        {
            Logger.Error($"ShowColorPickerPage error: {ex.Message}");
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }
    
    /// <summary>
    /// When the picker asks to close, its chosen text and background colours are read back, and the
    /// returned line type picks the button that receives them. The handler is then unsubscribed and
    /// the reference dropped. The host is emptied and the overlay hidden even when no picker
    /// instance is held.
    /// </summary>
    private void OnEmbeddedColorPickerRequestClose(object sender, EventArgs e)
    {
        try
        {
            if (_embeddedColorPickerView != null)
            {
                // Retrieve selected colors and set buttons accordingly
                var (textColor, backgroundColor, currentLineType) = _embeddedColorPickerView.GetSelectedColors();
                // Any line type other than Selected falls through to the normal-line button.
                if (currentLineType == ColorPickerView.LineType.Selected)
                {
                    SelectedLineColorButton.TextColor = textColor;
                    SelectedLineColorButton.BackgroundColor = backgroundColor;
                }
                else
                {
                    NormalLineColorButton.TextColor = textColor;
                    NormalLineColorButton.BackgroundColor = backgroundColor;
                }

                // Cleanup embedded instance
                _embeddedColorPickerView.RequestClose -= OnEmbeddedColorPickerRequestClose;
                _embeddedColorPickerView = null;
            }

            // Clear host content and hide overlay
            ColorPickerHost.Content = null;
            ColorPickerOverlay.IsVisible = false;
        }
        catch (Exception ex)
        {
            Logger.Warning($"HideColorPicker failed: {ex.Message}");
        }
    }
    

    /// <summary>
    /// Only the two preview buttons change here; nothing is written to AppSettings by this handler.
    /// </summary>
    private void OnResetToDefaultsClicked(object sender, EventArgs e)
    {
        // Each colour falls back to the page's defaults (white/black normal, cyan/black selected)
        // when its default key is missing. The stored value must parse with Color.FromArgb.
        NormalLineColorButton.BackgroundColor = Color.FromArgb(AppSettings.Get("DefaultNormalBackgroundLineColor", "#FFFFFFFF"));
        NormalLineColorButton.TextColor = Color.FromArgb(AppSettings.Get("DefaultNormalTextLineColor", "#FF000000"));
        SelectedLineColorButton.BackgroundColor = Color.FromArgb(AppSettings.Get("DefaultSelectedBackgroundLineColor", "#FF00FFFF"));
        SelectedLineColorButton.TextColor = Color.FromArgb(AppSettings.Get("DefaultSelectedTextLineColor", "#FF000000"));
    }

    /// <summary>
    /// A new ImageManagementPage is built for the current language and given two host callbacks.
    /// Only its Content is placed in ImageManagerHost, and the page itself is not navigated to.
    /// </summary>
    private async void OnManageImagesClicked(object sender, EventArgs e)
    {
        try
        {
            string currentLanguage = AppSettings.Get("AppLanguage", "pt");

            // Create a new embedded ImageManagementPage instance
            _embeddedImageManagerPage = new ImageManagementPage(currentLanguage);

            // Inject handlers so embedded ImageManagementPage can show host alerts and confirmations
            _embeddedImageManagerPage.ConfirmDeleteHandler = async (filePath, fileName) =>
            {
                try
                {
                    // With both accept and cancel texts given, DisplayAlert returns true only when
                    // the Delete button is tapped. The file name fills the {0} placeholder of the
                    // localized DeletePrinter text.
                    bool result = await DisplayAlert(
                        LocalizationHelper.GetText("ConfirmDelete", currentLanguage),
                        string.Format(LocalizationHelper.GetText("DeletePrinter", currentLanguage), fileName),
                        LocalizationHelper.GetText("Delete", currentLanguage),
                        LocalizationHelper.GetText("Cancel", currentLanguage));
                    Logger.Info($"Delete confirmation for '{fileName}': {result}");
                    return result;
                }
                catch (Exception ex)
                {
                    // If the dialog throws, the result is false, so a failed confirmation counts
                    // as "do not delete".
                    Logger.Error($"Confirmation handler error: {ex.Message}");
                    return false;
                }
            };

            // The callback awaits the alert until it is dismissed. Failures are logged as warnings
            // and not rethrown to the embedded page.
            _embeddedImageManagerPage.ShowAlertHandler = async (title, message, okText) =>
            {
                try
                {
                    Logger.Info($"ShowAlertHandler called: title='{title}', message='{message}'");
                    await DisplayAlert(title, message, okText);
                    Logger.Info("ShowAlertHandler: alert dismissed");
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Host alert handler failed: {ex.Message}");
                }
            };

            // Subscribe close request
            _embeddedImageManagerPage.RequestClose += OnEmbeddedImageManagerRequestClose;

            // The content view is reparented into the host while the page object stays referenced
            // in _embeddedImageManagerPage until HideImageManager clears it.
            ImageManagerHost.Content = _embeddedImageManagerPage.Content;
            ImageManagerOverlay.IsVisible = true;
            await Task.Delay(50);
        }
        catch (Exception ex)
        {
            Logger.Error($"OnManageImagesClicked error: {ex.Message}");
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }
    
    /// <summary>
    /// Closes image manager overlay
    /// </summary>
    private void HideImageManager()
    {
        try
        {
            // The null check lets this run when no manager is open: it then only empties the host
            // and hides the overlay.
            if (_embeddedImageManagerPage != null)
            {
                _embeddedImageManagerPage.RequestClose -= OnEmbeddedImageManagerRequestClose;
                _embeddedImageManagerPage = null;
            }

            ImageManagerHost.Content = null;
            ImageManagerOverlay.IsVisible = false;
        }
        catch (Exception ex)
        {
            Logger.Warning($"HideImageManager failed: {ex.Message}");
        }
    }

    private void OnEmbeddedImageManagerRequestClose(object sender, EventArgs e)
    {
        HideImageManager();
    }

    private void OnImageManagerOverlayBackgroundTapped(object sender, EventArgs e)
    {
        // Background tap does nothing to prevent accidentally closing the overlay
    }

    /// <summary>
    /// The current picker and colour-button states are written to the same AppSettings keys the
    /// customer screen is configured from, so a preview reflects unsaved choices.
    /// </summary>
    private async Task SaveCurrentCustomerScreenSettingsTemporarilyAsync()
    {
        try
        {
            Logger.Info("[Settings] Saving current customer screen settings temporarily for preview...");
            // A null template or effect picker stores index 0. A picker with no selection stores
            // its SelectedIndex of -1 unchanged.
            AppSettings.Set("CustomerScreenTemplate", CustomerScreenTemplatePicker?.SelectedIndex ?? 0);
            // The picker index is zero-based and the stored count is one-based: index 0 stores 1
            // line, and index 23 stores 24. A null picker falls back to 24 + 1 = 25.
            AppSettings.Set("CustomerScreenLinesPerColumn", (CustomerScreenLinesPicker?.SelectedIndex ?? 24) + 1);
            AppSettings.Set("CustomerScreenEffect", CustomerScreenEffectPicker?.SelectedIndex ?? 0);
            // The font pickers are not null-checked. If one is null, the exception goes to the
            // catch below, and keys already written above stay written.
            AppSettings.Set("FontFamilyIndex", FontFamilyPicker.SelectedIndex);
            AppSettings.Set("FontSizeIndex", FontSizePicker.SelectedIndex);
            AppSettings.Set("FontWeightIndex", FontWeightPicker.SelectedIndex);
            // With alpha included, the value is stored as "#AARRGGBB", for example "#FF000000". This
            // is the same form that Color.FromArgb reads back in the reset handler.
            AppSettings.Set("NormalBackgroundLineColor", NormalLineColorButton.BackgroundColor.ToArgbHex(includeAlpha: true));
            // Each colour is stored as an eight-digit hex string with alpha, for example opaque
            // black as "#FF000000".
            AppSettings.Set("NormalTextLineColor", NormalLineColorButton.TextColor.ToArgbHex(includeAlpha: true));
            AppSettings.Set("SelectedBackgroundLineColor", SelectedLineColorButton.BackgroundColor.ToArgbHex(includeAlpha: true));
            AppSettings.Set("SelectedTextLineColor", SelectedLineColorButton.TextColor.ToArgbHex(includeAlpha: true));
            await Task.Delay(50);
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the caller goes on with whatever settings are
            // already stored.
            Logger.Error("[Settings] Failed to save temporary customer screen settings", ex);
            // Continue with current settings
        }
    }

    private async Task ClearCustomerScreenAsync()
    {
        try
        {
            // The clear message carries template ID "0", no lines and an empty total. With default
            // System.Text.Json options the names keep their casing, giving
            // {"TemplateMessageID":"0","CustomerLines":[],"TotalAmount":""}.
            var clearMessage = new
            {
                TemplateMessageID = "0",
                CustomerLines = System.Array.Empty<object>(), // empty array of lines to clear
                TotalAmount = String.Empty
            };
            var clearMessageJson = System.Text.Json.JsonSerializer
                .Serialize(clearMessage);
            // The display update is awaited inside the try block, so its failures are logged here
            // and not raised to the caller.
            await UpdateCustomerScreenDisplay(clearMessageJson);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to clear customer screen for test", ex);
        }
    }

    private async Task SendTestOrderDataAsync()
    {
        try
        {
            var currentLanguage = AppSettings.Get("AppLanguage", "pt");

            // Only the product names are localized. The quantities and prices are fixed strings
            // with a period decimal separator, whatever the language. For each line, Column2 ×
            // Column3 gives Column4, for example 2 × 2.50 = 5.00.
            var customerLines = new[]
            {
                new {
                    Column1 = LocalizationHelper.GetText("TestProduct1", currentLanguage),
                    Column2 = "2",
                    Column3 = "2.50",
                    Column4 = "5.00",
                    Selected = false
                },
                new {
                    Column1 = LocalizationHelper.GetText("TestProduct2", currentLanguage),
                    Column2 = "1",
                    Column3 = "8.50",
                    Column4 = "8.50",
                    Selected = false
                },
                new {
                    Column1 = LocalizationHelper.GetText("TestProduct3", currentLanguage),
                    Column2 = "1",
                    Column3 = "3.00",
                    Column4 = "3.00",
                    Selected = false
                },
                new {
                    Column1 = LocalizationHelper.GetText("TestProduct4", currentLanguage),
                    Column2 = "1",
                    Column3 = "12.00",
                    Column4 = "12.00",
                    Selected = true
                },
                new {
                    Column1 = LocalizationHelper.GetText("TestProduct5", currentLanguage),
                    Column2 = "1",
                    Column3 = "6.50",
                    Column4 = "6.50",
                    Selected = false
                }
            };
            // The total matches the lines: 5.00 + 8.50 + 3.00 + 12.00 + 6.50 = 35.00. Only the
            // fourth line is marked Selected, so one highlighted row appears in the sample. The
            // template ID is "OK", while the clear message uses "0".
            var message = new
            {   
                TemplateMessageID = "OK",
                CustomerLines = customerLines,
                TotalAmount = "35.00"
            };
            var testOrderJson = System.Text.Json.JsonSerializer
            .Serialize(message);
            
            // The serialized anonymous object goes through the same UpdateCustomerScreenDisplay
            // path as the clear message. Exceptions are logged below and not rethrown.
            await UpdateCustomerScreenDisplay(testOrderJson);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to send test order data to customer screen", ex);
        }
    }
}
