/*
 * Draws a custom button. Mouse events set the hover and pressed flags and ask for a repaint.
 * OnPaint picks a gradient and text colour by state, with disabled before pressed before hover,
 * fills and outlines a rounded path from MainForm.Rounded, and centres the text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ProjectTD.QaLauncher
{
    /// <summary>A rounded key in the game's gold, with hover and pressed states.</summary>
    internal sealed class GoldButton : Control
    {
        /// <summary>
        /// These flags only change painting. Leaving the control clears both, so the button does
        /// not stay drawn pressed after a drag out.
        /// </summary>
        private bool hover;
        private bool pressed;

        public GoldButton()
        {
            // Without SupportsTransparentBackColor the transparent BackColor below would throw.
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints after a size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The 1-pixel inset and width minus 3 keep the 1.5-pixel edge inside the control: at
            // 100 px wide the shape spans x=1 to 98.
            var rect = new RectangleF(1, 1, Width - 3, Height - 3);
            Color top, bottom, text;
            if (!Enabled)
            {
                top = Color.FromArgb(70, 68, 62); bottom = Color.FromArgb(52, 50, 46); text = Color.FromArgb(130, 124, 112);
            }
            else if (pressed)
            {
                // When pressed, the gradient runs darker at the top than the bottom, the reverse
                // of the other states.
                top = Color.FromArgb(190, 146, 60); bottom = Color.FromArgb(222, 180, 96); text = Color.FromArgb(27, 20, 8);
            }
            else if (hover)
            {
                top = Color.FromArgb(255, 222, 130); bottom = Color.FromArgb(212, 166, 78); text = Color.FromArgb(27, 20, 8);
            }
            else
            {
                top = Color.FromArgb(242, 201, 92); bottom = Color.FromArgb(199, 154, 67); text = Color.FromArgb(27, 20, 8);
            }
            // The corner size given is Height/5, so a 40-pixel button gets 8.
            using (GraphicsPath path = MainForm.Rounded(rect, Height / 5f))
            using (var fill = new LinearGradientBrush(Rectangle.Round(rect), top, bottom, LinearGradientMode.Vertical))
            using (var edge = new Pen(Color.FromArgb(Enabled ? 120 : 40, 60, 40, 10), 1.5f))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
            }
            using (var brush = new SolidBrush(text))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Text, Font, brush, new RectangleF(0, 1, Width, Height), format);
        }
    }
}
