using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenviRel.Lite
{
    /// <summary>
    /// One viewer page in SessionWorkspace. It owns the viewer-only SignalRClient, the engine taken
    /// from the standby and the session companion. Frames are painted on the form itself and the
    /// toolbar cannot take focus, so the page stays the key target that the workspace filter tests.
    /// </summary>
    internal sealed class RemoteViewerForm : Form
    {
        private readonly string code, password, serverUrl;
        private readonly IPAddress address;
        private readonly LiteIdentity identity;
        private readonly NativeEngineStandby standby;
        private readonly FontFamily family;
        private readonly Func<bool> dark;
        private readonly Font font;
        private readonly Toolbar toolbar;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly TaskCompletionSource<SessionAnswerInfo> answered = new TaskCompletionSource<SessionAnswerInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<Dictionary<string, object>> peerInfo = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object frameGate = new object();
        private SignalRClient signal;
        private NativeEngineClient engine;
        private SessionCompanion companion;
        private Bitmap frame; private Size remote;
        private int paintQueued;
        private float scale;
        private bool themeDark, fullscreen, finished, torn;
        private MouseButtons held;
        internal SessionWorkspace Workspace { get; set; }
        internal event Action SessionStateChanged;
        internal bool SessionOpen { get; private set; }
        internal string StatusText { get; private set; } = "در حال آماده‌سازی…";
        internal string PeerCode { get; }
        private int P(float value) { return DockScaling.Pixels(value, scale); }
        private Color Foreground { get { return themeDark ? Color.FromArgb(231, 239, 248) : Color.FromArgb(30, 41, 59); } }
        private IWin32Window TopWindow { get { return Workspace != null && !Workspace.IsDisposed ? Workspace : null; } }
        /// <summary>
        /// The picture area: below the toolbar when windowed, the whole page in fullscreen, where a
        /// revealed toolbar only overlays the picture instead of shifting it.
        /// </summary>
        private Rectangle Canvas { get { int top = fullscreen ? 0 : toolbar.Height; return new Rectangle(0, top, ClientSize.Width, Math.Max(0, ClientSize.Height - top)); } }

        /// <summary>
        /// code is the 9-digit device code, or null when address names a direct IP connection;
        /// password is the PIN typed in the dock, empty for none.
        /// </summary>
        internal RemoteViewerForm(string code, IPAddress address, string password, LiteIdentity identity, string serverUrl, NativeEngineStandby standby, FontFamily family, Func<bool> dark)
        {
            this.code = code; this.address = address; this.password = password; this.identity = identity; this.serverUrl = serverUrl;
            this.standby = standby; this.family = family; this.dark = dark;
            PeerCode = code != null ? MainForm.FormatCode(code) : address?.ToString() ?? "";
            Text = PeerCode; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; AutoScaleMode = AutoScaleMode.None;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            scale = DockScaling.ForScreen(Screen.FromPoint(Cursor.Position));
            font = new Font(family, 12F, FontStyle.Regular, GraphicsUnit.Pixel);
            toolbar = new Toolbar(this) { Dock = DockStyle.Top, Height = P(40) };
            Controls.Add(toolbar); ApplyTheme(dark());
        }

        /// <summary>
        /// Runs the whole viewer join; every await resumes on the UI thread. Failures end in a
        /// message and a closed page; once the page is torn down they end silently.
        /// </summary>
        internal async void Connect()
        {
            CancellationToken token = cancel.Token;
            try
            {
                signal = new SignalRClient();
                signal.OnAnswerReceived += answer => answered.TrySetResult(answer);
                // The host challenges only a request marked as a password attempt, which needs a PIN.
                signal.OnPasswordChallengeReceived += challenge => { if (!string.IsNullOrEmpty(password)) Quiet(signal.SendEncryptedPasswordAsync(password)); };
                signal.OnRelayedPacket += Relayed;
                signal.OnSessionEnded += () => UI(Ended);
                if (address != null) { Status("در انتظار تأیید اثر انگشت…", false); await signal.StartLocalAsync(address, identity, Confirm); }
                else
                {
                    var registered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    signal.OnRegistered += value => registered.TrySetResult(value);
                    Status("در حال اتصال به سرور…", false); await signal.StartAsync(serverUrl, identity, true);
                    // The client retries every 5 s by itself; 30 s leaves room for a few attempts.
                    if (await Within(registered.Task, 30000) == null) throw new IOException("سرور اتصال در دسترس نیست.");
                }
                engine = standby.Take(); engine.OnFrameReceived += Frame;
                // The engine warms up while the host decides.
                Task starting = engine.StartAsync();
                Status("در انتظار تأیید میزبان…", false);
                await signal.RequestConnectionAsync(code ?? address.ToString(), !string.IsNullOrEmpty(password));
                SessionAnswerInfo answer = await Within(answered.Task, 60000);
                if (answer == null) { Fail("پاسخی نرسید", "میزبان در ۶۰ ثانیه به درخواست پاسخ نداد."); return; }
                if (!answer.Approved)
                {
                    Fail("رد شد", answer.Message == "invalid-crypto" ? "پاسخ میزبان از نظر رمزنگاری معتبر نبود؛ اتصال برقرار نشد."
                        : answer.Message == "denied" || string.IsNullOrEmpty(answer.Message) ? "میزبان درخواست اتصال را رد کرد." : "درخواست اتصال رد شد: " + answer.Message);
                    return;
                }
                companion = new SessionCompanion(this, signal, engine, family, dark) { PeerLabel = "\u202A" + PeerCode + "\u202C" };
                Status("در حال برقراری تصویر…", false);
                await starting;
                string engineIdentity = await engine.EnsureReadyAsync(35000, token);
                if (engineIdentity == null) throw new IOException("موتور تصویر آماده نشد.");
                // The host may still be bringing its engine up, so the hello repeats until peerinfo answers it.
                if (!await NativeHelloRetry.Run(() => !peerInfo.Task.IsCompleted, () => signal.SendJsonPacketAsync("preferences", new { identity = engineIdentity }), token))
                    throw new IOException("میزبان اطلاعات اتصال تصویر را نفرستاد.");
                Dictionary<string, object> info = peerInfo.Task.Result;
                // Over a direct link the host's engine port is reached through the link's own proxy.
                string route = signal.IsLocal ? "127.0.0.1:" + signal.OpenLocalNativeProxy() : Value(info, "route");
                if (!await engine.ConnectAsync(route, Value(info, "password"), signal.IsLocal)) throw new IOException("احراز هویت اتصال تصویر ناموفق بود.");
                token.ThrowIfCancellationRequested();
                Status("متصل", true); Focus();
            }
            catch (Exception) when (torn) { }
            catch (Exception error) { if (!finished) Fail("اتصال ناموفق", "اتصال برقرار نشد: " + error.Message); }
        }
        /// <summary>
        /// Null when time runs out; a cancelled page throws instead, so callers never act on a
        /// closed page.
        /// </summary>
        private async Task<T> Within<T>(Task<T> task, int milliseconds) where T : class
        {
            await Task.WhenAny(task, Task.Delay(milliseconds, cancel.Token));
            cancel.Token.ThrowIfCancellationRequested();
            return task.IsCompleted ? await task : null;
        }
        private static string Value(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? value?.ToString() : null; }
        private static void Quiet(Task task) { task?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously); }
        /// <summary>
        /// Posts to the UI thread; false when the page can no longer run it.
        /// </summary>
        private bool UI(Action action) { if (torn || IsDisposed || !IsHandleCreated) return false; try { BeginInvoke(action); return true; } catch (InvalidOperationException) { return false; } }
        private void Status(string text, bool open)
        {
            StatusText = text; SessionOpen = open;
            toolbar.Invalidate(); Invalidate(); SessionStateChanged?.Invoke();
        }
        /// <summary>
        /// finished is set first, so the OnSessionEnded that ending the request raises does not
        /// replace this message with its own.
        /// </summary>
        private void Fail(string status, string message)
        {
            finished = true; Quiet(signal?.EndCurrentSessionAsync());
            Status(status, false); MessageBox.Show(TopWindow, message, LiteInstallation.ProductName);
            if (!IsDisposed) Close();
        }
        private void Relayed(string kind, byte[] data)
        {
            if (kind != "peerinfo") return;
            try { peerInfo.TrySetResult(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data))); }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { }
        }
        /// <summary>
        /// The remote side ended or signaling dropped. An open session just closes its page; a
        /// join cut short says why.
        /// </summary>
        private void Ended()
        {
            if (finished || torn) return;
            bool open = SessionOpen; finished = true;
            Status(signal.LastSessionEndReason == "network" ? "اتصال قطع شد" : "پایان یافت", false);
            if (!open) MessageBox.Show(TopWindow, "جلسه پیش از برقراری اتصال پایان یافت.", LiteInstallation.ProductName);
            if (!IsDisposed) Close();
        }
        internal void EndSession() { if (torn) return; finished = true; Status("پایان یافت", false); Close(); }
        /// <summary>
        /// Called from the link's connect task, off the UI thread; the answer comes back once the
        /// user has chosen. A page that can no longer ask refuses.
        /// </summary>
        private Task<bool> Confirm(string prompt)
        {
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!UI(() => result.TrySetResult(!torn && Ask(prompt)))) result.TrySetResult(false);
            return result.Task;
        }
        private bool Ask(string prompt)
        {
            using (var dialog = new SessionDialog("اتصال مستقیم · " + PeerCode, Workspace?.Icon, family, scale, () => themeDark) { ClientSize = new Size(P(400), P(300)), StartPosition = FormStartPosition.CenterScreen })
            using (var textFont = new Font(family, 13f * scale, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                var label = new Label { Text = prompt, Font = textFont, ForeColor = dialog.ForeColor, RightToLeft = RightToLeft.Yes, Bounds = new Rectangle(P(18), P(12), P(364), P(170)) };
                var yes = new ConnectionPasswordButton(() => themeDark, () => scale) { Text = "بله، وصل شو", Font = textFont, DialogResult = DialogResult.Yes, Bounds = new Rectangle(P(214), P(196), P(168), P(36)) };
                var no = new ConnectionPasswordButton(() => themeDark, () => scale) { Text = "خیر", Font = textFont, DialogResult = DialogResult.No, Bounds = new Rectangle(P(18), P(196), P(168), P(36)) };
                dialog.Body.Controls.AddRange(new Control[] { label, yes, no }); dialog.CancelButton = no;
                return dialog.ShowDialog(TopWindow) == DialogResult.Yes;
            }
        }
        /// <summary>
        /// Engine thread. Only the newest frame is kept, and one repaint is queued at a time, so a
        /// slow paint drops frames instead of piling up invokes.
        /// </summary>
        private void Frame(Bitmap bitmap)
        {
            Bitmap old;
            lock (frameGate) { if (torn) { bitmap.Dispose(); return; } old = frame; frame = bitmap; remote = bitmap.Size; }
            old?.Dispose();
            if (Interlocked.Exchange(ref paintQueued, 1) == 0 && !UI(() => { Volatile.Write(ref paintQueued, 0); Invalidate(Canvas); })) Volatile.Write(ref paintQueued, 0);
        }
        /// <summary>
        /// The remote desktop is one display here, letterboxed into the canvas.
        /// </summary>
        private MonitorTile Tile(Size size)
        {
            IReadOnlyList<MonitorTile> tiles = RemoteMonitorLayout.SideBySide(new[] { new RemoteDisplay(0, new Rectangle(Point.Empty, size)) }, Canvas);
            return tiles.Count == 0 ? null : tiles[0];
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor);
            lock (frameGate)
            {
                MonitorTile tile = frame == null ? null : Tile(frame.Size);
                if (tile != null) { g.InterpolationMode = InterpolationMode.Bilinear; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(frame, tile.Bounds); return; }
            }
            // Until the first frame arrives the picture area shows where the join stands.
            g.ScaleTransform(scale, scale);
            DockText.Draw(g, StatusText, font, DockScaling.Logical(Canvas, scale), Foreground, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak);
        }
        /// <summary>
        /// Presses start only on the picture. While a button is held, positions outside it are
        /// clamped to the edge, so a drag that leaves the picture still ends on the host.
        /// </summary>
        private void Pointer(string action, MouseEventArgs e)
        {
            if (!SessionOpen || engine == null) return;
            Size size; lock (frameGate) size = remote;
            MonitorTile tile = size.IsEmpty ? null : Tile(size);
            if (tile == null || (!tile.Bounds.Contains(e.Location) && held == MouseButtons.None)) return;
            Rectangle r = tile.Bounds;
            double x = Math.Max(0, Math.Min(1, (e.X - r.X) / (double)Math.Max(1, r.Width - 1))), y = Math.Max(0, Math.Min(1, (e.Y - r.Y) / (double)Math.Max(1, r.Height - 1)));
            string button = e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "left";
            // The tile's fraction lands on a whole host pixel, which the engine gets as a fraction of the desktop.
            Point host = RemoteMonitorLayout.MapToHost(tile.Display, x, y);
            Quiet(engine.SendMouseAsync(action, host.X / (double)Math.Max(1, size.Width - 1), host.Y / (double)Math.Max(1, size.Height - 1), action == "wheel" ? e.Delta : 0, button));
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // In fullscreen the toolbar is hidden; resting the pointer on the top edge brings it back.
            if (fullscreen && e.Y <= 1 && !toolbar.Visible) { toolbar.Visible = true; toolbar.BringToFront(); }
            Pointer("move", e);
        }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); Pointer("down", e); held |= e.Button; }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Pointer("up", e); held &= ~e.Button; }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Pointer("wheel", e); }
        /// <summary>
        /// The workspace filter hands over WM_KEYDOWN/UP and WM_SYSKEYDOWN/UP. lParam bits 16-23
        /// hold the scan code and bit 24 the extended flag (right Ctrl/Alt, arrows, Insert…),
        /// which the host needs to tell those keys apart. True consumes the message.
        /// </summary>
        internal bool ForwardWorkspaceKey(ref Message m)
        {
            if (!SessionOpen || engine == null) return false;
            long lParam = m.LParam.ToInt64();
            bool down = m.Msg == 0x100 || m.Msg == 0x104;
            Quiet(engine.SendKeyAsync(down ? "keydown" : "keyup", (int)m.WParam.ToInt64(), (int)((lParam >> 16) & 0xFF), (int)((lParam >> 24) & 1)));
            return true;
        }
        internal void SetWorkspaceFullscreen(bool value) { fullscreen = value; toolbar.Visible = !value; Invalidate(); }
        internal void RefreshWorkspaceScreen() { scale = DockScaling.ForScreen(Screen.FromControl(this)); toolbar.Height = P(40); Invalidate(true); }
        internal void ApplyTheme(bool value)
        {
            themeDark = value; BackColor = value ? Color.FromArgb(14, 21, 37) : Color.FromArgb(244, 248, 252);
            toolbar.Invalidate(); Invalidate(); companion?.ApplyTheme();
        }
        private async void Command(int index)
        {
            switch (index)
            {
                case 0: companion?.ShowChat(); break;
                case 1: companion?.ChooseFile((Form)TopWindow ?? this); break;
                case 2: companion?.ShowDetails(companion.PeerLabel, StatusText); break;
                case 3:
                    if (!SessionOpen) return;
                    try { await engine.SendSecureAttentionAsync(); }
                    catch (Exception error) { MessageBox.Show(TopWindow, "ارسال Ctrl+Alt+Del انجام نشد: " + error.Message, LiteInstallation.ProductName); }
                    break;
                case 4: Workspace?.ToggleFullscreen(); break;
                case 5:
                    // Where switching on does not start sending, the switch says why instead of staying silent; switching off says nothing.
                    bool on = !companion.Microphone.IsSending;
                    if (!companion.Microphone.Toggle(signal.CurrentSessionId) && on && companion.Microphone.DeviceError != null)
                        MessageBox.Show(TopWindow, companion.Microphone.DeviceError, LiteInstallation.ProductName);
                    toolbar.Invalidate(); break;
                case 6: EndSession(); break;
            }
        }
        private bool Available(int index) { return index == 3 ? SessionOpen : index < 3 || index == 5 ? companion != null && !finished : index == 6 || Workspace != null; }
        protected override void OnFormClosed(FormClosedEventArgs e) { Teardown(); base.OnFormClosed(e); }
        /// <summary>
        /// Idempotent; runs from closing and from disposal. Ending the session and closing the
        /// engine can take seconds on a dead link, so they finish in the background after the page
        /// is gone.
        /// </summary>
        private void Teardown()
        {
            if (torn) return;
            bool report = SessionOpen || !finished;
            torn = finished = true; cancel.Cancel();
            companion?.Dispose(); companion = null;
            SignalRClient link = signal; NativeEngineClient client = engine;
            if (client != null) client.OnFrameReceived -= Frame;
            Task.Run(async () =>
            {
                try { if (link != null) await link.EndCurrentSessionAsync(); } catch (Exception) { }
                try { if (client != null) await client.CloseSessionAsync(); } catch (Exception) { }
                client?.Dispose(); link?.Dispose();
            });
            lock (frameGate) { frame?.Dispose(); frame = null; }
            if (report) Status("پایان یافت", false);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { Teardown(); font.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Owner-drawn and never focused, so clicks on it leave keys going to the page. Buttons run
        /// right to left from the right edge; the peer and status fill what is left.
        /// </summary>
        private sealed class Toolbar : Control
        {
            private static readonly string[] Labels = { "گفت‌وگو", "فایل", "ابزارها", "Ctrl+Alt+Del", "تمام‌صفحه", "میکروفون", "پایان" };
            private static readonly int[] Widths = { 76, 56, 68, 100, 82, 76, 60 };
            private readonly RemoteViewerForm owner;
            private int hover = -1;
            internal Toolbar(RemoteViewerForm owner)
            {
                this.owner = owner; TabStop = false;
                SetStyle(ControlStyles.Selectable, false);
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            }
            /// <summary>
            /// Logical rectangle of button index; widths 76 and 56 put button 1 at right edge - 8 -
            /// 76 - 6 - 56.
            /// </summary>
            private Rectangle Item(int index)
            {
                int right = (int)(Width / owner.scale) - 8;
                for (int i = 0; i < index; i++) right -= Widths[i] + 6;
                return new Rectangle(right - Widths[index], 6, Widths[index], 28);
            }
            private int Hit(Point location)
            {
                Point p = DockScaling.Logical(location, owner.scale);
                for (int i = 0; i < Labels.Length; i++) if (Item(i).Contains(p)) return i;
                return -1;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                bool dark = owner.themeDark; Graphics g = e.Graphics;
                g.Clear(ConnectionControlShape.Panel(dark)); g.ScaleTransform(owner.scale, owner.scale); g.SmoothingMode = SmoothingMode.AntiAlias;
                int width = (int)(Width / owner.scale);
                using (Pen line = new Pen(dark ? Color.FromArgb(44, 60, 79) : Color.FromArgb(213, 226, 239))) g.DrawLine(line, 0, 39, width, 39);
                for (int i = 0; i < Labels.Length; i++)
                {
                    bool enabled = owner.Available(i), end = i == Labels.Length - 1;
                    Color fill = !enabled ? (dark ? Color.FromArgb(34, 52, 73) : Color.FromArgb(224, 235, 245))
                        : end ? (hover == i ? Color.FromArgb(220, 38, 38) : Color.FromArgb(228, 91, 99)) : hover == i ? Color.FromArgb(2, 151, 210) : Color.FromArgb(2, 132, 199);
                    using (GraphicsPath path = ConnectionControlShape.Rounded(Item(i), 8F)) using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                    DockText.Draw(g, Labels[i], owner.font, Item(i), enabled ? Color.White : dark ? Color.FromArgb(148, 168, 191) : Color.FromArgb(110, 137, 162),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding);
                }
                // The code is drawn on its own, left to right: inside right-to-left text the
                // digit groups of "123 456 789" would come out in reverse order.
                Color muted = dark ? Color.FromArgb(172, 189, 209) : Color.FromArgb(97, 117, 138);
                int right = Item(Labels.Length - 1).Left - 10, peerWidth = (int)Math.Ceiling(g.MeasureString(owner.PeerCode, owner.font).Width) + 4;
                DockText.Draw(g, owner.PeerCode, owner.font, Rectangle.FromLTRB(Math.Max(10, right - peerWidth), 0, right, 39), muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                DockText.Draw(g, owner.StatusText, owner.font, Rectangle.FromLTRB(10, 0, right - peerWidth - 12, 39), muted,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e); int hit = Hit(e.Location);
                if (hit != hover) { hover = hit; Invalidate(); }
                Cursor = hit >= 0 && owner.Available(hit) ? DpiCursors.Get(Cursors.Hand, owner.scale, DockScaling.WindowDpi(owner.Handle)) : Cursors.Default;
            }
            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e); hover = -1; Invalidate();
                if (owner.fullscreen) Visible = false;
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e); int hit = Hit(e.Location);
                if (e.Button == MouseButtons.Left && hit >= 0 && owner.Available(hit)) owner.Command(hit);
            }
        }
    }
}
