/*
 * Works out at startup where the app keeps its data and publishes the resulting paths as static
 * properties for other services. Init prefers a .toolkit-data folder beside the executable if it
 * already holds servers.json or the key file. Otherwise it uses the .toolkit-data folder under the
 * portable root and, when that folder is empty, first copies data in from an older location.
 * ResolvePath and ToRelativeIfUnderRoot convert between stored relative paths and absolute ones
 * anchored at Root, so Init must run before either is used.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ShortcutToolkit.Services
{
    public static class AppPaths
    {
        /// <summary>
        /// Every path stays empty until Init runs.
        /// </summary>
        public static string Root { get; private set; } = "";
        public static string DataDir { get; private set; } = "";
        public static string DbPath { get; private set; } = "";
        public static string IconDir { get; private set; } = "";
        public static string ServersPath { get; private set; } = "";
        public static string SettingsPath { get; private set; } = "";
        public static string LockDir { get; private set; } = "";
        public static string LockFile { get; private set; } = "";
        public static string PortableRoot { get; private set; } = "";

        public static void Init()
        {
            // Falls back to the app domain base directory when GetDirectoryName returns null.
            Root = Path.GetDirectoryName(Application.ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory;
            // 兼容两种包布局：旧版把 EXE 放在根目录；新版为了让快捷方式稳定存在而放在 tools 子目录。
            // 后者必须继续读根目录的数据/资源，否则会被误判为全新安装，看起来像数据丢失。
            string executableDataDir = Net35.Combine(Root, ".toolkit-data");
            // Either file marks the folder beside the executable as in use. That choice overrides
            // the portable-root folder and skips migration.
            bool executableHasExplicitData = File.Exists(Net35.Combine(executableDataDir, "servers.json")) || File.Exists(Net35.Combine(executableDataDir, "_aes.key"));
            PortableRoot = FindPortableRoot(Root);
            DataDir = executableHasExplicitData ? executableDataDir : Net35.Combine(PortableRoot, ".toolkit-data");

            // 便携模式迁移：把 LOCALAPPDATA 或其他旧便携目录里的旧数据搬到 .toolkit-data
            if (!executableHasExplicitData) MigrateLegacyDataIfNeeded(PortableRoot);

            DbPath = Net35.Combine(DataDir, "db.json");
            IconDir = Net35.Combine(DataDir, "icons");
            ServersPath = Net35.Combine(DataDir, "servers.json");
            SettingsPath = Net35.Combine(DataDir, "settings.json");

            // 机器级单例锁放 ProgramData（所有用户共享），避免不同便携路径绕过单例检查。
            LockDir = Net35.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvotoShortcutToolkit");
            LockFile = Net35.Combine(LockDir, "instance.pid");

            // Both folders are ensured on every start; CreateDirectory does nothing when they
            // already exist.
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(IconDir);
        }

        private static string FindPortableRoot(string executableDir)
        {
            // Example: for D:\Kit\tools\App the parent is named tools, so D:\Kit is returned; for
            // D:\Kit\App the directory itself is returned.
            var dir = new DirectoryInfo(executableDir);
            // tools\主程序.exe 的数据属于真正的便携 EXE 根目录；tools 只是入口启动器的载体。
            if (dir.Parent != null && dir.Parent.Name.Equals("tools", StringComparison.OrdinalIgnoreCase) && dir.Parent.Parent != null)
                return dir.Parent.Parent.FullName;
            return executableDir;
        }

        private static void MigrateLegacyDataIfNeeded(string portableRoot)
        {
            try
            {
                // Created before the checks so that the copy below has a target.
                Directory.CreateDirectory(DataDir);
                // 已有数据，跳过迁移
                if (File.Exists(Net35.Combine(DataDir, "db.json")) || File.Exists(Net35.Combine(DataDir, "servers.json"))
                    || File.Exists(Net35.Combine(DataDir, "settings.json")))
                    return;

                // 候选迁移源：旧便携数据（如果与当前目录不同）和旧 LOCALAPPDATA/工具 目录
                string source = new[] {
                    Net35.Combine(Root, ".toolkit-data"),
                    Net35.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvotoShortcutToolkit"),
                    Net35.Combine(portableRoot, ".toolkit-data")
                }.FirstOrDefault(candidate => !string.Equals(candidate, DataDir, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(candidate) && (File.Exists(Net35.Combine(candidate, "db.json")) || File.Exists(Net35.Combine(candidate, "servers.json"))));

                // Candidates are tried in order: the folder beside the executable, a folder under
                // per-user local app data, then the portable-root folder. The first one that
                // differs from DataDir and holds db.json or servers.json is the only one copied.
                // Excluding DataDir keeps a folder from being copied onto itself. Errors are
                // swallowed, leaving whatever was copied so far.
                if (source != null)
                    CopyDataDirectory(source, DataDir);
            }
            catch { }
        }

        private static void CopyDataDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            // The source length is taken after trimming trailing separators, so the relative part
            // comes out the same with or without a trailing slash. Example: source C:\old\ and
            // file C:\old\icons\a.png give icons\a.png.
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Net35.Combine(target, dir.Substring(source.TrimEnd('\\', '/').Length).TrimStart('\\', '/')));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(source.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
                string dst = Net35.Combine(target, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Files already in the target are overwritten.
                File.Copy(file, dst, true);
            }
        }

        /// <summary>解析相对路径为绝对路径</summary>
        public static string ResolvePath(string p)
        {
            // Null or whitespace input is returned unchanged.
            if (Net35.IsWhite(p)) return p;
            p = p.Trim();
            if (Path.IsPathRooted(p)) return Path.GetFullPath(p);
            // Example: with Root C:\Kit, ".\icons\a.png" and "icons\a.png" both resolve to
            // C:\Kit\icons\a.png.
            if (p.StartsWith(".\\") || p.StartsWith("./"))
                return Path.GetFullPath(Net35.Combine(Root, p.Substring(2)));
            return Path.GetFullPath(Net35.Combine(Root, p));
        }

        /// <summary>若路径在工具根目录下，转为 .\子目录 相对形式</summary>
        public static string ToRelativeIfUnderRoot(string path)
        {
            if (Net35.IsWhite(path)) return path;
            try
            {
                // Both sides are normalised and lose trailing separators, so a trailing slash does
                // not affect the comparison.
                string full = Path.GetFullPath(ResolvePath(path)).TrimEnd('\\', '/');
                string rootFull = Path.GetFullPath(Root).TrimEnd('\\', '/');
                if (string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase)) return ".\\";
                // Requiring a separator after the root keeps C:\KitOld from matching root C:\Kit.
                // Example: C:\Kit\icons\a.png becomes .\icons\a.png.
                if (full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return ".\\" + full.Substring(rootFull.Length + 1);
            }
            catch { }
            // Paths outside the root, or that fail to normalise, are returned exactly as given.
            return path;
        }
    }
}
