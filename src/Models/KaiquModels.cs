/*
 * Plain data classes for zone generation. KaiquConfig holds the entered settings: engine, template
 * and output locations, IP, base ports, port step, batch size and limits. KaiquJob holds the
 * values for one zone, such as its base and target directories, ports and zone index.
 */
namespace ShortcutToolkit.Models
{
    public class KaiquConfig
    {
        public string Engine { get; set; } = "GOM";
        public string TemplatePath { get; set; } = "";
        public string OutputRoot { get; set; } = "";
        public string ZoneName { get; set; } = "";
        public string OutputDirPrefix { get; set; } = "mir";
        public string ServerIp { get; set; } = "127.0.0.1";
        public int GatePort { get; set; } = 7000;
        public int DbPort { get; set; } = 7001;
        public int LoginPort { get; set; } = 7002;
        public int PortBlockStep { get; set; } = 1;
        public int BatchCount { get; set; } = 1;
        public int MaxOnline { get; set; } = 5000;
        public int RunGateCount { get; set; } = 1;
        /// <summary>
        /// Defaults to 120 here and in KaiquJob, while LfZonePlan defaults its own AutoStartDelay
        /// to 60.
        /// </summary>
        public int AutoStartDelay { get; set; } = 120;
        public bool Overwrite { get; set; } = false;
        public bool SkipBigResources { get; set; } = false;
    }

    public class KaiquJob
    {
        public string Engine { get; set; } = "";
        public string BaseDir { get; set; } = "";
        public string ZoneName { get; set; } = "";
        public string TargetDir { get; set; } = "";
        public int GatePort { get; set; }
        public int DbPort { get; set; }
        public int LoginPort { get; set; }
        /// <summary>
        /// LoginListPort has no counterpart in KaiquConfig and no initializer, so it stays 0 unless
        /// assigned.
        /// </summary>
        public int LoginListPort { get; set; }
        public int PortBlockStep { get; set; } = 1;
        public string ServerIp { get; set; } = "127.0.0.1";
        public int MaxOnline { get; set; } = 5000;
        public int RunGateCount { get; set; } = 1;
        public int AutoStartDelay { get; set; } = 120;
        /// <summary>
        /// No initializer, so it starts at 0.
        /// </summary>
        public int ZoneIndex { get; set; }
        public bool Overwrite { get; set; }
        public bool SkipBigResources { get; set; }
    }
}
