/*
 * Enumerates the connected displays through the Windows App SDK DisplayArea API and checks the
 * count against the Win32 GetSystemMetrics monitor count, logging each step. GetAllDisplays does
 * the enumeration, and HasMultipleMonitors, GetSecondaryDisplay and RefreshDisplays all call it.
 * GetMonitorCount reads only the Win32 figure. Nothing is kept between calls, so every call
 * enumerates afresh. Each public method catches its own exceptions and returns a fallback instead
 * of throwing: an empty list, false, null or 1.
 */
using System.Runtime.InteropServices;
using Microsoft.Maui.Controls;
using Microsoft.UI.Windowing;
using Windows.Graphics;

namespace QuabeFen.Helpers;

/// <summary>
/// Helper class for multi-monitor operations and detection
/// </summary>
public static class MultiMonitorHelper
{
    /// <summary>
    /// Windows API constant for getting monitor count
    /// </summary>
    private const int SM_CMONITORS = 80;

    /// <summary>
    /// System metrics for getting monitor count
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Gets all connected displays/monitors
    /// </summary>
    public static List<DisplayArea> GetAllDisplays()
    {
        // Any element access that throws is skipped, so the list can be shorter than the reported
        // count. An outer failure gives an empty list, never null.
        try
        {
            var displaysList = new List<DisplayArea>();

            // First, check with Win32 API how many monitors are connected
            int win32MonitorCount = GetSystemMetrics(SM_CMONITORS);
            // The Win32 count feeds only the mismatch warning below and never changes what is
            // returned.
            Logger.Info($"Win32 GetSystemMetrics reports {win32MonitorCount} monitors");

            var displays = DisplayArea.FindAll();
            Logger.Info($"DisplayArea.FindAll() returned collection with Count={displays.Count}");

            // Each index is guarded on its own, so one failing display is logged and later indices
            // are still read. For example, Count=3 with index 1 throwing returns two displays.
            for (int i = 0; i < displays.Count; i++)
            {
                try
                {
                    var display = displays[i];
                    displaysList.Add(display);
                    Logger.Info($"Display [{i}]: ID={display.DisplayId.Value}, " +
                               $"OuterBounds={display.OuterBounds.Width}x{display.OuterBounds.Height} at ({display.OuterBounds.X},{display.OuterBounds.Y}), " +
                               $"WorkArea={display.WorkArea.Width}x{display.WorkArea.Height} at ({display.WorkArea.X},{display.WorkArea.Y}), " +
                               $"IsPrimary={display.IsPrimary}");
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    Logger.Error($"COM exception accessing display at index {i}: {comEx.Message}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error accessing display at index {i}: {ex.Message}");
                }
            }

            Logger.Info($"Successfully enumerated {displaysList.Count} displays out of {displays.Count} reported");

            // Log discrepancy if DisplayArea.FindAll() doesn't match Win32
            if (displaysList.Count != win32MonitorCount)
            {
                // This is only a warning: if Win32 reports 2 but only 1 display was accessed, that
                // single display is still returned.
                Logger.Warning($"Monitor count mismatch: Win32 reports {win32MonitorCount} but accessed {displaysList.Count} displays");
            }

            // If we have 0 displays, that's a critical error
            if (displaysList.Count == 0)
            {
                // An empty list is still returned, which callers read as a single monitor (false)
                // or as no secondary display (null).
                Logger.Error("No displays successfully accessed via DisplayArea.FindAll()");
            }

            return displaysList;
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to enumerate displays", ex);
            return new List<DisplayArea>();
        }
    }

    /// <summary>
    /// Checks if the system has multiple monitors connected
    /// </summary>
    public static bool HasMultipleMonitors()
    {
        // The check has two stages. A Win32 count above 1 returns true at once without
        // enumerating. Otherwise the DisplayArea count decides, so either source reporting more
        // than one display gives true.
        try
        {
            // Use Win32 API for more reliable detection
            int win32Count = GetSystemMetrics(SM_CMONITORS);
            Logger.Info($"HasMultipleMonitors check: Win32 reports {win32Count} monitors");

            // If Win32 reports multiple monitors, trust it
            if (win32Count > 1)
            {
                Logger.Info($"HasMultipleMonitors result: TRUE (Win32 count: {win32Count})");
                return true;
            }

            // Otherwise check DisplayArea counts
            var displaysList = GetAllDisplays();
            // Reached only when Win32 reports 0 or 1. For example, Win32 reporting 1 while two
            // DisplayAreas are accessed still gives true.
            bool hasMultiple = displaysList.Count > 1;
            Logger.Info($"HasMultipleMonitors result: {hasMultiple} (DisplayArea count: {displaysList.Count})");
            return hasMultiple;
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to check for multiple monitors", ex);
            return false;
        }
    }

    /// <summary>
    /// Gets the secondary display (non-primary)
    /// </summary>
    public static DisplayArea? GetSecondaryDisplay()
    {
        try
        {
            var displaysList = GetAllDisplays();

            // At least two accessed displays are needed; with fewer, null is returned even if
            // Win32 reports more.
            if (displaysList.Count > 1)
            {
                // Find display that is not primary
                var secondary = displaysList.FirstOrDefault(d => !d.IsPrimary);
                if (secondary != null)
                {
                    Logger.Info($"Returning non-primary display as secondary: ID={secondary.DisplayId.Value}");
                    return secondary;
                }

                // If no non-primary found, just return the second display
                Logger.Info("No non-primary display found, returning display at index 1");
                // Reached when every accessed display reports IsPrimary; the second entry in
                // enumeration order is taken.
                return displaysList[1];
            }

            Logger.Warning($"No secondary display available (total displays: {displaysList.Count})");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to get secondary display", ex);
            return null;
        }
    }

    /// <summary>
    /// Gets the count of connected monitors
    /// </summary>
    public static int GetMonitorCount()
    {
        // This is the raw Win32 count with no DisplayArea cross-check, so it can differ from
        // GetAllDisplays().Count. The value 1 comes only from the catch.
        try
        {
            // Trust Win32 API for monitor count
            return GetSystemMetrics(SM_CMONITORS);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to get monitor count", ex);
            return 1; // Default to 1 monitor
        }
    }

    /// <summary>
    /// Forces a refresh of display information (useful after monitor connection changes)
    /// </summary>
    public static void RefreshDisplays()
    {
        // GetAllDisplays is re-run only for its logging. The list is discarded and nothing is
        // stored, so callers that need the displays must call GetAllDisplays themselves.
        try
        {
            Logger.Info("Refreshing display detection...");

            // Re-enumerate displays to update cached information
            var displaysList = GetAllDisplays();

            Logger.Info($"Refresh complete: {displaysList.Count} displays detected");
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to refresh displays", ex);
        }
    }
}
