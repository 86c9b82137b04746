/*
 * Runs a modal dialog that changes the cloud account password after checking a verification code.
 * On construction it loads the verification channels into a drop-down. A "send code" button asks
 * the auth service to send a code and then starts a 60-second cooldown driven by a one-second
 * timer. The confirm button checks the fields locally, calls the auth service synchronously on the
 * UI thread, and on success records the new password and closes with an OK result. Callers read
 * Changed and NewPassword once the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    public sealed class CloudChangePasswordForm : HighDpiForm
    {
        /// <summary>
        /// Supplies the email shown at the top of the dialog and performs both the code-send and
        /// the password-change calls.
        /// </summary>
        private readonly CloudAuthService _auth;
        private readonly TextBox _oldPwd = new TextBox { PasswordChar = '*' };
        private readonly TextBox _newPwd = new TextBox { PasswordChar = '*' };
        private readonly TextBox _confirmPwd = new TextBox { PasswordChar = '*' };
        /// <summary>
        /// The input is capped at 6 characters; the content is not checked beyond being non-empty.
        /// </summary>
        private readonly TextBox _code = new TextBox { MaxLength = 6 };
        private readonly ComboBox _channelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Button _sendCode = new Button { Text = "获取验证码" };
        private readonly Button _ok = new Button { Text = "确定" };
        private readonly Button _cancel = new Button { Text = "取消" };
        private readonly Label _hint = new Label();
        /// <summary>
        /// Each tick counts one second of the resend cooldown; the timer runs only between a
        /// successful send and the cooldown reaching zero.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Seconds left before another code may be sent. SendCode sets it to 60, each tick lowers
        /// it, and a failed change re-enables sending only when it is at or below zero.
        /// </summary>
        private int _cooldown;

        /// <summary>
        /// Set only on the success path of DoChange, so a cancelled or failed dialog leaves Changed
        /// false and NewPassword empty.
        /// </summary>
        public bool Changed { get; private set; }
        public string NewPassword { get; private set; } = "";

        public CloudChangePasswordForm(CloudAuthService auth)
        {
            _auth = auth;
            Text = "修改云账号密码";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 330);
            BackColor = UiTheme.Page;
            ForeColor = UiTheme.Text;
            Font = Net35.UIFont(9f);

            Controls.Add(new Label
            {
                Location = new Point(20, 16),
                AutoSize = false,
                Size = new Size(430, 22),
                ForeColor = UiTheme.MutedText,
                Text = "当前账号：" + auth.Config.Email
            });
            AddRow("原密码：", _oldPwd, 52);
            AddRow("新密码：", _newPwd, 84);
            AddRow("确认新密码：", _confirmPwd, 116);

            Controls.Add(MkLabel("验证方式：", 150));
            _channelBox.Location = new Point(120, 147);
            _channelBox.Size = new Size(120, 24);
            Controls.Add(_channelBox);

            Controls.Add(MkLabel("验证码：", 184));
            _code.Location = new Point(120, 181);
            _code.Size = new Size(120, 24);
            Controls.Add(_code);
            _sendCode.Location = new Point(252, 179);
            _sendCode.Size = new Size(110, 27);
            _sendCode.Click += (_, __) => SendCode();
            Controls.Add(_sendCode);

            _hint.Location = new Point(20, 218);
            _hint.Size = new Size(430, 34);
            _hint.ForeColor = UiTheme.MutedText;
            _hint.Text = "改密后该账号在所有设备上的登录都会失效，需重新登录。\n云密码同时是云端数据加密密钥，改密后会自动重新加密。";
            Controls.Add(_hint);

            _ok.Location = new Point(240, 282);
            _ok.Size = new Size(100, 32);
            _ok.Click += (_, __) => DoChange();
            Controls.Add(_ok);
            _cancel.Location = new Point(350, 282);
            _cancel.Size = new Size(90, 32);
            // Cancel closes the dialog through its DialogResult without running any handler.
            _cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(_cancel);
            AcceptButton = _ok;
            CancelButton = _cancel;

            // Must run before anything reads CurrentChannel; it always leaves at least one item in
            // the box and selects it.
            LoadChannels();

            _timer.Tick += (_, __) =>
            {
                // Example: after a send sets 60, the first tick shows 59 and keeps the button
                // disabled; the tick that reaches 0 stops the timer and restores the button.
                _cooldown--;
                if (_cooldown > 0)
                {
                    _sendCode.Enabled = false;
                    _sendCode.Text = _cooldown + " 秒后重发";
                }
                else
                {
                    _timer.Stop();
                    _sendCode.Enabled = true;
                    _sendCode.Text = "获取验证码";
                }
            };
        }

        private void LoadChannels()
        {
            _channelBox.Items.Clear();
            List<string> channels;
            // Any exception from the channel lookup is swallowed, and the empty list then falls
            // back to email.
            try { channels = RemoteService.GetVerifyChannels(); }
            catch { channels = new List<string>(); }
            if (channels.Count == 0) channels = new List<string> { "email" };
            // Only "email" and "sms" are recognised, in any letter case; other names are skipped.
            foreach (var ch in channels)
            {
                if (string.Equals(ch, "email", StringComparison.OrdinalIgnoreCase))
                    _channelBox.Items.Add(new ChannelItem("邮箱验证码", "email"));
                else if (string.Equals(ch, "sms", StringComparison.OrdinalIgnoreCase))
                    _channelBox.Items.Add(new ChannelItem("短信验证码", "sms"));
            }
            // Covers a list made up only of unknown names, so the box is never empty.
            if (_channelBox.Items.Count == 0) _channelBox.Items.Add(new ChannelItem("邮箱验证码", "email"));
            // Shows ChannelItem.Name in the box while CurrentChannel reads Value.
            _channelBox.DisplayMember = "Name";
            _channelBox.SelectedIndex = 0;
        }

        private void AddRow(string label, TextBox box, int y)
        {
            Controls.Add(MkLabel(label, y + 3));
            box.Location = new Point(120, y);
            box.Size = new Size(242, 24);
            Controls.Add(box);
        }

        private static Label MkLabel(string text, int y) => new Label
        {
            Text = text,
            Location = new Point(20, y),
            AutoSize = true,
            ForeColor = UiTheme.Text
        };

        /// <summary>
        /// Falls back to "email" when nothing is selected.
        /// </summary>
        private string CurrentChannel => (_channelBox.SelectedItem as ChannelItem)?.Value ?? "email";

        private void SendCode()
        {
            // A failed send leaves the cooldown and button untouched, so the user can retry at
            // once.
            var (ok, message) = _auth.SendChangePasswordCode(CurrentChannel);
            if (!ok)
            {
                MessageBox.Show(this, "验证码发送失败：" + message, "修改密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _cooldown = 60;
            _sendCode.Enabled = false;
            _sendCode.Text = _cooldown + " 秒后重发";
            _timer.Start();
            MessageBox.Show(this, "验证码已发送，请查收" + (CurrentChannel == "sms" ? "短信" : "邮件") + "。", "修改密码",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DoChange()
        {
            // All inputs are trimmed, so leading or trailing spaces never reach the service and do
            // not count toward the length rule.
            string oldP = _oldPwd.Text.Trim();
            string newP = _newPwd.Text.Trim();
            string confirm = _confirmPwd.Text.Trim();
            string code = _code.Text.Trim();

            // Checks run in this order and stop at the first failure, which warns and focuses the
            // offending box.
            if (oldP.Length == 0) { Warn("请输入原密码。", _oldPwd); return; }
            // Counts characters after trimming: "abc 1234" has 8 and passes, while " abc123 "
            // trims to 6 and fails.
            if (newP.Length < 8) { Warn("新密码至少 8 位。", _newPwd); return; }
            if (newP != confirm) { Warn("两次输入的新密码不一致。", _confirmPwd); return; }
            if (newP == oldP) { Warn("新密码不能与原密码相同。", _newPwd); return; }
            if (code.Length == 0) { Warn("请输入验证码（点「获取验证码」发送到账号绑定的" + (CurrentChannel == "sms" ? "手机" : "邮箱") + "）。", _code); return; }

            // The service call blocks the UI thread, so both buttons are disabled to block a
            // second submit or send during it.
            _ok.Enabled = false;
            _sendCode.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                var (ok, message) = _auth.ChangePassword(oldP, newP, code, CurrentChannel);
                if (!ok)
                {
                    _ok.Enabled = true;
                    // While a cooldown is still running, the send button stays disabled and the
                    // timer re-enables it when the countdown ends.
                    _sendCode.Enabled = _cooldown <= 0;
                    MessageBox.Show(this, "修改密码失败：" + message, "修改密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            finally
            {
                // Runs on both the failure return and the success path, so the wait cursor never
                // sticks.
                Cursor = Cursors.Default;
            }

            Changed = true;
            NewPassword = newP;
            MessageBox.Show(this, "密码修改成功，其他设备上的登录已失效。", "修改密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult OK is what tells the caller the change took effect.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Warn(string msg, Control focus)
        {
            MessageBox.Show(this, msg, "修改密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            focus.Focus();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a field rather than a child control, so it is disposed here explicitly.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pairs the text shown in the drop-down with the channel value sent to the auth service.
        /// </summary>
        private sealed class ChannelItem
        {
            public string Name { get; }
            public string Value { get; }
            public ChannelItem(string name, string value) { Name = name; Value = value; }
        }
    }
}
