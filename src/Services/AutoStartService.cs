/*
 * Turns start-with-Windows on or off through a value under the current user's Run registry key and
 * records the choice in saved settings. SetEnabled writes or deletes that value, removes an older
 * Startup-folder shortcut, then saves settings; IsEnabled only reads the registry. Registry errors
 * are swallowed, so a failed write still updates the stored setting.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ShortcutToolkit.Services
{
    public static class AutoStartService
    {
        private const string RegName = "CalvotoShortcutToolkit";
        private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsEnabled()
        {
            return HasRegistry();
        }

        public static void SetEnabled(bool enabled)
        {
            string exe = Path.GetFullPath(Application.ExecutablePath);
            SetRegistry(enabled, exe);
            CleanLegacyStartupShortcut();

            var settings = DbService.LoadSettings();
            settings.AutoStart = enabled;
            DbService.SaveSettings(settings);
        }

        public static void CleanLegacyStartupShortcut()
        {
            try
            {
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string lnk = Net35.Combine(startup, "快捷工具包.lnk");
                if (File.Exists(lnk)) File.Delete(lnk);
            }
            catch { }
        }

        private static void SetRegistry(bool enabled, string exe)
        {
            try
            {
                // Opens the key for writing, and creates it if it does not exist.
                using (var key = Registry.CurrentUser.OpenSubKey(RegKey, true)
                    ?? Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    if (key == null) return;
                    if (enabled)
                        key.SetValue(RegName, "\"" + exe + "\"", RegistryValueKind.String);
                    else
                        key.DeleteValue(RegName, false);
                }
            }
            catch { }
        }

        private static bool HasRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    string exe = key?.GetValue(RegName) as string;
                    if (Net35.IsWhite(exe)) return false;
                    string target = Path.GetFullPath(Application.ExecutablePath).Trim('"');
                    // Counts as enabled if the stored command contains this executable's path, or
                    // if it names any existing file. A value pointing at another existing copy
                    // therefore also reads as enabled.
                    return exe.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0
                        || File.Exists(exe.Trim('"'));
                }
            }
            catch { return false; }
        }
    }
}
