using System;
using System.Diagnostics;
using System.IO;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// One running copy per machine: AppPaths.LockFile holds the PID of the running copy. A file
    /// whose process is gone, or is another program, is stale and taken over.
    /// </summary>
    public static class SingleInstanceService
    {
        public static bool TryAcquire()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LockDir);
                int pid;
                if (File.Exists(AppPaths.LockFile) && int.TryParse(File.ReadAllText(AppPaths.LockFile).Trim(), out pid)
                    && pid != Process.GetCurrentProcess().Id && IsRunning(pid))
                    return false;
                File.WriteAllText(AppPaths.LockFile, Process.GetCurrentProcess().Id.ToString());
                return true;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        public static void Release()
        {
            try
            {
                if (File.Exists(AppPaths.LockFile) && File.ReadAllText(AppPaths.LockFile).Trim() == Process.GetCurrentProcess().Id.ToString())
                    File.Delete(AppPaths.LockFile);
            }
            catch { }
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                var me = Process.GetCurrentProcess();
                // Under Mono another copy is named after the runtime (mono-sgen), this one after its assembly.
                return !p.HasExited && (p.ProcessName == me.ProcessName || p.ProcessName == Path.GetFileNameWithoutExtension(me.MainModule.FileName));
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
