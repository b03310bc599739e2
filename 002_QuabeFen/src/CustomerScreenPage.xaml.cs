/*
 * Shows a local HTML customer display in the platform WebView2 and drives it from C# by running
 * JavaScript. LoadCustomerScreen reads CustomerScreen.html, inserts a script that sets the
 * template, lines per column and localized labels as page globals, and writes the result to a temp
 * file beside the original. It then navigates the WebView2 to that file after a short delay. A
 * successful navigation triggers font injection and then video or slideshow startup. The public
 * methods push order data, template and font refreshes or media through
 * CoreWebView2.ExecuteScriptAsync on the main thread. Failures are logged and never thrown to
 * callers.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.IO;
using System.Diagnostics;

namespace QuabeFen;

public partial class CustomerScreenPage : ContentPage
{
    /// <summary>
    /// Finished HTML with the initialization script already inserted. LoadCustomerScreen sets it
    /// before queuing the delayed callback, and that callback reads it to write the temp file.
    /// </summary>
    private string? _htmlContentToLoad;
    /// <summary>
    /// Folder that holds CustomerScreen.html. The temp copy is written here so that relative URLs
    /// in the page resolve against the same directory as the original file.
    /// </summary>
    private string? _htmlBasePath;

    public CustomerScreenPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Runs every time the page appears, so the HTML is rebuilt from disk and reloaded on each
        // appearance, and settings changed in the meantime are picked up.
        LoadCustomerScreen();
    }

    /// <summary>
    /// Prepares text for a single-quoted JavaScript literal. Backslashes are doubled first so that
    /// the backslashes added by the later replacements are not doubled again. Carriage returns are
    /// dropped and line feeds become \n. Example: It's becomes It\'s. A null input stops the whole
    /// chain at ?. and yields an empty string.
    /// </summary>
    static string EscapeJs(string s)
    {
        return s?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
          .Replace("\r", "").Replace("\n", "\\n") ?? "";
    }

    private void LoadCustomerScreen()
    {
        try
        {
            // Uses the folder of the running executable, and falls back to the AppDomain base
            // directory when MainModule or its file name is null.
            string appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName)
                ?? AppDomain.CurrentDomain.BaseDirectory;

            string htmlPath = Path.Combine(appDir, "CustomerScreen", "CustomerScreen.html");
            // For example, C:\App gives htmlPath C:\App\CustomerScreen\CustomerScreen.html and
            // base path C:\App\CustomerScreen.
            _htmlBasePath = Path.GetDirectoryName(htmlPath);

            Logger.Info($"CustomerScreenPage - Loading HTML from: {htmlPath}");
            Logger.Info($"CustomerScreenPage - Base path: {_htmlBasePath}");

            // A missing file leads to an inline error page instead of a navigation, so the font
            // and media steps in OnWebViewNavigated never run in that case.
            if (File.Exists(htmlPath))
            {
                string htmlContent = File.ReadAllText(htmlPath);

                // Defaults apply when a setting is absent: template 0, 25 lines per column and
                // language "pt". Template values changed later reach a loaded page through
                // UpdateTemplateSettings. The labels only change when the page is rebuilt.
                int templateID = AppSettings.Get("CustomerScreenTemplate", 0);
                int linesPerColumn = AppSettings.Get("CustomerScreenLinesPerColumn", 25);
                string language = AppSettings.Get("AppLanguage", "pt");

                // Each label is looked up by key for the chosen language and then escaped into the
                // script below.
                string rcDiscount = LocalizationHelper.GetText("RC_Discount", language);
                string rcTotal = LocalizationHelper.GetText("RC_Total", language);
                string rcTip = LocalizationHelper.GetText("RC_Tip", language);
                string rcPartialTotal = LocalizationHelper.GetText("RC_PartialTotal", language);
                string rcToPay = LocalizationHelper.GetText("RC_ToPay", language);
                string rcTotalPayed = LocalizationHelper.GetText("RC_TotalPayed", language);
                string rcChange = LocalizationHelper.GetText("RC_Change", language);

                // The values are assigned without var, which makes them page globals. The two
                // numbers come from int settings and are inserted as they are. Every label goes
                // through EscapeJs because it sits inside single quotes.
                string templateScript = $@"
<script type='text/javascript'>
    TemplateID = {templateID};
    LinesPerColumn = {linesPerColumn};
    RC_Discount = '{EscapeJs(rcDiscount)}';
    RC_Total = '{EscapeJs(rcTotal)}';
    RC_Tip = '{EscapeJs(rcTip)}';
    RC_PartialTotal = '{EscapeJs(rcPartialTotal)}';
    RC_ToPay = '{EscapeJs(rcToPay)}';
    RC_TotalPayed = '{EscapeJs(rcTotalPayed)}';
    RC_Change = '{EscapeJs(rcChange)}';
</script>
";
                // The match is case-insensitive, so </HEAD> is also found. Inserting right before
                // the closing head tag defines the globals before any script in the body runs.
                // Example: in "<html><head></head>" the index is 12, and the script lands between
                // the two head tags.
                int headEndIndex = htmlContent.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                // The test is > 0 rather than >= 0, so a tag found at position 0 also falls
                // through to appending.
                if (headEndIndex > 0)
                {
                    htmlContent = htmlContent.Insert(headEndIndex, templateScript);
                    Logger.Info("CustomerScreenPage - Injected initialization script before </head>");
                }
                else
                {
                    // When appended, the globals are defined only after every earlier script in
                    // the document has already run.
                    Logger.Warning("CustomerScreenPage - Could not find </head> tag, appending script to end");
                    htmlContent = htmlContent + templateScript;
                }

                // Stored in a field because the queued callback below reads it after this method
                // has returned.
                _htmlContentToLoad = htmlContent;

                // Subscribed once, however often the page appears
                CustomerWebView.Navigated -= OnWebViewNavigated;
                CustomerWebView.Navigated += OnWebViewNavigated;

                // BeginInvokeOnMainThread only queues the work, so LoadCustomerScreen returns
                // before any HTML is loaded. The 500 ms wait gives the MAUI handler time to create
                // the native view.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(500);

                    try
                    {
                        // PlatformView is null until the handler is attached, and the cast yields
                        // null if the native view is not a WinUI WebView2.
                        Microsoft.UI.Xaml.Controls.WebView2 webView2 = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;

                        if (webView2 != null)
                        {
                            Logger.Info("CustomerScreenPage - WebView2 handler found, loading HTML");

                            if (string.IsNullOrEmpty(_htmlBasePath))
                            {
                                Logger.Error("CustomerScreenPage - HTML base path is null or empty");
                                return;
                            }

                            // The file name is fixed, so each load overwrites the same temp file.
                            string tempHtmlPath = Path.Combine(
                                _htmlBasePath,
                                "CustomerScreen_temp.html"
                            );

                            File.WriteAllText(tempHtmlPath, _htmlContentToLoad);

                            string fileUri = new Uri(tempHtmlPath).AbsoluteUri;

                            // Font and media setup do not happen here; they are in
                            // OnWebViewNavigated, which acts only on a successful navigation.
                            webView2.Source = new Uri(fileUri);

                            Logger.Info($"CustomerScreenPage - HTML loaded from: {fileUri}");
                        }
                        else
                        {
                            // Only one retry is made, one second later, so the handler gets about
                            // 1.5 s in total. After that the load is abandoned with an error log
                            // and no further attempt.
                            Logger.Warning("CustomerScreenPage - WebView2 handler not ready, retrying...");
                            await Task.Delay(1000);
                            var retryWebView = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
                            if (retryWebView != null)
                            {
                                // This branch repeats the same steps as the first attempt, using
                                // the view found on the retry.
                                if (string.IsNullOrEmpty(_htmlBasePath))
                                {
                                    Logger.Error("CustomerScreenPage - HTML base path is null or empty (retry)");
                                    return;
                                }

                                string tempHtmlPath = Path.Combine(
                                    _htmlBasePath,
                                    "CustomerScreen_temp.html"
                                );

                                File.WriteAllText(tempHtmlPath, _htmlContentToLoad);

                                string fileUri = new Uri(tempHtmlPath).AbsoluteUri;

                                retryWebView.Source = new Uri(fileUri);

                                Logger.Info($"CustomerScreenPage - HTML loaded from: {fileUri} (retry)");
                            }
                            else
                            {
                                Logger.Error("CustomerScreenPage - WebView2 handler still not available after retry");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The lambda passed to BeginInvokeOnMainThread is async void, so this
                        // catch is the only handler for exceptions thrown inside it, including
                        // file write errors.
                        Logger.Error("CustomerScreenPage - Exception loading HTML into WebView2", ex);
                    }
                });
            }
            else
            {
                Logger.Error($"CustomerScreenPage - HTML file not found: {htmlPath}");

                // Interpolated verbatim string, so CSS braces are doubled to stay literal. The
                // missing path is shown on the page itself.
                string errorHtml = $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        body {{
            background: #000;
            color: #fff;
            font-family: Arial, sans-serif;
            display: flex;
            align-items: center;
            justify-content: center;
            height: 100vh;
            margin: 0;
        }}
        .error {{
            text-align: center;
            padding: 20px;
        }}
    </style>
</head>
<body>
    <div class='error'>
        <h1>Customer Screen Error</h1>
        <p>HTML file not found:</p>
        <p><small>{htmlPath}</small></p>
    </div>
</body>
</html>
";
                // Goes through the MAUI HtmlWebViewSource, so this branch does not need the native
                // WebView2 to exist yet.
                CustomerWebView.Source = new HtmlWebViewSource { Html = errorHtml };
            }
        }
        catch (Exception ex)
        {
            // Catches failures from reading the file, reading settings and building the HTML, but
            // not from the queued callback, which runs later.
            Logger.Error("CustomerScreenPage - Failed to load HTML", ex);
        }
    }

    /// <summary>
    /// Async void event handler, so any exception must be caught here. Fonts are applied before
    /// media starts, and a failed navigation only logs its result.
    /// </summary>
    private async void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        try
        {
            if (e.Result == WebNavigationResult.Success)
            {
                Logger.Info("CustomerScreenPage - WebView navigation completed successfully");
                await InjectFontSettings();
                // InitializeMedia waits its own two seconds before looking for media.
                await InitializeMedia();
            }
            else
            {
                Logger.Error($"CustomerScreenPage - WebView navigation failed: {e.Result}");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Error in OnWebViewNavigated", ex);
        }
    }

    /// <summary>
    /// Builds the font script and runs it on the main thread, because CoreWebView2 calls are made
    /// from the UI thread. A missing view or a missing CoreWebView2 is logged, and nothing else
    /// happens.
    /// </summary>
    private async Task InjectFontSettings()
    {
        try
        {
            Logger.Info("CustomerScreenPage - InjectFontSettings() START");

            var script = FontSettingsHelper.GetFontInjectionScript();
            Logger.Info($"CustomerScreenPage - Generated injection script length: {script.Length}");

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    Microsoft.UI.Xaml.Controls.WebView2? webView2 = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;

                    if (webView2 == null)
                    {
                        Logger.Error("CustomerScreenPage - WebView2 platform view not available.");
                    }
                    else if (webView2.CoreWebView2 != null)
                    {
                        Logger.Info("CustomerScreenPage - Executing font injection script on CoreWebView2");
                        // ExecuteScriptAsync returns the last expression's value as JSON text,
                        // which is logged as the result.
                        var result = await webView2.CoreWebView2.ExecuteScriptAsync(script);
                        Logger.Info($"CustomerScreenPage - Font injection script executed, result: {result}");
                    }
                    else
                    {
                        Logger.Error("CustomerScreenPage - CoreWebView2 is null. Cannot inject fonts.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("CustomerScreenPage - JavaScript execution failed", ex);
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to inject font settings", ex);
        }
    }

    /// <summary>
    /// Reapplies the template before the fonts, so that the font script runs against the layout
    /// chosen by SetTemplate.
    /// </summary>
    public async Task RefreshFontSettings()
    {
        try
        {
            Logger.Info("CustomerScreenPage - RefreshFontSettings() called");
            await UpdateTemplateSettings();
            await InjectFontSettings();
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to refresh font settings", ex);
        }
    }

    /// <summary>
    /// Calls the page's SetTemplate with the current settings. With the defaults the script is
    /// SetTemplate(0, 25). If the view or CoreWebView2 is missing, it does nothing and logs
    /// nothing.
    /// </summary>
    private async Task UpdateTemplateSettings()
    {
        try
        {
            int templateID = AppSettings.Get("CustomerScreenTemplate", 0);
            int linesPerColumn = AppSettings.Get("CustomerScreenLinesPerColumn", 25);

            Logger.Info($"CustomerScreenPage - Updating template: ID={templateID}, Lines={linesPerColumn}");

            string script = $"SetTemplate({templateID}, {linesPerColumn});";

            // Exceptions from the script call come back through InvokeOnMainThreadAsync and reach
            // the outer catch.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                Microsoft.UI.Xaml.Controls.WebView2? webView2 = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;

                if (webView2 != null && webView2.CoreWebView2 != null)
                {
                    var result = await webView2.CoreWebView2.ExecuteScriptAsync(script);
                    Logger.Info($"CustomerScreenPage - Template updated, result: {result}");
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to update template settings", ex);
        }
    }

    /// <summary>
    /// Passes order JSON to ShowDetails by wrapping it in a single-quoted literal for JSON.parse.
    /// Backslashes are doubled first, so JSON escapes such as \" still reach the parser intact.
    /// Example: {"n":"O'Neil"} becomes ShowDetails(JSON.parse('{"n":"O\'Neil"}')).
    /// </summary>
    public async Task UpdateOrderDetails(string orderJson)
    {
        try
        {
            Logger.Debug($"CustomerScreenPage - Received order data: {orderJson}");

            // Line breaks are removed instead of escaped. Valid JSON holds raw line breaks only
            // between tokens, so removing them leaves the parsed value unchanged.
            string escapedJson = orderJson
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "")
                .Replace("\n", "");

            string script = $"ShowDetails(JSON.parse('{escapedJson}'));";

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    Microsoft.UI.Xaml.Controls.WebView2? webView2 = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;

                    if (webView2 != null)
                    {
                        if (webView2.CoreWebView2 != null)
                        {
                            // Math.Min prevents Substring from throwing on scripts shorter than
                            // 100 characters.
                            Logger.Debug($"CustomerScreenPage - Executing script: {script.Substring(0, Math.Min(100, script.Length))}...");
                            var result = await webView2.CoreWebView2.ExecuteScriptAsync(script);
                            Logger.Debug($"CustomerScreenPage - ShowDetails executed, result: {result}");
                        }
                        else
                        {
                            Logger.Warning("CustomerScreenPage - CoreWebView2 not ready");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"CustomerScreenPage - Failed to execute ShowDetails: {ex.Message}", ex);
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to update order details", ex);
        }
    }

    /// <summary>
    /// Plays one video file in the page's bgvid element, shows divMovie and hides divGallery. A
    /// missing file returns early with only a log entry.
    /// </summary>
    public async Task StartVideo(string videoPath)
    {
        try
        {
            if (!File.Exists(videoPath))
            {
                Logger.Error($"CustomerScreenPage - Video file not found: {videoPath}");
                return;
            }

            Logger.Info($"CustomerScreenPage - Starting video: {videoPath}");

            // Convert path to file:// URI for Windows
            string fileUri = new Uri(videoPath).AbsoluteUri;
            // AbsoluteUri already uses forward slashes. The escaping keeps the URI valid inside
            // the single-quoted video.src assignment.
            string escapedPath = fileUri.Replace("\\", "\\\\").Replace("'", "\\'");

            // Complex script with retry logic - wait for video element to exist and be ready
            string script = $@"
(function() {{
    console.log('Starting video initialization...');

    var retryCount = 0;
    var maxRetries = 20;

    function tryStartVideo() {{
        retryCount++;
        console.log('Attempt ' + retryCount + ' to start video...');

        var video = document.getElementById('bgvid');
        var divMovie = document.getElementById('divMovie');
        var divGallery = document.getElementById('divGallery');

        if (!video || !divMovie || !divGallery) {{
            if (retryCount < maxRetries) {{
                console.log('Elements not ready, retrying in 200ms...');
                setTimeout(tryStartVideo, 200);
            }} else {{
                console.error('Elements not found after ' + maxRetries + ' attempts');
            }}
            return;
        }}

        console.log('All elements found');

        video.setAttribute('autoplay', '');
        video.setAttribute('muted', '');
        video.setAttribute('playsinline', '');
        video.loop = true;
        video.muted = true;

        video.src = '{escapedPath}';

        divMovie.style.visibility = 'visible';
        divMovie.style.display = 'block';
        divGallery.style.visibility = 'hidden';

        console.log('divMovie visibility:', divMovie.style.visibility);
        console.log('Video source set to:', video.src);

        video.load();

        video.addEventListener('loadeddata', function() {{
            console.log('Video data loaded, attempting playback...');
            var playPromise = video.play();
            if (playPromise !== undefined) {{
                playPromise.then(function() {{
                    console.log('Video playing successfully');
                }}).catch(function(error) {{
                    console.error('Video play failed:', error);
                }});
            }}
        }});

        video.addEventListener('error', function(e) {{
            var errorMsg = video.error ? video.error.code + ' - ' + video.error.message : 'Unknown error';
            console.error('Video error:', errorMsg);
        }});
    }}

    tryStartVideo();
}})();";

            // ExecuteScriptAsync returns once the script's synchronous part has run. Element
            // retries and playback happen later in the page, so their outcome appears only in the
            // browser console.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    Microsoft.UI.Xaml.Controls.WebView2? webView2 = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;

                    if (webView2 == null)
                    {
                        Logger.Error("CustomerScreenPage - WebView2 platform view not available");
                    }
                    else if (webView2.CoreWebView2 != null)
                    {
                        Logger.Info("CustomerScreenPage - Executing JavaScript on CoreWebView2");
                        var result = await webView2.CoreWebView2.ExecuteScriptAsync(script);
                        Logger.Info($"CustomerScreenPage - JavaScript executed, result: {result}");
                    }
                    else
                    {
                        Logger.Error("CustomerScreenPage - CoreWebView2 is null");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("CustomerScreenPage - JavaScript execution failed", ex);
                }
            });
            // Logged even when the script was not executed, because the inner branches handle
            // missing views and errors without rethrowing.
            Logger.Info("CustomerScreenPage - Video initialization script sent");
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to start video", ex);
        }
    }

    /// <summary>
    /// Starts the page's easy_background slideshow with the given images, shows divGallery and
    /// hides divMovie. A null array throws inside the try and is logged.
    /// </summary>
    public async Task StartSlideshow(string[] imagePaths)
    {
        try
        {
            // Paths that do not exist are dropped quietly. If none remain, nothing is sent to the
            // page.
            var validImages = imagePaths.Where(File.Exists).ToArray();

            if (validImages.Length == 0)
            {
                Logger.Error("CustomerScreenPage - No valid image files found");
                return;
            }

            var jsUrls = validImages.Select(p => new Uri(p).AbsoluteUri).ToArray();
            var jsonArray = System.Text.Json.JsonSerializer.Serialize(jsUrls);

            // Unlike the video script, this one retries every 100 ms with no limit until both divs
            // exist. It runs at once if the DOM is already interactive or complete, and otherwise
            // waits for DOMContentLoaded.
            string script = $@"
(function() {{
    console.log('Starting slideshow initialization');

    function startSlideshow() {{
        var divGallery = document.getElementById('divGallery');
        var divMovie = document.getElementById('divMovie');

        if (!divGallery || !divMovie) {{
            console.error('Elements not found yet, retrying in 100ms...');
            setTimeout(startSlideshow, 100);
            return;
        }}

        console.log('Elements found, starting slideshow');

        divGallery.style.visibility = 'visible';
        divMovie.style.visibility = 'hidden';
        easy_background({jsonArray});

        console.log('Slideshow started with {jsUrls.Length} images');
    }}

    if (document.readyState === 'complete' || document.readyState === 'interactive') {{
        startSlideshow();
    }} else {{
        document.addEventListener('DOMContentLoaded', startSlideshow);
    }}
}})();
";

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    Microsoft.UI.Xaml.Controls.WebView2? webView2 = CustomerWebView?.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;

                    if (webView2 != null)
                    {
                        if (webView2.CoreWebView2 != null)
                        {
                            Logger.Info("CustomerScreenPage - Executing slideshow JavaScript on CoreWebView2");
                            // Any value returned by the script is discarded. Only the count of
                            // existing images is logged.
                            await webView2.CoreWebView2.ExecuteScriptAsync(script);
                            Logger.Info($"CustomerScreenPage - Slideshow started with {validImages.Length} images");
                        }
                        else
                        {
                            Logger.Error("CustomerScreenPage - CoreWebView2 is null");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("CustomerScreenPage - Slideshow JavaScript execution failed", ex);
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to start slideshow", ex);
        }
    }

    /// <summary>
    /// Waits two seconds, then chooses media by the CustomerScreenEffect setting. Effect 0 plays
    /// the first video found, and any other value runs a slideshow of every image found.
    /// </summary>
    public async Task InitializeMedia()
    {
        try
        {
            await Task.Delay(2000);
            Logger.Info("CustomerScreenPage - Starting media initialization");

            int effect = AppSettings.Get("CustomerScreenEffect", 0);
            // Derived the same way as in LoadCustomerScreen, so the media folders sit beside
            // CustomerScreen.html.
            string appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName)
                ?? AppDomain.CurrentDomain.BaseDirectory;

            if (effect == 0)
            {
                string videoFolder = Path.Combine(appDir, "CustomerScreen", "video");
                Logger.Info($"CustomerScreenPage - Using video folder: {videoFolder}");

                if (Directory.Exists(videoFolder))
                {
                    // Extensions are lower-cased before the lookup, so .MP4 also matches. Files
                    // are sorted by full path, and only the first one is played.
                    string[] videoExtensions = { ".mp4", ".webm", ".ogg", ".mov", ".avi" };
                    var videoFiles = Directory.GetFiles(videoFolder)
                        .Where(f => videoExtensions.Contains(Path.GetExtension(f).ToLower()))
                        .OrderBy(f => f)
                        .ToArray();

                    if (videoFiles.Length > 0)
                    {
                        Logger.Info($"CustomerScreenPage - Found {videoFiles.Length} video(s), starting: {videoFiles[0]}");
                        await StartVideo(videoFiles[0]);
                    }
                    else
                    {
                        Logger.Warning($"CustomerScreenPage - No video files found in: {videoFolder}");
                    }
                }
                else
                {
                    Logger.Warning($"CustomerScreenPage - Video folder does not exist: {videoFolder}");
                    // The folder is created so that files can be added to it. Nothing plays on
                    // this run, and the folder is only searched again on the next InitializeMedia
                    // call.
                    Directory.CreateDirectory(videoFolder);
                    Logger.Info($"CustomerScreenPage - Created video folder: {videoFolder}");
                }
            }
            else
            {
                string imageFolder = Path.Combine(appDir, "CustomerScreen", "Images");
                Logger.Info($"CustomerScreenPage - Using images folder: {imageFolder}");

                if (Directory.Exists(imageFolder))
                {
                    // The same filtering and sorting as for videos, but every match is passed on,
                    // not just the first.
                    string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
                    var imageFiles = Directory.GetFiles(imageFolder)
                        .Where(f => imageExtensions.Contains(Path.GetExtension(f).ToLower()))
                        .OrderBy(f => f)
                        .ToArray();

                    if (imageFiles.Length > 0)
                    {
                        Logger.Info($"CustomerScreenPage - Found {imageFiles.Length} images for slideshow");
                        await StartSlideshow(imageFiles);
                    }
                    else
                    {
                        Logger.Warning($"CustomerScreenPage - No image files found in: {imageFolder}");
                    }
                }
                else
                {
                    Logger.Warning($"CustomerScreenPage - Images folder does not exist: {imageFolder}");
                    // As with videos, the new folder is empty, so the slideshow starts only on a
                    // later InitializeMedia call.
                    Directory.CreateDirectory(imageFolder);
                    Logger.Info($"CustomerScreenPage - Created images folder: {imageFolder}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("CustomerScreenPage - Failed to initialize media", ex);
        }
    }
}
