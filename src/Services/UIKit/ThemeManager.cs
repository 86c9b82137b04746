/*
 * Fills the shared UiTheme colours with the blue palette. The preset argument is not consulted.
 */
using System.Drawing;

namespace ShortcutToolkit.Services.UIKit
{
    public enum ThemePreset
    {
        Blue
    }

    public static class ThemeManager
    {
        /// <summary>
        /// Forms copy UiTheme values when they are built, so this must run before a form is created
        /// for its colours to apply there.
        /// </summary>
        public static void Apply(ThemePreset preset)
        {
            // Blue is the only preset.
            UiTheme.Page = Color.FromArgb(240, 245, 252);
            UiTheme.PanelBg = Color.FromArgb(226, 236, 248);
            UiTheme.Surface = Color.White;
            UiTheme.Text = Color.FromArgb(30, 41, 59);
            UiTheme.MutedText = Color.FromArgb(100, 116, 139);
            UiTheme.Accent = Color.FromArgb(37, 99, 235);
        }
    }
}
