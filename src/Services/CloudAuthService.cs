/*
 * Keeps the cloud account session in cloud-config.json and performs every account call through
 * Send, which walks the endpoint list and moves on only when an endpoint gives no HTTP answer at
 * all. SendOnce makes one request, logs the masked request and reply, and turns the platform's
 * success/data/error envelope into an EndpointProbe. Authenticated calls that get a 401 trigger
 * RefreshToken, which saves the new token pair and replays the request once. _refreshGate
 * serialises token refreshes and config saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShortcutToolkit.Services
{
    /// <summary>The cloud account: login, tokens and account calls over the platform's https endpoints, with failover.</summary>
    public class CloudAuthService
    {
        private const int TimeoutSeconds = 10;
        /// <summary>
        /// A Monitor lock is reentrant, so SaveConfig can take this lock again while RefreshToken
        /// already holds it on the same thread.
        /// </summary>
        private readonly object _refreshGate = new object();

        public CloudConfig Config { get; } = new CloudConfig();
        /// <summary>
        /// Only the refresh token counts: a missing or expired access token still means logged in,
        /// because Send can get a new one.
        /// </summary>
        public bool IsLoggedIn => !Net35.IsWhite(Config.RefreshToken);

        private static string ConfigPath => Net35.Combine(AppPaths.DataDir, "cloud-config.json");

        public CloudAuthService()
        {
            try
            {
                // A missing or unreadable file, or one that deserializes to null, leaves a default
                // config, so the service always starts in a logged-out state instead of failing.
                if (File.Exists(ConfigPath))
                    Config = JsonConvert.DeserializeObject<CloudConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8)) ?? new CloudConfig();
            }
            catch { }
        }

        public void SaveConfig()
        {
            lock (_refreshGate)
            {
                string json = JsonConvert.SerializeObject(Config, Formatting.Indented);
                // The JSON is built inside the lock, so the file always matches a single
                // consistent state of Config.
                AtomicFile.Write(ConfigPath, temp => File.WriteAllText(temp, json, Encoding.UTF8));
            }
        }

        public string GetToken()
        {
            return Config.AccessToken ?? "";
        }

        public (bool Ok, string Err) Login(string email, string password)
        {
            // auth is false because there is no token yet, so a 401 here is returned as a plain
            // refusal rather than triggering a refresh.
            var r = Send(HttpMethod.Post, "/api/v1/auth/login", new { email, password, device_name = Environment.MachineName, os_info = Environment.OSVersion.ToString() }, false);
            if (!r.Ok) return (false, r.Err);
            // A missing "email" in the reply casts to null, and the address that was typed in is
            // kept instead.
            Config.Email = (string)r.Data["email"] ?? email;
            Config.AccessToken = (string)r.Data["access_token"];
            Config.RefreshToken = (string)r.Data["refresh_token"];
            SaveConfig();
            return (true, "");
        }

        /// <summary>Ends the session on the platform (a failure there is only logged) and forgets the tokens; the e-mail stays for the login box.</summary>
        public void Logout()
        {
            // Sent only while a refresh token exists; the tokens are cleared and saved whatever
            // the platform answers.
            if (IsLoggedIn) Send(HttpMethod.Post, "/api/v1/auth/logout", new { }, true);
            Config.AccessToken = null;
            Config.RefreshToken = null;
            SaveConfig();
        }

        /// <summary>Trades the refresh token for a new pair; false when the platform refuses it or cannot be reached.</summary>
        public bool RefreshToken()
        {
            lock (_refreshGate)
            {
                if (!IsLoggedIn) return false;
                // Sent with auth false, so this call can never start another refresh and recurse.
                var r = Send(HttpMethod.Post, "/api/v1/auth/refresh", new { refresh_token = Config.RefreshToken }, false);
                // A refusal keeps the old tokens, so IsLoggedIn stays true and later calls will
                // try the refresh again.
                if (!r.Ok) return false;
                Config.AccessToken = (string)r.Data["access_token"];
                Config.RefreshToken = (string)r.Data["refresh_token"];
                SaveConfig();
                return true;
            }
        }

        public (bool Ok, string Err, AuditLogPage Page) GetAuditLog(int page, int size)
        {
            // page and size go straight into the query string, e.g. page 1, size 200 gives
            // "?page=1&size=200".
            var r = Send(HttpMethod.Get, "/api/v1/auth/audit-log?page=" + page + "&size=" + size, null, true);
            return r.Ok ? (true, "", r.Data.ToObject<AuditLogPage>()) : (false, r.Err, null);
        }

        public (bool ok, string message) SendChangePasswordCode(string channel)
        {
            var r = Send(HttpMethod.Post, "/api/v1/auth/change-password/code", new { channel }, true);
            return r.Ok ? (true, (string)r.Data["message"] ?? "") : (false, r.Err);
        }

        public (bool ok, string message) ChangePassword(string oldPassword, string newPassword, string code, string channel)
        {
            var r = Send(HttpMethod.Post, "/api/v1/auth/change-password", new { old_password = oldPassword, new_password = newPassword, code, channel }, true);
            return (r.Ok, r.Err);
        }

        /// <summary>
        /// Tries the https endpoints in turn until one answers; an answer (even a refusal) ends the
        /// round, and a 401 on an authenticated call is retried once after a token refresh.
        /// </summary>
        private (bool Ok, string Err, JToken Data) Send(HttpMethod method, string path, object body, bool auth)
        {
            var report = new EndpointReport(method.Method, path);
            // Endpoints are tried in the order GetApiUrls returns them, and every attempt is
            // recorded in the report.
            foreach (var baseUrl in RemoteService.GetApiUrls())
            {
                // Plain http endpoints are skipped but still recorded, so the final message
                // explains why each address was not used.
                if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    report.Probes.Add(new EndpointProbe { Url = baseUrl, Alive = false, Error = "已跳过明文 HTTP 端点（敏感请求必须走 HTTPS）" });
                    continue;
                }
                var probe = SendOnce(method, baseUrl.TrimEnd('/') + path, body, auth, out JToken data);
                // Only one retry: RefreshToken walks the endpoint list from the start, and if it
                // succeeds the same URL is called again with the new token.
                if (auth && probe.HttpStatus == 401 && RefreshToken())
                    probe = SendOnce(method, baseUrl.TrimEnd('/') + path, body, auth, out data);
                report.Probes.Add(probe);
                // Any HTTP answer ends the loop, even a refusal, so a business error such as a
                // wrong password is never repeated on the next endpoint.
                if (probe.Alive) return (probe.Error == null, probe.Error ?? "", data);
            }
            // Reached only when no endpoint answered, or when the list was empty or held only http
            // addresses.
            return (false, report.BuildMessage("云端请求失败"), null);
        }

        private EndpointProbe SendOnce(HttpMethod method, string url, object body, bool auth, out JToken data)
        {
            data = null;
            var probe = new EndpointProbe { Url = url };
            // A null body sends no content at all, which is what the GET calls rely on.
            string json = body == null ? null : JsonConvert.SerializeObject(body);
            CloudNetLog.Write("REQ", method.Method + " " + url + (json == null ? "" : " 入参: " + CloudNetLog.Truncate(CloudNetLog.MaskSensitive(json))));
            try
            {
                // A new client for each attempt, whose 10-second timeout covers both sending the
                // request and receiving the reply.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) })
                using (var req = new HttpRequestMessage(method, url))
                {
                    if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    // GetToken gives an empty string when no access token is stored, so the header
                    // is still sent and the platform can answer 401.
                    if (auth) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken());
                    req.Headers.Add("X-Device-Name", Environment.MachineName);
                    req.Headers.Add("X-OS-Info", Environment.OSVersion.ToString());
                    var response = http.SendAsync(req).Result;
                    // Set as soon as any HTTP response arrives, whatever its status; this is what
                    // stops Send from trying the next endpoint.
                    probe.Alive = true;
                    probe.HttpStatus = (int)response.StatusCode;
                    string text = response.Content.ReadAsStringAsync().Result;
                    CloudNetLog.Write("RESP", string.Format("{0} {1} → HTTP {2} 响应: {3}", method.Method, url, probe.HttpStatus, CloudNetLog.Truncate(CloudNetLog.MaskSensitive(text))));
                    JToken reply = null;
                    // A reply that is not JSON leaves reply null, and the error is then built from
                    // the HTTP status alone.
                    try { reply = JToken.Parse(text); } catch { }
                    // Success needs both a 2xx status and "success": true, so a 200 reply whose
                    // envelope reports failure still counts as an error.
                    if (response.IsSuccessStatusCode && reply?["success"]?.Value<bool>() == true)
                    {
                        // A success without "data" gives an empty object, so callers can index it
                        // and get null instead of throwing.
                        data = reply["data"] ?? new JObject();
                        return probe;
                    }
                    probe.BusinessCode = (string)reply?["error"]?["code"];
                    // Falls back to the status text; a 502 with an HTML body, for example, becomes
                    // "HTTP 502".
                    probe.Error = (string)reply?["error"]?["message"] ?? "HTTP " + probe.HttpStatus;
                    CloudNetLog.Write("BIZ", string.Format("{0} {1} → 业务错误 {2}: {3}", method.Method, url, probe.BusinessCode, probe.Error));
                }
            }
            catch (Exception ex)
            {
                // .Result wraps failures in AggregateException, so the real cause is unwrapped
                // before it is inspected.
                var inner = ex is AggregateException ? ex.InnerException : ex;
                // The client timeout surfaces as TaskCanceledException and gets its own timeout
                // message; other errors report the innermost message available. Alive stays false,
                // so Send moves on to the next endpoint.
                probe.Error = inner is TaskCanceledException ? "连接超时（" + TimeoutSeconds + " 秒未响应）" : (inner.InnerException ?? inner).Message;
                CloudNetLog.Write("ERROR", method.Method + " " + url + " → " + probe.Error, inner);
            }
            return probe;
        }
    }

    /// <summary>
    /// The persisted shape of cloud-config.json; Email defaults to an empty string so the login box
    /// never receives null.
    /// </summary>
    public class CloudConfig
    {
        public string Email { get; set; } = "";
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public bool AutoSync { get; set; }
        public int DataVersion { get; set; }
        public string LastSyncAt { get; set; }
    }

    public class AuditLogPage
    {
        public List<AuditLogItem> items { get; set; }
    }

    public class AuditLogItem
    {
        public string action { get; set; }
        public string result { get; set; }
        public string device_name { get; set; }
        public string os_info { get; set; }
        public string fail_reason { get; set; }
        public string created_at { get; set; }
        public string ip_address { get; set; }
    }
}
