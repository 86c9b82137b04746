/*
 * Checks three app-wide services inside a fresh temporary data directory: the lock-file check that
 * decides whether another copy is already running, settings that persist to a file and fall back
 * to defaults when that file is unreadable, and pruning of old downloads. Each test calls
 * TestEnv.UseTempDataDir first, so the AppPaths locations it reads resolve inside that directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    public class FrameTests
    {
        [Fact]
        public void SingleInstance_LiveCopyBlocks_OtherProgramOrStalePidIsTakenOver()
        {
            string dir = TestEnv.UseTempDataDir();
            // a running copy under Mono: a process named after the runtime
            string copy = Path.Combine(dir, Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName));
            // The copy of /bin/sleep is given the host process's own executable file name, so the
            // process started from it has the same name as this one while it only sleeps for 30
            // seconds.
            File.Copy("/bin/sleep", copy);
            using (var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            using (var live = Process.Start(new ProcessStartInfo(copy, "30") { UseShellExecute = false }))
            {
                // The lock points at a live process with a different name, and TryAcquire is
                // expected to take the lock over anyway.
                File.WriteAllText(AppPaths.LockFile, other.Id.ToString());
                Assert.True(SingleInstanceService.TryAcquire());
                other.Kill();
                // Now the lock points at a live process with a matching name, and acquiring must
                // fail.
                File.WriteAllText(AppPaths.LockFile, live.Id.ToString());
                Assert.False(SingleInstanceService.TryAcquire());
                live.Kill();
                // WaitForExit makes sure the pid is really gone before the stale-lock case is
                // tested.
                live.WaitForExit();
                Assert.True(SingleInstanceService.TryAcquire());
            }
            // After a takeover the lock file holds this process's id, and Release deletes the
            // file.
            Assert.Equal(Process.GetCurrentProcess().Id.ToString(), File.ReadAllText(AppPaths.LockFile));
            SingleInstanceService.Release();
            Assert.False(File.Exists(AppPaths.LockFile));
        }

        [Fact]
        public void Settings_RoundTripThroughFile_AndDefaultsWhenUnreadable()
        {
            TestEnv.UseTempDataDir();
            var s = SettingsService.Load();
            Assert.True(s.DoubleClickConnect);
            s.DoubleClickConnect = false;
            s.LockIdleMinutes = 3;
            // Settings saved through DbService are read back by DbService.LoadSettings, so
            // SettingsService and DbService share one settings file.
            DbService.SaveSettings(s);
            var back = DbService.LoadSettings();
            Assert.False(back.DoubleClickConnect);
            Assert.Equal(3, back.LockIdleMinutes);

            File.WriteAllText(AppPaths.SettingsPath, "{ not json");
            // A malformed file makes Load return defaults, where LockIdleMinutes is 15.
            Assert.Equal(15, SettingsService.Load().LockIdleMinutes);
        }

        [Fact]
        public void Cleanup_KeepsTheTwoNewestDownloads()
        {
            string dir = TestEnv.UseTempDataDir();
            string dl = Path.Combine(dir, "downloads");
            Directory.CreateDirectory(dl);
            for (int i = 0; i < 4; i++)
            {
                string f = Path.Combine(dl, "pkg" + i + ".zip");
                File.WriteAllText(f, "x");
                // The write times are 10, 9, 8 and 7 days ago, so pkg2 and pkg3 are the two newest
                // and the only ones expected to survive.
                File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-10 + i));
            }
            CleanupService.RunNow();
            Assert.Equal(new[] { "pkg2.zip", "pkg3.zip" }, Directory.GetFiles(dl).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }
    }
}
