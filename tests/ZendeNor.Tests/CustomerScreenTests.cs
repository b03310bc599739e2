/*
 * Drives the running app through AppRun to check the customer display. StartWithCustomerScreen
 * starts it with two displays and the customer screen switched on. It then waits for a customer
 * page script and for the main page's iframe message, so each test begins once both windows are
 * ready. The tests check window placement and that an orderChanged message reaches the customer
 * page as a ShowDetails script call. They also check what the settings tab's Test button saves and
 * sends, how the colour picker keeps sliders, labels and hex entries in step, and how stored
 * colours are written as CSS.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using QuabeFen;
using Xunit;

namespace ZendeNor.Tests;

/// Customer display (jobs 7, 8, 10): order path, the settings tab's Test, the colour picker, CSS colours.
public class CustomerScreenTests
{
    static AppRun StartWithCustomerScreen()
    {
        var app = AppRun.Start(prepare: () =>
        {
            // Two displays side by side, 1920x1080 first and 1280x1024 second; the placement
            // checks in PosOrderReachesCustomerScreen depend on these sizes.
            Environment.SetEnvironmentVariable("STANDIN_DISPLAYS", "1920x1080,1280x1024");
            AppSettings.Set("ShowCustomerScreen", true);
            AppSettings.Set("EnableFullLogging", true); // app.Log below
        });
        // The customer page logs each script it runs, and one containing dynamic-font-styles shows
        // the customer window is up before a test drives it.
        app.WaitFor(s => s.StartsWith("[CustomerScreenPage] script:") && s.Contains("dynamic-font-styles"));
        // Polls app.Log up to the 20000 limit until the main page reports its iframe monitoring
        // ready; the last argument names what was awaited if the wait fails.
        AppRun.Until(() => app.Log.Contains("Iframe navigation monitoring setup complete"), 20000, "the main page's messages");
        return app;
    }

    /// <summary>
    /// Finds the first Button in the visual tree whose Text matches exactly; First throws when none
    /// does, which fails the test.
    /// </summary>
    static Button ButtonWithText(Element root, string text) =>
        root.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// Reaches the WinUI AppWindow behind a MAUI page to read its real screen position and size.
    /// </summary>
    static Microsoft.UI.Windowing.AppWindow AppWindow(Page page) => ((Microsoft.UI.Xaml.Window)page.Window.Handler.PlatformView).AppWindow;

    [Fact]
    public void PosOrderReachesCustomerScreen()
    {
        using var app = StartWithCustomerScreen();
        // The customer window fills the customer monitor (CustomerScreenNumber 1), the main window the other one
        var customer = AppWindow(app.CustomerPage);
        // The customer monitor is the second display, which starts at x 1920 because the first is
        // 1920 wide, and the window takes all of its 1280x1024.
        Assert.Equal((1920, 0, 1280, 1024), (customer.Position.X, customer.Position.Y, customer.Size.Width, customer.Size.Height));
        Assert.Equal(0, AppWindow(app.MainPage).Position.X);
        // One Coffee line is sent; the customer page must receive the lines inside a
        // ShowDetails(JSON.parse(...)) call.
        app.Send("""{"type":"orderChanged","payload":{"Lines":[{"Selected":false,"Designation":"Coffee","Unity":"1.00","Quantity":"2","Total":"2.00"}],"Total":"2.00"}}""");
        app.WaitFor(s => s.StartsWith("[CustomerScreenPage] script: ShowDetails(JSON.parse('{\"Lines\":[{\"Selected\":false,\"Designation\":\"Coffee\""));
    }

    [Fact]
    public async Task TestButtonSavesTabAndSendsSampleOrder()
    {
        using var app = StartWithCustomerScreen();
        // All control changes run in one block on the UI thread, in this order, before Test is
        // clicked.
        await app.OnUi(() =>
        {
            var page = app.MainPage;
            // Template index 2 and lines index 9 are expected back in the log as SetTemplate(2,
            // 10).
            AppRun.Field<Picker>(page, "CustomerScreenTemplatePicker").SelectedIndex = 2;
            AppRun.Field<Picker>(page, "CustomerScreenLinesPicker").SelectedIndex = 9;
            AppRun.Field<Button>(page, "SelectedLineColorButton").BackgroundColor = Colors.Red;
            ButtonWithText(page, "Reset to Defaults").SendClicked(); // selected line back to cyan/black
            AppRun.Field<Button>(page, "NormalLineColorButton").SendClicked(); // the picker opens on white/black
            var picker = (ColorPickerView)AppRun.Field<ContentView>(page, "ColorPickerHost").Content;
            // Alpha 128 is 0x80, so the white background set through the picker is saved as
            // #80FFFFFF.
            AppRun.Field<Slider>(picker, "BgAlphaSlider").Value = 128;
            AppRun.Field<Button>(picker, "ApplyButton").SendClicked();
            ButtonWithText(page, "Test").SendClicked();
        });
        app.WaitFor(s => s == "[CustomerScreenPage] script: SetTemplate(2, 10);");
        // The sample order sent by Test carries a TemplateMessageID of OK.
        app.WaitFor(s => s.Contains("ShowDetails(") && s.Contains("\"TemplateMessageID\":\"OK\""));
        Assert.Equal("#80FFFFFF", AppSettings.Get("NormalBackgroundLineColor", ""));
        // Red was set on this button before Reset, so cyan here shows that Reset overwrote it and
        // that applying the normal line colour left the selected one alone.
        Assert.Equal("#FF00FFFF", AppSettings.Get("SelectedBackgroundLineColor", ""));
    }

    [Fact]
    public async Task ColorPickerSlidersHexEntriesAndQuickColors()
    {
        using var app = AppRun.Start();
        await app.OnUi(() =>
        {
            // Text starts white and background black; the two local functions read
            // GetSelectedColors again after each step.
            var picker = new ColorPickerView(Colors.White, Colors.Black, ColorPickerView.LineType.Selected);
            Color Text() => picker.GetSelectedColors().textColor;
            Color Background() => picker.GetSelectedColors().backgroundColor;

            // It opens showing the colours it was given; sliders build the colour, their labels and the hex
            // (#AARRGGBB once alpha is below 255).
            Assert.Equal(("#FFFFFF", "255", "#000000"), (AppRun.Field<Entry>(picker, "TextHexEntry").Text, AppRun.Field<Label>(picker, "TextGreenLabel").Text, AppRun.Field<Entry>(picker, "BgHexEntry").Text));
            // Green 0 on white leaves red and blue at FF, giving #FF00FF; alpha 128 then adds the
            // 80 prefix.
            AppRun.Field<Slider>(picker, "TextGreenSlider").Value = 0;
            Assert.Equal(("#FF00FF", "0"), (AppRun.Field<Entry>(picker, "TextHexEntry").Text, AppRun.Field<Label>(picker, "TextGreenLabel").Text));
            AppRun.Field<Slider>(picker, "TextAlphaSlider").Value = 128;
            Assert.Equal("#80FF00FF", AppRun.Field<Entry>(picker, "TextHexEntry").Text);

            // A complete hex, with or without '#', sets the sliders; partial text changes nothing.
            var bgHex = AppRun.Field<Entry>(picker, "BgHexEntry");
            // Six hex digits without '#' are accepted and give red 0 and green 255.
            bgHex.Text = "00FF00";
            Assert.Equal((0d, 255d), (AppRun.Field<Slider>(picker, "BgRedSlider").Value, AppRun.Field<Slider>(picker, "BgGreenSlider").Value));
            // Three characters are not a complete colour, so the background stays the lime set
            // just above.
            bgHex.Text = "#12";
            Assert.Equal(Colors.Lime, Background());

            // Quick colours go to the text colour first, to the background once its entry had focus.
            var quick = picker.GetVisualTreeDescendants().OfType<Button>().Where(b => b.CommandParameter is string).ToDictionary(b => (string)b.CommandParameter);
            quick["#FF0000"].SendClicked();
            ((IView)bgHex).IsFocused = true;
            quick["#0000FF"].SendClicked();
            Assert.Equal((Colors.Red, Colors.Blue), (Text(), Background()));

            // Cancel restores the colours the picker was created with.
            AppRun.Field<Button>(picker, "CancelButton").SendClicked();
            Assert.Equal((Colors.White, Colors.Black), (Text(), Background()));
        });
    }

    [Fact]
    public void StoredArgbColoursBecomeCssColours()
    {
        // #80FF0000 is ARGB: alpha 0x80 is 128/255, about 0.502, which should give rgba(255, 0, 0,
        // 0.502).
        AppSettings.Set("NormalBackgroundLineColor", "#80FF0000");
        AppSettings.Set("NormalTextLineColor", "#00FF00");
        AppSettings.Set("SelectedBackgroundLineColor", "transparent");
        var culture = CultureInfo.CurrentCulture;
        // Under pt-PT the alpha must still print with a dot, as the rgba assertion checks; the
        // culture is restored straight after the script is built.
        CultureInfo.CurrentCulture = new CultureInfo("pt-PT"); // decimal comma
        var script = FontSettingsHelper.GetFontInjectionScript();
        CultureInfo.CurrentCulture = culture;
        Assert.Contains("background-color: rgba(255, 0, 0, 0.502) !important;", script);
        // A six-digit colour with no alpha passes through unchanged, and so does the named colour
        // transparent.
        Assert.Contains("color: #00FF00 !important;", script);
        Assert.Contains("background-color: transparent !important;", script);
    }
}
