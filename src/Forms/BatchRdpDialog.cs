/*
 * Modal dialog that collects the settings for launching several RDP sessions to one server: how
 * many, the delay between launches, and two automation toggles. The constructor lays out
 * fixed-position controls. Pressing OK runs ValidateAll, which either copies the values into the
 * public properties or stops the close by resetting DialogResult. Callers should read Count,
 * IntervalMs, AutoClose15s and AutoSkipSession only after ShowDialog returns OK, because until a
 * successful validation they keep their defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    public sealed class BatchRdpDialog : HighDpiForm
    {
        private readonly ComboBox _countBox;
        private readonly NumericUpDown _intervalBox;
        private readonly CheckBox _autoCloseBox;
        private readonly CheckBox _autoSkipBox;

        /// <summary>
        /// Assigned only by ValidateAll and always within 1..20 once set.
        /// </summary>
        public int Count { get; private set; }
        public int IntervalMs { get; private set; }
        public bool AutoClose15s { get; private set; }
        public bool AutoSkipSession { get; private set; }

        public BatchRdpDialog(ServerEntry s, string host)
        {
            // An unset port falls back to 3389, the standard RDP port. Here it is used only in the
            // info text.
            int port = s.Port ?? 3389;
            string displayName = Net35.IsWhite(s.Remark) ? host : s.Remark;

            this.Text = "批量发起多会话连接";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(560, 360);
            this.BackColor = UiTheme.Page;
            this.ForeColor = UiTheme.Text;
            this.Font = Net35.UIFont(9f);

            Label info = new Label
            {
                Location = new Point(20, 14),
                AutoSize = false,
                Size = new Size(520, 44),
                ForeColor = UiTheme.MutedText,
                Text = string.Format("服务器：{0}\r\n地址：{1}:{2}    账号：{3}", displayName, host, port, s.Username)
            };
            this.Controls.Add(info);

            this.Controls.Add(MkLabel("连接数量：", 84));
            // DropDown style lets the user type a value that is not in the list. The KeyPress
            // filter and ValidateAll together enforce a positive whole number.
            _countBox = new ComboBox
            {
                Location = new Point(150, 80),
                Width = 130,
                DropDownStyle = ComboBoxStyle.DropDown
            };
            _countBox.Items.AddRange(new object[] { "2", "4", "6", "8", "10", "12" });
            _countBox.Text = "4";
            _countBox.KeyPress += delegate(object _, KeyPressEventArgs e)
            {
                // Only digits and backspace (char 8) get through. Text that arrives another way,
                // such as a paste, is not filtered here, which is why ValidateAll parses the text
                // again.
                if (!char.IsDigit(e.KeyChar) && e.KeyChar != 8)
                {
                    e.Handled = true;
                }
            };
            this.Controls.Add(_countBox);
            this.Controls.Add(MkHint("下拉 2/4/6/8/10/12 或手动输入，强制最大 20，不允许 0、负数、小数。", 106));

            this.Controls.Add(MkLabel("连接间隔：", 138));
            // The control itself keeps the value within 300..2000 in steps of 100, so IntervalMs
            // needs no further range check.
            _intervalBox = new NumericUpDown
            {
                Location = new Point(150, 134),
                Width = 130,
                Minimum = 300,
                Maximum = 2000,
                Increment = 100,
                Value = 1000
            };
            this.Controls.Add(_intervalBox);
            this.Controls.Add(MkHint("300~2000 毫秒，默认 1000ms。", 160));

            _autoCloseBox = new CheckBox
            {
                Location = new Point(150, 192),
                AutoSize = true,
                ForeColor = UiTheme.Text,
                Text = "全部连接启动完成，延时 15 秒自动关闭本次批量打开的所有窗口"
            };
            this.Controls.Add(_autoCloseBox);

            // On by default, unlike the auto-close option.
            _autoSkipBox = new CheckBox
            {
                Location = new Point(150, 216),
                AutoSize = true,
                ForeColor = UiTheme.Text,
                Text = "自动跳过「选择一个会话以重新连接」（模拟回车，第 N 个窗口选第 N 个会话）",
                Checked = true
            };
            this.Controls.Add(_autoSkipBox);

            this.Controls.Add(MkHint("说明：该界面由服务器渲染在远程桌面里，没有本地窗口可点，只能模拟键盘。执行方式：按设定间隔逐个启动独立 RDP 窗口（串行，不并发）。", 244));

            Button ok = new Button
            {
                Text = "开始连接",
                DialogResult = DialogResult.OK,
                Location = new Point(220, 296),
                Size = new Size(110, 30)
            };
            // Because OK carries DialogResult.OK, a click would close the form. Resetting the
            // result to None when validation fails keeps the dialog open so the user can correct
            // the count.
            ok.Click += delegate
            {
                if (!ValidateAll())
                {
                    this.DialogResult = DialogResult.None;
                }
            };

            Button cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(350, 296),
                Size = new Size(90, 30)
            };

            this.Controls.Add(ok);
            this.Controls.Add(cancel);
            // With AcceptButton set, pressing Enter goes through the same Click handler and the
            // same validation.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }

        /// <summary>
        /// Parses the trimmed count. For example, " 6 " gives 6. "0", "-2", "1.5" or empty text
        /// shows a warning, refocuses the box and fails. "35" is clamped to 20 with an information
        /// message and still succeeds. The properties are written only on success, so a failed
        /// attempt leaves the earlier values unchanged.
        /// </summary>
        private bool ValidateAll()
        {
            int count;
            if (!int.TryParse(_countBox.Text.Trim(), out count) || count <= 0)
            {
                MessageBox.Show(this, "连接数量必须为 1~20 的整数，不能为 0、负数或非数字。", "批量连接", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _countBox.Focus();
                _countBox.SelectAll();
                return false;
            }
            if (count > 20)
            {
                count = 20;
                _countBox.Text = "20";
                MessageBox.Show(this, "连接数量已强制限制为最大值 20。", "批量连接", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            Count = count;
            IntervalMs = (int)_intervalBox.Value;
            AutoClose15s = _autoCloseBox.Checked;
            AutoSkipSession = _autoSkipBox.Checked;
            return true;
        }

        /// <summary>
        /// Places the label 3 pixels below the given y. The left edge defaults to the dialog's
        /// 20-pixel margin.
        /// </summary>
        private static Label MkLabel(string text, int y, int x = 20)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y + 3),
                AutoSize = true,
                ForeColor = UiTheme.Text
            };
        }

        /// <summary>
        /// Muted explanatory text in a fixed 520×24 box at the left margin, placed exactly at y
        /// with no offset.
        /// </summary>
        private static Label MkHint(string text, int y)
        {
            return new Label
            {
                Text = text,
                Location = new Point(20, y),
                AutoSize = false,
                Size = new Size(520, 24),
                ForeColor = UiTheme.MutedText
            };
        }
    }
}
