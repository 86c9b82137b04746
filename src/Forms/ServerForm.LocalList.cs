/*
 * Builds the server list's right-click menu and keeps the list view in step with the in-memory
 * _servers collection. Loading and unlocking pass the master-password check before reading saved
 * entries through ServerStorage, filling _servers, redrawing and starting the online timer.
 * Locking empties the view and stops the timer. RefreshList rebuilds every row from
 * SortedFiltered, which applies the protocol filter and then an optional display-only column sort
 * held in _sortColumn and _sortAscending, so the stored order of _servers is kept. Add, edit,
 * smart-add and clone all open ServerEditDialog, change _servers only on OK, save the whole list,
 * redraw and reselect the result by Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
namespace ShortcutToolkit.Forms
{
    public partial class ServerForm : ToolFormBase
    {
        /// <summary>
        /// Items whose availability depends on the selection are kept in fields so the Opening
        /// handler below can re-enable them every time the menu appears.
        /// </summary>
        private ContextMenuStrip BuildListMenu()
        {
            // The add and smart-paste items stay enabled. Smart paste redraws the list after its
            // dialog closes, however it was closed, because that dialog is handed _servers
            // directly.
            var ctx = new ContextMenuStrip { Items = {
                { "新增服务器", null, (_, __) => AddServerByDialog() },
                { "智能粘贴批量添加", null, (_, __) => { SmartPasteDialog.Show(this, _unlocked, _servers); RefreshList(); } }
            } };
            _miEdit = new ToolStripMenuItem("编辑服务器", null, (_, __) => EditSelectedByDialog());
            ctx.Items.Add(_miEdit);
            _miClone = new ToolStripMenuItem("克隆服务器", null, (_, __) => CloneSelected());
            ctx.Items.Add(_miClone);
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add("恢复自定义排序", null, (_, __) => RestoreCustomSort());
            ctx.Items.Add(new ToolStripSeparator());
            _miConnect = new ToolStripMenuItem("连接主机", null, (_, __) => ConnectSelected());
            ctx.Items.Add(_miConnect);
            _miBatchRdp = new ToolStripMenuItem("批量发起多会话连接", null, (_, __) => BatchRdpConnect());
            ctx.Items.Add(_miBatchRdp);
            _miRefreshSel = new ToolStripMenuItem("刷新选中连通", null, (_, __) => RefreshSelectedOnlineAsync());
            ctx.Items.Add(_miRefreshSel);
            _miRefreshAll = new ToolStripMenuItem("刷新全部连通", null, (_, __) => RefreshOnlineAsync());
            ctx.Items.Add(_miRefreshAll);
            _miCopyIp = new ToolStripMenuItem("复制 IP", null, (_, __) => CopyText(SelHost()));
            ctx.Items.Add(_miCopyIp);
            _miCopyFull = new ToolStripMenuItem("一键复制 IP/端口/账号/密码", null, (_, __) => CopyFullLoginInfo());
            ctx.Items.Add(_miCopyFull);
            // Copies the user name and password separated by a tab, and does nothing when no row
            // is selected.
            _miCopyAccPwd = new ToolStripMenuItem("复制账号密码", null, (_, __) => { var s = Sel; if (s != null) CopyText(s.Username + "\t" + s.Password, true); });
            ctx.Items.Add(_miCopyAccPwd);
            _miCopyFtp = new ToolStripMenuItem("复制 FTP 命令", null, (_, __) => CopyCommand("ftp"));
            ctx.Items.Add(_miCopyFtp);
            _miCopySsh = new ToolStripMenuItem("复制 SSH 命令", null, (_, __) => CopyCommand("ssh"));
            ctx.Items.Add(_miCopySsh);
            ctx.Items.Add(new ToolStripSeparator());
            _miDelete = new ToolStripMenuItem("删除主机", null, (_, __) => DeleteEntry());
            ctx.Items.Add(_miDelete);
            _miDeleteAll = new ToolStripMenuItem("删除全部本地服务器", null, (_, __) => DeleteAllEntries());
            ctx.Items.Add(_miDeleteAll);
            ctx.Items.Add(new ToolStripSeparator());
            _miUploadSel = new ToolStripMenuItem("☁ 上传到云端", null, (_, __) => UploadSelectedToCloud());
            ctx.Items.Add(_miUploadSel);
            _miUploadAll = new ToolStripMenuItem("☁ 以本地为准替换云端…", null, (_, __) => UploadAllToCloud());
            ctx.Items.Add(_miUploadAll);
            ctx.Items.Add(new ToolStripSeparator());
            _miExport = new ToolStripMenuItem("批量导出主机信息", null, (_, __) => ExportHosts("csv"));
            ctx.Items.Add(_miExport);
            // Opening runs before each display, so enabled states follow the current selection,
            // lock and cloud login. Example: a selected "ssh" entry enables both FTP and SSH
            // command copies, "ftp" enables only the FTP copy, and "rdp" enables neither but
            // enables batch RDP.
            ctx.Opening += (_, __) =>
            {
                // pr falls back to "" so every protocol comparison is false with no selection.
                // These comparisons are exact and case-sensitive, unlike the filter in Filtered.
                var s = Sel; bool hs = s != null; string pr = s?.Proto ?? "";
                _miEdit.Enabled = hs; _miClone.Enabled = hs;
                _miConnect.Enabled = hs;
                _miBatchRdp.Enabled = hs && pr == "rdp"; _miRefreshSel.Enabled = hs;
                _miRefreshAll.Enabled = true;
                _miCopyIp.Enabled = hs;
                _miCopyFull.Enabled = hs;
                _miCopyAccPwd.Enabled = hs;
                _miCopyFtp.Enabled = hs && (pr == "ftp" || pr == "sftp" || pr == "ssh");
                _miCopySsh.Enabled = hs && (pr == "ssh" || pr == "sftp");
                // Both delete items also require the list to be unlocked. Single delete checks the
                // selection count directly rather than Sel.
                _miDelete.Enabled = _unlocked && _list.SelectedItems.Count > 0; _miDeleteAll.Enabled = _unlocked && _servers.Count > 0;
                _miUploadSel.Enabled = hs && _cloudLoggedIn; _miUploadAll.Enabled = _cloudLoggedIn && _servers.Count > 0;
                _miExport.Enabled = _servers.Count > 0;
            };
            return ctx;
        }

        private void LoadAll()
        {
            // Locking first makes the prompt below depend only on a password existing, not on
            // whether the vault was unlocked earlier.
            if (MasterVault.HasMasterPassword)
                MasterVault.Lock();
            if (MasterVault.HasMasterPassword && MasterVault.IsLocked)
            {
                string pwd;
                // A cancelled prompt and a wrong password are treated alike: the form closes and
                // nothing is loaded.
                if (!ServerUnlockDialog.PromptUnlock(this, out pwd) || !MasterVault.TryUnlock(pwd))
                {
                    MessageBox.Show(this, "密码错误，服务器工具不会打开。", "安全锁", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Close();
                    return;
                }
            }
            // Must be set before RefreshList, which draws no rows while _unlocked is false.
            _unlocked = true;
            _servers.Clear();
            _servers.AddRange(ServerStorage.Load());
            RefreshList();
            _onlineTimer.Start();
            // With no entries a hint replaces the connectivity check. Otherwise the check gets a
            // ToList copy, so later changes to _servers do not alter the list being checked.
            if (_servers.Count == 0)
                _statusLabel.Text = "当前还没有服务器。右键列表 → 新增服务器，弹窗填写 IP、账号、密码后确定保存。";
            else
                RefreshOnlineAsync(_servers.ToList(), "启动连通检测完成。");
            UpdateExpireStatus();
        }

        private void LockView()
        {
            // Only the view and flag are cleared; _servers stays in memory until an unlock reloads
            // it from storage.
            _unlocked = false;
            _onlineTimer.Stop();
            _list.Items.Clear();
            _statusLabel.Text = "已锁定：点击 设置 → 解锁主机列表，输入密码即可重新显示服务器。";
        }

        private void UnlockView()
        {
            // Without a master password there is nothing to verify, so the list reloads directly.
            if (!MasterVault.HasMasterPassword)
            {
                _unlocked = true;
                _servers.Clear();
                _servers.AddRange(ServerStorage.Load());
                RefreshList();
                _onlineTimer.Start();
                RefreshOnlineAsync(_servers.ToList(), "解锁后连通检测完成。");
                return;
            }
            string pwd;
            // On a cancelled or failed prompt the view stays locked and _servers is left
            // untouched.
            if (!ServerUnlockDialog.Prompt(this, "解锁主机列表", "请输入软件启动密码以重新访问主机列表。", out pwd) || !MasterVault.TryUnlock(pwd))
            {
                MessageBox.Show(this, "密码错误，无法解锁主机列表。", "安全锁", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _unlocked = true;
            // Reloading replaces whatever _servers held, so the list reflects the saved data.
            _servers.Clear();
            _servers.AddRange(ServerStorage.Load());
            RefreshList();
            _onlineTimer.Start();
            _statusLabel.Text = "主机列表已解锁。";
            RefreshOnlineAsync(_servers.ToList(), "解锁后连通检测完成。");
        }

        private void RefreshList()
        {
            // Guards calls made before the list control exists.
            if (_list == null) return;
            _list.BeginUpdate();
            _list.Items.Clear();
            // While locked the list stays empty and the status text is left unchanged.
            if (!_unlocked)
            {
                _list.EndUpdate();
                return;
            }
            foreach (var s in SortedFiltered())
            {
                string host = SelectHost(s);
                // Status and latency are looked up by entry Id. An entry with no status yet shows
                // as untested.
                string st; if (!_status.TryGetValue(s.Id, out st)) st = "○ 未测";
                var lv = new ListViewItem(ProtoText(s.Proto)) { Tag = s, BackColor = UiTheme.Surface, ForeColor = ConnectForeColor(st) };
                lv.SubItems.Add(host);
                // An unset port shows the protocol's default.
                lv.SubItems.Add((s.Port ?? DefaultPort(s.Proto)).ToString());
                lv.SubItems.Add(s.Username ?? "");
                lv.SubItems.Add(s.ServerRoom ?? "");
                lv.SubItems.Add(s.ExpireDate ?? "");
                lv.SubItems.Add(s.Remark ?? "");
                lv.SubItems.Add(st);
                // An entry with no measurement leaves this column blank; a latency of 35 shows as
                // "35ms".
                int ms; lv.SubItems.Add(_latency.TryGetValue(s.Id, out ms) ? ms + "ms" : "");
                _list.Items.Add(lv);
            }
            _list.EndUpdate();
            // The total counts all of _servers while the shown count is rows after filtering, e.g.
            // 10 servers with 4 matching the protocol filter.
            if (_servers.Count == 0)
            {
                _statusLabel.Text = "当前还没有服务器。右键列表 → 新增服务器。";
            }
            else
            {
                _statusLabel.Text = $"共 {_servers.Count} 台服务器，当前显示 {_list.Items.Count} 台。";
            }
        }

        /// <summary>
        /// Only statuses beginning with "×" use dark red. Null, empty and all other statuses use
        /// the theme text colour.
        /// </summary>
        private Color ConnectForeColor(string st)
        {
            if (!string.IsNullOrEmpty(st) && st.StartsWith("×"))
            {
                return Color.FromArgb(192, 0, 0);
            }
            return UiTheme.Text;
        }

        /// <summary>
        /// A missing status becomes "", so untested entries sort first in ascending order.
        /// </summary>
        private static string StatusOf(Dictionary<string, string> d, string id)
        {
            string v; return d.TryGetValue(id, out v) ? v : "";
        }
        /// <summary>
        /// A missing latency becomes int.MaxValue, so unmeasured entries sort last ascending and
        /// first descending.
        /// </summary>
        private static int LatencyOf(Dictionary<string, int> d, string id)
        {
            int v; return d.TryGetValue(id, out v) ? v : int.MaxValue;
        }
        private void SortByColumn(int column)
        {
            // Out-of-range indexes are ignored. Clicking the same column again flips the
            // direction, and a new column starts ascending.
            if (column < 0 || column >= _list.Columns.Count) return;
            if (_sortColumn == column) _sortAscending = !_sortAscending;
            else { _sortColumn = column; _sortAscending = true; }
            UpdateSortIndicators(); RefreshList();
            // TrimEnd strips the arrow added by UpdateSortIndicators so the message shows the bare
            // header text.
            _statusLabel.Text = "已按「" + _list.Columns[column].Text.TrimEnd('▲', '▼', ' ') + "」" + (_sortAscending ? "↑ 升序" : "↓ 降序") + "排列（只影响显示，不改动你拖拽排好的顺序）。右键列表 →「恢复自定义排序」可还原。";
        }

        private void UpdateSortIndicators()
        {
            // Old arrows are stripped from every header and one is added only to the sorted
            // column; with _sortColumn at -1 all headers end up plain.
            for (int i = 0; i < _list.Columns.Count; i++)
            {
                string rawText = _list.Columns[i].Text.TrimEnd('▲', '▼', ' ');
                _list.Columns[i].Text = (i == _sortColumn) ? rawText + (_sortAscending ? " ▲" : " ▼") : rawText;
            }
        }

        private void RestoreCustomSort()
        {
            // -1 means no column sort, i.e. the stored order of _servers.
            if (_sortColumn < 0) { _statusLabel.Text = "当前已是自定义排序。"; return; }
            _sortColumn = -1; _sortAscending = true; UpdateSortIndicators(); RefreshList();
            _statusLabel.Text = "已恢复自定义排序（你拖拽排好的顺序没丢，之前只是显示被按列排序了）。";
        }

        /// <summary>
        /// Case numbers must match the column order built in RefreshList: 0 protocol, 1 host, 2
        /// port, 3 user, 4 room, 5 expiry, 6 remark, 7 status, 8 latency.
        /// </summary>
        private IEnumerable<ServerEntry> SortedFiltered()
        {
            var src = Filtered();
            if (_sortColumn < 0) return src;
            bool asc = _sortAscending;
            switch (_sortColumn)
            {
                case 0: return asc ? src.OrderBy(s => s.Proto) : src.OrderByDescending(s => s.Proto);
                case 1: return asc ? src.OrderBy(s => SelectHost(s)) : src.OrderByDescending(s => SelectHost(s));
                // Port sorts numerically using the same default fallback as the displayed value.
                case 2: return asc ? src.OrderBy(s => s.Port ?? DefaultPort(s.Proto)) : src.OrderByDescending(s => s.Port ?? DefaultPort(s.Proto));
                case 3: return asc ? src.OrderBy(s => s.Username) : src.OrderByDescending(s => s.Username);
                case 4: return asc ? src.OrderBy(s => s.ServerRoom) : src.OrderByDescending(s => s.ServerRoom);
                // Expiry dates are compared as strings, so the order is text order.
                case 5: return asc ? src.OrderBy(s => s.ExpireDate) : src.OrderByDescending(s => s.ExpireDate);
                case 6: return asc ? src.OrderBy(s => s.Remark) : src.OrderByDescending(s => s.Remark);
                case 7: return asc ? src.OrderBy(s => StatusOf(_status, s.Id)) : src.OrderByDescending(s => StatusOf(_status, s.Id));
                case 8: return asc ? src.OrderBy(s => LatencyOf(_latency, s.Id)) : src.OrderByDescending(s => LatencyOf(_latency, s.Id));
                default: return src;
            }
        }

        private IEnumerable<ServerEntry> Filtered()
        {
            // An empty filter returns all of _servers; otherwise protocols match ignoring case.
            string proto = ActiveProtoFilter();
            IEnumerable<ServerEntry> src = _servers;
            if (!string.IsNullOrEmpty(proto))
                src = src.Where(s => string.Equals(s.Proto, proto, StringComparison.OrdinalIgnoreCase));
            return src;
        }

        /// <summary>
        /// Takes the first selected row; null when nothing is selected or the row's Tag is not a
        /// ServerEntry.
        /// </summary>
        private ServerEntry Sel => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as ServerEntry : null;

        private void AddServerByDialog()
        {
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            string proto = ActiveProtoFilter();
            using (var dlg = new ServerEditDialog(null, proto))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // With a protocol filter active, the new entry is forced to that protocol so it
                // stays visible after the redraw.
                if (!string.IsNullOrEmpty(proto))
                    dlg.Result.Proto = proto;
                _servers.Add(dlg.Result);
                // The whole list is saved after every change, not just the new entry.
                ServerStorage.Save(_servers);
                RefreshList(); SelectById(dlg.Result.Id);
                _statusLabel.Text = "已新增服务器：" + SelectHost(dlg.Result);
            }
        }

        private void EditSelectedByDialog()
        {
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            var old = Sel;
            if (old == null) { MessageBox.Show(this, "请先选中要编辑的服务器。", "编辑服务器"); return; }
            using (var dlg = new ServerEditDialog(old, null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Replacement is matched by the old Id. If that Id is gone, the list is unchanged
                // but still saved, and reselection uses the result's Id.
                int idx = _servers.FindIndex(x => x.Id == old.Id);
                if (idx >= 0) _servers[idx] = dlg.Result;
                ServerStorage.Save(_servers);
                RefreshList(); SelectById(dlg.Result.Id);
                _statusLabel.Text = "已保存服务器修改：" + SelectHost(dlg.Result);
            }
        }

        private void SmartAddFromClipboard()
        {
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            // Without text on the clipboard, only usage help is shown and no dialog opens.
            if (!Clipboard.ContainsText())
            {
                MessageBox.Show(this, "剪贴板中没有文本内容。\n\n使用说明：\n1. 复制服务商提供的服务器信息（包含IP、端口、账号、密码）\n2. 右键点击 智能配对添加\n3. 系统会自动识别并填充到对话框", "智能配对", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string text = Clipboard.GetText();
            // Fields the parser cannot find come back null and are turned into empty strings
            // below.
            var (host1, host2, port, user, pass, room, remark) = ParseServerInfo(text);
            string proto = ActiveProtoFilter();
            // The Id comes from the current tick count. The protocol falls back to "rdp", and so
            // does the default port choice.
            var entry = new ServerEntry
            {
                Id = "srv_" + DateTime.Now.Ticks,
                Proto = string.IsNullOrEmpty(proto) ? "rdp" : proto,
                Host = host1 ?? "", Host2 = host2 ?? "",
                Port = port ?? DefaultPort(string.IsNullOrEmpty(proto) ? "rdp" : proto),
                Username = user ?? "", Password = pass ?? "",
                ServerRoom = room ?? "", Remark = remark ?? "",
                Extra = new Dictionary<string, object> { ["mapDrives"] = true, ["retry"] = true, ["forceLogin"] = true, ["defaultLine"] = "telecom" }
            };
            // Name is the host when Net35.IsWhite reports the remark, otherwise the remark.
            entry.Name = Net35.IsWhite(entry.Remark) ? entry.Host : entry.Remark;
            using (var dlg = new ServerEditDialog(entry, null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _servers.Add(dlg.Result); ServerStorage.Save(_servers);
                RefreshList(); SelectById(dlg.Result.Id);
                _statusLabel.Text = "智能配对完成，已新增服务器：" + SelectHost(dlg.Result);
            }
        }

        private void CloneSelected()
        {
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            var s = Sel;
            if (s == null) { MessageBox.Show(this, "请先选中要克隆的服务器。", "克隆服务器"); return; }
            // The clone gets a fresh Id and a suffixed remark. Extra is copied into a new
            // dictionary, so adding or replacing keys on the clone leaves the original's
            // dictionary alone.
            var draft = new ServerEntry
            {
                Id = "srv_" + DateTime.Now.Ticks, Proto = s.Proto,
                Host = s.Host, Host2 = s.Host2, Port = s.Port,
                Username = s.Username, Password = s.Password,
                ServerRoom = s.ServerRoom, ExpireDate = s.ExpireDate, Remark = s.Remark == null ? null : s.Remark + " - 副本",
                Name = s.Name, Extra = s.Extra == null ? new Dictionary<string, object>() : new Dictionary<string, object>(s.Extra)
            };
            using (var dlg = new ServerEditDialog(draft, null))
            {
                // Cancelling discards the draft, so nothing is added or saved.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _servers.Add(dlg.Result); ServerStorage.Save(_servers);
                RefreshList(); SelectById(dlg.Result.Id);
                _statusLabel.Text = "已克隆服务器：" + SelectHost(dlg.Result);
            }
        }
    }
}
