using System.Reflection;

namespace QuabeFen.Services
{
    /// <summary>
    /// Applies the settings panel and keeps the default language in Settings.ini, beside ZendeNor.ini.
    /// </summary>
    public class SettingsHandler
    {
        /// <summary>
        /// Applies everything the settings panel holds through the page's own Apply.
        /// </summary>
        public static Task ApplyAllSettingsAsync(MainPage page)
        {
            typeof(MainPage).GetMethod("OnApplyChangesClicked", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, new object?[] { page, EventArgs.Empty });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes Language under [QuabeFen] in Settings.ini and keeps the file's other lines.
        /// </summary>
        public void SaveLanguageSetting(string languageCode)
        {
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(AppSettings.GetIniFilePath()), "Settings.ini");
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                int section = lines.FindIndex(l => l.Trim().Equals("[QuabeFen]", StringComparison.OrdinalIgnoreCase));
                if (section < 0)
                {
                    lines.Add("[QuabeFen]");
                    section = lines.Count - 1;
                }
                int end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith('['));
                if (end < 0) end = lines.Count;
                int key = lines.FindIndex(section + 1, end - section - 1, l => l.Split('=')[0].Trim().Equals("Language", StringComparison.OrdinalIgnoreCase));
                if (key >= 0) lines[key] = $"Language={languageCode}";
                else lines.Insert(end, $"Language={languageCode}");
                File.WriteAllLines(path, lines);
                Logger.Info($"Settings.ini: [QuabeFen] Language = {languageCode}");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save language to Settings.ini", ex);
            }
        }
    }
}
