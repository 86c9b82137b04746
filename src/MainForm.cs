/*
 * Builds the launcher window: a wrapping row of buttons that open the server tool, the kaiqu tool,
 * an immediate cache cleanup and the about dialog, plus an auto-start checkbox. Colours are copied
 * from UiTheme once, when the form is constructed, so UiTheme must already hold the wanted theme
 * by then. Every button runs its action through MkButton, which adapts a plain Action to the Click
 * event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Services;

namespace ShortcutToolkit
{
    /// <summary>Main window: opens each tool of the program.</summary>
    public class MainForm : HighDpiForm
    {
        public MainForm()
        {
            Text = AppTitle.Header("快捷工具包");
            ClientSize = new Size(520, 150);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.Page;
            ForeColor = UiTheme.Text;

            // Dock Fill lets the panel take the whole client area, and the flow layout wraps the
            // fixed-size buttons onto a new row when 520 pixels is not wide enough.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            // Each click creates a new modeless window, so repeated clicks open several
            // independent copies.
            panel.Controls.Add(MkButton("服务器工具", () => new ServerForm().Show()));
            panel.Controls.Add(MkButton("开区工具", () => new KaiquForm().Show()));
            panel.Controls.Add(MkButton("清理缓存", () =>
            {
                // The cleanup runs on the UI thread, so the confirmation appears only after RunNow
                // returns and the window does not respond until then.
                CleanupService.RunNow();
                MessageBox.Show(this, "缓存清理完成。", "清理缓存", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
            panel.Controls.Add(MkButton("关于", () =>
            {
                // ShowDialog keeps the launcher blocked until the about box closes, and the using
                // block then disposes the dialog.
                using (var about = new AboutForm("快捷工具包", AppTitle.Version, "Copyright © 快捷工具包", AppTitle.Website,
                    AppTitle.DefaultContact, "服务器管理与开区工具合集。", AboutForm.LoadContacts()))
                    about.ShowDialog(this);
            }));
            var autoStart = new CheckBox { Text = "开机自启", AutoSize = true, Margin = new Padding(6, 12, 6, 6), Checked = AutoStartService.IsEnabled() };
            // The handler is attached only after Checked has been set from IsEnabled, so setting
            // the initial value never calls SetEnabled; only a user toggle does.
            autoStart.CheckedChanged += (_, __) => AutoStartService.SetEnabled(autoStart.Checked);
            panel.Controls.Add(autoStart);
            Controls.Add(panel);
        }

        /// <summary>
        /// Gives every button the same 110×40 size and margin so the flow panel lines them up
        /// evenly.
        /// </summary>
        private static Button MkButton(string text, Action click)
        {
            var b = new Button { Text = text, Size = new Size(110, 40), Margin = new Padding(6) };
            b.Click += (_, __) => click();
            return b;
        }
    }
}
