/*
 * Loads and saves AppSettings as indented JSON at AppPaths.SettingsPath. Load never throws and
 * falls back to defaults, and Save replaces the file through AtomicFile.Write.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>settings.json in the data folder; defaults when it is missing or unreadable.</summary>
    public static class SettingsService
    {
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(AppPaths.SettingsPath))
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(AppPaths.SettingsPath, Encoding.UTF8)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            AtomicFile.Write(AppPaths.SettingsPath, temp => File.WriteAllText(temp, json, Encoding.UTF8));
        }
    }

    /// <summary>
    /// Passes straight through to SettingsService, so both classes read and write the same settings
    /// file.
    /// </summary>
    public static class DbService
    {
        public static AppSettings LoadSettings() { return SettingsService.Load(); }

        public static void SaveSettings(AppSettings settings) { SettingsService.Save(settings); }
    }
}
