/*
 * Runs a native engine as a child process and exchanges length-prefixed JSON messages with it over
 * its redirected standard input and output. StartAsync unpacks the engine if needed, launches it
 * and starts a reader thread. That thread completes readiness with the engine's identity, routes
 * "reply" messages to waiting calls by id, and raises the frame and traffic events. Call registers
 * a waiter, writes through the single-writer Write and waits with a timeout, returning null on
 * timeout, failure or engine exit. Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RenviRel.Lite {
    /// <summary>
    /// Drives one native engine process over its stdin/stdout, framed as SecureAttentionClient
    /// frames its pipe: a 4-byte little-endian length and UTF-8 JSON. Requests carry an id that
    /// the engine's "reply" echoes; frames, session state, traffic and the host's Ctrl+Alt+Del
    /// requests arrive unasked.
    /// </summary>
    internal sealed class NativeEngineClient : IDisposable {
        /// <summary>
        /// Static, so every client in the process unpacks one at a time.
        /// </summary>
        static readonly object unpackGate = new object();
        /// <summary>
        /// gate guards process, input, ready and disposed. The semaphore keeps two messages'
        /// headers and bodies from interleaving on stdin.
        /// </summary>
        readonly string id; readonly object gate = new object(); readonly SemaphoreSlim writes = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps call ids to their waiters, and is locked on itself.
        /// </summary>
        readonly Dictionary<long, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<long, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// ready is replaced whenever a dead process is restarted, so each process has its own
        /// readiness.
        /// </summary>
        Process process; Stream input; TaskCompletionSource<string> ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// active is set by a successful connect and by "session" messages. It is cleared on close,
        /// when the engine exits and on dispose, and it is volatile because several threads read
        /// it.
        /// </summary>
        long nextId; bool disposed; volatile bool active;
        /// <summary>
        /// Raised on the engine's reader thread with a new Bitmap per frame; the receiver owns it.
        /// </summary>
        internal event Action<Bitmap> OnFrameReceived;
        /// <summary>Bytes sent and received by the engine's session link since the last report.</summary>
        internal event Action<long, long> OnTraffic;
        internal readonly object RenderLock = new object();
        internal bool IsRunning { get { lock (gate) return process != null && !process.HasExited; } }
        internal bool IsSessionActive { get { return active && IsRunning; } }
        internal int LocalHostPort { get; private set; }
        internal NativeEngineClient(string id) { this.id = id; }

        /// <summary>
        /// Starts the engine unless it already runs; a stopped engine is started again, so the
        /// standby's retry revives it.
        /// </summary>
        internal Task StartAsync() { return Task.Run(delegate {
            // A cheap check is made first, because Folder may unpack files, which is slow and runs
            // outside the lock. The state is checked again below under the lock.
            lock (gate) { if (disposed) throw new ObjectDisposedException(nameof(NativeEngineClient)); if (process != null && !process.HasExited) return; }
            string path = Path.Combine(Folder(), LiteNativeEngineDeployment.EngineFile);
            lock (gate) {
                if (disposed || (process != null && !process.HasExited)) return;
                if (process != null) { process.Dispose(); ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously); }
                // The id is passed as a single quoted argument, and the engine runs in its own
                // folder.
                Process started = Process.Start(new ProcessStartInfo(path, "\"" + id + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(path) });
                // The reader gets this process and its readiness source, so a reader left from an
                // earlier process cannot complete the new one's readiness.
                process = started; input = started.StandardInput.BaseStream; TaskCompletionSource<string> identity = ready;
                new Thread(() => ReadLoop(started, identity)) { IsBackground = true, Name = "Native engine " + id }.Start();
            }
        }); }

        /// <summary>
        /// The installed image runs the engine deployed beside it; a portable copy unpacks its
        /// payload once per payload hash, after the same check /VERIFY makes.
        /// </summary>
        static string Folder() {
            if (LiteInstallation.IsInstalledImage) return LiteNativeEngineDeployment.Folder;
            lock (unpackGate) {
                // The folder is named after the payload hash, so a changed payload is unpacked
                // afresh, while an unchanged one is reused.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRelLite", "engine", LiteNativeEngineDeployment.PayloadHash());
                if (File.Exists(Path.Combine(folder, LiteNativeEngineDeployment.EngineFile))) return folder;
                if (LiteInstallation.Verify() != 0) throw new InvalidDataException("بستهٔ موتور نمایش معتبر نیست.");
                // Files are extracted under a unique name and then moved into place, so the hash
                // folder appears either complete or not at all.
                string staged = folder + ".pending-" + Guid.NewGuid().ToString("N");
                try {
                    LiteNativeEngineDeployment.Extract(staged);
                    // Another instance may have unpacked the same hash meanwhile; its copy is as good.
                    try { Directory.Move(staged, folder); } catch (IOException) when (File.Exists(Path.Combine(folder, LiteNativeEngineDeployment.EngineFile))) { }
                } finally { if (Directory.Exists(staged)) Directory.Delete(staged, true); }
                return folder;
            }
        }

        /// <summary>
        /// Returns the engine identity, or null when the start fails, the wait times out, the token
        /// cancels the delay, or the engine exits first.
        /// </summary>
        internal async Task<string> EnsureReadyAsync(int ms, CancellationToken cancel) {
            try { await StartAsync().ConfigureAwait(false); }
            catch (Exception error) { LiteInstallation.Log("Native engine start failed: " + error.Message); return null; }
            Task<string> identity; lock (gate) identity = ready.Task;
            return await Task.WhenAny(identity, Task.Delay(ms, cancel)).ConfigureAwait(false) == identity ? identity.Result : null;
        }

        internal async Task<string> HostAsync(string viewerIdentity, string password, int access, bool local) {
            if (await EnsureReadyAsync(35000, CancellationToken.None).ConfigureAwait(false) == null) return null;
            // The engine reports the route and the local port on success; the host call waits up
            // to 10 seconds.
            Dictionary<string, object> reply = await Call(n => new { type = "host", id = n, viewer = viewerIdentity, password, access, local }, 10000).ConfigureAwait(false);
            if (!Ok(reply)) return null;
            LocalHostPort = Convert.ToInt32(reply["port"]); return (string)reply["route"];
        }

        internal async Task<bool> ConnectAsync(string route, string password, bool local) {
            if (await EnsureReadyAsync(35000, CancellationToken.None).ConfigureAwait(false) == null) return false;
            Dictionary<string, object> reply = await Call(n => new { type = "connect", id = n, route, password, local }, 20000).ConfigureAwait(false);
            // Only a successful connect turns on input forwarding.
            if (Ok(reply)) active = true; else LiteInstallation.Log("Native connect failed: " + Value(reply, "error"));
            return Ok(reply);
        }

        internal Task SendMouseAsync(string action, double x, double y, int delta, string button) {
            // While no session is active, input is dropped without error.
            return active ? Write(new { type = "mouse", action, x, y, delta, button }) : Task.CompletedTask;
        }
        internal Task SendKeyAsync(string action, int key, int scan, int flags) {
            return active ? Write(new { type = "key", action, key, scan, flags }) : Task.CompletedTask;
        }
        /// <summary>
        /// Travels to the host engine, whose client answers it through the secure attention
        /// service; a refusal comes back as the host's error text.
        /// </summary>
        internal async Task SendSecureAttentionAsync() {
            if (!IsSessionActive) throw new IOException("جلسه فعال نیست.");
            Dictionary<string, object> reply = await Call(n => new { type = "sas", id = n }, 15000).ConfigureAwait(false);
            if (!Ok(reply)) throw new IOException(Value(reply, "error") ?? "میزبان به درخواست پاسخ نداد.");
        }

        internal async Task CloseSessionAsync() {
            // active is cleared first so that no input follows the close. The close waits up to 5
            // seconds, and its reply is not checked.
            active = false;
            if (IsRunning) await Call(n => new { type = "close", id = n }, 5000).ConfigureAwait(false);
        }

        async Task<Dictionary<string, object>> Call(Func<long, object> message, int ms) {
            // Interlocked gives concurrent callers distinct ids, starting at 1.
            long n = Interlocked.Increment(ref nextId);
            TaskCompletionSource<Dictionary<string, object>> reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before writing, so a fast reply cannot arrive before it.
            lock (pending) pending[n] = reply;
            try {
                await Write(message(n)).ConfigureAwait(false);
                // A timeout yields null. An engine exit also yields null, because ReadLoop
                // completes every pending waiter.
                return await Task.WhenAny(reply.Task, Task.Delay(ms)).ConfigureAwait(false) == reply.Task ? reply.Task.Result : null;
            } catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is InvalidOperationException) { return null; }
            finally { lock (pending) pending.Remove(n); }
        }

        async Task Write(object message) {
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message));
            Stream stream; lock (gate) stream = input;
            if (stream == null) throw new InvalidOperationException("موتور نمایش اجرا نشده است.");
            await writes.WaitAsync().ConfigureAwait(false);
            // BitConverter writes the machine's byte order, which is little-endian on x86 and x64.
            // A 300-byte body gets the header 2C 01 00 00.
            try { await stream.WriteAsync(BitConverter.GetBytes(body.Length), 0, 4).ConfigureAwait(false); await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false); await stream.FlushAsync().ConfigureAwait(false); }
            finally { writes.Release(); }
        }

        /// <summary>
        /// Runs on its own background thread for one process until that process's output ends.
        /// </summary>
        void ReadLoop(Process engine, TaskCompletionSource<string> identity) {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Stream output = engine.StandardOutput.BaseStream;
            try {
                // Fill returns null at the end of the stream, which ends the loop normally.
                for (byte[] header; (header = Fill(output, 4)) != null;) {
                    int length = BitConverter.ToInt32(header, 0);
                    // Frames are the largest messages; 64 MiB is far past any screen in PNG.
                    if (length < 2 || length > 64 << 20) throw new InvalidDataException("Native engine frame length " + length);
                    byte[] body = Fill(output, length); if (body == null) break;
                    Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                    // One bad frame or a throwing receiver costs that message, not the engine link.
                    try { switch (Value(message, "type")) {
                        case "ready": identity.TrySetResult(Value(message, "identity")); break;
                        // A reply arriving after its call timed out finds no waiter and is
                        // ignored.
                        case "reply": { TaskCompletionSource<Dictionary<string, object>> reply; lock (pending) pending.TryGetValue(Convert.ToInt64(message["id"]), out reply); reply?.TrySetResult(message); break; }
                        case "frame": Frame(Convert.FromBase64String(Value(message, "png"))); break;
                        case "session": active = Convert.ToBoolean(message["active"]); break;
                        case "traffic": OnTraffic?.Invoke(Convert.ToInt64(message["up"]), Convert.ToInt64(message["down"])); break;
                        // The host asks this process to send Ctrl+Alt+Del, and the message id is
                        // echoed in the answer.
                        case "sas": Attention(message["id"]); break;
                    } } catch (Exception error) when (!(error is IOException || error is ObjectDisposedException)) { LiteInstallation.Log("Native engine message " + Value(message, "type") + " failed: " + error.Message); }
                }
            } catch (Exception error) { if (!(error is IOException || error is ObjectDisposedException)) LiteInstallation.Log("Native engine stream failed: " + error.Message); }
            // The engine is gone: waiters learn it now instead of at their timeouts.
            identity.TrySetResult(null); active = false;
            // Each waiter completes with null, so Call returns at once instead of waiting out its
            // timeout.
            lock (pending) foreach (TaskCompletionSource<Dictionary<string, object>> reply in pending.Values) reply.TrySetResult(null);
        }

        void Frame(byte[] png) {
            Bitmap frame;
            // The decoded image is copied into a new Bitmap, so the stream and the decoded image
            // can be closed, because GDI+ needs the stream for the life of an image made from it.
            using (MemoryStream stream = new MemoryStream(png)) using (Image decoded = Image.FromStream(stream)) frame = new Bitmap(decoded);
            Action<Bitmap> receivers = OnFrameReceived;
            // A frame with no receiver is disposed here; otherwise the receiver owns it.
            if (receivers == null) frame.Dispose(); else receivers(frame);
        }

        /// <summary>
        /// The host process, not the engine, holds the right to ask the secure attention service,
        /// so the engine hands the viewer's Ctrl+Alt+Del up here and relays the answer.
        /// </summary>
        async void Attention(object request) {
            object answer;
            try { await SecureAttentionClient.Send().ConfigureAwait(false); answer = new { type = "reply", id = request, ok = true }; }
            catch (Exception error) { LiteInstallation.Log("Secure attention for viewer failed: " + error.Message); answer = new { type = "reply", id = request, ok = false, error = error.Message }; }
            // If the engine is already gone, the answer is simply dropped.
            try { await Write(answer).ConfigureAwait(false); } catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is InvalidOperationException) { }
        }

        /// <summary>
        /// Only a boolean true counts; a missing key or a null reply is failure.
        /// </summary>
        static bool Ok(Dictionary<string, object> reply) { object ok; return reply != null && reply.TryGetValue("ok", out ok) && Equals(ok, true); }
        static string Value(Dictionary<string, object> message, string key) { object value; return message != null && message.TryGetValue(key, out value) && value != null ? value.ToString() : null; }
        /// <summary>
        /// Reads until exactly count bytes have arrived, because Read may return fewer. It returns
        /// null when the stream ends before that.
        /// </summary>
        static byte[] Fill(Stream stream, int count) { byte[] bytes = new byte[count]; for (int offset = 0, read; offset < count; offset += read) if ((read = stream.Read(bytes, offset, count - offset)) == 0) return null; return bytes; }

        /// <summary>
        /// A second call does nothing. Nulling input makes a later Write throw
        /// InvalidOperationException, which Call turns into null. Kill errors are ignored, because
        /// the process may exit between the check and the kill.
        /// </summary>
        public void Dispose() {
            Process engine;
            lock (gate) { if (disposed) return; disposed = true; engine = process; process = null; input = null; }
            active = false;
            if (engine == null) return;
            try { if (!engine.HasExited) engine.Kill(); } catch (Exception) { }
            engine.Dispose();
        }
    }
}
