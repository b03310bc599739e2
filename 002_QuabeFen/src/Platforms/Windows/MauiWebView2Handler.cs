/*
 * Bridges a WebView2 page to local printing on Windows. When the handler connects, it creates the
 * browser core, injects a script that publishes window.QuabeFenAPI, and subscribes to web
 * messages. Pages call that API, which posts a JSON request carrying an id, a method name and
 * params. OnWebMessageReceived accepts it only from the configured shop origin, dispatches it to
 * the package path or to a named method, and posts back a camel-cased JSON object with the same id
 * so the page's pending promise settles. Packages are routed by PackType to handlers that print
 * text through PrinterService, pass reports to an external bridge executable through a temp file,
 * or render PDF pages to bitmaps and print them with System.Drawing. Each handler turns failures
 * into an object with success false rather than throwing back to the page.
 */
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using QuabeFen.Services;
using Logger = QuabeFen.Logger;

namespace QuabeFen.Platforms.Windows
{
    /// <summary>
    /// MAUI WebViewHandler subclass for the Windows WebView2 control; _isInitialized is the only
    /// state shared between connect, initialization and disconnect.
    /// </summary>
    public class MauiWebView2Handler : WebViewHandler
    {
        /// <summary>
        /// Set once InitializeWebView2 gets past EnsureCoreWebView2Async, so a second run skips
        /// re-subscribing and re-injecting. It is cleared on disconnect and on an initialization or
        /// header-injection failure, which lets a later run pass the guard again.
        /// </summary>
        private bool _isInitialized = false;
        
        /// <summary>
        /// These numbers travel in the package JSON's PackType field. Deserialization uses no
        /// string-enum converter, so PackType must arrive as a number; a name such as
        /// "SendToPrinter" makes JsonSerializer throw. A number with no member here, such as 42,
        /// still deserializes and falls to ProcessPackage's default arm.
        /// </summary>
        public enum eRemotePackType
        {
            Unknown = 0,
            SendToPort = 1,
            SendToPrinter = 2,
            PrintReport = 3,
            ExecuteFile = 4,
            GetInstalledPrinters = 5,
            Ping = 6,
            SendToPrinterRAW = 7,
            SendToPortExtended = 8,
            GetVersion = 9,
            PrintPDFEncoded = 10,
            PrintPDFURL = 11,
            Custom = 99
        };
        
        /// <summary>
        /// Shape of one package as the page sends it. It is deserialized with default
        /// JsonSerializer options, so JSON property names must match these case-sensitively.
        /// Strings default to empty so handlers can test IsNullOrEmpty, though an explicit JSON
        /// null still stores null.
        /// </summary>
        public class cQuabeFenContent
        {
            /// <summary>
            /// A package that omits PackType keeps the default 0, which is Unknown and is answered
            /// by ProcessUnknownPackage.
            /// </summary>
            public eRemotePackType PackType { get; set; }
            public string PrinterName { get; set; } = "";
            public string IP { get; set; } = "";
            public string Port { get; set; } = "";
            /// <summary>
            /// Meaning depends on PackType: plain or raw printer text for the SendToPrinter types,
            /// text handed to the bridge for PrintReport, base64 for PrintPDFEncoded, and a file
            /// path or name for PrintPDFURL.
            /// </summary>
            public string Content { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
            public string ReturnControlID { get; set; } = "";
            public string ReturnPostbackControlID { get; set; } = "";
        }
        
        /// <summary>
        /// Base setup runs first so the native control exists, then initialization starts. Its task
        /// is not awaited, so ConnectHandler returns before the browser core and scripts are ready;
        /// InitializeWebView2 catches its own exceptions.
        /// </summary>
        protected override void ConnectHandler(WebView2 nativeView)
        {
            base.ConnectHandler(nativeView);
            InitializeWebView2(nativeView);
        }

        /// <summary>
        /// Removing the handler stops the disconnected view's core from routing messages to this
        /// instance. Resetting the flag makes a reconnect run the whole initialization again. Base
        /// disconnect runs only for a non-null view.
        /// </summary>
        protected override void DisconnectHandler(WebView2 nativeView)
        {
            if (nativeView != null)
            {
                if (nativeView.CoreWebView2 != null)
                {
                    nativeView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                }
                // Without this reset, a reconnect would stop at the already-initialized guard and
                // never subscribe again.
                _isInitialized = false;
                
                base.DisconnectHandler(nativeView);
            }
        }

