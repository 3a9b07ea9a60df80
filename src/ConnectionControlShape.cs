/*
 * Builds rounded-rectangle outline paths and picks a panel background color, a dark one or white,
 * depending on the flag passed in.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace RenviRel.Lite
{
    internal static class ConnectionControlShape
    {
        internal static GraphicsPath Rounded(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // Clamps the corner diameter to the shorter side so the four arcs cannot overlap; for
            // a 40 by 20 rectangle with radius 15 the diameter becomes min(30, 20) = 20.
            float diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure(); return path;
        }

        internal static Color Panel(bool dark)
        { return dark ? Color.FromArgb(20, 31, 50) : Color.White; }
    }
}
