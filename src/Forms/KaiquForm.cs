using System.Drawing;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    public class KaiquForm : ToolFormBase
    {
        public KaiquForm()
            : base(AppTitle.Header("开区工具"), new Size(900, 600))
        {
        }
    }
}