        /// <summary>
        /// The core must exist before the flag check, the event hookups and the script
        /// registration, because all of them go through CoreWebView2. Scripts registered here run
        /// on documents created later, so the API appears after each navigation rather than on a
        /// page that is already loaded.
        /// </summary>
        private async Task InitializeWebView2(WebView2 webview2)
        {
            try
            {
                Logger.Info("InitializeWebView2 - Starting WebView2 initialization");
                
                // CreateAsync without arguments uses the installed runtime with default options.
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync();
                Logger.Info("InitializeWebView2 - Environment created successfully");

                // Binds the control to that environment; only after this await is CoreWebView2
                // non-null.
                await webview2.EnsureCoreWebView2Async(environment);
                Logger.Info("InitializeWebView2 - CoreWebView2 ensured successfully");
                
                // The check comes after the awaits, so overlapping runs can both get here; the
                // first one to arrive sets the flag and any later one returns.
                if (_isInitialized) 
                {
                    Logger.Warning("InitializeWebView2 - Already initialized, skipping");
                    return;
                }
                
                _isInitialized = true;

                try
                {
                    // On every DOMContentLoaded the header script is registered again for future
                    // documents. The script's window flag keeps XMLHttpRequest.send from being
                    // wrapped twice within one document. Each XMLHttpRequest sent from a page then
                    // carries the three X-QuabeFen headers.
                    webview2.CoreWebView2.DOMContentLoaded += async (sender, e) =>
                    {
                        try
                        {
                            await webview2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    // Prevent multiple redeclarations
                    if (!window._peltetorHeadersSet) {
                        window._peltetorHeadersSet = true;
                        
                        // Override XMLHttpRequest to add custom headers
                        const originalOpen = XMLHttpRequest.prototype.open;
                        const originalSend = XMLHttpRequest.prototype.send;

                        XMLHttpRequest.prototype.send = function(data) {
                            this.setRequestHeader('X-QuabeFen', 'true');
                            this.setRequestHeader('X-QuabeFen-Version', '1.0.0');
                            this.setRequestHeader('X-QuabeFen-ClientType','Windows');
                            return originalSend.apply(this, arguments);
                        };
                    }
                ");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("InitializeWebView2 - Header injection failed", ex);
                            // Clearing the flag lets a later InitializeWebView2 run pass the guard
                            // again.
                            _isInitialized = false;
                        }
                    };
                }
                catch (Exception)
                {
                }

                // Every postMessage from any frame or page in this view arrives in
                // OnWebMessageReceived, which filters by origin before acting.
                webview2.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                // Runs only in the top-level frame and only when the API is not already defined.
                // callNative numbers requests from 1, stores resolve and reject under that id in
                // window.pendingRequests, and the listener settles the entry whose id matches the
                // native reply, rejecting only when the reply has a top-level error. Native
                // handler failures are placed inside result, so they resolve. A reply that never
                // comes rejects with 'Request timeout' after 30000 ms. Both public calls send
                // their argument JSON-encoded as the single param, and 'QuabeFenAPIReady' tells
                // the page the API exists.
                await webview2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    if (window.frameElement==null && !window.QuabeFenAPI) {
                        window.pendingRequests = {};
                        let requestId = 0;
                        
                        // Listen for responses from native code
                        window.chrome.webview.addEventListener('message', function(event) {
                            try {
                                const response = JSON.parse(event.data);
                                const request = window.pendingRequests[response.id];
                                
                                if (request) {
                                    if (response.error) {
                                        request.reject(new Error(response.error));
                                    } else {
                                        request.resolve(response.result);
                                    }
                                    delete window.pendingRequests[response.id];
                                }
                            } catch (err) {
                                // ignore
                            }
                        });
                        
                        // Helper to call native C# methods
                        function callNative(method, params = []) {
                            return new Promise((resolve, reject) => {
                                const id = ++requestId;
                                window.pendingRequests[id] = { resolve, reject };
                                const request = { id, method, params };
                                window.chrome.webview.postMessage(JSON.stringify(request));
                                
                                // 30 second timeout for requests
                                setTimeout(() => {
                                    if (window.pendingRequests[id]) {
                                        reject(new Error('Request timeout'));
                                        delete window.pendingRequests[id];
                                    }
                                }, 30000);
                            });
                        }
                        
                        // Public API exposed to web pages
                        window.QuabeFenAPI= {
                            processPackage: (package) => callNative('ProcessPackage', [JSON.stringify(package)]),
                            processPackages: (packages) => callNative('ProcessPackages', [JSON.stringify(packages)])
                        };
                        
                        window.dispatchEvent(new CustomEvent('QuabeFenAPIReady'));
                    }
                ");
            }
            catch (Exception ex)
            {
                Logger.Error("InitializeWebView2 - WebView2 initialization failed", ex);
                _isInitialized = false;
            }
        }
        
