/*
 * Owner-drawn Windows Forms controls for a password row: a panel hosting a borderless text box
 * inside a painted rounded frame with a padlock glyph, a rounded action button, and a
 * right-aligned hint label. The panel and button take delegates for dark mode and display scale
 * and read them at paint time. A mode or scale change therefore shows after ApplyTheme or a
 * repaint. Shapes come from ConnectionControlShape and text drawing from DockText.
 */
namespace RenviRel.Lite;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Password editor with an owner-drawn rounded frame (no native rectangle) in all appearance modes.</summary>
sealed class ConnectionPasswordField : Panel
{
    private readonly TextBox input;
    private readonly Func<bool> dark;
    private readonly Func<float> scale;
    internal ConnectionPasswordField(TextBox input, Func<bool> dark, Func<float> scale)
    {
        this.input = input; this.dark = dark; this.scale = scale;
        // With user painting and double buffering, OnPaintBackground and OnPaint draw the whole
        // panel themselves.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The text box loses its own border and automatic height so Arrange can size it to sit
        // inside the painted frame.
        input.BorderStyle = BorderStyle.None; input.AutoSize = false; input.PasswordChar = '•'; input.UseSystemPasswordChar = false;
        Controls.Add(input);
        input.Enter += (s, e) => Invalidate();
        input.Leave += (s, e) => Invalidate();
        input.FontChanged += (s, e) => Arrange();
        // A click anywhere on the frame, including the padlock, moves focus into the text box.
        MouseDown += (s, e) => input.Focus();
    }
    internal void ApplyTheme()
    {
        input.BackColor = dark() ? Color.FromArgb(13, 24, 41) : Color.FromArgb(244, 248, 252);
        input.ForeColor = dark() ? Color.FromArgb(238, 244, 251) : Color.FromArgb(25, 40, 59);
        // OnPaint fills the frame with input.BackColor, so setting the text box colors here keeps
        // the frame and field the same color. Arrange then refits the box and Invalidate repaints.
        Cursor = input.Cursor; Arrange(); Invalidate();
    }
    private void Arrange()
    {
        if (input == null || input.IsDisposed || Disposing) return;
        // The height is the text box's preferred height, capped at the panel height minus 4 and
        // never below 1, then centered vertically. For example, at scale 1 a 200 by 36 panel with
        // preferred height 20 gives x 13, y 8, width 151. That leaves the right 36 pixels for the
        // padlock centered at x 178.
        var s = scale(); int height = Math.Max(1, Math.Min(Height - 4, Math.Max(1, input.PreferredHeight)));
        input.Bounds = new Rectangle((int)Math.Round(13 * s), Math.Max(2, (Height - height) / 2), Math.Max(1, Width - (int)Math.Round(49 * s)), height);
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }
    protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(ConnectionControlShape.Panel(dark())); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); float s = scale(); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // The frame is inset by half the pen width on each side, so a stroke s wide stays inside
        // the client area. Its border turns sky blue while the text box has focus.
        using (var path = ConnectionControlShape.Rounded(new RectangleF(s / 2, s / 2, Width - s, Height - s), 11 * s))
        using (var bg = new SolidBrush(input.BackColor))
        using (var pen = new Pen(input.Focused ? Color.FromArgb(56, 189, 248) : dark() ? Color.FromArgb(52, 71, 94) : Color.FromArgb(211, 225, 238), s)) { g.FillPath(bg, path); g.DrawPath(pen, path); }
        // Padlock glyph at the right edge.
        float ex = Width - 22 * s, ey = Height / 2f;
        using (var pen = new Pen(input.Focused ? Color.FromArgb(56, 189, 248) : dark() ? Color.FromArgb(148, 168, 191) : Color.FromArgb(100, 126, 151), 1.3f * s))
        {
            // An upper half-ellipse forms the shackle, a small rounded body sits below it and a
            // short vertical stroke marks the keyhole, all scaled by s around (ex, ey).
            pen.StartCap = pen.EndCap = LineCap.Round; g.DrawArc(pen, ex - 4 * s, ey - 7 * s, 8 * s, 9 * s, 180, 180);
            using (var body = ConnectionControlShape.Rounded(new RectangleF(ex - 6 * s, ey - 2 * s, 12 * s, 10 * s), 2 * s)) g.DrawPath(pen, body);
            g.DrawLine(pen, ex, ey + 2 * s, ex, ey + 4 * s);
        }
    }
}

sealed class ConnectionPasswordButton : Button
{
    /// <summary>
    /// The hover and press flags drive the fill color. MouseLeave clears both, so a press dragged
    /// off the button is not left drawn as pressed.
    /// </summary>
    private readonly Func<bool> dark; private readonly Func<float> scale; private bool hovered, pressed;
    internal ConnectionPasswordButton(Func<bool> dark, Func<float> scale)
    {
        this.dark = dark; this.scale = scale; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        MouseEnter += (s, e) => { hovered = true; Invalidate(); };
        MouseLeave += (s, e) => { hovered = pressed = false; Invalidate(); };
        MouseDown += (s, e) => { pressed = true; Invalidate(); };
        MouseUp += (s, e) => { pressed = false; Invalidate(); };
    }
    protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(ConnectionControlShape.Panel(dark())); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; float s = scale(); g.SmoothingMode = SmoothingMode.AntiAlias;
        // Disabled takes precedence over pressed, and pressed over hovered. Only the disabled fill
        // depends on the mode; the other states use fixed blues.
        Color bg = !Enabled ? (dark() ? Color.FromArgb(34, 52, 73) : Color.FromArgb(224, 235, 245)) : pressed ? Color.FromArgb(3, 105, 161) : hovered ? Color.FromArgb(2, 151, 210) : Color.FromArgb(2, 132, 199);
        using (var path = ConnectionControlShape.Rounded(new RectangleF(s / 2, s / 2, Width - s, Height - s), 11 * s)) using (var b = new SolidBrush(bg)) { g.FillPath(b, path); if (Focused && Enabled) using (var pen = new Pen(Color.FromArgb(125, 211, 252), 1.3f * s)) g.DrawPath(pen, path); }
        DockText.Draw(g, Text, Font, ClientRectangle, Enabled ? Color.White : dark() ? Color.FromArgb(148, 168, 191) : Color.FromArgb(110, 137, 162), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Draws its text right-aligned, vertically centered, laid out right-to-left and ending in an
/// ellipsis when it does not fit.
/// </summary>
sealed class ConnectionPasswordHint : Label
{ protected override void OnPaint(PaintEventArgs e) { DockText.Draw(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding); } }
