/*
 * Covers the start sequence: validation on first start and the cached result on later starts, and
 * navigation to the stored page or to the error overlay. It also covers the revalidation button,
 * validation failures and restoring the window position. Unless keepSettings is set, Start sets
 * LastUrl, windowed mode and full logging. It can cache a passed validation and runs any extra
 * setup before launch, so a test can set environment variables such as STANDIN_WINDOWS_VERSION
 * before the app reads them.
 */
using Microsoft.Maui.Controls;
using QuabeFen;
using Windows.Graphics;
using Xunit;

namespace ZendeNor.Tests;

/// <summary>Jobs 1, 2 and 6: start with system validation, the configured page or the error overlay, force
/// revalidation, the window position.</summary>
public class StartupTests
{
    /// <summary>
    /// Each check reports two progress lines, so these nine keys give eighteen lines in the direct
    /// validation test.
    /// </summary>
    private static readonly string[] Checks = { "CheckingWebView2", "CheckingWindowsVersion", "CheckingMemory", "CheckingDiskSpace",
        "CheckingPermissions", "CheckingAR6Bridge", "CheckingDotNetRuntime", "CheckingGraphics", "CheckingWebViewData" };

    private static readonly string Site = AppRun.Site;

    private static AppRun Start(string url, bool cached, Action more = null, bool keepSettings = false) => AppRun.Start(() =>
    {
        if (!keepSettings) { AppSettings.Set("LastUrl", url); AppSettings.Set("IsFullscreen", false); AppSettings.Set("EnableFullLogging", true); }
        if (cached) StartupValidator.SaveValidationSuccess();
        more?.Invoke();
    }, keepSettings);

    /// <summary>
    /// WinUI AppWindow of the main window, used to read and set its real position.
    /// </summary>
    private static Microsoft.UI.Windowing.AppWindow Window(AppRun app) =>
        ((Microsoft.UI.Xaml.Window)app.MainPage.Window.Handler.PlatformView).AppWindow;

    [Fact]
    public async Task FirstStartValidatesThenShowsTheLocalPage_NextStartSkipsValidation()
    {
        using (var app = Start(Site + "pos", cached: false))
        {
            app.WaitFor(s => s == $"[MainPage] navigated: {Site}pos true");
            // The loading view must be gone and the web view shown; 20 is the limit for this UI
            // poll.
            await app.UntilUi(() => app.Field<WebView>("MainWebView").IsVisible && !app.Field<VisualElement>("LoadingView").IsVisible, 20);
            // The loading subtitle holds the progress, one line per check ending in ✓, then the
            // passed line.
            var progress = (await app.OnUi(() => app.Field<Label>("LoadingSubtitleLabel").Text)).Split('\n');
            foreach (var check in Checks) Assert.Contains(LocalizationHelper.GetText(check) + " ✓", progress);
            Assert.Contains("✓ " + LocalizationHelper.GetText("ValidationPassed"), progress);
            Assert.True(StartupValidator.HasPassedValidation());
        }
        // Restart with a null URL and the kept settings: the cached result skips the checks and
        // the stored pos URL is used.
        using (var app = Start(null, cached: false, keepSettings: true))
        {
            app.WaitFor(s => s == $"[MainPage] navigated: {Site}pos true");
            Assert.Contains("System already validated, skipping validation checks", app.Log);
            Assert.DoesNotContain("VALIDATION PROGRESS", app.Log);
        }
    }

    [Fact]
    public async Task FailedNavigationShowsTheErrorWithTheSettingsButton()
    {
        // A free port with nothing listening, so the connection fails and navigated reports false.
        var closed = $"http://127.0.0.1:{AppRun.FreePort()}/";
        using var app = Start(closed, cached: true);
        app.WaitFor(s => s == $"[MainPage] navigated: {closed} false");
        await app.UntilUi(() => app.Field<Grid>("ErrorOverlay").IsVisible
            && app.Field<Label>("ErrorMessageLabel").Text == LocalizationHelper.GetText("NavigationFailure")
            && app.Field<Button>("ErrorConfigButton").Text == LocalizationHelper.GetText("ConfigSettings"), 20);
        await app.OnUi(() => app.Field<Button>("ErrorConfigButton").SendClicked());
        await app.UntilUi(() => app.Field<Grid>("ConfigOverlay").IsVisible, 20);
    }

    [Fact]
    public async Task PageThatNeverAnswersTimesOutIntoTheError_ThenTheBlankPageLoads()
    {
        // Port 0 lets the system pick a port, which is read back from LocalEndpoint.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start(); // connects, never answers
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/";
        using var app = Start(url, cached: true);
        await app.UntilUi(() => app.Field<Grid>("ErrorOverlay").IsVisible
            && app.Field<Label>("ErrorMessageLabel").Text == LocalizationHelper.GetText("NavigationTimeout"), 30);
        // After the timeout error the app loads an inline data: page, and no completion error may
        // be logged.
        app.WaitFor(s => s.StartsWith("[MainPage] navigated: data:text/html"));
        Assert.DoesNotContain("Navigation completion error", app.Log);
        silent.Stop();
    }

