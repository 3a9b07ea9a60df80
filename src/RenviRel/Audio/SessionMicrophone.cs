using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NAudio.Wave;

namespace RenviRel.Audio {
    /// <summary>
    /// One session's microphone. The viewer records its own microphone and sends it as
    /// "microphone-input" packets; the host plays them into the virtual cable, whose other end
    /// Windows offers to every program on the host as a microphone. Audio goes viewer to host only,
    /// as SignalRClient and LocalSession enforce.
    /// </summary>
    internal sealed class SessionMicrophone : IDisposable {
        /// <summary>
        /// Format is 16 kHz mono 16-bit: speech needs no more, and 100 ms is 3200 bytes, half of
        /// MaxPacket. Mono lays out every field type of a class as soon as a method that creates it is
        /// compiled: Program.Main, before its resolver for the embedded NAudio exists. So the NAudio
        /// objects live in this holder, which is laid out only once a microphone is used.
        /// </summary>
        sealed class Audio { internal static readonly WaveFormat Format = new WaveFormat(16000, 16, 1); internal WaveInEvent capture; internal WaveOutEvent player; internal BufferedWaveProvider buffer; }
        readonly Audio audio = new Audio();
        const int ChunkMilliseconds = 100, MaxPacket = 6400, MaxBacklog = 10;
        /// <summary>
        /// Set once WinMM turns out to be absent (Mono), so the probe each second does not throw again.
        /// </summary>
        static string platformError;
        readonly Func<Guid, bool> canSend, canPlay; readonly Func<Guid, string, byte[], Task> send; readonly Action<string> log;
        readonly object gate = new object();
        Guid sendingSession; Guid playingSession;
        int captureDevice = -1, sinkDevice = -1, backlog; string operationError; bool disposed;
        Task outgoing = Task.CompletedTask;
        internal bool HasMicrophone { get { return captureDevice >= 0; } }
        internal bool HasVirtualSink { get { return sinkDevice >= 0; } }
        internal bool IsSending { get { return audio.capture != null; } }
        internal string DeviceError { get; private set; }
        /// <summary>
        /// Raised on any thread when devices, sending or an error change.
        /// </summary>
        internal event Action Changed;

        /// <param name="log">Where device failures are written; null writes to the machine-session log.</param>
        internal SessionMicrophone(Func<Guid, bool> canSend, Func<Guid, bool> canPlay, Func<Guid, string, byte[], Task> send, Action<string> log) {
            this.canSend = canSend; this.canPlay = canPlay; this.send = send; this.log = log ?? RenviRel.Lite.LiteInstallation.Log;
            Probe();
        }
        /// <summary>
        /// Called each second by the companion: devices come and go, and a permission or session
        /// that ended stops what it allowed.
        /// </summary>
        internal void Refresh() {
            if (disposed) return;
            string before = State();
            lock (gate) {
                Probe();
                if (audio.capture != null && !canSend(sendingSession)) StopCapture(false);
                if (audio.player != null && !canPlay(playingSession)) StopPlayer();
            }
            if (State() != before) Changed?.Invoke();
        }
        internal void Reset() {
            string before = State();
            lock (gate) { StopCapture(false); StopPlayer(); operationError = null; Probe(); }
            if (State() != before) Changed?.Invoke();
        }
        /// <summary>
        /// The viewer's switch: starts sending for the session when allowed and a microphone
        /// exists, or stops. Returns whether it is sending now.
        /// </summary>
        internal bool Toggle(Guid session) {
            if (disposed) return false;
            string before = State();
            lock (gate) {
                if (audio.capture != null) StopCapture(true);
                else if (canSend(session) && HasMicrophone) StartCapture(session);
                Probe();
            }
            if (State() != before) Changed?.Invoke();
            return IsSending;
        }
        /// <summary>
        /// Host side. Packets the host may not play (no permission, another session) are dropped.
        /// </summary>
        internal void Receive(Guid session, string kind, byte[] data) {
            if (disposed || data == null || !canPlay(session)) return;
            string before = State();
            lock (gate) {
                if (kind == "microphone-state") { if (Sending(data)) Play(session); else StopPlayer(); }
                else if (kind == "microphone-input" && data.Length <= 6410 && data.Length % 2 == 0) {
                    Play(session);
                    // Delay that built up while the network stalled is dropped rather than kept forever.
                    if (audio.buffer != null) { if (audio.buffer.BufferedDuration > TimeSpan.FromMilliseconds(600)) audio.buffer.ClearBuffer(); audio.buffer.AddSamples(data, 0, data.Length); }
                }
                Probe();
            }
            if (State() != before) Changed?.Invoke();
        }
        public void Dispose() { disposed = true; lock (gate) { StopCapture(false); StopPlayer(); } }

