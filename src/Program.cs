/*
 * Starts the single-instance WinForms app. It runs runtime and crash setup first, then applies the
 * theme and data paths, refreshes endpoints in the background, takes the instance lock, queues a
 * background cleanup, and finally shows the main window. The lock is released once that window
 * closes. An assembly resolver lets Newtonsoft.Json load from a file beside the executable or from
 * a copy embedded in it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Services;
using ShortcutToolkit.Services.UIKit;

namespace ShortcutToolkit
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Net35.EnableTls();
            Net35.RequireNet48();
            CrashGuard.Install();
            // The resolver is hooked before any form or service runs, so the first code that
            // touches Newtonsoft.Json can already find it.
            HookAssemblyResolve();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 应用主题
            ThemeManager.Apply(ThemePreset.Blue);

            // 初始化路径
            AppPaths.Init();
            // 启动后台先刷新端点，避免 .NET 3.5 顺序调用阻塞入口
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Exceptions are swallowed here because this runs on a pool thread, where an
                // unhandled exception would end the whole process.
                try { RemoteService.RefreshEndpointsFromRemote(); } catch { }
            });

            // 单例检查
            if (!SingleInstanceService.TryAcquire())
            {
                MessageBox.Show("快捷工具包已在运行中。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Returning here skips both Application.Run and Release, so the lock held by the
                // instance already running is left alone.
                return;
            }

            // 启动时清理缓存/临时文件/残留备份（后台、异常静默）
            ThreadPool.QueueUserWorkItem(_ => { try { CleanupService.RunOnStartup(); } catch { } });
            Application.Run(new MainForm());
            // Release is reached only after Application.Run returns when the main form closes; an
            // exception escaping Run skips it.
            SingleInstanceService.Release();
        }

        private static void HookAssemblyResolve()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                // Newtonsoft.Json：外部文件 > 嵌入式资源 > 继续
                if (new AssemblyName(args.Name).Name == "Newtonsoft.Json")
                {
                    // The DLL beside the executable is checked first, so a file dropped there
                    // takes precedence over the embedded copy.
                    string ext = Net35.Combine(AppDomain.CurrentDomain.BaseDirectory, "Newtonsoft.Json.dll");
                    if (File.Exists(ext))
                        return Assembly.LoadFrom(ext);

                    using (var stream = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("Newtonsoft.Json.dll"))
                    {
                        if (stream != null)
                        {
                            // The whole resource is read into memory and loaded from bytes, so no
                            // file has to be written to disk.
                            var data = new byte[stream.Length];
                            stream.Read(data, 0, data.Length);
                            return Assembly.Load(data);
                        }
                    }
                }
                // Null is returned for any other assembly, or when neither source exists, so
                // normal load failure proceeds.
                return null;
            };
        }
    }
}
