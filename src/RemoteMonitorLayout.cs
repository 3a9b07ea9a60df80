/*
 * Lays out remote displays as tiles on a local canvas and maps normalized pointer positions back
 * to host pixel coordinates. SideBySide scales every display by one shared factor so that the
 * whole row fits the canvas. MapToHost converts a 0 to 1 position within one display into that
 * display's host rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RenviRel.Lite {
    public sealed class RemoteDisplay {
        public int Index { get; }
        public Rectangle Bounds { get; }

        public RemoteDisplay(int index, Rectangle bounds) {
            Index = index;
            Bounds = bounds;
        }
    }

    public sealed class MonitorTile {
        public RemoteDisplay Display { get; }
        public Rectangle Bounds { get; }

        public MonitorTile(RemoteDisplay display, Rectangle bounds) {
            Display = display;
            Bounds = bounds;
        }
    }

    public static class RemoteMonitorLayout {
        /// <summary>
        /// Inputs are clamped to 0..1 and scaled by the size minus one, so 1.0 lands on the last
        /// pixel. For example, with Bounds X 1920 and width 1920, x = 1.0 gives 3839, and x = 0.5
        /// gives 1920 + Math.Round(959.5) = 2880, since .5 rounds to even.
        /// </summary>
        public static Point MapToHost(RemoteDisplay display, double x, double y) {
            return new Point(
                display.Bounds.X + (int)Math.Round(Math.Max(0.0, Math.Min(1.0, x)) * Math.Max(0, display.Bounds.Width - 1)),
                display.Bounds.Y + (int)Math.Round(Math.Max(0.0, Math.Min(1.0, y)) * Math.Max(0, display.Bounds.Height - 1)));
        }

        /// <summary>
        /// Tiles follow the list order, not the displays' host positions, and sit in one row
        /// centered on the canvas. An empty list or an empty canvas gives no tiles.
        /// </summary>
        public static IReadOnlyList<MonitorTile> SideBySide(
            IReadOnlyList<RemoteDisplay> displays, Rectangle canvas) {
            var tiles = new List<MonitorTile>();
            if (displays.Count == 0 || canvas.Width <= 0 || canvas.Height <= 0) return tiles;
            double totalWidth = 0, maxHeight = 1;
            foreach (var d in displays) {
                // Widths and maxHeight are floored at 1, so a zero-sized display still gets a
                // sliver and the scale stays finite.
                totalWidth += Math.Max(1, d.Bounds.Width);
                maxHeight = Math.Max(maxHeight, d.Bounds.Height);
            }
            // One factor fits both the total width and the tallest display. For example, two
            // 1920x1080 displays on a 1000x400 canvas give scale = min(1000/3840, 400/1080) ≈
            // 0.26, so each tile is 500 wide and 281 tall with its top at 59.
            double scale = Math.Min(canvas.Width / totalWidth,
                canvas.Height / maxHeight);
            double left = canvas.X + (canvas.Width - totalWidth * scale) / 2.0;
            foreach (var d in displays) {
                // Each tile's width is measured between rounded running edges, so neighbouring
                // tiles meet without rounding gaps or overlaps.
                int x = (int)Math.Round(left);
                left += Math.Max(1, d.Bounds.Width) * scale;
                int h = Math.Max(1, (int)Math.Round(d.Bounds.Height * scale));
                tiles.Add(new MonitorTile(d,
                    new Rectangle(x, canvas.Y + (canvas.Height - h) / 2,
                        Math.Max(1, (int)Math.Round(left) - x), h)));
            }
            return tiles;
        }
    }

}
