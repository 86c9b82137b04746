/*
 * Size calculations for ad display. BannerLayout maps the four preset names to pixel sizes, scales
 * a size into a box while keeping its aspect ratio, and ranks the presets that stay large enough
 * in that box. TextAdLayout handles text cells: a DPI-scaled gap, the width of ten reference
 * characters in a cell's font, ellipsis trimming, and how many such columns fit. The methods that
 * take a Control measure with its current font, so their results follow that font and the cell's
 * size.
 */
using System;
using System.Drawing;
using System.Linq;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 广告位图自适应：
    /// 1. 按物理像素的「原尺寸」预设（300×80 / 468×60 / 728×90 / 800×50）整图展示；
    /// 2. 放不下时按占位区等比缩小，缩小后须不小于
    ///    120×24（按 DPI 等比放大，125% 时为 150×30）。
    /// </summary>
    public static class BannerLayout
    {
        /// <summary>物理像素预设。</summary>
        public static readonly string[] AllPresets = {
            "side_300x80", "compact_468x60", "wide_728x90", "wide_800x50"
        };

        /// <summary>返回预设的原始长宽，未知为 Empty。</summary>
        public static Size NativeSize(string preset)
        {
            switch (preset)
            {
                case "side_300x80": return new Size(300, 80);
                case "compact_468x60": return new Size(468, 60);
                case "wide_728x90": return new Size(728, 90);
                case "wide_800x50": return new Size(800, 50);
                default: return Size.Empty;
            }
        }

        /// <summary>等比缩放到给定区域内。</summary>
        public static Size Fit(Size source, int width, int height)
        {
            if (source.Width <= 0 || source.Height <= 0 || width <= 0 || height <= 0) return Size.Empty;
            // Scale may exceed 1, so small sources are enlarged. Example: 728x90 into 400x100
            // gives scale 0.549 and a result of 400x49.
            double scale = Math.Min((double)width / source.Width, (double)height / source.Height);
            // The clamps absorb floating-point rounding and keep each side at least 1.
            int w = Math.Max(1, Math.Min(width, (int)Math.Floor(source.Width * scale)));
            int h = Math.Max(1, Math.Min(height, (int)Math.Floor(source.Height * scale)));
            return new Size(w, h);
        }

        /// <summary>
        /// 筛出缩放后仍不小于 120×24（按 dpi=96 为基准放大）的预设，
        /// 按原始宽度与逻辑宽度之差由小到大排列，差值相同时按宽度由小到大。
        /// </summary>
        public static string[] Candidates(int width, int height, float dpi = 96f)
        {
            // DPI below 96 is treated as 96, so the factor is never below 1, and the 120x24
            // minimum grows with it.
            double factor = Math.Max(1f, dpi) / 96.0;
            double logicalWidth = width / factor;
            // Example: 600x100 at 96 DPI: all four presets fit above 120x24, and ranking by
            // distance from 600 gives 728 (128), 468 (132), 800 (200), 300 (300).
            return AllPresets.Where(p =>
            {
                var fit = Fit(NativeSize(p), width, height);
                return fit.Width >= 120.0 * factor && fit.Height >= 24.0 * factor;
            }).OrderBy(p => Math.Abs(NativeSize(p).Width - logicalWidth)).ThenBy(p => NativeSize(p).Width).ToArray();
        }
    }
    /// <summary>
    /// 混合广告共用的纯逻辑：水平 DPI 等比间距，以及测量本地语言 10 个全角字符所需宽度。
    /// </summary>
    public static class TextAdLayout
    {
        public const int ReferenceCharacters = 10;

        public static int Gap(float dpi)
        {
            // Example: 96 DPI gives 6, 120 DPI gives 8 (7.5 rounded up), and 144 DPI gives 9.
            return Math.Max(1, (int)Math.Ceiling(6.0 * Math.Max(1f, dpi) / 96.0));
        }

        public static int MinimumWidth(System.Windows.Forms.Control cell, float dpi)
        {
            var flags = System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.NoPadding;
            int proposed;
            // Measures with the cell's own Graphics so the result matches the device the cell
            // draws on.
            using (var graphics = cell.CreateGraphics())
            {
                proposed = System.Windows.Forms.TextRenderer.MeasureText(
                    graphics, new string('广', ReferenceCharacters), cell.Font,
                    new Size(int.MaxValue, int.MaxValue), flags).Width;
            }
            // Adds a 2-pixel margin scaled by DPI, for example 3 pixels at 120 DPI.
            return Math.Max(1, proposed + (int)Math.Ceiling(2.0 * Math.Max(1f, dpi) / 96.0));
        }

        public static string Ellipsize(System.Windows.Forms.Control cell, string value)
        {
            // Line breaks become spaces because measurement and display are single-line.
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            // The 8-pixel margin is fixed and not scaled by DPI.
            int width = Math.Max(0, cell.ClientSize.Width - 8);
            Func<string, int> measure = text => System.Windows.Forms.TextRenderer.MeasureText(
                text, cell.Font, new Size(int.MaxValue, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.SingleLine).Width;
            if (measure(value) <= width) return value;
            // When even the ellipsis alone does not fit, nothing is shown.
            if (measure("..") > width) return "";

            // Cut points are text-element starts, so surrogate pairs and combining marks are never
            // split.
            int[] elements = System.Globalization.StringInfo.ParseCombiningCharacters(value);
            int low = 0, high = elements.Length;
            // 每一步都包含末尾省略号，保证结果仍能在可用宽度内完整显示。
            while (low < high)
            {
                // Rounding the midpoint up lets low = middle always make progress. The loop ends
                // with low as the largest number of elements whose prefix plus ".." fits, assuming
                // width grows with length.
                int middle = (low + high + 1) / 2;
                int end = middle == elements.Length ? value.Length : elements[middle];
                if (measure(value.Substring(0, end) + "..") <= width) low = middle;
                else high = middle - 1;
            }
            return value.Substring(0, low == elements.Length ? value.Length : elements[low]) + "..";
        }

        public static int Columns(System.Windows.Forms.Control cell, int available, int limit, float dpi)
        {
            if (available <= 0 || limit <= 0) return 0;
            int gap = Gap(dpi);
            int minimumWidth = MinimumWidth(cell, dpi);
            // n columns need n*minimumWidth plus (n-1) gaps; adding one gap to both sides counts
            // that. Example: available 300, gap 6, minimum 90 gives 306/96 = 3 columns.
            return Math.Max(0, Math.Min(limit, (available + gap) / (minimumWidth + gap)));
        }
    }
}
