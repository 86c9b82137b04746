/*
 * Builds the server tool's menu bar, protocol tabs and list view, and carries out the local list's
 * jobs: drag reordering, keyboard shortcuts, startup password, clipboard copies that can clear
 * themselves, deleting with a backup, CSV export, parsing pasted provider text and expiry
 * reminders. Every change to _servers is saved through ServerStorage and then redrawn with
 * RefreshList, and _unlocked gates the actions that read or change entries. Results and notes are
 * reported through _statusLabel, which the connect code also writes to. SelectHost decides which
 * of an entry's two addresses every display, copy and connect uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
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
        /// <summary>
        /// Read by the automatic reachability check to decide whether to warn about offline
        /// servers; kept in step with the settings file by the menu toggle.
        /// </summary>
        private bool _notifyOfflineAuto;
        private ToolStripMenuItem _miEdit, _miClone, _miConnect, _miBatchRdp, _miRefreshSel, _miRefreshAll, _miCopyIp,
            _miCopyFull, _miCopyAccPwd, _miCopyFtp, _miCopySsh, _miDelete, _miDeleteAll, _miUploadSel, _miUploadAll, _miExport;

        private MenuStrip BuildMenuBar()
        {
            // Settings are loaded once here to seed the double-click option the list reads.
            var settings = SettingsService.Load();
            _doubleClickConnect = settings.DoubleClickConnect;
            var strip = new MenuStrip { BackColor = PageBackColor, Dock = DockStyle.Fill };

            var server = new ToolStripMenuItem("服务器");
            server.DropDownItems.Add("新增服务器", null, (_, __) => AddServerByDialog());
            server.DropDownItems.Add("智能配对添加", null, (_, __) => SmartAddFromClipboard());
            // The smart-paste dialog may add to _servers, so the list is redrawn after it closes.
            server.DropDownItems.Add("智能粘贴批量添加", null, (_, __) => { SmartPasteDialog.Show(this, _unlocked, _servers); RefreshList(); });
            server.DropDownItems.Add("批量导出主机信息", null, (_, __) => ExportHosts("csv"));
            server.DropDownItems.Add("刷新全部连通", null, (_, __) => RefreshOnlineAsync());

            var options = new ToolStripMenuItem("设置");
            var dbl = new ToolStripMenuItem("双击主机直接连接") { CheckOnClick = true, Checked = _doubleClickConnect };
            dbl.CheckedChanged += (_, __) =>
            {
                _doubleClickConnect = dbl.Checked;
                // Each toggle reloads the settings before saving, so only its own field changes
                // and other stored settings are kept.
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
            // Highlights the clicked button and resets every other tab, including the cloud one,
            // to the plain colours.
            Action<Button> mark = active =>
            {
                foreach (var t in tabs)
                {
                    t.BackColor = t == active ? UiTheme.Accent : UiTheme.Surface;
                    t.ForeColor = t == active ? Color.White : UiTheme.Text;
                }
            };
            // Each pair is a caption and the protocol filter it sets; the empty filter is the 全部
            // tab that shows every protocol.
            foreach (var tab in new[] { new[] { "RDP", "rdp" }, new[] { "SSH", "ssh" }, new[] { "SFTP", "sftp" }, new[] { "FTP", "ftp" }, new[] { "全部", "" } })
            {
                // Copied into a local so each click handler keeps its own tab's protocol.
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
            // The cloud tab only swaps panels and leaves the protocol filter unchanged, so
            // returning to the local panel shows the same filter.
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
            // A filter that was never set is returned as the empty string.
            return _protoFilter ?? "";
        }

        /// <summary>The details ListView of the local and cloud lists: the columns they share, then the given ones.</summary>
        private static ListView NewServerListView(params object[][] moreColumns)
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
            // Each column is a caption and a width in pixels; the seven shared columns come first,
            // so extra columns start at index 7.
            foreach (var c in new[] { new object[] { "协议", 60 }, new object[] { "主机", 130 }, new object[] { "端口", 55 }, new object[] { "账号", 90 },
                new object[] { "机房", 70 }, new object[] { "到期", 85 }, new object[] { "备注", 100 } }.Concat(moreColumns))
                list.Columns.Add((string)c[0], (int)c[1]);
            return list;
        }

        private ListView BuildList()
        {
            // Status and latency become columns 7 and 8 of the local list.
            var list = NewServerListView(new object[] { "状态", 70 }, new object[] { "延迟", 55 });
            list.ColumnClick += (_, e) => SortByColumn(e.Column);
            list.ContextMenuStrip = BuildListMenu();
            // Double-click connects only when the setting is on; Enter always connects through the
            // key handler.
            list.DoubleClick += (_, __) => { if (_doubleClickConnect) ConnectSelected(); };
            // Dragging a row onto another moves its entry there in _servers: the custom order that is saved.
            list.AllowDrop = true;
            list.ItemDrag += (_, e) => { if (_unlocked) list.DoDragDrop(e.Item, DragDropEffects.Move); };
            // Only a dragged ListViewItem is accepted, so dropping files or text does nothing.
            list.DragOver += (_, e) => e.Effect = e.Data.GetDataPresent(typeof(ListViewItem)) ? DragDropEffects.Move : DragDropEffects.None;
            list.DragDrop += (_, e) =>
            {
                // The drop coordinates are in screen space and must be converted before the item
                // under the cursor can be found; empty space gives a null target.
                var pt = list.PointToClient(new Point(e.X, e.Y));
                MoveEntry((e.Data.GetData(typeof(ListViewItem)) as ListViewItem)?.Tag as ServerEntry, list.GetItemAt(pt.X, pt.Y)?.Tag as ServerEntry);
            };
            return list;
        }

        /// <summary>Moves an entry to the target's place (after it when moving down); no target moves it to the end.</summary>
        private void MoveEntry(ServerEntry moved, ServerEntry target)
        {
            // Indices are taken before removal. With [A,B,C,D], moving A onto C gives from 0, to
            // 2, then [B,C,A,D]; moving D onto B gives from 3, to 1, then [A,D,B,C].
            int from = _servers.IndexOf(moved);
            if (from < 0 || moved == target) return;
            // With no target, to is the last index before removal, which after the removal is the
            // end, so the entry is appended.
            int to = target == null ? _servers.Count - 1 : _servers.IndexOf(target);
            if (to < 0) return;
            _servers.RemoveAt(from);
            _servers.Insert(to, moved);
            ServerStorage.Save(_servers);
            RefreshList();
            SelectById(moved.Id);
            // The order is saved, but a column sort in effect keeps the list showing its sorted
            // order, which the note explains.
            _statusLabel.Text = "已调整顺序：" + SelectHost(moved) + (_sortColumn >= 0 ? "（当前按列排序显示，恢复自定义排序后可见）" : "");
        }

        private void OnServerFormKeyDown(object sender, KeyEventArgs e)
        {
            // The keys act on the local list only, so typing in the cloud tab's boxes is left alone.
            if (!_localContentPanel.Visible) return;
            if (e.KeyCode == Keys.Delete) DeleteEntry();
            else if (e.KeyCode == Keys.Enter) ConnectSelected();
            else if (e.Control && e.KeyCode == Keys.V) SmartAddFromClipboard();
            else return;
            // Handled is set only for the three keys acted on; other keys return early and reach
            // the controls normally.
            e.Handled = true;
        }

        private void SetStartupPassword()
        {
            const string title = "设置启动密码";
            string current, first, second;
            // An existing password must be confirmed first, so a wrong entry leaves it unchanged.
            if (MasterVault.HasMasterPassword)
            {
                if (!ServerUnlockDialog.Prompt(this, title, "请输入当前的软件启动密码。", out current)) return;
                if (!MasterVault.TryUnlock(current)) { MessageBox.Show(this, "当前密码错误，启动密码未修改。", title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            if (!ServerUnlockDialog.Prompt(this, title, "请输入新的软件启动密码（留空则取消启动密码）。", out first)) return;
            if (!ServerUnlockDialog.Prompt(this, title, "请再次输入新的软件启动密码。", out second)) return;
            // Cancelling either prompt or a mismatch leaves the password unchanged; an empty new
            // password removes it.
            if (first != second) { MessageBox.Show(this, "两次输入的密码不一致，启动密码未修改。", title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            MasterVault.SetMasterPassword(first);
            MessageBox.Show(this, first.Length == 0 ? "已取消启动密码，打开服务器工具不再询问密码。" : "启动密码已设置，下次打开服务器工具时需要输入。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void CopyText(string text, bool sensitive = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            // SetDataObject, not SetText: under Mono, SetText leaves the clipboard unable to read other programs' text.
            Clipboard.SetDataObject(text, true);
            if (!sensitive) { _statusLabel.Text = "已复制到剪贴板：" + text; return; }
            // The delay is at least one second, so a setting of 0 clears after 1 s.
            int seconds = Math.Max(1, SettingsService.Load().ClipboardClearSeconds);
            _statusLabel.Text = "已复制到剪贴板，" + seconds + " 秒后自动清除。";
            // A Forms timer ticks on the UI thread, where the clipboard can be used; disposing it
            // in its first tick makes it fire once.
            var timer = new Timer { Interval = seconds * 1000 };
            timer.Tick += (_, __) =>
            {
                timer.Dispose();
                // Only our own copy is cleared; anything the user copied since then stays.
                if (Clipboard.ContainsText() && Clipboard.GetText() == text) Clipboard.Clear();
            };
            timer.Start();
        }

        private void CopyFullLoginInfo()
        {
            var s = Sel;
            if (s == null) return;
            // Marked sensitive because it includes the password, so the clipboard is cleared after
            // the delay.
            CopyText("IP：" + SelectHost(s) + "\r\n端口：" + (s.Port ?? DefaultPort(s.Proto)) + "\r\n账号：" + s.Username + "\r\n密码：" + s.Password, true);
        }

        private void CopyCommand(string kind)
        {
            var s = Sel;
            if (s == null) return;
            string target = (Net35.IsWhite(s.Username) ? "" : s.Username + "@") + SelectHost(s);
            int port = s.Port ?? DefaultPort(s.Proto);
            // Only kind "ssh" gives an ssh command; otherwise FTP entries get an ftp command with
            // host and port and no user, and others get sftp. User u, host h, port 2222 gives
            // "sftp -P 2222 u@h".
            CopyText(kind == "ssh" ? "ssh -p " + port + " " + target
                : s.Proto == "ftp" ? "ftp " + SelectHost(s) + " " + port
                : "sftp -P " + port + " " + target);
        }

        private void DeleteEntry()
        {
            if (!_unlocked || _list.SelectedItems.Count == 0) return;
            var picked = _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as ServerEntry).ToList();
            string what = picked.Count == 1 ? SelectHost(picked[0]) : "选中的 " + picked.Count + " 台服务器";
            if (MessageBox.Show(this, "确认删除 " + what + "？", "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // Every entry found in the selection is removed, then the file is saved before the
            // redraw.
            _servers.RemoveAll(picked.Contains);
            ServerStorage.Save(_servers);
            RefreshList();
            _statusLabel.Text = "已删除 " + what + "。";
        }

        private void DeleteAllEntries()
        {
            if (!_unlocked || _servers.Count == 0) return;
            if (MessageBox.Show(this, "确认删除全部 " + _servers.Count + " 台本地服务器？删除前会在 server-history 保留备份。", "删除确认",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            string backupDir = Net35.Combine(AppPaths.DataDir, "server-history");
            Directory.CreateDirectory(backupDir);
            // Saving first makes the file on disk match memory, so the copy below backs up the
            // current list.
            ServerStorage.Save(_servers);
            File.Copy(AppPaths.ServersPath, Net35.Combine(backupDir,
                "local-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".backup"));
            // The list is cleared only after the backup copy has been written.
            _servers.Clear();
            ServerStorage.Save(_servers);
            RefreshList();
            _statusLabel.Text = "已删除全部本地服务器，备份在 server-history 文件夹。";
        }

        private void ExportHosts(string format)
        {
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            // format only sets the file name's extension; the content is always CSV.
            using (var dlg = new SaveFileDialog { Filter = "CSV 文件 (*.csv)|*.csv", FileName = "servers-" + DateTime.Now.ToString("yyyyMMdd") + "." + format })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The header order must match the field order of each row below.
                var lines = new List<string> { "Id,协议,名称,主机,备用主机,端口,账号,密码,机房,到期,备注,更新时间,扩展" };
                foreach (var s in _servers)
                    lines.Add(string.Join(",", new[] { s.Id, s.Proto, s.Name, s.Host, s.Host2, s.PortStr, s.Username, s.Password, s.ServerRoom,
                        s.ExpireDate, s.Remark, s.UpdatedAt, s.Extra == null ? "" : JsonConvert.SerializeObject(s.Extra) }.Select(CsvField)));
                // Written as UTF-8 with a byte order mark so the Chinese headers are read
                // correctly.
                Net35.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(true));
                _statusLabel.Text = "已导出 " + _servers.Count + " 台服务器：" + dlg.FileName;
            }
        }

        private static string CsvField(string value)
        {
            value = value ?? "";
            // A value with a comma, quote or line break is quoted with its quotes doubled, so
            // a"b,c becomes "a""b,c"; null becomes an empty field.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Reads a provider's message line by line as "label：value" (full-width or ASCII colon). Labels
        /// with IP/地址/主机 give the hosts (the second one is Host2); what is not found is null.
        /// </summary>
        internal static (string Host1, string Host2, int? Port, string User, string Password, string Room, string Remark) ParseServerInfo(string text)
        {
            string host1 = null, host2 = null, user = null, password = null, room = null, remark = null;
            int? port = null;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                int colon = line.IndexOfAny(new[] { '：', ':' });
                // Lines without a colon, or starting with one, have no label and are skipped.
                if (colon <= 0) continue;
                string label = line.Substring(0, colon), value = line.Substring(colon + 1).Trim();
                if (value.Length == 0) continue;
                // Labels are tested in this order, so a label with both 端口 and another word counts
                // as port, and one with 密码 and 账号 counts as password.
                if (label.Contains("端口"))
                {
                    // The first digit run is taken, so 3389（默认） gives 3389; later port lines are
                    // ignored.
                    var digits = Regex.Match(value, @"\d+");
                    if (port == null && digits.Success) port = int.Parse(digits.Value);
                }
                else if (label.Contains("密码")) password = password ?? value;
                else if (label.Contains("账号") || label.Contains("用户")) user = user ?? value;
                else if (label.Contains("机房")) room = room ?? value;
                else if (label.Contains("备注")) remark = remark ?? value;
                else if (label.Contains("IP") || label.Trim().Equals("ip", StringComparison.OrdinalIgnoreCase) || label.Contains("地址") || label.Contains("主机"))
                {
                    // With IP：a then IP：b the hosts are a and b; a repeat of a does not become
                    // Host2.
                    if (host1 == null) host1 = value;
                    else if (host2 == null && value != host1) host2 = value;
                }
            }
            return (host1, host2, port, user, password, room, remark);
        }

        private void UpdateExpireStatus(string prefix = "")
        {
            var expired = new List<string>();
            var soon = new List<string>();
            foreach (var s in _servers)
            {
                DateTime date;
                // Entries with no date or an unparseable one are skipped.
                if (!DateTime.TryParse(s.ExpireDate, out date)) continue;
                // Only the date part is compared: a date before today is expired, and today
                // through today plus 7 days counts as due soon, so today+7 is soon.
                if (date.Date < DateTime.Today) expired.Add(SelectHost(s));
                else if (date.Date <= DateTime.Today.AddDays(7)) soon.Add(SelectHost(s));
            }
            // With nothing to report the label is left as it was, prefix included.
            if (expired.Count + soon.Count == 0) return;
            _statusLabel.Text = prefix + "到期提醒：" + (expired.Count > 0 ? "已过期 " + expired.Count + " 台（" + string.Join("、", expired) + "）" : "")
                + (expired.Count > 0 && soon.Count > 0 ? "；" : "") + (soon.Count > 0 ? "7 天内到期 " + soon.Count + " 台（" + string.Join("、", soon) + "）" : "");
        }

        /// <summary>Host (the telecom line), or Host2 when the entry's default line is unicom and Host2 is set.</summary>
        private string SelectHost(ServerEntry s)
        {
            object line;
            // Host2 is used only when Extra's defaultLine is the string "unicom" and Host2 has
            // text; otherwise Host is used.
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

        internal static int DefaultPort(string proto)
        {
            // Null means RDP and the match ignores case, so any unknown protocol also gets 3389.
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
            // Clears the selection first so only the found entry stays selected; the first item
            // with that Id is selected and scrolled into view.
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
