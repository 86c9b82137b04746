/*
 * Creates new server zones by copying a template folder and rewriting its text configs, and also
 * detects the engine type and starts or stops a zone's processes. Run validates the paths and
 * renames any existing target aside with ClearDirectory. It then copies the template through
 * CopyDirectory and rewrites paths, IPs, zone names and ports in PatchEngineConfig, logging a
 * self-check. After success FinalizeClear deletes the renamed folder, while an exception makes
 * RestoreCleared try to move it back. RunBatch parses template ports once and gives each job its
 * list position as ZoneIndex, so each zone gets its own port block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class KaiquService
    {
        /// <summary>
        /// PatchEngineConfig uses this name both as the backup folder inside a new zone and as a
        /// filter: any config path containing it is skipped, so backups are never patched again.
        /// </summary>
        public static string BackupDirName = "Backup_开区配置";
        public static string SqliteDbRelative = @"Mir200\Sqlite\ApexM2.db";

        /// <summary>
        /// StartController tries these in array order and launches only the first one found, so
        /// order sets priority when a zone holds several.
        /// </summary>
        private static readonly string[] ControllerOnlyNames = new[] { "GameOfMir引擎控制器.exe", "GameCenter.exe", "GameOfMir.exe", "引擎控制器.exe", "996M2Server.exe", "996Login.exe" };
        private static readonly string[] StartArgumentCandidates = new[] { "-start", "/start", "start" };

        /// <summary>
        /// Detection runs in stages and the first hit wins: setup-file markers, then file and
        /// folder name signatures in a fixed priority, then text scanned out of every .exe. A blank
        /// or missing directory, or no match at all, yields the failure label.
        /// </summary>
        public static string DetectEngine(string templateDir)
        {
            if (Net35.IsWhite(templateDir) || !Directory.Exists(templateDir)) return "自动识别失败";

            // A missing setup file gives null, ReadTextSafe turns that into "", and
            // MatchEngineMarkers returns null for "", so detection simply falls through to the
            // next stage.
            string setupEngine = MatchEngineMarkers(ReadTextSafe(FindSetupFile(templateDir)), true);
            if (setupEngine != null) return setupEngine;

            // SafeFiles searches recursively and returns nothing at all if any error occurs, so
            // one unreadable subfolder empties every later signature check.
            var allFiles = SafeFiles(templateDir, "*").ToList();
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var filePath in allFiles) fileNames.Add(Path.GetFileName(filePath));
            var dirNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // These local functions read the sets by bare file or folder name, case-insensitively,
            // so a match anywhere in the tree counts. dirNames is filled on the line below, before
            // the first call.
            bool HasFile(string name) { return fileNames.Contains(name); }
            bool HasDir(string name) { return dirNames.Contains(name); }
            bool HasExt(string ext) { foreach (var f in allFiles) if (f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true; return false; }

            foreach (var sd in SafeDirs(templateDir)) dirNames.Add(Path.GetFileName(sd));

            // The checks run in this order, so a template carrying signatures of several engines
            // gets the label of the earliest matching rule.
            if (HasFile("cfg_item.xls") || HasFile("cfg_skill.xls") || HasFile("996M2Server.exe") || HasExt(".996pak") || HasFile("Config.Json")) return "996PC";
            if (HasDir("LFData") || HasFile("LFGate.ini") || HasFile("LFM2Server.exe") || HasDir("LFScript") || HasFile("ApexM2.db") || HasFile("ApexM2Data.DB")) return "LF引擎";
            if (HasDir("HGEDB") || HasFile("HGEM2Server.exe") || HasExt(".hgepak") || HasFile("HGEStart.exe")) return "HGE";
            if (HasDir("GOM2DB") || HasDir("LuaScriptHot") || HasDir("GOM2") || HasFile("GOM2M2Server.exe")) return "GOM2 V2";
            if ((HasFile("Hero.dat") && HasFile("Mir2.dat")) || HasFile("BlueM2Server.exe") || HasFile("bluem2_client.dat") || HasFile("DataTable_HeroDB.db")) return "BLUE";
            if (HasFile("GameOfMir引擎控制器.exe") || HasFile("GameOfMir.exe") || HasFile("GOMPJ.INI") || HasFile("JZGOMPlug.dll") || HasFile("JZGom.Lic") || (HasFile("M2Server.exe") && HasDir("Mud2") || HasDir("GOMDB") && !HasDir("GOM2DB"))) return "GOM V1";

            // Fallback 1: 扫描 EXE 二进制中的引擎标识（仅当特征文件没命中时才读 EXE）
            foreach (var exe in allFiles.Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            {
                // Each .exe is read whole, up to the size limit in ReadBinaryStringsSafe. The
                // first executable whose text contains any banner marker decides the result.
                string engine = MatchEngineMarkers(ReadBinaryStringsSafe(exe), false);
                if (engine != null) return engine;
            }

            // Fallback 2: 按业务文件夹名推断
            if (HasDir("Envir"))
            {
                if (HasDir("GOMDB") || HasDir("GOM2DB") || HasDir("HGEDB") || HasDir("LFData"))
                {
                    if (HasDir("GOM2DB")) return "GOM2 V2";
                    if (HasDir("HGEDB")) return "HGE";
                    if (HasDir("LFData")) return "LF引擎";
                    return "GOM V1";
                }
            }

            return "自动识别失败";
        }

        /// <summary>
        /// With setup true, the markers are config keys found in a setup file; with false, they are
        /// banner strings found in executables. A few markers apply in both modes. Matching is a
        /// case-insensitive substring search and the first hit wins, so text containing the shared
        /// "GameOfMir" marker returns that label before the later V2 checks run.
        /// </summary>
        private static string MatchEngineMarkers(string text, bool setup)
        {
            if (string.IsNullOrEmpty(text)) return null;
            bool Has(string value) { return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0; }
            if (Has(setup ? "996Engine" : "996PC Legend Engine")) return "996PC";
            if (Has(setup ? "LFM2DataPath" : "LF Engine LingFeng M2") || Has("ApexM2")) return "LF引擎";
            if (Has(setup ? "HGEM2DBPath" : "HGE Legend Game Engine")) return "HGE";
            if (Has("GameOfMir")) return "GOM V1";
            if (Has(setup ? "GOM2MainPath" : "GOM Game Engine V2") || (setup && (Has("LuaHotUpdate=1") || Has("GOM2Render")))) return "GOM2 V2";
            if (Has(setup ? "GOMDBFolder" : "GOM Game Engine V1") || (setup && (Has("GOMLogPath") || Has("GOMV1Script")))) return "GOM V1";
            if (Has(setup ? "BlueServerCode" : "LEGEND Blue M2 Server Engine") || (setup && Has("LEGActivate"))) return "BLUE";
            return null;
        }

        private static string FindSetupFile(string root)
        {
            // Three fixed locations are tried in order before the recursive search. The first
            // existing file wins, even if deeper copies exist.
            foreach (var relative in new[] { Net35.Combine("Mir200", "!Setup.txt"), Net35.Combine("Mir2", "!Setup.txt"), "!Setup.txt" })
            {
                var candidate = Net35.Combine(root, relative);
                if (File.Exists(candidate)) return candidate;
            }
            // This fallback takes whichever match GetFiles lists first, and gives null when there
            // is none or the search fails.
            return SafeFiles(root, "!Setup.txt").FirstOrDefault();
        }

        private static string ReadTextSafe(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Any read error gives "", which the marker matcher treats as no match.
            try { return TextEncodingService.ReadAllText(path); } catch { return ""; }
        }

        private static string ReadBinaryStringsSafe(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // Files over 150 MB are skipped and yield "", so huge executables never take part
                // in banner detection.
                if (info.Length > 150 * 1024 * 1024) return "";
                var bytes = File.ReadAllBytes(path);
                // The same bytes are decoded twice: as ASCII, where bytes above 127 become '?',
                // and as UTF-16 little-endian. This lets banners stored as single-byte or as wide
                // strings both be found by a plain substring search.
                return System.Text.Encoding.ASCII.GetString(bytes) + "\n" + System.Text.Encoding.Unicode.GetString(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Result carries success and a user-facing message; Message defaults to "" so callers can
        /// log it without a null check.
        /// </summary>
        public class Result { public bool Ok; public string Message = ""; }

        /// <summary>
        /// Every validation runs before the target is touched. Only after that is an existing
        /// target renamed aside, and the copy and patch then run inside a try so any exception
        /// restores the renamed folder. templatePorts is optional; RunBatch passes a parsed copy so
        /// the template is not re-read for each zone.
        /// </summary>
        public static Result Run(KaiquJob job, MirPortSet templatePorts = null, Action<string> log = null, Action<int, int, string> progress = null)
        {
            Action<string> logLine = m => log?.Invoke(m);
            Action<int,int,string> zoneProgress = (d, t, m) => progress?.Invoke(d, t, "[" + job.ZoneName + "] " + m);
            if (Net35.IsWhite(job.BaseDir) || !Directory.Exists(job.BaseDir)) return Fail("模板目录不存在");
            if (Net35.IsWhite(job.ZoneName)) return Fail("请填写新区名称");
            if (Net35.IsWhite(job.TargetDir)) return Fail("请填写新区输出目录");
            // ValidateCopyPaths returns null when the pair is acceptable and otherwise returns a
            // message, which becomes the failure text.
            string pathProblem = ValidateCopyPaths(job.BaseDir, job.TargetDir);
            if (pathProblem != null) return Fail(pathProblem);
            // This writes the normalized full path back into the job, so callers and ExportPlan
            // later see the absolute path.
            job.TargetDir = Path.GetFullPath(job.TargetDir.Trim());

            string keptPath = null;     // 被改名保留的原目录(成功后再删·失败可恢复)
            if (Directory.Exists(job.TargetDir))
            {
                // Without Overwrite, an existing target is never renamed or changed.
                if (!job.Overwrite) return Fail("输出目录已存在，未勾选覆盖，已保护跳过: " + job.TargetDir);
                logLine("覆盖：先把原目录改名保留（复制成功后再删除）: " + job.TargetDir);
                // On success keptPath holds the renamed folder. It is deleted only after the
                // copy and patch succeed, or moved back in the catch.
                var r = ClearDirectory(job.TargetDir, out keptPath, logLine);
                // If the rename fails, Run stops here before any copying, and keptPath stays null.
                if (!r.Ok) return r;
            }
            try
            {
                // 1) 预生成：从原模板整盘复制出新区目录
                logLine("[" + job.ZoneName + "] 读取模板端口");
                templatePorts = templatePorts ?? KaiquPortService.ParseTemplate(job.BaseDir);
                // The base login port falls back in steps: LoginListPort 0 with GatePort 7100
                // gives 7100, and both 0 gives 7000.
                int baseLoginPort = job.LoginListPort > 0 ? job.LoginListPort : (job.GatePort > 0 ? job.GatePort : 7000);
                var portMap = KaiquPortService.BuildPortMap(templatePorts, baseLoginPort, job.ZoneIndex, job.PortBlockStep);
                logLine("[" + job.ZoneName + "] 复制模板 → " + job.TargetDir);
                int count = CopyDirectory(job.BaseDir, job.TargetDir, logLine, true, zoneProgress);
                logLine(string.Format("[{0}] 复制 {1} 个文件", job.ZoneName, count));
                // 2) 扫描并修改原始配置文件(路径/端口是否变更由现有文件的实际键值决定)
                logLine("[" + job.ZoneName + "] 扫描并修改配置");
                // The forced login port is the base plus the zone's block offset. For example,
                // base 7000, ZoneIndex 2 and step 100 give 7200.
                var report = PatchEngineConfig(job, job.BaseDir, portMap, baseLoginPort + job.ZoneIndex * job.PortBlockStep, logLine, zoneProgress);
                logLine(string.Format("[{0}] 已扫描 {1} 个文本配置，修改 {2} 个；路径涉及 {3} 个文件，端口涉及 {4} 个文件，区名/IP 涉及 {5} 个文件",
                    job.ZoneName, report.Scanned, report.Modified, report.PathChanges, report.PortChanges, report.OtherChanges));
                if (report.Modified == 0) logLine("[" + job.ZoneName + "] 警告：未找到可修改配置。请确认模板配置不是加密/二进制格式，并查看 Backup_开区配置 与日志。");
                // 自检
                if (report.Residual > 0) logLine(string.Format("[{0}] 自检：{1} 个文件仍残留旧模板路径，请人工确认", job.ZoneName, report.Residual));
                if (report.Loopback > 0) logLine(string.Format("[{0}] 自检：{1} 个文件仍含 127.0.0.1（可能为本地单机部署）", job.ZoneName, report.Loopback));
                if (report.StaleKeys > 0) logLine(string.Format("[{0}] 自检：{1} 处服务端路径键仍指向其他盘（未确认存在，故未自动改写），请人工核对", job.ZoneName, report.StaleKeys));
                // This warns only when a port map exists and every template port maps to itself,
                // for example when ZoneIndex or PortBlockStep is 0.
                if (portMap.Count > 0 && portMap.All(kv => kv.Key == kv.Value))
                    logLine("[" + job.ZoneName + "] 警告：本次端口映射为原值（新区端口与模板完全相同）。如需独立端口，请把「起始登录端口」或「端口步长」调大。");
                // The renamed old folder is deleted only now. If deletion fails, that is just
                // logged and the run still reports success.
                FinalizeClear(keptPath, logLine);
                return new Result { Ok = true, Message = string.Format("预生成成功: {0} @ {1}；修改配置 {2} 个", job.ZoneName, job.TargetDir, report.Modified) };
            }
            catch (Exception ex)
            {
                // The restore runs before the failure result is built, so the caller's message
                // follows any attempt to put the old folder back.
                RestoreCleared(keptPath, job.TargetDir, logLine);
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Jobs run one after another and a failed zone does not stop the rest. The batch counts as
        /// Ok when at least one zone succeeds.
        /// </summary>
        public static Result RunBatch(IList<KaiquJob> jobs, string templateDir, int baseLoginPort,
            int portBlockStep, bool overwrite, Action<string> log = null, Action<int, int, string> progress = null)
        {
            var templatePorts = KaiquPortService.ParseTemplate(templateDir);
            if (log != null) log(string.Format("批量预生成 {0} 个区，模板端口 {1}，模板共识别 {2} 个端口", jobs.Count, templatePorts.LoginListPort, templatePorts.AllPorts.Count));
            int ok = 0;
            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                // These assignments overwrite the caller's job objects, so after the batch each
                // job holds the template, overwrite flag, index and step that were used.
                job.BaseDir = templateDir;
                job.Overwrite = overwrite;
                // The list position becomes the port block index, so the first job uses the base
                // ports unchanged, offset 0 × step.
                job.ZoneIndex = i;
                job.PortBlockStep = portBlockStep;

                var r = Run(job, templatePorts, log, progress);
                if (r.Ok) ok++; else if (log != null) log("失败: " + r.Message);
            }
            return new Result { Ok = ok > 0, Message = string.Format("完成 {0}/{1} 个区", ok, jobs.Count) };
        }

        // 清理延后：复制成功后再删除改名保留的旧目录。
        public static void FinalizeClear(string keptPath, Action<string> log = null)
        {
            // A null or empty keptPath, meaning nothing was renamed, makes this a no-op.
            if (string.IsNullOrEmpty(keptPath)) return;
            try { if (Directory.Exists(keptPath)) { Directory.Delete(keptPath, true); if (log != null) log("已删除改名保留的旧目录: " + Path.GetFileName(keptPath)); } }
            catch (Exception ex) { if (log != null) log("旧目录删除失败（可手工清理）: " + keptPath + " - " + ex.Message); }
        }

        // 若复制中途失败：把改名保留的旧目录放回原位，避免残缺目标目录暴露。
        public static void RestoreCleared(string keptPath, string targetDir, Action<string> log = null)
        {
            // The old folder is moved back only when the target path is free. If a partial copy
            // already created the target, both folders stay on disk and only a log line points to
            // the kept one.
            if (string.IsNullOrEmpty(keptPath) || !Directory.Exists(keptPath)) return;
            try
            {
                if (!Directory.Exists(targetDir)) { Directory.Move(keptPath, targetDir); if (log != null) log("本次覆盖未完成，已把原目录改回原位"); }
                else { if (log != null) log("本次覆盖未完成；原目录保留在: " + keptPath + "（请手工核对后删除）"); }
            }
            catch (Exception ex) { if (log != null) log("原目录改回失败（请手工处理）: " + keptPath + " - " + ex.Message); }
        }

        /// <summary>
        /// FindExe looks in the top folder first, then recursively, and the first name found in
        /// ControllerOnlyNames is launched through the shell with its own folder as working
        /// directory. Exceptions from Process.Start are not caught in this method.
        /// </summary>
        public static Result StartController(string targetDir, Action<string> log = null)
        {
            if (!Directory.Exists(targetDir)) return Fail("目录不存在: " + targetDir);
            // 只启动控制器；控制器再按自己的命令行/配置拉起引擎组件（引擎设计如此）
            foreach (var name in ControllerOnlyNames)
            {
                var exe = FindExe(targetDir, name);
                if (exe == null) continue;
                var psi = new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true };
                if (log != null) log("启动控制器: " + exe);
                Process.Start(psi);
                return new Result { Ok = true, Message = "已启动控制器 " + name + "；请在控制器内点击“启动游戏”" };
            }
            return Fail("未找到控制器/启动器: " + targetDir);
        }

        /// <summary>
        /// Blank directory entries are skipped and not counted in total, so the message reports
        /// only real attempts.
        /// </summary>
        public static Result StartBatch(IEnumerable<string> dirs, Action<string> log = null)
        {
            int ok = 0, total = 0;
            foreach (var dir in dirs.Where(x => !Net35.IsWhite(x)))
            {
                total++;
                var r = StartZoneServices(dir, log);
                if (r.Ok) ok++; else if (log != null) log("启动失败: " + r.Message);
            }
            return new Result { Ok = ok > 0, Message = string.Format("启动 {0}/{1} 个分区", ok, total) };
        }

        /// <summary>
        /// The individual components are tried only when no controller executable is found or
        /// started.
        /// </summary>
        private static Result StartZoneServices(string targetDir, Action<string> log)
        {
            if (!Directory.Exists(targetDir)) return Fail("目录不存在: " + targetDir);
            // 优先启动控制器（引擎会按自己的命令行/配置拉起组件）
            var primary = StartController(targetDir, log);
            if (primary.Ok) return primary;

            // Components start in this array order, with a 250 ms pause after each successful
            // start; a failing component is logged and the loop continues.
            var gateAndComponentNames = new[] { "DBServer.exe", "LoginSrv.exe", "LogServer.exe", "M2Server.exe",
                                                "LoginGate.exe", "SelGate.exe", "RunGate.exe", "GameGate.exe" };
            int started = 0;
            foreach (var name in gateAndComponentNames)
            {
                var exe = FindExe(targetDir, name);
                if (exe == null) continue;
                try
                {
                    var psi = new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true };
                    Process.Start(psi);
                    if (log != null) log("已启动组件: " + exe);
                    started++;
                    System.Threading.Thread.Sleep(250);
                }
                catch (Exception ex) { if (log != null) log("组件启动失败: " + name + " - " + ex.Message); }
            }
            // Starting at least one component counts as success, even if others were missing or
            // failed.
            if (started > 0) return new Result { Ok = true, Message = string.Format("已启动 {0} 个服务组件", started) };
            return Fail("未找到可启动的控制器/网关组件: " + targetDir);
        }

        // 停止进程前校验目标目录：空路径/不存在直接失败，绝不泛停止全机进程，
        // 并把停止范围限制到该目录下的进程（防止 targetDir 为空时按进程名误杀其他开区/其他项目进程）。
        public static Result StopZone(string targetDir, Action<string> log = null)
        {
            // A blank path is refused outright so the name filter below can never run without a
            // directory limit.
            if (string.IsNullOrWhiteSpace(targetDir)) return Fail("未指定服务器目录，已拒绝执行（防止误杀全机同名进程）。");
            string dir;
            try { dir = Path.GetFullPath(targetDir.Trim()); }
            catch (Exception ex) { return Fail("目录路径无效：" + ex.Message); }
            if (!Directory.Exists(dir)) return Fail("目录不存在，已拒绝执行：" + dir);
            // The trailing separator stops D:\Zone1 from matching executables under D:\Zone10.
            string prefix = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            int stopped = 0;
            // A process is stopped only when its name is in ProcessNames and its main module path
            // lies under the zone folder. Any error on a single process, such as denied access to
            // MainModule, is swallowed and the loop moves on.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Array.IndexOf uses case-sensitive default equality, which is why spelling
                    // variants of the same name appear separately in ProcessNames.
                    if (Array.IndexOf(ProcessNames, p.ProcessName) < 0) continue;
                    string exe = p.MainModule?.FileName ?? "";
                    if (string.IsNullOrEmpty(exe)) continue;
                    string exeFull;
                    try { exeFull = Path.GetFullPath(exe); } catch { continue; }
                    if (!exeFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    if (log != null) log("已停止: " + p.ProcessName + " - " + exeFull);
                    stopped++;
                }
                catch { }
            }
            // The result is Ok even when nothing matched; only the message tells the two cases
            // apart.
            return new Result { Ok = true, Message = stopped > 0 ? string.Format("已停止 {0} 个进程", stopped) : "未发现匹配进程" };
        }

        /// <summary>
        /// This overload drops the kept path, so the renamed folder stays on disk and nothing here
        /// deletes or restores it.
        /// </summary>
        public static Result ClearDirectory(string path, Action<string> log = null)
        {
            string kept;
            return ClearDirectory(path, out kept, log);
        }

        // 原子化"覆盖"：把原目录改名保留后复制新文件；失败可恢复，成功后再删除（见 FinalizeClear）。
        public static Result ClearDirectory(string path, out string keptPath, Action<string> log = null)
        {
            // keptPath is set only after the rename succeeds, so on every failure path callers see
            // null.
            keptPath = null;
            if (!Directory.Exists(path)) return new Result { Ok = true, Message = "目录不存在" };
            try
            {
                var src = path.TrimEnd('\\', '/');
                // The new name is the path plus ".old-" and a yyyyMMddHHmmss timestamp. If that
                // name exists, "_1", "_2" and so on are appended until a free name is found.
                var bak = src + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                int n = 0;
                while (Directory.Exists(bak)) bak = src + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + (++n);
                // The move fails, for example while files are locked, and then the catch returns a
                // failure and nothing has been changed.
                Directory.Move(path, bak);
                keptPath = bak;
                if (log != null) log("原目录已改名保留（复制成功后再删除）: " + Path.GetFileName(bak));
                return new Result { Ok = true, Message = "已让位" };
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        /// <summary>
        /// Writes a tab-separated UTF-8 table with one header row and one row per job, in job
        /// order.
        /// </summary>
        public static void ExportPlan(string file, IEnumerable<KaiquJob> jobs)
        {
            var report = new List<string> { "区名\t目录\t引擎\t服务器IP\t登录端口" };
            report.AddRange(jobs.Select(j => string.Format("{0}\t{1}\t{2}\t{3}\t{4}", j.ZoneName, j.TargetDir, j.Engine, j.ServerIp, j.LoginListPort)));
            Net35.WriteAllLines(file, report, System.Text.Encoding.UTF8);
        }

        private static Result Fail(string msg) { return new Result { Ok = false, Message = msg }; }

        // 拒绝输出目录与模板相同/互相包含，或为磁盘根目录
        internal static string ValidateCopyPaths(string source, string target)
        {
            try
            {
                // A trailing separator is appended before the prefix tests so that D:\Tpl and
                // D:\Tpl2 are not treated as nested. Target D:\Tpl\Zone1 under template D:\Tpl is
                // rejected.
                var src = Path.GetFullPath(source.Trim()).TrimEnd('\\', '/') + "\\";
                var dst = Path.GetFullPath(target.Trim()).TrimEnd('\\', '/') + "\\";
                if (src.StartsWith(dst, StringComparison.OrdinalIgnoreCase) || dst.StartsWith(src, StringComparison.OrdinalIgnoreCase))
                    return "模板与输出目录不能相同或互相包含，请选择独立目录。";
                // For target D:\, the trimmed path "D:" equals the trimmed root "D:", so the drive
                // root is refused.
                if (string.Equals(dst.TrimEnd('\\'), Path.GetPathRoot(dst).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return "输出目录不能是磁盘根目录。";
                return null;
            }
            catch (Exception ex) { return "目录路径无效：" + ex.Message; }
        }

        /// <summary>
        /// The top folder wins over deeper copies. Any search error gives null, which callers treat
        /// as not found.
        /// </summary>
        private static string FindExe(string root, string name)
        {
            try
            {
                var direct = Directory.GetFiles(root, name, SearchOption.TopDirectoryOnly).FirstOrDefault();
                return direct ?? Directory.GetFiles(root, name, SearchOption.AllDirectories).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Win32 hard link: the first argument is the new name and the second is the existing file.
        /// It returns false rather than throwing, for example across volumes or when the new name
        /// already exists.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Every folder is created first so empty template folders also appear in the copy; files
        /// come afterwards. A hard-linked file shares its data with the template, so only resource
        /// extensions are linked and configs are real copies that can be edited safely. The return
        /// value counts copied plus linked files.
        /// </summary>
        private static int CopyDirectory(string src, string dst, Action<string> log, bool hardLinkResources = true,
            Action<int, int, string> progress = null)
        {
            int copied = 0, linked = 0;
            Directory.CreateDirectory(dst);
            if (progress != null) progress(0, 0, "准备复制模板");
            foreach (var dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(MapPath(dir, src, dst));

            int done = 0;
            var sw = Stopwatch.StartNew();
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var target = MapPath(file, src, dst);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                bool isHard = false;
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // 仅资源类文件尝试硬链接(同盘 NTFS)，失败自动回退复制；配置文件始终复制以支持修改
                if (hardLinkResources && (ext == ".wzl" || ext == ".wzx" || ext == ".pak" || ext == ".wav"))
                {
                    // A failed or throwing link falls back to a normal overwrite copy, so the file
                    // is always present in the target.
                    try { isHard = CreateHardLink(target, file, IntPtr.Zero); } catch { isHard = false; }
                    if (isHard) { linked++; done++; }
                    else { File.Copy(file, target, true); copied++; done++; }
                }
                else
                {
                    File.Copy(file, target, true);
                    copied++; done++;
                }
                // Progress is reported at most every 250 ms with total 0, since the total is not
                // known during enumeration. The final call passes done as both counts.
                if (sw.ElapsedMilliseconds >= 250)
                {
                    if (progress != null) progress(done, 0, string.Format("已复制或链接 {0} 个文件", done));
                    sw.Restart();
                }
            }
            if (progress != null) progress(done, done, "复制完成");
            if (log != null) log(string.Format("复制 {0} 个（配置），硬链接 {1} 个（资源）", copied, linked));
            return copied + linked;
        }

        /// <summary>
        /// Assumes path starts with src. For example, src D:\Tpl and path D:\Tpl\Mir200\a.txt give
        /// relative Mir200\a.txt, which maps to dst\Mir200\a.txt.
        /// </summary>
        private static string MapPath(string path, string src, string dst)
        {
            var relative = path.Substring(src.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            return Net35.Combine(dst, relative);
        }

        /// <summary>
        /// The change counters count files per stage, since each stage adds 0 or 1 through
        /// CountDifference, so PathChanges can add 2 for one file. StaleKeys counts individual
        /// keys.
        /// </summary>
        private sealed class PatchReport
        {
            public int Scanned;
            public int Modified;
            public int PathChanges;
            public int PortChanges;
            public int OtherChanges;
            public int Residual;
            public int Loopback;
            public int StaleKeys;
        }

        /// <summary>
        /// Each file goes through the stages in order: template path spellings, server path keys,
        /// loopback and localhost IPs, zone names, engine-specific IPs, then the port map and
        /// forced login port. A file is backed up and rewritten only if the final text differs from
        /// what was read.
        /// </summary>
        private static PatchReport PatchEngineConfig(KaiquJob job, string templateDir,
            Dictionary<int, int> portMap, int targetLoginPort, Action<string> log,
            Action<int, int, string> progress = null)
        {
            var report = new PatchReport();
            // The template path is normalized without a trailing backslash so that it matches the
            // way the path appears inside config values.
            var oldNorm = Path.GetFullPath(templateDir).TrimEnd('\\');
            var oldForward = oldNorm.Replace('\\', '/');
            // 路径比较前统一规范化(绝对路径+去尾部反斜杠)
            var tgtNorm = Path.GetFullPath(job.TargetDir).TrimEnd('\\');
            // One timestamped backup folder per run, created only once a modified file is actually
            // backed up.
            var backupRoot = Net35.Combine(job.TargetDir, BackupDirName, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            // Configs are picked by extension and then narrowed: anything under the backup folder,
            // any path segment that is a runtime log folder, and files that look binary in their
            // first 4096 bytes are all dropped. Substring(tgtNorm.Length) relies on TargetDir
            // already being the full path set in Run.
            var files = Directory.GetFiles(job.TargetDir, "*.*", SearchOption.AllDirectories)
                .Where(f => KaiquPortService.IsConfigExt(Path.GetExtension(f).ToLowerInvariant())
                && f.IndexOf(BackupDirName, StringComparison.OrdinalIgnoreCase) < 0
                && !f.Substring(tgtNorm.Length).Split('\\', '/').Any(KaiquPortService.IsRuntimeLogDirectory)
                && !TextEncodingService.IsLikelyBinary(f, 4096))
                .ToList();
            int total = files.Count, done = 0;
            foreach (var file in files)
            {
                try
                {
                    report.Scanned++;
                    done++;
                    // The detected encoding is kept and reused on write, so each config keeps its
                    // original encoding.
                    string raw = TextEncodingService.ReadAllTextWithEncoding(file, out System.Text.Encoding encoding);
                    var original = raw;
                    var fileName = Path.GetFileName(file);

                    // 路径替换：旧模板路径的各种写法改为新区路径
                    var text = ReplacePathVariants(raw, oldNorm, tgtNorm);
                    report.PathChanges += CountDifference(raw, text);
                    var afterPath = text;
                    text = ApplyServerPathKeys(text, tgtNorm);
                    report.PathChanges += CountDifference(afterPath, text);
                    var afterKeys = text;
                    text = Regex.Replace(text, @"\b127\.0\.0\.1\b", job.ServerIp);
                    text = Regex.Replace(text, @"\blocalhost\b", job.ServerIp, RegexOptions.IgnoreCase);
                    text = ApplyZoneName(text, job.ZoneName);
                    text = PatchEngineSpecificIp(text, job.ServerIp, job.Engine, fileName);
                    report.OtherChanges += CountDifference(afterKeys, text);
                    var afterOther = text;
                    KaiquPortService.ApplyPortMapToText(ref text, portMap);
                    // 先按实际旧端口做映射，再对 LoginListPort/LoginPort 兜底为目标值，
                    // 避免目标值生成后又被旧值反向映射而偏移。
                    text = ForceLoginListPortField(text, targetLoginPort);
                    text = PatchEngineSpecificPorts(text, job.Engine, fileName);
                    report.PortChanges += CountDifference(afterOther, text);

                    if (text != original)
                    {
                        // The backup is taken just before the write, so it holds the file as
                        // copied from the template.
                        BackupConfig(file, job.TargetDir, backupRoot);
                        TextEncodingService.WriteAllText(file, text, encoding, true);
                        report.Modified++;
                        if (report.Modified % 100 == 0 && log != null) log(string.Format("已修改配置 {0} 个…", report.Modified));
                    }
                    // Residual looks for both backslash and forward-slash spellings of the
                    // template path in the final text.
                    if (text.IndexOf(oldNorm, StringComparison.OrdinalIgnoreCase) >= 0
                        || text.IndexOf(oldForward, StringComparison.OrdinalIgnoreCase) >= 0) report.Residual++;
                    if (text.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0) report.Loopback++;
                    report.StaleKeys += CountStalePathKeys(text, tgtNorm);
                    if (done % 50 == 0 || done == total) { if (progress != null) progress(done, total, "修改配置"); }
                }
                catch (Exception ex) { if (log != null) log("配置跳过: " + file + " - " + ex.Message); }
            }
            return report;
        }

        private static string PatchEngineSpecificIp(string text, string serverIp, string engine, string fileName)
        {
            // 按引擎差异处理 IP 注入
            if (engine.Contains("996PC") || engine.Contains("996"))
            {
                text = Regex.Replace(text, @"(?i)(DBAddr|GateAddr|LogAddr|LoginAddr|CenterAddr)\s*[=:]\s*\d+\.\d+\.\d+\.\d+", m =>
                    Regex.Replace(m.Value, @"\d+\.\d+\.\d+\.\d+", serverIp));
            }
            if (engine.Contains("HGE"))
            {
                text = Regex.Replace(text, @"(?i)(HGE(?:Addr|GateAddr|DBAddr|LogAddr))\s*[=:]\s*\d+\.\d+\.\d+\.\d+", m =>
                    Regex.Replace(m.Value, @"\d+\.\d+\.\d+\.\d+", serverIp));
            }
            if (engine.Contains("BLUE") || engine.Contains("Blue"))
            {
                text = Regex.Replace(text, @"(?i)(Blue(?:Addr|GateAddr)|Legend(?:Addr|GateAddr))\s*[=:]\s*\d+\.\d+\.\d+\.\d+", m =>
                    Regex.Replace(m.Value, @"\d+\.\d+\.\d+\.\d+", serverIp));
            }
            return text;
        }

        private static string PatchEngineSpecificPorts(string text, string engine, string fileName)
        {
            return text;
        }

        /// <summary>
        /// Returns 1 for any ordinal difference and 0 otherwise, so the report counts changed
        /// files, not replacements.
        /// </summary>
        private static int CountDifference(string before, string after)
        {
            return string.Equals(before, after, StringComparison.Ordinal) ? 0 : 1;
        }

        private static string ForceLoginListPortField(string text, int loginPort)
        {
            var key = "LoginListPort|LoginPort";
            // Only whole lines whose key is exactly LoginListPort or LoginPort with a 4–5 digit
            // value are rewritten; indentation, separator and any trailing ; or # comment are
            // kept. "  LoginPort = 7000 ; main" with 7200 becomes "  LoginPort = 7200 ; main",
            // while a 3-digit value is left as is.
            return Regex.Replace(text, @"(?im)^(\s*)(" + key + @")(\s*[=:]\s*)\d{4,5}(\s*(?:[;#].*)?)$", m =>
                m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + loginPort.ToString() + m.Groups[4].Value);
        }

        private static string ReplacePathVariants(string text, string oldPath, string newPath)
        {
            // 路径变体替换
            var pairs = new[]
            {
                new[] { oldPath, newPath },
                new[] { oldPath.Replace('\\', '/'), newPath.Replace('\\', '/') },
                new[] { oldPath.Replace("\\", "\\\\"), newPath.Replace("\\", "\\\\") },
                new[] { @"\\?\" + oldPath, @"\\?\" + newPath },
                new[] { @"\??\" + oldPath, @"\??\" + newPath }
            };
            // Each spelling is escaped and matched case-insensitively. The replacement comes from
            // a delegate, so a '$' in the new path is not read as a substitution. A doubled
            // spelling such as D:\\Tpl is not hit by the plain pair, because the characters after
            // "D:\" differ, which is why it has its own pair.
            foreach (var pair in pairs)
                text = Regex.Replace(text, Regex.Escape(pair[0]), _ => pair[1], RegexOptions.IgnoreCase);
            return text;
        }

        // 把服务端路径键的绝对路径值统一改到目标区，而不是只替换前缀命中的值。
        // 根目录键直接指向新区根目录；文件/子目录键先校验新区是否存在对应文件/目录，
        // 存在才改；不存在的保留原值并计入自检。
        private static readonly string[] RootDirKeys = { "GameDirectory", "GameDir", "ServerDir", "MirDir", "ServerPath", "M2Path", "MirServerDir", "MirServerPath", "游戏目录", "服务端目录", "服务端路径" };
        /// <summary>
        /// File keys are resolved by LocateFile using only the old value's file name.
        /// </summary>
        private static readonly string[] FilePathKeys = { "AccessFileName", "HeroDBPath", "DBPath", "SqliteDBFile", "SqliteDb", "DataFilePath", "MdbFile", "数据库路径" };
        /// <summary>
        /// Sub-folder keys are resolved by LocateSubDir, which strips leading folders one at a
        /// time.
        /// </summary>
        private static readonly string[] SubDirKeys = { "EnvirPath", "ScriptDir", "ScriptPath", "LogPath", "LogDir", "ConfigPath", "UpdateDir", "ClientPath", "BackupPath", "脚本目录" };

        // 匹配简单 key=value（不吃跨行/注释行，避免把 "setup" 这类自由文本也当成值改写）
        private static readonly Regex IniKeyLine = new Regex(@"(?im)^(\s*)([A-Za-z_\u4e00-\u9fa5][\w\.]*)([ \t]*[=:][ \t]*)([^\r\n]*)");

        /// <summary>
        /// Only keys in the three lists with an absolute value outside the target are rewritten,
        /// and only when the equivalent target location exists. "GameDir = C:\X" becomes the target
        /// root plus a trailing backslash; unknown keys, relative values and unresolved paths keep
        /// the original line.
        /// </summary>
        private static string ApplyServerPathKeys(string text, string tgtNorm)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // 先校验再改写；原值带双引号时保留两端引号。
            return IniKeyLine.Replace(text, m =>
            {
                string key = m.Groups[2].Value;
                string valOuter = m.Groups[4].Value;
                // The value is compared without surrounding spaces or quotes, so "\"D:\Old\"" and
                // D:\Old are handled alike.
                string val = valOuter.Trim().Trim('"');
                if (!IsAbsolutePath(val)) return m.Value;                       // 仅处理绝对路径
                if (val.StartsWith(tgtNorm, StringComparison.OrdinalIgnoreCase)) return m.Value; // 已是目标区
                // 判断是否为服务端路径键
                string fixedVal = null;
                if (KeyIn(key, RootDirKeys)) fixedVal = tgtNorm + "\\";
                else if (KeyIn(key, FilePathKeys)) fixedVal = LocateFile(tgtNorm, val);
                else if (KeyIn(key, SubDirKeys)) fixedVal = LocateSubDir(tgtNorm, val);
                else return m.Value;                                              // 非服务端路径键不碰
                if (string.IsNullOrEmpty(fixedVal)) return m.Value;               // 新区无此文件/目录则不改
                // When trimming removed quotes, the new value is wrapped in quotes again; spaces
                // that followed the old value are not kept.
                string q = val != valOuter.Trim() ? "\"" : "";                   // 还原两端引号
                return m.Groups[1].Value + key + m.Groups[3].Value + q + fixedVal + q;
            });
        }

        /// <summary>
        /// Comparison is case-insensitive and ignores spaces around the captured key.
        /// </summary>
        private static bool KeyIn(string key, string[] keys)
        {
            foreach (var k in keys) if (string.Equals(k, key.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Only a letter, a colon and a slash or backslash ("C:\", "C:/") or a leading "\\" count.
        /// "C:" and "C:foo" are rejected.
        /// </summary>
        private static bool IsAbsolutePath(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length < 3) return false;
            if (v.StartsWith(@"\\", StringComparison.Ordinal)) return true; // UNC
            return char.IsLetter(v[0]) && v[1] == ':' && (v[2] == '\\' || v[2] == '/');
        }

        // 在新区根目录先按"原文件名"查找；未命中再在所有子目录中按文件名查找。
        private static string LocateFile(string root, string oldValue)
        {
            // Keeps only the last path segment. For example, D:\Old\DB\Hero.DB looks for Hero.DB
            // at the root, then anywhere below it.
            string name = oldValue.TrimEnd('\\', '/');
            var lastSep = name.LastIndexOfAny(new[] { '\\', '/' });
            name = lastSep >= 0 ? name.Substring(lastSep + 1) : name;
            if (name.Length == 0) return null;
            try
            {
                var candidate = Net35.Combine(root, name);
                if (File.Exists(candidate)) return candidate;
                // The first hit in GetFiles order is returned; a search error falls through to
                // null.
                foreach (var f in Directory.GetFiles(root, name, SearchOption.AllDirectories)) return f;
            }
            catch { }
            return null;
        }

        // 逐级去掉最左侧目录，尝试定位等价子目录（如 Envir/DataBase），
        // 避免把子路径键改写成一个不存在的假目录。
        private static string LocateSubDir(string root, string oldValue)
        {
            // For D:\Old\Mir200\Envir\DataBase, the loop tries root\Old\Mir200\Envir\DataBase,
            // then root\Mir200\Envir\DataBase, root\Envir\DataBase and root\DataBase. Starting at
            // i=1 skips the drive, so the root itself is never returned. A file at that spot also
            // counts.
            var parts = oldValue.TrimEnd('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < parts.Length; i++)
            {
                var cand = Net35.Combine(root, string.Join("\\", parts, i, parts.Length - i));
                try { if (Directory.Exists(cand) || File.Exists(cand)) return cand; } catch { }
            }
            return null;
        }

        // 自检：统计"仍指向其他盘"的服务端路径键（即新区没找到等价文件/目录而未改写的）
        private static int CountStalePathKeys(string text, string tgtNorm)
        {
            // Uses the same key lists and absolute-path test as ApplyServerPathKeys, so it counts
            // exactly the path keys that were left outside the target, one per key line.
            int n = 0;
            foreach (Match m in IniKeyLine.Matches(text))
            {
                string key = m.Groups[2].Value;
                if (!(KeyIn(key, RootDirKeys) || KeyIn(key, FilePathKeys) || KeyIn(key, SubDirKeys))) continue;
                string val = m.Groups[4].Value.Trim().Trim('"');
                if (!IsAbsolutePath(val)) continue;
                if (!val.StartsWith(tgtNorm, StringComparison.OrdinalIgnoreCase)) n++;
            }
            return n;
        }

        private static string ApplyZoneName(string text, string zoneName)
        {
            var namePattern = "ServerName|GameName|GameServerName|服务器名|游戏名|区名|Title|Caption|ServerTitle|ServerCaption|GameCaption";
            // Doubling '$' keeps zone names like "A$1" literal, since the replacement string would
            // otherwise treat $1 as a group reference.
            var replacement = "${1}" + zoneName.Replace("$", "$$");
            // Everything after the separator is replaced, including any trailing comment. "Title =
            // Old ;x" becomes "Title = " followed by the zone name.
            text = Regex.Replace(text, @"(?m)^([ \t]*(" + namePattern + @")[ \t]*[=:][ \t]*)[^\r\n]+", replacement, RegexOptions.IgnoreCase);
            // This pattern also accepts a full-width colon as the separator.
            text = Regex.Replace(text, @"(?m)^([ \t]*服务器名称[ \t]*[=:：][ \t]*)[^\r\n]+", replacement, RegexOptions.IgnoreCase);
            // HGE / Blue / Legend 系列
            text = Regex.Replace(text, @"(?im)^([ \t]*server\.(?:title|name|caption)[ \t]*[=:][ \t]*)[^\r\n]+", replacement);
            text = Regex.Replace(text, @"(?im)^([ \t]*HGEServerName[ \t]*[=:][ \t]*)[^\r\n]+", replacement);
            text = Regex.Replace(text, @"(?im)^([ \t]*(?:Blue|Legend)(?:Server)?Name[ \t]*[=:][ \t]*)[^\r\n]+", replacement);
            return text;
        }

        private static void BackupConfig(string file, string root, string backupRoot)
        {
            // The backup keeps the file's relative path and adds ".bak". Within one backup folder
            // only the first copy is kept and never overwritten.
            var relative = file.Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            var dst = Net35.Combine(backupRoot, relative + ".bak");
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            if (!File.Exists(dst)) File.Copy(file, dst, true);
        }

        private static IEnumerable<string> SafeFiles(string root, string pattern)
        {
            // This is all or nothing: any error during the recursive search yields an empty
            // sequence, not a partial list.
            try { return Directory.GetFiles(root, pattern, SearchOption.AllDirectories); } catch { return Enumerable.Empty<string>(); }
        }

        private static IEnumerable<string> SafeDirs(string root)
        {
            try { return Directory.GetDirectories(root, "*", SearchOption.AllDirectories); } catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Names without ".exe", because Process.ProcessName carries no extension. StopZone uses
        /// this list as its name filter.
        /// </summary>
        private static readonly string[] ProcessNames = { "M2Server", "RunGate", "LoginGate", "GameGate", "DBServer", "LoginSrv", "LogServer", "GameCenter", "GameOfMir", "SelGate", "Rungate", "996Login", "996M2Server" };
    }
}