        /// <summary>
        /// Declared async void because it handles an event. Every exception is caught at the end so
        /// nothing reaches the WebView2 event source, but a failure before the reply is posted
        /// leaves the page's promise to time out.
        /// </summary>
        private async void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Only pages of the configured shop's origin may print or start the report bridge
                var shopUrl = AppSettings.Get("LastUrl", "").Trim();
                if (!Uri.TryCreate(shopUrl.Contains("://") ? shopUrl : "http://" + shopUrl, UriKind.Absolute, out var shopUri)
                    || !Uri.TryCreate(e.Source, UriKind.Absolute, out var sourceUri)
                    || Uri.Compare(shopUri, sourceUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    Logger.Warning($"WebMessageReceived - Message from '{e.Source}' ignored: not the configured page's origin");
                    return;
                }

                // callNative posts JSON text, so the message is read as a string. Empty or missing
                // text is logged and dropped without a reply.
                var message = e.TryGetWebMessageAsString();

                Logger.Info($"WebMessageReceived - Message length: {message?.Length ?? 0}");
                
                if (string.IsNullOrEmpty(message))
                {
                    Logger.Warning("WebMessageReceived - Empty message received");
                    return;
                }
                
                // A missing 'id' or 'method', a non-integer id or text that is not JSON throws
                // here. The exception is only logged, no reply is posted, and the caller's promise
                // runs into its timeout.
                using var jsonDoc = JsonDocument.Parse(message);
                var root = jsonDoc.RootElement;
                var id = root.GetProperty("id").GetInt32();
                var method = root.GetProperty("method").GetString() ?? "";

                Logger.Info($"WebMessageReceived - Processing method: '{method}', ID: {id}");
                
                object result;
                // The bridge script double-encodes the package, so params must be an array whose
                // first element is the package as a JSON string. Each malformed shape gets its own
                // error result that still receives a reply. A first element that is not a string
                // makes GetString throw, and that ends with no reply.
                if (method == "ProcessPackage")
                {
                    if (root.TryGetProperty("params", out var paramsElement))
                    {
                        if (paramsElement.ValueKind == JsonValueKind.Array)
                        {
                            if (paramsElement.GetArrayLength() > 0)
                            {
                                var packageJson = paramsElement[0].GetString() ?? "";
                                
                                // Deserialize returns null only for the literal JSON null. Invalid
                                // package JSON throws into the outer catch, and no reply is sent.
                                var package = JsonSerializer.Deserialize<cQuabeFenContent>(packageJson);
                                if (package == null)
                                {
                                    Logger.Error("WebMessageReceived - Invalid package deserialization");
                                    result = new 
                                    {
                                        error = "Invalid package" 
                                    };
                                }
                                else
                                {
                                    Logger.Info($"WebMessageReceived - Processing package type: {package.PackType}");
                                    // ProcessPackage never throws back here because it catches
                                    // handler exceptions itself, so this branch always reaches the
                                    // reply below.
                                    result = await ProcessPackage(package);
                                }
                            }
                            else
                            {
                                Logger.Error("WebMessageReceived - Invalid package array format");
                                result = new 
                                {
                                    error = "Invalid package array" 
                                };
                            }
                        }
                        else
                        {
                            Logger.Error("WebMessageReceived - Expected array params for ProcessPackage");
                            result = new 
                            {
                                error = "Expected array params for ProcessPackage" 
                            };
                        }
                    }
                    else
                    {
                        Logger.Error("WebMessageReceived - No package data provided");
                        result = new 
                        {
                            error = "No package data provided" 
                        };
                    }
                    
                    // The id is echoed unchanged so the page's listener can find its pending
                    // request. The sender is the CoreWebView2 that raised the event, so the reply
                    // goes back to the same view.
                    var response = new { id, result };
                    var responseJson = JsonSerializer.Serialize(response, new JsonSerializerOptions 
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

                    var coreWebView2 = (Microsoft.Web.WebView2.Core.CoreWebView2)sender;
                    coreWebView2.PostWebMessageAsString(responseJson);
                    Logger.Info($"WebMessageReceived - Response sent for ProcessPackage, ID: {id}");
                    return;
                }

                Logger.Info("WebMessageReceived - Processing standard method: '" + method + "'");
                // params may be a JSON array of strings, or a string that holds either a JSON
                // array or a single plain value; each case ends as a string array, which stays
                // empty when params is absent.
                string[] methodParams = Array.Empty<string>();
                if (root.TryGetProperty("params", out var methodParamsElement))
                {
                    if (methodParamsElement.ValueKind == JsonValueKind.Array)
                    {
                        // Null elements become empty strings, but a number or object element makes
                        // GetString throw, which ends the message with no reply.
                        methodParams = methodParamsElement.EnumerateArray().Select(f => f.GetString() ?? "").ToArray();
                    }
                    else if (methodParamsElement.ValueKind == JsonValueKind.String)
                    {
                        // Example: the string '["hello","P1"]' becomes [hello, P1]; 'P1' fails to
                        // parse and becomes [P1]; '5' parses as a number, not an array, and
                        // becomes ["5"].
                        var paramsStr = methodParamsElement.GetString() ?? "";
                        if (!string.IsNullOrEmpty(paramsStr))
                        {
                            try
                            {
                                using var paramsDoc = JsonDocument.Parse(paramsStr);
                                if (paramsDoc.RootElement.ValueKind == JsonValueKind.Array)
                                {
                                    methodParams = paramsDoc.RootElement.EnumerateArray().Select(f => f.GetString() ?? "").ToArray();
                                }
                                else
                                {
                                    methodParams = new[] { paramsStr };
                                }
                            }
                            catch (JsonException ex)
                            {
                                Logger.Warning($"WebMessageReceived - JSON parse error for params: {ex.Message}");
                                methodParams = new[] { paramsStr };
                            }
                        }
                    }
                }
                
                
                // Method names match case-sensitively. processPackages from the bridge script
                // arrives here as 'ProcessPackages' with the array text as its first param. An
                // unknown name is reported inside result, so the page's promise resolves with that
                // error object.
                result = method switch
                {
                    "GetPrinters" => GetPrinters(),
                    "PrintText" => PrintText(methodParams),
                    "TestPrinter" => TestPrinter(methodParams),
                    "ProcessPackages" => await ProcessPackages(methodParams),
                    _ => new { error = "Unknown method: " + method }
                };
                
                var standardResponse = new { id, result };
                var responseText = JsonSerializer.Serialize(standardResponse, new JsonSerializerOptions 
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                var standardCoreWebView2 = (Microsoft.Web.WebView2.Core.CoreWebView2)sender;
                standardCoreWebView2.PostWebMessageAsString(responseText);
                Logger.Info($"WebMessageReceived - Response sent for method: '{method}', ID: {id}");
            }
            catch (Exception ex)
            {
                Logger.Error("WebMessageReceived - Fatal error processing message", ex);
            }
        }
        
        /// <summary>
        /// PrinterService returns JSON text, and parameters are ignored.
        /// </summary>
        private object GetPrinters()
        {
            Logger.Info("GetPrinters called from WebView");
            try
            {
                var result = QuabeFen.Services.PrinterService.GetLocalPrintersJson();
                // Deserialize<object> yields a JsonElement, so the reply carries the printers as
                // nested JSON rather than as one quoted string. Only the literal JSON null falls
                // back to the error object; invalid JSON throws into the catch.
                var resultObj = JsonSerializer.Deserialize<object>(result) ?? new { error = "No printer data" };
                Logger.Info("GetPrinters completed successfully");
                return resultObj;
            }
            catch (Exception ex)
            {
                Logger.Error("GetPrinters failed", ex);
                return new { error = ex.Message };
            }
        }

        /// <summary>
        /// params[0] is the text and params[1] the printer name; a missing name is passed on as an
        /// empty string.
        /// </summary>
        private object PrintText(string[] parameters)
        {
            var text = parameters.Length > 0 ? parameters[0] : "";
            var printerName = parameters.Length > 1 ? parameters[1] : "";
            Logger.Info($"PrintText called from WebView - Printer: '{printerName}', TextLength: {text?.Length ?? 0}");

            try
            {
                if (string.IsNullOrEmpty(text))
                {
                    Logger.Error("PrintText - No text provided");
                    return new { success = false, error = "No text provided" };
                }

                var printResult = QuabeFen.Services.PrinterService.PrintEscText(text, printerName);
                // The service's JSON text is parsed here so the page receives it as an object;
                // only a JSON null falls back to the failure object.
                var resultObj = JsonSerializer.Deserialize<object>(printResult) ?? new { success = false, error = "Print failed" };

                Logger.Info("PrintText completed");
                return resultObj;
            }
            catch (Exception ex)
            {
                Logger.Error("PrintText failed", ex);
                return new { success = false, error = ex.Message };
            }
        }
        
        /// <summary>
        /// params[0] is the printer name, and a missing one is passed on as empty. The service's
        /// JSON result is returned parsed, as in GetPrinters.
        /// </summary>
        private object TestPrinter(string[] parameters)
        {
            var printerName = parameters.Length > 0 ? parameters[0] : "";
            Logger.Info($"TestPrinter called from WebView - Printer: '{printerName}'");
            try
            {
                var result = QuabeFen.Services.PrinterService.TestPrinter(printerName);
                var resultObj = JsonSerializer.Deserialize<object>(result) ?? new { error = "Test failed" };
                Logger.Info($"TestPrinter completed for: '{printerName}'");
                return resultObj;
            }
            catch (Exception ex)
            {
                Logger.Error($"TestPrinter failed for: '{printerName}'", ex);
                return new { error = ex.Message };
            }
        }
        
        /// <summary>
        /// Awaits packages one after another, so their order is kept and a slow print delays the
        /// rest. Example: three SendToPrinter packages where the second has empty Content give
        /// successCount 2 and errorCount 1. The top-level success stays true because it reports
        /// that the batch ran, not that every item printed.
        /// </summary>
        private async Task<object> ProcessPackages(string[] parameters)
        {
            try
            {
                // params[0] holds the array text that processPackages JSON-encoded in the page.
                var packagesJson = parameters.Length > 0 ? parameters[0] : "";
                if (string.IsNullOrEmpty(packagesJson))
                {
                    return new { success = false, error = "No packages data provided" };
                }
                
                // Expects a JSON array. A single object or invalid JSON throws into the outer
                // catch and returns success false.
                var packages = JsonSerializer.Deserialize<List<cQuabeFenContent>>(packagesJson);
                if (packages == null || packages.Count == 0)
                {
                    return new { success = false, error = "No valid packages found" };
                }
                
                var processedPackages = new List<object>();
                int successCount = 0;
                int errorCount = 0;
                
                foreach (var package in packages)
                {
                    try
                    {
                        var processedPackage = await ProcessPackage(package);
                        processedPackages.Add(processedPackage);
                        
                        // Reads the anonymous result's success property through reflection. A
                        // result without that property, or one whose value is not true, counts as
                        // an error.
                        if (processedPackage.GetType().GetProperty("success")?.GetValue(processedPackage) is true)
                        {
                            successCount++;
                        }
                        else
                        {
                            errorCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // ProcessPackage already catches handler exceptions, so this path covers
                        // failures around it; it keeps the same shape of result, with packType and
                        // error.
                        processedPackages.Add(new 
                        { 
                            success = false, 
                            packType = package.PackType.ToString(),
                            error = ex.Message,
                            timestamp = DateTime.Now 
                        });
                        errorCount++;
                    }
                }
                
                // Per-item results are returned in input order, and the summary text repeats the
                // three counts.
                return new 
                { 
                    success = true, 
                    totalPackages = packages.Count,
                    successCount = successCount,
                    errorCount = errorCount,
                    packages = processedPackages,
                    summary = $"Processed {packages.Count} packages: {successCount} successful, {errorCount} errors",
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }
        
        /// <summary>
        /// SendToPort, ExecuteFile, Ping, SendToPortExtended, Custom and any number outside the
        /// enum reach the default arm and get success false. The catch turns handler exceptions
        /// into a result that carries packType, so callers always get an object.
        /// </summary>
        private async Task<object> ProcessPackage(cQuabeFenContent package)
        {
            try
            {
                return package.PackType switch
                {
                    eRemotePackType.Unknown => ProcessUnknownPackage(package),
                    eRemotePackType.SendToPrinter => ProcessSendToPrinterPackage(package),
                    eRemotePackType.PrintReport => await ProcessPrintReportPackage(package),
                    eRemotePackType.GetInstalledPrinters => ProcessGetInstalledPrintersPackage(package),
                    eRemotePackType.SendToPrinterRAW => ProcessSendToPrinterRAWPackage(package),
                    eRemotePackType.GetVersion => ProcessGetVersionPackage(package),
                    eRemotePackType.PrintPDFEncoded => await ProcessPrintPDFEncodedPackage(package),
                    eRemotePackType.PrintPDFURL => await ProcessPrintPDFURLPackage(package),
                    _ => new { success = false, error = $"Unknown PackType: {package.PackType}" }
                };
            }
            catch (Exception ex)
            {
                return new 
                { 
                    success = false, 
                    packType = package.PackType.ToString(),
                    error = ex.Message,
                    timestamp = DateTime.Now 
                };
            }
        }
        
        /// <summary>
        /// Echoes the package's Content back with success false, so a page that sends PackType 0,
        /// or omits it, sees both its own data and the rejection.
        /// </summary>
        private object ProcessUnknownPackage(cQuabeFenContent package)
        {
            try
            {
                return new 
                { 
                    success = false,
                    packType = "Unknown",
                    message = "Unknown package type received",
                    content = package.Content,
                    timestamp = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                return new { success = false, packType = "Unknown", error = ex.Message };
            }
        }
        
        /// <summary>
        /// Sends Content to PrinterService.PrintEscText and inspects the service's JSON reply.
        /// Success is true only when that reply has a success property that is true. The raw reply
        /// text is also returned as printResult for the page to read.
        /// </summary>
        private object ProcessSendToPrinterPackage(cQuabeFenContent package)
        {
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                {
                    return new { success = false, error = "No content to print", packType = "SendToPrinter" };
                }
                
                var printResult = QuabeFen.Services.PrinterService.PrintEscText(package.Content, package.PrinterName);
                // Reply text that is not JSON throws here, and the catch turns that into success
                // false with the exception message.
                var resultObj = JsonSerializer.Deserialize<JsonElement>(printResult);
                // GetBoolean throws when success is not a JSON boolean, which also ends in the
                // catch with success false.
                var success = resultObj.TryGetProperty("success", out var prop) && prop.GetBoolean();
                
                return new 
                { 
                    success = success,
                    packType = "SendToPrinter",
                    printerName = package.PrinterName,
                    contentLength = package.Content.Length,
                    printResult = printResult,
                    timestamp = DateTime.Now,
                    message = success ? "Sent to printer successfully" : "Failed to send to printer"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, packType = "SendToPrinter", error = ex.Message };
            }
        }
        
        /// <summary>
        /// Unlike GetPrinters, this places the service's JSON in printers as a string, so the page
        /// must parse it a second time.
        /// </summary>
        private object ProcessGetInstalledPrintersPackage(cQuabeFenContent package)
        {
            try
            {
                var result = QuabeFen.Services.PrinterService.GetLocalPrintersJson();
                
                return new 
                { 
                    success = true,
                    packType = "GetInstalledPrinters",
                    printers = result,
                    timestamp = DateTime.Now,
                    message = "Installed printers retrieved successfully"
                };
            }
            catch (Exception ex)
            {
                // This failure result uses message instead of error and keeps printers as empty
                // text.
                return new { success = false, packType = "GetInstalledPrinters", printers = "", timestamp = DateTime.Now, message = ex.Message};
            }
        }

        /// <summary>
        /// Uses the same PrintEscText call as SendToPrinter, so the content reaches the service
        /// identically; only the packType label and messages differ.
        /// </summary>
        private object ProcessSendToPrinterRAWPackage(cQuabeFenContent package)
        {
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                {
                    return new { success = false, error = "No RAW content to send", packType = "SendToPrinterRAW" };
                }
                
                var rawResultJson = QuabeFen.Services.PrinterService.PrintEscText(package.Content, package.PrinterName);
                
                // The same parsing rule as SendToPrinter applies: success needs a JSON boolean
                // true in the reply, and anything unparsable ends in the catch.
                var resultObj = JsonSerializer.Deserialize<JsonElement>(rawResultJson);
                var success = resultObj.TryGetProperty("success", out var prop) && prop.GetBoolean();
                
                return new 
                { 
                    success = success,
                    packType = "SendToPrinterRAW",
                    printerName = package.PrinterName,
                    contentLength = package.Content.Length,
                    printResult = rawResultJson,
                    timestamp = DateTime.Now,
                    message = success ? "RAW data sent to printer successfully" : "Failed to send RAW data to printer"
                };

            }
            catch (Exception ex)
            {
                return new { success = false, packType = "SendToPrinterRAW", error = ex.Message };
            }
        }
        
        /// <summary>
        /// Reports the executing assembly's version. "1.0.0" is used only when the assembly name
        /// carries no version.
        /// </summary>
        private object ProcessGetVersionPackage(cQuabeFenContent package)
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                
                return new 
                { 
                    success = true,
                    packType = "GetVersion",
                    version = version?.ToString() ?? "1.0.0",
                    applicationName = "QuabeFen",
                    platform = "MAUI-Windows",
                    timestamp = DateTime.Now,
                    message = "Version information retrieved successfully"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, packType = "GetVersion", error = ex.Message};
            }
        }
        
        /// <summary>
        /// Content is handed to the bridge as text without decoding it here, and success mirrors
        /// the bridge process's exit code.
        /// </summary>
        private async Task<object> ProcessPrintReportPackage(cQuabeFenContent package)
        {
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                {
                    return new { success = false, error = "No report content provided", packType = "PrintReport" };
                }
                
                // Returns false rather than throwing when the bridge is missing or fails, so this
                // result keeps its printer details and failure message.
                bool printSuccess = await CallAR6ExeForDocument(package.Content, package.PrinterName);
                
                return new 
                { 
                    success = printSuccess,
                    packType = "PrintReport",
                    printerName = package.PrinterName,
                    contentLength = package.Content.Length,
                    timestamp = DateTime.Now,
                    message = printSuccess ? "ActiveReports document printed via EXE bridge" : "Failed to print via EXE bridge"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, packType = "PrintReport", error = ex.Message };
            }
        }

