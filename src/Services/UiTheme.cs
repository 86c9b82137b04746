/*
 * Holds the shared theme colours as mutable statics; until ThemeManager.Apply runs they are the
 * system colours.
 */
using System.Drawing;

namespace ShortcutToolkit.Services
{
    /// <summary>Colours of the current theme; ThemeManager.Apply fills them.</summary>
    public static class UiTheme
    {
        public static Color Page { get; set; } = SystemColors.Control;
        public static Color PanelBg { get; set; } = SystemColors.Control;
        public static Color Surface { get; set; } = SystemColors.Window;
        public static Color Text { get; set; } = SystemColors.ControlText;
        public static Color MutedText { get; set; } = SystemColors.GrayText;
        public static Color Accent { get; set; } = SystemColors.Highlight;
    }
}
