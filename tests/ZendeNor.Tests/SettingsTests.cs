using System.Net;
using System.Reflection;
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
    private static readonly string Site = Serve();

    private static string Serve()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(prefix);
        http.Start();
        _ = Task.Run(async () => { while (true) { var c = await http.GetContextAsync(); c.Response.Close("<html></html>"u8.ToArray(), false); } });
        return prefix;
    }

    /// <summary>Starts the app (windowed, validation cached) on a local page and waits until that page is shown.</summary>
    private static AppRun Start(bool keepSettings = false)
    {
        var app = AppRun.Start(() =>
        {
            if (!keepSettings) { AppSettings.Set("LastUrl", Site + "pos"); AppSettings.Set("IsFullscreen", false); }
            StartupValidator.SaveValidationSuccess();
        }, keepSettings: keepSettings);
        app.WaitFor(s => s.StartsWith("[MainPage] navigated: " + Site) && s.EndsWith(" true"));
        return app;
    }

    private static T F<T>(AppRun app, string name) =>
        (T)typeof(MainPage).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app.MainPage);

    private static Task Click(AppRun app, string name) => app.OnUi(() => F<Button>(app, name).SendClicked());

    private static Task Keypad(AppRun app, string keys) => app.OnUi(() =>
    {
        var buttons = app.MainPage.GetVisualTreeDescendants().OfType<Button>().ToList();
        foreach (var k in keys) buttons.First(b => b.Text == k.ToString()).SendClicked();
    });

    /// <summary>Waits until a condition read on the UI thread holds (queued UI work has run).</summary>
    private static async Task Until(AppRun app, Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !await app.OnUi(condition); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "condition not reached");
    }

    private static Task ErrorShown(AppRun app, string key) =>
        Until(app, () => F<Grid>(app, "ErrorOverlay").IsVisible && F<Label>(app, "ErrorMessageLabel").Text == LocalizationHelper.GetText(key, "pt"));

    [Fact]
    public async Task GearOpensStoredValues_ApplySavesUrlAndNavigates_NonHttpIsRefused()
    {
        using var app = Start();
        await Click(app, "ConfigButton");
        Assert.True(await app.OnUi(() => F<Grid>(app, "ConfigOverlay").IsVisible));
        Assert.Equal(Site + "pos", await app.OnUi(() => F<Entry>(app, "UrlEntryNew").Text));
        // No font weight stored: the panel and the customer display agree on Bold.
        Assert.Equal(1, await app.OnUi(() => F<Picker>(app, "FontWeightPicker").SelectedIndex));
        Assert.Contains("font-weight: 700", FontSettingsHelper.GetFontInjectionScript());

        await app.OnUi(() => F<Entry>(app, "UrlEntryNew").Text = "ftp://127.0.0.1/pos");
        await Click(app, "ApplyButton");
        await ErrorShown(app, "NavigationFailure");
        Assert.Equal(Site + "pos", AppSettings.Get("LastUrl"));

        await Click(app, "ErrorConfigButton"); // the error's Settings button reopens the panel
        await Until(app, () => F<Grid>(app, "ConfigOverlay").IsVisible && !F<Grid>(app, "ErrorOverlay").IsVisible);
        await app.OnUi(() => F<Entry>(app, "UrlEntryNew").Text = Site + "next");
        await Click(app, "ApplyButton");
        app.WaitFor(s => s == $"[MainPage] navigated: {Site}next true");
        Assert.Equal(Site + "next", AppSettings.Get("LastUrl"));
        Assert.False(await app.OnUi(() => F<Grid>(app, "ConfigOverlay").IsVisible));
    }

    [Fact]
    public async Task PinGuardsSettings_WrongPinIsRefused_SwitchingOffClearsIt()
    {
        using var app = Start();
        await Click(app, "ConfigButton");
        await app.OnUi(() => F<Switch>(app, "PinProtectionSwitch").IsToggled = true);
        foreach (var pin in new[] { "", "123" })
        {
            await app.OnUi(() => F<Entry>(app, "PinEntry").Text = pin);
            await Click(app, "ApplyButton");
            await ErrorShown(app, "PinTooShort");
            await Click(app, "ErrorConfigButton");
            Assert.False(PinHelper.IsPinEnabled());
        }
        await app.OnUi(() => F<Entry>(app, "PinEntry").Text = "1234");
        await Click(app, "ApplyButton");
        await Until(app, () => !F<Grid>(app, "ConfigOverlay").IsVisible);
        Assert.Equal(PinHelper.HashPin("1234"), AppSettings.Get("SecurityPinHash"));

        await Click(app, "ConfigButton");
        Assert.True(await app.OnUi(() => F<Grid>(app, "PinKeypadOverlay").IsVisible && !F<Grid>(app, "ConfigOverlay").IsVisible));
        await Keypad(app, "1243✓");
        await ErrorShown(app, "PinIncorrect");
        await Until(app, () => F<Grid>(app, "PinKeypadOverlay").IsVisible && !F<Grid>(app, "ConfigOverlay").IsVisible);
        await Click(app, "ErrorConfigButton");

        foreach (var key in new[] { VirtualKey.Number1, VirtualKey.NumberPad2, VirtualKey.Number3, VirtualKey.Number4, VirtualKey.Enter })
            await app.PressKey(key); // the physical keyboard
        await Until(app, () => F<Grid>(app, "ConfigOverlay").IsVisible && !F<Grid>(app, "PinKeypadOverlay").IsVisible);

        await app.OnUi(() => F<Switch>(app, "PinProtectionSwitch").IsToggled = false);
        await Click(app, "ApplyButton");
        await Until(app, () => !F<Grid>(app, "ConfigOverlay").IsVisible);
        Assert.False(PinHelper.IsPinEnabled());
        await Click(app, "ConfigButton");
        Assert.True(await app.OnUi(() => F<Grid>(app, "ConfigOverlay").IsVisible));
    }

    [Fact]
    public async Task LanguagePickerRelabelsPanelAndWindowTitle_AndSurvivesRestart()
    {
        var title = "ZendeNor v" + typeof(MainPage).Assembly.GetName().Version!.ToString(3);
        using (var app = Start())
        {
            await Click(app, "ConfigButton");
            await app.OnUi(() => F<Picker>(app, "LanguagePicker").SelectedIndex = 1);
            Assert.Equal(("Address:", "Apply changes"), await app.OnUi(() => (F<Label>(app, "UrlLabel").Text, F<Button>(app, "ApplyButton").Text)));
            await Until(app, () => ((Microsoft.UI.Xaml.Window)app.MainPage.Window.Handler.PlatformView).Title == title);
            await app.OnUi(() => F<Picker>(app, "LanguagePicker").SelectedIndex = 2);
            Assert.Equal("Aplicar cambios", await app.OnUi(() => F<Button>(app, "ApplyButton").Text));
        }
        using (var app = Start(keepSettings: true))
        {
            Assert.Equal((2, "Dirección:"), await app.OnUi(() => (F<Picker>(app, "LanguagePicker").SelectedIndex, F<Label>(app, "UrlLabel").Text)));
        }
    }

    [Fact]
    public async Task AppliedValuesAreShownAgainAfterRestart()
    {
        var colour = Color.FromArgb("#80112233");
        using (var app = Start())
        {
            await Click(app, "ConfigButton");
            await app.OnUi(() =>
            {
                F<Entry>(app, "UrlEntryNew").Text = Site + "saved";
                F<Picker>(app, "LanguagePicker").SelectedIndex = 1;
                F<Switch>(app, "FullscreenStartupSwitch").IsToggled = true;
                F<Switch>(app, "XmlPrintersSwitch").IsToggled = true;
                F<Switch>(app, "FullLoggingSwitch").IsToggled = true;
                F<Switch>(app, "PinProtectionSwitch").IsToggled = true;
                F<Entry>(app, "PinEntry").Text = "4321";
                F<Switch>(app, "ShowCustomerScreenSwitch").IsToggled = true;
                F<Picker>(app, "CustomerScreenTemplatePicker").SelectedIndex = 2;
                F<Picker>(app, "CustomerScreenLinesPicker").SelectedIndex = 9;
                F<Picker>(app, "CustomerScreenEffectPicker").SelectedIndex = 1;
                F<Picker>(app, "FontFamilyPicker").SelectedIndex = 3;
                F<Picker>(app, "FontSizePicker").SelectedIndex = 4;
                F<Picker>(app, "FontWeightPicker").SelectedIndex = 2;
                F<Button>(app, "NormalLineColorButton").BackgroundColor = colour; // what the colour picker sets
            });
            await Click(app, "ApplyButton");
            app.WaitFor(s => s == $"[MainPage] navigated: {Site}saved true");
        }
        using (var app = Start(keepSettings: true))
        {
            await Click(app, "ConfigButton");
            await Keypad(app, "4321✓");
            await Until(app, () => F<Grid>(app, "ConfigOverlay").IsVisible);
            var shown = await app.OnUi(() => (F<Entry>(app, "UrlEntryNew").Text, F<Picker>(app, "LanguagePicker").SelectedIndex,
                string.Concat(new[] { "FullscreenStartupSwitch", "XmlPrintersSwitch", "FullLoggingSwitch", "PinProtectionSwitch", "ShowCustomerScreenSwitch" }
                    .Select(n => F<Switch>(app, n).IsToggled ? '1' : '0')),
                string.Join(",", new[] { "CustomerScreenTemplatePicker", "CustomerScreenLinesPicker", "CustomerScreenEffectPicker", "FontFamilyPicker", "FontSizePicker", "FontWeightPicker" }
                    .Select(n => F<Picker>(app, n).SelectedIndex)),
                F<Button>(app, "NormalLineColorButton").BackgroundColor.ToArgbHex(true)));
            Assert.Equal((Site + "saved", 1, "11111", "2,9,1,3,4,2", "#80112233"), shown);
        }
    }

    [Fact]
    public async Task CancelKeepsTheStoredUrl_ExitSavesWindowPositionAndQuits()
    {
        using var app = Start();
        await Click(app, "ConfigButton");
        await app.OnUi(() => F<Entry>(app, "UrlEntryNew").Text = Site + "other");
        await Click(app, "CancelButton");
        Assert.False(await app.OnUi(() => F<Grid>(app, "ConfigOverlay").IsVisible));
        Assert.Equal(Site + "pos", AppSettings.Get("LastUrl"));

        await Click(app, "ConfigButton");
        await Click(app, "ExitButton");
        Assert.True(app.WaitForExit(10000));
        Assert.True(AppSettings.Get("WindowX", -1) >= 0 && AppSettings.Get("WindowWidth", -1) > 0);
    }

    [Fact]
    public void PinFormatAndHashRules()
    {
        Assert.True(PinHelper.IsValidPinFormat("1234") && PinHelper.IsValidPinFormat("123456"));
        foreach (var bad in new[] { null, "", "123", "1234567", "12a4", "12 4" })
            Assert.False(PinHelper.IsValidPinFormat(bad));

        var hash = PinHelper.HashPin("1234");
        Assert.NotEqual("1234", hash);
        Assert.Equal(hash, PinHelper.HashPin("1234"));
        Assert.True(PinHelper.VerifyPin("1234", hash));
        Assert.False(PinHelper.VerifyPin("4321", hash) || PinHelper.VerifyPin("", hash));
        Assert.True(PinHelper.VerifyPin("9999", "")); // no PIN stored: nothing to guard
    }

    [Fact]
    public void AppSettingsTypedValuesRoundTrip()
    {
        AppSettings.Set("TestBool", true);
        AppSettings.Set("TestInt", 42);
        AppSettings.Set("TestUrl", "http://127.0.0.1/a?b=c");
        Assert.True(AppSettings.Get("TestBool", false));
        Assert.Equal(42, AppSettings.Get("TestInt", 0));
        Assert.Equal("http://127.0.0.1/a?b=c", AppSettings.Get("TestUrl"));
        Assert.Contains("TestBool=true", File.ReadAllLines(AppSettings.GetIniFilePath()));

        AppSettings.Set("TestInt", "many");
        Assert.Equal(7, AppSettings.Get("TestInt", 7));
        Assert.True(AppSettings.Get("TestMissing", true));
    }
}
