using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Windows.System.Profile;

namespace QuabeFen
{
    /// <summary>
    /// Checks the system before the first page is loaded. Errors mean the app can't start; warnings
    /// are shown and the start goes on. A passed validation is remembered in the INI file, so later
    /// starts skip the checks until the cache is cleared (Force revalidation).
    /// </summary>
    public static class StartupValidator
    {
        public class ValidationResult
        {
            public bool IsValid => Errors.Count == 0;
            public List<string> Errors { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
        }

        private const string ValidationCacheKey = "SystemValidated";

        // Windows 10 version 1809, the texts' minimum
        private const int MinWindowsBuild = 17763;
        // First stable WebView2 Runtime, which has the web message and document-created script APIs the app uses
        private static readonly Version MinWebView2Version = new Version(86, 0, 616, 0);
        private const int MinDotNetMajor = 8;
        private const long MinMemoryMB = 2048;
        private const long MinDiskSpaceMB = 500;

        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, IntPtr featureLevels, uint featureLevelCount, uint sdkVersion, IntPtr device, out int featureLevel, IntPtr immediateContext);

        public static bool HasPassedValidation()
        {
            return AppSettings.Get(ValidationCacheKey, false);
        }

        public static void SaveValidationSuccess()
        {
            AppSettings.Set(ValidationCacheKey, true);
            Logger.Info("StartupValidator - Validation success saved");
        }

        public static void ClearValidationCache()
        {
            AppSettings.Set(ValidationCacheKey, false);
            Logger.Info("StartupValidator - Validation cache cleared");
        }

        /// <summary>
        /// Runs every check in order. Each one shows its Checking* line through progress, then marks
        /// that line ✓, ⚠️ (warning) or ✗ (error) with an UPDATE_LAST: line.
        /// </summary>
        public static async Task<ValidationResult> ValidateSystemRequirements(string language, Func<string, Task> progress)
        {
            var result = new ValidationResult();
            string exePath = Process.GetCurrentProcess().MainModule?.FileName;
            string appDir = Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory;
            string Text(string key, object arg = null) => string.Format(LocalizationHelper.GetText(key, language), arg);

            // A folder is writable when a file can be created and deleted in it
            void WriteProbe(string folder)
            {
                string probe = Path.Combine(folder, $"write-test-{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }

            async Task Step(string key, Func<Task> check)
            {
                string line = LocalizationHelper.GetText(key, language);
                await progress(line);
                int errors = result.Errors.Count, warnings = result.Warnings.Count;
                try
                {
                    await check();
                }
                catch (Exception ex)
                {
                    // A check that can't run adds nothing
                    Logger.Error($"StartupValidator - {key} could not run", ex);
                }
                await progress($"UPDATE_LAST:{line} {(result.Errors.Count > errors ? "✗" : result.Warnings.Count > warnings ? "⚠️" : "✓")}");
            }

            await Step("CheckingWebView2", async () =>
            {
                string version = null;
                try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (Exception ex) { Logger.Warning($"StartupValidator - No WebView2 Runtime: {ex.Message}"); }

                if (string.IsNullOrEmpty(version))
                {
                    result.Errors.Add(Text("WebView2NotInstalled"));
                    return;
                }
                // Channel builds add a name after the number ("120.0.2210.7 beta")
                if (Version.TryParse(version.Split(' ')[0], out var parsed) && parsed < MinWebView2Version)
                    result.Warnings.Add(Text("WebView2Outdated", version));

                // The same environment the WebView's handler creates
                try
                {
                    var environment = await CoreWebView2Environment.CreateAsync();
                    if (string.IsNullOrEmpty(environment?.BrowserVersionString))
                        result.Errors.Add(Text("WebView2TestFailed"));
                }
                catch (Exception ex)
                {
                    result.Errors.Add(Text("WebView2NotFunctional", ex.Message));
                }
            });

            await Step("CheckingWindowsVersion", () => Task.Run(() =>
            {
                // major, minor, build and revision in the 16-bit parts of one number
                ulong v = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
                ulong major = v >> 48, minor = (v >> 32) & 0xFFFF, build = (v >> 16) & 0xFFFF;
                if (major < 10)
                    result.Errors.Add(Text("WindowsVersionTooOld", $"{major}.{minor}"));
                else if (build < MinWindowsBuild)
                    result.Errors.Add(Text("WindowsBuildTooOld", build));
            }));

            await Step("CheckingMemory", () => Task.Run(() =>
            {
                long memoryMB = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
                if (memoryMB < MinMemoryMB)
                    result.Warnings.Add(Text("LowMemory", memoryMB));
            }));

            await Step("CheckingDiskSpace", () => Task.Run(() =>
            {
                long freeMB = new DriveInfo(appDir).AvailableFreeSpace / (1024 * 1024);
                if (freeMB < MinDiskSpaceMB)
                    result.Warnings.Add(Text("LowDiskSpace", freeMB));
            }));

            await Step("CheckingPermissions", () => Task.Run(() =>
            {
                // Settings and logs are written beside the executable
                try
                {
                    WriteProbe(appDir);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add(Text("NoWritePermissions", ex.Message));
                }
            }));

            await Step("CheckingAR6Bridge", () => Task.Run(() =>
            {
                if (!File.Exists(Path.Combine(appDir, "AR6Bridge.exe")))
                    result.Warnings.Add(Text("AR6BridgeNotFound"));
            }));

            await Step("CheckingDotNetRuntime", () => Task.Run(() =>
            {
                if (Environment.Version.Major < MinDotNetMajor)
                    result.Warnings.Add(Text("DotNetVersionOld", Environment.Version));
            }));

            await Step("CheckingGraphics", () => Task.Run(() =>
            {
                // D3D_DRIVER_TYPE_HARDWARE (1), D3D11_SDK_VERSION (7); without a device pointer it only
                // answers whether a hardware device can be created
                if (D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0, IntPtr.Zero, 0, 7, IntPtr.Zero, out _, IntPtr.Zero) < 0)
                    result.Warnings.Add(Text("NoHardwareAcceleration"));
            }));

            await Step("CheckingWebViewData", () => Task.Run(() =>
            {
                // The handler's environment names no data folder, so WebView2 uses <exe name>.WebView2
                // beside the executable (or WEBVIEW2_USER_DATA_FOLDER when set)
                string dataFolder = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")
                    ?? Path.Combine(appDir, Path.GetFileName(exePath) + ".WebView2");
                try
                {
                    Directory.CreateDirectory(dataFolder);
                    WriteProbe(dataFolder);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add(Text("WebViewUserDataFolderError", ex.Message));
                }
            }));

            Logger.Info($"StartupValidator - {result.Errors.Count} errors, {result.Warnings.Count} warnings");
            return result;
        }
    }
}
