using System;
using System.IO;
using System.Reflection;
using ShortcutToolkit.Services;
using Xunit;

// AppPaths is process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShortcutToolkit.Tests
{
    /// <summary>Points AppPaths at a new temporary folder, as AppPaths.Init would for a program there.</summary>
    internal static class TestEnv
    {
        public static string UseTempDataDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Set("Root", dir);
            Set("DataDir", dir);
            Set("ServersPath", Path.Combine(dir, "servers.json"));
            Set("SettingsPath", Path.Combine(dir, "settings.json"));
            Set("LockDir", dir);
            Set("LockFile", Path.Combine(dir, "instance.pid"));
            return dir;
        }

        private static void Set(string property, string value)
        {
            typeof(AppPaths).GetProperty(property, BindingFlags.Public | BindingFlags.Static).SetValue(null, value);
        }
    }
}
