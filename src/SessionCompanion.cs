/*
 * Runs the per-session extras beside a remote session: text chat, one-file-at-a-time transfer in
 * either direction, a microphone relay and a once-a-second bandwidth meter. Session packets arrive
 * through Packet and are routed by their kind string, and most kinds first pass a permission bit
 * check in Allowed. Sending is a handshake: a file-request, a matching file-decision, then 64 KB
 * chunks that each wait for an ack. Pending waits live in TaskCompletionSources guarded by
 * pendingGate, and the sending and offering flags plus inbox.Busy keep a second transfer from
 * starting. Every window comes from Window and is tracked for re-theming and disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RenviRel.Lite
{
    /// <summary>
    /// Owns the meter timer, the file inbox and every window it opens, and detaches from the signal
    /// and engine events in Dispose.
    /// </summary>
    sealed class SessionCompanion : IDisposable
    {
        internal RenviRel.Audio.SessionMicrophone Microphone { get; }
        /// <summary>
        /// The inbox writes approved incoming chunks to disk, and Busy reports whether an incoming
        /// transfer is under way.
        /// </summary>
        internal event Action RatesChanged; readonly Form owner; readonly SignalRClient signal; readonly NativeEngineClient engine; readonly FontFamily family; readonly Func<bool> dark; readonly SessionFileInbox inbox = new SessionFileInbox();
        /// <summary>
        /// decision and ack are the outstanding waits of the running send; decisionId ties a
        /// file-decision reply to its request, and session is the id the byte counters belong to.
        /// </summary>
        TaskCompletionSource<Dictionary<string, object>> decision; TaskCompletionSource<string> ack; Guid decisionId, session;
        /// <summary>
        /// pendingGate covers every read or write of decision, ack and decisionId across the UI and
        /// packet threads; receiveGate lets only one incoming chunk be handled at a time.
        /// </summary>
        readonly object pendingGate = new object(); readonly SemaphoreSlim receiveGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Dialogs are parented to the top-level form even when owner is a control hosted inside
        /// another form.
        /// </summary>
        bool sending, offering, disposed; Form WindowOwner { get { return owner.TopLevel ? owner : owner.TopLevelControl as Form; } }  Form chat, transfer, incomingDialog, details; readonly List<Form> windows = new List<Form>();
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShellFileInfo info, uint size, uint flags);
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
        /// <summary>
        /// Sequential Unicode layout with fixed 260- and 80-character strings so SHGetFileInfo can
        /// fill the struct in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct ShellFileInfo { internal IntPtr Icon; internal int Index; internal uint Attributes; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] internal string Type; }
        /// <summary>
        /// Scale is clamped to 1–2, so P(18) runs from 18 to 36 (27 at 1.5).
        /// </summary>
        float Scale { get { return Math.Max(1f, Math.Min(2f, DockScaling.ForScreen(Screen.FromControl(owner)))); } }
        int P(float n) { return (int)Math.Round(n * Scale); }
        Color Background { get { return dark() ? Color.FromArgb(20, 31, 50) : Color.White; } } Color Foreground { get { return dark() ? Color.FromArgb(231, 239, 248) : Color.FromArgb(30, 41, 59); } }
        FlowLayoutPanel messages; Label transferStatus, transferDetails, transferEta; ProgressBar transferProgress; readonly Stopwatch transferClock = new Stopwatch();
        internal string Upload { get; private set; } = "0 KB/s"; internal string Download { get; private set; } = "0 KB/s";
        /// <summary>
        /// sent and received build up between ticks through Interlocked, because traffic callbacks
        /// can come from other threads while the timer runs on the UI thread.
        /// </summary>
        long sent, received, lastSample; readonly System.Windows.Forms.Timer meter = new System.Windows.Forms.Timer { Interval = 1000 }; readonly Stopwatch bandwidthClock = Stopwatch.StartNew();
        internal SessionCompanion(Form owner, SignalRClient signal, NativeEngineClient engine, FontFamily family, Func<bool> dark)
        {
            this.owner = owner; this.signal = signal; this.engine = engine; this.family = family; this.dark = dark;
            // Both microphone predicates require permission bit 16 and that the given id is still
            // the current session; the first holds only on the non-host side and the second only
            // on the host side.
            Microphone = new RenviRel.Audio.SessionMicrophone(c => Allowed(16) && !signal.IsHost && signal.CurrentSessionId == c, c => Allowed(16) && signal.IsHost && signal.CurrentSessionId == c, signal.SendForSessionAsync, null);
            Microphone.Changed += () => UI(() => RatesChanged?.Invoke());
            signal.MicrophoneSinkAvailable = Microphone.HasVirtualSink;
            signal.OnSessionPacket += Packet; signal.OnSessionEnded += Ended; signal.OnTraffic += Traffic;
            if (engine != null) engine.OnTraffic += Traffic;
            // When the session id has changed since the last tick, counters are reset and this
            // tick publishes no rate, so bytes from the old session never show up in the new one.
            meter.Tick += (s, e) => { Microphone.Refresh(); signal.MicrophoneSinkAvailable = Microphone.HasVirtualSink; var current = signal.CurrentSessionId; if (current != session) { Reset(current); return; }
                // Elapsed time is clamped to at least 1 ms to avoid dividing by zero; 1,048,576
                // bytes over 2000 ms gives 524,288 B/s.
                long now = bandwidthClock.ElapsedMilliseconds; double sec = Math.Max(.001, (now - lastSample) / 1000.0); lastSample = now;
                Upload = Rate(Interlocked.Exchange(ref sent, 0) / sec); Download = Rate(Interlocked.Exchange(ref received, 0) / sec); RatesChanged?.Invoke(); };
            lastSample = bandwidthClock.ElapsedMilliseconds;
            meter.Start();
        }
        /// <summary>
        /// Binary units with one invariant-culture decimal: 524,288 gives "512.0 KB/s" and
        /// 1,572,864 gives "1.5 MB/s".
        /// </summary>
        internal static string Rate(double bytesPerSecond) { return bytesPerSecond >= 1048576 ? (bytesPerSecond / 1048576).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s" : (bytesPerSecond / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " KB/s"; }
        /// <summary>
        /// Bytes are counted only while a session is active, and a negative report adds nothing.
        /// </summary>
        void Traffic(long up, long down) { if (signal.SessionActive) { Interlocked.Add(ref sent, Math.Max(0, up)); Interlocked.Add(ref received, Math.Max(0, down)); } }
        /// <summary>
        /// Off the UI thread the action is posted with BeginInvoke and runs later; an
        /// InvalidOperationException, which is raised when the form's handle is gone, is swallowed.
        /// </summary>
        void UI(Action action) { if (disposed || owner.IsDisposed) return; try { if (owner.InvokeRequired) owner.BeginInvoke(action); else action(); } catch (InvalidOperationException) { } }
        /// <summary>
        /// The microphone is reset only when the id really changes; the byte counters and rate
        /// strings are always zeroed.
        /// </summary>
        void Reset(Guid current) { if (session != current) Microphone.Reset(); session = current; Interlocked.Exchange(ref sent, 0); Interlocked.Exchange(ref received, 0); Upload = Download = "0 KB/s"; lastSample = bandwidthClock.ElapsedMilliseconds; }
        /// <summary>
        /// Faulting the pending waits makes an in-progress send stop at once instead of running out
        /// its 120 s or 30 s deadline.
        /// </summary>
        void Ended() { lock (pendingGate) { decision?.TrySetException(new IOException("جلسه پایان یافت.")); ack?.TrySetException(new IOException("جلسه پایان یافت.")); } inbox.Dispose(); UI(() => { Reset(Guid.Empty); chat?.Close(); transfer?.Close(); incomingDialog?.Close(); details?.Close(); }); }
        bool Allowed(int permission) { return signal.SessionActive && (signal.Granted & permission) != 0; }
        /// <summary>
        /// Payloads go out as UTF-8 JSON; the 131072-character limit matches Parse on the receiving
        /// side.
        /// </summary>
        Task Send(Guid id, string kind, object value) { return signal.SendForSessionAsync(id, kind, System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 131072 }.Serialize(value))); }
        /// <summary>
        /// Routes one session packet by kind; the microphone kinds and filecancel skip the
        /// permission check, and every other kind is dropped without its bit.
        /// </summary>
        void Packet(Guid id, string kind, byte[] bytes)
        {
            // Packets for any session other than the current one are ignored.
            if (disposed || signal.CurrentSessionId != id) return;
            if (session != id) Reset(id);
            if (kind == "microphone-input" || kind == "microphone-state") { Microphone.Receive(id, kind, bytes); return; }
            // A body starting with {"v":2 is read as JSON and its text field used; if that parse
            // fails the raw string is kept. Empty text and text over 2000 characters are dropped.
            if (kind == "chat" && Allowed(256)) { string text = System.Text.Encoding.UTF8.GetString(bytes); if (text.StartsWith("{\"v\":2", StringComparison.Ordinal)) try { text = Parse(bytes)["text"].ToString(); } catch { } if (text.Length == 0 || text.Length > 2000) return; UI(() => { if (signal.CurrentSessionId != id) return; ShowChat(); AddMessage(text, false); }); return; }
            // A decision completes the wait only when its Id equals the request just sent, so a
            // late reply to an earlier request is ignored.
            if (kind == "file-decision" && Allowed(64)) try { var data = Parse(bytes); lock (pendingGate) { Guid replyId; if (Guid.TryParse(Value(data, "Id"), out replyId) && replyId == decisionId) decision?.TrySetResult(data); } } catch { }
            else if (kind == "fileerror" && Allowed(64)) lock (pendingGate) ack?.TrySetException(new IOException(Encoding.UTF8.GetString(bytes)));
            else if (kind == "filesack" && Allowed(64)) lock (pendingGate) ack?.TrySetResult(Encoding.UTF8.GetString(bytes));
            else if (kind == "filecancel") { inbox.Dispose(); UI(() => SetTransfer("انتقال لغو شد.")); }
            else if (kind == "file-request" && Allowed(64)) UI(() => Offer(id, bytes));
            else if (kind == "files" && Allowed(64)) Receive(id, bytes);
        }
        /// <summary>
        /// One 64 KB chunk is 87,384 base64 characters, which fits under the 131072-character limit
        /// together with its other fields.
        /// </summary>
        static Dictionary<string, object> Parse(byte[] bytes) { return new JavaScriptSerializer { MaxJsonLength = 131072 }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)); }
        /// <summary>
        /// A missing key and a null value both give an empty string.
        /// </summary>
        static string Value(Dictionary<string, object> data, string key) { object value; return data.TryGetValue(key, out value) ? value?.ToString() ?? "" : ""; }
        Form CreateFileOffer(string name, long size) {
            Form d=Window("دریافت فایل",340,255);
            var icon=new PictureBox{Location=new Point(P(288),P(21)),Size=new Size(P(34),P(34)),SizeMode=PictureBoxSizeMode.Zoom};
            using(var fileIcon=FileIcon(name)) if(fileIcon!=null) icon.Image=fileIcon.ToBitmap();
            Body(d).Controls.Add(icon); Label(d,"مایل به دریافت این فایل هستید؟",18,56,258,30); var nameLabel=Label(d,name,18,97,304,47); nameLabel.AutoEllipsis=true; nameLabel.RightToLeft=RightToLeft.No; Label(d,SizeLabel(size)+"  ·  "+(Path.GetExtension(name).Length==0?"فایل":Path.GetExtension(name)),18,148,304,25).RightToLeft=RightToLeft.No;
            return d;
        }
        /// <summary>
        /// Shows the incoming-offer dialog and replies with a file-decision; any exception before
        /// or after the dialog becomes a refusal carrying its message.
        /// </summary>
        async void Offer(Guid id, byte[] bytes)
        {
            // ownsOffer makes the finally block clear the flags only when this call set them, so a
            // refused second offer leaves the first offer running.
            Guid fileKey = Guid.Empty; bool ownsOffer = false;
            try
            {
                var data = Parse(bytes); fileKey = Guid.Parse(Value(data, "Id")); var name = Path.GetFileName(Value(data, "Name")); var size = Convert.ToInt64(data["Size"]);
                // Path.GetFileName drops any folders from the sender's name; a busy state, a
                // negative size or an empty name refuses the offer.
                if (offering || sending || inbox.Busy || size < 0 || name.Length == 0) throw new IOException("انتقال دیگری در حال اجرا است یا نام فایل معتبر نیست.");
                offering = true; ownsOffer = true;
                using (var d=CreateFileOffer(name,size))
                {
                incomingDialog=d; bool approved=false;
                var yes=Button(d,"تأیید و انتخاب مسیر",126,195,190); var no=Button(d,"رد",18,195,96);
                no.Click += (s, e) => d.Close();
                d.AcceptButton=yes;
                yes.Click += async (s, e) =>
                {
                    yes.Enabled=false;
                    try {
                        using (var save = new SaveFileDialog { Title = "محل ذخیره فایل دریافتی", FileName = name, Filter = "همه فایل‌ها (*.*)|*.*", AddExtension = false, OverwritePrompt = true, CheckPathExists = true })
                        {
                            if (save.ShowDialog(d) != DialogResult.OK) return;
                            // The session may have ended while the save dialog was open.
                            if (signal.CurrentSessionId != id) throw new IOException("جلسه پایان یافت.");
                            var destination = Value(data, "Destination"); if (destination.Length == 0) destination = name;
                            // Once approved, this dialog doubles as the transfer window, which
                            // Receive closes after the last chunk, and that closing ends
                            // ShowDialog.
                            inbox.Approve(destination, size, save.FileName, Value(data, "Sha256")); approved = true; transfer = d;
                            d.ClientSize = new Size(P(340), P(320));
                            yes.Visible = false; no.Text = "لغو انتقال"; no.Left = P(226); no.Top = P(227);
                            transferStatus = Label(d, "در انتظار دریافت…", 18, 173, 304, 20); SetupProgress(d, 201);
                            await Send(id, "file-decision", new { Id = fileKey, Approved = true, Message = "", Destination = destination });
                        }
                    } catch (Exception error) {
                        // Failure after approval discards the inbox state and closes the dialog,
                        // so ShowDialog returns with approved false and a refusal is sent.
                        inbox.Dispose(); approved = false;
                        if (!d.IsDisposed) { MessageBox.Show(d, error.Message, "دریافت فایل"); d.Close(); }
                    } finally { if (!yes.IsDisposed) yes.Enabled = true; }
                };
                // Closing an approved dialog mid-transfer tells the sender to cancel.
                d.FormClosing += (s, e) => { if (approved && inbox.Busy) { inbox.Dispose(); CancelRemote(id); } };
                // Any close without approval, including the Reject button, becomes an exception
                // that the outer catch turns into a refusal.
                d.ShowDialog(WindowOwner); if (!approved) throw new IOException("گیرنده درخواست را نپذیرفت.");
                }
            }
            catch (Exception ex) { if (fileKey != Guid.Empty) try { await Send(id, "file-decision", new { Id = fileKey, Approved = false, Message = ex.Message }); } catch { } }
            finally { if (ownsOffer) { offering = false; incomingDialog = null; } }
        }
        async Task CancelRemote(Guid id) { try { await signal.SendForSessionAsync(id, "filecancel", new byte[0]); } catch { } }
        /// <summary>
        /// Writes one incoming chunk through the inbox and answers with a filesack: "ok" on
        /// success, the error message otherwise.
        /// </summary>
        async Task Receive(Guid id, byte[] bytes)
        {
            // Chunks are handled one at a time in arrival order, so the inbox never sees two
            // writes at once.
            await receiveGate.WaitAsync();
            try
            {
                byte[] data;
                if (signal.CurrentSessionId != id) return;
                // Data may arrive as a base64 string or as a JSON array of numbers; both become
                // the same byte array.
                var value = Parse(bytes); var base64 = value["Data"] as string; if (base64 != null) data = Convert.FromBase64String(base64); else { var array = (object[])value["Data"]; data = Array.ConvertAll(array, Convert.ToByte); }
                var offset = Convert.ToInt64(value["Offset"]); var total = Convert.ToInt64(value["Total"]); var last = Convert.ToBoolean(value["Last"]);
                // The ack is sent only after the inbox accepted the chunk, which is what paces the
                // sender.
                var finished = inbox.Accept(Value(value, "Name"), offset, total, data, last); await signal.SendForSessionAsync(id, "filesack", Encoding.UTF8.GetBytes("ok"));
                // Progress uses the end of this chunk: offset 131,072 plus 65,536 bytes reports
                // 196,608 of the total.
                UI(() => { if (signal.CurrentSessionId != id) return; UpdateProgress(offset + data.Length, total); if (finished) { transfer?.Close(); transfer = null; } });
            }
            catch (Exception error) { inbox.Dispose(); try { await signal.SendForSessionAsync(id, "filesack", Encoding.UTF8.GetBytes(error.Message)); } catch { } UI(() => SetTransfer("دریافت انجام نشد: " + error.Message)); }
            finally { receiveGate.Release(); }
        }
        internal async void ChooseFile(Form from)
        {
            // Only the file permission check shows a message; a busy state returns without a word.
            if (!Allowed(64)) { MessageBox.Show(from, "مجوز انتقال فایل برای این جلسه فعال نیست.", "ویسپا دسک"); return; }
            if (sending || offering || inbox.Busy) return;
            using (var pick = new OpenFileDialog { Title = "انتخاب فایل برای ارسال", Filter = "همه فایل‌ها (*.*)|*.*", CheckFileExists = true, Multiselect = false }) if (pick.ShowDialog(from) == DialogResult.OK) await SendFile(pick.FileName);
        }
        /// <summary>
        /// Sends one file: hash, request, wait for the decision, then chunks that each wait for an
        /// ack.
        /// </summary>
        internal async Task SendFile(string path)
        {
            // The session id is captured once, so any change of session during the loop ends the
            // send.
            if (sending||!Allowed(64)) return; sending=true; var id=signal.CurrentSessionId;
            try
            {
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
                {
                    string name=Path.GetFileName(path); long total=input.Length; ShowTransfer("آماده‌سازی: "+name);
                    // The hash runs off the UI thread and reads the whole stream, which is why the
                    // position is put back to zero next.
                    string checksum=await Task.Run(()=>{using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","");});
                    input.Position=0; var pending=new TaskCompletionSource<Dictionary<string,object>>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The new id and wait are set together under the lock so a decision packet
                    // never sees one without the other.
                    lock(pendingGate){decisionId=Guid.NewGuid(); decision=pending;}
                    await Send(id,"file-request",new {Id=decisionId,Name=name,Size=total,Destination=name,AskSaveAs=true,Sha256=checksum});
                    SetTransfer("در انتظار تأیید گیرنده: "+name);
                    // The receiver has two minutes to decide; a refusal's message becomes the
                    // error text.
                    var response=await Deadline(pending.Task,120000); if(!Convert.ToBoolean(response["Approved"])) throw new IOException(Value(response,"Message"));
                    // An approval with no destination is refused here.
                    var destination=Value(response,"Destination"); if(destination.Length==0) throw new IOException("برای انتخاب مسیر و تأیید دریافت، نسخهٔ میزبان را به‌روز کنید.");
                    byte[] buffer=new byte[65536]; long offset=0;
                    do
                    {
                        // Each chunk re-checks the session before reading the next 64 KB.
                        if(signal.CurrentSessionId!=id) throw new IOException("جلسه پایان یافت."); var read=await input.ReadAsync(buffer,0,buffer.Length);
                        // A read of zero before total bytes were sent means the file got shorter
                        // after it was measured.
                        if(read==0&&offset<total)throw new IOException("فایل مبدأ ناقص شد.");
                        var chunk=new byte[read]; Buffer.BlockCopy(buffer,0,chunk,0,read);
                        // The ack wait is installed before the chunk goes out, so a fast reply
                        // cannot arrive with nothing waiting for it.
                        var pendingAck=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously); lock(pendingGate) ack=pendingAck;
                        // A 150,000-byte file goes as 65,536, 65,536 and 18,928 bytes, with Last
                        // true only on the third; an empty file sends one empty chunk marked Last.
                        await Send(id,"files",new {Name=destination,Offset=offset,Total=total,Data=Convert.ToBase64String(chunk),Last=offset+read==total});
                        // Each chunk must be acked with exactly "ok" within 30 s; any other text
                        // is the receiver's error.
                        var reply=await Deadline(pendingAck.Task,30000); if(reply!="ok")throw new IOException(reply); offset+=read; UpdateProgress(offset,total);
                    } while(offset<total);
                    transfer?.Close(); transfer=null;
                }
            }
            catch(Exception error){SetTransfer("ارسال انجام نشد: "+error.Message);try{await signal.SendForSessionAsync(id,"filecancel",new byte[0]);}catch{}}
            finally{sending=false;lock(pendingGate){decision=null;ack=null;decisionId=Guid.Empty;}}
        }
        /// <summary>
        /// On timeout the awaited task keeps running and is not cancelled; only the wait ends.
        /// </summary>
        static async Task<T> Deadline<T>(Task<T> task,int ms){if(await Task.WhenAny(task,Task.Delay(ms))!=task)throw new IOException("زمان انتظار طرف مقابل تمام شد.");return await task;}
        /// <summary>
        /// Binary units with up to two decimals: 1023 gives "1023 B", 1536 gives "1.5 KB",
        /// 5,368,709,120 gives "5 GB".
        /// </summary>
        internal static string SizeLabel(long size) { return size >= 1024L * 1024 * 1024 ? (size / (1024d * 1024 * 1024)).ToString("0.##", CultureInfo.InvariantCulture) + " GB" : size >= 1048576 ? (size / 1048576d).ToString("0.##", CultureInfo.InvariantCulture) + " MB" : size >= 1024 ? (size / 1024d).ToString("0.##", CultureInfo.InvariantCulture) + " KB" : size + " B"; }
        /// <summary>
        /// Returns the shell icon for the name's extension, or a copy of the generic application
        /// icon when the shell gives none.
        /// </summary>
        static Icon FileIcon(string name)
        {
            var info = new ShellFileInfo(); const uint normal = 0x80, icon = 0x100, useFileAttributes = 0x10;
            // With SHGFI_USEFILEATTRIBUTES the shell looks only at the name and the given
            // attributes, so the file need not exist.
            SHGetFileInfo(name, normal, ref info, (uint)Marshal.SizeOf(info), icon | useFileAttributes);
            if (info.Icon == IntPtr.Zero) return (Icon)SystemIcons.Application.Clone();
            // Icon.FromHandle does not own the handle, so the icon is cloned before the native
            // handle is destroyed.
            try { return (Icon)Icon.FromHandle(info.Icon).Clone(); } finally { DestroyIcon(info.Icon); }
        }
        /// <summary>
        /// Every window built by Window carries its content panel in Tag, which all the layout
        /// helpers add controls to.
        /// </summary>
        Panel Body(Form form) { return (Panel)form.Tag; }
        /// <summary>
        /// Windows are tracked from creation until FormClosed so ApplyTheme and Dispose can reach
        /// them.
        /// </summary>
        Form Window(string title,int width,int height){var form=new SessionDialog(string.IsNullOrEmpty(PeerLabel)?title:title+" · "+PeerLabel,owner.Icon,family,Scale,dark){ClientSize=new Size(P(width),P(height)),StartPosition=FormStartPosition.CenterScreen};windows.Add(form);form.FormClosed+=(s,e)=>windows.Remove(form);return form;}
        internal string PeerLabel { get; set; }
        /// <summary>
        /// Copies the list first because re-theming may close or add windows while it runs.
        /// </summary>
        internal void ApplyTheme() { foreach (Form form in windows.ToArray()) if (form!=null&&!form.IsDisposed) { var dialog=form as SessionDialog; if(dialog!=null)dialog.ApplyTheme(); Recolor(Body(form)); form.Invalidate(true); } }
        /// <summary>
        /// A bool Tag marks a chat bubble, and true picks the same own-message colours that
        /// AddMessage uses.
        /// </summary>
        void Recolor(Control parent) { foreach (Control child in parent.Controls) { var label=child as Label; if(label!=null) { label.ForeColor=Foreground; if(label.Tag is bool){bool mine=(bool)label.Tag;label.BackColor=mine?(dark()?Color.FromArgb(18,68,73):Color.FromArgb(230,248,243)):(dark()?Color.FromArgb(28,41,62):Color.FromArgb(241,245,249));} } else { var box=child as TextBox; if(box!=null){box.BackColor=dark()?Color.FromArgb(28,41,62):Color.FromArgb(241,245,249);box.ForeColor=Foreground;} else if(child is Panel) child.BackColor=Background;} Recolor(child);} }
        /// <summary>
        /// A second call brings the open window forward. The rates line listens to RatesChanged
        /// until the window closes, and the rates are wrapped in left-to-right embedding marks so
        /// they read correctly in right-to-left text.
        /// </summary>
        internal void ShowDetails(string peer, string status){if(details!=null&&!details.IsDisposed){details.Show(WindowOwner);details.BringToFront();details.Activate();return;}Form d=details=Window("ابزارهای جلسه",340,190);var info=Label(d,peer+Environment.NewLine+status,18,55,304,68);Action rates=()=>info.Text=peer+Environment.NewLine+status+Environment.NewLine+"ارسال \u202A"+Upload+"\u202C  ·  دریافت \u202A"+Download+"\u202C";rates();RatesChanged+=rates;d.FormClosed+=(s,e)=>RatesChanged-=rates;Button(d,"گفت‌وگو",178,138,144).Click+=(s,e)=>ShowChat();Button(d,"انتقال فایل",18,138,144).Click+=(s,e)=>ChooseFile(d);d.Show(WindowOwner);d.BringToFront();d.Activate();}
        sealed class AlignedLabel : Label
        {
            internal float RenderScale = 1;
            protected override void OnPaint(PaintEventArgs e)
            {
                TextFormatFlags flags = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
                if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
                // Text is laid out in unscaled units inside a rectangle divided by RenderScale,
                // then scaled back up to fill the label.
                e.Graphics.ScaleTransform(RenderScale, RenderScale);
                DockText.Draw(e.Graphics, Text, Font, new Rectangle(0, 0, (int)(Width / RenderScale), (int)(Height / RenderScale)), ForeColor, flags);
            }
        }
        /// <summary>
        /// Design units are scaled by P after subtracting 43 from y, so y=55 places the label at
        /// P(12) inside the body panel.
        /// </summary>
        Label Label(Form form,string text,int x,int y,int w,int h){var l=new AlignedLabel{RenderScale=Scale,Text=text,Bounds=new Rectangle(P(x),P(y-43),P(w),P(h)),ForeColor=Foreground,TextAlign=ContentAlignment.MiddleRight, RightToLeft=RightToLeft.Yes};Body(form).Controls.Add(l);return l;}
        /// <summary>
        /// Buttons are always 34 units tall and use the same minus-43 y offset as labels.
        /// </summary>
        Button Button(Form form,string text,int x,int y,int w){var b=new Button{Text=text,Bounds=new Rectangle(P(x),P(y-43),P(w),P(34)),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(2,132,199),ForeColor=Color.White,Cursor=DpiCursors.Get(Cursors.Hand,Scale,DockScaling.WindowDpi(form.Handle))};b.FlatAppearance.BorderSize=0;Body(form).Controls.Add(b);return b;}
        /// <summary>
        /// Restarting the clock here makes the time estimate count from when the bar was built.
        /// </summary>
        void SetupProgress(Form form, int top) { transferProgress=new ProgressBar{Minimum=0,Maximum=100,Value=0,Style=ProgressBarStyle.Continuous,Bounds=new Rectangle(P(18),P(top-43),P(304),P(9))};Body(form).Controls.Add(transferProgress);transferDetails=Label(form,"0%",18,top+15,304,20);transferDetails.RightToLeft=RightToLeft.No;transferEta=Label(form,"در حال محاسبهٔ زمان…",18,top+37,304,24);transferClock.Restart(); }
        /// <summary>
        /// The estimate uses average speed since the clock started: 25 MB of 100 MB after 10 s
        /// leaves 30 seconds, and 90 s remaining shows as 2 minutes. A total of zero shows 100%.
        /// </summary>
        void UpdateProgress(long completed,long total) { int percent=total==0?100:(int)Math.Min(100,completed*100.0/total); if(transferProgress!=null&&!transferProgress.IsDisposed)transferProgress.Value=percent; string eta="در حال محاسبهٔ زمان…"; if(completed>=total)eta="تکمیل شد"; else if(completed>0&&transferClock.Elapsed.TotalSeconds>.2)eta="حدود "+((total-completed)/(completed/transferClock.Elapsed.TotalSeconds)>=60?Math.Ceiling((total-completed)/(completed/transferClock.Elapsed.TotalSeconds)/60).ToString()+" دقیقه":Math.Ceiling((total-completed)/(completed/transferClock.Elapsed.TotalSeconds)).ToString()+" ثانیه")+" باقی‌مانده"; if(transferDetails!=null&&!transferDetails.IsDisposed)transferDetails.Text=percent+"%  ·  "+SizeLabel(completed)+" / "+SizeLabel(total); if(transferEta!=null&&!transferEta.IsDisposed)transferEta.Text=eta; }
        /// <summary>
        /// Closing with the button only hides the window, so a later send reuses it.
        /// </summary>
        void ShowTransfer(string text) { if(transfer==null||transfer.IsDisposed) { transfer=Window("انتقال فایل",340,238);transferStatus=Label(transfer,text,18,55,304,42);SetupProgress(transfer,109);var close=Button(transfer,"بستن",222,188,100);close.Click+=(s,e)=>transfer.Hide();transfer.Show(WindowOwner);}
            // A window left from an earlier send starts again from nought and is shown again if hidden.
            else { transferClock.Restart(); transferProgress.Value=0; transferDetails.Text="0%"; transferEta.Text="در حال محاسبهٔ زمان…"; if(!transfer.Visible)transfer.Show(WindowOwner); } SetTransfer(text); }
        void SetTransfer(string text){if(transferStatus!=null&&!transferStatus.IsDisposed)transferStatus.Text=text;}
        internal void ShowChat()
        {
            if (!Allowed(256)) { MessageBox.Show(owner, "مجوز گفت‌وگو برای این جلسه فعال نیست.", "ویسپا دسک"); return; }
            // Restores a minimised chat window before raising it.
            PrepareChat(); if(!chat.Visible) chat.Show(WindowOwner); if(chat.WindowState==FormWindowState.Minimized)chat.WindowState=FormWindowState.Normal; chat.BringToFront();
        }
        void PrepareChat()
        {
            if (chat == null || chat.IsDisposed)
            {
                chat = Window("گفت‌وگوی جلسه", 330, 360);
                messages = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Bounds = new Rectangle(P(12), P(11), P(306), P(240)), BackColor = Background };
                Body(chat).Controls.Add(messages);
                var input = new TextBox { Bounds = new Rectangle(P(12), P(262), P(215), P(38)), Multiline = true, MaxLength = 2000, RightToLeft = RightToLeft.Yes, Font = new Font(family, 9), BackColor = dark() ? Color.FromArgb(28, 41, 62) : Color.FromArgb(241, 245, 249), ForeColor = Foreground, BorderStyle = BorderStyle.FixedSingle };
                Body(chat).Controls.Add(input);
                var send = Button(chat, "ارسال", 237, 305, 80);
                send.Click += async (s, e) =>
                {
                    var text = input.Text.Trim(); if (text.Length == 0 || !send.Enabled) return; send.Enabled = false;
                    try { await signal.SendForSessionAsync(signal.CurrentSessionId, "chat", Encoding.UTF8.GetBytes(text)); AddMessage(text, true); input.Clear(); }
                    catch (Exception error) { MessageBox.Show(chat, error.Message, "گفت‌وگو"); }
                    finally { if (!send.IsDisposed) send.Enabled = true; }
                };
                // Enter sends and Shift+Enter inserts a new line.
                input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; send.PerformClick(); } };
                // The chat window opens 16 units in from the top-right corner of the working area
                // of the owner's screen.
                var area = Screen.FromControl(owner).WorkingArea; chat.StartPosition = FormStartPosition.Manual; chat.Location = new Point(area.Right - chat.Width - P(16), area.Top + P(16));
            }
        }
        void AddMessage(string text, bool mine)
        {
            if (messages == null || messages.IsDisposed) return;
            // Bubbles wrap at 240 units and are at least 80 by 42, headed by the sender and the
            // local time.
            var label = new Label { Tag = mine, Font = chat.Font, Text = (mine ? "شما" : "طرف مقابل") + "  ·  " + DateTime.Now.ToString("HH:mm") + Environment.NewLine + text, AutoSize = true, MaximumSize = new Size(P(240), 0), MinimumSize = new Size(P(80), P(42)), Padding = new Padding(P(10)), Margin = new Padding(P(3), P(4), P(3), P(4)), RightToLeft = RightToLeft.Yes, TextAlign = ContentAlignment.TopRight, BackColor = mine ? (dark() ? Color.FromArgb(18, 68, 73) : Color.FromArgb(230, 248, 243)) : (dark() ? Color.FromArgb(28, 41, 62) : Color.FromArgb(241, 245, 249)), ForeColor = Foreground };
            var row = new Panel { Width = P(280), RightToLeft = RightToLeft.No, Margin = new Padding(0), BackColor = Background };
            row.Controls.Add(label);
            label.Size = label.GetPreferredSize(new Size(P(240), 0));
            row.Height = label.Height + P(8);
            // Own messages sit against the right edge of the 280-unit row and the peer's against
            // the left.
            label.Location = new Point(mine ? row.Width - label.Width - P(4) : P(4), P(4));
            messages.Controls.Add(row);
            // At most 200 messages are kept; the oldest are removed and disposed.
            while (messages.Controls.Count > 200) { var oldest = messages.Controls[0]; messages.Controls.RemoveAt(0); oldest.Dispose(); }
            messages.ScrollControlIntoView(row);
        }
        public void Dispose()
        {
            // The flag stops Packet and UI from acting on callbacks that are already in flight.
            disposed = true;
            Microphone.Dispose();
            signal.OnSessionPacket -= Packet; signal.OnSessionEnded -= Ended; signal.OnTraffic -= Traffic;
            if (engine != null) engine.OnTraffic -= Traffic;
            meter.Dispose(); inbox.Dispose();
            foreach (var form in windows.ToArray()) form.Dispose(); windows.Clear();
        }
    }
}