        /// <summary>
        /// Hands the document to AR6Bridge.exe as a file path, so the payload size never touches
        /// the command line. The temp file gets a GUID name so concurrent prints do not collide.
        /// The finally block deletes it on every path after the process has been awaited.
        /// </summary>
        private async Task<bool> CallAR6ExeForDocument(string base64DocumentBytes, string printerName)
        {
            Logger.Info($"CallAR6ExeForDocument started - Printer: '{printerName}', DataLength: {base64DocumentBytes?.Length ?? 0}");
            try
            {
                var exePath = GetAR6BridgePath();
                // GetAR6BridgePath returns empty text rather than null for not found, and the
                // existence check is repeated here before the process is started.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    Logger.Error($"CallAR6ExeForDocument - AR6Bridge.exe not found at: '{exePath}'");
                    return false;
                }

                Logger.Info($"CallAR6ExeForDocument - Using AR6Bridge at: '{exePath}'");

                var tempPath = Path.GetTempPath();
                var tempFile = Path.Combine(tempPath, $"ar_doc_{Guid.NewGuid()}.txt");
                
                try
                {
                    await File.WriteAllTextAsync(tempFile, base64DocumentBytes);
                    Logger.Info($"CallAR6ExeForDocument - Temp file created: '{tempFile}', Size: {new FileInfo(tempFile).Length} bytes");
                    
                    // This string is used only in the log line. The process receives its arguments
                    // through ArgumentList, which quotes each one, so spaces in the temp path or
                    // the printer name stay inside a single argument.
                    string arguments = $"printdocument \"{tempFile}\" \"{printerName}\"";
                    
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    startInfo.ArgumentList.Add("printdocument");
                    startInfo.ArgumentList.Add(tempFile);
                    // A null printer name becomes an empty argument, so the bridge always gets
                    // three arguments: the verb, the file and the printer.
                    startInfo.ArgumentList.Add(printerName ?? "");
                    
                    Logger.Info($"CallAR6ExeForDocument - Starting process with args: {arguments}");

                    // Process.Start returns null when no process was started, and that case is
                    // logged as a failure below.
                    using var process = System.Diagnostics.Process.Start(startInfo);
                    if (process != null)
                    {
                        // Both pipes are read while waiting: a full pipe would block the bridge before it exits
                        var outputTask = process.StandardOutput.ReadToEndAsync();
                        var errorTask = process.StandardError.ReadToEndAsync();
                        if (!process.HasExited)
                        {
                            await process.WaitForExitAsync();
                        }
                        
                        // Exit code 0 is the only success signal; the output and error text are
                        // logged but never change the result.
                        bool success = process.ExitCode == 0;
                        var output = await outputTask;
                        var error = await errorTask;

                        Logger.Info($"CallAR6ExeForDocument - Process completed with exit code: {process.ExitCode}");
                        
                        if (!string.IsNullOrEmpty(output))
                        {
                            Logger.Info($"CallAR6ExeForDocument - Process output: {output}");
                        }
                        
                        if (!string.IsNullOrEmpty(error))
                        {
                            Logger.Warning($"CallAR6ExeForDocument - Process error: {error}");
                        }

                        return success;
                    }
                    Logger.Error("CallAR6ExeForDocument - Failed to start process");
                    return false;
                }
                finally
                {
                    // Runs after the process has exited, because the awaits above complete first.
                    // A failed delete is only logged, and the file then stays in the temp folder.
                    if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                            Logger.Info($"CallAR6ExeForDocument - Temp file deleted: '{tempFile}'");
                        }
                        catch (Exception deleteEx)
                        {
                            Logger.Warning($"CallAR6ExeForDocument - Failed to cleanup temp file: {deleteEx.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CallAR6ExeForDocument failed with exception", ex);
                return false;
            }
        }
        
