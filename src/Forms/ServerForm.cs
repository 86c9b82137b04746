/*
 * A WinForms window for managing remote server entries in two tabs: a local list kept on disk
 * through ServerStorage, and a cloud list synced through _cloudSync. Local and cloud lists are
 * separate; they are linked only by host and port when copying down or deleting a cloud entry.
 * Every cloud write first checks _cloudOperationBusy, then takes a cloud password from
 * GetCloudPassword, and clones the list so the background task works on a snapshot. On the UI
 * thread, the busy flag is set before the await and cleared in finally, so a second cloud
 * operation started meanwhile returns at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>服务器工具：本地 / 云端双 Tab + 云端同步、检测、批量导入导出。</summary>
    public partial class ServerForm : ToolFormBase
    {
        /// <summary>
        /// Not readonly: after a successful single upload, UploadSelectedToCloud swaps in the sync
        /// object's CloudServers list.
        /// </summary>
        private List<ServerEntry> _cloudServers = new List<ServerEntry>();
        /// <summary>
        /// The local server list. Every change here is followed by ServerStorage.Save and
        /// RefreshList.
        /// </summary>
        private readonly List<ServerEntry> _servers = new List<ServerEntry>();
        private readonly Dictionary<string, string> _status = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _latency = new Dictionary<string, int>();
        /// <summary>
        /// The interval is in milliseconds, so 300000 is five minutes between automatic
        /// connectivity checks.
        /// </summary>
        private readonly Timer _onlineTimer = new Timer { Interval = 300000 };
        private string _protoFilter = "rdp";
        private int _sortColumn = -1;
        private bool _sortAscending = true;
        private bool _doubleClickConnect = true;
        private string _cloudSyncMode = "manual";
        private ToolTip _tooltip = new ToolTip { AutoPopDelay = 5000, InitialDelay = 500 };
        /// <summary>
        /// Gates every operation that rewrites the local list from cloud data: both copy methods
        /// and RunCloudTransfer refuse to run while this is false.
        /// </summary>
        private bool _unlocked = true;
        private readonly Dictionary<string, int> _pingLatency = new Dictionary<string, int>();
        private bool _notifyDiskAuto = true;
        private bool _notifyNetAuto = true;
        private string _fallbackAdsText = "示例集市，平台开放商家与技术开发者入驻，发布资源、承接定制订单，标准化担保交易体系，保障买卖双方权益   点击打开 访问：www.market-hub.example";
        private string _fallbackAdsLink = "https://www.market-hub.example";
        private int _adsRefreshMs = 300000;
        private int _adsRetryMs = 30000;
        private string _adsLink = "https://www.market-hub.example";
        private readonly List<string> _adsLinks = new List<string>();

        /// <summary>
        /// The first selected cloud row's Tag, set by RefreshCloudList. It is null when nothing is
        /// selected or the Tag is not a ServerEntry.
        /// </summary>
        private ServerEntry CloudSel => _cloudList.SelectedItems.Count > 0 ? _cloudList.SelectedItems[0].Tag as ServerEntry : null;

        public ServerForm()
            : base(AppTitle.Header("服务器工具"), new Size(730, 630))
        {
            MinimumSize = new Size(670, 550);
            KeyPreview = true;
            // Settings are read once here, so the notification switches stay fixed while the form
            // is open.
            var settings = SettingsService.Load();
            _notifyOfflineAuto = settings.NotifyOfflineOnAutoCheck;
            _notifyDiskAuto = settings.NotifyDiskCheck;
            _notifyNetAuto = settings.NotifyNetCheck;
            BuildLayout();
            KeyDown += delegate(object _, KeyEventArgs e) { if (e.KeyCode == Keys.F5) RefreshOnlineAsync(); };
            Load += delegate(object _, EventArgs __) { LoadAll(); };
            // The timer passes a copy of _servers, so an automatic check keeps a stable list even
            // if the user edits the list meanwhile.
            _onlineTimer.Tick += delegate(object _, EventArgs __) { RefreshOnlineAsync(_servers.ToList(), "自动连通检测完成。", _notifyOfflineAuto); };
            MasterVault.Locked += delegate(object _, EventArgs __) { LockView(); };
            // This runs after BuildLayout, so it hides the marquee that BuildLayout put in the
            // status bar.
            _adsMarquee.Visible = false;
        }

        private void BuildLayout()
        {
            KeyPreview = true;
            KeyDown += OnServerFormKeyDown;
            BackColor = PageBackColor;

            // Six rows: menu, a fixed spacer, the tab bar, a second spacer, the content area
            // taking all remaining height, and the status bar. Rows 1 and 3 get no control and
            // only add gaps.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = PageBackColor,
                Padding = new Padding(6, 0, 6, 2)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // 菜单
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8f));             // 菜单-Tab间隙
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));            // Tab
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 10f));            // Tab-内容间隙
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));            // 内容
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));            // 底部状态栏
            Controls.Add(root);

            MenuStrip strip = BuildMenuBar();
            root.Controls.Add(strip, 0, 0);
            MainMenuStrip = strip;

            // Called before the tab bar and the local and cloud content panels are used below.
            BuildMainPanels();

            root.Controls.Add(BuildTabBar(), 0, 2);

            // 本地内容
            var localLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = PageBackColor,
                Margin = Padding.Empty
            };
            localLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _list = BuildList();
            localLayout.Controls.Add(_list, 0, 0);
            _localContentPanel.Controls.Add(localLayout);
            // One host panel holds both the local and cloud panels in the same cell. The cloud
            // panel starts hidden, so the local tab shows first.
            var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            content.Controls.Add(_localContentPanel);
            root.Controls.Add(content, 0, 4);

            // 云端内容
            content.Controls.Add(_cloudContentPanel);
            _cloudContentPanel.Visible = false;

            // 底部状态栏 + 广告
            var statusBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = UiTheme.PanelBg,
                Margin = Padding.Empty,
                Padding = new Padding(8, 3, 0, 0)
            };
            // The label column sizes to its text and the marquee column takes the rest of the
            // width.
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _statusLabel = new Label
            {
                AutoSize = true,
                BackColor = UiTheme.PanelBg,
                ForeColor = TextColor,
                Font = Net35.UIFont(9f, FontStyle.Bold),
                Text = "右键列表新增/编辑/删除/刷新；F5 刷新全部；双击主机直接连接。",
                Margin = new Padding(0, 0, 12, 0)
            };
            _adsMarquee = new MarqueeLabel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.PanelBg,
                ForeColor = UiTheme.Accent,
                Font = Net35.UIFont(9f, FontStyle.Bold),
                MarqueeText = "公告加载中…"
            };
            statusBar.Controls.Add(_statusLabel, 0, 0);
            statusBar.Controls.Add(_adsMarquee, 1, 0);
            root.Controls.Add(statusBar, 0, 5);
        }

        // ==================== 云端 ====================

        private void RefreshCloudList()
        {
            // BeginUpdate/EndUpdate keep the list from redrawing for each added row during the
            // rebuild.
            _cloudList.BeginUpdate();
            _cloudList.Items.Clear();
            foreach (var s in _cloudServers)
            {
                // A null protocol is shown as rdp, and ConnectCloudSelected connects it as rdp.
                var item = new ListViewItem(s.Proto ?? "rdp");
                item.SubItems.Add(s.Host ?? "");
                item.SubItems.Add(s.PortStr);
                item.SubItems.Add(s.Username ?? "");
                item.SubItems.Add(s.ServerRoom ?? "");
                item.SubItems.Add(s.ExpireDate ?? "");
                item.SubItems.Add(s.Remark ?? "");
                item.SubItems.Add(s.UpdatedAt ?? "");
                // The Tag holds the entry itself; CloudSel and CopyCloudToLocal read it back from
                // here.
                item.Tag = s;
                _cloudList.Items.Add(item);
            }
            _cloudList.EndUpdate();
            _cloudStatusBar.Text = _cloudLoggedIn
                ? "  ☁ 已登录: " + (_cloudAuth?.Config.Email) + "  |  共 " + _cloudServers.Count + " 台云端服务器"
                : "  ☁ 请登录云端同步";
        }

        /// <summary>
        /// The new entry goes into the in-memory cloud list first; SyncToCloud then redraws the
        /// list and uploads the whole list.
        /// </summary>
        private void AddCloudServer()
        {
            if (_cloudOperationBusy) { MessageBox.Show(this, "正在操作云端，请稍后重试。", "提示"); return; }
            if (!_cloudLoggedIn) { MessageBox.Show(this, "请先登录云端。", "提示"); return; }
            using (var d = new ServerEditDialog(null, "rdp"))
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    _cloudServers.Add(d.Result);
                    SyncToCloud("已添加云服务器");
                }
            }
        }

        private void EditCloudServer()
        {
            if (_cloudOperationBusy) { MessageBox.Show(this, "正在操作云端，请稍后重试。", "提示"); return; }
            var s = CloudSel;
            if (s == null) return;
            if (!_cloudLoggedIn) { return; }
            // The dialog gets the existing entry to edit. Its result replaces the entry with the
            // same Id. If no Id matches, the list is unchanged but the sync still runs.
            using (var d = new ServerEditDialog(s, null))
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    int idx = _cloudServers.FindIndex(ss => ss.Id == s.Id);
                    if (idx >= 0) _cloudServers[idx] = d.Result;
                    SyncToCloud("已修改云服务器");
                }
            }
        }

        private void DeleteCloudServer()
        {
            if (_cloudOperationBusy) { MessageBox.Show(this, "正在操作云端，请稍后重试。", "提示"); return; }
            var s = CloudSel;
            if (s == null) return;
            if (!_cloudLoggedIn) { return; }
            if (MessageBox.Show(this, "确认删除 " + s.Host + ":" + s.PortStr + "？", "删除确认",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // The cloud entry is matched by Id. Local entries are matched by host and port, with a
            // null host read as empty. A cloud entry "a":22 removes every local "a":22 entry,
            // whatever its Id.
            _cloudServers.RemoveAll(ss => ss.Id == s.Id);
            // SyncToCloud is async void, so the local deletion below runs without waiting for the
            // upload to finish.
            SyncToCloud("已删除云服务器");
            // 同步删除本地同主机端口的记录
            if (_servers.RemoveAll(ls => (ls.Host ?? "") == (s.Host ?? "") && ls.PortStr == s.PortStr) > 0)
            {
                ServerStorage.Save(_servers);
                RefreshList();
            }
        }

        private void ConnectCloudSelected()
        {
            var s = CloudSel;
            if (s == null) return;
            try
            {
                // Any protocol other than rdp, ftp or sftp falls through to SSH.
                if ((s.Proto ?? "rdp") == "rdp") RemoteService.LaunchRdp(s, "全屏");
                else if (s.Proto == "ftp") RemoteService.LaunchFtp(s);
                else if (s.Proto == "sftp") RemoteService.LaunchSftp(s);
                else RemoteService.LaunchSsh(s);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "连接失败"); }
        }

        /// <summary>
        /// Copies only the selected rows. It checks the lock but not cloud login, since it reads
        /// rows already in the list.
        /// </summary>
        private void CopyCloudToLocal()
        {
            if (_cloudList.SelectedItems.Count == 0) return;
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            int copied = 0;
            foreach (ListViewItem item in _cloudList.SelectedItems)
            {
                var e = item.Tag as ServerEntry;
                if (e == null) continue;
                // 按 Host+Port 去重
                if (_servers.Any(ls => (ls.Host ?? "") == (e.Host ?? "") && ls.PortStr == e.PortStr)) continue;
                var ne = e.Clone();
                // The counter suffix keeps Ids distinct when several copies share one tick value:
                // two rows in the same tick get srv_T_0 and srv_T_1.
                ne.Id = "srv_" + DateTime.Now.Ticks + "_" + copied;
                _servers.Add(ne);
                copied++;
            }
            if (copied > 0)
            {
                ServerStorage.Save(_servers);
                RefreshList();
                _statusLabel.Text = "已从云端复制 " + copied + " 台到本地。";
            }
            else
            {
                // This also shows when no selected row carried a ServerEntry Tag.
                MessageBox.Show(this, "本地已存在相同主机，跳过。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void CopyAllCloudToLocal()
        {
            if (!_cloudLoggedIn) { MessageBox.Show(this, "请先登录云端。", "提示"); return; }
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            if (_cloudServers.Count == 0) { MessageBox.Show(this, "云端暂无机服务器，无法加载。\n如果已点过同步仍为空，请查看弹出的「云端为空诊断」或 DataDir/cloud-diagnostic.txt。", "提示"); return; }
            int total = 0;
            for (int i = 0; i < _cloudServers.Count; i++)
            {
                var e = _cloudServers[i];
                if (_servers.Any(ls => (ls.Host ?? "") == (e.Host ?? "") && ls.PortStr == e.PortStr)) continue;
                var ne = e.Clone();
                // This suffix is the cloud index, not a copy count. Skipped duplicates leave gaps
                // such as srv_T_0 and srv_T_2, and the Ids stay unique.
                ne.Id = "srv_" + DateTime.Now.Ticks + "_" + i;
                _servers.Add(ne);
                total++;
            }
            if (total > 0)
            {
                ServerStorage.Save(_servers);
                RefreshList();
                _statusLabel.Text = "已从云端加载 " + total + " 台到本地。";
            }
            else
            {
                _statusLabel.Text = "本地已包含全部云端服务器，无需加载。";
            }
        }

        /// <summary>
        /// Only pulls from the cloud; nothing local is uploaded.
        /// </summary>
        private async void DoSyncNow()
        {
            if (!_cloudLoggedIn || _cloudSync == null || _cloudOperationBusy) return;
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) return;
            _cloudOperationBusy = true;
            try
            {
                // The network call runs off the UI thread. Err is the message shown on failure.
                var r = await Task.Run(() => _cloudSync.RefreshCloud(pwd));
                UpdateCloudStatus(r.Ok ? "已刷新云端（未上传本地数据）" : r.Err);
            }
            catch (Exception ex) { UpdateCloudStatus(ex.Message); }
            finally { _cloudOperationBusy = false; }
        }

        /// <summary>
        /// Modes are "download", "clear", "replace" and, for the notice text, any other value as
        /// merge. The lists are cloned after the optional refresh and before the confirmation.
        /// </summary>
        private async void RunCloudTransfer(string mode)
        {
            if (!_cloudLoggedIn || _cloudSync == null || _cloudOperationBusy) return;
            if (!_unlocked) { MessageBox.Show(this, "请先解锁主机列表。", "提示"); return; }
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) return;
            var sync = _cloudSync;
            string email = _cloudAuth?.Config.Email ?? "";
            _cloudOperationBusy = true;
            try
            {
                if (mode == "download")
                {
                    // A download first refreshes the cloud list, so the count in the confirmation
                    // and the data written locally are current.
                    var current = await Task.Run(() => sync.RefreshCloud(pwd));
                    if (!current.Ok)
                    {
                        MessageBox.Show(this, current.Err, "下载失败");
                        return;
                    }
                }
                // This version is read on the UI thread and passed with the snapshot to the save
                // or upload call.
                int version = _cloudViewVersion;
                // The clones are the data sent to the background task, so edits made to the live
                // lists after this point do not change what is sent.
                var local = _servers.Select(item => item.Clone()).ToList();
                var cloud = _cloudServers.Select(item => item.Clone()).ToList();
                string notice = mode == "clear"
                    ? "清空云端全部 " + cloud.Count + " 台服务器，本地不变。"
                    : mode == "replace"
                        ? "以本机 " + local.Count + " 台替换云端 " + cloud.Count + " 台。云端独有的旧记录将移除，同名连接以本机为准。"
                        : mode == "download"
                            ? "以云端 " + cloud.Count + " 台替换本机 " + local.Count + " 台。本机独有的旧记录将移除。"
                            : "仅添加云端没有的本地连接。已有连接不覆盖，云端多余项不删除。";
                // Replacing the cloud with an empty local list is refused; emptying the cloud has
                // to go through the explicit "clear" mode.
                if (mode == "replace" && local.Count == 0)
                {
                    MessageBox.Show(this, "本机为空；如确需清空，请使用清空云端。", "提示");
                    return;
                }
                if (MessageBox.Show(this, notice + "\n\n替换前会保留加密备份。是否继续？", "确认数据方向",
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                if (mode == "download")
                {
                    string backupDir = Net35.Combine(AppPaths.DataDir, "server-history");
                    Directory.CreateDirectory(backupDir);
                    // The current local list is saved first so that the backup copy holds it. The
                    // timestamp plus a GUID gives each backup its own file name, even for two in
                    // the same second.
                    ServerStorage.Save(_servers);
                    File.Copy(AppPaths.ServersPath, Net35.Combine(backupDir,
                        "local-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".backup"));
                    // The cloud list is written to disk before the in-memory list is replaced,
                    // then the view is redrawn. Nothing is uploaded on this path.
                    ServerStorage.Save(cloud);
                    _servers.Clear();
                    _servers.AddRange(cloud);
                    RefreshList();
                    UpdateCloudStatus("已用云端替换本地；没有上传任何数据。");
                    return;
                }
                var result = await Task.Run(() =>
                {
                    // Merge uploads only the missing entries. "clear" saves an empty list as the
                    // new snapshot, and "replace" saves the local list.
                    if (mode == "merge") return sync.UploadMissing(local, version, pwd, email);
                    return sync.SaveSnapshot(mode == "clear" ? new List<ServerEntry>() : local, version, pwd, email);
                });
                UpdateCloudStatus(result.Ok ? "云端操作完成" : result.Err);
                if (!result.Ok) MessageBox.Show(this, result.Err, "未完成");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "操作失败"); }
            finally { _cloudOperationBusy = false; }
        }

        /// <summary>
        /// The list view is redrawn before any check, so an edit shows at once even when the upload
        /// is skipped because another operation is busy, there is no sync object, or no password is
        /// available.
        /// </summary>
        private async void SyncToCloud(string msg)
        {
            RefreshCloudList();
            if (_cloudOperationBusy || _cloudSync == null) return;
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) return;
            var sync = _cloudSync;
            // A cloned snapshot of the current cloud list is uploaded as a whole, with the version
            // and email read on the UI thread.
            var snapshot = _cloudServers.Select(item => item.Clone()).ToList();
            int version = _cloudViewVersion;
            string email = _cloudAuth?.Config.Email ?? "";
            _cloudOperationBusy = true;
            try
            {
                var ok = await Task.Run(() => sync.SaveSnapshot(snapshot, version, pwd, email));
                UpdateCloudStatus(ok.Ok ? msg : ok.Err);
                if (!ok.Ok) MessageBox.Show(this, ok.Err, "云端修改未保存");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "云端修改未保存"); }
            finally { _cloudOperationBusy = false; }
        }

        // ==================== 上传单台/全部到云端 ====================

        private void UploadSelectedToCloud()
        {
            if (!_cloudLoggedIn)
            {
                MessageBox.Show(this, "请先切换到「云端服务器」Tab 并登录。", "提示");
                return;
            }
            var s = Sel;
            if (s == null) return;

            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd))
            {
                MessageBox.Show(this, "缺少云端密码，请重新登录后重试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A clone is stamped with the current local time in "yyyy-MM-dd HH:mm:ss" form, so the
            // local entry itself keeps its old UpdatedAt.
            var copy = s.Clone();
            copy.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var sync = _cloudSync;
            if (sync == null) return;
            if (MessageBox.Show(this,
                "上传这台服务器：不存在则新增，相同主机和端口则更新；不影响其他云端记录。是否继续？",
                "确认单台上传", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // 提前保存主线程变量（在闭包捕获前）
            int expectedVersion = _cloudViewVersion;
            var email = _cloudAuth?.Config.Email ?? "";
            var host = s.Host ?? "";

            // The upload below is started without being awaited. This method returns right after
            // setting the status text, and the result arrives later on the UI thread.
            _statusLabel.Text = "正在上传到云端: " + host + " ...";

            Task.Run(() =>
            {
                (bool Ok, string Err) result;
                // Any exception becomes a failed tuple, so the UI step always receives a result to
                // show.
                try { result = sync.UploadSingleServer(copy, pwd, email, expectedVersion); }
                catch (Exception ex) { result = (false, ex.Message); }
                // Marshals back to the UI thread. BeginInvoke throws once the form is disposed; the
                // IsDisposed check covers the form being closed after the result was queued.
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (IsDisposed) return;
                        if (result.Ok)
                        {
                            // On success the form takes the sync object's list as its cloud list,
                            // then redraws from it.
                            _cloudServers = sync.CloudServers;
                            RefreshCloudList();
                            _statusLabel.Text = "已上传到云端: " + host;
                            MessageBox.Show(this, "已成功上传到云端。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            _statusLabel.Text = "上传失败";
                            MessageBox.Show(this, "上传失败：" + result.Err, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        private void UploadAllToCloud()
        {
            // Goes through the "replace" path, so the empty-local refusal, the confirmation and
            // the snapshot upload all apply.
            RunCloudTransfer("replace");
        }

        private void ShowCloudLog()
        {
            if (!_cloudLoggedIn || _cloudAuth == null) return;
            // This call is made directly rather than in Task.Run. A failed result shows a warning
            // and no window opens.
            var r = _cloudAuth.GetAuditLog(1, 200);
            if (!r.Ok) { MessageBox.Show(this, "查询登录历史失败：" + r.Err, "登录历史", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var items = r.Page?.items;
            if (items == null || items.Count == 0) { MessageBox.Show(this, "暂无登录记录。", "登录历史", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (var f = new Form())
            {
                f.Text = "登录历史（最近 " + items.Count + " 条）"; f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(900, 520); f.MinimumSize = new Size(640, 380); f.MinimizeBox = false; f.ShowInTaskbar = false;
                var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, BorderStyle = BorderStyle.None };
                lv.Columns.Add("时间", 150); lv.Columns.Add("操作", 90); lv.Columns.Add("结果", 65); lv.Columns.Add("客户端", 220); lv.Columns.Add("IP", 125); lv.Columns.Add("备注", 210);
                foreach (var item in items)
                {
                    // Known action codes map to labels. An unknown code is shown as it is, and a
                    // null code is shown as "操作".
                    string act = item.action == "login" ? "登录" : item.action == "register" ? "注册" : item.action == "device_bind" ? "绑定新设备" : item.action == "device_verify_toggle" ? "验证开关" : item.action == "logout" ? "退出登录" : item.action ?? "操作";
                    string res = item.result == "success" ? "成功" : item.result == "failed" ? "失败" : item.result == "need_verify" ? "待验证" : item.result ?? "";
                    // A blank device name shows a placeholder. OS info, when present, is added in
                    // full-width parentheses after the device name.
                    string dev = Net35.IsWhite(item.device_name) ? "未知设备" : item.device_name.Trim();
                    string os = Net35.IsWhite(item.os_info) ? "" : "（" + item.os_info.Trim() + "）";
                    // A reason is shown only on failed rows that carry a non-blank fail_reason.
                    string note = item.result == "failed" && !Net35.IsWhite(item.fail_reason) ? item.fail_reason.Trim() : "";
                    var row = new ListViewItem(item.created_at ?? ""); row.SubItems.Add(act); row.SubItems.Add(res); row.SubItems.Add(dev + os); row.SubItems.Add(item.ip_address ?? ""); row.SubItems.Add(note);
                    lv.Items.Add(row);
                }
                f.Controls.Add(lv);
                // The window is modal, and the using block disposes it once closed.
                f.ShowDialog(this);
            }
        }
    }
}
