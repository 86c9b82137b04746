/*
 * Plain data shapes for an ads reply: a list of items, each with an on/off flag, a placement, text
 * and a link, plus fallback text and link; the lower-case property names match the JSON keys
 * directly.
 */
using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    public class AdItem
    {
        public bool enabled { get; set; }
        public string placement { get; set; }
        public string text { get; set; }
        public string link_url { get; set; }
    }

    public class AdsDefaults
    {
        public string text { get; set; }
        public string link_url { get; set; }
    }

    public class AdsResponse
    {
        public List<AdItem> ads { get; set; }
        public AdsDefaults defaults { get; set; }
    }
}
