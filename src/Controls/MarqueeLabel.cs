using System.Windows.Forms;

namespace ShortcutToolkit.Controls
{
    public class MarqueeLabel : Control
    {
        public string MarqueeText { get; set; }
    }
}
