/*
 * Runs the cloud tab: the login panel until a login succeeds or a saved login resumes on Shown,
 * then the list panel backed by one CloudSyncService per session. The login password is also the
 * data key and lives only in _cloudPassword; GetCloudPassword asks for it when a resumed session
 * lacks it. Long operations run on pool threads while _cloudOperationBusy is set. Sync events come
 * back through OnCloudSyncEvent, which ignores any sync that is no longer current. Every view
 * update reloads _cloudServers from the sync and may trigger the one-time empty-list diagnosis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>The cloud tab of the server tool: account login, the cloud list and its menu.</summary>
    public partial class ServerForm
    {
        private ListView _cloudList;
        private Label _cloudStatusBar;
        private bool _cloudLoggedIn;
        private CloudAuthService _cloudAuth;
        private CloudSyncService _cloudSync;
        /// <summary>
        /// Set during session start, logout and password change. Logout and password change refuse
        /// to begin while it is true.
        /// </summary>
        private bool _cloudOperationBusy;
        /// <summary>
        /// Data version of the sync that the shown list was taken from; reset to 0 on logout.
        /// </summary>
        private int _cloudViewVersion;
        private Panel _cloudLoginPanel;
        private Panel _cloudListPanel;
        private TextBox _cloudEmailBox;
        private TextBox _cloudPasswordBox;
        private Button _cloudLoginButton;
        /// <summary>The password given at login (the key of the cloud data); kept in memory only.</summary>
        private string _cloudPassword;
        /// <summary>
        /// True only while the password prompt is open, so a request made during that prompt
        /// returns without asking again.
        /// </summary>
        private bool _cloudPasswordAsked;
        /// <summary>
        /// Last status message, kept so that refreshes without a new message still show it.
        /// </summary>
        private string _cloudMessage;
        /// <summary>
        /// Cloud data version already diagnosed. It starts at -1 so that no version counts as
        /// diagnosed yet.
        /// </summary>
        private int _cloudDiagnosedVersion = -1;

        private void BuildCloudPanel()
        {
            _cloudAuth = new CloudAuthService();

            _cloudLoginPanel = new Panel { Dock = DockStyle.Fill, BackColor = PageBackColor };
            _cloudLoginPanel.Controls.Add(new Label { Text = "登录云端账号，在多台电脑间同步服务器列表", Location = new Point(60, 40), AutoSize = true, Font = Net35.UIFont(11f, FontStyle.Bold), ForeColor = TextColor });
            _cloudLoginPanel.Controls.Add(new Label { Text = "邮箱：", Location = new Point(60, 93), AutoSize = true, ForeColor = TextColor });
            _cloudEmailBox = new TextBox { Location = new Point(120, 90), Size = new Size(260, 24), Text = _cloudAuth.Config.Email ?? "" };
            _cloudLoginPanel.Controls.Add(_cloudEmailBox);
            _cloudLoginPanel.Controls.Add(new Label { Text = "密码：", Location = new Point(60, 131), AutoSize = true, ForeColor = TextColor });
            _cloudPasswordBox = new TextBox { Location = new Point(120, 128), Size = new Size(260, 24), PasswordChar = '*' };
            // Enter in the password box logs in. Suppressing the key press keeps the key from
            // reaching the box.
            _cloudPasswordBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CloudLogin(); } };
            _cloudLoginPanel.Controls.Add(_cloudPasswordBox);
            _cloudLoginButton = new Button { Text = "登录", Location = new Point(120, 168), Size = new Size(100, 30), FlatStyle = FlatStyle.Flat, BackColor = UiTheme.Accent, ForeColor = Color.White };
            _cloudLoginButton.Click += (_, __) => CloudLogin();
            _cloudLoginPanel.Controls.Add(_cloudLoginButton);
            _cloudLoginPanel.Controls.Add(new Label { Text = "云端数据用登录密码加密后上传，密码只保存在内存中。", Location = new Point(60, 216), AutoSize = true, ForeColor = UiTheme.MutedText });

            _cloudList = NewServerListView(new object[] { "更新时间", 130 });
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("新增云服务器", null, (_, __) => AddCloudServer());
            var edit = ctx.Items.Add("编辑", null, (_, __) => EditCloudServer());
            var delete = ctx.Items.Add("删除", null, (_, __) => DeleteCloudServer());
            var connect = ctx.Items.Add("连接", null, (_, __) => ConnectCloudSelected());
            var copy = ctx.Items.Add("复制到本地", null, (_, __) => CopyCloudToLocal());
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add("刷新云端", null, (_, __) => DoSyncNow());
            // Items that need a selection are enabled from the current selection each time the
            // menu opens.
            ctx.Opening += (_, __) => { edit.Enabled = delete.Enabled = connect.Enabled = copy.Enabled = _cloudList.SelectedItems.Count > 0; };
            _cloudList.ContextMenuStrip = ctx;
            _cloudStatusBar = new Label { Dock = DockStyle.Bottom, Height = 24, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, BackColor = UiTheme.PanelBg, ForeColor = TextColor };
            _cloudListPanel = new Panel { Dock = DockStyle.Fill, BackColor = PageBackColor, Visible = false };
            _cloudListPanel.Controls.Add(_cloudList);
            _cloudListPanel.Controls.Add(_cloudStatusBar);

            // Both panels fill the same area. Only one is visible at a time, switched by
            // StartCloudSession and CloudLogout.
            _cloudContentPanel.Controls.Add(_cloudLoginPanel);
            _cloudContentPanel.Controls.Add(_cloudListPanel);

            // A saved login resumes once the form is shown (after the local list's unlock).
            Shown += (_, __) => { if (_cloudAuth.IsLoggedIn) StartCloudSession(); };
            // Stops and releases whichever sync is current; after a logout it is null and nothing
            // is done.
            FormClosed += (_, __) =>
            {
                _cloudSync?.Shutdown();
                _cloudSync?.Dispose();
            };
        }

        private ToolStripMenuItem BuildCloudMenu()
        {
            var menu = new ToolStripMenuItem("云端");
            var autoSync = new ToolStripMenuItem("自动同步") { CheckOnClick = true };
            autoSync.Click += (_, __) =>
            {
                // With no sync, the click only toggles the check, and the next menu opening resets
                // it from the saved config.
                if (_cloudSync == null) return;
                _cloudSync.AutoSync = autoSync.Checked;
                _cloudSync.StartAutoSync();
            };
            menu.DropDownItems.Add("刷新云端", null, (_, __) => DoSyncNow());
            menu.DropDownItems.Add("仅上传云端缺少的", null, (_, __) => RunCloudTransfer("merge"));
            menu.DropDownItems.Add("以本地替换云端", null, (_, __) => UploadAllToCloud());
            menu.DropDownItems.Add("以云端替换本地", null, (_, __) => RunCloudTransfer("download"));
            menu.DropDownItems.Add("清空云端", null, (_, __) => RunCloudTransfer("clear"));
            menu.DropDownItems.Add("全部加载到本地", null, (_, __) => CopyAllCloudToLocal());
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("登录历史", null, (_, __) => ShowCloudLog());
            menu.DropDownItems.Add("修改云账号密码", null, (_, __) => ChangeCloudPassword());
            menu.DropDownItems.Add(autoSync);
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add("退出登录", null, (_, __) => CloudLogout());
            menu.DropDownOpening += (_, __) =>
            {
                // Every item, auto-sync and logout included, is enabled only while logged in.
                foreach (ToolStripItem item in menu.DropDownItems) item.Enabled = _cloudLoggedIn;
                autoSync.Checked = _cloudAuth != null && _cloudAuth.Config.AutoSync;
            };
            return menu;
        }

        /// <summary>
        /// The login password, asked with ServerUnlockDialog when the form resumed a saved login and kept once the
        /// platform accepts it; an empty, cancelled or refused prompt is asked again at the next cloud operation.
        /// </summary>
        private string GetCloudPassword()
        {
            // Prompts only when logged in, with no password held and no prompt already open.
            // Otherwise it returns whatever is held, which may be null.
            if (_cloudPassword == null && _cloudLoggedIn && !_cloudPasswordAsked)
            {
                _cloudPasswordAsked = true;
                string pwd;
                if (ServerUnlockDialog.Prompt(this, "云端密码", "请输入云账号 " + _cloudAuth.Config.Email + " 的登录密码，用于解密云端数据。", out pwd) && !string.IsNullOrEmpty(pwd))
                {
                    // The typed password is checked by logging in again. Only an accepted password
                    // is kept, and only then does auto-sync start.
                    var r = _cloudAuth.Login(_cloudAuth.Config.Email, pwd);
                    if (r.Ok)
                    {
                        _cloudPassword = pwd;
                        _cloudSync?.StartAutoSync();
                    }
                    else MessageBox.Show(this, "云端密码未通过验证：" + r.Err, "云端密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                _cloudPasswordAsked = false;
            }
            return _cloudPassword;
        }

        /// <summary>Called when a cloud operation has ended, so an empty list here is worth the diagnosis.</summary>
        private void UpdateCloudStatus(string message)
        {
            ShowCloudServers(message);
            DiagnoseEmptyCloud();
        }

        private void ShowCloudServers(string message)
        {
            if (_cloudSync != null)
            {
                _cloudServers = _cloudSync.CloudServers.Select(s => s.Clone()).ToList();
                // Records the data version the view was taken from.
                _cloudViewVersion = _cloudSync.CloudDataVersion;
            }
            // A null message keeps the previous one, so list refreshes from events do not wipe the
            // status text.
            if (message != null) _cloudMessage = message;
            RefreshCloudList();
            // The message is appended after the text RefreshCloudList leaves in the status bar,
            // with newlines flattened to spaces.
            if (!Net35.IsWhite(_cloudMessage)) _cloudStatusBar.Text += "  |  " + _cloudMessage.Replace("\n", " ");
        }

        /// <summary>「云端为空诊断」: the platform reported servers at the last pull but the list came out empty.</summary>
        private void DiagnoseEmptyCloud()
        {
            var sync = _cloudSync;
            // Runs only when the view is empty, the last pull reported servers, that pull matches
            // the current data version and this version was not yet diagnosed. Each version is
            // therefore reported at most once.
            if (sync == null || _cloudServers.Count > 0 || sync.LastPullServerCount == 0
                || sync.LastPullDataVersion != sync.CloudDataVersion || _cloudDiagnosedVersion == sync.CloudDataVersion) return;
            _cloudDiagnosedVersion = sync.CloudDataVersion;
            string text = "云端为空诊断（" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "）\r\n"
                + "账号：" + _cloudAuth.Config.Email + "\r\n"
                + "has_data：" + sync.LastPullHasData + "\r\n"
                + "server_count：" + sync.LastPullServerCount + "\r\n"
                + "data_version：" + sync.LastPullDataVersion + "\r\n"
                + "server_info 条数：" + sync.LastPullServerInfoCount + "\r\n"
                + "server_info 首条主机：" + sync.GetLastServerInfoFirstHost() + "\r\n";
            string path = Net35.Combine(AppPaths.DataDir, "cloud-diagnostic.txt");
            // Written through AtomicFile.Write, which supplies a temporary path for the text to be
            // written to.
            AtomicFile.Write(path, temp => File.WriteAllText(temp, text, Encoding.UTF8));
            MessageBox.Show(this, "云端报告有服务器，但列表为空（可能是密码不匹配无法解密）。\n\n" + text + "\n已写入 " + path, "云端为空诊断", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private async void CloudLogin()
        {
            string email = _cloudEmailBox.Text.Trim();
            string pwd = _cloudPasswordBox.Text;
            if (email.Length == 0 || pwd.Length == 0)
            {
                MessageBox.Show(this, "请输入邮箱和密码。", "云端登录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _cloudLoginButton.Enabled = false;
            try
            {
                // The login runs off the UI thread with the button disabled. The finally
                // re-enables the button on both the failure return and success.
                var r = await Task.Run(() => _cloudAuth.Login(email, pwd));
                if (!r.Ok)
                {
                    MessageBox.Show(this, "登录失败：" + r.Err, "云端登录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            finally { _cloudLoginButton.Enabled = true; }
            // The box is cleared, but the password stays in memory as the data key for this
            // session.
            _cloudPasswordBox.Text = "";
            _cloudPassword = pwd;
            StartCloudSession();
        }

        /// <summary>Shows the list, creates the sync for the current endpoints and pulls the cloud list off the UI thread.</summary>
        private async void StartCloudSession()
        {
            _cloudLoggedIn = true;
            _cloudLoginPanel.Visible = false;
            _cloudListPanel.Visible = true;
            // A new sync is made for each session. Its handlers capture this instance, so events
            // from an older sync are ignored in OnCloudSyncEvent.
            var sync = _cloudSync = new CloudSyncService(_cloudAuth, RemoteService.GetApiUrls());
            sync.StatusChanged += msg => OnCloudSyncEvent(sync, msg);
            sync.CloudServersChanged += _ => OnCloudSyncEvent(sync, null);
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd))
            {
                // The session stays logged in without the initial pull, so the next cloud
                // operation prompts for the password again.
                UpdateCloudStatus("未输入云端密码，无法解密云端数据；下次云端操作时将再次询问。");
                return;
            }
            _cloudOperationBusy = true;
            const string connecting = "正在连接云端…";
            UpdateCloudStatus(connecting);
            try
            {
                // InitializeSync runs on a pool thread with the busy flag set, so logout and
                // password change wait for it.
                var r = await Task.Run(() => sync.InitializeSync(pwd));
                // A message the sync raised meanwhile (such as a fallback to the plain rows) stays shown.
                UpdateCloudStatus(!r.Ok ? r.Err : _cloudMessage == connecting ? "已连接云端" : null);
            }
            catch (Exception ex) { UpdateCloudStatus(ex.Message); }
            finally { _cloudOperationBusy = false; }
        }

        /// <summary>The sync raises its events on worker threads, also midway through an operation; they reach the UI thread here, for the current sync only.</summary>
        private void OnCloudSyncEvent(CloudSyncService sync, string message)
        {
            try
            {
                // Events arriving before the handle exists or after disposal are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                // The current-sync check runs on the UI thread, after any logout or new session
                // queued earlier has already changed _cloudSync.
                BeginInvoke(new Action(() => { if (!IsDisposed && sync == _cloudSync) ShowCloudServers(message); }));
            }
            catch (InvalidOperationException) { }
        }

        private async void CloudLogout()
        {
            if (_cloudOperationBusy) { MessageBox.Show(this, "正在操作云端，请稍后重试。", "提示"); return; }
            var sync = _cloudSync;
            // Clearing _cloudSync first makes OnCloudSyncEvent ignore events the old sync still
            // raises while shutting down.
            _cloudSync = null;
            _cloudOperationBusy = true;
            try
            {
                // Shutdown, cache clearing, disposal and logout run off the UI thread in this
                // order.
                await Task.Run(() =>
                {
                    if (sync != null)
                    {
                        sync.Shutdown();
                        sync.ClearLocalCache();
                        sync.Dispose();
                    }
                    _cloudAuth.Logout();
                });
            }
            finally { _cloudOperationBusy = false; }
            // Session state is reset only after the background teardown finishes. The login panel
            // then returns with the saved email filled in.
            _cloudLoggedIn = false;
            _cloudPassword = null;
            _cloudPasswordAsked = false;
            _cloudMessage = null;
            _cloudServers = new List<ServerEntry>();
            _cloudViewVersion = 0;
            RefreshCloudList();
            _cloudListPanel.Visible = false;
            _cloudLoginPanel.Visible = true;
            _cloudEmailBox.Text = _cloudAuth.Config.Email ?? "";
        }

        private async void ChangeCloudPassword()
        {
            if (!_cloudLoggedIn || _cloudSync == null) return;
            if (_cloudOperationBusy) { MessageBox.Show(this, "正在操作云端，请稍后重试。", "提示"); return; }
            string oldPwd = GetCloudPassword();
            // Without the current password the existing data cannot be read, so no change is
            // offered.
            if (string.IsNullOrEmpty(oldPwd)) return;
            string newPwd;
            using (var f = new CloudChangePasswordForm(_cloudAuth))
            {
                // Continues only when the dialog closed with OK and reports that the password
                // changed.
                if (f.ShowDialog(this) != DialogResult.OK || !f.Changed) return;
                newPwd = f.NewPassword;
            }
            // Held as the key right away, so later operations use the new password even if the
            // re-encryption below fails.
            _cloudPassword = newPwd;
            var sync = _cloudSync;
            string email = _cloudAuth.Config.Email ?? "";
            _cloudOperationBusy = true;
            try
            {
                // The password is also the key: read the latest cloud data with the old one, save it under the new one
                // (an empty list too), then read it back with the new one, which the sync keeps from then on.
                var r = await Task.Run(() =>
                {
                    // A failed pull with the old password returns that failure and nothing is
                    // saved. A failed save skips the final read.
                    var pulled = sync.RefreshCloud(oldPwd);
                    if (!pulled.Ok) return pulled;
                    var snap = sync.ReadSnapshot();
                    var saved = sync.SaveSnapshot(snap.Servers, snap.Version, newPwd, email);
                    return saved.Ok ? sync.RefreshCloud(newPwd) : saved;
                });
                UpdateCloudStatus(r.Ok ? "密码已修改，云端数据已用新密码重新加密" : r.Err);
                if (!r.Ok) MessageBox.Show(this, "密码已修改，但云端数据未能重新加密：" + r.Err, "修改云账号密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "修改云账号密码"); }
            finally { _cloudOperationBusy = false; }
        }
    }
}