        /// <summary>
        /// Looks only beside the running executable's main module. If that module's file name is
        /// unavailable, it falls back to the roaming application-data folder. Returns empty text
        /// for not found or for errors, which callers test with IsNullOrEmpty.
        /// </summary>
        private static string GetAR6BridgePath()
        {
            try
            {
                var appDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName) 
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                
                var bridgePath = Path.Combine(appDir, "AR6Bridge.exe");
                Logger.Info($"GetAR6BridgePath - Looking for AR6Bridge.exe at: {bridgePath}");

                if (File.Exists(bridgePath))
                {
                    Logger.Info("GetAR6BridgePath - AR6Bridge.exe found!");
                    return bridgePath;
                }
                
                Logger.Warning($"GetAR6BridgePath - AR6Bridge.exe not found at: {bridgePath}");
                return "";
            }
            catch (Exception ex)
            {
                Logger.Error("GetAR6BridgePath failed", ex);
                return "";
            }
        }

        /// <summary>
        /// Content must be standard base64. FromBase64String throws FormatException on anything
        /// else, which becomes success false with that message.
        /// </summary>
        private async Task<object> ProcessPrintPDFEncodedPackage(cQuabeFenContent package)
        {
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                {
                    return new { success = false, error = "No PDF content provided", packType = "PrintPDFEncoded" };
                }
                
                // pdfLength reports decoded bytes; for example, 8 base64 characters without
                // padding decode to 6 bytes.
                var pdfBytes = Convert.FromBase64String(package.Content);
                bool printSuccess = await PrintPDFOnWindows(pdfBytes, package.PrinterName);
                
                return new 
                { 
                    success = printSuccess,
                    packType = "PrintPDFEncoded",
                    printerName = package.PrinterName,
                    pdfLength = pdfBytes.Length,
                    timestamp = DateTime.Now,
                    message = printSuccess ? "PDF printed successfully from encoded data" : "Failed to print PDF from encoded data"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, packType = "PrintPDFEncoded", error = ex.Message };
            }
        }
        