        string State() { return HasMicrophone + "|" + HasVirtualSink + "|" + IsSending + "|" + DeviceError; }
        /// <summary>
        /// The capture device is the WinMM twin of the WASAPI source (WinMM cuts names to 31
        /// characters), else any device but the cable's own output; the sink is the cable's input.
        /// </summary>
        void Probe() {
            string probeError = null;
            if (platformError == null)
                try {
                    int capture = -1, sink = -1; string label = WindowsMicrophoneDevices.SourceLabel;
                    for (int i = 0; i < WaveInEvent.DeviceCount; i++) {
                        string name = WaveInEvent.GetCapabilities(i).ProductName;
                        if (name.Contains(WindowsMicrophoneDevices.CableOutput)) continue;
                        if (capture < 0 || label != null && name.Length > 0 && label.StartsWith(name, StringComparison.Ordinal)) capture = i;
                    }
                    for (int i = 0, count = WaveInterop.waveOutGetNumDevs(); i < count; i++) {
                        var caps = new WaveOutCapabilities();
                        if (WaveInterop.waveOutGetDevCaps((IntPtr)i, out caps, Marshal.SizeOf(caps)) == NAudio.MmResult.NoError && caps.ProductName.Contains(WindowsMicrophoneDevices.CableInput)) { sink = i; break; }
                    }
                    captureDevice = capture; sinkDevice = sink;
                }
                catch (Exception error) {
                    captureDevice = sinkDevice = -1; probeError = "دستگاه‌های صوتی ویندوز در دسترس نیستند: " + error.Message;
                    if (error is DllNotFoundException || error is EntryPointNotFoundException) platformError = probeError;
                }
            var reasons = new List<string>();
            if (platformError != null || probeError != null) reasons.Add(platformError ?? probeError);
            else {
                if (!HasMicrophone) reasons.Add("میکروفونی روی این دستگاه پیدا نشد.");
                if (!HasVirtualSink) reasons.Add("درایور میکروفون مجازی نصب نیست؛ صدای میکروفون طرف مقابل روی این دستگاه پخش نمی‌شود.");
            }
            if (operationError != null) reasons.Add(operationError);
            DeviceError = reasons.Count == 0 ? null : string.Join(" ", reasons);
        }
        void StartCapture(Guid session) {
            var wave = new WaveInEvent { DeviceNumber = captureDevice, WaveFormat = Audio.Format, BufferMilliseconds = ChunkMilliseconds, NumberOfBuffers = 3 };
            wave.DataAvailable += (s, e) => {
                lock (gate) if (audio.capture != wave) return;
                for (int offset = 0; offset < e.BytesRecorded; offset += MaxPacket) {
                    var chunk = new byte[Math.Min(MaxPacket, e.BytesRecorded - offset)]; Buffer.BlockCopy(e.Buffer, offset, chunk, 0, chunk.Length);
                    Queue(session, "microphone-input", chunk);
                }
            };
            wave.RecordingStopped += (s, e) => { if (e.Exception != null) Failed(session, "ضبط میکروفون متوقف شد: " + e.Exception.Message); };
            try { wave.StartRecording(); }
            catch (Exception error) { wave.Dispose(); operationError = "ضبط میکروفون شروع نشد: " + error.Message; log("Microphone capture failed: " + error); return; }
            audio.capture = wave; sendingSession = session; operationError = null;
            Queue(session, "microphone-state", Encoding.UTF8.GetBytes("{\"sending\":true}"));
        }
        void StopCapture(bool announce) {
            var wave = audio.capture; if (wave == null) return;
            audio.capture = null; wave.Dispose();
            if (announce) Queue(sendingSession, "microphone-state", Encoding.UTF8.GetBytes("{\"sending\":false}"));
        }
        /// <summary>
        /// Packets leave one after another in recording order. While the link is slower than the
        /// microphone, audio beyond a second of backlog is dropped instead of growing the delay.
        /// </summary>
        void Queue(Guid session, string kind, byte[] data) {
            lock (gate) {
                if (kind == "microphone-input" && backlog >= MaxBacklog) return;
                backlog++;
                outgoing = outgoing.ContinueWith(async _ => {
                    try { await send(session, kind, data); }
                    catch (Exception error) { Failed(session, "ارسال صدای میکروفون متوقف شد: " + error.Message); }
                    finally { Interlocked.Decrement(ref backlog); }
                }).Unwrap();
            }
        }
        void Failed(Guid session, string reason) {
            string before = State();
            lock (gate) { if (audio.capture == null || sendingSession != session) return; StopCapture(false); operationError = reason; Probe(); }
            log("Microphone stopped: " + reason);
            if (State() != before) Changed?.Invoke();
        }
        void Play(Guid session) {
            if (audio.player != null && playingSession == session) return;
            StopPlayer();
            if (!HasVirtualSink) return;
            var provider = new BufferedWaveProvider(Audio.Format) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
            var output = new WaveOutEvent { DeviceNumber = sinkDevice, DesiredLatency = 200 };
            try { output.Init(provider); output.Play(); }
            catch (Exception error) { output.Dispose(); operationError = "پخش در میکروفون مجازی ممکن نشد: " + error.Message; log("Microphone playback failed: " + error); return; }
            audio.player = output; audio.buffer = provider; playingSession = session; operationError = null;
        }
        void StopPlayer() { var output = audio.player; audio.player = null; audio.buffer = null; output?.Dispose(); }
        static bool Sending(byte[] data) {
            try { object value; return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data)).TryGetValue("sending", out value) && true.Equals(value); }
            catch (Exception) { return false; }
        }
    }
}
