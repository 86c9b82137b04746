/*
 * Progress window shown while a batch of RDP windows is launched; it starts nothing itself. The
 * launching code drives it through UpdateProgress and MarkFinished and subscribes to two events.
 * Cancelled is raised by the cancel button, or by closing the form before MarkFinished has been
 * called. SkipRequested is raised by the skip button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    public sealed class BatchRdpProgressForm : HighDpiForm
    {
        private readonly ProgressBar _bar;
        private readonly Label _status;
        private readonly Button _cancel;
        private readonly Button _skip;
        /// <summary>
        /// Set by MarkFinished. It tells a normal close apart from an abandoned run, so FormClosed
        /// raises Cancelled only while the batch is still marked as running.
        /// </summary>
        private bool _finished;

        public event Action Cancelled;
        public event Action SkipRequested;

        public BatchRdpProgressForm(ServerEntry s, string host, int count)
        {
            int port = s.Port ?? 3389;
            string displayName = Net35.IsWhite(s.Remark) ? host : s.Remark;

            this.Text = "批量 RDP 连接 · 进行中";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(500, 200);
            this.BackColor = UiTheme.Page;
            this.ForeColor = UiTheme.Text;
            this.Font = Net35.UIFont(9f);

            Label info = new Label
            {
                Location = new Point(20, 14),
                AutoSize = true,
                ForeColor = UiTheme.MutedText,
                Text = string.Format("服务器：{0}（{1}:{2}）\r\n账号：{3}    共 {4} 路连接", displayName, host, port, s.Username, count)
            };
            this.Controls.Add(info);

            // The maximum is at least 1 so the bar keeps a non-empty range even when count is 0.
            _bar = new ProgressBar
            {
                Location = new Point(20, 76),
                Size = new Size(460, 22),
                Minimum = 0,
                Maximum = Math.Max(count, 1),
                Value = 0
            };
            this.Controls.Add(_bar);

            _status = new Label
            {
                Location = new Point(20, 108),
                AutoSize = false,
                Size = new Size(460, 42),
                ForeColor = UiTheme.Text,
                Text = "准备中…"
            };
            this.Controls.Add(_status);

            _skip = new Button
            {
                Text = "模拟回车跳过",
                Location = new Point(85, 158),
                Size = new Size(150, 28)
            };
            // Only reports and relays the request. It can be pressed any number of times, so
            // handlers receive one event per click.
            _skip.Click += delegate
            {
                _status.Text = "已向本次已打开的窗口补发回车…";
                SkipRequested?.Invoke();
            };
            this.Controls.Add(_skip);

            _cancel = new Button
            {
                Text = "取消并关闭已打开窗口",
                Location = new Point(255, 158),
                Size = new Size(160, 28)
            };
            // The button disables itself after the first click. Cancelled can still fire again
            // from FormClosed if the form is then closed before MarkFinished, so handlers should
            // tolerate being called twice.
            _cancel.Click += delegate
            {
                _cancel.Enabled = false;
                _status.Text = "正在取消，即将关闭本次已打开的窗口…";
                Cancelled?.Invoke();
            };
            this.Controls.Add(_cancel);

            this.FormClosed += delegate
            {
                if (!_finished)
                {
                    Cancelled?.Invoke();
                }
            };
        }

        /// <summary>
        /// Resets the maximum on each call and clamps launched into 0..Maximum. For example,
        /// launched 7 with total 4 shows a full bar, and launched -1 shows an empty one. Like any
        /// control update, it must run on the UI thread.
        /// </summary>
        public void UpdateProgress(int launched, int total, string text)
        {
            _bar.Maximum = Math.Max(total, 1);
            _bar.Value = Math.Min(Math.Max(launched, 0), _bar.Maximum);
            _status.Text = text;
        }

        /// <summary>
        /// Call this before closing the form after a normal finish, or FormClosed will report a
        /// cancellation. Cancel is disabled, while skip stays usable.
        /// </summary>
        public void MarkFinished()
        {
            _finished = true;
            _cancel.Enabled = false;
        }
    }
}
