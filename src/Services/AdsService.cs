/*
 * Fetches ticker ads and default ad settings from a list of API base URLs. It tries each URL in
 * order and stops at the first one that returns usable data. Each request uses a fresh HttpClient
 * with the clamped timeout and blocks the calling thread; the Async variants only move that
 * blocking work onto the thread pool. Responses are parsed leniently: a bare array, an object
 * wrapped in "data", or a plain object are all accepted, and an explicit success:false counts as
 * no data. Any defaults seen are kept in LastDefaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>从广告接口拉取轮播广告。</summary>
    public class AdsService
    {
        private readonly List<string> _apiUrls;
        private readonly string _softwareId;
        /// <summary>
        /// Held in seconds in the range 1 to 30. The constructor clamps both ends, while
        /// ApplyTimeout only caps the top and ignores values below 1.
        /// </summary>
        private int _timeout;

        /// <summary>
        /// Set by either fetch whenever a response carries defaults. It keeps its previous value
        /// when later fetches fail.
        /// </summary>
        public AdsDefaults LastDefaults { get; private set; }

        public AdsService(List<string> apiUrls, int timeoutSeconds = 8, string softwareId = "official.toolkit")
        {
            _apiUrls = apiUrls ?? new List<string>();
            _softwareId = softwareId;
            // Example: 0 becomes 1, 45 becomes 30, and 8 stays 8.
            _timeout = Math.Max(1, Math.Min(30, timeoutSeconds));
        }

        public List<AdItem> FetchBannerAds()
        {
            // Any failure (network error, non-success status, timeout or unreadable body) falls
            // into the empty catch, and the next base URL is tried.
            foreach (var rawUrl in _apiUrls)
            {
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(_timeout) })
                    {
                        // 只请求顶部/底部轮播类广告；表头/表尾属于筛选列表列，不混用。
                        var url = rawUrl.TrimEnd('/') + "/api/v1/ads?placement=ticker&platform=windows&tool=" + Uri.EscapeDataString(_softwareId);
                        using (var res = client.GetAsync(url).ConfigureAwait(false).GetAwaiter().GetResult())
                        {
                            res.EnsureSuccessStatusCode();
                            var payload = ParseAdsPayload(res.Content.ReadAsStringAsync().Result);
                            // Defaults are stored even when the ad list is missing, so a response
                            // that carries only defaults still updates LastDefaults.
                            if (payload?.defaults != null) LastDefaults = payload.defaults;
                            var ads = payload?.ads;
                            // A null ad list moves on to the next URL, but an empty list returns
                            // an empty result at once and ends the loop.
                            if (ads != null)
                                return ads.Where(a => a != null && a.enabled && IsMarqueePlacement(a.placement)).ToList();
                        }
                    }
                }
                catch (Exception) { }
            }
            // Reached when the URL list is empty or no URL yields an ad list.
            return new List<AdItem>();
        }

        public Task<List<AdItem>> FetchBannerAdsAsync()
        {
            return Task.Run(() => FetchBannerAds());
        }

        /// <summary>
        /// Trims and ignores case before matching, so " Marquee " is accepted; only ticker, marquee
        /// and both pass.
        /// </summary>
        public static bool IsMarqueePlacement(string placement)
        {
            if (string.IsNullOrWhiteSpace(placement)) return false;
            var p = placement.Trim().ToLowerInvariant();
            return p == "ticker" || p == "marquee" || p == "both";
        }

        public AdsDefaults FetchDefaults()
        {
            foreach (var rawUrl in _apiUrls)
            {
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(_timeout) })
                    {
                        var url = rawUrl.TrimEnd('/') + "/api/v1/ads/defaults";
                        using (var res = client.GetAsync(url).ConfigureAwait(false).GetAwaiter().GetResult())
                        {
                            res.EnsureSuccessStatusCode();
                            var d = ParseDefaultsPayload(res.Content.ReadAsStringAsync().Result);
                            // A body that maps to no defaults object counts as a miss, and the
                            // next URL is tried.
                            if (d != null) { LastDefaults = d; return d; }
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        public Task<AdsDefaults> FetchDefaultsAsync()
        {
            return Task.Run(() => FetchDefaults());
        }

        public void ApplyTimeout(int seconds)
        {
            // Example: 0 leaves the timeout unchanged, and 60 sets it to 30.
            if (seconds >= 1) _timeout = Math.Min(30, seconds);
        }

        private static AdsResponse ParseAdsPayload(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                var tok = JToken.Parse(body);
                // A top-level array is taken as the ad list itself, with no defaults.
                if (tok.Type == JTokenType.Array)
                    return new AdsResponse { ads = tok.ToObject<List<AdItem>>() };
                // Only an explicit false rejects the body; a missing success field casts to null,
                // and parsing continues.
                if (tok.Type == JTokenType.Object && (bool?)tok["success"] == false)
                    return null;
                var root = tok["data"];
                // A non-null "data" member is mapped as the payload; otherwise the root object
                // itself is mapped, so wrapped and unwrapped bodies both work. Malformed JSON ends
                // in the catch as null.
                return (root != null && root.Type != JTokenType.Null ? root : tok).ToObject<AdsResponse>();
            }
            catch { return null; }
        }

        private static AdsDefaults ParseDefaultsPayload(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                var tok = JToken.Parse(body);
                if (tok.Type == JTokenType.Object && (bool?)tok["success"] == false)
                    return null;
                var root = tok["data"];
                // The payload must have a "defaults" property. A bare defaults object maps to a
                // wrapper whose defaults is null, so the result is null.
                return (root != null && root.Type != JTokenType.Null ? root : tok)
                    .ToObject<AdsDefaultsResponse>()?.defaults;
            }
            catch { return null; }
        }

        /// <summary>
        /// Exists only so the "defaults" property can be lifted out of the payload.
        /// </summary>
        private class AdsDefaultsResponse
        {
            public AdsDefaults defaults { get; set; }
        }
    }
}
