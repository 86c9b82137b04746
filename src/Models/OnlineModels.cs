/*
 * JSON shapes for the platform's about information and contact entries, and the cache record that
 * OnlinePlatformService stores in platform-cache.json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShortcutToolkit.Models
{
    public class OnlineAboutDto
    {
        /// <summary>
        /// JsonProperty maps the lower-case and snake_case keys onto PascalCase properties.
        /// </summary>
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("website")] public string Website { get; set; }
    }

    public class OnlineContactDto
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("link_url")] public string LinkUrl { get; set; }
    }

    public class OnlinePlatformCache
    {
        public OnlineAboutDto About { get; set; }
        /// <summary>
        /// Starts as an empty list, so a freshly built cache can be enumerated without a null
        /// check.
        /// </summary>
        public List<OnlineContactDto> Contacts { get; set; } = new List<OnlineContactDto>();
    }
}
