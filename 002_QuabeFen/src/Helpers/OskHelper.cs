/*
 * Shows, hides and closes the system on-screen keyboard (osk.exe), and guesses from the Win32
 * keyboard type whether a hardware keyboard is attached. ShowOSK and HideOSK find a running
 * keyboard by its window class and toggle it with ShowWindow. osk.exe is launched only when no
 * such window exists. The static _oskProcess holds the process that ShowOSK started. CloseOSK
 * kills that process if it is alive, and otherwise kills every process named osk.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace QuabeFen.Helpers;

/// <summary>
/// Helper class for on-screen keyboard management
/// </summary>
public static class OskHelper
{
    /// <summary>
    /// Windows API constants for ShowWindow
    /// </summary>
    private const int SW_SHOW = 5;
    private const int SW_HIDE = 0;

    /// <summary>
    /// Process reference for OSK instance
    /// </summary>
    private static Process? _oskProcess;

    /// <summary>
    /// Win32 API imports for window management
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetKeyboardType(int nTypeFlag);

    /// <summary>
    /// FindWindow returns IntPtr.Zero when no window of the class exists; ShowOSK and HideOSK treat
    /// that as the keyboard not running.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Checks if a hardware keyboard is connected
    /// </summary>
    /// <returns>True if hardware keyboard detected, false otherwise</returns>
    public static bool HasHardwareKeyboard()
    {
        try
        {
            // GetKeyboardType(0) returns keyboard type:
            // 1 = IBM PC/XT or compatible (83-key) keyboard
            // 2 = Olivetti "ICO" (102-key) keyboard
            // 3 = IBM PC/AT (84-key) or similar keyboard
            // 4 = IBM enhanced (101/102-key) or compatible keyboard

            int keyboardType = GetKeyboardType(0);
            Logger.Info($"OskHelper - Keyboard type detected: {keyboardType}");

            // A type of 4 or higher is treated as a hardware keyboard
            bool hasKeyboard = keyboardType >= 4;
            Logger.Info($"OskHelper - Hardware keyboard present: {hasKeyboard}");
            // For example, type 3 returns false, the only way this method reports no keyboard,
            // while type 4 returns true.
            return hasKeyboard;
        }
        catch (Exception ex)
        {
            Logger.Error("OskHelper - Failed to detect keyboard", ex);
            // On error, assume keyboard exists to avoid showing OSK unnecessarily
            return true;
        }
    }

    /// <summary>
    /// Shows the Windows on-screen keyboard
    /// </summary>
    public static void ShowOSK()
    {
        // An existing keyboard window is reused, so repeated calls never start a second process.
        try
        {
            // Check if OSK is already running
            IntPtr oskWindow = FindWindow("OSKMainClass", null);

            if (oskWindow != IntPtr.Zero)
            {
                // OSK already exists, just show it
                ShowWindow(oskWindow, SW_SHOW);
                Logger.Info("OskHelper - OSK window shown (already running)");
            }
            else
            {
                // OSK not running, launch it
                string oskPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "osk.exe");

                // If osk.exe is missing, nothing starts and _oskProcess keeps its previous value.
                if (File.Exists(oskPath))
                {
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = oskPath,
                        UseShellExecute = true,
                        CreateNoWindow = true
                    };

                    // The earlier handle is released before the field is overwritten, so at most
                    // one Process object is held.
                    _oskProcess?.Dispose(); // one closed by hand earlier
                    // Process.Start can return null when no new process is started. The field is
                    // then null, and CloseOSK falls back to killing by name.
                    _oskProcess = Process.Start(processInfo);
                    Logger.Info("OskHelper - OSK launched successfully");
                }
                else
                {
                    Logger.Warning($"OskHelper - OSK not found at: {oskPath}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("OskHelper - Failed to show OSK", ex);
        }
    }

    /// <summary>
    /// Hides the Windows on-screen keyboard
    /// </summary>
    public static void HideOSK()
    {
        try
        {
            // Find OSK window
            IntPtr oskWindow = FindWindow("OSKMainClass", null);

            // No window found means nothing happens. When a window is hidden, the process keeps
            // running and a later ShowOSK shows that same window.
            if (oskWindow != IntPtr.Zero)
            {
                ShowWindow(oskWindow, SW_HIDE);
                Logger.Info("OskHelper - OSK hidden");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("OskHelper - Failed to hide OSK", ex);
        }
    }

    /// <summary>
    /// Closes the Windows on-screen keyboard completely
    /// </summary>
    public static void CloseOSK()
    {
        try
        {
            // The tracked process is preferred: if it is still alive it is killed, disposed and
            // the field is cleared.
            if (_oskProcess != null && !_oskProcess.HasExited)
            {
                _oskProcess.Kill();
                _oskProcess.Dispose();
                _oskProcess = null;
                Logger.Info("OskHelper - OSK process terminated");
            }
            else
            {
                // An exited process is released too
                _oskProcess?.Dispose();
                _oskProcess = null;

                // Try to find and kill any running OSK process
                var oskProcesses = Process.GetProcessesByName("osk");
                // Covers keyboards not started here, or whose handle was lost or has exited. Every
                // process named osk is killed and disposed.
                foreach (var proc in oskProcesses)
                {
                    // Errors on a single process, such as one that exited meanwhile, are swallowed
                    // so the remaining processes are still tried.
                    try
                    {
                        proc.Kill();
                        proc.Dispose();
                    }
                    catch { }
                }

                // The count logged is the number of processes found, not the number killed,
                // because failures above are silent.
                if (oskProcesses.Length > 0)
                {
                    Logger.Info($"OskHelper - Closed {oskProcesses.Length} OSK process(es)");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("OskHelper - Failed to close OSK", ex);
        }
    }
}
