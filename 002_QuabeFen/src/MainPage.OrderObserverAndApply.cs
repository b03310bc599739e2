/*
 * Connects the hosted web POS page to the native window. It injects a script into the WebView2
 * that watches an order iframe and posts JSON snapshots of its lines and totals back to the host.
 * It also sets the window title, saves the window position on close, applies the settings panel
 * and routes hardware keys to the PIN keypad. RefreshFooterAndHeaderDataAsync only injects once
 * the WebView2 core exists, because the inner step returns silently otherwise.
 * OnApplyChangesClicked reads the configuration controls in order and writes each setting as it
 * goes, so an early return on a bad URL or PIN keeps what was already written. The key handler
 * changes the shared _enteredPin field only through work queued to the main thread, and caps it at
 * six digits.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.UI.Windowing;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using System;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using QuabeFen.Helpers;

namespace QuabeFen;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The delay is a fixed wait, not a readiness check. If CoreWebView2 is still null after it,
    /// this call injects nothing.
    /// </summary>
    private async Task RefreshFooterAndHeaderDataAsync()
    {
        await Task.Delay(1200); // Optional wait for view to initialize/stabilize
        // Marshals to the UI thread because the WebView2 control and its CoreWebView2 must be used
        // from the thread that created them.
        await MainThread.InvokeOnMainThreadAsync(RefreshFooterAndHeaderDataInternalAsync);
    }

    /// <summary>
    /// Runs a self-invoking script in the top-level page. The script sets a window flag on first
    /// run and returns early when the flag is present, so repeated calls on the same page add no
    /// second observer. A navigation gives a fresh window without the flag, so the script must be
    /// injected again before snapshots resume.
    /// </summary>
    private async Task RefreshFooterAndHeaderDataInternalAsync()
    {
        // collectData reads the POStransactionDocumentsIssue_content iframe and returns a record
        // whose fields default to empty strings and an empty Lines array, so a missing iframe
        // still yields a well-formed payload. Text is reduced to its first line, trimmed. In
        // PaymentWithoutPrint or PaymentWithPrint state, lines come from
        // .cDocumentDetailSelectedPayment rows with Selected false. Otherwise each visible
        // .cDocumentDetail row is pushed, followed by its nested detail and answer rows, which
        // have empty Unity and Quantity. Rows with display none or visibility hidden are skipped.
        const string script = @"
(function () {
    try {
        if (window.__peltetorObserverInjected) return;
        window.__peltetorObserverInjected = true;

        function cleanText(text) {
            if (!text) return '';
            var firstLine = String(text).split(/[\r\n]/)[0];
            return firstLine.trim();
        }

        function collectData(doc) {
            var result = {
                Status: '',
                Lines: [],
                Table: '',
                EntityName: '',
                EntityNIF: '',
                Total: '',
                SelectedTotal: '',
                ToPay: '',
                Exchange: '',
                Discount: '',
                Tip: ''
            };

            var iframe = doc.getElementById('POStransactionDocumentsIssue_content');
            if (!iframe || !iframe.contentWindow || !iframe.contentWindow.document) return result;
            var idoc = iframe.contentWindow.document;
            var iwin = iframe.contentWindow;

            result.Status = iwin.POSState || '';

            var exchModal = idoc.getElementById('abMessageModalTotal');
            if (exchModal && exchModal.style.display === 'block') {
                var exEl = idoc.getElementsByClassName('cMessageBoxExchangeValue')[0];
                if (exEl) result.Exchange = cleanText(exEl.innerText);
            }

            var nameEl = idoc.getElementById('PanelEntityCustomerName');
            if (nameEl) result.EntityName = cleanText(nameEl.innerText);

            var nifEl = idoc.getElementById('PanelEntityNIF');
            if (nifEl) result.EntityNIF = cleanText(nifEl.innerText);

            if (iwin.FB === true) {
                var selTot = idoc.getElementById('PanelTotalSelected');
                if (selTot) result.Total = cleanText(selTot.innerText);
            } else {
                var totEl = idoc.getElementById('PanelTotalTotal');
                if (totEl) result.Total = cleanText(totEl.innerText);
            }

            var tableEl = idoc.getElementById('PanelTableInside');
            if (tableEl) {
                result.Table = cleanText(tableEl.innerText);
                var selTot2 = idoc.getElementById('PanelTotalSelected');
                if (selTot2) result.SelectedTotal = cleanText(selTot2.innerText);
            }

            var isPayment = (iwin.POSState === 'PaymentWithoutPrint' || iwin.POSState === 'PaymentWithPrint');
            if (isPayment) {
                var toPay = idoc.getElementById('lblPanelPaymentToPayValue');
                if (toPay) result.ToPay = cleanText(toPay.innerText);
                if (iwin.jsonObject && iwin.jsonObject.T) result.Tip = iwin.jsonObject.T;
            }

            if (iwin.jsonObject && iwin.jsonObject.D) result.Discount = iwin.jsonObject.D;

            // Visible lines selection
            var detailNodes = [];
            if (isPayment) {
                detailNodes = Array.from(idoc.querySelectorAll('.cDocumentDetailSelectedPayment'));
            } else {
                detailNodes = Array.from(idoc.querySelectorAll('.cDocumentDetail:not(.cDescriptive):not(.cExtra):not(.cHold):not(.cAnswer)'));
            }

            for (var i = 0; i < detailNodes.length; i++) {
                var detail = detailNodes[i];
                var style = iframe.contentWindow.getComputedStyle(detail);
                if (style && (style.display === 'none' || style.visibility === 'hidden')) continue;

                if (isPayment) {
                    result.Lines.push({
                        Selected: false,
                        Designation: cleanText(detail.querySelector('.cDes')?.innerText || ''),
                        Unity: cleanText(detail.querySelector('.cUnP')?.innerText || ''),
                        Quantity: cleanText(detail.querySelector('.cQt')?.innerText || ''),
                        Total: cleanText(detail.querySelector('.cTotal')?.innerText || '')
                    });
                } else 
                {
                    result.Lines.push({
                        Selected: detail.classList.contains('cDocumentDetailSelected') && !detail.classList.contains('cDDLast'),
                        Designation: cleanText(detail.querySelector('.cDes')?.innerText || ''),
                        Unity: cleanText(detail.querySelector('.cUnP')?.innerText || ''),
                        Quantity: cleanText(detail.querySelector('.cQt')?.innerText || ''),
                        Total: cleanText(detail.querySelector('.cTotal')?.innerText || '')
                    });

                    // extras/holds nested
                    var nested = detail.querySelectorAll('.cDocumentDetail, .cAnswer:not(.cDesQuestion)');
                    for (var j = 0; j < nested.length; j++) {
                        var n = nested[j];
                        var desEl = n.querySelector('.cDesExtraHold') || n.querySelector('.cDes');
                        var totEl2 = n.querySelector('.cTotal');
                        result.Lines.push({
                            Selected: desEl ? (desEl.classList?.contains('cDocumentDetailSelected') && !desEl.classList?.contains('cDDLast')) : false,
                            Designation: cleanText(desEl?.innerText || ''),
                            Unity: '',
                            Quantity: '',
                            Total: cleanText(totEl2?.innerText || '')
                        });
                    }
                }
            }

            return result;
        }

        var lastLineCount = -1;
        var lastStatus = '';
        var observedDoc = null;

        function postSnapshot(doc) {
            try {
                var snapshot = collectData(doc);
                window.chrome?.webview?.postMessage(JSON.stringify({ type: 'orderChanged', payload: snapshot }));
                lastLineCount = (snapshot.Lines || []).length;
                lastStatus = snapshot.Status || '';
            } catch (e) {}
        }

        function attachObserverToIframe(doc) {
    var iframe = doc.getElementById('POStransactionDocumentsIssue_content');
    if (!iframe || !iframe.contentWindow || !iframe.contentWindow.document) return false;

    var idoc = iframe.contentWindow.document;
    if (idoc === observedDoc) return true; // already observed
    var root = idoc.body || idoc.documentElement;
    if (!root) return false;

    // Watch the orders panel container for attribute changes (class toggles on .cDocumentDetail)
    var ordersPanel = idoc.getElementById('PanelOrdersInside');
    if (!ordersPanel) return false;

    var opts = {
        childList: true,
        subtree: true,
        characterData: true,
        attributes: true,
        attributeFilter: ['class', 'style']  // catch selection class changes & visibility
    };

    var mo = new MutationObserver(function (muts) {
        if (window.__peltetorObserverPending) return;
        window.__peltetorObserverPending = true;
        setTimeout(function () {
            window.__peltetorObserverPending = false;
            postSnapshot(doc);
        }, 80);
    });

    try { mo.observe(ordersPanel, opts); } catch (_) { return false; }

    // Also watch totals/table/customer panels
    var extraTargets = ['PanelTotalTotal', 'PanelTotalSelected', 'PanelTableInside', 'PanelEntityCustomerName', 'PanelEntityNIF'];
    extraTargets.forEach(function(id) {
        var el = idoc.getElementById(id);
        if (el) {
            try { mo.observe(el, { childList: true, subtree: true, characterData: true }); } catch(_) {}
        }
    });

    observedDoc = idoc;
    postSnapshot(doc);
    return true;
}

        // Keep the observer alive even if the iframe DOM is replaced
        function ensureObserver() {
            var attached = attachObserverToIframe(document);
            if (!attached) {
                setTimeout(ensureObserver, 250);
            }
        }

        // Re-attach periodically in case the POS page replaces the entire iframe document
        setInterval(function () {
            var iframe = document.getElementById('POStransactionDocumentsIssue_content');
            if (!iframe || !iframe.contentWindow || !iframe.contentWindow.document) return;

            // If the status changed or visible line count changed, push a snapshot
            var snapshot = collectData(document);
            var currCount = (snapshot.Lines || []).length;
            var currStatus = snapshot.Status || '';

            if (currCount !== lastLineCount || currStatus !== lastStatus) {
                try {
                    window.chrome?.webview?.postMessage(JSON.stringify({ type: 'orderChanged', payload: snapshot }));
                    lastLineCount = currCount;
                    lastStatus = currStatus;
                } catch (_) {}
            }

            // If the iframe's current document is not observed yet, attach
            if (iframe.contentWindow.document !== observedDoc) {
                ensureObserver();
            }
        }, 500);

        ensureObserver();
    } catch (error) {}
})();";

        // Returns without injecting when the MAUI handler is not yet bound to a WinUI WebView2 or
        // its core has not been initialized.
        if (MainWebView?.Handler?.PlatformView is not WebView2 webView2 || webView2.CoreWebView2 == null) return;
        // Once running, the script puts one MutationObserver on PanelOrdersInside and on the
        // totals, table and customer panels that exist. A pending flag collapses bursts of
        // mutations into one snapshot posted 80 ms later. A 500 ms interval also posts when the
        // line count or status differs from the last posted values. It re-attaches when the iframe
        // document differs from the observed one, retrying every 250 ms until PanelOrdersInside
        // exists. Messages have type orderChanged and the record as payload.
        await webView2.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Runs as a discarded background task, so the caller returns at once and cannot observe
    /// completion or errors. After 500 ms the title is applied on the UI thread to the first
    /// application window only. Exceptions are logged as warnings and swallowed.
    /// </summary>
    private void UpdateWindowTitle(string title)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    var mauiWindow = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
                    // The pattern match skips silently when the first window has no WinUI platform
                    // window behind its handler yet.
                    if (mauiWindow?.Handler?.PlatformView is Microsoft.UI.Xaml.Window uiWindow)
                    {
                        // Set the title
                        uiWindow.Title = title;

                        // Also update AppWindow title if available
                        if (uiWindow.AppWindow != null)
                        {
                            // AppWindow.Title is a separate property from Window.Title. It is set
                            // too, after the null check on AppWindow.
                            uiWindow.AppWindow.Title = title;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Title bar styling error: {ex.Message}");
                }
            });
        });
    }

    /// <summary>
    /// Saves the window position from the WinUI Closed event.
    /// </summary>
    private void OnWindowClosed(object? sender, Microsoft.UI.Xaml.WindowEventArgs e)
    {
        Logger.Info("Window.Closed event fired - saving position");
        SaveWindowPosition();
    }

    private void OnAppWindowClosing(AppWindow? sender, AppWindowClosingEventArgs e)
    {
        Logger.Info("AppWindow.Closing event fired - saving position");
        // Shares SaveWindowPosition with OnWindowClosed, so a shutdown that raises both events
        // calls it twice.
        SaveWindowPosition();
    }

    /// <summary>
    /// Declared async void because it is a UI event handler, so every exception is caught here
    /// rather than surfacing to a caller. An invalid URL returns after only the XML printer flag is
    /// written. An invalid PIN returns after the URL has also been saved and navigated and the
    /// window mode applied. Neither return saves the later settings.
    /// </summary>
    private async void OnApplyChangesClicked(object? sender, EventArgs e)
    {
        try
        {
            // Language code for the localized dialog texts, defaulting to pt when unset.
            var currentLanguage = AppSettings.Get("AppLanguage", "pt");
            
            // Track if restart is required
            bool needsRestart = false;

            // Check if XML printers setting changed
            bool currentXmlPrintersValue = XmlPrintersSwitch?.IsToggled ?? false;
            // A missing switch reads as false. Only a difference from _originalXmlPrintersValue is
            // saved, and it sets needsRestart so the restart notice appears at the end.
            if (currentXmlPrintersValue != _originalXmlPrintersValue)
            {
                AppSettings.Set("UseXmlPrinters", currentXmlPrintersValue);
                Logger.Info($"XML printers setting changed from {_originalXmlPrintersValue} to {currentXmlPrintersValue}");
                needsRestart = true;
            }

            // Get and save URL from configuration panel (allow empty URL)
            string? url = UrlEntry?.Text?.Trim();
            // Trimming means whitespace-only input also lands here. This branch clears LastUrl and
            // does not change MainWebView.Source.
            if (string.IsNullOrEmpty(url))
            {
                // Save empty URL - WebView will remain blank
                AppSettings.Set("LastUrl", "");
                Logger.Info("URL cleared, WebView will remain blank");
            }
            else
            {
                // Add protocol if missing
                if (!url.Contains("://"))
                {
                    url = "http://" + url;
                }

                // Validate URL format
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uriResult) ||
                    (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                {
                    Logger.Error($"Invalid URL format: {url}", null);
                    ShowErrorWithSettings(
                        LocalizationHelper.GetText("ErrorTitle", currentLanguage), 
                        LocalizationHelper.GetText("NavigationFailure", currentLanguage), 
                        url);
                    return;
                }

                // Always save and navigate to URL, even if it's the same
                string previousUrl = AppSettings.Get("LastUrl", "");
                // Stored before navigating, so the saved URL is updated even if the page later
                // fails to load.
                AppSettings.Set("LastUrl", url);
                
                // Always navigate to the URL to test connectivity and reload if needed
                if (MainWebView != null)
                {
                    // Set before Source, so the flag is already in place when the navigation
                    // started by the assignment is handled.
                    _isUserNavigation = true;
                    MainWebView.Source = url;
                }
                
                // The case-insensitive comparison only selects the log message; the navigation
                // above happens in both cases.
                if (!string.Equals(previousUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info($"URL changed from '{previousUrl}' to: {url}");
                }
                else
                {
                    Logger.Info($"URL unchanged but re-navigating to test: {url}");
                }
            }

            // A missing switch reads as windowed (false).
            bool fullscreenStartup = FullscreenStartupSwitch?.IsToggled ?? false;
            
            // Apply fullscreen/windowed state immediately
            SetWindowFullscreen(fullscreenStartup);

            // Get and save PIN protection settings from configuration panel
            bool pinEnabled = PinProtectionSwitch?.IsToggled ?? false;
            // Trimmed so surrounding spaces are not treated as PIN characters. A null entry gives
            // an empty string.
            string pinValue = PinEntry?.Text?.Trim() ?? "";

            // With protection on there are three outcomes. A typed PIN that passes
            // IsValidPinFormat replaces the stored one. A typed PIN that fails, or no typed PIN
            // with none stored, shows PinTooShort and returns. An empty entry with a PIN already
            // stored keeps it.
            if (pinEnabled)
            {
                // PIN protection enabled
                if (!string.IsNullOrEmpty(pinValue))
                {
                    // User entered a new PIN - validate and save it
                    if (PinHelper.IsValidPinFormat(pinValue))
                    {
                        PinHelper.SavePin(pinValue);
                        Logger.Info("New PIN saved");
                        
                        // Clear PIN entry fields after successful save for security
                        if (PinEntry != null) PinEntry.Text = "";
                    }
                    else
                    {
                        // Invalid PIN format
                        ShowErrorWithOK(
                            LocalizationHelper.GetText("ErrorTitle", currentLanguage), 
                            LocalizationHelper.GetText("PinTooShort", currentLanguage), "");
                        // Returning here leaves the config overlay open and skips the customer
                        // screen, font and color settings.
                        return;
                    }
                }
                else if (!PinHelper.IsPinEnabled())
                {
                    // Switch enabled but no PIN entered and no existing PIN
                    ShowErrorWithOK(
                        LocalizationHelper.GetText("ErrorTitle", currentLanguage), 
                        LocalizationHelper.GetText("PinTooShort", currentLanguage), "");
                    return;
                }
                // If PIN is empty but switch is on and PIN exists, keep the existing PIN
            }
            else
            {
                // PIN protection disabled - clear existing PIN if any
                if (PinHelper.IsPinEnabled())
                {
                    // IsPinEnabled is checked first, so an already disabled PIN is not rewritten
                    // and nothing is logged.
                    PinHelper.SavePin(""); // Empty PIN = disable protection
                    Logger.Info("PIN protection disabled");
                }
            }

            // Save customer screen toggle
            bool showCustomerScreen = ShowCustomerScreenSwitch?.IsToggled ?? false;
            // Saved whether on or off. The detailed customer screen settings below are written
            // only when it is on, so their previous values stay stored while it is off.
            AppSettings.Set("ShowCustomerScreen", showCustomerScreen);

            // Save font settings
            AppSettings.Set("FontFamilyIndex", FontFamilyPicker.SelectedIndex);
            // Picker indexes are stored, not font values. A MAUI picker reports -1 when nothing is
            // selected, and that value is stored as is.
            AppSettings.Set("FontSizeIndex", FontSizePicker.SelectedIndex);
            AppSettings.Set("FontWeightIndex", FontWeightPicker.SelectedIndex);

            // Save color settings
            AppSettings.Set("NormalBackgroundLineColor", NormalLineColorButton.BackgroundColor.ToArgbHex(false));
            // ToArgbHex(false) leaves out the alpha channel, so any transparency in the button
            // colors is not saved.
            AppSettings.Set("NormalTextLineColor", NormalLineColorButton.TextColor.ToArgbHex(false));
            AppSettings.Set("SelectedBackgroundLineColor", SelectedLineColorButton.BackgroundColor.ToArgbHex(false));
            AppSettings.Set("SelectedTextLineColor", SelectedLineColorButton.TextColor.ToArgbHex(false));

            // Save customer screen settings if customer screen is enabled
            if (showCustomerScreen)
            {
                // The picker index is stored directly as the monitor number, so the first entry is
                // saved as 0. A missing picker also gives 0.
                int monitorNumber = CustomerScreenNumberPicker?.SelectedIndex ?? 0;
                int templateIndex = CustomerScreenTemplatePicker?.SelectedIndex ?? 0;
                // The picker is 0-based while the stored count is 1-based. Index 11 is saved as
                // 12, and a missing picker falls back to index 24, saved as 25.
                int linesIndex = (CustomerScreenLinesPicker?.SelectedIndex ?? 24) + 1; // Convert back to 1-based
                int effectIndex = CustomerScreenEffectPicker?.SelectedIndex ?? 0;
                
                AppSettings.Set("CustomerScreenNumber", monitorNumber);
                AppSettings.Set("CustomerScreenTemplate", templateIndex);
                AppSettings.Set("CustomerScreenLinesPerColumn", linesIndex);
                AppSettings.Set("CustomerScreenEffect", effectIndex);
                
                // Find the customer screen window and refresh font settings and media
                var customerScreenWindow = Microsoft.Maui.Controls.Application.Current?.Windows
                    .FirstOrDefault(w => w.Page is CustomerScreenPage);
                    
                // Only a customer screen window that is already open is refreshed. Its font
                // settings are awaited before its media is reinitialized.
                if (customerScreenWindow?.Page is CustomerScreenPage customerScreenPage)
                {
                    await customerScreenPage.RefreshFontSettings();
                    await customerScreenPage.InitializeMedia();
                    Logger.Info("Customer screen settings refreshed");
                }
                
                Logger.Info($"Customer screen settings saved: Monitor={monitorNumber}, Template={templateIndex}, Lines={linesIndex}, Effect={effectIndex}");
            }

            // Hide configuration panel
            if (ConfigOverlay != null)
            {
                // The overlay is hidden only on the path that reaches here; the earlier returns
                // leave it visible behind the error dialog.
                ConfigOverlay.IsVisible = false;
            }

            // If restart is needed, notify the user
            if (needsRestart)
            {
                // Shown after the overlay is hidden. The third localized text fills the slot where
                // the other dialogs pass a URL or an empty string.
                ShowErrorWithOK(
                    LocalizationHelper.GetText("RestartRequiredTitle", currentLanguage), 
                    LocalizationHelper.GetText("RestartRequiredMessage", currentLanguage), 
                    LocalizationHelper.GetText("RestartInfo", currentLanguage));
                
                Logger.Info("User notified about restart requirement for XML printers");
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged: no dialog is shown, and settings written before the
            // exception stay saved.
            Logger.Error("Error applying changes", ex);
        }
    }

    /// <summary>
    /// Handle keyboard input for PIN keypad
    /// </summary>
    private void OnOverlayKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        // Keys are ignored unless PinKeypadOverlay exists and is visible, so typing elsewhere on
        // the page is not captured here.
        try
        {
            // Only process if PIN keypad overlay is visible
            if (PinKeypadOverlay == null || !PinKeypadOverlay.IsVisible)
                return;

            var key = args.Key;
            Logger.Debug("Key pressed on PIN keypad");

            // Number keys (0-9)
            if (key >= Windows.System.VirtualKey.Number0 && key <= Windows.System.VirtualKey.Number9)
            {
                // The digit is the offset from Number0 in the VirtualKey enum: Number7 minus
                // Number0 gives 7.
                int digit = key - Windows.System.VirtualKey.Number0;
                // A press past six digits adds nothing but is still marked handled below.
                if (_enteredPin.Length < 6)
                {
                    // The append and UpdatePinDisplay are queued together, so _enteredPin and its
                    // display change in the same main-thread step.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _enteredPin += digit.ToString();
                        UpdatePinDisplay();
                    });
                    Logger.Debug("PIN digit added");
                }
                args.Handled = true;
            }
            // Numpad keys (0-9)
            else if (key >= Windows.System.VirtualKey.NumberPad0 && key <= Windows.System.VirtualKey.NumberPad9)
            {
                // Numpad keys follow the same rule: NumberPad3 minus NumberPad0 gives 3.
                int digit = key - Windows.System.VirtualKey.NumberPad0;
                if (_enteredPin.Length < 6)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _enteredPin += digit.ToString();
                        UpdatePinDisplay();
                    });
                    Logger.Debug("PIN digit added (numpad)");
                }
                args.Handled = true;
            }
            // Backspace key
            else if (key == Windows.System.VirtualKey.Back)
            {
                // Backspace on an empty PIN changes nothing but is still marked handled.
                if (_enteredPin.Length > 0)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Drops the last character, so 1234 becomes 123.
                        _enteredPin = _enteredPin.Substring(0, _enteredPin.Length - 1);
                        UpdatePinDisplay();
                    });
                    Logger.Debug("PIN digit removed (backspace)");
                }
                args.Handled = true;
            }
            // Enter key (Confirm)
            else if (key == Windows.System.VirtualKey.Enter)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Enter reuses the keypad's confirm handler, passing this page as sender and
                    // empty event arguments.
                    OnPinKeypadConfirm(this, EventArgs.Empty);
                });
                args.Handled = true;
                Logger.Debug("PIN confirmed (Enter key)");
            }
            // Escape key (Cancel)
            else if (key == Windows.System.VirtualKey.Escape)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Escape reuses the on-screen cancel handler in the same way.
                    OnPinKeypadCancelClicked(this, EventArgs.Empty);
                });
                args.Handled = true;
                Logger.Debug("PIN entry cancelled (Escape key)");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown out of the WinUI key event.
            Logger.Error("Error handling PIN keypad keyboard input", ex);
        }
    }
}
