/*
 * Exercises the settings overlay by setting MainPage's own controls on the UI thread, clicking its
 * buttons, and then reading the stored settings and the log. Unless keepSettings is set, Start
 * sets the last URL to the site's pos path and turns fullscreen off. It always caches a passed
 * validation and waits until the page is shown. Starting again with keepSettings is how the tests
 * check that values survive a restart. ErrorShown compares the error label with the Portuguese
 * text for a key. PinHelper and AppSettings are also called directly for their rules.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using QuabeFen;
using QuabeFen.Helpers;
using Windows.System;
using Xunit;

namespace ZendeNor.Tests;

/// <summary>Jobs 3-5: the settings overlay, PIN protection and language, driven through MainPage's own controls.</summary>
public class SettingsTests
{
    // A local page for the browser: every path answers 200.
    private static readonly string Site = AppRun.Site;

    /// <summary>Starts the app (windowed, validation cached) on a local page and waits until that page is shown.</summary>
    private static AppRun Start(bool keepSettings = false)
    {
        // keepSettings is passed on to AppRun.Start as well as skipping the URL and fullscreen
        // presets.
        var app = AppRun.Start(() =>
        {
            if (!keepSettings) { AppSettings.Set("LastUrl", Site + "pos"); AppSettings.Set("IsFullscreen", false); }
            StartupValidator.SaveValidationSuccess();
        }, keepSettings: keepSettings);
        // The navigated log line ends in true on success; the startup tests expect false for a
        // failed load.
        app.WaitFor(s => s.StartsWith("[MainPage] navigated: " + Site) && s.EndsWith(" true"));
        return app;
    }

    /// <summary>
    /// Clicks a MainPage button found by its field name, on the UI thread.
    /// </summary>
    private static Task Click(AppRun app, string name) => app.OnUi(() => app.Field<Button>(name).SendClicked());

    private static Task Keypad(AppRun app, string keys) => app.OnUi(() =>
    {
        var buttons = app.MainPage.GetVisualTreeDescendants().OfType<Button>().ToList();
        // Each character is a keypad button label, including the ✓ that submits; the buttons are
        // collected once, before any click.
        foreach (var k in keys) buttons.First(b => b.Text == k.ToString()).SendClicked();
    });

    /// <summary>
    /// Waits until the error overlay is visible and its label shows the Portuguese text for key.
    /// </summary>
    private static Task ErrorShown(AppRun app, string key) =>
        app.UntilUi(() => app.Field<Grid>("ErrorOverlay").IsVisible && app.Field<Label>("ErrorMessageLabel").Text == LocalizationHelper.GetText(key, "pt"));

    [Fact]
    public async Task GearOpensStoredValues_ApplySavesUrlAndNavigates_NonHttpIsRefused()
    {
        using var app = Start();
        await Click(app, "ConfigButton");
        Assert.True(await app.OnUi(() => app.Field<Grid>("ConfigOverlay").IsVisible));
        Assert.Equal(Site + "pos", await app.OnUi(() => app.Field<Entry>("UrlEntry").Text));
        // No font weight stored: the panel and the customer display agree on Bold.
        Assert.Equal(1, await app.OnUi(() => app.Field<Picker>("FontWeightPicker").SelectedIndex));
        // Bold in the panel has to match weight 700 in the script injected into the customer
        // display.
        Assert.Contains("font-weight: 700", FontSettingsHelper.GetFontInjectionScript());

        // A non-http scheme must be refused: the error appears and LastUrl keeps its earlier
        // value.
        await app.OnUi(() => app.Field<Entry>("UrlEntry").Text = "ftp://127.0.0.1/pos");
        await Click(app, "ApplyButton");
        await ErrorShown(app, "NavigationFailure");
        Assert.Equal(Site + "pos", AppSettings.Get("LastUrl"));

        await Click(app, "ErrorConfigButton"); // the error's Settings button reopens the panel
        await app.UntilUi(() => app.Field<Grid>("ConfigOverlay").IsVisible && !app.Field<Grid>("ErrorOverlay").IsVisible);
        await app.OnUi(() => app.Field<Entry>("UrlEntry").Text = Site + "next");
        await Click(app, "ApplyButton");
        // Only a successful navigation saves the URL and closes the panel.
        app.WaitFor(s => s == $"[MainPage] navigated: {Site}next true");
        Assert.Equal(Site + "next", AppSettings.Get("LastUrl"));
        Assert.False(await app.OnUi(() => app.Field<Grid>("ConfigOverlay").IsVisible));
    }

    [Fact]
    public async Task PinGuardsSettings_WrongPinIsRefused_SwitchingOffClearsIt()
    {
        using var app = Start();
        await Click(app, "ConfigButton");
        // An empty PIN and a three-digit PIN are both refused as too short, and protection stays
        // off after each attempt.
        await app.OnUi(() => app.Field<Switch>("PinProtectionSwitch").IsToggled = true);
        foreach (var pin in new[] { "", "123" })
        {
            await app.OnUi(() => app.Field<Entry>("PinEntry").Text = pin);
            await Click(app, "ApplyButton");
            await ErrorShown(app, "PinTooShort");
            await Click(app, "ErrorConfigButton");
            Assert.False(PinHelper.IsPinEnabled());
        }
        await app.OnUi(() => app.Field<Entry>("PinEntry").Text = "1234");
        await Click(app, "ApplyButton");
        await app.UntilUi(() => !app.Field<Grid>("ConfigOverlay").IsVisible);
        // Only a hash is stored, and VerifyPin accepts 1234 against it.
        Assert.True(PinHelper.VerifyPin("1234", AppSettings.Get("SecurityPinHash")));

        await Click(app, "ConfigButton");
        // With a PIN set, the gear shows the keypad instead of the panel.
        Assert.True(await app.OnUi(() => app.Field<Grid>("PinKeypadOverlay").IsVisible && !app.Field<Grid>("ConfigOverlay").IsVisible));
        // 1243 is the wrong PIN, and ✓ submits it.
        await Keypad(app, "1243✓");
        await ErrorShown(app, "PinIncorrect");
        // After a wrong PIN the keypad stays open and the panel stays closed.
        await app.UntilUi(() => app.Field<Grid>("PinKeypadOverlay").IsVisible && !app.Field<Grid>("ConfigOverlay").IsVisible);
        await Click(app, "ErrorConfigButton");

        // Top-row and number-pad digits both count and Enter submits, so 1234 opens the panel.
        foreach (var key in new[] { VirtualKey.Number1, VirtualKey.NumberPad2, VirtualKey.Number3, VirtualKey.Number4, VirtualKey.Enter })
            await app.PressKey(key); // the physical keyboard
        await app.UntilUi(() => app.Field<Grid>("ConfigOverlay").IsVisible && !app.Field<Grid>("PinKeypadOverlay").IsVisible);

        // Turning protection off and applying clears the PIN, so the gear then opens the panel
        // directly.
        await app.OnUi(() => app.Field<Switch>("PinProtectionSwitch").IsToggled = false);
        await Click(app, "ApplyButton");
        await app.UntilUi(() => !app.Field<Grid>("ConfigOverlay").IsVisible);
        Assert.False(PinHelper.IsPinEnabled());
        await Click(app, "ConfigButton");
        Assert.True(await app.OnUi(() => app.Field<Grid>("ConfigOverlay").IsVisible));
    }

    [Fact]
    public async Task LanguagePickerRelabelsPanelAndWindowTitle_AndSurvivesRestart()
    {
        // The expected window title is the app name with the first three parts of the assembly
        // version.
        var title = "ZendeNor v" + typeof(MainPage).Assembly.GetName().Version!.ToString(3);
        using (var app = Start())
        {
            await Click(app, "ConfigButton");
            // Index 1 relabels the panel in English at once, before Apply.
            await app.OnUi(() => app.Field<Picker>("LanguagePicker").SelectedIndex = 1);
            Assert.Equal(("Address:", "Apply changes"), await app.OnUi(() => (app.Field<Label>("UrlLabel").Text, app.Field<Button>("ApplyButton").Text)));
            // The window title changes asynchronously, so it is polled.
            await app.UntilUi(() => ((Microsoft.UI.Xaml.Window)app.MainPage.Window.Handler.PlatformView).Title == title);
            // Index 2 is Spanish; Apply is never clicked, yet the restart below still finds it.
            await app.OnUi(() => app.Field<Picker>("LanguagePicker").SelectedIndex = 2);
            Assert.Equal("Aplicar cambios", await app.OnUi(() => app.Field<Button>("ApplyButton").Text));
        }
        using (var app = Start(keepSettings: true))
        {
            // The second start keeps the settings, so the picker and labels come back in Spanish.
            Assert.Equal((2, "Dirección:"), await app.OnUi(() => (app.Field<Picker>("LanguagePicker").SelectedIndex, app.Field<Label>("UrlLabel").Text)));
        }
    }

    [Fact]
    public async Task AppliedValuesAreShownAgainAfterRestart()
    {
        // A colour with alpha 0x80, set directly on the button and expected back as #80112233
        // after the restart.
        var colour = Color.FromArgb("#80112233");
        using (var app = Start())
        {
            await Click(app, "ConfigButton");
            await app.OnUi(() =>
            {
                app.Field<Entry>("UrlEntry").Text = Site + "saved";
                app.Field<Picker>("LanguagePicker").SelectedIndex = 1;
                app.Field<Switch>("FullscreenStartupSwitch").IsToggled = true;
                app.Field<Switch>("XmlPrintersSwitch").IsToggled = true;
                app.Field<Switch>("FullLoggingSwitch").IsToggled = true;
                app.Field<Switch>("PinProtectionSwitch").IsToggled = true;
                app.Field<Entry>("PinEntry").Text = "4321";
                app.Field<Switch>("ShowCustomerScreenSwitch").IsToggled = true;
                app.Field<Picker>("CustomerScreenTemplatePicker").SelectedIndex = 2;
                app.Field<Picker>("CustomerScreenLinesPicker").SelectedIndex = 9;
                app.Field<Picker>("CustomerScreenEffectPicker").SelectedIndex = 1;
                app.Field<Picker>("FontFamilyPicker").SelectedIndex = 3;
                app.Field<Picker>("FontSizePicker").SelectedIndex = 4;
                app.Field<Picker>("FontWeightPicker").SelectedIndex = 2;
                app.Field<Button>("NormalLineColorButton").BackgroundColor = colour; // what the colour picker sets
            });
            await Click(app, "ApplyButton");
            // Waiting for the new URL to load ensures Apply has finished saving before the app is
            // disposed.
            app.WaitFor(s => s == $"[MainPage] navigated: {Site}saved true");
        }
        using (var app = Start(keepSettings: true))
        {
            await Click(app, "ConfigButton");
            // PIN protection was applied with 4321, so the restart needs that PIN to open the
            // panel.
            await Keypad(app, "4321✓");
            await app.UntilUi(() => app.Field<Grid>("ConfigOverlay").IsVisible);
            // The switches are read as a string of 0s and 1s in the listed order, the pickers as a
            // comma list of indexes, and the colour as #AARRGGBB.
            var shown = await app.OnUi(() => (app.Field<Entry>("UrlEntry").Text, app.Field<Picker>("LanguagePicker").SelectedIndex,
                string.Concat(new[] { "FullscreenStartupSwitch", "XmlPrintersSwitch", "FullLoggingSwitch", "PinProtectionSwitch", "ShowCustomerScreenSwitch" }
                    .Select(n => app.Field<Switch>(n).IsToggled ? '1' : '0')),
                string.Join(",", new[] { "CustomerScreenTemplatePicker", "CustomerScreenLinesPicker", "CustomerScreenEffectPicker", "FontFamilyPicker", "FontSizePicker", "FontWeightPicker" }
                    .Select(n => app.Field<Picker>(n).SelectedIndex)),
                app.Field<Button>("NormalLineColorButton").BackgroundColor.ToArgbHex(true)));
            Assert.Equal((Site + "saved", 1, "11111", "2,9,1,3,4,2", "#80112233"), shown);
            // XML printers may reach http printers from the page, but the browser keeps its certificate and origin checks
            Assert.Equal("--allow-running-insecure-content", Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"));
        }
    }

    [Fact]
    public async Task CancelKeepsTheStoredUrl_ExitSavesWindowPositionAndQuits()
    {
        using var app = Start();
        await Click(app, "ConfigButton");
        await app.OnUi(() => app.Field<Entry>("UrlEntry").Text = Site + "other");
        // Cancel drops the edited URL: the panel closes and LastUrl stays on pos.
        await Click(app, "CancelButton");
        Assert.False(await app.OnUi(() => app.Field<Grid>("ConfigOverlay").IsVisible));
        Assert.Equal(Site + "pos", AppSettings.Get("LastUrl"));

        await Click(app, "ConfigButton");
        // Exit must close the app within 10000 and save the window position and size on the way.
        await Click(app, "ExitButton");
        Assert.True(app.WaitForExit(10000));
        // -1 is the fallback for a missing key, so these checks show both values were written.
        Assert.True(AppSettings.Get("WindowX", -1) >= 0 && AppSettings.Get("WindowWidth", -1) > 0);
    }

    [Fact]
    public void PinFormatAndHashRules()
    {
        // A valid PIN is 4 to 6 digits; null, empty, too short, too long, letters and spaces all
        // fail.
        Assert.True(PinHelper.IsValidPinFormat("1234") && PinHelper.IsValidPinFormat("123456"));
        foreach (var bad in new[] { null, "", "123", "1234567", "12a4", "12 4" })
            Assert.False(PinHelper.IsValidPinFormat(bad));

        var hash = PinHelper.HashPin("1234");
        Assert.NotEqual("1234", hash);
        Assert.NotEqual(hash, PinHelper.HashPin("1234")); // salted: the stored value gives no lookup of the PIN
        Assert.True(PinHelper.VerifyPin("1234", hash));
        Assert.False(PinHelper.VerifyPin("4321", hash) || PinHelper.VerifyPin("", hash));
        Assert.True(PinHelper.VerifyPin("9999", "")); // no PIN stored: nothing to guard
        // A PIN stored before salting still opens the settings
        var stored = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("1234PIN_HASH_KEY_PLACEHOLDER")));
        Assert.True(PinHelper.VerifyPin("1234", stored) && !PinHelper.VerifyPin("4321", stored));
    }

    [Fact]
    public void AppSettingsTypedValuesRoundTrip()
    {
        // A bool, an int and a string are written and then read back with typed defaults.
        AppSettings.Set("TestBool", true);
        AppSettings.Set("TestInt", 42);
        AppSettings.Set("TestUrl", "http://127.0.0.1/a?b=c");
        Assert.True(AppSettings.Get("TestBool", false));
        Assert.Equal(42, AppSettings.Get("TestInt", 0));
        Assert.Equal("http://127.0.0.1/a?b=c", AppSettings.Get("TestUrl"));
        // Values are stored as key=value lines in the INI file, with a bool written as lowercase
        // true.
        Assert.Contains("TestBool=true", File.ReadAllLines(AppSettings.GetIniFilePath()));

        // A value that does not parse as an int gives the default 7, and a missing key gives its
        // default.
        AppSettings.Set("TestInt", "many");
        Assert.Equal(7, AppSettings.Get("TestInt", 7));
        Assert.True(AppSettings.Get("TestMissing", true));
    }
}
