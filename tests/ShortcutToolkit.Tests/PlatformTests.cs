/*
 * Checks the cached platform data. The tests cover the version, website and contacts read through
 * AppTitle and AboutForm, and the defaults used when the cache is missing or broken. They also
 * check that the ServerForm marquee is filled from a local HTTP endpoint, or from its built-in
 * fallback when the server is gone. AppTitle keeps its values in static fields, which are reset
 * between steps so the next read goes back to the cache file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    public class PlatformTests
    {
        private static void ResetAppTitle()
        {
            // Setting the fields to null makes the next AppTitle.Version and AppTitle.Website
            // reads load again.
            foreach (var f in new[] { "_version", "_website" })
                typeof(AppTitle).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void AboutCache_ReadThroughAppTitleAndAboutForm_DefaultsWithoutIt()
        {
            string dir = TestEnv.UseTempDataDir();
            ResetAppTitle();
            Assert.Equal("1.1", AppTitle.Version);
            Assert.Equal(AppTitle.DefaultWebsite, AppTitle.Website);
            Assert.Empty(AboutForm.LoadContacts());

            // SaveCache writes platform-cache.json, which AppTitle and AboutForm.LoadContacts both
            // read. "v2.3.7" is expected back as "2.3", without the v and without the third part.
            // The website is expected to be the host of the contact's link rather than the Website
            // field.
            new OnlinePlatformService().SaveCache(new OnlineAboutDto { Version = "v2.3.7", Website = "www.legacy-a.example" },
                new List<OnlineContactDto>
                {
                    new OnlineContactDto { Type = "QQ", Label = "客服QQ", Value = "10001", LinkUrl = "" },
                    new OnlineContactDto { Type = "微信", Label = "", Value = "toolkit-help", LinkUrl = "https://www.toolkit-home.example/help" }
                });
            ResetAppTitle();
            Assert.Equal("2.3", AppTitle.Version);
            Assert.Equal("www.toolkit-home.example", AppTitle.Website);
            var contacts = AboutForm.LoadContacts();
            using (var about = new AboutForm("快捷工具包", AppTitle.Version, "c", AppTitle.Website, AppTitle.DefaultContact, "x", contacts))
            {
                var rows = about.Controls.Cast<Control>().ToList();
                Assert.Contains(rows, r => r.Text == "版本 v2.3");
                // A contact with an empty Label is shown under its Type. A contact without LinkUrl
                // appears as a plain label, and one with a link appears as a LinkLabel.
                Assert.Contains(rows, r => r.Text == "客服QQ：10001" && !(r is LinkLabel));
                Assert.Contains(rows, r => r.Text == "微信：toolkit-help" && r is LinkLabel);
            }

            // A broken cache file brings back the defaults, the same as having no cache at all.
            File.WriteAllText(Path.Combine(dir, "platform-cache.json"), "{ broken");
            ResetAppTitle();
            Assert.Equal("1.1", AppTitle.Version);
            Assert.Empty(AboutForm.LoadContacts());
        }

        private static T Field<T>(object o, string name)
        {
            // Fields are always looked up on ServerForm, whatever object is passed.
            return (T)typeof(ServerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static string MarqueeAfterLoad(string endpoint)
        {
            // endpoints.json lists the single base URL that the form fetches its ads from.
            File.WriteAllText(Path.Combine(AppPaths.DataDir, "endpoints.json"), "[\"" + endpoint + "\"]");
            using (var form = new ServerForm())
            {
                form.Show();
                var marquee = Field<MarqueeLabel>(form, "_adsMarquee");
                // Waits up to 500 × 20 ms, about 10 seconds, pumping messages until the ads load
                // makes the marquee visible.
                for (int i = 0; i < 500 && !marquee.Visible; i++) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.True(marquee.Visible);
                // The result joins the marquee text, the current link and every link with "|" so
                // one string can be compared.
                string text = marquee.MarqueeText + "|" + Field<string>(form, "_adsLink") + "|" + string.Join(",", Field<List<string>>(form, "_adsLinks"));
                form.Close();
                return text;
            }
        }

        [Fact]
        public void AdsMarquee_ShowsEnabledTickerAds_ElseFallback()
        {
            TestEnv.UseTempDataDir();
            // Binding port 0 lets the system choose a free port. The port is released at once so
            // HttpListener can take it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // Only one request is answered. After the finally block closes the listener, nothing
            // serves that URL any more.
            listener.BeginGetContext(ar =>
            {
                var ctx = listener.EndGetContext(ar);
                // Only enabled ads with placement "ticker" count, matched regardless of case: ads
                // 1 and 4 qualify, while 2 is disabled and 3 is a header ad. The marquee shows the
                // first ad's text and link and keeps both links.
                byte[] body = Encoding.UTF8.GetBytes("{\"success\":true,\"data\":{\"ads\":["
                    + "{\"id\":1,\"text\":\"甲\",\"link_url\":\"https://a.example\",\"enabled\":true,\"placement\":\"ticker\"},"
                    + "{\"id\":2,\"text\":\"乙\",\"link_url\":\"https://b.example\",\"enabled\":false,\"placement\":\"ticker\"},"
                    + "{\"id\":3,\"text\":\"丙\",\"link_url\":\"https://c.example\",\"enabled\":true,\"placement\":\"header\"},"
                    + "{\"id\":4,\"text\":\"丁\",\"link_url\":\"https://d.example\",\"enabled\":true,\"placement\":\"Ticker\"}],"
                    + "\"defaults\":{\"text\":\"默认\",\"link_url\":\"https://x.example\"}}}");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }, null);
            try
            {
                Assert.Equal("甲|https://a.example|https://a.example,https://d.example", MarqueeAfterLoad(url));
            }
            finally { listener.Close(); }

            // This second load gets no response, so the built-in fallback text and link are used
            // instead of the defaults from the earlier response.
            string fallback = MarqueeAfterLoad(url);
            Assert.StartsWith("示例集市", fallback);
            Assert.EndsWith("|https://www.market-hub.example|https://www.market-hub.example", fallback);
        }
    }
}
