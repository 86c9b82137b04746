using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>Layout, menus and the local list's jobs of the server tool.</summary>
    public partial class ServerForm
    {
        private ListView _list;
        private Label _statusLabel;
        private MarqueeLabel _adsMarquee;
        private Panel _localContentPanel;
        private Panel _cloudContentPanel;
        private bool _notifyOfflineAuto;
        private ToolStripMenuItem _miEdit, _miClone, _miConnect, _miBatchRdp, _miRefreshSel, _miRefreshAll, _miCopyIp,
            _miCopyFull, _miCopyAccPwd, _miCopyFtp, _miCopySsh, _miDelete, _miDeleteAll, _miUploadSel, _miUploadAll, _miExport;

        private MenuStrip BuildMenuBar()
        {
            var settings = SettingsService.Load();
            _doubleClickConnect = settings.DoubleClickConnect;
            var strip = new MenuStrip { BackColor = PageBackColor, Dock = DockStyle.Fill };

            var server = new ToolStripMenuItem("服务器");
            server.DropDownItems.Add("新增服务器", null, (_, __) => AddServerByDialog());
            server.DropDownItems.Add("智能配对添加", null, (_, __) => SmartAddFromClipboard());
            server.DropDownItems.Add("智能粘贴批量添加", null, (_, __) => { SmartPasteDialog.Show(this, _unlocked, _servers); RefreshList(); });
            server.DropDownItems.Add("批量导出主机信息", null, (_, __) => ExportHosts("csv"));
            server.DropDownItems.Add("刷新全部连通", null, (_, __) => RefreshOnlineAsync());

            var options = new ToolStripMenuItem("设置");
            var dbl = new ToolStripMenuItem("双击主机直接连接") { CheckOnClick = true, Checked = _doubleClickConnect };
            dbl.CheckedChanged += (_, __) =>
            {
                _doubleClickConnect = dbl.Checked;
                var s = SettingsService.Load(); s.DoubleClickConnect = dbl.Checked; SettingsService.Save(s);
            };
            var offline = new ToolStripMenuItem("自动检测发现离线时提醒") { CheckOnClick = true, Checked = _notifyOfflineAuto };
            offline.CheckedChanged += (_, __) =>
            {
                _notifyOfflineAuto = offline.Checked;
                var s = SettingsService.Load(); s.NotifyOfflineOnAutoCheck = offline.Checked; SettingsService.Save(s);
            };
            options.DropDownItems.Add(dbl);
            options.DropDownItems.Add(offline);
            options.DropDownItems.Add(new ToolStripSeparator());
            options.DropDownItems.Add("设置启动密码…", null, (_, __) => SetStartupPassword());
            options.DropDownItems.Add("锁定主机列表", null, (_, __) => MasterVault.Lock());
            options.DropDownItems.Add("解锁主机列表", null, (_, __) => UnlockView());

            strip.Items.Add(server);
            strip.Items.Add(options);
            strip.Items.Add(BuildCloudMenu());
            return strip;
        }

        private void BuildMainPanels()
        {
            _localContentPanel = new Panel { Dock = DockStyle.Fill, BackColor = PageBackColor, Margin = Padding.Empty };
            _cloudContentPanel = new Panel { Dock = DockStyle.Fill, BackColor = PageBackColor, Margin = Padding.Empty };
            BuildCloudPanel();
        }

        private Control BuildTabBar()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = PageBackColor, Margin = Padding.Empty, WrapContents = false };
            var tabs = new List<Button>();
            Action<Button> mark = active =>
            {
                foreach (var t in tabs)
                {
                    t.BackColor = t == active ? UiTheme.Accent : UiTheme.Surface;
                    t.ForeColor = t == active ? Color.White : UiTheme.Text;
                }
            };
            foreach (var tab in new[] { new[] { "RDP", "rdp" }, new[] { "SSH", "ssh" }, new[] { "SFTP", "sftp" }, new[] { "FTP", "ftp" }, new[] { "全部", "" } })
            {
                string proto = tab[1];
                var b = new Button { Text = tab[0], Size = new Size(72, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 4, 0) };
                b.Click += (_, __) =>
                {
                    _protoFilter = proto;
                    _cloudContentPanel.Visible = false;
                    _localContentPanel.Visible = true;
                    mark(b);
                    RefreshList();
                };
                tabs.Add(b);
                bar.Controls.Add(b);
            }
            var cloud = new Button { Text = "云端服务器", Size = new Size(100, 28), FlatStyle = FlatStyle.Flat, Margin = new Padding(12, 0, 0, 0) };
            cloud.Click += (_, __) =>
            {
                _localContentPanel.Visible = false;
                _cloudContentPanel.Visible = true;
                mark(cloud);
            };
            tabs.Add(cloud);
            bar.Controls.Add(cloud);
            mark(tabs[0]);
            return bar;
        }

        private string ActiveProtoFilter()
        {
            return _protoFilter ?? "";
        }

        private ListView BuildList()
        {
            var list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = true,
                HideSelection = false,
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.Text
            };
            foreach (var c in new[] { new object[] { "协议", 60 }, new object[] { "主机", 130 }, new object[] { "端口", 55 }, new object[] { "账号", 90 },
                new object[] { "机房", 70 }, new object[] { "到期", 85 }, new object[] { "备注", 100 }, new object[] { "状态", 70 }, new object[] { "延迟", 55 } })
                list.Columns.Add((string)c[0], (int)c[1]);
            list.ColumnClick += (_, e) => SortByColumn(e.Column);
            list.ContextMenuStrip = BuildListMenu();
            list.DoubleClick += (_, __) => { if (_doubleClickConnect) ConnectSelected(); };
            return list;
        }

        private void OnServerFormKeyDown(object sender, KeyEventArgs e) { }
        private void SetStartupPassword() { }
        private void CopyText(string text, bool sensitive = false) { }
        private void CopyFullLoginInfo() { }
        private void CopyCommand(string kind) { }
        private void DeleteEntry() { }
        private void DeleteAllEntries() { }
        private void ExportHosts(string format) { }
        private static (string Host1, string Host2, int? Port, string User, string Password, string Room, string Remark) ParseServerInfo(string text) { return (null, null, null, null, null, null, null); }
        private void UpdateExpireStatus() { }

        /// <summary>Host (the telecom line), or Host2 when the entry's default line is unicom and Host2 is set.</summary>
        private string SelectHost(ServerEntry s)
        {
            object line;
            if (s.Extra != null && s.Extra.TryGetValue("defaultLine", out line) && (line as string) == "unicom" && !Net35.IsWhite(s.Host2))
                return s.Host2;
            return s.Host ?? "";
        }

        private string SelHost()
        {
            var s = Sel;
            return s == null ? "" : SelectHost(s);
        }

        private static string ProtoText(string proto)
        {
            return (proto ?? "rdp").ToUpperInvariant();
        }

        private static int DefaultPort(string proto)
        {
            switch ((proto ?? "rdp").ToLowerInvariant())
            {
                case "ssh":
                case "sftp": return 22;
                case "ftp": return 21;
                default: return 3389;
            }
        }

        private void SelectById(string id)
        {
            _list.SelectedItems.Clear();
            foreach (ListViewItem item in _list.Items)
            {
                if ((item.Tag as ServerEntry)?.Id != id) continue;
                item.Selected = true;
                item.EnsureVisible();
                break;
            }
        }
    }
}
