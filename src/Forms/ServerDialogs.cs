/*
 * Three dialogs for the server list. ServerEditDialog shows one labelled box per row and, only
 * when its checks pass, builds a ServerEntry that the caller reads from Result after OK.
 * SmartPasteDialog splits pasted text into blocks, turns each block into a new entry through
 * ServerForm.ParseServerInfo, adds it straight to the caller's list and saves that list.
 * ServerUnlockDialog shows a masked single-box prompt and hands back the typed text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>
    /// Adds or edits one server. Result is a new entry, or a copy of the existing one that keeps its Id
    /// and Extra; it is set only when OK passes the checks (a host, and a blank or numeric port).
    /// </summary>
    public class ServerEditDialog : HighDpiForm
    {
        /// <summary>
        /// Null when adding. Otherwise it is the entry being edited, which this dialog clones and
        /// never changes in place.
        /// </summary>
        private readonly ServerEntry _existing;
        private readonly ComboBox _proto;
        private readonly TextBox _host, _host2, _port, _user, _password, _room, _expire, _remark;

        public ServerEntry Result { get; private set; }

        public ServerEditDialog(ServerEntry existing, string proto)
        {
            _existing = existing;
            Text = existing == null ? "新增服务器" : "编辑服务器";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 372);
            BackColor = UiTheme.Page;
            ForeColor = UiTheme.Text;

            _proto = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            _proto.Items.AddRange(new object[] { "rdp", "ssh", "sftp", "ftp" });
            string p = (existing != null ? existing.Proto : proto) ?? "";
            // The protocol is matched in lower case, so "SSH" selects "ssh". A null, empty or
            // unknown value selects "rdp".
            _proto.SelectedItem = _proto.Items.Contains(p.ToLowerInvariant()) ? p.ToLowerInvariant() : "rdp";
            AddRow("协议：", _proto, 0);
            _host = AddBox("主机：", existing?.Host, 1);
            _host2 = AddBox("备用主机：", existing?.Host2, 2);
            _port = AddBox("端口：", existing?.PortStr, 3);
            _user = AddBox("账号：", existing?.Username, 4);
            _password = AddBox("密码：", existing?.Password, 5);
            _password.UseSystemPasswordChar = true;
            _room = AddBox("机房：", existing?.ServerRoom, 6);
            _expire = AddBox("到期：", existing?.ExpireDate, 7);
            _remark = AddBox("备注：", existing?.Remark, 8);
            Controls.Add(new Label { Text = "端口留空使用协议默认端口；到期格式 yyyy-MM-dd。", Location = new Point(20, 292), AutoSize = true, ForeColor = UiTheme.MutedText });

            var ok = new Button { Text = "确定", Location = new Point(180, 326), Size = new Size(90, 30) };
            // The OK button has no DialogResult of its own, so a failed check keeps the dialog
            // open. Only a passing Accept sets OK, which closes it.
            ok.Click += (_, __) => { if (Accept()) DialogResult = DialogResult.OK; };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(286, 326), Size = new Size(90, 30) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void AddRow(string label, Control input, int row)
        {
            // Row n puts its label at y = 17 + 30n and its input 3 pixels higher, at 14 + 30n. Row
            // 8's input sits at 254, above the hint at 292.
            Controls.Add(new Label { Text = label, Location = new Point(20, 17 + row * 30), AutoSize = true });
            input.Location = new Point(100, 14 + row * 30);
            Controls.Add(input);
        }

        private TextBox AddBox(string label, string value, int row)
        {
            var box = new TextBox { Text = value ?? "", Width = 276 };
            AddRow(label, box, row);
            return box;
        }

        private bool Accept()
        {
            string host = _host.Text.Trim(), port = _port.Text.Trim();
            int portNo = 0;
            // The host must be non-blank. The port may be empty; otherwise it must parse as an
            // int, so "3389" passes and "33a9" shows the warning.
            string err = Net35.IsWhite(host) ? "请填写主机地址。"
                : port.Length > 0 && !int.TryParse(port, out portNo) ? "端口必须是数字（留空则使用默认端口）。" : null;
            if (err != null)
            {
                MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A new entry gets its Id from the current tick count.
            var r = _existing != null ? _existing.Clone() : new ServerEntry { Id = "srv_" + DateTime.Now.Ticks };
            r.Proto = (string)_proto.SelectedItem;
            r.Host = host;
            r.Host2 = _host2.Text.Trim();
            // An empty port is stored as null, which SmartPasteDialog's duplicate check reads as
            // the protocol's default port.
            r.Port = port.Length > 0 ? portNo : (int?)null;
            r.Username = _user.Text.Trim();
            // The password is kept exactly as typed, without trimming.
            r.Password = _password.Text;
            r.ServerRoom = _room.Text.Trim();
            r.ExpireDate = _expire.Text.Trim();
            r.Remark = _remark.Text.Trim();
            Result = r;
            return true;
        }
    }

    /// <summary>Adds several pasted servers at once; blank lines separate them.</summary>
    public static class SmartPasteDialog
    {
        public static void Show(IWin32Window owner, bool unlocked, List<ServerEntry> servers)
        {
            // When the list is locked, a notice is shown and the method returns without opening
            // the dialog or touching the list.
            if (!unlocked) { MessageBox.Show(owner, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            using (var f = new HighDpiForm())
            {
                f.Text = "智能粘贴批量添加";
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(520, 420);
                f.MinimizeBox = false;
                f.BackColor = UiTheme.Page;
                f.ForeColor = UiTheme.Text;
                var hint = new Label { Text = "粘贴服务商提供的服务器信息（IP、端口、账号、密码、机房、备注），多台之间空一行。", Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 8, 8, 0) };
                var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AcceptsReturn = true };
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Size = new Size(90, 28) };
                var add = new Button { Text = "添加", Size = new Size(90, 28) };
                add.Click += (_, __) =>
                {
                    int added = 0, skipped = 0;
                    // CRLF is normalized first so the split pattern only needs \n. A line holding
                    // only spaces, tabs or U+3000 full-width spaces also counts as a blank
                    // separator, so "a\n \nb" gives two blocks.
                    foreach (string block in Regex.Split(box.Text.Replace("\r\n", "\n"), @"\n[ \t\u3000]*\n"))
                    {
                        if (Net35.IsWhite(block)) continue;
                        var (host1, host2, port, user, pass, room, remark) = ServerForm.ParseServerInfo(block);
                        // A block with no port is stored with the rdp default port.
                        int p = port ?? ServerForm.DefaultPort("rdp");
                        // Duplicates are judged by host plus effective port, where a null Port
                        // means its protocol's default. Entries added earlier in the same click
                        // are already in the list, so a block repeated within one paste is skipped
                        // the second time.
                        if (Net35.IsWhite(host1) || servers.Any(s => (s.Host ?? "") == host1 && (s.Port ?? ServerForm.DefaultPort(s.Proto)) == p)) { skipped++; continue; }
                        // The Id appends the running count to the tick value, so entries created
                        // within the same tick still differ. The name falls back to the host when
                        // the remark is blank.
                        servers.Add(new ServerEntry
                        {
                            Id = "srv_" + DateTime.Now.Ticks + "_" + added,
                            Host = host1, Host2 = host2 ?? "", Port = p,
                            Username = user ?? "", Password = pass ?? "",
                            ServerRoom = room ?? "", Remark = remark ?? "",
                            Name = Net35.IsWhite(remark) ? host1 : remark,
                            Extra = new Dictionary<string, object> { ["mapDrives"] = true, ["retry"] = true, ["forceLogin"] = true, ["defaultLine"] = "telecom" }
                        });
                        added++;
                    }
                    // Saving and closing happen only when something was added. Otherwise the
                    // dialog stays open with the text, ready to be corrected.
                    if (added > 0) ServerStorage.Save(servers);
                    MessageBox.Show(f, "已添加 " + added + " 台服务器" + (skipped > 0 ? "，跳过 " + skipped + " 段（无主机或主机端口已存在）" : "") + "。", "智能粘贴");
                    if (added > 0) f.DialogResult = DialogResult.OK;
                };
                bottom.Controls.Add(cancel);
                // In the right-to-left panel the first added button, Cancel, sits rightmost, with
                // Add to its left.
                bottom.Controls.Add(add);
                // The fill box is added before the hint and the bottom panel, so those dock first
                // and the box fills the space between them.
                f.Controls.Add(box);
                f.Controls.Add(hint);
                f.Controls.Add(bottom);
                f.CancelButton = cancel;
                f.ShowDialog(owner);
            }
        }
    }

    /// <summary>A small password prompt; false when cancelled.</summary>
    public static class ServerUnlockDialog
    {
        public static bool PromptUnlock(IWin32Window owner, out string password)
        {
            return Prompt(owner, "安全锁", "服务器工具已加密，请输入软件启动密码。", out password);
        }

        public static bool Prompt(IWin32Window owner, string title, string message, out string password)
        {
            using (var f = new HighDpiForm())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(340, 130);
                f.BackColor = UiTheme.Page;
                f.ForeColor = UiTheme.Text;
                f.Controls.Add(new Label { Text = message, Location = new Point(16, 14), Size = new Size(310, 36) });
                var box = new TextBox { Location = new Point(16, 52), Width = 308, UseSystemPasswordChar = true };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(138, 88), Size = new Size(90, 28) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(234, 88), Size = new Size(90, 28) };
                f.Controls.AddRange(new Control[] { box, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Enter and Escape reach OK and Cancel through AcceptButton and CancelButton. The
                // password is null only when the prompt was not confirmed, and it may be empty
                // after OK.
                bool done = f.ShowDialog(owner) == DialogResult.OK;
                password = done ? box.Text : null;
                return done;
            }
        }
    }
}
