using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    /// <summary>Base of the program's windows: scales with the screen's DPI and uses the UI font.</summary>
    public class HighDpiForm : Form
    {
        public HighDpiForm()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = Net35.UIFont(9f);
        }
    }

    /// <summary>Base of the tool windows: a titled, resizable window in the theme's colours.</summary>
    public class ToolFormBase : HighDpiForm
    {
        protected Color PageBackColor => UiTheme.Page;
        protected Color TextColor => UiTheme.Text;

        public ToolFormBase(string title, Size size)
        {
            Text = title;
            ClientSize = size;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = PageBackColor;
            ForeColor = TextColor;
        }
    }
}
