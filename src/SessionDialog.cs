/*
 * A borderless, always-on-top, right-to-left dialog that paints its own 43-unit header and places
 * caller content in the `Body` panel beneath it. The header shows the icon, the title and a close
 * glyph. A click in the rightmost `P(42)` pixels closes the dialog; a left press anywhere else
 * starts the system window drag. Colours come from the `dark` callback, which is read again on
 * every header paint and on each `ApplyTheme` call. Callers therefore call `ApplyTheme` after
 * switching theme.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenviRel.Lite
{
    internal sealed class SessionDialog : Form
    {
        private readonly Panel header;
        private readonly Func<bool> dark;
        private readonly float scale;
        private readonly Font titleFont;
        internal readonly Panel Body;
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Converts logical units to device pixels with `Math.Round`, which rounds halves to even.
        /// At scale 1.5, `P(43)` is 64.5 and becomes 64.
        /// </summary>
        private int P(float value) { return (int)Math.Round(value * scale); }
        internal SessionDialog(string title, Icon icon, FontFamily family, float scale, Func<bool> dark)
        {
            this.scale = scale; this.dark = dark;
            titleFont = new Font(family, 10F); Text = title; Icon = icon;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            TopMost = true;
            // Automatic scaling is off because every size is scaled by hand through `P` and
            // `scale`.
            AutoScaleMode = AutoScaleMode.None; RightToLeft = RightToLeft.Yes;
            Font = new Font(family, 9F);
            Body = new Panel { RightToLeft = RightToLeft.Yes }; Controls.Add(Body);
            Tag = Body;
            // The header is brought to the front so it stays above `Body`. Real bounds for both
            // panels are set in `OnResize`.
            header = new Panel { Height = P(43) }; Controls.Add(header); header.BringToFront();
            header.Paint += (s, e) => {
                Graphics g = e.Graphics; g.ScaleTransform(scale, scale);
                // After `ScaleTransform`, drawing is in logical units, so the form width is
                // divided by `scale` to get the logical width. The 43-unit rectangle then spans
                // the whole header.
                g.SmoothingMode = SmoothingMode.AntiAlias; int w = (int)Math.Round(Width / scale);
                Rectangle r = new Rectangle(0, 0, w, 43);
                using (LinearGradientBrush b = new LinearGradientBrush(
                    r, dark() ? Color.FromArgb(24, 34, 53) : Color.White,
                    dark() ? Color.FromArgb(14, 21, 37) : Color.FromArgb(244, 248, 252),
                    LinearGradientMode.Horizontal)) g.FillRectangle(b, r);
                using (Pen p = new Pen(dark() ? Color.FromArgb(44, 60, 79) : Color.FromArgb(213, 226, 239))) g.DrawLine(p, 0, 42, w, 42);
                // The icon sits 76 units from the right edge. The title is right-aligned in a box
                // that ends 86 units from the right, so it never runs under the icon or the close
                // glyph.
                if (Icon != null) using (Bitmap image = Icon.ToBitmap()) g.DrawImage(image, new Rectangle(w - 76, 10, 24, 24));
                DockText.Draw(g, Text, titleFont, new Rectangle(14, 0, w - 100, 42), dark() ? Color.FromArgb(244, 248, 253) : Color.FromArgb(25, 40, 59),
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
                using (Pen p = new Pen(dark() ? Color.FromArgb(172, 189, 209) : Color.FromArgb(97, 117, 138), 1.6F)) {
                    // The X glyph is drawn between 16 and 26 units from the right edge, inside the
                    // `P(42)` strip that the mouse handlers treat as the close zone.
                    g.DrawLine(p, w - 26, 16, w - 16, 26); g.DrawLine(p, w - 26, 26, w - 16, 16);
                }
            };
            // The cursor is a hand over the close zone and a move cursor elsewhere, scaled to the
            // window's DPI.
            header.MouseMove += (s, e) => header.Cursor = DpiCursors.Get(
                e.X > Width - P(42) ? Cursors.Hand : Cursors.SizeAll, scale, DockScaling.WindowDpi(Handle));
            header.MouseDown += (s, e) => {
                if (e.Button != MouseButtons.Left) return;
                if (e.X > Width - P(42)) Close();
                else { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
            };
            ApplyTheme();
        }
        internal void ApplyTheme()
        {
            BackColor = Body.BackColor = dark() ? Color.FromArgb(20, 31, 50) : Color.White;
            ForeColor = dark() ? Color.FromArgb(231, 239, 248) : Color.FromArgb(30, 41, 59);
            header.Invalidate();
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // `OnResize` can run while the base constructor is still executing, before the panels
            // are assigned, hence the null checks. `Body` fills the area below the header and is
            // never less than 1 pixel high.
            if (Body != null) Body.Bounds = new Rectangle(0, P(43), ClientSize.Width, Math.Max(1, ClientSize.Height - P(43)));
            if (header != null) header.Bounds = new Rectangle(0, 0, ClientSize.Width, P(43));
        }
        protected override void Dispose(bool disposing)
        {
            // Both fonts were created in the constructor, so they are released here.
            if (disposing) { titleFont.Dispose(); Font.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
