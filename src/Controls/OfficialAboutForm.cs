/*
 * Builds a fixed-size dialog by stacking one label per row from a running vertical position, so
 * rows appear in the order they are added. The OK button and the client height follow the last
 * row. Rows given a URL become links that open through OpenLink, which other forms also call for
 * their own links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Controls
{
    /// <summary>Fixed about dialog: title, version, copyright, website, contact, content and one row per contact.</summary>
    public class OfficialAboutForm : HighDpiForm
    {
        public class Contact
        {
            public string Label { get; set; }
            public string Value { get; set; }
            public string Url { get; set; }
        }

        /// <summary>
        /// Top edge of the next row. Each AddRow call advances it by that row's height, starting 16
        /// pixels down.
        /// </summary>
        private int _y = 16;

        public OfficialAboutForm(string title, string version, string copyright, string website, string contact, string content, IEnumerable<Contact> contacts)
        {
            Text = "关于 " + title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiTheme.Page;
            ForeColor = UiTheme.Text;

            AddRow(title, null, Net35.UIFont(14f, FontStyle.Bold), 34);
            AddRow("版本 v" + version, null, null, 24);
            AddRow(copyright, null, null, 24);
            AddRow("官网：" + website, website, null, 24);
            AddRow("联系：" + contact, null, null, 24);
            AddRow(content, null, null, 44);
            foreach (var c in contacts)
                AddRow(c.Label + "：" + c.Value, c.Url, null, 24);

            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Size = new Size(90, 30), Location = new Point(290, _y + 8) };
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
            // With the fixed rows (34 + 24 × 4 + 44) and two contacts, _y ends at 16 + 174 + 48 =
            // 238, so the client area is 288 pixels high.
            ClientSize = new Size(400, _y + 50);
        }

        private void AddRow(string text, string url, Font font, int height)
        {
            // A null or blank URL gives a plain label; any other URL gives a LinkLabel wired to
            // OpenLink.
            Label row = Net35.IsWhite(url) ? new Label() : new LinkLabel { LinkColor = UiTheme.Accent };
            row.Text = text;
            row.Location = new Point(20, _y);
            row.Size = new Size(360, height);
            if (font != null) row.Font = font;
            if (row is LinkLabel link) link.LinkClicked += (_, __) => OpenLink(this, url);
            Controls.Add(row);
            _y += height;
        }

        /// <summary>Opens a link in the default browser; a bare host such as www.x.example gets https://.</summary>
        public static void OpenLink(IWin32Window owner, string url)
        {
            if (Net35.IsWhite(url)) return;
            string target = url.Contains("://") ? url : "https://" + url;
            // A launch failure is shown to the user instead of being thrown, so the click handler
            // that called this never sees the exception.
            try { Process.Start(target); }
            catch (Exception ex) { MessageBox.Show(owner, "无法打开链接：" + target + "\r\n" + ex.Message, "打开链接", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
