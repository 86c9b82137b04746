using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ShortcutToolkit.Services
{
    public class MirPortSet
    {
        public int LoginListPort { get; set; }
        public List<int> AllPorts { get; } = new List<int>();
    }

    public static class KaiquPortService
    {
        private static readonly HashSet<string> ConfigExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ini", ".txt", ".cfg", ".conf", ".json", ".xml" };
        private static readonly HashSet<string> LogDirNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Log", "Logs" };

        // 端口键：键名以 Port/PORT 结尾（可带序号，如 GatePort1），值为纯数字，可跟 ; 或 # 注释
        private static readonly Regex PortKeyLine = new Regex(@"(?m)^(\s*([A-Za-z_][\w\.]*?(?:Port|PORT)\d*)\s*[=:]\s*)(\d{1,5})(?=\s*(?:[;#].*)?\r?$)");

        /// <summary>
        /// Collects the distinct values of port keys in the template's text configs. The login
        /// port is the first LoginListPort/LoginPort value, else the GatePort of a LoginGate
        /// config, else 0. A missing folder gives an empty set, and Run then reports it.
        /// </summary>
        public static MirPortSet ParseTemplate(string templateDir)
        {
            var set = new MirPortSet();
            if (Net35.IsWhite(templateDir) || !Directory.Exists(templateDir)) return set;
            int loginKey = 0, loginGate = 0;
            var root = Path.GetFullPath(templateDir).TrimEnd('\\', '/');
            var files = Directory.GetFiles(root, "*.*", SearchOption.AllDirectories)
                .Where(f => IsConfigExt(Path.GetExtension(f))
                && f.IndexOf(KaiquService.BackupDirName, StringComparison.OrdinalIgnoreCase) < 0
                && !f.Substring(root.Length).Split('\\', '/').Any(IsRuntimeLogDirectory)
                && !TextEncodingService.IsLikelyBinary(f, 4096))
                .OrderBy(f => f, StringComparer.Ordinal);
            foreach (var file in files)
            {
                bool isLoginGate = file.IndexOf("LoginGate", StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (Match m in PortKeyLine.Matches(TextEncodingService.ReadAllText(file)))
                {
                    int port = int.Parse(m.Groups[3].Value);
                    if (port < 1 || port > 65535) continue;
                    if (!set.AllPorts.Contains(port)) set.AllPorts.Add(port);
                    string key = m.Groups[2].Value;
                    if (loginKey == 0 && (key.Equals("LoginListPort", StringComparison.OrdinalIgnoreCase) || key.Equals("LoginPort", StringComparison.OrdinalIgnoreCase))) loginKey = port;
                    if (loginGate == 0 && isLoginGate && key.Equals("GatePort", StringComparison.OrdinalIgnoreCase)) loginGate = port;
                }
            }
            set.LoginListPort = loginKey > 0 ? loginKey : loginGate;
            return set;
        }

        /// <summary>
        /// Every template port moves by the same shift: from the template's login port to
        /// baseLoginPort (none when the template has no login port), plus zoneIndex × portBlockStep.
        /// </summary>
        public static Dictionary<int, int> BuildPortMap(MirPortSet set, int baseLoginPort, int zoneIndex, int portBlockStep)
        {
            int shift = (set.LoginListPort > 0 ? baseLoginPort - set.LoginListPort : 0) + zoneIndex * portBlockStep;
            var map = new Dictionary<int, int>();
            foreach (var port in set.AllPorts) map[port] = port + shift;
            return map;
        }

        /// <summary>
        /// Replaces each port key's value by its mapped port in one pass, so a value that maps onto
        /// another template port is not mapped again.
        /// </summary>
        public static void ApplyPortMapToText(ref string text, Dictionary<int, int> map)
        {
            text = PortKeyLine.Replace(text, m =>
            {
                int mapped;
                return map.TryGetValue(int.Parse(m.Groups[3].Value), out mapped) ? m.Groups[1].Value + mapped : m.Value;
            });
        }

        public static bool IsConfigExt(string ext)
        {
            return ConfigExts.Contains(ext ?? "");
        }

        public static bool IsRuntimeLogDirectory(string name)
        {
            return LogDirNames.Contains(name ?? "");
        }
    }
}
