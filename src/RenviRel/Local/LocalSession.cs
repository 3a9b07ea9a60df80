using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace RenviRel.Local {
    internal sealed class LocalNativeTunnel : IDisposable {
        private readonly LocalPeer peer;
        private readonly int hostPort;
        private readonly TcpListener listener;
        private readonly SemaphoreSlim writes = new SemaphoreSlim(1, 1);
        private readonly object gate = new object();
        private TcpClient native;
        /// <summary>
        /// Identifies the current native connection. Receive drops data tagged with any other
        /// generation, so bytes meant for a replaced connection never reach its successor.
        /// </summary>
        private string generation;
        private Task connected;
        private bool disposed;
        internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        internal LocalNativeTunnel(LocalPeer peer, int hostPort) {
            this.peer = peer;
            this.hostPort = hostPort;
            if (hostPort < 0 || hostPort > 65535) throw new ArgumentOutOfRangeException("hostPort");
            peer.NativeData = Receive;
            if (hostPort == 0) { listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(1); Task.Run(Accept); }
        }
        private async Task Accept() {
            try {
                while (!disposed) {
                    TcpClient connection = await listener.AcceptTcpClientAsync();
                    connection.NoDelay = true;
                    string next = Guid.NewGuid().ToString("N");
                    // Disposal is checked under the lock, so a connection accepted after Dispose
                    // is closed rather than stored. Any previous connection is closed before it is
                    // replaced.
                    lock (gate) { if (disposed) { connection.Close(); return; } if (native != null) native.Close(); native = connection; generation = next; }
                    // The peer learns the generation before any data is pumped, so the host can
                    // connect under the same id.
                    await peer.Notify("NativeStart", Encoding.ASCII.GetBytes(next));
                    await Pump(connection, next);
                }
            } catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is OperationCanceledException) { }
        }
        internal void StartHost(byte[] data) {
            Guid next;
            // The payload must be exactly the 32-digit "N" form of a Guid. A malformed id, or a
            // call on a listening (viewer-side) tunnel, drops the whole peer rather than only this
            // tunnel.
            if (hostPort == 0 || data.Length != 32 || !Guid.TryParseExact(Encoding.ASCII.GetString(data), "N", out next)) { peer.Dispose(); return; }
            ConnectHost(next.ToString("N"));
        }
        private async Task ConnectHost(string next) {
            TcpClient connection = new TcpClient { NoDelay = true };
            // The new client is stored before it connects, so Receive may be called early; it
            // waits for the connect before writing. A failed write closes that client.
            Task connecting;
            lock (gate) { if (disposed) { connection.Close(); return; } if (native != null) native.Close(); native = connection; generation = next; connected = connecting = connection.ConnectAsync(IPAddress.Loopback, hostPort); }
            try { await connecting; await Pump(connection, next); }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { connection.Close(); }
        }
        private async Task Pump(TcpClient connection, string current) {
            try {
                NetworkStream stream = connection.GetStream();
                byte[] buffer = new byte[65536];
                while (!disposed && peer.IsOpen) {
                    int count = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (count == 0) break;
                    // The read buffer is reused by the next read, so each chunk is copied before
                    // it is handed to the peer.
                    byte[] data = new byte[count];
                    Buffer.BlockCopy(buffer, 0, data, 0, count);
                    await peer.SendNative(current, data);
                }
            } catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is OperationCanceledException) { }
            finally { connection.Close(); }
        }
        private async Task Receive(string current, byte[] data) {
            TcpClient connection; Task ready;
            lock (gate) { if (disposed || generation != current) return; connection = native; ready = connected; }
            if (connection == null) return;
            // Serialises writes so chunks from overlapping Receive calls do not interleave on the
            // stream.
            await writes.WaitAsync();
            try { if (ready != null) await ready; if (!disposed) await connection.GetStream().WriteAsync(data, 0, data.Length); }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { connection.Close(); }
            finally { writes.Release(); }
        }
        public void Dispose() {
            lock (gate) {
                if (disposed) return;
                disposed = true;
                if (native != null) native.Close();
                if (listener != null) listener.Stop();
                // Delegate equality compares both target and method, so only a handler that still
                // points at this instance is replaced. Disposing an older tunnel therefore never
                // unhooks a newer one, and the no-op replacement silently drops late data.
                if (peer.NativeData == new Func<string, byte[], Task>(Receive)) peer.NativeData = delegate { return Task.CompletedTask; };
            }
        }
    }
    internal static class LocalPacketPolicy {
        internal static string Read(byte[] packet, Guid session) {
            // The packet is capped at 2 MiB (2097152 bytes), with shallow nesting. A repeated
            // SessionId or Kind is rejected rather than letting the first or last copy win.
            if (packet == null || packet.Length > 2097152) throw new InvalidDataException("Local packet exceeds its bound.");
            string actual = null, kind = null;
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas { MaxDepth = 4, MaxStringContentLength = 2097152, MaxArrayLength = 2097152 };
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(packet, quotas)) {
                reader.MoveToContent(); reader.ReadStartElement("root");
                while (reader.MoveToContent() == XmlNodeType.Element) {
                    string name = reader.LocalName;
                    if (name.Equals("sessionId", StringComparison.Ordinal)) { if (actual != null) throw new InvalidDataException("Duplicate session field."); actual = reader.ReadElementContentAsString(); }
                    else if (name.Equals("kind", StringComparison.Ordinal)) { if (kind != null) throw new InvalidDataException("Duplicate packet kind."); kind = reader.ReadElementContentAsString(); }
                    else reader.Skip();
                }
            }
            Guid expected;
            // Each failure raises the same exception: an unparsable or different session id, or an
            // empty kind or one longer than 48 characters.
            if (!Guid.TryParse(actual, out expected) || expected != session || string.IsNullOrEmpty(kind) || kind.Length > 48) throw new InvalidDataException("Local packet session mismatch.");
            return kind;
        }
        /// <summary>
        /// Returns the capability bits a kind needs in the given direction. Zero means the kind is
        /// refused in that direction, so unknown kinds and wrong-direction kinds, such as "audio"
        /// sent by the viewer, are always rejected.
        /// </summary>
        internal static int Required(string kind, bool fromHost) {
            switch (kind) {
                case "peerinfo": case "monitors": case "desktopstate": return fromHost ? 1 : 0;
                case "frameack": case "preferences": return fromHost ? 0 : 1;
                case "audio": return fromHost ? 8 : 0;
                case "microphone": return fromHost ? 16 : 0;
                case "microphone-input": case "microphone-state": return fromHost ? 0 : 16;
                case "clipboard": case "clipboard-file": case "clipboard-file-ack": return 32;
                case "chat": return 256;
                case "filesack": case "download": case "file-request": case "files": case "filecancel": case "filepause": case "fileerror": case "list": case "file-decision": case "file-progress": case "browse-result": case "listing": case "browse": return 64;
                default: return 0;
            }
        }
    }
    internal static class LocalJson {
        internal static byte[] Write<T>(T value) { using (MemoryStream body = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(body, value); return body.ToArray(); } }
        internal static T Read<T>(byte[] value) { using (MemoryStream body = new MemoryStream(value)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(body); }
    }

    public sealed class LocalDevice {
        public string Code { get; set; }
        public string Hostname { get; set; }
        public string OperatingSystem { get; set; }
        public string PublicKey { get; set; }
        public string HardwareId { get; set; } = "";
        internal static LocalDevice Create(string publicKey, string code = null) {
            // The first four hash bytes, reduced modulo 900000000 and shifted up by 100000000,
            // land in 100000000..999999999. The code is therefore always nine digits, which is the
            // length TryDeviceCode demands. A hash word of 5 gives "100000005".
            if (string.IsNullOrWhiteSpace(code)) using (var sha = SHA256.Create()) code = (BitConverter.ToUInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(publicKey)), 0) % 900000000U + 100000000U).ToString(CultureInfo.InvariantCulture);
            return new LocalDevice { Code = code, Hostname = Environment.MachineName, OperatingSystem = Environment.OSVersion.VersionString, PublicKey = publicKey };
        }
    }

    public sealed class LocalRequest {
        public Guid Id { get; set; }
        public LocalDevice Requester { get; set; }
        public int Requested { get; set; }
        public string ExpiresAt { get; set; }
        public string EphemeralKey { get; set; }
        public bool PasswordAttempt { get; set; }
    }

    public sealed class LocalAnswer {
        public Guid Id { get; set; }
        public bool Approved { get; set; }
        public int Granted { get; set; }
        public string EphemeralKey { get; set; }
        public string Message { get; set; }
        public LocalDevice Host { get; set; }
    }

    internal sealed class LocalSession : IDisposable {
        private readonly LocalPeer peer;
        private readonly LocalDevice device;
        private readonly bool host;
        private readonly object gate = new object();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private LocalNativeTunnel tunnel;
        internal Func<LocalSession, byte[], bool> Admit;
        private Guid session;
        private int requested;
        private int granted;
        private bool pending;
        private bool approved;
        private bool challenge;
        private bool ended;
        private DateTime deadline;
        internal event Action<string, byte[]> Received;
        internal event Action Closed;
        internal bool IsOpen { get { return peer.IsOpen && !ended; } }
        internal string Address { get { return peer.Address; } }
        internal Guid SessionId { get { lock (gate) return session; } }
        internal bool IsHost { get { return host; } }
        internal LocalSession(LocalPeer peer, LocalDevice device, bool host) {
            this.peer = peer; this.device = device; this.host = host;
            peer.Request = OnRequest; peer.Event += OnEvent; peer.Closed += OnClosed;
            Task.Run(Lifetime);
        }
        internal void Start() { peer.Start(); }
        /// <summary>
        /// The connection has 12 s to obtain a session id, or it is dropped. After that it pings
        /// every 10 s and ends the session once a pending request passes its deadline. Any failure,
        /// including cancellation by stop, disposes the session.
        /// </summary>
        private async Task Lifetime() {
            try {
                await Task.Delay(TimeSpan.FromSeconds(12), stop.Token);
                lock (gate) if (session == Guid.Empty) { peer.Dispose(); return; }
                while (!stop.IsCancellationRequested) {
                    bool expired;
                    lock (gate) expired = pending && DateTime.UtcNow >= deadline;
                    if (expired) { await End(); return; }
                    await peer.Invoke("Ping", new byte[0]);
                    await Task.Delay(TimeSpan.FromSeconds(10), stop.Token);
                }
            } catch (Exception) { Dispose(); }
        }
        internal async Task<Guid> Request(string ephemeral, int access, bool passwordAttempt) {
            if (host) throw new InvalidOperationException();
            Guid value = LocalJson.Read<Guid>(await peer.Invoke("Request", LocalJson.Write(new LocalRequest { Requester = device, EphemeralKey = ephemeral, Requested = access, PasswordAttempt = passwordAttempt })));
            // Only the first id is adopted. The viewer keeps its own 45 s deadline.
            lock (gate) if (session == Guid.Empty) { session = value; pending = true; deadline = DateTime.UtcNow.AddSeconds(45); }
            return value;
        }
        private async Task<byte[]> OnRequest(string name, byte[] data) {
            if (name == "Ping") return new byte[0];
            if (!host) throw new InvalidDataException("A local viewer cannot receive host commands.");
            if (name == "Request") {
                // The size is checked before deserialising. Requested must be nonzero and fit in
                // the low nine bits (511).
                if (data.Length > 4096) throw new InvalidDataException();
                LocalRequest value = LocalJson.Read<LocalRequest>(data);
                if (value.Requester == null || string.IsNullOrWhiteSpace(value.Requester.Hostname) || value.Requester.Hostname.Length > 128 || string.IsNullOrWhiteSpace(value.EphemeralKey) || value.EphemeralKey.Length > 256 || value.Requested <= 0 || (value.Requested & ~511) != 0)
                    throw new InvalidDataException();
                // The requester's claimed code is replaced by its network address. The shown
                // hostname has control and format characters removed and always carries the real
                // address.
                value.Requester.Code = peer.Address;
                StringBuilder safeName = new StringBuilder();
                foreach (char character in value.Requester.Hostname) if (!char.IsControl(character) && char.GetUnicodeCategory(character) != UnicodeCategory.Format) safeName.Append(character);
                value.Requester.Hostname = safeName + " · IP " + peer.Address;
                lock (gate) {
                    // One request per session object; a second one throws.
                    if (ended || session != Guid.Empty) throw new InvalidOperationException();
                    session = Guid.NewGuid(); pending = true; requested = value.Requested; deadline = DateTime.UtcNow.AddSeconds(45);
                    value.Id = session; value.ExpiresAt = new DateTimeOffset(deadline).ToString("O");
                }
                // A refused or unhandled request closes the connection before the error is
                // returned.
                if (Admit == null || !Admit(this, LocalJson.Write(value))) { Dispose(); throw new IOException("Host is busy."); }
                return LocalJson.Write(value.Id);
            }
            if (name == "Relay") { ValidatePacket(data, false); Received?.Invoke("Packet", data); return new byte[0]; }
            if (name == "End") { if (LocalJson.Read<Guid>(data) != SessionId) throw new InvalidDataException(); await End(); return new byte[0]; }
            throw new InvalidDataException("Unsupported local operation.");
        }
        private void OnEvent(string name, byte[] data) {
            if (host && name == "End") {
                if (LocalJson.Read<Guid>(data) != SessionId) { Dispose(); return; }
                lock (gate) { approved = false; pending = false; }
                if (tunnel != null) tunnel.Dispose();
                Received?.Invoke("Ended", LocalJson.Write("remote"));
                return;
            }
            if (name == "NativeStart") {
                // NativeStart is accepted only on an approved host holding bit 1 that has already
                // called AllowNative; anything else drops the connection.
                lock (gate) { if (!host || !approved || (granted & 1) == 0 || tunnel == null) { Dispose(); return; } }
                tunnel.StartHost(data);
                return;
            }
            // On the host, any other event is unexpected and closes the connection.
            if (host) { Dispose(); return; }
            if (name == "Answered") { LocalAnswer answer = LocalJson.Read<LocalAnswer>(data); lock (gate) { session = answer.Id; approved = answer.Approved; pending = false; granted = answer.Granted; } }
            else if (name == "PasswordChallenge") { LocalAnswer answer = LocalJson.Read<LocalAnswer>(data); lock (gate) { session = answer.Id; pending = true; challenge = true; deadline = DateTime.UtcNow.AddSeconds(45); } }
            else if (name == "Packet") ValidatePacket(data, true);
            else if (name != "Ended" && name != "Permissions") { Dispose(); return; }
            Received?.Invoke(name, data);
            // Handlers see the message before disposal, so a rejection or end can still be shown.
            if (name == "Ended" || (name == "Answered" && !approved)) Dispose();
        }
        internal Task PasswordChallenge(Guid id, string ephemeral) {
            // Marking the challenge lets the viewer's "password" packet pass ValidatePacket.
            lock (gate) { if (!host || id != session || !pending || approved || DateTime.UtcNow >= deadline) throw new InvalidOperationException(); challenge = true; }
            return peer.Notify("PasswordChallenge", LocalJson.Write(new LocalAnswer { Id = id, Approved = false, EphemeralKey = ephemeral, Message = "password-required", Host = device }));
        }
        internal async Task<bool> Answer(Guid id, bool accept, int access, string ephemeral, string message) {
            // The grant is the intersection of what the host offers and what the viewer asked for,
            // so the host can never grant more than requested. For example, requested 5 with
            // access 3 gives granted 1.
            lock (gate) { if (!host || id != session || !pending || approved || DateTime.UtcNow >= deadline) return false; granted = accept ? access & requested : 0; approved = accept; pending = false; }
            await peer.Notify("Answered", LocalJson.Write(new LocalAnswer { Id = id, Approved = accept, Granted = granted, EphemeralKey = ephemeral, Message = message, Host = device }));
            return true;
        }
        /// <summary>
        /// The viewer relays through a request/response Invoke, the host through a one-way Notify.
        /// </summary>
        internal Task Relay(byte[] packet) { ValidatePacket(packet, host); if (!host) return SendRelay(packet); return peer.Notify("Packet", packet); }
        private void ValidatePacket(byte[] packet, bool fromHost) {
            lock (gate) {
                if (ended || session == Guid.Empty) throw new InvalidOperationException();
                string kind = LocalPacketPolicy.Read(packet, session);
                if (!approved) {
                    // Before approval, only one packet is let through: a viewer "password" packet
                    // of at most 4096 bytes, while a challenge is pending and not yet expired.
                    if (!fromHost && pending && challenge && DateTime.UtcNow < deadline && kind == "password" && packet.Length <= 4096) return;
                    throw new InvalidOperationException("Local session is not approved.");
                }
                int required = LocalPacketPolicy.Required(kind, fromHost);
                // Every bit in the required mask must be granted, not just one of them.
                if (required == 0 || (granted & required) != required) throw new UnauthorizedAccessException("Local packet exceeds the granted capability or direction.");
            }
        }
        private async Task SendRelay(byte[] data) { await peer.Invoke("Relay", data); }
        internal async Task Revoke(int access) {
            lock (gate) { if (!host || !approved) throw new InvalidOperationException(); granted &= ~access; }
            await peer.Notify("Permissions", LocalJson.Write(granted));
            // The tunnel is disposed only after the viewer has been told about the reduced rights.
            if ((granted & 1) == 0) { if (tunnel != null) tunnel.Dispose(); tunnel = null; }
        }
        internal void AllowNative(int port) {
            lock (gate) { if (!host || !approved || (granted & 1) == 0) throw new UnauthorizedAccessException(); if (tunnel != null) tunnel.Dispose(); tunnel = new LocalNativeTunnel(peer, port); }
        }
        internal int OpenNativeProxy() {
            lock (gate) { if (host || !approved || (granted & 1) == 0) throw new UnauthorizedAccessException(); if (tunnel != null) tunnel.Dispose(); tunnel = new LocalNativeTunnel(peer, 0); return tunnel.Port; }
        }
        internal async Task End() {
            if (!IsOpen) return;
            // The send gets up to 1 s. The host then waits up to another 1 s for the peer to
            // close, so the viewer can receive Ended first. Errors are swallowed and Dispose
            // always runs.
            try { Task sending = peer.Notify(host ? "Ended" : "End", LocalJson.Write(SessionId)); if (await Task.WhenAny(sending, Task.Delay(1000)) == sending) await sending; if (host) await Task.WhenAny(peer.ClosedTask, Task.Delay(1000)); }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException) { }
            finally { Dispose(); }
        }
        private void OnClosed() {
            // Both Dispose and the peer's Closed event reach here. The flag makes sure Closed is
            // raised at most once.
            lock (gate) { if (ended) return; ended = true; }
            stop.Cancel();
            if (tunnel != null) tunnel.Dispose();
            Action handler = Closed; if (handler != null) handler();
        }
        public void Dispose() { peer.Dispose(); OnClosed(); }
    }

    internal static class LocalEndpoint {
        internal const int Port = 9090;
        /// <summary>
        /// ASCII, Arabic-Indic and Extended Arabic-Indic digits are normalised to ASCII, and spaces
        /// and hyphens are ignored. Any other character fails. For example, "123-456 789" becomes
        /// "123456789".
        /// </summary>
        internal static bool TryDeviceCode(string value, out string code) {
            StringBuilder cleaned = new StringBuilder();
            string text = value ?? "";
            for (int index = 0; index < text.Length; index++) {
                char character = text[index];
                if (character >= '0' && character <= '9') cleaned.Append(character);
                else if (character >= '\u06F0' && character <= '\u06F9') cleaned.Append((char)('0' + character - '\u06F0'));
                else if (character >= '\u0660' && character <= '\u0669') cleaned.Append((char)('0' + character - '\u0660'));
                else if (!char.IsWhiteSpace(character) && character != '-') { code = null; return false; }
            }
            code = cleaned.ToString();
            return code.Length == 9;
        }
        internal static bool TryParse(string text, out IPAddress address) {
            address = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string value = text.Trim();
            if (value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal)) value = value.Substring(1, value.Length - 2);
            IPAddress parsed;
            if (!IPAddress.TryParse(value, out parsed)) return false;
            if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                string[] parts = value.Split('.');
                if (parts.Length != 4) return false;
                foreach (string part in parts) {
                    // Requires a strict dotted quad: four parts of one to three digits with no
                    // leading zero. This refuses the shorter or zero-padded forms that
                    // IPAddress.TryParse also accepts.
                    if (part.Length == 0 || part.Length > 3 || (part.Length > 1 && part[0] == '0')) return false;
                    foreach (char character in part) if (character < '0' || character > '9') return false;
                }
            } else if (parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || !value.Contains(":"))
                return false;
            // Mapped addresses are unmapped so the IPv4 rejections below apply to them too.
            if (parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
            byte[] bytes = parsed.GetAddressBytes();
            // Unspecified, broadcast and multicast addresses are refused, along with every IPv4
            // address from 224 upward.
            if (parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.IPv6Any) || parsed.Equals(IPAddress.Broadcast) || parsed.IsIPv6Multicast || (bytes.Length == 4 && bytes[0] >= 224)) return false;
            address = parsed;
            return true;
        }
        /// <summary>
        /// Produces 64 uppercase hex characters of SHA-256 over the DER certificate.
        /// </summary>
        internal static string Fingerprint(X509Certificate certificate) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""); }
        /// <summary>
        /// The PKCS#12 file is protected with DPAPI for the current Windows user, and plaintext
        /// copies are cleared after use.
        /// </summary>
        internal static X509Certificate2 LoadCertificate(string directory) {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "local-listener.dpapi");
            if (File.Exists(path)) {
                byte[] protectedBytes = File.ReadAllBytes(path), bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                try { return new X509Certificate2(bytes, (string)null, X509KeyStorageFlags.Exportable); } finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            using (RSA rsa = RSA.Create(2048)) {
                CertificateRequest request = new CertificateRequest("CN=RenviRel Local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                // Validity starts a day back to tolerate clock differences between machines.
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10))) {
                    byte[] bytes = created.Export(X509ContentType.Pkcs12);
                    try {
                        byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                        // CreateNew fails rather than overwriting a file created after the
                        // existence check.
                        using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) file.Write(protectedBytes, 0, protectedBytes.Length);
                        return new X509Certificate2(bytes, (string)null, X509KeyStorageFlags.Exportable);
                    } finally { Array.Clear(bytes, 0, bytes.Length); }
                }
            }
        }
    }
}
