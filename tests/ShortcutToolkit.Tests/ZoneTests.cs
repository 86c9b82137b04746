/*
 * Exercises KaiquService and KaiquPortService. They copy a server template into numbered zone
 * folders, rewrite its ports, names, IP and root paths, back up the originals, detect the engine
 * type, and start and stop each zone's GameCenter.exe. MakeTemplate builds the template on disk
 * with a GBK-encoded !Setup.txt, INI files and a Log folder, and it compiles GameCenter.exe from C
 * source with gcc, so these tests need gcc on the path. The last test checks that planning marks a
 * zone whose port is already in use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    public class ZoneTests
    {
        /// <summary>
        /// Code page 936 is GBK, the encoding !Setup.txt is written and read in.
        /// </summary>
        private static readonly Encoding Gbk = Encoding.GetEncoding(936);

        /// <summary>A small GOM template: GBK !Setup.txt, LoginGate.ini, a log folder the patch must skip.</summary>
        private static string MakeTemplate(string root)
        {
            string tpl = Path.Combine(root, "tpl");
            Directory.CreateDirectory(Path.Combine(tpl, "Mir200", "Log"));
            Directory.CreateDirectory(Path.Combine(tpl, "LoginGate"));
            // The template's ports are DB 6000 and gate 5000 in !Setup.txt, server 5500 and gate
            // 7000 in LoginGate.ini, and LoginPort 7000 in Logsrv.ini. 7000 is the login port that
            // the shifts are measured from.
            File.WriteAllBytes(Path.Combine(tpl, "Mir200", "!Setup.txt"), Gbk.GetBytes("[Server]\r\nServerName=模板区\r\nDBPort=6000\r\nGatePort=5000\r\nGOMDBFolder=GOMDB\r\nShowTitle=1\r\nServerTitle=\r\nGameDir=E:\\Old\\Mir\r\n"));
            File.WriteAllText(Path.Combine(tpl, "LoginGate", "LoginGate.ini"), "[LoginGate]\r\nServerAddr=127.0.0.1\r\nServerPort=5500\r\nGatePort=7000\r\n");
            File.WriteAllText(Path.Combine(tpl, "Mir200", "Log", "run.txt"), "GatePort=7000\r\n");
            Directory.CreateDirectory(Path.Combine(tpl, "LoginSrv"));
            File.WriteAllText(Path.Combine(tpl, "LoginSrv", "Logsrv.ini"), "[Setup]\r\nLoginPort=7000\r\n");
            // the controller stand-in, built from stubs/zone/GameCenter.c
            var repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(repo.FullName, "stubs", "zone"))) repo = repo.Parent;
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-o \"" + Path.Combine(tpl, "GameCenter.exe") + "\" \""
                + Path.Combine(repo.FullName, "stubs", "zone", "GameCenter.c") + "\"") { UseShellExecute = false })) gcc.WaitForExit();
            return tpl;
        }

        [Fact]
        public void RunBatch_PatchesPortsNamesIp_BacksUp_Overwrites_AndRefusesEmptyName()
        {
            string root = TestEnv.UseTempDataDir();
            string tpl = MakeTemplate(root);
            string outDir = Path.Combine(root, "out");
            // A local function hands out fresh job objects on every call, so reruns do not share
            // state. The third job has a blank name and no IP.
            List<KaiquJob> Jobs() => new List<KaiquJob>
            {
                new KaiquJob { ZoneName = "新区1", TargetDir = Path.Combine(outDir, "mir1"), GatePort = 7100, ServerIp = "192.0.2.10", Engine = "GOM V1" },
                new KaiquJob { ZoneName = "新区2", TargetDir = Path.Combine(outDir, "mir2"), GatePort = 7100, ServerIp = "192.0.2.10", Engine = "GOM V1" },
                new KaiquJob { ZoneName = " ", TargetDir = Path.Combine(outDir, "mir3"), GatePort = 7100 }
            };
            var log = new List<string>();
            // The arguments are the jobs, the template, base login port 7100, a per-zone step of
            // 10, no overwrite, and a log sink. The batch is still Ok as a whole while the
            // blank-name job only logs and creates no folder.
            var r = KaiquService.RunBatch(Jobs(), tpl, 7100, 10, false, log.Add);
            Assert.True(r.Ok, r.Message);
            Assert.Contains(log, l => l.Contains("请填写新区名称"));
            Assert.False(Directory.Exists(Path.Combine(outDir, "mir3")));

            // zone 2: login 7000 → 7100 plus one step of 10
            string gate = File.ReadAllText(Path.Combine(outDir, "mir2", "LoginGate", "LoginGate.ini"));
            // The base of 7100 shifts every port by +100, and zone 2 adds one step of 10:
            // 7000→7110, 5500→5610, 6000→6110, 5000→5110.
            Assert.Contains("GatePort=7110", gate);
            Assert.Contains("ServerPort=5610", gate);
            Assert.Contains("ServerAddr=192.0.2.10", gate);
            string setup = Gbk.GetString(File.ReadAllBytes(Path.Combine(outDir, "mir2", "Mir200", "!Setup.txt")));
            Assert.Contains("ServerName=新区2\r\nDBPort", setup);
            Assert.Contains("LoginPort=7110", File.ReadAllText(Path.Combine(outDir, "mir2", "LoginSrv", "Logsrv.ini")));
            Assert.Contains("DBPort=6110", setup);
            Assert.Contains("GatePort=5110", setup);
            // only whole name keys take the zone name; a CRLF root path key points at the zone
            Assert.Contains("ShowTitle=1\r\nServerTitle=\r\nGameDir=" + Path.Combine(outDir, "mir2") + "\\\r\n", setup);
            // Zone 1 adds no step, so its gate port moves only from 7000 to 7100.
            Assert.Contains("GatePort=7100", File.ReadAllText(Path.Combine(outDir, "mir1", "LoginGate", "LoginGate.ini")));
            // Files under Mir200/Log are copied but left unpatched.
            Assert.Equal("GatePort=7000\r\n", File.ReadAllText(Path.Combine(outDir, "mir1", "Mir200", "Log", "run.txt")));
            // The backup folder keeps the pre-patch text of each patched file under a .bak name.
            string bak = Directory.GetFiles(Path.Combine(outDir, "mir2", KaiquService.BackupDirName), "!Setup.txt.bak", SearchOption.AllDirectories).Single();
            Assert.Contains("ServerName=模板区", Gbk.GetString(File.ReadAllBytes(bak)));

            // again without 覆盖: both kept; with 覆盖: replaced, no .old- folder left behind
            File.WriteAllText(Path.Combine(outDir, "mir1", "marker.txt"), "x");
            // Without overwrite, the existing target folders make the batch fail. With overwrite,
            // they are replaced: the marker file is gone and no extra folder is left.
            Assert.False(KaiquService.RunBatch(Jobs().Take(2).ToList(), tpl, 7100, 10, false).Ok);
            Assert.True(KaiquService.RunBatch(Jobs().Take(2).ToList(), tpl, 7100, 10, true).Ok);
            Assert.False(File.Exists(Path.Combine(outDir, "mir1", "marker.txt")));
            Assert.Equal(new[] { "mir1", "mir2" }, Directory.GetDirectories(outDir).Select(Path.GetFileName).OrderBy(n => n).ToArray());

            // 启动 then 停止: each zone's controller is stopped, a sibling mir10's is not
            Directory.CreateDirectory(Path.Combine(outDir, "mir10"));
            // mir1 is a string prefix of mir10, so stopping mir1 must match on whole folder paths.
            File.Copy(Path.Combine(tpl, "GameCenter.exe"), Path.Combine(outDir, "mir10", "GameCenter.exe"));
            var dirs = new[] { "mir1", "mir2", "mir10" }.Select(d => Path.Combine(outDir, d)).ToList();
            Assert.True(KaiquService.StartBatch(dirs).Ok);
            log.Clear();
            Assert.Equal("已停止 1 个进程", KaiquService.StopZone(dirs[0], log.Add).Message);
            // Each stopped process is logged with its name and full executable path.
            Assert.Equal("已停止: GameCenter - " + Path.Combine(dirs[0], "GameCenter.exe"), log.Single());
            Assert.Equal("已停止 1 个进程", KaiquService.StopZone(dirs[1]).Message);
            // mir10's controller survives the earlier stops and is stopped only here.
            Assert.Equal("已停止 1 个进程", KaiquService.StopZone(dirs[2]).Message);
        }

        private static string Detect(string root, string name, params string[] files)
        {
            string dir = Path.Combine(root, name);
            // Each spec is "relative path|content", and a spec without the bar gets the content
            // "x".
            foreach (var f in files)
            {
                var parts = f.Split('|');
                string path = Path.Combine(dir, parts[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, parts.Length > 1 ? parts[1] : "x");
            }
            // The folder is created even when no files are given, so detection always has a folder
            // to scan.
            Directory.CreateDirectory(dir);
            return KaiquService.DetectEngine(dir);
        }

        [Fact]
        public void DetectEngine_SetupMarkersFirst_ThenFileRulesInOrder()
        {
            string root = TestEnv.UseTempDataDir();
            // Markers in !Setup.txt are checked first, so GOMDBFolder wins over 996M2Server.exe.
            Assert.Equal("GOM V1", Detect(root, "a", "Mir200/!Setup.txt|GOMDBFolder=D:\\GOMDB", "996M2Server.exe"));
            Assert.Equal("GOM V1", Detect(root, "b", "Mir200/!Setup.txt|GameOfMir GOM2MainPath=x"));
            // With no marker in !Setup.txt the file rules run in order, and 996M2Server.exe is
            // matched before LFGate.ini.
            Assert.Equal("996PC", Detect(root, "c", "Mir200/!Setup.txt|plain", "996M2Server.exe", "LFGate.ini"));
            Assert.Equal("LF引擎", Detect(root, "d", "LFGate.ini", "HGEStart.exe"));
            Assert.Equal("GOM2 V2", Detect(root, "e", "Envir/x.txt", "GOM2DB/y.txt"));
            // When no rule matches, the result is the text "自动识别失败", not null.
            Assert.Equal("自动识别失败", Detect(root, "f", "Mir200/readme.txt"));
        }

        [Fact]
        public void PortMap_ShiftsToBaseLogin_AddsZoneStep_NeverRemapsTwice()
        {
            var set = new MirPortSet { LoginListPort = 7000 };
            set.AllPorts.AddRange(new[] { 7000, 7010, 5500 });
            // The offset is base minus login plus zone times step: 7100 − 7000 + 2 × 10 = 120. So
            // 7000, 7010 and 5500 map to 7120, 7130 and 5620.
            var map = KaiquPortService.BuildPortMap(set, 7100, 2, 10);
            Assert.Equal(new[] { 7120, 7130, 5620 }, set.AllPorts.Select(p => map[p]).ToArray());

            var same = KaiquPortService.BuildPortMap(set, 7000, 0, 10);
            // With zone 0 and the base equal to the login port, every port maps to itself.
            Assert.True(same.All(kv => kv.Key == kv.Value));
            var noLogin = new MirPortSet();
            noLogin.AllPorts.Add(5500);
            // With no login port only the zone step applies: 5500 + 1 × 10 = 5510.
            Assert.Equal(5510, KaiquPortService.BuildPortMap(noLogin, 7100, 1, 10)[5500]);

            string text = "GatePort=7000\r\nServerPort = 7010 ; main\r\nTitle=7000\r\nMaxPort=9999\r\n";
            // The map built from base 7010 shifts every port by +10. ServerPort 7010 becomes 7020,
            // not 7030, so each value is replaced only once. Title=7000 is left alone, as are
            // ports missing from the map. Spacing and the trailing "; main" are kept.
            KaiquPortService.ApplyPortMapToText(ref text, KaiquPortService.BuildPortMap(set, 7010, 0, 0));
            Assert.Equal("GatePort=7010\r\nServerPort = 7020 ; main\r\nTitle=7000\r\nMaxPort=9999\r\n", text);
        }

        [Fact]
        public void Plan_MarksZoneWithListeningPortAsConflict()
        {
            string root = TestEnv.UseTempDataDir();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                using (var form = new KaiquForm())
                {
                    // The form's private config is read by reflection and edited in place before
                    // Plan runs.
                    var cfg = (KaiquConfig)typeof(KaiquForm).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    cfg.ZoneName = "新区";
                    cfg.OutputRoot = root;
                    // GatePort is two below the listening port and the block step is 3. The
                    // asserts expect zone 1's ports to include the listening port and zone 2's
                    // ports, shifted by one step, not to.
                    cfg.GatePort = port - 2;
                    cfg.PortBlockStep = 3;
                    cfg.BatchCount = 2;
                    // Plan returns one plan per BatchCount, with the zones named with a number
                    // suffix and placed in mir folders numbered from 1 under OutputRoot.
                    var plans = (List<LfZonePlan>)typeof(KaiquForm).GetMethod("Plan", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                    Assert.Equal(new[] { "新区1", "新区2" }, plans.Select(p => p.ZoneName).ToArray());
                    Assert.Equal(Path.Combine(root, "mir2"), plans[1].TargetDir);
                    Assert.Contains(port, plans[0].ConflictPorts);
                    Assert.Equal("端口冲突", plans[0].StatusText);
                    Assert.DoesNotContain(port, plans[1].ConflictPorts);
                }
            }
            finally { listener.Stop(); }
        }
    }
}
