/*
 * Reads and writes the platform's about information and contacts as a single JSON cache in the
 * data folder. LoadCache never throws, and SaveCache replaces the whole file through
 * AtomicFile.Write with freshly serialized JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>The platform's about and contacts, cached in platform-cache.json in the data folder.</summary>
    public class OnlinePlatformService
    {
        private static string CachePath => Net35.Combine(AppPaths.DataDir, "platform-cache.json");

        /// <summary>Null when the cache is missing or unreadable.</summary>
        public OnlinePlatformCache LoadCache()
        {
            try
            {
                if (File.Exists(CachePath))
                    return JsonConvert.DeserializeObject<OnlinePlatformCache>(File.ReadAllText(CachePath, Encoding.UTF8));
            }
            catch { }
            return null;
        }

        public void SaveCache(OnlineAboutDto about, List<OnlineContactDto> contacts)
        {
            // A null contact list is stored as an empty one, so a later load gets [] rather than
            // null.
            var cache = new OnlinePlatformCache { About = about, Contacts = contacts ?? new List<OnlineContactDto>() };
            string json = JsonConvert.SerializeObject(cache, Formatting.Indented);
            // The JSON is serialized before the write starts, so the callback only writes finished
            // text to the temporary path.
            AtomicFile.Write(CachePath, temp => File.WriteAllText(temp, json, Encoding.UTF8));
        }
    }
}
