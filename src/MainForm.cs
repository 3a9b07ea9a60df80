/*
 * Builds the dock window at the right screen edge and ties it to the signaling client. The
 * constructor lays out controls in logical pixels scaled through P, subscribes to signaling
 * events, and starts signaling, the optional local listener and the updater. Signaling events are
 * moved onto the dock's thread through UI. An incoming request goes through Incoming, either to an
 * approval dialog or to a password challenge. Answer then starts a NativeEngineClient,
 * HostPreferences replies to each viewer hello with the route and password, and HostEnded tears
 * the hosting down. Outgoing connections go through Connect into viewers in one SessionWorkspace,
 * and each one that opens feeds the recent list saved as JSON.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RenviRel.Local;

namespace RenviRel.Lite
{
    /// <summary>
    /// The dock: a 310 x 620 logical-pixel panel at the right edge of the primary screen. It hosts
    /// this device's signaling connection and the host side of a session, and opens viewers in the
    /// session workspace.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// background is fixed for the form's life. allowShow starts false and turns true on the
        /// first show or restore, and only then may a dock started in the background appear. Once
        /// exiting is set, the dock can no longer be shown.
        /// </summary>
        readonly bool background; bool dark, exiting, allowShow;
        /// <summary>
        /// The scale is read once from the primary screen. P, Rect and the three fonts all multiply
        /// by it, so the layout is never recomputed after construction.
        /// </summary>
        readonly float scale = DockScaling.ForScreen(Screen.PrimaryScreen);
        readonly FontFamily family = UiFamily();
        readonly LiteIdentity identity = new LiteIdentity();
        readonly SignalRClient signal = new SignalRClient();
        readonly NativeEngineStandby standby = new NativeEngineStandby();
        /// <summary>
        /// Read from the application settings, with a built-in fallback. Every viewer opened by
        /// Connect is given this same value.
        /// </summary>
        readonly string serverUrl = Setting("SignalingUrl", "https://signal.example/");
        readonly DockMotion motion; readonly DockOverlay handle; readonly NotifyIcon tray = new NotifyIcon();
        readonly LiteReleaseUpdater updater; readonly Timer poll = new Timer { Interval = 2000 };
        readonly List<SessionDialog> dialogs = new List<SessionDialog>();
        /// <summary>
        /// The fonts are sized in pixels times scale, and Dispose releases all three.
        /// </summary>
        readonly Font small, regular, large; readonly Label title, codeCaption, code, status, pinCaption, connectCaption, connectStatus, recentCaption, hostStatus;
        readonly TextBox pinInput = new TextBox { MaxLength = 16, RightToLeft = RightToLeft.No }, targetInput = new TextBox { RightToLeft = RightToLeft.No }, targetPinInput = new TextBox { MaxLength = 16, RightToLeft = RightToLeft.No };
        readonly ConnectionPasswordField pinField, targetPinField; readonly ConnectionPasswordButton pinSave, connect, nearby, hostEnd, hostTools, theme, collapse;
        readonly Panel recentPanel = new Panel { AutoScroll = true }, hostPanel = new Panel { Visible = false };
        List<RecentItem> recent; SessionWorkspace workspace;
        /// <summary>
        /// This is the host-side session state. Answer and HostPreferences set it, and HostEnded
        /// clears it all together. hostRoute and hostPassword stay null until the first viewer
        /// hello has been hosted. approval refers to the approval dialog that is open, if any.
        /// </summary>
        NativeEngineClient hostEngine; SessionCompanion hostCompanion; Guid hostSession; string hostPeer, hostRoute, hostPassword; SessionDialog approval;
        internal bool TrayCreated { get; private set; }
        int P(float value) { return DockScaling.Pixels(value, scale); }
        /// <summary>
        /// A missing key and an unreadable configuration file both yield the fallback.
        /// </summary>
        static string Setting(string key, string fallback) { try { return ConfigurationManager.AppSettings[key] ?? fallback; } catch (ConfigurationErrorsException) { return fallback; } }
        /// <summary>
        /// Constructing a FontFamily for a font that is not installed throws ArgumentException, so
        /// the dock then uses the generic sans-serif family.
        /// </summary>
        static FontFamily UiFamily() { try { return new FontFamily("Tahoma"); } catch (ArgumentException) { return FontFamily.GenericSansSerif; } }
        /// <summary>
        /// Holds recent.json and the updater's download folder, under the user's local application
        /// data.
        /// </summary>
        static string DataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRelLite"); } }
        static string RecentPath { get { return Path.Combine(DataDirectory, "recent.json"); } }
        /// <summary>Keeps a code's digit groups in order inside right-to-left text.</summary>
        static string Ltr(string value) { return "\u202A" + value + "\u202C"; }
        /// <summary>
        /// Groups a nine-digit code in threes ("123 456 789"); anything else, such as an IP
        /// address, is returned as it is.
        /// </summary>
        internal static string FormatCode(string value) { return value != null && value.Length == 9 && value.All(char.IsDigit) ? value.Substring(0, 3) + " " + value.Substring(3, 3) + " " + value.Substring(6) : value ?? ""; }

        /// <summary>
        /// hosting enables the local listener and is passed inverted to StartAsync. With background
        /// set, the dock stays hidden until a restore or the first expansion sets allowShow.
        /// </summary>
        internal MainForm(bool hosting, bool background)
        {
            this.background = background;
            // AutoScaleMode is None because every size below is already scaled by P; automatic
            // scaling on top of that would scale twice.
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual; RightToLeft = RightToLeft.Yes; Text = LiteInstallation.ProductName; Icon = SystemIcons.Application;
            ClientSize = new Size(P(310), P(620));
            small = new Font(family, 11f * scale, GraphicsUnit.Pixel); regular = new Font(family, 13f * scale, GraphicsUnit.Pixel); large = new Font(family, 26f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            // The controls receive these closures rather than values, so a theme toggle reaches
            // them without rebuilding the controls.
            Func<bool> isDark = () => dark; Func<float> uiScale = () => scale;
            title = AddLabel(LiteInstallation.ProductName, regular, 100, 12, 194, 26);
            theme = AddButton("☾", 52, 12, 32, 28); theme.Click += (s, e) => { dark = !dark; ApplyTheme(); };
            // motion is assigned later in this constructor, but a click can only arrive after
            // construction, so motion is set by then.
            collapse = AddButton("›", 16, 12, 32, 28); collapse.Click += (s, e) => motion.SetExpanded(false);
            codeCaption = AddLabel("کد این دستگاه", small, 16, 56, 278, 20);
            // A plain left-to-right label: inside right-to-left text the digit groups would reverse.
            code = new Label { Text = "— — —", Font = large, Bounds = Rect(16, 76, 278, 42), TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.No }; Controls.Add(code);
            status = AddLabel("در حال اتصال به سرور…", small, 16, 120, 278, 20);
            pinCaption = AddLabel("رمز ثابت برای ورود بدون تأیید (۴ تا ۱۶ رقم)", small, 16, 150, 278, 20);
            pinField = new ConnectionPasswordField(pinInput, isDark, uiScale) { Bounds = Rect(104, 172, 190, 36) }; Controls.Add(pinField);
            pinSave = AddButton("ذخیره", 16, 172, 80, 36); pinSave.Click += (s, e) => SavePin();
            connectCaption = AddLabel("اتصال به دستگاه دیگر: کد ۹ رقمی یا نشانی IP", small, 16, 226, 278, 20);
            targetInput.Bounds = Rect(16, 248, 278, 30); targetInput.Font = regular; Controls.Add(targetInput);
            // Enter connects just like the button does. SuppressKeyPress keeps the key from
            // reaching the single-line box.
            targetInput.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Connect(targetInput.Text); } };
            targetPinField = new ConnectionPasswordField(targetPinInput, isDark, uiScale) { Bounds = Rect(104, 286, 190, 36) }; Controls.Add(targetPinField);
            connect = AddButton("اتصال", 16, 286, 80, 36); connect.Click += (s, e) => Connect(targetInput.Text);
            connectStatus = AddLabel("", small, 16, 326, 278, 20);
            nearby = AddButton("دستگاه‌های نزدیک", 16, 350, 278, 32); nearby.Click += (s, e) => ShowNearby();
            recentCaption = AddLabel("دستگاه‌های اخیر", small, 16, 392, 278, 20);
            recentPanel.Bounds = Rect(16, 414, 278, 130); Controls.Add(recentPanel);
            hostPanel.Bounds = Rect(16, 552, 278, 60); Controls.Add(hostPanel);
            hostStatus = new ConnectionPasswordHint { Font = small, Bounds = new Rectangle(0, 0, P(278), P(22)) }; hostPanel.Controls.Add(hostStatus);
            hostEnd = new ConnectionPasswordButton(isDark, uiScale) { Text = "پایان جلسه", Font = small, Bounds = new Rectangle(0, P(26), P(134), P(32)) };
            hostTools = new ConnectionPasswordButton(isDark, uiScale) { Text = "ابزارهای جلسه", Font = small, Bounds = new Rectangle(P(144), P(26), P(134), P(32)) };
            // Ending only asks signaling to end the session; the cleanup runs in HostEnded when
            // OnSessionEnded fires. The tools button does nothing until Answer has created
            // hostCompanion.
            hostEnd.Click += (s, e) => signal.EndCurrentSessionAsync(); hostTools.Click += (s, e) => hostCompanion?.ShowDetails(hostPeer, hostStatus.Text);
            hostPanel.Controls.AddRange(new Control[] { hostEnd, hostTools });
            foreach (TextBox box in new[] { pinInput, targetPinInput }) box.Font = regular;
            // The dock is centred vertically in the working area and clamped to its top. For
            // example, an area 600 high with a dock 620 high gives (600 − 620) / 2 = −10, which
            // Math.Max raises to 0.
            Rectangle area = Screen.PrimaryScreen.WorkingArea; Location = new Point(area.Right - Width, area.Top + Math.Max(0, (area.Height - Height) / 2));
            // The edge handle is its own window; the dock collapses into it and a click expands it.
            // Windows paints the layered handle from its bitmap; elsewhere the same bitmap is its background.
            Bitmap edgeImage = HandleImage(); handle = new DockOverlay(edgeImage, () => RestoreDock()) { BackgroundImage = edgeImage };
            // The dock starts expanded unless started in the background, and it calls PlaceDock
            // whenever its progress moves.
            motion = new DockMotion(!background, PlaceDock, () => true);
            tray.Icon = Icon; tray.Text = LiteInstallation.ProductName;
            tray.ContextMenuStrip = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            tray.ContextMenuStrip.Items.Add("نمایش", null, (s, e) => RestoreDock()); tray.ContextMenuStrip.Items.Add("خروج", null, (s, e) => Exit());
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) RestoreDock(); };
            // A tray failure is only logged. TrayCreated stays false, and SetBackgroundReadyId
            // reports that value.
            try { tray.Visible = true; TrayCreated = true; } catch (Exception error) { LiteInstallation.Log("Tray icon failed: " + error.Message); }
            // The recent list is loaded before signaling starts, so the panel is filled at once.
            recent = LoadRecent(); ShowRecent();
            // All handlers pass through UI because the events fire on pool threads. Of the relayed
            // packets, only "preferences", the viewer's hello, is handled here.
            signal.OnRegistered += value => UI(UpdateStatus);
            signal.OnConnectionStateChanged += _ => UI(UpdateStatus);
            signal.OnIncomingRequest += request => UI(() => Incoming(request));
            signal.OnPasswordAttempt += (request, password) => UI(() => PasswordAttempt(request, password));
            signal.OnRelayedPacket += (kind, data) => { if (kind == "preferences") UI(() => HostPreferences(data)); };
            signal.OnSessionEnded += () => UI(HostEnded);
            // Polling every two seconds refreshes the code and the listener error even when no
            // signaling event fires.
            poll.Tick += (s, e) => UpdateStatus(); poll.Start();
            signal.StartAsync(serverUrl, identity, !hosting);
            if (hosting) signal.EnableLocalListener(identity);
            if (Program.EnableUpdateChecks)
            {
                // The updater may act only while no hosted session is active and no viewer has an
                // open session. The feed address comes from the settings, with the updater's own
                // endpoint as the fallback.
                updater = new LiteReleaseUpdater(() => !signal.SessionActive && (workspace == null || !workspace.Viewers.Any(v => v.SessionOpen)), () => LiteInstallation.Version,
                    () => Path.Combine(DataDirectory, "updates"), LiteInstallation.Log, LiteReleaseUpdater.Launch, null, new Uri(Setting("ReleaseFeedUrl", LiteReleaseUpdater.Endpoint.ToString())));
                updater.Start();
            }
            // CreateHandle is forced so that UI's BeginInvoke works even when a background dock is
            // never shown. PlaceDock then shows the dock or the edge handle according to the
            // motion's progress.
            ApplyTheme(); CreateHandle(); PlaceDock();
            // Mono ticks no timer of this thread (the dock's slide, the status poll) while the main form of
            // Application.Run has not loaded, and a background start never shows it: it loads here and stays hidden.
            if (background) { OnCreateControl(); Hide(); }
        }
        Rectangle Rect(int x, int y, int w, int h) { return new Rectangle(P(x), P(y), P(w), P(h)); }
        /// <summary>
        /// Labels are ConnectionPasswordHint controls placed through Rect. ApplyTheme recolours
        /// them by reference.
        /// </summary>
        Label AddLabel(string text, Font font, int x, int y, int w, int h) { var label = new ConnectionPasswordHint { Text = text, Font = font, Bounds = Rect(x, y, w, h) }; Controls.Add(label); return label; }
        ConnectionPasswordButton AddButton(string text, int x, int y, int w, int h) { var button = new ConnectionPasswordButton(() => dark, () => scale) { Text = text, Font = small, Bounds = Rect(x, y, w, h), Cursor = Cursors.Hand }; Controls.Add(button); return button; }
        /// <summary>
        /// Signaling events arrive on pool threads; work is posted to the dock's thread and dropped
        /// once the dock is gone.
        /// </summary>
        void UI(Action action) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { } }

        /// <summary>
        /// Draws the 30 × 130 logical-pixel handle. The rounded fill is 12 pixels wider than the
        /// bitmap, so its right corners fall outside and only the left side shows rounded, as if
        /// the handle were attached to the screen edge.
        /// </summary>
        Bitmap HandleImage()
        {
            var image = new Bitmap(P(30), P(130), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = ConnectionControlShape.Rounded(new RectangleF(0, 0, image.Width + P(12), image.Height), P(10)))
                using (var fill = new SolidBrush(Color.FromArgb(2, 132, 199))) g.FillPath(fill, path);
                DockText.DrawVertical(g, "RenviRel Lite", Color.White, new Rectangle(0, P(6), image.Width, image.Height - P(12)), 10f);
            }
            return image;
        }
        /// <summary>
        /// Slides the dock in from the right edge as Progress grows; fully collapsed it hides and
        /// leaves only the edge handle.
        /// </summary>
        void PlaceDock()
        {
            // Guards calls that arrive before motion is assigned in the constructor.
            if (motion == null) return;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Progress sets how much of the dock's width is inside the screen. With a width of 310
            // and Progress 0.5, Left is area.Right − 155, so half the dock shows. At Progress 1
            // the whole dock is in.
            Left = area.Right - (int)Math.Round(Width * motion.Progress);
            // A dock started in the background stays hidden, whatever the progress, until
            // allowShow is set.
            bool shown = motion.Progress > 0 && (!background || allowShow);
            // allowShow is set before Show so that SetVisibleCore lets the show through.
            if (shown && !Visible) { allowShow = true; Show(); }
            // The dock hides only after the slide stops, so a collapse stays visible while it
            // animates.
            if (!shown && Visible && !motion.Animating) Hide();
            // The handle shows only while the dock is hidden, the program is not exiting, and the
            // same background rule as the dock allows it.
            bool edge = !shown && !exiting && (!background || allowShow);
            // Location is set as well as Place's native move, for window systems without SetWindowPos.
            if (edge) { handle.Location = new Point(area.Right - handle.Width, area.Top + (area.Height - handle.Height) / 2); handle.Place(handle.Location); if (!handle.Visible) handle.Show(); }
            else if (handle.Visible) handle.Hide();
        }
        /// <summary>
        /// The handle click, the tray icon and the tray menu, and the restore window message all
        /// lead here. allowShow is set first so that a dock started in the background can appear.
        /// </summary>
        internal void RestoreDock() { allowShow = true; motion.SetExpanded(true); PlaceDock(); Activate(); }
        /// <summary>
        /// A background start never shows the form, so Shown never fires and readiness is signalled
        /// here instead.
        /// </summary>
        internal void SetBackgroundReadyId(string id) { if (background) LiteTrayReady.Signal(id, TrayCreated); }
        /// <summary>
        /// Every way of showing the form passes through here. A Show call therefore still leaves
        /// the form hidden when it is a background dock not yet allowed to show, or when the
        /// program is exiting.
        /// </summary>
        protected override void SetVisibleCore(bool value) { base.SetVisibleCore(value && (!background || allowShow) && !exiting); }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the dock collapses it; only the tray menu exits.
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; motion.SetExpanded(false); return; }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// exiting is set first so that SetVisibleCore refuses to show the form and OnFormClosing
        /// lets Close through. HostEnded runs before signal is disposed, so it closes the approval
        /// dialog and the engine while signaling is still alive.
        /// </summary>
        void Exit()
        {
            exiting = true; poll.Stop(); tray.Visible = false;
            updater?.Dispose(); workspace?.Dispose(); HostEnded(); standby.Dispose(); signal.Dispose();
            handle.Dispose(); motion.Dispose(); Close(); Application.Exit();
        }
        protected override void WndProc(ref Message m)
        {
            // Another instance asks this one to come forward, or an upgrade asks it to quit.
            if (m.Msg == LiteWindowMessages.RestoreMessage) { RestoreDock(); return; }
            if (m.Msg == LiteWindowMessages.CloseMessage) { Exit(); return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Runs on every poll tick and on registration and connection-state events, always on the
        /// dock's thread.
        /// </summary>
        void UpdateStatus()
        {
            string error = signal.LocalListenerError;
            // Registration can finish before the window handle exists, so the code is read here too.
            code.Text = signal.DeviceCode == null ? "— — —" : FormatCode(signal.DeviceCode);
            // One line holds one message: a listener that cannot bind says so until its retry succeeds.
            status.Text = error ?? (signal.IsConnected ? "آماده برای اتصال" : "در حال اتصال به سرور…");
            // The tray tooltip adds the formatted code once registration has given one.
            tray.Text = LiteInstallation.ProductName + (signal.DeviceCode == null ? "" : " · " + FormatCode(signal.DeviceCode));
        }
        /// <summary>
        /// PasswordPreference.Save signals a rejected PIN with ArgumentException, and that message
        /// is shown as it is. The confirmation is chosen by loading the value back.
        /// </summary>
        void SavePin()
        {
            try
            {
                // An empty field removes the stored PIN.
                PasswordPreference.Save(pinInput.Text.Length == 0 ? null : pinInput.Text); pinInput.Clear();
                Say(PasswordPreference.Load() == null ? "رمز ثابت حذف شد." : "رمز ثابت ذخیره شد.");
            }
            catch (ArgumentException error) { Say(error.Message); }
        }
        void Say(string text) { MessageBox.Show(this, text, LiteInstallation.ProductName); }

        /// <summary>
        /// The text is tried as a device code first and as an IP address second; if neither fits,
        /// nothing is opened. Your own device code is refused. The workspace is created on first
        /// use and again after it has been disposed.
        /// </summary>
        internal void Connect(string text)
        {
            string target; IPAddress address = null;
            if (!LocalEndpoint.TryDeviceCode(text, out target))
            {
                target = null;
                if (!LocalEndpoint.TryParse(text, out address)) { Say("یک کد ۹ رقمی یا نشانی IP معتبر وارد کنید."); return; }
            }
            if (target != null && target == signal.DeviceCode) { Say("این کد متعلق به همین دستگاه است."); return; }
            if (workspace == null || workspace.IsDisposed) workspace = new SessionWorkspace(family, dark);
            // The viewer takes the target PIN typed now, and the box is cleared once the
            // connection has started.
            var viewer = new RemoteViewerForm(target, address, targetPinInput.Text, identity, serverUrl, standby, family, () => dark);
            // This flag makes a session that reports its state many times add its device to the
            // recent list only once.
            bool added = false;
            viewer.SessionStateChanged += () =>
            {
                connectStatus.Text = viewer.StatusText;
                // Each session that opens by code refreshes its device in the recent list once.
                if (viewer.SessionOpen && target != null && !added) { added = true; AddRecent(target); }
            };
            workspace.Add(viewer); viewer.Connect(); targetPinInput.Clear();
        }

        /// <summary>
        /// The button stays disabled until the lookup finishes. The result is handled on the dock's
        /// thread, and a failure shows a message instead of a list.
        /// </summary>
        void ShowNearby()
        {
            nearby.Enabled = false;
            Task.Run(() => signal.GetNearbyDevicesAsync()).ContinueWith(task => UI(() =>
            {
                nearby.Enabled = true;
                if (task.IsFaulted) { Say("اتصال به سرور برقرار نیست؛ دستگاه‌های نزدیک در دسترس نیستند."); return; }
                List<NearbyDevice> devices = task.Result;
                // The body holds one 44-pixel row per device, with room for one row when the list
                // is empty. For three devices it is 70 + 3 × 44 = 202 logical pixels; for none it
                // is 114.
                SessionDialog dialog = Dialog("دستگاه‌های نزدیک", 330, 70 + Math.Max(1, devices.Count) * 44);
                if (devices.Count == 0) dialog.Body.Controls.Add(new ConnectionPasswordHint { Text = "دستگاهی در همین شبکه پیدا نشد.", Font = regular, Bounds = Rect(18, 14, 294, 30) });
                for (int i = 0; i < devices.Count; i++)
                {
                    NearbyDevice device = devices[i];
                    var item = new ConnectionPasswordButton(() => dark, () => scale) { Text = device.Hostname + " · " + Ltr(FormatCode(device.Code)), Font = small, Bounds = Rect(18, 14 + i * 44, 294, 36) };
                    // The dialog closes first, then the device is connected by its code exactly
                    // like typed input.
                    item.Click += (s, e) => { dialog.Close(); Connect(device.Code); };
                    dialog.Body.Controls.Add(item);
                }
                dialog.Show(this);
            }));
        }
        /// <summary>
        /// The dialog is added to dialogs so that ApplyTheme reaches it, and it is removed and
        /// disposed when it closes. The client height adds 43 logical pixels above the requested
        /// body height.
        /// </summary>
        SessionDialog Dialog(string text, int width, int height)
        {
            var dialog = new SessionDialog(text, Icon, family, scale, () => dark) { ClientSize = new Size(P(width), P(height) + P(43)), StartPosition = FormStartPosition.CenterScreen };
            dialogs.Add(dialog); dialog.FormClosed += (s, e) => { dialogs.Remove(dialog); dialog.Dispose(); };
            return dialog;
        }

        /// <summary>
        /// A missing file, unreadable JSON or a null result each yield an empty list.
        /// </summary>
        static List<RecentItem> LoadRecent()
        {
            try { using (FileStream file = File.OpenRead(RecentPath)) return (List<RecentItem>)new DataContractJsonSerializer(typeof(List<RecentItem>)).ReadObject(file) ?? new List<RecentItem>(); }
            catch (Exception) { return new List<RecentItem>(); }
        }
        void SaveRecent()
        {
            Directory.CreateDirectory(DataDirectory);
            // File.Create replaces the whole file with the current list each time.
            using (FileStream file = File.Create(RecentPath)) new DataContractJsonSerializer(typeof(List<RecentItem>)).WriteObject(file, recent);
        }
        /// <summary>
        /// An existing entry with the same code is updated, otherwise a new one is added. The list
        /// is then re-sorted newest first, saved and redrawn, so a device connected again moves to
        /// the top.
        /// </summary>
        internal void AddRecent(string value)
        {
            RecentItem item = recent.FirstOrDefault(r => r.Code == value);
            if (item == null) recent.Add(item = new RecentItem { Code = value });
            item.LastConnected = DateTime.UtcNow;
            recent = recent.OrderByDescending(r => r.LastConnected).ToList(); SaveRecent(); ShowRecent();
        }
        void ShowRecent()
        {
            // Disposing a control removes it from the panel, so the panel is emptied before it is
            // rebuilt.
            foreach (Control old in recentPanel.Controls.Cast<Control>().ToArray()) old.Dispose();
            // This hint takes the muted colour from status. ApplyTheme recolours Labels in this
            // panel later.
            if (recent.Count == 0) recentPanel.Controls.Add(new ConnectionPasswordHint { Text = "هنوز به دستگاهی وصل نشده‌اید.", Font = small, Bounds = new Rectangle(0, 0, P(260), P(24)), ForeColor = status.ForeColor });
            for (int i = 0; i < recent.Count; i++)
            {
                RecentItem item = recent[i];
                // Each row sits 36 pixels below the previous one, with a 34-wide star at x 0 and a
                // 220-wide name at x 40. item is declared inside the loop, so each click handler
                // keeps its own entry.
                var name = new ConnectionPasswordButton(() => dark, () => scale) { Text = Ltr(item.DisplayName), Font = small, Bounds = new Rectangle(P(40), i * P(36), P(220), P(32)) };
                var star = new ConnectionPasswordButton(() => dark, () => scale) { Text = item.Favorite ? "★" : "☆", Font = small, Bounds = new Rectangle(0, i * P(36), P(34), P(32)) };
                name.Click += (s, e) => Connect(item.Code); star.Click += (s, e) => ToggleFavorite(item);
                recentPanel.Controls.Add(name); recentPanel.Controls.Add(star);
            }
        }
        /// <summary>
        /// Removing a favourite also drops its custom name. Adding one asks for a name, prefilled
        /// with the stored name or the formatted code, and nothing is saved if the prompt is not
        /// confirmed.
        /// </summary>
        void ToggleFavorite(RecentItem item)
        {
            if (item.Favorite) { item.Favorite = false; item.Name = null; }
            else
            {
                using (SessionDialog prompt = FavoriteNamePrompt.Create(Icon, family, scale, () => dark, item.Name ?? FormatCode(item.Code)))
                {
                    // The prompt is registered in dialogs while it is open, so a theme change made
                    // during the modal prompt repaints it too.
                    dialogs.Add(prompt);
                    try { if (prompt.ShowDialog(this) != DialogResult.OK) return; }
                    finally { dialogs.Remove(prompt); }
                    item.Favorite = true; item.Name = RecentItem.CleanName(FavoriteNamePrompt.Input(prompt).Text);
                }
            }
            SaveRecent(); ShowRecent();
        }

        /// <summary>
        /// Pushes the current theme to the dock, its fields, the workspace and every viewer, the
        /// host companion and all open dialogs.
        /// </summary>
        void ApplyTheme()
        {
            BackColor = ConnectionControlShape.Panel(dark); theme.Text = dark ? "☀" : "☾";
            Color text = dark ? Color.FromArgb(231, 239, 248) : Color.FromArgb(30, 41, 59), muted = dark ? Color.FromArgb(148, 168, 191) : Color.FromArgb(97, 117, 138);
            foreach (Label label in new[] { title, code, hostStatus }) label.ForeColor = text;
            foreach (Label label in new[] { codeCaption, status, pinCaption, connectCaption, connectStatus, recentCaption }) label.ForeColor = muted;
            targetInput.BackColor = dark ? Color.FromArgb(13, 24, 41) : Color.FromArgb(244, 248, 252); targetInput.ForeColor = text;
            recentPanel.BackColor = hostPanel.BackColor = BackColor;
            // In this panel only the empty-list hint is a Label; the row buttons theme themselves
            // through their closures.
            foreach (Control hint in recentPanel.Controls) if (hint is Label) hint.ForeColor = muted;
            pinField.ApplyTheme(); targetPinField.ApplyTheme();
            workspace?.ApplyTheme(dark);
            if (workspace != null) foreach (RemoteViewerForm viewer in workspace.Viewers) viewer.ApplyTheme(dark);
            hostCompanion?.ApplyTheme();
            foreach (SessionDialog dialog in dialogs.ToArray()) { dialog.ApplyTheme(); dialog.Invalidate(true); }
            Invalidate(true);
        }

        /// <summary>
        /// A password attempt is challenged only while a PIN is saved; otherwise the host is asked
        /// as for any request.
        /// </summary>
        void Incoming(IncomingRequest request)
        {
            // hostPeer is set before the branch, so the password path and the approval path both
            // name the requester. Answer, HostPreferences and the companion reuse it.
            hostPeer = (string.IsNullOrEmpty(request.RequesterName) ? "دستگاه" : request.RequesterName) + " · " + Ltr(FormatCode(request.RequesterCode));
            // With a saved PIN, the server challenges the requester. The typed password comes back
            // later through OnPasswordAttempt into PasswordAttempt, and no dialog is shown.
            if (request.PasswordAttempt && PasswordPreference.Load() != null)
            {
                signal.BeginPasswordChallengeAsync(request).ContinueWith(task => { if (task.IsFaulted) LiteInstallation.Log("Password challenge failed: " + task.Exception.GetBaseException().Message); });
                return;
            }
            // approval is remembered so that HostEnded can close a dialog that is still pending.
            SessionDialog dialog = approval = Dialog("درخواست اتصال", 340, 170);
            dialog.Body.Controls.Add(new ConnectionPasswordHint { Text = hostPeer, Font = regular, Bounds = Rect(18, 12, 304, 28) });
            dialog.Body.Controls.Add(new ConnectionPasswordHint { Text = "می‌خواهد صفحهٔ این دستگاه را ببیند و کنترل کند.", Font = small, Bounds = Rect(18, 44, 304, 24) });
            var accept = new ConnectionPasswordButton(() => dark, () => scale) { Text = "پذیرش", Font = regular, Bounds = Rect(174, 100, 148, 38) };
            var deny = new ConnectionPasswordButton(() => dark, () => scale) { Text = "رد", Font = regular, Bounds = Rect(18, 100, 148, 38) };
            dialog.Body.Controls.AddRange(new Control[] { accept, deny });
            // FormClosed also fires after Accept or Deny. This flag stops that close from sending
            // a second, refusing answer.
            bool answered = false;
            accept.Click += (s, e) => { answered = true; dialog.Close(); Answer(request, true, "approved"); };
            deny.Click += (s, e) => { answered = true; dialog.Close(); Answer(request, false, "denied"); };
            // Closing the dialog, or the request running out, refuses it.
            dialog.FormClosed += (s, e) => { if (approval == dialog) approval = null; if (!answered) Answer(request, false, "denied"); };
            var expiry = new Timer { Interval = 1000 };
            // Checks once a second. A default ExpiresAt means no expiry. The timer disposes itself
            // once the dialog is gone, whether it expired or was closed in some other way.
            expiry.Tick += (s, e) => { if (dialog.IsDisposed || (request.ExpiresAt != default(DateTimeOffset) && request.ExpiresAt <= DateTimeOffset.UtcNow)) { expiry.Dispose(); if (!dialog.IsDisposed) dialog.Close(); } };
            expiry.Start(); dialog.Show(); dialog.Activate();
        }
        /// <summary>
        /// The supplied password is normalised before it is compared with the saved PIN. With no
        /// saved PIN, every attempt is refused as a wrong password.
        /// </summary>
        void PasswordAttempt(IncomingRequest request, string password)
        {
            string saved = PasswordPreference.Load();
            bool match = saved != null && PasswordPreference.Normalize(password) == saved;
            LiteInstallation.Log("Password attempt from " + request.RequesterCode + ": " + (match ? "accepted" : "refused"));
            Answer(request, match, match ? "approved" : "wrong-password");
        }
        async void Answer(IncomingRequest request, bool approved, string message)
        {
            // The answer leaves the microphone out unless the virtual cable is there, and the companion that keeps this
            // current is made only after the answer: the inventory that every start begins tells it first.
            await RenviRel.Audio.WindowsMicrophoneDevices.Start(); signal.MicrophoneSinkAvailable = RenviRel.Audio.WindowsMicrophoneDevices.VirtualError == null;
            // The result is true only when the answer opened a session; a refusal or a failed
            // answer stops here.
            bool active = await signal.AnswerRequestAsync(request, approved, message);
            if (!active) return;
            // hostRoute is reset so that the first hello of this session hosts again rather than
            // reusing an earlier route.
            hostSession = request.SessionId; hostRoute = null;
            SetHostStatus("در حال آماده‌سازی جلسه برای " + hostPeer);
            // The engine is named by the session id in its 32-hex-digit form.
            hostEngine = new NativeEngineClient(request.SessionId.ToString("N"));
            hostCompanion = new SessionCompanion(this, signal, hostEngine, family, () => dark) { PeerLabel = hostPeer };
            try
            {
                await hostEngine.StartAsync();
                // Waits up to 35 seconds for the engine to report its identity. Null means it did
                // not start or did not become ready in time, which ends the session through the
                // catch.
                if (await hostEngine.EnsureReadyAsync(35000, default(System.Threading.CancellationToken)) == null) throw new IOException("موتور نمایش آماده نشد.");
                // The viewer's deferred hello is released only now that the engine can host.
                if (hostSession == request.SessionId) signal.NotifyHostReady(request.SessionId);
            }
            catch (Exception error) { LiteInstallation.Log("Host engine failed: " + error.Message); await signal.EndCurrentSessionAsync(); }
        }
        /// <summary>
        /// The viewer repeats its hello until peerinfo arrives, so a repeat gets the same route and
        /// password again instead of a second hosting.
        /// </summary>
        async void HostPreferences(byte[] data)
        {
            // Hellos are ignored unless this device hosts the session that is current now and an
            // engine exists for it.
            if (!signal.IsHost || hostEngine == null || hostSession != signal.CurrentSessionId) return;
            // The session is captured here so that a session that ends or changes during the
            // awaits below is noticed, and its result dropped.
            Guid session = hostSession;
            try
            {
                if (hostRoute == null)
                {
                    var hello = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(data));
                    object viewerIdentity; if (!hello.TryGetValue("identity", out viewerIdentity) || viewerIdentity == null) return;
                    // A fresh 64-hex-digit password made of two GUIDs, used only for this hosting.
                    string password = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                    // Only the low three bits of the granted rights are passed on, so access
                    // ranges from 0 to 7.
                    string route = await hostEngine.HostAsync(viewerIdentity.ToString(), password, signal.Granted & 7, signal.IsLocal);
                    if (route == null || session != hostSession) return;
                    if (signal.IsLocal) signal.BindLocalNative(hostEngine.LocalHostPort);
                    hostRoute = route; hostPassword = password;
                }
                // peerinfo goes out for every hello, first or repeated, always with the stored
                // route and password.
                await signal.SendForSessionAsync(session, "peerinfo", System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { route = hostRoute, password = hostPassword })));
                SetHostStatus("در حال ارائهٔ صفحه به " + hostPeer);
            }
            catch (Exception error) { LiteInstallation.Log("Host hello failed: " + error.Message); }
        }
        /// <summary>
        /// Null text hides the whole host panel, and any other text shows it.
        /// </summary>
        void SetHostStatus(string text) { hostStatus.Text = text; hostPanel.Visible = text != null; }
        /// <summary>
        /// Runs when signaling reports the end and during Exit. hostEngine is cleared before
        /// closing, so HostPreferences stops at once. The engine is closed on a pool thread with
        /// errors ignored, then disposed.
        /// </summary>
        void HostEnded()
        {
            approval?.Close();
            hostSession = Guid.Empty; hostRoute = hostPassword = null;
            hostCompanion?.Dispose(); hostCompanion = null;
            NativeEngineClient engine = hostEngine; hostEngine = null;
            if (engine != null) Task.Run(async () => { try { await engine.CloseSessionAsync(); } catch (Exception) { } engine.Dispose(); });
            SetHostStatus(null);
        }
        protected override void Dispose(bool disposing)
        {
            // The fonts, the tray icon, the poll timer and the identity are owned by the form and
            // released here.
            if (disposing) { poll.Dispose(); tray.Dispose(); small.Dispose(); regular.Dispose(); large.Dispose(); identity.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
