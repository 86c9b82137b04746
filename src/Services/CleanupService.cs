/*
 * Removes leftover files after startup without blocking it. It keeps the two newest download
 * packages, deletes install-temp and app-update entries older than three days, and deletes .old
 * and .backup- leftovers older than seven days. RunOnStartup does nothing unless 20 hours have
 * passed since the UTC time stamped in last-cleanup.txt; RunNow skips that check, and both stamp
 * afterwards. Every file-system call goes through helpers that swallow errors, so a locked or
 * unreadable entry simply stays. Ages are measured from last write time in UTC.
 */
using System;
using System.IO;
using System.Linq;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 启动清理：下载安装包只留最新两个，临时解压目录≥3天，残留 .old/.backup-* ≥7天。
    /// 节流（≥20h 一次）+ 完整异常吞掉，绝不影响启动。
    /// </summary>
    public static class CleanupService
    {
        private static readonly TimeSpan TempMaxAge = TimeSpan.FromDays(3);
        private static readonly TimeSpan BackupMaxAge = TimeSpan.FromDays(7);
        private static readonly TimeSpan MinInterval = TimeSpan.FromHours(20);
        private const int KeepDownloadPackages = 2;

        /// <summary>启动时调用（受节流保护）。</summary>
        public static void RunOnStartup()
        {
            try
            {
                if (!ShouldRun()) return;
                CleanDownloads();
                CleanTemp("install-temp");
                CleanTemp("app-update");
                CleanStaleBackups();
                // The stamp is written only if no exception escapes the steps above.
                MarkRan();
            }
            catch { }
        }

        /// <summary>手动清理（无节流，忽略异常）。</summary>
        public static void RunNow()
        {
            try
            {
                CleanDownloads();
                CleanTemp("install-temp");
                CleanTemp("app-update");
                CleanStaleBackups();
                MarkRan();
            }
            catch { }
        }

        private static string StampPath
        {
            get { return Net35.Combine(AppPaths.DataDir, "last-cleanup.txt"); }
        }

        private static bool ShouldRun()
        {
            try
            {
                // A missing or unparsable stamp means run now, but a read error means skip this
                // start.
                if (!File.Exists(StampPath)) return true;
                DateTime last;
                if (!DateTime.TryParse(File.ReadAllText(StampPath).Trim(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out last)) return true;
                // Example: a stamp at 08:00 UTC is skipped at 03:00 the next day (19 h) and runs
                // at 04:00 (20 h). A stamp in the future gives a negative span and also skips.
                return DateTime.UtcNow - last.ToUniversalTime() >= MinInterval;
            }
            catch { return false; }
        }

        private static void MarkRan()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(StampPath, DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        private static void CleanDownloads()
        {
            string dl = Net35.Combine(AppPaths.DataDir, "downloads");
            if (!Directory.Exists(dl)) return;
            // Only top-level files are considered, sorted newest first; subfolders are not
            // touched.
            var files = Directory.GetFiles(dl)
                .Select(p => (Path: p, Time: SafeLastWrite(p)))
                .OrderByDescending(x => x.Time)
                .ToList();
            // Example: with five files, indexes 2 to 4 (the three oldest) are deleted.
            for (int idx = KeepDownloadPackages; idx < files.Count; idx++)
                TryDeleteFile(files[idx].Path);
        }

        private static void CleanTemp(string name)
        {
            string tmp = Net35.Combine(AppPaths.DataDir, name);
            if (!Directory.Exists(tmp)) return;
            var now = DateTime.UtcNow;
            foreach (string child in SafeGetDirectories(tmp))
            {
                // Example: a folder last written 4 days ago is removed recursively, while one
                // written 2 days ago stays.
                if (now - SafeLastWrite(child) >= TempMaxAge) TryDeleteDirectory(child);
            }
            foreach (string child in SafeGetFiles(tmp, "*"))
            {
                if (now - SafeLastWrite(child) >= TempMaxAge) TryDeleteFile(child);
            }
        }

        private static void CleanStaleBackups()
        {
            string root = AppPaths.Root;
            if (Net35.IsWhite(root) || !Directory.Exists(root)) return;
            var now = DateTime.UtcNow;
            // 根目录残留备份
            foreach (string f in SafeGetFiles(root, "*.old"))
            {
                // Only *.old files directly in the root are checked; subfolders of the root are
                // not searched.
                if (now - SafeLastWrite(f) >= BackupMaxAge) TryDeleteFile(f);
            }
            string tools = Net35.Combine(root, "tools");
            if (!Directory.Exists(tools)) return;
            foreach (string dir in SafeGetDirectories(tools))
            {
                // Inside tools, a folder whose name contains .backup- is removed as a whole once
                // old enough. Other folders are scanned one level deep for files with that marker.
                if (IsBackupName(dir))
                {
                    if (now - SafeLastWrite(dir) >= BackupMaxAge) TryDeleteDirectory(dir);
                }
                else
                {
                    foreach (string f in SafeGetFiles(dir, "*"))
                    {
                        if (IsBackupName(f) && now - SafeLastWrite(f) >= BackupMaxAge) TryDeleteFile(f);
                    }
                }
            }
            // Also checks loose files that sit directly in tools.
            foreach (string f in SafeGetFiles(tools, "*"))
            {
                if (IsBackupName(f) && now - SafeLastWrite(f) >= BackupMaxAge) TryDeleteFile(f);
            }
        }

        private static bool IsBackupName(string path)
        {
            string name = Path.GetFileName(path);
            return !Net35.IsWhite(name) && name.IndexOf(".backup-", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static DateTime SafeLastWrite(string path)
        {
            try
            {
                // A path that is not a file is read as a directory. On error the current time is
                // returned, giving age zero, so the entry is kept.
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : Directory.GetLastWriteTimeUtc(path);
            }
            catch { return DateTime.UtcNow; }
        }

        private static string[] SafeGetFiles(string dir, string pattern)
        {
            try { return Directory.GetFiles(dir, pattern); }
            catch { return new string[0]; }
        }

        private static string[] SafeGetDirectories(string dir)
        {
            try { return Directory.GetDirectories(dir); }
            catch { return new string[0]; }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void TryDeleteDirectory(string path)
        {
            // Deletes the directory and everything inside it.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }
    }
}
