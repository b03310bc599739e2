/*
 * Stores the app's settings as key=value lines in an INI file next to the executable, or in the
 * roaming AppData folder when the module path is unavailable. Every public Get and Set first calls
 * CheckAndMigrateFromPreferences. Once per process, that call copies selected MAUI Preferences
 * into a new file when none exists and then fills in any missing defaults. After that, each read
 * loads the whole file through LoadAllSettings, and each write loads it, changes one key and
 * rewrites the whole file through SaveAllSettings. The typed overloads store bools as lowercase
 * text and ints as decimal text, and parse them back to the given default on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QuabeFen;

namespace QuabeFen
{
    public static class AppSettings
    {
        // .ini file in the same folder as executable
        private static readonly string IniFilePath = Path.Combine(
            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZendeNor.ini"
        );

        // Migration flag
        private static bool _migrationChecked = false;

        /// <summary>
        /// Saves a setting to the .ini file
        /// </summary>
        public static void Set(string key, string value)
        {
            // Errors from loading or saving are logged and swallowed here, so callers of Set never
            // see an exception and can't tell whether the value reached the file.
            try
            {
                // Check if we need to migrate from Preferences first
                CheckAndMigrateFromPreferences();
                
                // The whole file is reread on every Set so keys written in the meantime are kept.
                // An existing key is overwritten, and a new one is added.
                var settings = LoadAllSettings();
                settings[key] = value;
                SaveAllSettings(settings);
                Logger.Info($"Setting saved: {key} = {value}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to save setting {key}", ex);
            }
        }

        /// <summary>
        /// Saves a boolean setting to the .ini file
        /// </summary>
        public static void Set(string key, bool value)
        {
            // Written as "true" or "false", the same form GetDefaultSettings and the migration
            // use.
            Set(key, value.ToString().ToLower());
        }

        /// <summary>
        /// Saves an integer setting to the .ini file
        /// </summary>
        public static void Set(string key, int value)
        {
            Set(key, value.ToString());
        }

        /// <summary>
        /// Gets a setting from the .ini file
        /// </summary>
        public static string Get(string key, string defaultValue = "")
        {
            try
            {
                // Check if we need to migrate from Preferences first
                CheckAndMigrateFromPreferences();
                
                var settings = LoadAllSettings();
                // A key present with an empty value returns the empty string, not the default.
                // Only a missing key yields defaultValue.
                return settings.ContainsKey(key) ? settings[key] : defaultValue;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to read setting {key}", ex);
                // Also reached when LoadAllSettings rethrows a read error, so an unreadable file
                // behaves like one with no keys.
                return defaultValue;
            }
        }

        /// <summary>
        /// Gets a boolean setting from the .ini file
        /// </summary>
        public static bool Get(string key, bool defaultValue)
        {
            var value = Get(key, defaultValue.ToString().ToLower());
            // bool.TryParse ignores case and surrounding spaces, so "True" works. Anything else,
            // such as "yes" or "1", returns defaultValue.
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Gets an integer setting from the .ini file
        /// </summary>
        public static int Get(string key, int defaultValue)
        {
            var value = Get(key, defaultValue.ToString());
            // "25" parses to 25. An empty value, text, or a number beyond int range returns
            // defaultValue.
            return int.TryParse(value, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// Clears all settings from the .ini file
        /// </summary>
        public static void Clear()
        {
            try
            {
                // Deleting the file doesn't reset _migrationChecked, so no migration or defaults
                // are written again in this process. The next Set creates a file holding only that
                // key.
                if (File.Exists(IniFilePath))
                {
                    File.Delete(IniFilePath);
                    Logger.Info("INI file cleared");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to clear INI file", ex);
            }
        }

        /// <summary>
        /// Creates the .ini file with default settings if it doesn't exist
        /// </summary>
        public static void CreateDefaultIniFile()
        {
            // Check if we need to migrate from Preferences
            CheckAndMigrateFromPreferences();
        }

        /// <summary>
        /// Gets the .ini file path
        /// </summary>
        public static string GetIniFilePath()
        {
            return IniFilePath;
        }

        /// <summary>
        /// Checks if the .ini file has been migrated from Preferences
        /// </summary>
        public static bool HasMigrated()
        {
            // True as soon as any INI file exists, whether it came from migration, from defaults
            // or from a Set.
            return File.Exists(IniFilePath);
        }

        #region Private Methods

        /// <summary>
        /// Checks if we need to migrate from Preferences and does it if needed
        /// </summary>
        private static void CheckAndMigrateFromPreferences()
        {
            // The flag is set before the work so a failure below isn't retried on every Get or
            // Set.
            if (_migrationChecked) return;
            _migrationChecked = true;

            // Migration only happens while no INI file exists, so once a file is written
            // Preferences are never consulted again.
            if (!File.Exists(IniFilePath))
            {
                try
                {
                    // Try to migrate settings manually without causing crashes
                    var migratedSettings = new Dictionary<string, string>();
                    
                    // Each key has its own try, so one unreadable preference doesn't stop the
                    // others.
                    try
                    {
                        var lastUrl = Microsoft.Maui.Storage.Preferences.Get("LastUrl", "");
                        if (!string.IsNullOrEmpty(lastUrl))
                            migratedSettings["LastUrl"] = lastUrl;
                    }
                    catch { /* Ignore individual migration failures */ }
                    
                    try
                    {
                        var appLanguage = Microsoft.Maui.Storage.Preferences.Get("AppLanguage", "");
                        if (!string.IsNullOrEmpty(appLanguage))
                            migratedSettings["AppLanguage"] = appLanguage;
                    }
                    catch { /* Ignore individual migration failures */ }
                    
                    try
                    {
                        var isFullscreen = Microsoft.Maui.Storage.Preferences.Get("IsFullscreen", false);
                        migratedSettings["IsFullscreen"] = isFullscreen.ToString().ToLower();
                    }
                    catch { /* Ignore individual migration failures */ }
                    
                    try
                    {
                        var enableFullLogging = Microsoft.Maui.Storage.Preferences.Get("EnableFullLogging", false);
                        migratedSettings["EnableFullLogging"] = enableFullLogging.ToString().ToLower();
                    }
                    catch { /* Ignore individual migration failures */ }
                    
                    try
                    {
                        // The fallback here is true, while GetDefaultSettings holds "false", so a
                        // missing preference is migrated as true.
                        var hasBeenRun = Microsoft.Maui.Storage.Preferences.Get("HasBeenRun", true);
                        migratedSettings["HasBeenRun"] = hasBeenRun.ToString().ToLower();
                    }
                    catch { /* Ignore individual migration failures */ }
                    
                    // The three boolean keys are added whenever their reads succeed, so this
                    // branch is the usual one. The else path runs only if every read threw.
                    if (migratedSettings.Count > 0)
                    {
                        // Get default settings and merge with migrated ones
                        var defaultSettings = GetDefaultSettings();
                        foreach (var kvp in migratedSettings)
                        {
                            // Migrated values override defaults key by key, so for example
                            // AppLanguage from Preferences replaces "pt".
                            defaultSettings[kvp.Key] = kvp.Value;
                        }
                        
                        SaveAllSettings(defaultSettings);
                        Logger.Info($"Migrated {migratedSettings.Count} settings from Preferences to INI file");
                        foreach (var kvp in migratedSettings)
                        {
                            Logger.Info($"Migrated: {kvp.Key} = {kvp.Value}");
                        }
                    }
                    else
                    {
                        // Create default settings if no migration needed
                        CreateDefaultSettings();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to migrate from Preferences", ex);
                    // A failed migration still leaves a full default file.
                    CreateDefaultSettings();
                }
            }

            // Initialize with safe defaults to prevent crashes
            // (after the migration above, which runs only while no INI file exists)
            EnsureDefaultsExist();
        }

        /// <summary>
        /// Ensures all required default settings exist in the INI file
        /// </summary>
        private static void EnsureDefaultsExist()
        {
            try
            {
                // With no file there is nothing to merge, so the full default set is written
                // instead.
                if (!File.Exists(IniFilePath))
                {
                    CreateDefaultSettings();
                    return;
                }

                var settings = LoadAllSettings();
                var defaults = GetDefaultSettings();
                bool needsSave = false;

                // Check for missing settings and add them
                foreach (var defaultSetting in defaults)
                {
                    // Only missing keys are added. Existing values, even empty or unparsable ones,
                    // are left untouched, so user edits survive.
                    if (!settings.ContainsKey(defaultSetting.Key))
                    {
                        settings[defaultSetting.Key] = defaultSetting.Value;
                        needsSave = true;
                        Logger.Info($"Added missing default setting: {defaultSetting.Key} = {defaultSetting.Value}");
                    }
                }

                // The file is rewritten only when something was added, so a complete file is left
                // alone on startup.
                if (needsSave)
                {
                    SaveAllSettings(settings);
                    Logger.Info("INI file updated with missing default settings");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to ensure defaults exist", ex);
            }
        }

        /// <summary>
        /// Gets the default settings dictionary
        /// </summary>
        private static Dictionary<string, string> GetDefaultSettings()
        {
            // These keys are written on first run and added to older files by EnsureDefaultsExist.
            // All values are stored as text and parsed by the typed Get overloads, so
            // CustomerScreenNumber "1" is read as index 1.
            return new Dictionary<string, string>
            {
                ["LastUrl"] = "",
                ["AppLanguage"] = "pt",
                ["IsFullscreen"] = "true",
                ["EnableFullLogging"] = "false",
                ["HasBeenRun"] = "false",
                ["ShowCustomerScreen"] = "false",
                ["CustomerScreenNumber"] = "1",
                ["CustomerScreenTemplate"] = "0",
                ["CustomerScreenLinesPerColumn"] = "25",
                ["CustomerScreenEffect"] = "0",
                ["MediaFolderVideo"] = Path.Combine(
                    Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "video"
                ),
                ["MediaFolderImages"] = Path.Combine(
                    Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "images"
                )
            };
        }

        /// <summary>
        /// Creates default settings
        /// </summary>
        private static void CreateDefaultSettings()
        {
            var defaultSettings = GetDefaultSettings();
            SaveAllSettings(defaultSettings);
            Logger.Info("Default INI file created");
        }

        /// <summary>
        /// Loads all settings from the .ini file
        /// </summary>
        private static Dictionary<string, string> LoadAllSettings()
        {
            var settings = new Dictionary<string, string>();
            
            // A missing file yields an empty map, so every Get returns its default.
            if (!File.Exists(IniFilePath))
            {
                return settings;
            }

            try
            {
                var lines = File.ReadAllLines(IniFilePath);
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    // Blank lines and lines starting with # are skipped. SaveAllSettings never
                    // writes them back, so they are gone after the next save.
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;

                    var equalIndex = trimmedLine.IndexOf('=');
                    // Splits at the first '=', so "A=b=c" gives key "A" and value "b=c". A line
                    // with no '=', or one starting with '=', is ignored, and a repeated key keeps
                    // its last value.
                    if (equalIndex > 0)
                    {
                        var key = trimmedLine.Substring(0, equalIndex).Trim();
                        var value = trimmedLine.Substring(equalIndex + 1).Trim();
                        settings[key] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown: an empty map would be saved over the user's settings
                Logger.Error("Failed to load INI settings", ex);
                throw;
            }

            return settings;
        }

        /// <summary>
        /// Saves all settings to the .ini file
        /// </summary>
        private static void SaveAllSettings(Dictionary<string, string> settings)
        {
            try
            {
                var lines = new List<string>();
                
                foreach (var setting in settings)
                {
                    // Each entry becomes one key=value line, and the file is replaced whole, so
                    // anything not in the map is dropped.
                    lines.Add($"{setting.Key}={setting.Value}");
                }

                // WriteAllLines creates the file if missing and otherwise overwrites it.
                File.WriteAllLines(IniFilePath, lines);
            }
            catch (Exception ex)
            {
                // Rethrown so that callers don't report the setting as saved
                Logger.Error("Failed to save INI settings", ex);
                throw;
            }
        }

        #endregion
    }
} 
