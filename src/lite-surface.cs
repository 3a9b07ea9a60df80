/*
 * Provides drawing helpers, cursor scaling and a dialog for naming a saved device. DockText draws
 * images at their pixel size and maps WinForms text flags onto a GDI+ StringFormat. DrawVertical
 * renders text three times larger into an offscreen bitmap, crops it to the drawn pixels with
 * InkBounds, rotates it and scales it into the target. DpiCursors makes enlarged copies of cursors
 * through user32, caches them under a lock by source handle and size, and destroys them at process
 * exit. FavoriteNamePrompt builds a SessionDialog whose text box is named "favoriteName", which is
 * how Input finds it again after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenviRel.Lite
{
    /// <summary>Draws text and images with GDI+.</summary>
    internal static class DockText
    {
        /// <summary>
        /// Draws the whole image into a rectangle of its own pixel dimensions, so the image's
        /// stored resolution has no effect on the drawn size.
        /// </summary>
        internal static void Blit(Graphics graphics, Image image, int x, int y)
            => graphics.DrawImage(image, new Rectangle(x, y, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);

        internal static void Blit(Graphics graphics, Image image, Point location)
            => Blit(graphics, image, location.X, location.Y);

        /// <summary>
        /// Nothing is drawn for null or empty text or for bounds with no area.
        /// </summary>
        internal static void Draw(Graphics graphics, string text, Font font, Rectangle bounds,
                                   Color color, TextFormatFlags flags)
        {
            if (string.IsNullOrEmpty(text) || bounds.Width <= 0 || bounds.Height <= 0)
                return;

            bool rightToLeft = (flags & TextFormatFlags.RightToLeft) != 0;
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // GenericTypographic carries NoClip and LineLimit; clearing them clips text to the
                // bounds and lets a partly visible last line show.
                format.FormatFlags &= ~(StringFormatFlags.NoClip
                                      | StringFormatFlags.LineLimit);
                if (rightToLeft)
                    format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                if ((flags & TextFormatFlags.WordBreak) == 0)
                    format.FormatFlags |= StringFormatFlags.NoWrap;
                // In right-to-left layout Near is the right edge, so the Right flag becomes Near
                // and the default becomes Far, keeping the requested physical side.
                format.Alignment = (flags & TextFormatFlags.HorizontalCenter) != 0
                    ? StringAlignment.Center
                    : ((flags & TextFormatFlags.Right) != 0
                        ? (rightToLeft ? StringAlignment.Near : StringAlignment.Far)
                        : (rightToLeft ? StringAlignment.Far : StringAlignment.Near));
                // Only vertical centering is mapped; any other vertical flag leaves the text at
                // the top.
                format.LineAlignment = (flags & TextFormatFlags.VerticalCenter) != 0
                    ? StringAlignment.Center : StringAlignment.Near;
                format.Trimming = (flags & TextFormatFlags.EndEllipsis) != 0
                    ? StringTrimming.EllipsisCharacter : StringTrimming.None;

                // Saving and restoring the graphics state keeps the rendering-hint change from
                // leaking to the caller.
                GraphicsState state = graphics.Save();
                // At 144 DPI a 9 pt font is replaced by a 6 pt one, which renders at 12 px, the
                // same as 9 pt at 96 DPI.
                graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // A point-sized font would be scaled again by the DPI of the surface.
                using (Font drawFont = font.Unit == GraphicsUnit.Point && Math.Abs(graphics.DpiY - 96f) > 0.1f
                    ? new Font(font.FontFamily, font.SizeInPoints * 96f / graphics.DpiY,
                               font.Style, GraphicsUnit.Point)
                    : null)
                using (SolidBrush brush = new SolidBrush(color))
                    graphics.DrawString(text, drawFont ?? font, brush, bounds, format);
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// The result reads bottom to top. Bounds under 3 pixels are skipped because a pixel of
        /// margin is kept on each side. The font is Tahoma, sized in points at 96 DPI before the
        /// 300% enlargement.
        /// </summary>
        internal static void DrawVertical(Graphics graphics, string text, Color color,
                                           Rectangle bounds, float fontSize = 9f)
        {
            if (string.IsNullOrEmpty(text) || bounds.Width < 3 || bounds.Height < 3)
                return;

            // Render at 300%, trim to the ink, rotate and scale down into the bounds.
            using (Font measureFont = new Font("Tahoma", fontSize * 3f, FontStyle.Regular, GraphicsUnit.Point))
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat(StringFormatFlags.NoClip | StringFormatFlags.NoWrap
                                                         | StringFormatFlags.DirectionRightToLeft))
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                SizeF measured;
                // Measuring on a 96-DPI bitmap makes the size independent of the screen, so the 27
                // pt default rendering is 36 px tall whatever the monitor.
                using (Bitmap measureBitmap = new Bitmap(1, 1))
                {
                    measureBitmap.SetResolution(96f, 96f);
                    using (Graphics measureGraphics = Graphics.FromImage(measureBitmap))
                        measured = measureGraphics.MeasureString(text, measureFont, int.MaxValue, format);
                }

                // NoClip lets anti-aliased edges and overhangs reach past the measured box; the
                // padding keeps them inside the bitmap so the ink scan finds them.
                const int padding = 24;
                // Premultiplied ARGB matches the format InkBounds locks, so its alpha reads come
                // straight from the drawn pixels.
                using (Bitmap label = new Bitmap((int)Math.Ceiling(measured.Width) + (padding * 2),
                                                (int)Math.Ceiling(measured.Height) + (padding * 2),
                                                PixelFormat.Format32bppPArgb))
                {
                    label.SetResolution(96f, 96f);
                    using (Graphics labelGraphics = Graphics.FromImage(label))
                    {
                        labelGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                        labelGraphics.DrawString(text, measureFont, brush,
                            new RectangleF(padding, padding, label.Width - (padding * 2), label.Height - (padding * 2)),
                            format);
                    }

                    // Text that leaves no visible pixel, such as only spaces, draws nothing.
                    Rectangle ink = InkBounds(label);
                    if (ink.IsEmpty)
                        return;
                    // One spare pixel round the ink stops bicubic scaling from cutting soft edges;
                    // the intersect keeps the enlarged rectangle inside the bitmap.
                    ink.Inflate(1, 1);
                    ink.Intersect(new Rectangle(Point.Empty, label.Size));
                    using (Bitmap trimmed = label.Clone(ink, PixelFormat.Format32bppPArgb))
                    {
                        trimmed.SetResolution(96f, 96f);
                        // Rotating swaps width and height, so the scale below uses the rotated
                        // dimensions.
                        trimmed.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        // The scale never exceeds one third, which undoes the 300% rendering, and
                        // shrinks further to fit inside a one-pixel margin. A rotated 40×300
                        // bitmap in 20×60 bounds gives min(0.333, 18/40, 58/300) = 0.193, drawn as
                        // about 7.7×58.
                        float scale = Math.Min(100f / 300f,
                            Math.Min((bounds.Width - 2f) / trimmed.Width,
                                     (bounds.Height - 2f) / trimmed.Height));
                        // The scaled image is centred in the bounds on both axes.
                        RectangleF target = new RectangleF(
                            bounds.X + (bounds.Width - (trimmed.Width * scale)) / 2f,
                            bounds.Y + (bounds.Height - (trimmed.Height * scale)) / 2f,
                            trimmed.Width * scale, trimmed.Height * scale);
                        GraphicsState state = graphics.Save();
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(trimmed, target,
                            new RectangleF(0, 0, trimmed.Width, trimmed.Height), GraphicsUnit.Pixel);
                        graphics.Restore(state);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest rectangle holding every pixel with non-zero alpha, or
        /// Rectangle.Empty when there is none. Rows are copied one at a time from Scan0 plus y
        /// times the stride. Byte 3 of each four is alpha because 32-bit ARGB pixels are laid out
        /// blue, green, red, alpha in memory. Right and bottom get one added because FromLTRB is
        /// exclusive.
        /// </summary>
        private static Rectangle InkBounds(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
                byte[] row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        if (row[x * 4 + 3] == 0) continue;
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
                }
                return right < left ? Rectangle.Empty
                    : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }
            finally { bitmap.UnlockBits(data); }
        }
    }

    /// <summary>
    /// Copies a system cursor at the size needed for the requested scale and
    /// this window's DPI.
    /// </summary>
    /// <remarks>
    /// Copies are cached and released when the process exits.
    /// </remarks>
    internal static class DpiCursors
    {
        /// <summary>
        /// Keys combine the source handle with the target width and height. Every read and write
        /// happens under a lock on this dictionary.
        /// </summary>
        private static readonly Dictionary<string, Owned> cache = new();
        static DpiCursors()
        {
            // Copied cursors and their native handles are released when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => DisposeAll();
        }

        [DllImport("user32.dll")]
        private static extern IntPtr CopyImage(IntPtr image, uint type, int width, int height, uint flags);
        [DllImport("user32.dll")]
        private static extern bool DestroyCursor(IntPtr cursor);
        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr cursor, out IconInfo info);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int metric, uint dpi);
        [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
        private static extern int GetObject(IntPtr image, int length, out NativeBitmap bitmap);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr image);

        /// <summary>
        /// A window DPI below 96 counts as 96. With scale 1.5 at 144 DPI, dpiRatio is max(1,
        /// 1.5/1.5) = 1. If the metric is 32 and the cursor is natively 32×32, the target is
        /// max(48, 32) = 48×48. When the target equals the native size, the original is returned
        /// and nothing is cached.
        /// </summary>
        internal static Cursor Get(Cursor original, float scale, uint windowDpi)
        {
            Size native = NativeSize(original);
            float dpiRatio = Math.Max(1f, scale / (Math.Max(96u, windowDpi) / 96f));
            int width = Math.Max((int)Math.Round(Metric(13) * scale), (int)Math.Round(native.Width * dpiRatio));
            int height = Math.Max((int)Math.Round(Metric(14) * scale), (int)Math.Round(native.Height * dpiRatio));
            if (width == native.Width && height == native.Height) return original;

            string key = original.Handle.ToInt64() + ":" + width + ":" + height;
            lock (cache)
            {
                // Callers asking for the same cursor at the same size share one Cursor instance,
                // so none of them may dispose it.
                if (cache.TryGetValue(key, out Owned cached)) return cached.Cursor;

                // Type 2 asks for a cursor. The first attempt reloads the image from its resource
                // at the new size; the second just stretches the existing image.
                IntPtr handle = CopyImage(original.Handle, 2 /* cursor */, width, height, 0x4000 /* LR_COPYFROMRESOURCE */);
                if (handle == IntPtr.Zero)
                    handle = CopyImage(original.Handle, 2, width, height, 0);
                // On failure the original is returned and nothing is cached, so a later call tries
                // again.
                if (handle == IntPtr.Zero) return original;

                Cursor dpiCursor = new Cursor(handle);
                // A reloaded resource can come back at a size other than the one asked for; that
                // copy is stretched again and the intermediate cursor and handle are released.
                if (NativeSize(dpiCursor) != new Size(width, height))
                {
                    IntPtr resized = CopyImage(handle, 2, width, height, 0);
                    if (resized != IntPtr.Zero)
                    {
                        dpiCursor.Dispose();
                        DestroyCursor(handle);
                        handle = resized;
                        dpiCursor = new Cursor(handle);
                    }
                }
                // From here the cache owns both the Cursor wrapper and the handle, and DisposeAll
                // destroys them.
                cache.Add(key, new Owned { Cursor = dpiCursor, Handle = handle });
                return dpiCursor;
            }
        }

        /// <summary>
        /// GetIconInfo creates bitmaps that the caller must delete, which the finally block does. A
        /// monochrome cursor has only a mask holding two stacked masks, so its height is halved. If
        /// either query fails, the size is taken as 32×32.
        /// </summary>
        internal static Size NativeSize(Cursor cursor)
        {
            if (!GetIconInfo(cursor.Handle, out IconInfo info)) return new Size(32, 32);
            try
            {
                if (GetObject(info.Color != IntPtr.Zero ? info.Color : info.Mask,
                              Marshal.SizeOf(typeof(NativeBitmap)), out NativeBitmap bitmap) == 0)
                    return new Size(32, 32);
                return new Size(bitmap.Width,
                                info.Color == IntPtr.Zero ? bitmap.Height / 2 : bitmap.Height);
            }
            finally
            {
                if (info.Color != IntPtr.Zero) DeleteObject(info.Color);
                if (info.Mask != IntPtr.Zero) DeleteObject(info.Mask);
            }
        }

        /// <summary>
        /// Queried at 96 DPI to get the unscaled size, at least 16. If the function is missing from
        /// user32, the result is 32.
        /// </summary>
        private static int Metric(int metric)
        {
            try { return Math.Max(16, GetSystemMetricsForDpi(metric, 96)); }
            catch (EntryPointNotFoundException) { return 32; }
        }

        /// <summary>
        /// Any cursor already handed out by Get stops working after this call.
        /// </summary>
        internal static void DisposeAll()
        {
            lock (cache)
            {
                foreach (Owned item in cache.Values)
                {
                    item.Cursor.Dispose();
                    DestroyCursor(item.Handle);
                }
                cache.Clear();
            }
        }

        /// <summary>
        /// Pairs a cached Cursor with the native handle that DestroyCursor must release.
        /// </summary>
        private sealed class Owned { internal Cursor Cursor; internal IntPtr Handle; }
        /// <summary>
        /// These two structs follow the field order of the native BITMAP and ICONINFO structures
        /// that GetObject and GetIconInfo fill in.
        /// </summary>
        private struct NativeBitmap { internal int Type, Width, Height, WidthBytes;
            internal ushort Planes, Bits; internal IntPtr Pixels; }
        private struct IconInfo { internal int IsIcon; internal uint X, Y;
            internal IntPtr Mask, Color; }
    }

    /// <summary>Dialog that asks for the name a device is saved under.</summary>
    internal static class FavoriteNamePrompt
    {
        /// <summary>
        /// Works only on dialogs built by Create. It throws when no control named "favoriteName"
        /// exists.
        /// </summary>
        internal static TextBox Input(Form dialog)
        {
            return (TextBox)dialog.Controls.Find("favoriteName", true)[0];
        }

        /// <summary>
        /// After ShowDialog returns OK, the caller reads the name through Input. The name argument
        /// pre-fills the box, and null gives an empty box.
        /// </summary>
        internal static SessionDialog Create(Icon icon, FontFamily family, float scale,
                                              Func<bool> dark, string name)
        {
            // Turns layout sizes given in unscaled pixels into scaled pixels, so P(330) at scale
            // 1.5 is 495.
            int P(float value) => (int)Math.Round(value * scale);
            SessionDialog dialog = new SessionDialog("نام دستگاه", icon, family, scale, dark)
            {
                ClientSize = new Size(P(330), P(210)),
                StartPosition = FormStartPosition.CenterParent
            };
            // The font is sized in pixels so that it follows the scale argument rather than the
            // DPI. It is shared by every control here and disposed together with the dialog.
            Font font = new Font(family, 13f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            dialog.Disposed += (s, e) => font.Dispose();
            // Colours chosen here are fixed when the dialog is built, while the field's paint
            // handler calls dark() again on every repaint.
            Color text = dark() ? Color.FromArgb(231, 239, 248) : Color.FromArgb(30, 41, 59);
            ConnectionPasswordHint prompt = new ConnectionPasswordHint
            {
                Text = "این دستگاه را با چه نامی ذخیره کنیم؟", Font = font, ForeColor = text,
                Bounds = new Rectangle(P(18), P(12), P(294), P(26)),
                RightToLeft = RightToLeft.Yes
            };
            Panel field = new Panel { Bounds = new Rectangle(P(18), P(47), P(294), P(40)) };
            TextBox input = new TextBox { Name = "favoriteName", Text = name ?? "", MaxLength = 40, Font = font,
                 BorderStyle = BorderStyle.None, RightToLeft = RightToLeft.Yes, ForeColor = text,
                 BackColor = dark() ? Color.FromArgb(13, 24, 41) : Color.FromArgb(244, 248, 252) };
            // The borderless text box is centred vertically in the panel, at least P(7) from its
            // top, and the panel paints the rounded frame around it.
            input.SetBounds(P(12), Math.Max(P(7), (field.Height - input.PreferredHeight) / 2),
                field.Width - P(24), input.PreferredHeight);
            field.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Insetting by half the pen width keeps the whole border stroke inside the panel.
                using (GraphicsPath path = ConnectionControlShape.Rounded(new RectangleF(scale / 2, scale / 2, field.Width - scale, field.Height - scale), 10 * scale))
                using (SolidBrush fill = new SolidBrush(input.BackColor))
                using (Pen border = new Pen(dark() ? Color.FromArgb(52, 71, 94) : Color.FromArgb(211, 225, 238), scale))
                { e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(border, path); }
            };
            field.Controls.Add(input);
            // Asks for a hand cursor sized for the scale and for the DPI of the dialog's window.
            ConnectionPasswordButton save = new ConnectionPasswordButton(dark, () => scale) { Text = "ذخیره", Font = font,
                Bounds = new Rectangle(P(174), P(108), P(138), P(36)), Cursor = DpiCursors.Get(Cursors.Hand, scale, DockScaling.WindowDpi(dialog.Handle)) };
            ConnectionPasswordButton cancel = new ConnectionPasswordButton(dark, () => scale) { Text = "انصراف", Font = font,
                Bounds = new Rectangle(P(18), P(108), P(138), P(36)), DialogResult = DialogResult.Cancel,
                Cursor = save.Cursor };
            // Save is enabled only while RecentItem.CleanName leaves some text.
            input.TextChanged += (s, e) => save.Enabled = RecentItem.CleanName(input.Text).Length > 0;
            save.Enabled = RecentItem.CleanName(input.Text).Length > 0;
            // The name is checked again before the dialog closes with OK, so an empty cleaned name
            // never produces OK.
            save.Click += (s, e) => { if (RecentItem.CleanName(input.Text).Length == 0) return;
                dialog.DialogResult = DialogResult.OK; dialog.Close(); };
            input.Cursor = DpiCursors.Get(Cursors.IBeam, scale, DockScaling.WindowDpi(dialog.Handle));
            dialog.Body.Controls.AddRange(new Control[] { prompt, field, save, cancel });
            // Enter triggers save and Escape triggers cancel.
            dialog.AcceptButton = save; dialog.CancelButton = cancel;
            // Focus and selection wait until the dialog is shown, so typing replaces the suggested
            // name straight away.
            dialog.Shown += (s, e) => { input.Focus(); input.SelectAll(); };
            return dialog;
        }
    }
}
