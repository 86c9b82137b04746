using System;
using System.Collections.Generic;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class ServerStorage
    {
        public static List<ServerEntry> Load() { throw new NotImplementedException(); }
        public static void Save(List<ServerEntry> servers) { throw new NotImplementedException(); }
    }
}
