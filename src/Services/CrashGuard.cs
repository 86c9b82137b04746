using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// Writes UI-thread and unhandled exceptions to crash.log in the data folder and shows them.
    /// Installed before AppPaths.Init, so the path is resolved when a crash is written.
    /// </summary>
    public static class CrashGuard
    {
        public static void Install()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Report(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);
        }

        private static void Report(Exception ex)
        {
            if (ex == null) return;
            try
            {
                string dir = Net35.IsWhite(AppPaths.DataDir) ? AppDomain.CurrentDomain.BaseDirectory : AppPaths.DataDir;
                File.AppendAllText(Net35.Combine(dir, "crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + ex + Environment.NewLine);
            }
            catch { }
            try { MessageBox.Show("程序出现异常：" + ex.Message, "快捷工具包", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch { }
        }
    }
}