        /// <summary>
        /// Content is treated only as a local path or file name. GetPDFFilePath downloads nothing,
        /// so a web address reaches the File.Exists check and returns 'File not found'.
        /// </summary>
        private async Task<object> ProcessPrintPDFURLPackage(cQuabeFenContent package)
        {
            try
            {
                if (string.IsNullOrEmpty(package.Content))
                {
                    return new { success = false, error = "No PDF URL provided", packType = "PrintPDFURL" };
                }
                
                // The resolved path is the one reported in the not-found error, so the message
                // shows where the file was finally looked for.
                var filePath = GetPDFFilePath(package.Content);
                
                if (!File.Exists(filePath))
                {
                    return new { success = false, packType = "PrintPDFURL", error = $"File not found: {filePath}" };
                }
                
                var pdfBytes = await File.ReadAllBytesAsync(filePath);
                bool printSuccess = await PrintPDFOnWindows(pdfBytes, package.PrinterName);
                
                return new 
                { 
                    success = printSuccess,
                    packType = "PrintPDFURL",
                    printerName = package.PrinterName,
                    pdfLength = pdfBytes.Length,
                    timestamp = DateTime.Now,
                    message = printSuccess ? "PDF printed silently from file" : "Failed to print PDF from file"
                };
            }
            catch (Exception ex)
            {
                return new { success = false, packType = "PrintPDFURL", error = ex.Message };
            }
        }
        
