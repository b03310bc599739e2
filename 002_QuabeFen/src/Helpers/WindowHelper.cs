/*
 * Restores the main window's saved position and size from AppSettings, clamping the rectangle into
 * the work area of the display nearest the window. The WinUI AppWindow is reached through the
 * first MAUI window's platform view, so this must run after that window has a handler; before
 * that, nothing happens. Fullscreen mode skips the restore. A negative saved position falls back
 * to resizing only.
 */
using Windows.Graphics;
using Microsoft.UI.Windowing;

namespace QuabeFen.Helpers;

/// <summary>
/// Helper class for window management and position restoration
/// </summary>
public static class WindowHelper
{
    /// <summary>
    /// Restores the window position and size from saved settings
    /// </summary>
    public static void RestoreWindowPositionAndSize()
    {
        try
        {
            // Check if manual fullscreen is enabled
            bool isFullscreen = AppSettings.Get("IsFullscreen", false);

            if (isFullscreen)
            {
                Logger.Info("WindowHelper - Fullscreen mode enabled, skipping position restore");
                return;
            }

            // Only the first MAUI window is handled. With no application, window or handler yet,
            // the null chain ends the method with no log.
            var mauiWindow = Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();
            var nativeWindow = mauiWindow?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;

            if (nativeWindow?.AppWindow != null)
            {
                // Get saved values
                int toolbarHeight = AppSettings.Get("ToolbarHeight", 80);

                // Get saved position and size
                int savedX = AppSettings.Get("WindowX", -1);
                int savedY = AppSettings.Get("WindowY", -1);
                // Without saved values, the size defaults to 1200x800 and X/Y default to -1, which
                // the check below reads as no saved position.
                int savedWidth = AppSettings.Get("WindowWidth", 1200);
                int savedHeight = AppSettings.Get("WindowHeight", 800);

                // WindowY is the AppWindow.Position.Y that MoveAndResize takes back: no toolbar offset
                int adjustedY = savedY;

                // ToolbarHeight is only logged here and never changes the rectangle.
                Logger.Info($"WindowHelper - Restoring window: X={savedX}, Y_window={savedY}, Y_adjusted={adjustedY}, W={savedWidth}, H={savedHeight}, toolbarH={toolbarHeight}");

                // Apply saved position and size if valid
                if (savedX >= 0 && savedY >= 0)
                {
                    // Get display area
                    var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                        nativeWindow.AppWindow.Id,
                        Microsoft.UI.Windowing.DisplayAreaFallback.Nearest
                    );

                    if (displayArea != null)
                    {
                        var workArea = displayArea.WorkArea;

                        // These bounds keep the window inside the work area. For example, with a
                        // work area of 0,0 1920x1040, a saved X of 1500 and a width of 1200, maxX
                        // is 720, so x becomes 720.
                        var maxX = workArea.X + workArea.Width - savedWidth;
                        var maxY = workArea.Y + workArea.Height - savedHeight;
                        // If the saved size exceeds the work area, maxX drops below workArea.X and
                        // Math.Max pins x to the left edge, while width is cut below.
                        var x = Math.Max(workArea.X, Math.Min(savedX, maxX));
                        var y = Math.Max(workArea.Y, Math.Min(adjustedY, maxY));
                        var width = Math.Min(savedWidth, workArea.Width);
                        var height = Math.Min(savedHeight, workArea.Height);

                        var newPosition = new RectInt32(x, y, width, height);
                        nativeWindow.AppWindow.MoveAndResize(newPosition);

                        Logger.Info($"WindowHelper - Position restored: X={x}, Y={y}, W={width}, H={height}");
                    }
                    else
                    {
                        // Fallback: use default size
                        nativeWindow.AppWindow.Resize(new SizeInt32(savedWidth, savedHeight));
                        Logger.Info($"WindowHelper - Size restored (no position): W={savedWidth}, H={savedHeight}");
                    }
                }
                else
                {
                    // No valid position, just restore size
                    nativeWindow.AppWindow.Resize(new SizeInt32(savedWidth, savedHeight));
                    Logger.Info($"WindowHelper - Default size applied: W={savedWidth}, H={savedHeight}");
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the window keeps whatever position and size it already had.
            Logger.Error("WindowHelper - Failed to restore window position", ex);
        }
    }
}
