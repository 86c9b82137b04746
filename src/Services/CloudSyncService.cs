/*
 * Keeps a per-account server list in sync with a cloud API. Pulls fetch an encrypted list over
 * HTTPS, store the ciphertext in a local cache file, and decrypt it with the user's password into
 * CloudServers. Pushes send a full, re-encrypted snapshot together with the version it was based
 * on. Both directions try the configured endpoints in order, skip non-HTTPS ones, retry once after
 * a token refresh on 401, and stop at the first endpoint that answers. The shared state (version,
 * list, readability, active endpoint, plaintext info) is guarded by _syncGate. A successful pull
 * must come before any upload, and a five-minute timer repeats the pull in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services {
    /// <summary>
    /// 云端同步服务（多端点故障切换）
    /// </summary>
    public class CloudSyncService : IDisposable {
        /// <summary>
        /// Supplies login state, the bearer token and token refresh, and the persisted Config
        /// (DataVersion, LastSyncAt, AutoSync). This class writes Config back through SaveConfig.
        /// </summary>
        private readonly CloudAuthService _auth;
        /// <summary>
        /// Base URLs tried in list order. A null argument becomes an empty list, and every pull
        /// then fails with the report message.
        /// </summary>
        private readonly List<string> _apiUrls;
        /// <summary>
        /// Seconds applied to each HttpClient. The same value is also quoted in the timeout error
        /// text.
        /// </summary>
        private readonly int _timeout;
        private readonly Timer _syncTimer;
        /// <summary>
        /// A new client is created per request and disposed right after it. Tests can inject their
        /// own factory.
        /// </summary>
        private readonly Func<HttpClient> _httpFactory;
        /// <summary>
        /// Password remembered by the last LoadLocalCloudCopy, so timer ticks can decrypt again
        /// without asking. Cleared by ClearLocalCacheCore.
        /// </summary>
        private string _syncPassword;
        /// <summary>
        /// Plaintext server_info from the last full pull, kept only when server_count &gt; 0.
        /// TryFallbackFromServerInfo rebuilds the list from it when decryption fails or yields
        /// nothing. Cleared after a successful push.
        /// </summary>
        private JArray _lastServerInfo;
        private bool _serverInfoFallback;
        /// <summary>
        /// True only when CloudServers truly reflects the cloud: decrypted, recovered from
        /// plaintext, or confirmed empty. SaveSnapshot refuses while it is false, so a failed
        /// decrypt is never uploaded as an empty list.
        /// </summary>
        private bool _cloudReadable;
        /// <summary>
        /// Base URL of the last successful pull. Pushes go only there, and SaveSnapshot refuses
        /// while it is null.
        /// </summary>
        private string _activeEndpoint;

        /// <summary>
        /// Version the local view is based on. Uploads compare it with expectedVersion, PushToOnce
        /// sends it as data_version, and the server must answer with a higher one.
        /// </summary>
        public int CloudDataVersion { get; private set; }
        /// <summary>
        /// Always replaced, never edited in place. CloudServersChanged receives the new reference
        /// each time.
        /// </summary>
        public List<ServerEntry> CloudServers { get; private set; } = new List<ServerEntry>();
        /// <summary>
        /// The setter persists the change at once. Timer ticks and StartAutoSync read it again each
        /// time they run.
        /// </summary>
        public bool AutoSync {
            get { return _auth.Config.AutoSync; }
            set { _auth.Config.AutoSync = value; _auth.SaveConfig(); }
        }
        /// <summary>
        /// Set after a full pull or a successful push. A version check that finds nothing new
        /// leaves it unchanged.
        /// </summary>
        public DateTime? LastSyncAt { get; private set; }
        public bool ServerInfoFallbackActive { get { return _serverInfoFallback; } }
        /// <summary>最后一次成功 check/pull 调用里云端返回的 has_data / server_count / data_version（用于区分"真的空" vs "还没推过也没拉到"）。</summary>
        public bool LastPullHasData { get; private set; }
        public int LastPullServerCount { get; private set; }
        public int LastPullDataVersion { get; private set; }
        /// <summary>
        /// Counts the plaintext entries actually kept. It is 0 whenever server_count was 0, even if
        /// the server sent an array.
        /// </summary>
        public int LastPullServerInfoCount { get; private set; }

        /// <summary>
        /// Raised on the caller's thread, which for background pulls is a timer thread. Silent
        /// pulls suppress the pull messages, but LoadLocalCloudCopy still raises its recovery
        /// notices.
        /// </summary>
        public event Action<string> StatusChanged;
        public event Action<List<ServerEntry>> CloudServersChanged;

        /// <summary>
        /// Monitor locks are reentrant, so public methods that lock and then call SaveSnapshot,
        /// which locks again, do not deadlock.
        /// </summary>
        private readonly object _syncGate = new object();

        /// <summary>
        /// The timer is created stopped. It starts only after a successful InitializeSync or
        /// through StartAutoSync.
        /// </summary>
        public CloudSyncService(CloudAuthService auth, List<string> apiUrls, int timeoutSeconds = 10, Func<HttpClient> httpFactory = null) {
            _auth = auth;
            _apiUrls = apiUrls ?? new List<string>();
            _timeout = timeoutSeconds;
            _httpFactory = httpFactory ?? (() => new HttpClient());
            // 300000 ms is five minutes between background pulls.
            _syncTimer = new Timer(300000);
            // Uses the cheap check endpoint when a cache file exists, so an unchanged version
            // costs one request. It decrypts again only if a password was remembered, and all
            // exceptions are swallowed so a failing tick cannot break the timer thread.
            _syncTimer.Elapsed += (_, __) => {
                if (AutoSync && _auth.IsLoggedIn) {
                    try {
                        lock (_syncGate) {
                            if (PullCloudServers(checkVersion: HasLocalCache(), silent: true).Ok && !string.IsNullOrEmpty(_syncPassword))
                                LoadLocalCloudCopy(_syncPassword);
                        }
                    } catch { }
                }
            };
            // Keeps firing until stopped. Overlapping ticks and user calls are serialized by
            // _syncGate.
            _syncTimer.AutoReset = true;
        }

        /// <summary>初始化同步：拉取云端数据（不触发自动同步，因为用户尚未确认操作）</summary>
        public (bool Ok, string Err) InitializeSync(string password) {
            // Holds the gate so a timer tick cannot pull while initialization is running.
            lock (_syncGate) {
                return InitializeSyncCore(password);
            }
        }

        /// <summary>
        /// Loads the persisted version before pulling, so the check endpoint compares the cloud
        /// against what the cache file holds.
        /// </summary>
        private (bool Ok, string Err) InitializeSyncCore(string password) {
            if (!_auth.IsLoggedIn) return (false, "未登录");
            // 始终使用本地缓存的版本号
            CloudDataVersion = _auth.Config.DataVersion;

            // With a cache file present only the version is checked. Without one, the full list is
            // pulled.
            var pull = PullCloudServers(checkVersion: HasLocalCache());
            if (pull.Ok) LoadLocalCloudCopy(password);
            // 启动 5 分钟定时拉取计时器
            if (pull.Ok) _syncTimer.Start();
            return pull;
        }

        /// <summary>从云端拉取服务器列表（多端点故障切换）。
        /// 失败原因（业务码 / HTTP 状态 / 文本 / 网络异常）会被记录到 CloudNetLog 并附在错误信息里。</summary>
        private (bool Ok, string Err) PullCloudServers(bool checkVersion, bool silent = false) {
            // Collects one probe per attempt, so the final message can list why each endpoint
            // failed.
            var report = new EndpointReport("GET", checkVersion
                ? "/api/v1/server/check"
                : "/api/v1/server/pull");
            foreach (var baseUrl in _apiUrls) {
                // Plain-HTTP URLs are recorded as skipped and never contacted, because the request
                // carries the bearer token.
                if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    report.Probes.Add(new EndpointProbe { Url = baseUrl, Alive = false, Error = "已跳过明文 HTTP 端点（敏感请求必须走 HTTPS）" });
                    continue;
                }
                var result = PullFromOnce(baseUrl, checkVersion, silent);
                // 401 自动刷新重试（refresh token 与 JWT 过期可不同步）
                if (!result.Ok && result.Reachable && IsAuthExpired(result.Probe) && _auth.RefreshToken()) {
                    result = PullFromOnce(baseUrl, checkVersion, silent);
                }
                report.Probes.Add(result.Probe);
                if (result.Ok) {
                    // Remembers which endpoint worked, so later pushes go to the same server the
                    // data came from.
                    _activeEndpoint = baseUrl;
                    return (true, "");
                }
                // An answering server that refuses or sends bad data would refuse on the other
                // endpoints as well, so the loop stops here.
                if (result.Reachable) {
                    // 云端已应答但拒绝/解密失败——换端点也没用，直接上报真实原因并停止
                    if (!silent) StatusChanged?.Invoke(result.Err);
                    return (false, result.Err);
                }
            }
            // Reached when every endpoint was skipped or unreachable, or when _apiUrls is empty.
            string msg = report.BuildMessage("同步失败");
            if (!silent) StatusChanged?.Invoke(msg);
            return (false, msg);
        }

        /// <summary>
        /// Reachable is true whenever an HTTP response arrived, even if its body was unusable. It
        /// is false for exceptions, which lets the caller try the next endpoint.
        /// </summary>
        private (bool Ok, string Err, bool Reachable, EndpointProbe Probe) PullFromOnce(string baseUrl, bool checkVersion, bool silent) {
            string path = checkVersion ? "/api/v1/server/check" : "/api/v1/server/pull";
            string url = baseUrl.TrimEnd('/') + path;
            var probe = new EndpointProbe { Url = url };
            CloudNetLog.Write("REQ", "GET " + url);
            try {
                using (var http = _httpFactory()) {
                    http.Timeout = TimeSpan.FromSeconds(_timeout);
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                        // The token is read on every call, so the retry after RefreshToken uses
                        // the new one.
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.GetToken());
                        req.Headers.Add("X-Device-Name", Environment.MachineName);
                        req.Headers.Add("X-OS-Info", Environment.OSVersion.ToString());
                        var response = http.SendAsync(req).GetAwaiter().GetResult();
                        probe.Alive = true;
                        probe.HttpStatus = (int)response.StatusCode;
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // Non-2xx responses are turned into a business code and a readable error,
                        // then reported as reachable.
                        if (!response.IsSuccessStatusCode) {
                            CloudNetLog.Write("RESP", string.Format("GET {0} → HTTP {1} 响应: {2}", url, probe.HttpStatus, CloudNetLog.Truncate(body)));
                            probe.BusinessCode = ExtractErrorCode(body);
                            probe.Error = AuthAwareError(body, probe.HttpStatus);
                            CloudNetLog.Write("BIZ", string.Format("GET {0} → 业务错误 {1}: {2}", url, probe.BusinessCode, probe.Error));
                            return (false, probe.Error, true, probe); // 已应答，换端点也无意义
                        }
                        if (checkVersion) {
                            var p = JsonConvert.DeserializeObject<ApiResponse<ServerCheckResponse>>(body)?.data;
                            // A success status with an empty or unparsable data object is treated
                            // as an answered failure.
                            if (p == null) { probe.Error = "云端版本响应无效"; return (false, probe.Error, true, probe); }
                            // A full pull runs when the version differs or the cache file is gone.
                            // For example, local 5 and cloud 7 leads to a recursive call with
                            // checkVersion false on the same base URL, and its result replaces
                            // this probe.
                            if (p.data_version != CloudDataVersion || !HasLocalCache()) {
                                CloudNetLog.Write("SYNC", string.Format("GET {0} → 版本变化({1}→{2})，开始拉取最新数据", url, CloudDataVersion, p.data_version));
                                return PullFromOnce(baseUrl, false, silent);
                            }
                            CloudNetLog.Write("SKIP", string.Format("GET {0} → 版本一致({1})，无需同步", url, p.data_version));
                            return (true, "", true, probe);
                        }
                        CloudNetLog.Write("RESP", string.Format("GET {0} → HTTP {1} 响应: {2}", url, probe.HttpStatus, CloudNetLog.Truncate(body)));
                        // A body that is not valid JSON throws here. The general catch then
                        // reports it as unreachable, so the next endpoint is tried.
                        var data = JsonConvert.DeserializeObject<ApiResponse<ServerPullResponse>>(body)?.data;
                        if (data == null) { probe.Error = "解析响应失败"; return (false, probe.Error, true, probe); }
                        // Any non-array server_info, or a count of zero, leaves null, which
                        // disables the plaintext fallback.
                        _lastServerInfo = data.server_count > 0 ? data.server_info as JArray : null;
                        LastPullHasData = data.has_data;
                        LastPullServerCount = data.server_count;
                        LastPullDataVersion = data.data_version;
                        LastPullServerInfoCount = _lastServerInfo?.Count ?? 0;
                        // The version is persisted before the cache is written, so the next check
                        // compares against the version just received.
                        _auth.Config.DataVersion = data.data_version;
                        _auth.SaveConfig();
                        CloudDataVersion = data.data_version;
                        // Data present means the ciphertext is cached. Otherwise the file is
                        // removed so LoadLocalCloudCopy sees no cache, and File.Delete does not
                        // throw for an absent file.
                        if (data.has_data && !string.IsNullOrEmpty(data.encrypted_data)) {
                            SaveLocalCloudCopy(data.encrypted_data);
                            if (!silent) StatusChanged?.Invoke($"同步完成: {data.server_count} 台服务器");
                        } else {
                            File.Delete(GetCloudCachePath());
                        }
                        LastSyncAt = DateTime.Now;
                        // Stored in Config as local time text.
                        _auth.Config.LastSyncAt = LastSyncAt?.ToString("yyyy-MM-dd HH:mm:ss");
                        _auth.SaveConfig();
                        return (true, "", true, probe);
                    }
                }
            } catch (TaskCanceledException ex) {
                probe.Error = string.Format("连接超时（{0} 秒未响应）", _timeout);
                CloudNetLog.Write("ERROR", string.Format("GET {0} → {1}", url, probe.Error), ex);
                return (false, probe.Error, false, probe);
            } catch (HttpRequestException ex) {
                probe.Error = DescribeNetworkError(ex); CloudNetLog.Write("ERROR", string.Format("GET {0} → {1}", url, probe.Error), ex);
                return (false, probe.Error, false, probe);
            } catch (Exception ex) {
                probe.Error = ex.Message;
                CloudNetLog.Write("ERROR", string.Format("GET {0} → {1}", url, probe.Error), ex);
                return (false, probe.Error, false, probe);
            }
        }

        /// <summary>读取本地缓存（加密），用用户密码解密</summary>
        public void LoadLocalCloudCopy(string password) {
            // Cleared first, so any path that cannot vouch for the list leaves uploads blocked.
            _cloudReadable = false;
            _syncPassword = password;
            var cloudPath = GetCloudCachePath();
            if (!File.Exists(cloudPath)) {
                List<ServerEntry> inferred;
                // With no cache, a non-empty plaintext list from the last pull becomes the cloud
                // list.
                if (TryFallbackFromServerInfo(out inferred) && inferred.Count > 0) {
                    CloudServers = inferred;
                    _cloudReadable = true;
                    _serverInfoFallback = true;
                    CloudServersChanged?.Invoke(CloudServers);
                    return;
                }
                CloudServers = new List<ServerEntry>();
                // 文件不存在 = 云端从没推过数据，或者根本拉不到数据。
                // 只有「拉取成功 + 云端明确说这账号下没有数据（has_data=false 或 server_count=0）」才算是"真的空"。
                _cloudReadable = !LastPullHasData || LastPullServerCount == 0;
                _serverInfoFallback = false;
                CloudServersChanged?.Invoke(CloudServers);
                return;
            }
            try {
                string content = File.ReadAllText(cloudPath);
                // Throws when the integrity tag does not match, for instance with a different
                // password, or when the file is not valid Base64. Both cases fall into the catch
                // below.
                string decrypted = DecryptData(content, password);
                CloudServers = JsonConvert.DeserializeObject<List<ServerEntry>>(decrypted) ?? new List<ServerEntry>();
                _cloudReadable = true;
                _serverInfoFallback = false;
                CloudServersChanged?.Invoke(CloudServers);
                List<ServerEntry> infer;
                // A decrypted empty list is replaced by the plaintext copy when the server sent
                // one. The change event fires a second time in that case.
                if (CloudServers.Count == 0 && TryFallbackFromServerInfo(out infer) && infer.Count > 0) {
                    CloudServers = infer;
                    _serverInfoFallback = true;
                    CloudServersChanged?.Invoke(CloudServers);
                    StatusChanged?.Invoke("☁ 解密后为空，已用服务端明文恢复云端列表。");
                }
            } catch {
                List<ServerEntry> inferred;
                if (TryFallbackFromServerInfo(out inferred) && inferred.Count > 0) {
                    CloudServers = inferred;
                    _cloudReadable = true;
                    _serverInfoFallback = true;
                    CloudServersChanged?.Invoke(CloudServers);
                    StatusChanged?.Invoke("☁ 已用服务端明文恢复云端列表（本地密钥不匹配，建议重传加密）");
                } else {
                    CloudServers = new List<ServerEntry>();
                    _serverInfoFallback = false;
                    CloudServersChanged?.Invoke(CloudServers);
                }
            }
        }

        /// <summary>
        /// Rebuilds ServerEntry objects from the plaintext array, accepting alternate field names:
        /// ip before host, protocol before proto, expire before expire_date. Entries without an id
        /// get a fresh srv_ id, and a missing protocol defaults to rdp.
        /// </summary>
        private bool TryFallbackFromServerInfo(out List<ServerEntry> list) {
            list = new List<ServerEntry>();
            if (_lastServerInfo == null) return false;
            foreach (var item in _lastServerInfo) {
                var server = new ServerEntry {
                    Id = (string)item["id"] ?? ("srv_" + Guid.NewGuid().ToString("N")),
                    Name = (string)item["name"] ?? "",
                    Host = (string)item["ip"] ?? (string)item["host"] ?? "",
                    Host2 = (string)item["host2"] ?? "",
                    Username = (string)item["username"] ?? "",
                    Password = (string)item["password"] ?? "",
                    Proto = (string)item["protocol"] ?? (string)item["proto"] ?? "rdp",
                    ServerRoom = (string)item["serverroom"] ?? "",
                    ExpireDate = (string)item["expire"] ?? (string)item["expire_date"] ?? "",
                    Remark = (string)item["remark"] ?? ""
                };
                // The port is set only when present and not null. A value that cannot convert to
                // int is ignored and leaves Port unset.
                var pt = item["port"];
                if (pt != null && pt.Type != JTokenType.Null) {
                    try { server.Port = pt.Value<int?>(); } catch { }
                }
                list.Add(server);
            }
            // An empty array returns false, so callers keep their other path.
            return list.Count > 0;
        }

        /// <summary>原子 merge：拉版本 → 在版本基础上修改单条 → 推送（失败则拉最新重试一次）</summary>
        public (bool Ok, string Err) UploadSingleServer(ServerEntry server, string password, string email, int? expectedVersion = null) {
            lock (_syncGate) {
                var merged = new List<ServerEntry>(CloudServers);
                int idx = merged.FindIndex(s => (s.Host ?? "") == (server.Host ?? "") && s.PortStr == server.PortStr);
                if (idx >= 0) merged[idx] = server;
                else merged.Add(server);
                return SaveSnapshot(merged, expectedVersion ?? CloudDataVersion, password, email);
            }
        }

        /// <summary>全量替换上传（客户端合并后调用）</summary>
        public (bool Ok, string Err) UploadAllServers(List<ServerEntry> localServers, string password, string email) {
            // Uploads the caller's list as the complete new cloud content. The caller is expected
            // to have merged it already.
            lock (_syncGate) {
                return SaveSnapshot(new List<ServerEntry>(localServers), CloudDataVersion, password, email);
            }
        }

        /// <summary>保存云端数据（在本地修改后调用，推送前先将本地云端副本加密保存，以便重启后能读取）</summary>
        public (bool Ok, string Err) SaveCloudServers(string password, string email) {
            // Re-pushes the current CloudServers unchanged, re-encrypted with the given password.
            if (!_auth.IsLoggedIn) return (false, "未登录");
            lock (_syncGate) {
                var snapshot = new List<ServerEntry>(CloudServers);
                return SaveSnapshot(snapshot, CloudDataVersion, password, email);
            }
        }

        /// <summary>手动刷新云端数据：先拉取最新，再保存（用于用户点击"刷新云端"按钮）</summary>
        public (bool Ok, string Err) RefreshCloud(string password) {
            // Always does a full pull. If the result cannot be decrypted or recovered, it reports
            // an error instead of a usable empty list.
            lock (_syncGate) {
                var pullResult = PullCloudServers(checkVersion: false);
                if (pullResult.Ok) LoadLocalCloudCopy(password);
                if (pullResult.Ok && !_cloudReadable)
                    return (false, "云端数据未能解密，已停止操作，不能把读取失败当成空列表。");
                return pullResult;
            }
        }

        /// <summary>原子刷新快照：返回云端列表副本和版本；调用方应基于该快照生成下一版。</summary>
        public (List<ServerEntry> Servers, int Version) ReadSnapshot() {
            lock (_syncGate) {
                return (CloudServers.ConvertAll(server => server.Clone()), CloudDataVersion);
            }
        }

        /// <summary>以调用方确认的本地版本为前提保存完整快照；版本变化则拒绝覆盖。</summary>
        public (bool Ok, string Err) SaveSnapshot(List<ServerEntry> servers, int expectedVersion, string password, string email) {
            lock (_syncGate) {
                if (!_auth.IsLoggedIn) return (false, "未登录");
                if (CloudDataVersion != expectedVersion) return (false, "云端已更新，请先刷新云端并重新确认本次操作。未上传任何数据。");
                if (!_cloudReadable) return (false, "请先成功刷新云端再执行上传或清空。");
                if (_activeEndpoint == null) return (false, "尚未连接云端，请先刷新云端再操作。");
                // Before pushing, the current cloud list is backed up, encrypted with the supplied
                // password. The name carries a timestamp and a GUID, so two saves in the same
                // second do not collide. The backup stays even if the push fails.
                string historyDir = Net35.Combine(AppPaths.DataDir, "server-history");
                Directory.CreateDirectory(historyDir);
                string json = JsonConvert.SerializeObject(CloudServers);
                File.WriteAllText(Net35.Combine(historyDir, "cloud-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".encrypted"), EncryptData(json, password));
                return PushEncryptedServers(servers, password, email);
            }
        }

        /// <summary>把云端缺失的本地服务器合并后上传；expectedVersion 来自最近一次 UI 写入时确认的版本号，不匹配即拒绝</summary>
        public (bool Ok, string Err) UploadMissing(List<ServerEntry> localServers, int expectedVersion, string password, string email) {
            lock (_syncGate) {
                if (CloudDataVersion != expectedVersion) return (false, "云端已更新，请先刷新后重试。");
                var merged = new List<ServerEntry>(CloudServers);
                foreach (var local in localServers) {
                    if (!merged.Exists(cloud => string.Equals(cloud.Host, local.Host, StringComparison.OrdinalIgnoreCase) && cloud.PortStr == local.PortStr))
                        merged.Add(local.Clone());
                }
                return SaveSnapshot(merged, expectedVersion, password, email);
            }
        }

        /// <summary>推送服务器列表到云端（多端点故障切换，传输前加密）</summary>
        private (bool Ok, string Err) PushEncryptedServers(List<ServerEntry> servers, string password, string email) {
            var report = new EndpointReport("POST", "/api/v1/server/push");
            // When called through SaveSnapshot, _activeEndpoint is always set, so the push targets
            // only the endpoint the last pull succeeded on.
            var candidates = _activeEndpoint == null ? _apiUrls : new List<string> { _activeEndpoint };
            foreach (var baseUrl in candidates) {
                if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    report.Probes.Add(new EndpointProbe { Url = baseUrl, Alive = false, Error = "已跳过明文 HTTP 端点（敏感请求必须走 HTTPS）" });
                    continue;
                }
                var result = PushToOnce(baseUrl, servers, password, email);
                if (!result.Ok && result.Reachable && IsAuthExpired(result.Probe) && _auth.RefreshToken()) {
                    result = PushToOnce(baseUrl, servers, password, email);
                }
                report.Probes.Add(result.Probe);
                // After acceptance the pushed list is authoritative. The stale plaintext copy is
                // dropped so it cannot overwrite the list later.
                if (result.Ok) { CloudServers = new List<ServerEntry>(servers); _lastServerInfo = null; _serverInfoFallback = false; CloudServersChanged?.Invoke(CloudServers); return (true, ""); }
                // A lost connection may still have stored the data, so the push is not repeated on
                // another endpoint.
                if (!result.Reachable) return (false, "连接中断，保存结果未确认。请先刷新核对，系统不会自动向另一站重复覆盖。");
                return (false, result.Err); // 已应答（如 409 冲突 / 认证失效）→ 换端点也无意义，直接报真实原因
            }
            return (false, report.BuildMessage("上传失败"));
        }

        /// <summary>
        /// Encrypts the list for transport and adds a plaintext summary without usernames or
        /// passwords. A missing name falls back to the host, and a missing protocol to rdp.
        /// </summary>
        private (bool Ok, string Err, bool Reachable, EndpointProbe Probe) PushToOnce(string baseUrl, List<ServerEntry> servers, string password, string email) {
            string url = baseUrl.TrimEnd('/') + "/api/v1/server/push";
            var probe = new EndpointProbe { Url = url };
            // Serialized once and reused below for the local cache copy after success.
            string json = JsonConvert.SerializeObject(servers, Formatting.None);
            string encrypted = EncryptData(json, password);
            var serverInfo = new List<object>();
            foreach (var s in servers) serverInfo.Add(new { id = s.Id, name = string.IsNullOrEmpty(s.Name) ? s.Host : s.Name, host = s.Host, host2 = s.Host2, port = s.Port, protocol = string.IsNullOrEmpty(s.Proto) ? "rdp" : s.Proto, serverroom = s.ServerRoom, expire = s.ExpireDate, remark = s.Remark });
            var payload = new ServerPushRequest {
                encrypted_data = encrypted, data_version = CloudDataVersion, server_count = servers.Count,
                device_info = JsonConvert.SerializeObject(new { device_name = Environment.MachineName, os_info = Environment.OSVersion.ToString(), ip_address = Environment.UserName, sync_time = DateTime.Now.ToString("o") })
            };
            payload.server_info = serverInfo;
            // 只在日志副本里隐藏密码/token
            CloudNetLog.Write("REQ", "POST " + url + " 入参: " + CloudNetLog.Truncate(CloudNetLog.MaskSensitive(JsonConvert.SerializeObject(payload))));
            try {
                using (var http = _httpFactory()) {
                    http.Timeout = TimeSpan.FromSeconds(_timeout);
                    var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url)) {
                        req.Content = content;
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.GetToken());
                        req.Headers.Add("X-Device-Name", Environment.MachineName);
                        req.Headers.Add("X-OS-Info", Environment.OSVersion.ToString());
                        var response = http.SendAsync(req).GetAwaiter().GetResult();
                        probe.Alive = true; probe.HttpStatus = (int)response.StatusCode;
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        CloudNetLog.Write("RESP", string.Format("POST {0} → HTTP {1} 响应: {2}", url, probe.HttpStatus, CloudNetLog.Truncate(body)));
                        if (!response.IsSuccessStatusCode) {
                            probe.BusinessCode = ExtractErrorCode(body);
                            if (probe.HttpStatus == 409) probe.Error = "版本冲突：云端数据已被其他设备更新";
                            else probe.Error = AuthAwareError(body, probe.HttpStatus);
                            CloudNetLog.Write("BIZ", string.Format("POST {0} → 业务错误 {1}: {2}", url, probe.BusinessCode, probe.Error));
                            return (false, probe.Error, true, probe);
                        }
                        var data = JsonConvert.DeserializeObject<ApiResponse<ServerPushResponse>>(body)?.data;
                        // 云端必须返回比 expected 更高的确定性版本：不存在、为 0 或原值都视为失败。
                        if (data == null || data.data_version <= CloudDataVersion) return (false, "云端未返回有效保存版本，请刷新核对，勿重复覆盖。", true, probe);
                        // The new version is saved together with the sync time, so a restart
                        // compares against it.
                        CloudDataVersion = data.data_version; _auth.Config.DataVersion = CloudDataVersion; _auth.SaveConfig();
                        LastSyncAt = DateTime.Now;
                        _auth.Config.LastSyncAt = LastSyncAt?.ToString("yyyy-MM-dd HH:mm:ss");
                        _auth.SaveConfig();
                        // Encrypted again with a fresh IV, so the cache bytes differ from the
                        // uploaded ones but decrypt to the same JSON.
                        SaveLocalCloudCopy(EncryptData(json, password));
                        StatusChanged?.Invoke("已同步 " + servers.Count + " 台服务器到云端");
                        return (true, "", true, probe);
                    }
                }
            } catch (TaskCanceledException ex) {
                probe.Error = string.Format("连接超时（{0} 秒未响应）", _timeout);
                CloudNetLog.Write("ERROR", string.Format("POST {0} → {1}", url, probe.Error), ex);
                return (false, probe.Error, false, probe);
            } catch (HttpRequestException ex) {
                probe.Error = DescribeNetworkError(ex); CloudNetLog.Write("ERROR", string.Format("POST {0} → {1}", url, probe.Error), ex);
                return (false, probe.Error, false, probe);
            } catch (Exception ex) {
                probe.Error = ex.Message;
                CloudNetLog.Write("ERROR", string.Format("POST {0} → {1}", url, probe.Error), ex);
                return (false, probe.Error, false, probe);
            }
        }

        /// <summary>从服务端 JSON 错误体中抠出业务码（error.code），如 VERSION_CONFLICT / NEW_DATA_WITHOUT_VERSION</summary>
        private static string ExtractErrorCode(string body) {
            // Returns null for a body that is not JSON or has no error.code.
            try {
                var obj = JsonConvert.DeserializeObject<JObject>(body);
                return obj?["error"]?["code"]?.ToString();
            } catch { return null; }
        }

        // ---- 已应答的 HTTP 错误：401 时统一转成「登录已失效/已过期」这种用户能读懂的话 ----

        /// <summary>这次失败是否属于「认证过期」（HTTP 401）。CloudSyncService 据此做自动刷新重试。</summary>
        private static bool IsAuthExpired(EndpointProbe probe) {
            // Only the HTTP status counts. A business code alone never triggers a token refresh.
            return probe.HttpStatus == 401;
        }

        /// <summary>已应答的非 2xx：401 转成明确的认证失效提示；其他走错误摘要。</summary>
        private static string AuthAwareError(string body, int status) {
            // A 401 with no message, or just "Unauthorized", becomes the re-login hint. A 401 with
            // a specific message keeps that message, and any other status gives the message or
            // "HTTP n".
            string summary = ExtractErrorMessage(body);
            if (status == 401) {
                if (string.IsNullOrEmpty(summary) || summary.Equals("Unauthorized", StringComparison.OrdinalIgnoreCase))
                    return "云端登录已过期（401），请到「云端服务器」页签退出登录后重新登录再试；若仍失败说明登录已彻底失效。";
            }
            return summary ?? string.Format("HTTP {0}", status);
        }

        /// <summary>从服务端错误体里取出 error.message（用于"已应答但失败"时的真实原因摘要）。</summary>
        private static string ExtractErrorMessage(string body) {
            // Returns null when the body is not JSON or has no error.message.
            try {
                var obj = JsonConvert.DeserializeObject<JObject>(body);
                return obj?["error"]?["message"]?.ToString();
            } catch { return null; }
        }

        /// <summary>把 .NET 的 HttpRequestException 翻译成人能看懂的网络层原因（DNS / 端口 / 更具体的 socket 错误）。</summary>
        private static string DescribeNetworkError(HttpRequestException ex) {
            // Only an inner SocketException is mapped by its error code. Any other exception keeps
            // its own message, with a generic text when Net35.IsWhite rejects that message.
            var socketEx = ex.InnerException as System.Net.Sockets.SocketException;
            if (socketEx != null) {
                switch (socketEx.SocketErrorCode) {
                    case System.Net.Sockets.SocketError.HostNotFound:
                    case System.Net.Sockets.SocketError.TryAgain:
                    case System.Net.Sockets.SocketError.NoData:
                        return "无法解析主机名（DNS 解析失败）";
                    case System.Net.Sockets.SocketError.ConnectionRefused:
                        return "连接被拒绝（端口未开放或服务未监听）";
                    case System.Net.Sockets.SocketError.TimedOut:
                        return "连接超时";
                    default:
                        return "网络错误: " + socketEx.Message;
                }
            }
            return Net35.IsWhite(ex.Message) ? "网络请求失败" : ex.Message;
        }

        public void Shutdown() {
            // Stops future ticks. A tick that is already running still finishes under the lock.
            _syncTimer.Stop();
        }

        /// <summary>清除本地云端缓存（登出时调用）</summary>
        public void ClearLocalCache() {
            lock (_syncGate) {
                ClearLocalCacheCore();
            }
        }

        private void ClearLocalCacheCore() {
            // A file that cannot be deleted is ignored. The in-memory and Config reset below still
            // happens.
            try { if (File.Exists(GetCloudCachePath())) File.Delete(GetCloudCachePath()); } catch { }
            // With version 0, no endpoint and no readable list, any upload is refused until a new
            // successful pull.
            CloudDataVersion = 0;
            _auth.Config.DataVersion = 0;
            _auth.SaveConfig();
            _syncPassword = null;
            _lastServerInfo = null;
            _serverInfoFallback = false;
            _cloudReadable = false;
            _activeEndpoint = null;
            CloudServers = new List<ServerEntry>();
            CloudServersChanged?.Invoke(CloudServers);
        }

        /// <summary>手动启动自动同步计时器</summary>
        public void StartAutoSync() {
            // Does nothing unless auto sync is on and the user is logged in.
            if (AutoSync && _auth.IsLoggedIn)
                _syncTimer.Start();
        }

        // ---- 加密/解密（PBKDF2 + AES-256-CBC + HMAC-SHA256）----
        private static byte[] GetSyncSalt() {
            // Returns the same bytes on every call, so one password derives the same key on every
            // device and each device can decrypt the others' uploads.
            return Encoding.UTF8.GetBytes("CalvotoToolkit.SyncSalt.v1");
        }

        /// <summary>
        /// PBKDF2 through Rfc2898DeriveBytes with 200000 iterations gives a 32-byte AES-256 key. A
        /// full save derives it three times: for the backup, the upload and the cache copy.
        /// </summary>
        public static byte[] DeriveKey(string password) {
            byte[] salt = GetSyncSalt();
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 200000)) {
                return kdf.GetBytes(32);
            }
        }

        /// <summary>
        /// Output is Base64 of IV (16) + ciphertext + HMAC-SHA256 tag (32), with the tag taken over
        /// IV and ciphertext and one key used for both. For example, 20 plaintext bytes pad to 32,
        /// giving 80 bytes, which is 108 Base64 characters.
        /// </summary>
        private static string EncryptData(string plainText, string password) {
            byte[] key = DeriveKey(password);
            using (Aes aes = Aes.Create()) {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();
                byte[] iv = aes.IV;
                using (var encryptor = aes.CreateEncryptor()) {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    using (var hmac = new HMACSHA256(key)) {
                        byte[] signedMessage = new byte[iv.Length + cipherBytes.Length];
                        Buffer.BlockCopy(iv, 0, signedMessage, 0, iv.Length);
                        Buffer.BlockCopy(cipherBytes, 0, signedMessage, iv.Length, cipherBytes.Length);
                        byte[] tag = hmac.ComputeHash(signedMessage);
                        byte[] result = new byte[iv.Length + cipherBytes.Length + tag.Length];
                        Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                        Buffer.BlockCopy(cipherBytes, 0, result, iv.Length, cipherBytes.Length);
                        Buffer.BlockCopy(tag, 0, result, iv.Length + cipherBytes.Length, tag.Length);
                        return Convert.ToBase64String(result);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the same layout, checks the tag before decrypting, and throws
        /// CryptographicException on a short input or a tag mismatch. For example, 80 bytes gives
        /// 32 bytes of ciphertext.
        /// </summary>
        private static string DecryptData(string encryptedBase64, string password) {
            byte[] key = DeriveKey(password);
            byte[] combined = Convert.FromBase64String(encryptedBase64);
            const int ivLen = 16, hmacLen = 32;
            var ivBytes = new byte[ivLen];
            int cipherLen = combined.Length - ivLen - hmacLen;
            if (cipherLen < 0) throw new CryptographicException("Invalid encrypted data length");
            var cipherBytes = new byte[cipherLen];
            var actualTag = new byte[hmacLen];
            Buffer.BlockCopy(combined, 0, ivBytes, 0, ivLen);
            Buffer.BlockCopy(combined, ivLen, cipherBytes, 0, cipherLen);
            Buffer.BlockCopy(combined, ivLen + cipherLen, actualTag, 0, hmacLen);
            using (var hmac = new HMACSHA256(key)) {
                byte[] signedMessage = new byte[ivLen + cipherBytes.Length];
                Buffer.BlockCopy(ivBytes, 0, signedMessage, 0, ivLen);
                Buffer.BlockCopy(cipherBytes, 0, signedMessage, ivLen, cipherBytes.Length);
                byte[] expectedTag = hmac.ComputeHash(signedMessage);
                // 恒定时间比较：避免时序侧信道
                if (!ConstantTimeEquals(expectedTag, actualTag))
                    throw new CryptographicException("数据完整性校验失败：密文可能被篡改");
                using (Aes aes = Aes.Create()) {
                    aes.Key = key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.IV = ivBytes;
                    using (var decryptor = aes.CreateDecryptor()) {
                        byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }
            }
        }

        private static bool ConstantTimeEquals(byte[] a, byte[] b) {
            // Visits every byte whatever differs, so the running time does not depend on where the
            // tags diverge.
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>云端服务器列表本地缓存路径</summary>
        public static string GetCloudCachePath() {
            // One fixed file under the data directory, shared by all accounts on this machine.
            return Net35.Combine(AppPaths.DataDir, "cloud-servers.cache");
        }

        public string GetLastServerInfoFirstHost()
        {
            // Checks host before ip, the reverse of TryFallbackFromServerInfo. Returns "" when no
            // plaintext copy is held.
            if (_lastServerInfo == null || _lastServerInfo.Count == 0) return "";
            var item = _lastServerInfo[0];
            return (string)item["host"] ?? (string)item["ip"] ?? "";
        }

        /// <summary>是否有本地缓存</summary>
        public static bool HasLocalCache() {
            // Any error while checking the path counts as no cache.
            try { return File.Exists(GetCloudCachePath()); } catch { return false; }
        }

        /// <summary>保存云端服务器列表到本地：直接写加密好的 Base64</summary>
        private void SaveLocalCloudCopy(string encryptedBase64) {
            // Overwrites the whole file. Write errors propagate to the calling request method's
            // catch.
            File.WriteAllText(GetCloudCachePath(), encryptedBase64);
        }

        public void Dispose() {
            // Releases the timer. It does not wait for a tick that is still running.
            _syncTimer?.Dispose();
        }
    }
}
