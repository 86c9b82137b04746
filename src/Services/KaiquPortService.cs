using System;
using System.Collections.Generic;

namespace ShortcutToolkit.Services
{
    public class MirPortSet
    {
        public int LoginListPort { get; set; }
        public List<int> AllPorts { get; } = new List<int>();
    }

    public static class KaiquPortService
    {
        public static MirPortSet ParseTemplate(string templateDir) { throw new NotImplementedException(); }
        public static Dictionary<int, int> BuildPortMap(MirPortSet set, int baseLoginPort, int zoneIndex, int portBlockStep) { throw new NotImplementedException(); }
        public static void ApplyPortMapToText(ref string text, Dictionary<int, int> map) { throw new NotImplementedException(); }
        public static bool IsConfigExt(string ext) { throw new NotImplementedException(); }
        public static bool IsRuntimeLogDirectory(string name) { throw new NotImplementedException(); }
    }
}