    [Fact]
    public async Task FirstStartWithoutUrlOpensSettings_ForceRevalidationClearsTheCache()
    {
        // An empty URL on first start still runs validation, then opens settings because there is
        // no page to go to.
        using var app = Start("", cached: false);
        await app.UntilUi(() => app.Field<Grid>("ConfigOverlay").IsVisible, 20);
        Assert.True(StartupValidator.HasPassedValidation());

        // Force revalidation clears the cached pass and shows the revalidation message.
        await app.OnUi(() => app.Field<Button>("ForceRevalidationButton").SendClicked());
        await app.UntilUi(() => app.Field<Grid>("ErrorOverlay").IsVisible
            && app.Field<Label>("ErrorMessageLabel").Text == LocalizationHelper.GetText("RevalidationMessage"), 20);
        Assert.False(StartupValidator.HasPassedValidation());
    }

    /// <summary>The Windows and WebView2 the stand-in answers as, for one test.</summary>
    private static void StandInSystem(string windows, string webView2)
    {
        // Null clears these variables, which the finally blocks do after each test.
        Environment.SetEnvironmentVariable("STANDIN_WINDOWS_VERSION", windows);
        Environment.SetEnvironmentVariable("STANDIN_WEBVIEW2_VERSION", webView2);
    }

    [Fact]
    public async Task ValidationErrorsStopTheStartAndOfferTheWebView2Download()
    {
        // Windows build 17134 and an empty WebView2 version must both be reported as errors.
        using var app = Start(Site + "pos", cached: false, () => StandInSystem("10.0.17134.0", ""));
        try
        {
            // Waits for the manual install button that the failed validation shows.
            await app.UntilUi(() => app.Field<Button>("ManualInstallButton").IsVisible, 20);
            var shown = await app.OnUi(() => app.Field<Label>("LoadingSubtitleLabel").Text);
            Assert.Contains(LocalizationHelper.GetText("WebView2NotInstalled"), shown);
            Assert.Contains(string.Format(LocalizationHelper.GetText("WindowsBuildTooOld"), 17134), shown);
            // After the failure, neither the page's completion flag nor the cached pass is set.
            Assert.False(app.Field<bool>("_isValidationComplete") || StartupValidator.HasPassedValidation());
            await app.OnUi(() => app.Field<Button>("ManualInstallButton").SendClicked());
            // The button opens the WebView2 download page in the browser.
            app.WaitFor(s => s.StartsWith("[Browser] open: https://developer.microsoft.com/"));
        }
        finally { StandInSystem(null, null); }
    }

    [Fact]
    public async Task OldWindowsIsAnError_OldWebView2AndMissingBridgeAreWarnings()
    {
        var bridge = Path.Combine(AppRun.ExeDir, "AR6Bridge.exe");
        // Windows 6.3 is below the minimum and is an error, while WebView2 85 is only an outdated
        // warning, as is the missing bridge.
        StandInSystem("6.3.9600.0", "85.0.564.40");
        // Moving the bridge aside makes it missing; finally moves it back even when an assertion
        // fails.
        File.Move(bridge, bridge + ".away");
        try
        {
            var progress = new List<string>();
            // ValidateSystemRequirements is called directly, without starting the app, and the
            // callback collects each progress line.
            var result = await StartupValidator.ValidateSystemRequirements("en", line => { progress.Add(line); return Task.CompletedTask; });
            Assert.False(result.IsValid);
            Assert.Equal(new[] { "Windows 6.3 is not supported. Windows 10 version 1809 or later is required." }, result.Errors);
            Assert.Equal(new[] { "WebView2 Runtime version 85.0.564.40 is outdated. Consider updating.", LocalizationHelper.GetText("AR6BridgeNotFound", "en") }, result.Warnings);
            Assert.Equal(Checks.Length * 2, progress.Count);
            // Each check logs a start line, then an UPDATE_LAST line that replaces it and ends in
            // ⚠️ for a warning, ✗ for an error or ✓.
            Assert.Equal(new[] { "Checking WebView2 Runtime...", "UPDATE_LAST:Checking WebView2 Runtime... ⚠️",
                "Checking Windows version...", "UPDATE_LAST:Checking Windows version... ✗",
                "Checking available memory...", "UPDATE_LAST:Checking available memory... ✓" }, progress.Take(6));
        }
        finally
        {
            File.Move(bridge + ".away", bridge);
            StandInSystem(null, null);
        }
    }

    [Fact]
    public async Task WindowPositionIsRestoredWithoutMoving_AlsoOnTheSecondMonitor()
    {
        var twoDisplays = () => Environment.SetEnvironmentVariable("STANDIN_DISPLAYS", "1920x1080,1280x1024");
        using (var app = Start(Site, cached: true, twoDisplays))
        {
            // The window is placed at 300,200 with size 800x600, and Exit saves that placement.
            await app.OnUi(() => Window(app).MoveAndResize(new RectInt32(300, 200, 800, 600))); // placed by the user
            await app.OnUi(() => app.Field<Button>("ExitButton").SendClicked());
            Assert.True(app.WaitForExit());
        }
        using (var app = Start(null, cached: true, twoDisplays, keepSettings: true))
        {
            // The restart must restore the saved position.
            await app.UntilUi(() => Window(app).Position.Equals(new PointInt32(300, 200)), 20);
            // Dragged onto the second monitor; switching to windowed (Apply) puts it back where it was saved there
            AppSettings.Set("WindowX", 2100);
            await app.OnUi(() => Window(app).Move(new PointInt32(2000, 50)));
            await app.OnUi(() => app.Field<Button>("ConfigButton").SendClicked());
            await app.OnUi(() => app.Field<Button>("ApplyButton").SendClicked());
            await app.UntilUi(() => Window(app).Position.Equals(new PointInt32(2100, 200)), 20);
        }
    }
}
