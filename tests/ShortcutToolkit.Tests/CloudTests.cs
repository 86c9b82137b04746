/*
 * Integration tests of login, token refresh, snapshot sync, version conflicts and the encrypted
 * local copy against a cloud endpoint taken from STK_CLOUD_URL. NewDevice gives each phase a new
 * temporary data folder, which acts as a separate device, and LogIn performs the login followed by
 * the sync initialization that every case starts from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;

namespace ShortcutToolkit.Tests
{
    /// <summary>Against the cloud stand-in (stubs/cloud/start.sh; STK_CLOUD_URL, else https://localhost:8443).</summary>
    public class CloudTests
    {
        private const string Email = "test@toolkit-home.example";
        private const string Password = "test-pass-123";

        /// <summary>A fresh data folder (a new device) whose endpoints.json points at the stand-in.</summary>
        private static void NewDevice()
        {
            string dir = TestEnv.UseTempDataDir();
            string url = Environment.GetEnvironmentVariable("STK_CLOUD_URL");
            // endpoints.json holds a single URL, so Send has exactly one endpoint and every
            // failure comes from that server.
            File.WriteAllText(Path.Combine(dir, "endpoints.json"), JsonConvert.SerializeObject(new[] { Net35.IsWhite(url) ? "https://localhost:8443" : url }));
        }

        private static (CloudAuthService Auth, CloudSyncService Sync) LogIn()
        {
            var auth = new CloudAuthService();
            var login = auth.Login(Email, Password);
            Assert.True(login.Ok, login.Err);
            var sync = new CloudSyncService(auth, RemoteService.GetApiUrls());
            // Uses the account password, the same value that later decrypts the synced server
            // list.
            var init = sync.InitializeSync(Password);
            Assert.True(init.Ok, init.Err);
            return (auth, sync);
        }

        private static List<ServerEntry> Sample()
        {
            return new List<ServerEntry>
            {
                new ServerEntry { Id = "srv_1", Host = "server-a.example", Port = 3389, Username = "admin", Password = "secret-a", UpdatedAt = "2024-01-01 10:00:00" },
                new ServerEntry { Id = "srv_2", Proto = "ssh", Host = "server-b.example", Port = 22, Username = "root", Password = "secret-b" }
            };
        }

        [Fact]
        public void LoginSyncRoundTrip_SecondDeviceResumesTheSavedLoginThroughATokenRefresh()
        {
            NewDevice();
            // A rejected login is an HTTP answer, so the platform's own message comes back instead
            // of the all-endpoints report.
            var refused = new CloudAuthService().Login(Email, "wrong-password");
            Assert.False(refused.Ok);
            Assert.Equal("邮箱或密码错误", refused.Err);

            var a = LogIn();
            var push = a.Sync.SaveSnapshot(Sample(), a.Sync.CloudDataVersion, Password, Email);
            Assert.True(push.Ok, push.Err);
            // Checks that MaskSensitive removed the password from both the login request and the
            // snapshot request in the log.
            Assert.DoesNotContain(Password, File.ReadAllText(Path.Combine(AppPaths.DataDir, "cloud-net.log")));

            // Another data folder logs in; its access token then goes stale and the program restarts.
            NewDevice();
            var b = LogIn();
            // The saved refresh token stays valid, so the next authenticated call gets a 401,
            // refreshes, and replays the request.
            b.Auth.Config.AccessToken = "stale";
            b.Auth.SaveConfig();
            var resumed = new CloudAuthService();
            // True only because IsLoggedIn looks at the refresh token, not the stale access token.
            Assert.True(resumed.IsLoggedIn);
            var sync = new CloudSyncService(resumed, RemoteService.GetApiUrls());
            var init = sync.InitializeSync(Password);
            Assert.True(init.Ok, init.Err);
            // Proves the refresh happened inside InitializeSync and that the new token was stored.
            Assert.NotEqual("stale", resumed.GetToken());
            Assert.False(sync.ServerInfoFallbackActive);
            Assert.Equal(new[] { "secret-a", "secret-b" }, sync.CloudServers.Select(s => s.Password));
            Assert.Equal("2024-01-01 10:00:00", sync.CloudServers[0].UpdatedAt);

            var log = resumed.GetAuditLog(1, 200);
            Assert.True(log.Ok, log.Err);
            // The wrong-password attempt at the start of the test appears in the account's audit
            // log.
            Assert.Contains(log.Page.items, i => i.action == "login" && i.result == "failed" && i.fail_reason == "密码错误");

            resumed.Logout();
            Assert.False(new CloudAuthService().IsLoggedIn);
            // After logout no token is left, so the 401 cannot be refreshed and the call fails.
            Assert.False(resumed.GetAuditLog(1, 1).Ok);
        }

        [Fact]
        public void PushOnAStaleVersion_IsRefusedWithTheConflictMessage()
        {
            NewDevice();
            var a = LogIn();
            // Both logins use the same data folder and capture the same cloud version before
            // either one pushes.
            var b = LogIn();
            Assert.True(a.Sync.SaveSnapshot(Sample(), a.Sync.CloudDataVersion, Password, Email).Ok);

            // b's version is now out of date because a has already pushed.
            var stale = b.Sync.SaveSnapshot(Sample().Take(1).ToList(), b.Sync.CloudDataVersion, Password, Email);
            Assert.False(stale.Ok);
            Assert.Equal("版本冲突：云端数据已被其他设备更新", stale.Err);

            // Pulling updates b's version and list, after which the same push succeeds.
            Assert.True(b.Sync.RefreshCloud(Password).Ok);
            Assert.Equal(2, b.Sync.CloudServers.Count);
            Assert.True(b.Sync.SaveSnapshot(Sample().Take(1).ToList(), b.Sync.CloudDataVersion, Password, Email).Ok);
        }

        [Fact]
        public void EncryptedCopy_OpensOnlyWithThePassword()
        {
            NewDevice();
            var a = LogIn();
            Assert.True(a.Sync.SaveSnapshot(Sample(), a.Sync.CloudDataVersion, Password, Email).Ok);
            // The local cache file must not contain the plain password.
            Assert.DoesNotContain("secret-a", File.ReadAllText(CloudSyncService.GetCloudCachePath()));

            a.Sync.LoadLocalCloudCopy("wrong-password");
            Assert.Empty(a.Sync.CloudServers);
            // after a pull, a wrong password falls back to the platform's plain rows: hosts without login data
            Assert.True(a.Sync.RefreshCloud("wrong-password").Ok);
            // Each string is Host + ":" + Username + Password, so "server-a.example:" shows that
            // both login fields came back empty.
            Assert.Equal(new[] { "server-a.example:", "server-b.example:" }, a.Sync.CloudServers.Select(s => s.Host + ":" + s.Username + s.Password));
            a.Sync.LoadLocalCloudCopy(Password);
            Assert.Equal(new[] { "server-a.example", "server-b.example" }, a.Sync.CloudServers.Select(s => s.Host));
        }
    }
}