        /// <summary>
        /// Tries, in order: the text as an existing fully qualified path; then, when it has no
        /// backslash, the same name in the application base directory; then the fixed drive
        /// location for the single special-cased name. When none exists, it returns the input
        /// unchanged, and the caller's File.Exists produces the error. Example: 'label.pdf' found
        /// beside the app returns the combined path, while 'sub\label.pdf' skips the base-directory
        /// lookup because it contains a separator.
        /// </summary>
        private static string GetPDFFilePath(string urlOrPath)
        {
            try
            {
                if (Path.IsPathFullyQualified(urlOrPath))
                {
                    if (File.Exists(urlOrPath))
                    {
                        return urlOrPath;
                    }
                }
                
                if (!urlOrPath.Contains(Path.DirectorySeparatorChar))
                {
                    // BaseDirectory is the folder the app loads its assemblies from, so a bare
                    // file name shipped with the app is found here.
                    var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                    var fileInExeDir = Path.Combine(exeDir, urlOrPath);
                    
                    if (File.Exists(fileInExeDir))
                    {
                        return fileInExeDir;
                    }
                }
                
                // Only this exact name, ignoring case, also checks the fixed path on the D: drive.
                if (urlOrPath.Equals("etiquetas.pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var directPath = @"d:\etiquetas.pdf";
                    if (File.Exists(directPath))
                    {
                        return directPath;
                    }
                }
                
                return urlOrPath;
            }
            catch (Exception)
            {
                return urlOrPath;
            }
        }

        /// <summary>
        /// Folds any exception into false so both PDF handlers get a plain bool; TryWindowsPDFPrint
        /// already does the same inside.
        /// </summary>
        private static async Task<bool> PrintPDFOnWindows(byte[] pdfBytes, string printerName)
        {
            try
            {
                return await TryWindowsPDFPrint(pdfBytes, printerName);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Renders each PDF page to a PNG with Windows.Data.Pdf, then prints the bitmaps through
        /// System.Drawing's PrintDocument, one per printed page and scaled to fit the margins.
        /// Returns false for an empty document, an invalid named printer, or any page that failed
        /// to render. True means Print returned without throwing.
        /// </summary>
        private static async Task<bool> TryWindowsPDFPrint(byte[] pdfBytes, string printerName)
        {
            try
            {
                using var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                await stream.WriteAsync(pdfBytes.AsBuffer());
                // WriteAsync leaves the position at the end; rewinding lets the loader read from
                // the first byte.
                stream.Seek(0);
                
                var pdfDocument = await global::Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream);
                
                if (pdfDocument.PageCount == 0)
                {
                    return false;
                }
                
                var printDocument = new System.Drawing.Printing.PrintDocument();
                
                // An empty name leaves PrintDocument on the system default printer. A given name
                // is checked with IsValid, so a misspelled printer fails early instead of at
                // Print.
                if (!string.IsNullOrEmpty(printerName))
                {
                    printDocument.PrinterSettings.PrinterName = printerName;
                    
                    if (!printDocument.PrinterSettings.IsValid)
                    {
                        return false;
                    }
                }
                
                // Every page is rendered before printing starts, so the whole document is held in
                // memory as bitmaps until EndPrint frees them.
                var pageBitmaps = new List<System.Drawing.Bitmap>();
                
                // Page indices are zero-based. Each page gets its own stream, and the render
                // options set only the PNG encoder, with no destination size.
                for (uint i = 0; i < pdfDocument.PageCount; i++)
                {
                    try
                    {
                        using var page = pdfDocument.GetPage(i);
                        using var pageStream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                        
                        await page.RenderToStreamAsync(pageStream, new global::Windows.Data.Pdf.PdfPageRenderOptions
                        {
                            BitmapEncoderId = global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId
                        });
                        
                        // A page whose render or decode throws is skipped by the empty catch and
                        // then detected by the count check that follows.
                        var bitmap = await ConvertStreamToBitmap(pageStream);
                        pageBitmaps.Add(bitmap);
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // A page that failed to render fails the print rather than going missing from it
                if (pageBitmaps.Count < pdfDocument.PageCount)
                {
                    // These bitmaps are freed here because no print job will run to dispose them
                    // in EndPrint.
                    pageBitmaps.ForEach(b => b.Dispose());
                    return false;
                }
                
                // Captured by the PrintPage handler and advanced once per call, so the Nth
                // PrintPage call draws the Nth bitmap.
                int currentPageIndex = 0;
                printDocument.PrintPage += (sender, e) =>
                {
                    try
                    {
                        if (currentPageIndex < pageBitmaps.Count && e.Graphics != null)
                        {
                            var bitmap = pageBitmaps[currentPageIndex];
                            var printArea = e.MarginBounds;
                            
                            if (bitmap != null && bitmap.Width > 0 && bitmap.Height > 0)
                            {
                                // Example: an 800x1000 bitmap in a 600x900 margin area gives
                                // scaleX 0.75 and scaleY 0.9. The smaller value, 0.75, keeps the
                                // aspect ratio, so the page is drawn at 600x750 with x offset 0
                                // and y offset 75 inside the margins.
                                float scaleX = (float)printArea.Width / bitmap.Width;
                                float scaleY = (float)printArea.Height / bitmap.Height;
                                float scale = Math.Min(scaleX, scaleY);
                                
                                int scaledWidth = (int)(bitmap.Width * scale);
                                int scaledHeight = (int)(bitmap.Height * scale);
                                
                                int x = printArea.X + (printArea.Width - scaledWidth) / 2;
                                int y = printArea.Y + (printArea.Height - scaledHeight) / 2;
                                
                                e.Graphics.DrawImage(bitmap, x, y, scaledWidth, scaledHeight);
                            }
                            
                            currentPageIndex++;
                            // HasMorePages makes PrintDocument raise PrintPage again; false after
                            // the last bitmap ends the job.
                            e.HasMorePages = currentPageIndex < pageBitmaps.Count;
                        }
                        else
                        {
                            // With no Graphics or no bitmap left, the job ends instead of looping;
                            // an exception while drawing ends it the same way.
                            e.HasMorePages = false;
                        }
                    }
                    catch (Exception)
                    {
                        e.HasMorePages = false;
                    }
                };
                
                // Print raises PrintPage and then EndPrint before it returns, so the bitmaps are
                // disposed by the time TryWindowsPDFPrint returns true.
                printDocument.EndPrint += (sender, e) => {
                    try
                    {
                        foreach (var bitmap in pageBitmaps)
                        {
                            bitmap?.Dispose();
                        }
                        pageBitmaps.Clear();
                    }
                    catch (Exception) { }
                };
                
                printDocument.Print();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Copies the whole rendered PNG out of the WinRT stream into a byte array and decodes it
        /// with GDI+. It throws for an empty stream or a zero-sized image, which the per-page catch
        /// in TryWindowsPDFPrint turns into a missing page and so a failed print.
        /// </summary>
        private static async Task<System.Drawing.Bitmap> ConvertStreamToBitmap(global::Windows.Storage.Streams.InMemoryRandomAccessStream stream)
        {
            // RenderToStreamAsync leaves the position at the end; without rewinding, the read
            // would return nothing.
            stream.Seek(0);
            var buffer = new byte[stream.Size];
            // Reads the stream's full size in one call, so the buffer holds the complete encoded
            // image.
            await stream.ReadAsync(buffer.AsBuffer(), (uint)stream.Size, global::Windows.Storage.Streams.InputStreamOptions.None);
            
            if (buffer.Length == 0)
            {
                throw new InvalidOperationException("Stream contains no data");
            }
            
            // Not disposed: GDI+ reads the bitmap from its stream for as long as the bitmap lives
            var ms = new MemoryStream(buffer);
            var bitmap = new System.Drawing.Bitmap(ms);
            
            // Disposing before throwing releases the GDI+ bitmap, because the caller never
            // receives it.
            if (bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                bitmap.Dispose();
                throw new InvalidOperationException("Invalid bitmap dimensions");
            }
            
            return bitmap;
        }
    }
}
