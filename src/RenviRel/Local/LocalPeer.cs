/*
 * Carries length-prefixed binary messages over TLS between devices on the local network, in both
 * directions on one connection. LocalListener accepts up to eight concurrent TLS clients and wraps
 * each in a LocalPeer. On the client side, Connect handshakes once to learn the server certificate
 * fingerprint, asks a trust callback such as LocalTrust.Verify, then reconnects and checks that
 * the fingerprint is unchanged. Each LocalPeer runs one read loop that dispatches events,
 * requests, replies and native data, while a semaphore serializes writes from any thread. Invoke
 * matches replies to requests by id through the pending table, and Dispose fails whatever is still
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRel.Local
{
    /// <summary>
    /// Owns one TLS connection. Each frame is a 4-byte length, then a type byte, a 64-bit id, a
    /// 7-bit length-prefixed name, a 32-bit payload count and the payload. Types are 0 event, 1
    /// request, 2 reply, 3 error reply and 4 native data.
    /// </summary>
    internal sealed class LocalPeer : IDisposable
    {
        /// <summary>
        /// MaximumFrame is 8 MiB and caps the frame body after the length prefix, both when reading
        /// and, with header room kept back, when writing.
        /// </summary>
        private const int MaximumFrame = 8388608; private readonly TcpClient client; private readonly SslStream stream;
        private readonly SemaphoreSlim send = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Outstanding Invoke calls keyed by request id; always touched under its own lock because
        /// the read loop and Dispose complete entries from other threads.
        /// </summary>
        private readonly Dictionary<long, TaskCompletionSource<byte[]>> pending = new Dictionary<long, TaskCompletionSource<byte[]>>();
        private readonly TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// started, disposed and incomingRequests change only through Interlocked, so Start
        /// launches the loop once and Dispose runs its body once.
        /// </summary>
        private long nextId; private int started, disposed, incomingRequests;
        /// <summary>
        /// True for peers created by LocalListener; it only changes how ReadLoop shuts down.
        /// </summary>
        private readonly bool accepted;
        /// <summary>
        /// Request must be set to answer incoming type 1 frames, otherwise they get an error reply;
        /// without NativeData a type 4 frame ends the connection.
        /// </summary>
        internal Func<string, byte[], Task<byte[]>> Request; internal Func<string, byte[], Task> NativeData;
        internal event Action<string, byte[]> Event; internal event Action Closed;
        internal Task ClosedTask { get { return closed.Task; } }
        internal string Fingerprint { get; private set; }
        internal string Address { get { return ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); } }
        /// <summary>
        /// Open only means Dispose has not run yet; the socket itself is not probed.
        /// </summary>
        internal bool IsOpen { get { return Volatile.Read(ref disposed) == 0; } }

        internal LocalPeer(TcpClient client, SslStream stream, string fingerprint, bool accepted = false)
        { this.client = client; this.stream = stream; Fingerprint = fingerprint; this.accepted = accepted; }

        /// <summary>
        /// Only the first call starts the read loop, on the thread pool; the loop's task is not
        /// kept.
        /// </summary>
        internal void Start() { if (Interlocked.Exchange(ref started, 1) == 0) Task.Run(ReadLoop); }

        /// <summary>
        /// The probe connection is disposed before trust is asked, so no socket stays open while
        /// the callback decides. The second handshake must present the same fingerprint, or the new
        /// peer is disposed and rejected. Start is not called here.
        /// </summary>
        internal static async Task<LocalPeer> Connect(IPAddress address, Func<string, Task<bool>> trust, CancellationToken cancel, int port = LocalEndpoint.Port)
        {
            string first;
            using (LocalPeer probe = await Handshake(address, cancel, port)) first = probe.Fingerprint;
            if (!await trust(first))
                throw new AuthenticationException("گواهی دستگاه محلی تأیید نشد.");
            cancel.ThrowIfCancellationRequested(); LocalPeer peer = await Handshake(address, cancel, port);
            if (peer.Fingerprint != first) { peer.Dispose(); throw new AuthenticationException("گواهی دستگاه در هنگام اتصال تغییر کرد."); }
            return peer;
        }

        /// <summary>
        /// The certificate callback accepts any certificate inside its validity dates and only
        /// records its fingerprint; identity is judged afterwards by Connect's trust check. The
        /// linked token closes the client after 10 seconds or on cancel, which aborts a pending
        /// connect or TLS handshake with an exception.
        /// </summary>
        private static async Task<LocalPeer> Handshake(IPAddress address, CancellationToken cancel, int port)
        {
            TcpClient client = new TcpClient(address.AddressFamily) { NoDelay = true };
            // Stays false until the new LocalPeer owns the client, so every failure path closes
            // the socket in finally.
            bool transferred = false;
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    using (timeout.Token.Register(client.Close))
                    {
                        await client.ConnectAsync(address, port);
                        string fingerprint = null;
                        SslStream tls = new SslStream(client.GetStream(), false, delegate(object remote, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                        {
                            if (certificate == null) return false;
                            using (X509Certificate2 certificate2 = new X509Certificate2(certificate))
                                if (certificate2.NotBefore.ToUniversalTime() > DateTime.UtcNow || certificate2.NotAfter.ToUniversalTime() < DateTime.UtcNow) return false;
                            fingerprint = LocalEndpoint.Fingerprint(certificate); return true;
                        });
                        // No client certificate is sent, revocation is not checked, and only TLS
                        // 1.2 is offered.
                        await tls.AuthenticateAsClientAsync("RenviRel Local", null, SslProtocols.Tls12, false);
                        if (fingerprint == null) throw new AuthenticationException("Missing local certificate.");
                        cancel.ThrowIfCancellationRequested(); transferred = true;
                        return new LocalPeer(client, tls, fingerprint);
                    }
                }
            }
            finally { if (!transferred) client.Close(); }
        }

        /// <summary>
        /// Sends a type 1 request and waits for the reply carrying the same id. At most 16 calls
        /// may be outstanding; the seventeenth throws before anything is written.
        /// </summary>
        internal async Task<byte[]> Invoke(string name, byte[] data)
        {
            if (!IsOpen) throw new IOException("اتصال محلی قطع شده است.");
            long id = Interlocked.Increment(ref nextId);
            TaskCompletionSource<byte[]> result = new TaskCompletionSource<byte[]>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pending)
            {
                if (pending.Count >= 16) throw new IOException("Local invocation queue is full.");
                pending.Add(id, result);
            }
            try
            {
                await Write(1, id, name, data);
                // The delay is tied to stop, so Dispose wakes this wait and an
                // OperationCanceledException is thrown instead of a timeout; Dispose also fails
                // the completion, so either way the caller gets an exception.
                if (await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(20), stop.Token)) != result.Task)
                {
                    stop.Token.ThrowIfCancellationRequested();
                    throw new TimeoutException("پاسخ دستگاه محلی دریافت نشد.");
                }
                return await result.Task;
            }
            finally { lock (pending) { pending.Remove(id); } }
        }
        /// <summary>
        /// Notify sends a type 0 event with id 0 and expects no reply; SendNative sends type 4 with
        /// the generation string in the name field.
        /// </summary>
        internal Task Notify(string name, byte[] data) { return Write(0, 0, name, data); }
        internal Task SendNative(string generation, byte[] data) { return Write(4, 0, generation, data); }

        private async Task Write(byte type, long id, string name, byte[] data)
        {
            if (!IsOpen) throw new IOException("Local peer is closed.");
            // The 1024 bytes kept back cover the header: 1 type byte, 8 id bytes, at most 384
            // UTF-8 bytes for a 128-char name plus a 2-byte prefix, and the 4-byte count, 399
            // bytes in all.
            if (name == null || name.Length > 128 || data == null || data.Length > MaximumFrame - 1024)
                throw new InvalidDataException("Local frame exceeds its bound.");
            byte[] bytes;
            using (MemoryStream body = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream stays usable for ToArray after the writer
                // is disposed.
                using (BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8, true))
                { writer.Write(type); writer.Write(id); writer.Write(name); writer.Write(data.Length); writer.Write(data); }
                bytes = body.ToArray();
            }
            // The semaphore keeps the length prefix and body of one frame together when several
            // tasks write at once. Any write failure disposes the whole peer, because after a
            // partial frame the other side can no longer find frame boundaries.
            await send.WaitAsync(stop.Token);
            try { byte[] length = BitConverter.GetBytes(bytes.Length); await stream.WriteAsync(length, 0, length.Length, stop.Token); await stream.WriteAsync(bytes, 0, bytes.Length, stop.Token); }
            catch { Dispose(); throw; }
            finally { send.Release(); }
        }

        /// <summary>
        /// Reads frames one at a time until Dispose or an error. Expected transport errors end it
        /// quietly; any other exception, including InvalidDataException from the checks below, is
        /// rethrown after Dispose and faults this task.
        /// </summary>
        private async Task ReadLoop()
        {
            Exception failure = null;
            try
            {
                byte[] prefix = new byte[4]; byte[] bytes = null;
                while (IsOpen)
                {
                    await ReadExactly(prefix);
                    int length = BitConverter.ToInt32(prefix, 0);
                    // 14 is the smallest possible body: 1 type byte, 8 id bytes, a 1-byte prefix
                    // for an empty name and the 4-byte count. Anything above 8 MiB ends the
                    // connection before a buffer is allocated.
                    if (length < 14 || length > MaximumFrame) throw new InvalidDataException("Invalid local frame length.");
                    bytes = new byte[length]; await ReadExactly(bytes);
                    using (MemoryStream buffer = new MemoryStream(bytes)) using (BinaryReader reader = new BinaryReader(buffer, Encoding.UTF8))
                    {
                        byte type = reader.ReadByte(); long id = reader.ReadInt64(); string name = reader.ReadString(); int count = reader.ReadInt32();
                        // The count must equal exactly the bytes left in the frame, so trailing or
                        // missing bytes end the connection.
                        if (name.Length > 128 || count < 0 || count != buffer.Length - buffer.Position) throw new InvalidDataException("Invalid local message.");
                        byte[] payload = reader.ReadBytes(count);
                        if (type == 4)
                        {
                            // Native data is capped at 64 KiB per frame and is awaited inline, so
                            // reading pauses until the handler finishes.
                            if (count > 65536 || NativeData == null) throw new InvalidDataException("Unapproved local native data.");
                            await NativeData(name, payload);
                        }
                        else if (type == 0) { var received = Event; if (received != null) received(name, payload); }
                        else if (type == 1)
                        {
                            // Requests are answered without awaiting, so reading continues. The
                            // counter allows 16 in flight, and a 17th ends the connection; Answer
                            // decrements it when done.
                            if (Interlocked.Increment(ref incomingRequests) > 16) throw new InvalidDataException("Local request queue is full.");
                            Answer(id, name, payload);
                        }
                        else if (type == 2 || type == 3)
                        {
                            // A reply for an id that is no longer pending, for example after a
                            // timeout, is ignored.
                            TaskCompletionSource<byte[]> completion; lock (pending) pending.TryGetValue(id, out completion);
                            if (type == 2) completion?.TrySetResult(payload); else completion?.TrySetException(new IOException("درخواست اتصال محلی پذیرفته نشد."));
                        }
                        else throw new InvalidDataException("Unknown local message type.");
                    }
                    bytes = null;
                }
            }
            catch (Exception exception) when (
                exception is IOException || exception is SocketException ||
                exception is ObjectDisposedException || exception is OperationCanceledException ||
                exception is AuthenticationException || exception is ArgumentException)
            { }
            catch (Exception exception) { failure = exception; }
            // For accepted peers not yet disposed, this waits briefly for the remote side to close
            // first. Each round polls for 1 ms and stops once the socket is readable with no data,
            // meaning the remote shut down, or on a socket error. 20 rounds with 5 ms pauses bound
            // it to roughly 120 ms.
            if (accepted && IsOpen)
            {
                for (int attempt = 0; attempt < 20 && IsOpen; attempt++)
                {
                    try { if (client.Client.Poll(1000, SelectMode.SelectRead) && client.Client.Available == 0) break; }
                    catch (SocketException) { break; }
                    await Task.Delay(5);
                }
            }
            Dispose();
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Runs the Request handler and writes its bytes back as a type 2 reply with the same id
        /// and an empty name. Any handler or write failure is reported as a type 3 reply with no
        /// payload, and if even that fails the peer is disposed. The finally frees the slot counted
        /// by ReadLoop.
        /// </summary>
        private async Task Answer(long id, string name, byte[] data)
        {
            try
            {
                Func<string, byte[], Task<byte[]>> handler = Request;
                if (handler == null) throw new InvalidDataException("Unexpected local request.");
                byte[] result = await handler(name, data);
                await Write(2, id, "", result);
            }
            catch (Exception) { try { await Write(3, id, "", new byte[0]); } catch { Dispose(); } }
            finally { Interlocked.Decrement(ref incomingRequests); }
        }

        /// <summary>
        /// A single ReadAsync may return fewer bytes than asked, so this loops until the buffer is
        /// full. Zero bytes means the remote closed, and the resulting EndOfStreamException, an
        /// IOException, ends ReadLoop quietly.
        /// </summary>
        private async Task ReadExactly(byte[] bytes)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, stop.Token);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        /// <summary>
        /// Only the first call does anything. Cancelling stop first wakes pending reads, writes and
        /// Invoke waits; then pending calls fail with IOException, Closed is raised on this thread
        /// and ClosedTask completes.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            stop.Cancel();
            try { stream.Dispose(); } catch { }
            client.Close();
            lock (pending) { foreach (var item in pending.Values) item.TrySetException(new IOException("اتصال محلی قطع شد.")); pending.Clear(); }
            var handler = Closed; if (handler != null) handler();
            closed.TrySetResult(true);
        }
    }

    /// <summary>
    /// Listens on all interfaces and turns each incoming TLS connection into a LocalPeer that lives
    /// until it closes. At most eight connections are handled at once, and extra ones are closed
    /// right after accept.
    /// </summary>
    internal sealed class LocalListener : IDisposable
    {
        private readonly TcpListener listener; private readonly X509Certificate2 certificate;
        private readonly SemaphoreSlim clients = new SemaphoreSlim(8, 8);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly List<LocalPeer> peers = new List<LocalPeer>();
        internal event Action<LocalPeer> Accepted; internal event Action<Exception> Failed;
        /// <summary>
        /// The listener's own certificate fingerprint; accepted peers carry this same value, not
        /// anything taken from the client.
        /// </summary>
        internal string Fingerprint { get { return LocalEndpoint.Fingerprint(certificate); } }
        internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        internal LocalListener(string directory, int port = LocalEndpoint.Port)
        {
            certificate = LocalEndpoint.LoadCertificate(directory);
            // Prefers one dual-mode IPv6 socket that also takes IPv4 connections, and falls back
            // to IPv4 only where IPv6 is unsupported.
            try { listener = new TcpListener(IPAddress.IPv6Any, port); listener.Server.DualMode = true; }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressFamilyNotSupported || exception.SocketErrorCode == SocketError.ProtocolNotSupported)
            { listener = new TcpListener(IPAddress.Any, port); }
            // Exclusive use stops another socket from binding the same port, and the backlog is 8.
            // On failure the certificate is released before rethrowing.
            try { listener.Server.ExclusiveAddressUse = true; listener.Start(8); }
            catch { listener.Stop(); certificate.Dispose(); throw; }
            // The accept loop starts from the constructor, so the listener is live once
            // construction returns.
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // Wait(0) takes a slot without blocking; Accept releases it in its finally.
                    if (!clients.Wait(0)) { client.Close(); continue; }
                    // Not awaited, so each handshake runs concurrently while the loop keeps
                    // accepting.
                    Accept(client);
                }
                catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
                { if (stop.IsCancellationRequested) break; }
            }
        }

        private async Task Accept(TcpClient client)
        {
            LocalPeer peer = null;
            try
            {
                // The server presents its certificate, asks for no client certificate and allows
                // only TLS 1.2. The linked token closes the client after 10 seconds or on Dispose,
                // aborting a stalled handshake.
                client.NoDelay = true; SslStream tls = new SslStream(client.GetStream(), false);
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    using (timeout.Token.Register(client.Close))
                        await tls.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
                }
                peer = new LocalPeer(client, tls, Fingerprint, true);
                // Checked under the same lock Dispose uses to clear peers, so a peer finishing its
                // handshake during Dispose is not left running.
                lock (peers) { if (stop.IsCancellationRequested) { peer.Dispose(); return; } peers.Add(peer); }
                TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                peer.Closed += delegate { closed.TrySetResult(true); };
                // Accepted subscribers run before Start and must set Request there; a peer still
                // without a Request handler is closed right after starting.
                Action<LocalPeer> accepted = Accepted;
                if (accepted != null) accepted(peer);
                peer.Start();
                if (peer.Request == null) { peer.Dispose(); return; }
                // Holds the connection slot until the peer closes.
                await closed.Task;
            }
            catch (Exception exception)
            { Action<Exception> failed = Failed; if (failed != null) failed(exception); }
            finally
            {
                // Every path frees the slot, even when the handshake fails.
                if (peer != null) { lock (peers) peers.Remove(peer); peer.Dispose(); }
                client.Close(); clients.Release();
            }
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClientAsync throw, which ends AcceptLoop. Open
        /// peers are disposed, and each Accept then releases its slot.
        /// </summary>
        public void Dispose()
        {
            stop.Cancel(); listener.Stop();
            lock (peers) { foreach (LocalPeer peer in peers.ToArray()) peer.Dispose(); peers.Clear(); }
            certificate.Dispose();
        }
    }

    /// <summary>
    /// Keeps a per-user known-hosts list that maps an address string to a certificate fingerprint,
    /// encrypted with Windows DPAPI, and decides whether a presented fingerprint is accepted.
    /// </summary>
    internal static class LocalTrust
    {
        private static readonly object gate = new object();
        /// <summary>
        /// A fingerprint matching the stored one passes without asking. A new or changed one is
        /// shown through confirm; if no host is stored and confirm is null, it is stored without
        /// asking. Accepted fingerprints are written back to the file.
        /// </summary>
        internal static async Task<bool> Verify(string directory, IPAddress address, string fingerprint, Func<string, Task<bool>> confirm)
        {
            string path = System.IO.Path.Combine(directory, "local-known-hosts.dpapi");
            string key = address.ToString(), previous = null; Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.Ordinal);
            lock (gate)
            {
                if (File.Exists(path))
                    foreach (string line in Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)).Split('\n'))
                    { int separator = line.IndexOf('|'); if (separator > 0) hosts[line.Substring(0, separator)] = line.Substring(separator + 1); }
                hosts.TryGetValue(key, out previous);
            }
            if (previous == fingerprint) return true;
            string prompt = (previous == null ? "اولین اتصال مستقیم به " : "گواهی دستگاه تغییر کرده است: ") + key +
                "\nاثر انگشت SHA256:\n" + fingerprint + "\n\nاثر انگشت را با دستگاه مقصد تطبیق دهید. این دستگاه را می\u200Cشناسید؟";
            // The prompt runs outside the lock because await is not allowed inside a lock
            // statement.
            if ((previous != null || confirm != null) && !await confirm(prompt)) return false;
            lock (gate)
            {
                // The file is read again after the prompt, since another call may have written it
                // in the meantime.
                if (File.Exists(path))
                    foreach (string line in Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)).Split('\n'))
                    { int separator = line.IndexOf('|'); if (separator > 0) hosts[line.Substring(0, separator)] = line.Substring(separator + 1); }
                string stored;
                // Rejects if another call stored a third fingerprint in the meantime: with
                // previous A and confirmed B, a stored C returns false, while a stored A or B lets
                // the write go ahead.
                if (hosts.TryGetValue(key, out stored) && stored != previous && stored != fingerprint) return false;
                Directory.CreateDirectory(directory); hosts[key] = fingerprint; StringBuilder text = new StringBuilder();
                foreach (var item in hosts) text.Append(item.Key).Append('|').Append(item.Value).Append('\n');
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(text.ToString()), null, DataProtectionScope.CurrentUser);
                // Writing to a uniquely named temporary file and then replacing or moving it swaps
                // the known-hosts file whole rather than leaving it half-written.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllBytes(temporary, encrypted);
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            return true;
        }
    }
}
