/*
 * Supplies the version and website shown in dialog titles. It reads them once from the about data
 * returned by OnlinePlatformService.LoadCache and falls back to the built-in constants.
 * ResolveOnce uses double-checked locking, and a non-null _version is the signal that both values
 * are ready. SanitizeDomain rewrites the listed retired domains to the current site.
 */
using System;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>统一对话框标题：优先在线 about，失败用内置默认（版本 1.1，内置官网）。</summary>
    public static class AppTitle
    {
        public const string DefaultVersion = "1.1";
        public const string DefaultWebsite = "www.toolkit-home.example";
        public const string DefaultContact = "QQ: 000000";
        /// <summary>
        /// Guards the one-time resolution so that concurrent first reads load the cache only once.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static string _version;
        private static string _website;

        /// <summary>把历史下线/改名的官网域名统一替换为当前官网域名。</summary>
        public static string SanitizeDomain(string value)
        {
            if (Net35.IsWhite(value))
            {
                return value;
            }

            string site = value.Trim();
            // Values containing either of these two hosts are returned trimmed, and every
            // replacement below is skipped.
            if (site.IndexOf("gj.legacy-a.example", StringComparison.OrdinalIgnoreCase) >= 0
                || site.IndexOf("gj.legacy-b.example", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return site;
            }

            site = ReplaceIgnoreCase(site, "www.legacy-a.example", DefaultWebsite);
            site = ReplaceIgnoreCase(site, "www.legacy-b.example", DefaultWebsite);
            site = ReplaceIgnoreCase(site, "legacy-a.example", "toolkit-home.example");
            site = ReplaceIgnoreCase(site, "legacy-b.example", "toolkit-home.example");
            return site;
        }

        private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
        {
            int index;
            // Each pass searches again from the start of the string; the loop ends because none of
            // the replacement texts used here contains the text being searched for.
            while ((index = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                input = input.Remove(index, oldValue.Length).Insert(index, newValue);
            }

            return input;
        }

        public static string Version
        {
            get { ResolveOnce(); return _version ?? DefaultVersion; }
        }

        public static string Website
        {
            get { ResolveOnce(); return _website ?? DefaultWebsite; }
        }

        public static string Header(string toolName)
        {
            return toolName + " v" + Version + " 官网:" + Website;
        }

        private static void ResolveOnce()
        {
            if (_version != null) return;
            lock (SyncRoot)
            {
                if (_version != null) return;
                string v = DefaultVersion;
                string w = DefaultWebsite;
                try
                {
                    // Only the About block is used, and any exception leaves the built-in defaults
                    // in place.
                    var cache = new OnlinePlatformService().LoadCache();
                    OnlineAboutDto a = cache != null ? cache.About : null;
                    if (a != null)
                    {
                        // Keeps only major.minor after dropping a leading v. Example: "v2.3.7"
                        // becomes "2.3", and "5" stays "5".
                        string ver = (a.Version ?? "").Trim().TrimStart('v', 'V');
                        if (ver.Length > 0)
                        {
                            var parts = ver.Split('.');
                            v = parts.Length >= 2 ? parts[0] + "." + parts[1] : ver;
                        }
                        if (!Net35.IsWhite(a.Website)) w = SanitizeDomain(a.Website) ?? DefaultWebsite;
                    }
                }
                catch { }
                // _website is assigned before _version because readers skip the lock once _version
                // is non-null.
                _website = w;
                _version = v;
            }
        }
    }
}
