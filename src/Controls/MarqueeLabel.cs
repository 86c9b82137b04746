/*
 * Draws one line of text at a horizontal offset that a 30 ms timer lowers by 2 pixels per tick,
 * repainting each time. Once the text's measured width has fully passed the left edge, the offset
 * jumps back to the control's width and Cycled fires. Setting MarqueeText restarts the scroll from
 * the right edge. The timer starts in the constructor and runs until the control is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Controls
{
    /// <summary>
    /// A one-line label whose MarqueeText scrolls from right to left; Cycled is raised each time
    /// the text has left the left edge and starts again from the right.
    /// </summary>
    public class MarqueeLabel : Control
    {
        private readonly Timer _timer = new Timer { Interval = 30 };
        private string _text = "";
        private int _offset;

        public event EventHandler Cycled;

        public MarqueeLabel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            _timer.Tick += (_, __) => Step();
            _timer.Start();
        }

        public string MarqueeText
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                _offset = Width;
                Invalidate();
            }
        }

        private void Step()
        {
            // For example, with a 100 px wide control and 80 px of text, the offset runs 100, 98
            // and so on. It wraps at -82, after 91 ticks, because only then is offset + 80 below
            // zero.
            _offset -= 2;
            if (_offset + TextRenderer.MeasureText(_text, Font).Width < 0)
            {
                _offset = Width;
                Cycled?.Invoke(this, EventArgs.Empty);
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, _text, Font, new Point(_offset, (Height - Font.Height) / 2), ForeColor, TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
