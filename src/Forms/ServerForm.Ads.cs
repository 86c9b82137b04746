/*
 * Keeps the status bar marquee showing ad texts one after another and reloads the ad list on a
 * timer. A click on the marquee opens the link of the ad on screen. Each finished scroll moves to
 * the next ad, so ads change on the marquee's Cycled event, while the timer only triggers
 * refetches. _adsTexts and _adsLinks are filled together and share indices.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>The status bar's ads marquee: the platform's ticker ads, one at a time.</summary>
    public partial class ServerForm
    {
        private readonly Timer _adsTimer = new Timer();
        private readonly List<string> _adsTexts = new List<string>();
        private int _adsIndex;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _adsMarquee.Click += (_, __) => OfficialAboutForm.OpenLink(this, _adsLink);
            _adsMarquee.Cycled += (_, __) => ShowAd(_adsIndex + 1);
            _adsTimer.Tick += (_, __) => RefreshAdsAsync();
            Disposed += (_, __) => _adsTimer.Dispose();
            RefreshAdsAsync();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _adsTimer.Stop();
            _onlineTimer.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// With no enabled ticker ad, the served defaults are shown, else the built-in fallback.
        /// No answer at all counts as a failure and retries sooner.
        /// </summary>
        private async void RefreshAdsAsync()
        {
            // The timer is stopped during the fetch so ticks cannot start overlapping refreshes.
            // It restarts only after the lists are rebuilt.
            _adsTimer.Stop();
            var service = new AdsService(RemoteService.GetApiUrls());
            List<AdItem> ads = await service.FetchBannerAdsAsync();
            // The form may have closed during the await; in that case nothing is touched.
            if (IsDisposed) return;
            AdsDefaults d = service.LastDefaults;
            _adsTexts.Clear();
            _adsLinks.Clear();
            foreach (var ad in ads)
            {
                _adsTexts.Add(ad.text);
                _adsLinks.Add(ad.link_url);
            }
            if (_adsTexts.Count == 0)
            {
                bool served = d != null && !Net35.IsWhite(d.text);
                _adsTexts.Add(served ? d.text : _fallbackAdsText);
                _adsLinks.Add(served ? d.link_url : _fallbackAdsLink);
            }
            ShowAd(0);
            _adsMarquee.Visible = true;
            // For example, no ads and no served defaults (nothing answered) uses the retry
            // interval. Ads present, or no ads but defaults returned, uses the regular refresh
            // interval.
            _adsTimer.Interval = ads.Count == 0 && d == null ? _adsRetryMs : _adsRefreshMs;
            _adsTimer.Start();
        }

        private void ShowAd(int index)
        {
            if (_adsTexts.Count == 0) return;
            // Indices wrap around, so with three ads, index 3 shows ad 0.
            _adsIndex = index % _adsTexts.Count;
            _adsLink = _adsLinks[_adsIndex];
            _adsMarquee.MarqueeText = _adsTexts[_adsIndex];
        }
    }
}
