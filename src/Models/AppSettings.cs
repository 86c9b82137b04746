/*
 * Plain settings record whose initializers supply the defaults: auto start off, update check on,
 * screen lock after 15 idle minutes, clipboard cleared after 60 seconds and cloud sync set to
 * "manual". Values left unset stay null.
 */
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    public class AppSettings
    {
        public bool AutoStart { get; set; } = false;
        public bool CheckUpdatesOnStartup { get; set; } = true;
        public bool NotifyDiskCheck { get; set; } = true;
        public bool NotifyNetCheck { get; set; } = true;
        public bool UsePingFirst { get; set; } = true;
        public int LockIdleMinutes { get; set; } = 15;
        /// <summary>
        /// Hash and salt are held as strings with no default, so both are null until something
        /// assigns them.
        /// </summary>
        public string MasterPasswordHash { get; set; }
        public string MasterPasswordSalt { get; set; }
        public string CloudDisabledAt { get; set; }
        public string CloudDisabledMessage { get; set; }
        public string LastPopupKey { get; set; }
        public string LastPopupAtUtc { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null, so lookups and additions work on a fresh
        /// instance.
        /// </summary>
        public Dictionary<string, int> DailyAdShowCounts { get; set; } = new Dictionary<string, int>();
        public string LastAdDate { get; set; } = "";
        public bool DoubleClickConnect { get; set; } = true;
        public int ClipboardClearSeconds { get; set; } = 60;
        public string CloudSyncMode { get; set; } = "manual";
        public bool NotifyOfflineOnAutoCheck { get; set; } = false;
        public long LastStartupAdId { get; set; } = 0;
    }
}
