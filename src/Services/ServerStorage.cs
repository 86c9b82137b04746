using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>The local server list in servers.json, in the user's order; empty when the file is missing.</summary>
    public static class ServerStorage
    {
        public static List<ServerEntry> Load()
        {
            if (!File.Exists(AppPaths.ServersPath)) return new List<ServerEntry>();
            return JsonConvert.DeserializeObject<List<ServerEntry>>(File.ReadAllText(AppPaths.ServersPath, Encoding.UTF8)) ?? new List<ServerEntry>();
        }

        public static void Save(List<ServerEntry> servers)
        {
            string json = JsonConvert.SerializeObject(servers, Formatting.Indented);
            AtomicFile.Write(AppPaths.ServersPath, temp => File.WriteAllText(temp, json, Encoding.UTF8));
        }
    }
}
