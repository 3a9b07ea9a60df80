/*
 * A borderless, tabbed window that hosts `RemoteViewerForm` instances as embedded child forms,
 * showing one at a time. `Add` embeds a viewer and selects it. Closing a viewer removes it and
 * selects a neighbour, or hides the workspace when none remain. The nested `TabStrip` draws the
 * tabs from the right edge and handles closing, selecting and scrolling tabs, dragging the window
 * and toggling fullscreen. As an application message filter, the workspace hands key messages
 * aimed at its own windows to the active viewer. `WndProc` removes the standard frame and provides
 * edge resizing through hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenviRel.Lite
{
    internal sealed class SessionWorkspace : Form, IMessageFilter
    {
        /// <summary>
        /// List order is tab order: index 0 is drawn at the far right of the strip.
        /// </summary>
        private readonly List<RemoteViewerForm> viewers = new List<RemoteViewerForm>();
        private readonly Panel pages = new Panel { Dock = DockStyle.Fill, TabStop = false };
        private readonly TabStrip tabs;
        /// <summary>
        /// `closing` becomes true only in `Dispose`. It stops `Remove` from reselecting and lets
        /// `OnFormClosing` close for real.
        /// </summary>
        private bool dark, fullscreen, closing;
        internal IReadOnlyList<RemoteViewerForm> Viewers { get { return viewers; } }
        internal RemoteViewerForm ActiveViewer { get; private set; }
        /// <summary>
        /// Recomputed on every read from the screen the window is currently on, so it follows moves
        /// between monitors.
        /// </summary>
        internal float UiScale { get { return DockScaling.ForScreen(Screen.FromControl(this)); } }
        private Rectangle windowed;
        internal SessionWorkspace(FontFamily family, bool dark)
        {
            this.dark = dark; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.CenterScreen;
            Text = "جلسه\u200cهای ویسپا دسک";
            // The first size is based on the scale of the screen under the cursor.
            float scale = DockScaling.ForScreen(Screen.FromPoint(Cursor.Position));
            Size = new Size((int)(1100 * scale), (int)(740 * scale));
            MinimumSize = new Size((int)(680 * scale), (int)(460 * scale));
            tabs = new TabStrip(this, family) { Dock = DockStyle.Top, Height = (int)(38 * scale) };
            // Docking processes controls in reverse order of addition, so the tab strip takes the
            // top edge and `pages` fills the rest.
            Controls.Add(pages); Controls.Add(tabs);
            // The filter is removed again in `Dispose`.
            ArrangeChrome(); ApplyTheme(dark); Application.AddMessageFilter(this);
        }
        private void ArrangeChrome()
        {
            // The padding doubles as the resize grip width used in `WndProc`. At scale 1.0 it is
            // 6; at 0.75, 4.5 rounds to 4 and is raised to the minimum of 5.
            Padding = fullscreen ? Padding.Empty : new Padding(Math.Max(5, (int)Math.Round(6 * UiScale)));
            if (tabs != null) tabs.Height = (int)Math.Round(38 * UiScale);
            if (tabs != null) tabs.Invalidate();
        }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // 0x40000 is `WS_THICKFRAME`. It is kept while windowed and cleared in fullscreen;
                // `UpdateStyles` reapplies it.
                if (fullscreen) p.Style &= ~0x40000; else p.Style |= 0x40000;
                return p;
            }
        }
        internal void Add(RemoteViewerForm viewer)
        {
            // Adding a viewer that is already hosted only selects it.
            if (viewers.Contains(viewer)) { SelectSession(viewer); return; }
            // `TopLevel = false` lets the form live inside the `pages` panel like a control.
            viewers.Add(viewer); viewer.Workspace = this; viewer.TopLevel = false; viewer.Dock = DockStyle.Fill;
            pages.Controls.Add(viewer);
            viewer.FormClosed += (s, e) => Remove(viewer);
            viewer.SessionStateChanged += () => tabs.Invalidate();
            SelectSession(viewer);
        }
        internal void SelectSession(RemoteViewerForm viewer)
        {
            if (viewer == null || viewer.IsDisposed || !viewers.Contains(viewer)) return;
            // Every other viewer is hidden so that only the selected one is visible.
            foreach (RemoteViewerForm other in viewers) if (!ReferenceEquals(other, viewer)) other.Hide();
            ActiveViewer = viewer; viewer.SetWorkspaceFullscreen(fullscreen); viewer.Show(); viewer.BringToFront();
            tabs.EnsureVisible(viewers.IndexOf(viewer)); tabs.Invalidate();
            // A minimized workspace is restored and shown before focus moves to the viewer.
            WindowState = FormWindowState.Normal;
            if (!Visible) Show(); BringToFront(); Activate(); viewer.Focus();
        }
        private void Remove(RemoteViewerForm viewer)
        {
            // The index is taken before removal so that a neighbour at the same position can be
            // chosen.
            int index = viewers.IndexOf(viewer);
            viewers.Remove(viewer);
            if (closing) return;
            if (ReferenceEquals(ActiveViewer, viewer)) ActiveViewer = null;
            // If the active viewer was closed, the tab at the same index is selected, clamped to
            // the end. Closing index 2 of three leaves two, and `Math.Min(2, 1)` selects index 1.
            if (viewers.Count == 0) { Hide(); tabs.Invalidate(); }
            else SelectSession(ActiveViewer ?? viewers[Math.Max(0, Math.Min(index, viewers.Count - 1))]);
        }
        internal void ApplyTheme(bool value)
        {
            dark = value;
            BackColor = value ? Color.FromArgb(14, 21, 37) : Color.FromArgb(244, 248, 252);
            if (tabs != null) tabs.Invalidate();
        }
        internal void ToggleFullscreen()
        {
            // Windowed bounds are saved before filling the screen's working area, which excludes
            // the taskbar, and are restored on the way back.
            if (!fullscreen) { windowed = Bounds; WindowState = FormWindowState.Normal; Bounds = Screen.FromControl(this).WorkingArea; fullscreen = true; }
            else { fullscreen = false; Bounds = windowed; }
            UpdateStyles(); ArrangeChrome();
            foreach (RemoteViewerForm viewer in viewers) viewer.SetWorkspaceFullscreen(fullscreen);
        }
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Starts the system move loop by sending `WM_NCLBUTTONDOWN` with `HTCAPTION`, as if the
        /// user pressed on a caption.
        /// </summary>
        internal void Drag() { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // Location can change during construction, before `tabs` exists.
            if (tabs == null) return;
            ArrangeChrome();
            // A move can change monitor and DPI, so padding, tab height and each viewer are
            // refreshed.
            foreach (RemoteViewerForm viewer in viewers) viewer.RefreshWorkspaceScreen();
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the workspace so that it can be shown again; other close
            // reasons go ahead.
            if (!closing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // `closing` is set before the viewers are torn down so that `Remove` just drops
                // them without reselecting. A snapshot array is iterated because the list can
                // change meanwhile.
                Application.RemoveMessageFilter(this); closing = true;
                foreach (RemoteViewerForm viewer in viewers.ToArray()) viewer.Dispose();
                viewers.Clear();
            }
            base.Dispose(disposing);
        }
        public bool PreFilterMessage(ref Message message)
        {
            const int keyDown = 0x0100, keyUp = 0x0101, sysKeyDown = 0x0104, sysKeyUp = 0x0105;
            // Only key down and key up messages, including system keys, are considered.
            if (message.Msg != keyDown && message.Msg != keyUp && message.Msg != sysKeyDown && message.Msg != sysKeyUp) return false;
            RemoteViewerForm viewer = ActiveViewer;
            if (closing || !Visible || viewer == null || viewer.IsDisposed || !viewer.Visible) return false;
            IntPtr target = message.HWnd;
            // Only keys addressed to the workspace, its pages panel, the tab strip or the viewer
            // form itself are forwarded. Returning the viewer's result lets it consume the
            // message.
            if (target != viewer.Handle && target != Handle && target != pages.Handle && target != tabs.Handle) return false;
            return viewer.ForwardWorkspaceKey(ref message);
        }
        protected override void WndProc(ref Message m)
        {
            // Answering `WM_NCCALCSIZE` (0x83) with zero makes the client area cover the whole
            // window, so no standard frame is drawn.
            if (m.Msg == 0x83) { m.Result = IntPtr.Zero; return; }
            base.WndProc(ref m);
            // For `WM_NCHITTEST` (0x84) the default answer is computed first and overridden only
            // near the edges, and only in a normal, non-fullscreen window.
            if (m.Msg != 0x84 || fullscreen || WindowState != FormWindowState.Normal) return;
            long value = m.LParam.ToInt64();
            // The screen point is packed as two signed 16-bit values; the `short` casts keep
            // negative coordinates on monitors left of or above the primary one.
            Point point = PointToClient(new Point((short)value, unchecked((short)(value >> 16))));
            int grip = Padding.Left;
            if (!ClientRectangle.Contains(point)) return;
            bool left = point.X < grip, right = point.X >= ClientSize.Width - grip, top = point.Y < grip, bottom = point.Y >= ClientSize.Height - grip;
            // Corners are tested before edges. The results are the standard hit-test codes: 13
            // top-left, 14 top-right, 16 bottom-left, 17 bottom-right, 12 top, 15 bottom, 10 left,
            // 11 right.
            if (top && left) m.Result = (IntPtr)13; else if (top && right) m.Result = (IntPtr)14;
            else if (bottom && left) m.Result = (IntPtr)16; else if (bottom && right) m.Result = (IntPtr)17;
            else if (top) m.Result = (IntPtr)12; else if (bottom) m.Result = (IntPtr)15;
            else if (left) m.Result = (IntPtr)10; else if (right) m.Result = (IntPtr)11;
        }
        private sealed class TabStrip : Control
        {
            private readonly SessionWorkspace owner;
            private readonly Font labelFont;
            private int start;
            /// <summary>
            /// Each tab takes 185 logical units, and 68 are kept free on the left for the scroll
            /// arrows. At 800 pixels and scale 1.0, (800 − 68) / 185 gives 3 tabs. At least one tab
            /// always fits.
            /// </summary>
            private int Capacity { get { return Math.Max(1, ((int)(Width / owner.UiScale) - 68) / 185); } }
            private readonly List<Tuple<Rectangle, Rectangle, RemoteViewerForm>> hits = new List<Tuple<Rectangle, Rectangle, RemoteViewerForm>>();
            internal TabStrip(SessionWorkspace owner, FontFamily family)
            {
                // A pixel-unit font lets the label scale through the paint transform like the rest
                // of the strip.
                this.owner = owner; labelFont = new Font(family, 10F, FontStyle.Regular, GraphicsUnit.Pixel);
                TabStop = false;
                // The strip never takes focus, so keyboard focus stays with the viewer.
                SetStyle(ControlStyles.Selectable, false);
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            }
            internal void EnsureVisible(int index)
            {
                if (index < start) start = index;
                else if (index >= start + Capacity) start = index - Capacity + 1;
                // After scrolling so that `index` falls in the window, `start` is clamped so the
                // last page of tabs stays full.
                start = Math.Max(0, Math.Min(start, Math.Max(0, owner.viewers.Count - Capacity)));
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.Clear(owner.BackColor); g.ScaleTransform(owner.UiScale, owner.UiScale);
                g.SmoothingMode = SmoothingMode.AntiAlias; hits.Clear();
                int logicalWidth = (int)(Width / owner.UiScale);
                // Clamped again on every paint because viewers may have been removed since the
                // last scroll.
                start = Math.Max(0, Math.Min(start, Math.Max(0, owner.viewers.Count - Capacity)));
                for (int i = start; i < Math.Min(owner.viewers.Count, start + Capacity); i++)
                {
                    RemoteViewerForm viewer = owner.viewers[i]; int slot = i - start;
                    // Slots are placed from the right edge leftward. Slot 0 starts at
                    // `logicalWidth` − 193 and is 179 wide, leaving a 6-unit gap before the next
                    // slot.
                    Rectangle rect = new Rectangle(logicalWidth - 8 - (slot + 1) * 185, 4, 179, 30);
                    // The close box sits at the left end of each tab.
                    Rectangle close = new Rectangle(rect.Left + 5, 7, 24, 24);
                    bool active = ReferenceEquals(viewer, owner.ActiveViewer);
                    using (GraphicsPath p = ConnectionControlShape.Rounded(rect, 8F))
                    using (SolidBrush b = new SolidBrush(active ? (owner.dark ? Color.FromArgb(37, 55, 77) : Color.White)
                        : (owner.dark ? Color.FromArgb(22, 33, 50) : Color.FromArgb(228, 237, 246)))) g.FillPath(b, p);
                    using (Pen p = new Pen(owner.dark ? Color.FromArgb(172, 189, 209) : Color.FromArgb(97, 117, 138), 1.4F))
                    { g.DrawLine(p, close.Left + 8, close.Top + 8, close.Right - 8, close.Bottom - 8); g.DrawLine(p, close.Left + 8, close.Bottom - 8, close.Right - 8, close.Top + 8); }
                    // The status dot is green while the viewer reports an open session and red
                    // otherwise.
                    using (SolidBrush status = new SolidBrush(viewer.SessionOpen ? Color.FromArgb(16, 185, 129) : Color.FromArgb(228, 91, 99)))
                        g.FillEllipse(status, rect.Right - 13, 16, 5, 5);
                    DockText.Draw(g, viewer.PeerCode, labelFont, new Rectangle(rect.Left + 31, rect.Top, rect.Width - 52, rect.Height),
                        owner.dark ? Color.FromArgb(231, 239, 248) : Color.FromArgb(30, 41, 59), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    // Hit areas are kept in logical units and used by `OnMouseDown` after it
                    // converts the click point.
                    hits.Add(Tuple.Create(rect, close, viewer));
                }
                // The arrows are drawn only when more viewers exist than fit in the strip.
                if (owner.viewers.Count > Capacity)
                {
                    DockText.Draw(g, "‹", labelFont, new Rectangle(4, 4, 26, 30), Color.FromArgb(2, 132, 199), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    DockText.Draw(g, "›", labelFont, new Rectangle(32, 4, 26, 30), Color.FromArgb(2, 132, 199), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return;
                Point p = DockScaling.Logical(e.Location, owner.UiScale);
                // A click in the first 30 units advances `start` toward later tabs; a click from
                // 30 to 60 moves back. The result is clamped to the valid range.
                if (owner.viewers.Count > Capacity && p.X < 60) { start = Math.Max(0, Math.Min(owner.viewers.Count - Capacity, start + (p.X < 30 ? 1 : -1))); Invalidate(); return; }
                foreach (Tuple<Rectangle, Rectangle, RemoteViewerForm> hit in hits)
                {
                    // The close box lies inside the tab rectangle, so it is tested first.
                    if (hit.Item2.Contains(p)) { hit.Item3.Close(); return; }
                    if (hit.Item1.Contains(p)) { owner.SelectSession(hit.Item3); return; }
                }
                // A click on empty strip space drags the window; a double click toggles
                // fullscreen.
                if (e.Clicks == 2) owner.ToggleFullscreen(); else owner.Drag();
            }
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Scrolling the wheel down advances one tab, scrolling up goes back one, clamped
                // to the same range as the arrows.
                base.OnMouseWheel(e); start = Math.Max(0, Math.Min(Math.Max(0, owner.viewers.Count - Capacity), start + (e.Delta < 0 ? 1 : -1))); Invalidate();
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e); Cursor = DpiCursors.Get(Cursors.Hand, owner.UiScale, DockScaling.WindowDpi(owner.Handle));
            }
            protected override void Dispose(bool disposing) { if (disposing) labelFont.Dispose(); base.Dispose(disposing); }
        }
    }
}
