using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RenviRel.Lite
{
    /// <summary>
    /// Session fields are mostly read and written under sessionGate, and every event is raised
    /// after that lock is released, so handlers may call back into the client without deadlocking
    /// on it.
    /// </summary>
    public sealed class SignalRClient : IDisposable
    {
        /// <summary>
        /// Shared serializer; every use goes through serializerGate. Its MaxJsonLength matches the
        /// cap that ReceiveLoopAsync applies to one assembled record.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxProtocolMessageLength };
        /// <summary>
        /// SignalR's JSON protocol ends every message with this character, in both directions,
        /// including the handshake.
        /// </summary>
        private const char RecordSeparator = '\u001e';
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 characters, the upper bound on one protocol record.
        /// </summary>
        private const int MaxProtocolMessageLength = 8 * 1024 * 1024;
        private readonly object serializerGate = new object();
        /// <summary>
        /// Single permit: ClientWebSocket allows only one SendAsync in flight, so every frame is
        /// written while this gate is held.
        /// </summary>
        private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        private readonly object sessionGate = new object();
        /// <summary>
        /// Maps an invocation id to the caller's completion source. ProcessMessage completes an
        /// entry on a type-3 completion, and FailPending fails every entry when the connection
        /// drops.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<object>> pendingInvocations = new Dictionary<string, TaskCompletionSource<object>>();
        private readonly object pendingLock = new object();
        /// <summary>
        /// The socket currently in use, replaced on each reconnect. Senders snapshot it and compare
        /// references to detect that a reconnect happened underneath them.
        /// </summary>
        private volatile ClientWebSocket ws;
        private CancellationTokenSource cts;
        private Task connectionLoop;
        private string serverBase;
        private LiteIdentity identity;
        private bool viewerOnly;
        private bool disposed;
        /// <summary>
        /// True only between a successful Register and the teardown of that connection; IsConnected
        /// reads it.
        /// </summary>
        private volatile bool registered;
        /// <summary>
        /// Recreated for each connection. It is completed by the first server record that has no
        /// "type" field, which is the handshake response.
        /// </summary>
        private TaskCompletionSource<object> handshakeReady;
        /// <summary>
        /// Incremented atomically to produce invocation ids; the first one is "1".
        /// </summary>
        private int invocationCounter;

        /// <summary>
        /// Guid.Empty means no session is established or being set up on either side.
        /// </summary>
        private Guid currentSessionId = Guid.Empty;
        /// <summary>
        /// True means this side acts as the host. RequestConnectionAsync switches it to false for
        /// the viewer side, and the host paths set it back to true.
        /// </summary>
        private bool isHostMode = true;
        private ECDiffieHellmanCng currentEphemeralKey;
        private LiteSessionCipher currentCipher;
        private bool activeSession;
        private bool browserViewer;
        /// <summary>
        /// Permission bitmask for the session. The bits checked in this class are 1 (frames), 2
        /// (mouse), 4 (key and text), 16 (microphone), 64 (files) and 256 (chat).
        /// </summary>
        private int viewerGranted;
        /// <summary>
        /// Viewer side: a Request invocation is in flight and the session id is not yet known.
        /// Answers and challenges that arrive in this window are parked in the two early fields
        /// below.
        /// </summary>
        private bool waitingForRequest;
        private SessionAnswerInfo earlyAnswer;
        private SessionAnswerInfo earlyPasswordChallenge;
        /// <summary>
        /// Host side: the single request awaiting a decision. While it is set, new incoming
        /// requests and outgoing requests are refused.
        /// </summary>
        private IncomingRequest pendingIncoming;
        /// <summary>
        /// Set while the host's Answer invocation is in flight, so a viewer "preferences" packet
        /// that arrives before activation can still be accepted and held back.
        /// </summary>
        private Guid approvingHostSessionId = Guid.Empty;
        /// <summary>
        /// Host side: a challenge may be issued only once per pending request, and only one
        /// encrypted password reply is accepted afterwards.
        /// </summary>
        private bool passwordChallengeIssued;
        private bool passwordReceived;
        /// <summary>
        /// Viewer side: a challenge cipher has been derived. The host's key is remembered so that
        /// the later approved answer must carry the same key.
        /// </summary>
        private bool viewerPasswordChallengeActive;
        private bool viewerPasswordSubmitted;
        private string viewerPasswordChallengeKey;
        private RenviRel.Local.LocalListener localListener;
        private RenviRel.Local.LocalSession localSession;
        /// <summary>
        /// Set through Interlocked.Exchange so that only one listener retry task is ever started.
        /// </summary>
        private int localRetryStarted;

        /// <summary>
        /// Succeeds only for the viewer side of the named, active session with frame bit 1 granted.
        /// Once enabled, incoming frames and outgoing mouse, key and text packets pass the
        /// permission checks; in every other case it returns false and changes nothing.
        /// </summary>
        public bool EnableBrowserViewer(Guid session)
        {
            lock (sessionGate)
            {
                if (!activeSession || isHostMode || currentSessionId != session || (viewerGranted & 1) == 0) return false;
                browserViewer = true;
                return true;
            }
        }

        public event Action<string> OnRegistered;
        public event Action<IncomingRequest> OnIncomingRequest;
        public event Action<SessionAnswerInfo> OnAnswerReceived;
        public event Action<SessionAnswerInfo> OnPasswordChallengeReceived;
        /// <summary>
        /// Alias of OnPasswordAttempt: adding or removing a handler here changes that event's
        /// handler list.
        /// </summary>
        public event Action<IncomingRequest, string> OnPasswordReceived
        {
            add { OnPasswordAttempt += value; }
            remove { OnPasswordAttempt -= value; }
        }
        public event Action<string, byte[]> OnRelayedPacket;
        public event Action<Guid, string, byte[]> OnSessionPacket;
        public event Action<long, long> OnTraffic;
        public int Granted { get { lock (sessionGate) return viewerGranted; } }
        public bool SessionActive { get { lock (sessionGate) return activeSession; } }
        internal bool IsHost { get { lock (sessionGate) return isHostMode; } }
        internal bool MicrophoneSinkAvailable { get; set; }
        public event Action<IncomingRequest, string> OnPasswordAttempt;
        public event Action OnSessionEnded;
        public event Action<bool> OnConnectionStateChanged;

        public string DeviceCode { get; private set; }
        /// <summary>
        /// True either when a local peer link is open, or when the server connection is registered
        /// and its socket is open.
        /// </summary>
        public bool IsConnected => (localSession?.IsOpen == true) || (registered && ws?.State == WebSocketState.Open);
        public Guid CurrentSessionId { get { lock (sessionGate) return currentSessionId; } }

        /// <summary>
        /// Returns at once; the connection runs in the background and reports through
        /// OnConnectionStateChanged and OnRegistered. A second call after a successful start does
        /// nothing.
        /// </summary>
        public Task StartAsync(string baseUrl, LiteIdentity localIdentity, bool viewerOnly = false)
        {
            if (localIdentity == null) throw new ArgumentNullException(nameof(localIdentity));
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("Missing server URL.", nameof(baseUrl));
            // The trailing slash matters: relative URIs such as "remote/negotiate" are resolved
            // under the last path segment instead of replacing it.
            var parsedBase = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
            // Plain HTTP is accepted only for loopback addresses. Every other non-HTTPS scheme is
            // rejected before any state changes.
            if (parsedBase.Scheme != Uri.UriSchemeHttps && !(parsedBase.IsLoopback && parsedBase.Scheme == Uri.UriSchemeHttp))
                throw new InvalidOperationException("Remote signaling requires HTTPS.");

            lock (sessionGate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(SignalRClient));
                // The connection loop and its token source are never reset, so a started client
                // cannot be pointed at a different server.
                if (connectionLoop != null) return Task.CompletedTask;
                identity = localIdentity;
                this.viewerOnly = viewerOnly;
                serverBase = parsedBase.ToString();
                cts = new CancellationTokenSource();
                connectionLoop = Task.Run(() => RunConnectionLoopAsync(cts.Token));
            }
            // Reports the offline state first; the loop raises true only after registration
            // succeeds.
            OnConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each pass runs negotiate, connect, handshake, Challenge, Register, then ping and receive
        /// until the socket ends. Only cancellation of the token leaves the loop; every other
        /// failure is swallowed and retried after the delay.
        /// </summary>
        private async Task RunConnectionLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                ClientWebSocket socket = null;
                Task receiveTask = null;
                try
                {
                    socket = await ConnectSocketAsync(token);
                    ws = socket;
                    // Created before the receive loop starts, so the handshake response cannot
                    // arrive before anything is waiting for it.
                    handshakeReady = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                    receiveTask = ReceiveLoopAsync(socket, token);
                    // The SignalR handshake must come before any invocation; without it the server
                    // would not accept hub messages.
                    await SafeSocketSendAsync(Encoding.UTF8.GetBytes(
                        $"{{\"protocol\":\"json\",\"version\":1}}{RecordSeparator}"));
                    // The handshake must complete within 10 seconds. A rejection or an ended
                    // receive loop faults the task, which lands in the retry path.
                    await AwaitWithTimeout(handshakeReady.Task, TimeSpan.FromSeconds(10), token);

                    // The server's challenge string is signed by the local identity and sent with
                    // the public key in the registration below.
                    string challenge = await InvokeAsync("Challenge") as string;
                    if (string.IsNullOrEmpty(challenge))
                        throw new CryptographicException("Registration challenge missing.");
                    var register = new Dictionary<string, object>
                    {
                        ["publicKey"] = identity.PublicKeyBase64,
                        ["hostname"] = Environment.MachineName,
                        ["operatingSystem"] = Environment.OSVersion.VersionString,
                        ["signature"] = identity.Sign(challenge),
                        ["viewerOnly"] = viewerOnly,
                        ["hardwareId"] = identity.HardwareId,
                        ["clientVersion"] = typeof(SignalRClient).Assembly.GetName().Version.ToString(3)
                    };

                    // Registration must return a dictionary carrying a non-blank device code;
                    // anything else counts as a failed attempt and leads to a retry.
                    if (await InvokeAsync("Register", register) is Dictionary<string, object> result)
                    {
                        DeviceCode = Field(result, "code", "Code");
                        if (string.IsNullOrWhiteSpace(DeviceCode))
                            throw new InvalidDataException("Registered device code missing.");
                        registered = true;
                        OnConnectionStateChanged?.Invoke(true);
                        OnRegistered?.Invoke(DeviceCode);

                        // The ping loop uses a linked token so it can be stopped once the receive
                        // loop ends, without cancelling the whole client.
                        using (var pingStop = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            var pingTask = PingLoopAsync(socket, pingStop.Token);
                            // The receive task completes when the socket closes or fails; until
                            // then this connection stays in use.
                            await receiveTask;
                            pingStop.Cancel();
                            await pingTask;
                        }
                    }
                    else
                        throw new InvalidDataException("Device registration returned no device information.");
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception)
                {
                }
                finally
                {
                    // This runs after every attempt, including those that failed before
                    // registration, so each retry starts from a clean state.
                    registered = false;
                    // Callers waiting on invocations fail at once instead of running into the
                    // 15-second invocation timeout.
                    FailPending(new IOException("SignalR connection closed."));
                    handshakeReady?.TrySetCanceled();
                    // The shared socket is cleared only if it is still this attempt's socket, so a
                    // newer socket is never dropped here.
                    if (ReferenceEquals(ws, socket))
                        ws = null;
                    try { socket?.Abort(); socket?.Dispose(); } catch { }
                    // Awaiting the receive loop lets its finally block run before the next attempt
                    // creates a new handshake source.
                    if (receiveTask != null)
                    {
                        try { await receiveTask; } catch (Exception) { }
                    }
                    // A session carried by the server is ended with reason "network", but a
                    // session running over a local link survives a server disconnect.
                    if (!IsLocal) ClearSession(true, "network");
                    OnConnectionStateChanged?.Invoke(false);
                }

                // Five-second back-off between attempts; cancellation during the wait ends the
                // loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), token); }
                catch (OperationCanceledException) { break; }
            }
        }


        /// <summary>
        /// Follows the SignalR negotiate step: POST to remote/negotiate, read the connection token,
        /// then open the WebSocket on the same hub path with that token in the "id" query
        /// parameter.
        /// </summary>
        private async Task<ClientWebSocket> ConnectSocketAsync(CancellationToken token)
        {
            var root = new Uri(serverBase);
            string connectionToken;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            using (var post = new StringContent(string.Empty, Encoding.UTF8, "text/plain"))
            using (var response = await http.PostAsync(new Uri(root, "remote/negotiate?negotiateVersion=1"), post, token))
            {
                response.EnsureSuccessStatusCode();
                // Prefers connectionToken and falls back to connectionId. If neither is present
                // the result is null, which is rejected below.
                connectionToken = Field(DeserializeDictionary(await response.Content.ReadAsStringAsync()),
                    "connectionToken", "connectionId");
            }
            if (string.IsNullOrEmpty(connectionToken)) throw new InvalidDataException("SignalR negotiation token missing.");

            // https maps to wss and http (loopback only, per StartAsync) maps to ws.
            var wsBase = new UriBuilder(new Uri(root, "remote"))
            {
                Scheme = root.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Query = "id=" + Uri.EscapeDataString(connectionToken)
            };
            var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Connecting must finish within 10 seconds, or sooner if the client is
                    // cancelled.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await socket.ConnectAsync(wsBase.Uri, timeout.Token);
                }
                return socket;
            }
            catch
            {
                // A socket that failed to connect is disposed here, because the caller never
                // receives it.
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Takes a snapshot of the socket, then waits for sendGate with an 8-second deadline. After
        /// the wait it checks again that the same socket is still current and open, because a
        /// reconnect may have replaced it while this call was waiting.
        /// </summary>
        private async Task SafeSocketSendAsync(byte[] bytes)
        {
            var socket = ws;
            if (socket?.State != WebSocketState.Open)
                throw new IOException("SignalR socket is disconnected.");
            using (var sendTimeout = NewSendDeadline())
            {
                await sendGate.WaitAsync(sendTimeout.Token);
                try
                {
                    if (!ReferenceEquals(ws, socket) || socket.State != WebSocketState.Open)
                        throw new IOException("SignalR socket changed.");
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, sendTimeout.Token);
                }
                finally { sendGate.Release(); }
            }
        }
        /// <summary>
        /// Linked to the client's token so Dispose cancels pending sends. It needs cts to exist,
        /// which StartAsync or the local start methods ensure. The caller disposes the returned
        /// source.
        /// </summary>
        private CancellationTokenSource NewSendDeadline()
        {
            var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            return timeout;
        }
        /// <summary>
        /// Looks up the first key, then the second, for camelCase and PascalCase payloads. It
        /// returns null when the dictionary is null, when both keys are missing, or when the value
        /// is null.
        /// </summary>
        private static string Field(Dictionary<string, object> dict, string first, string second)
        {
            if (dict == null || (!dict.TryGetValue(first, out var value) && !dict.TryGetValue(second, out value))) return null;
            return value?.ToString();
        }
        private string Serialize(object value) { lock (serializerGate) return serializer.Serialize(value); }
        private Dictionary<string, object> DeserializeDictionary(string json)
        {
            lock (serializerGate) return serializer.Deserialize<Dictionary<string, object>>(json);
        }
        /// <summary>
        /// If the delay finishes first, cancellation is reported before timeout. If the task
        /// finishes first, awaiting it rethrows its own exception.
        /// </summary>
        private static async Task AwaitWithTimeout(Task task, TimeSpan timeout, CancellationToken cancel)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout, cancel)) != task)
            {
                cancel.ThrowIfCancellationRequested();
                throw new TimeoutException("SignalR server response timed out.");
            }
            await task;
        }
        /// <summary>
        /// Fails every outstanding invocation with the same error and empties the table. Entries
        /// removed later by InvokeAsync's finally block are then simply absent.
        /// </summary>
        private void FailPending(Exception error)
        {
            lock (pendingLock)
            {
                foreach (var tcs in pendingInvocations.Values) tcs.TrySetException(error);
                pendingInvocations.Clear();
            }
        }

        public async Task<List<NearbyDevice>> GetNearbyDevicesAsync()
        {
            if (!IsConnected) throw new InvalidOperationException("Signaling is offline.");
            string ownCode = DeviceCode;
            // The device code is read before the call and passed to NearbyDevice.Parse together
            // with the server's result.
            return NearbyDevice.Parse(await InvokeAsync("GetNearbyDevices"), ownCode);
        }

        /// <summary>
        /// Session operations go over the local link when one exists. Otherwise the completion
        /// source is registered before sending, so a fast reply cannot arrive unmatched. The reply
        /// must come within 15 seconds, and the finally block removes the id in every outcome.
        /// </summary>
        public async Task<object> InvokeAsync(string target, params object[] args)
        {
            if (IsLocal && IsLocalOperation(target)) return await InvokeLocal(target, args);
            if (ws == null || ws.State != WebSocketState.Open) throw new InvalidOperationException("اتصال وب‌سوکت برقرار نیست.");

            string invId = Interlocked.Increment(ref invocationCounter).ToString();
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pendingLock) pendingInvocations[invId] = tcs;

            var msg = new Dictionary<string, object>
            {
                ["type"] = 1,
                ["invocationId"] = invId,
                ["target"] = target,
                ["arguments"] = args ?? new object[0]
            };

            try
            {
                await SafeSocketSendAsync(Encoding.UTF8.GetBytes(Serialize(msg) + RecordSeparator));
                await AwaitWithTimeout(tcs.Task, TimeSpan.FromSeconds(15), cts.Token);
                return await tcs.Task;
            }
            finally
            {
                lock (pendingLock) pendingInvocations.Remove(invId);
            }
        }

        /// <summary>
        /// Without an invocationId the SignalR server sends no completion, so nothing is awaited.
        /// When the socket is not open the message is silently dropped instead of throwing.
        /// </summary>
        public async Task SendFastAsync(string target, params object[] args)
        {
            if (IsLocal && IsLocalOperation(target)) { await InvokeLocal(target, args); return; }
            if (ws == null || ws.State != WebSocketState.Open) return;

            var msg = new Dictionary<string, object>
            {
                ["type"] = 1,
                ["target"] = target,
                ["arguments"] = args ?? new object[0]
            };
            await SafeSocketSendAsync(Encoding.UTF8.GetBytes(Serialize(msg) + RecordSeparator));
        }

        /// <summary>
        /// Viewer entry point. It is refused while any session, request or pending incoming request
        /// exists. It creates a fresh ephemeral key and sets waitingForRequest before invoking, so
        /// an answer that races the invocation's return is parked instead of lost.
        /// </summary>
        public async Task<Guid> RequestConnectionAsync(string targetCode, bool passwordAttempt = false)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Signaling server is offline.");
            ECDiffieHellmanCng localEphemeral;
            string ephemeralPublic;
            lock (sessionGate)
            {
                if (currentSessionId != Guid.Empty || waitingForRequest || pendingIncoming != null)
                    throw new InvalidOperationException("Another remote session is already in progress.");
                currentEphemeralKey?.Dispose();
                currentEphemeralKey = NewEphemeralKey();
                localEphemeral = currentEphemeralKey;
                ephemeralPublic = LiteIdentity.ExportEcdhPublicKey(currentEphemeralKey);
                isHostMode = false;
                waitingForRequest = true;
            }

            // 343 = 256 + 64 + 16 + 4 + 2 + 1, the union of every permission bit this class
            // checks.
            const int requestedPermissions = 343;
            try
            {
                string sessionText = (await InvokeAsync("Request", targetCode, requestedPermissions, ephemeralPublic, passwordAttempt))?.ToString()
                    ?? string.Empty;
                // A null or non-GUID result throws FormatException here, which reaches the catch
                // block below and clears the half-built session.
                var sessionId = Guid.Parse(sessionText);
                if (sessionId == Guid.Empty)
                    throw new InvalidDataException("Server returned an empty session ID.");

                SessionAnswerInfo earlyResponse;
                SessionAnswerInfo earlyChallenge;
                lock (sessionGate)
                {
                    // If a disconnect or End cleared waitingForRequest while the invocation was
                    // running, the session id is not adopted.
                    if (!waitingForRequest) throw new IOException("Session was interrupted before the server response.");
                    currentSessionId = sessionId;
                    waitingForRequest = false;
                    // Parked messages are used only if they belong to this session id; all parked
                    // messages are discarded either way.
                    earlyResponse = earlyAnswer is SessionAnswerInfo early && early.Id == sessionId ? earlyAnswer : null;
                    earlyChallenge = earlyPasswordChallenge is SessionAnswerInfo challenge && challenge.Id == sessionId
                        ? earlyPasswordChallenge : null;
                    earlyAnswer = null;
                    earlyPasswordChallenge = null;
                }
                // The challenge is processed before the answer because it creates the cipher that
                // SetupViewerCipher then keeps when the answer carries the same host key.
                if (earlyChallenge != null) ProcessPasswordChallenge(earlyChallenge);
                if (earlyResponse != null)
                    ProcessAnswer(earlyResponse);
                return sessionId;
            }
            catch
            {
                // Cleanup runs only if the ephemeral key is still the one this call created, so it
                // never wipes a session that replaced this one.
                lock (sessionGate) if (ReferenceEquals(currentEphemeralKey, localEphemeral)) ClearSessionState();
                throw;
            }
        }

        /// <summary>
        /// Requires an approved answer for the current viewer session with a host key. After a
        /// password challenge the host must reuse the challenge key and the existing cipher is
        /// kept; otherwise a new cipher is derived. In both cases the session becomes active and
        /// the challenge flags are reset.
        /// </summary>
        public void SetupViewerCipher(SessionAnswerInfo answer)
        {
            lock (sessionGate)
            {
                if (answer == null || !answer.Approved || currentSessionId != answer.Id || isHostMode || currentEphemeralKey == null || string.IsNullOrWhiteSpace(answer.EphemeralKey))
                    throw new CryptographicException("Unexpected or incomplete viewer session answer.");
                if (viewerPasswordChallengeActive)
                {
                    if (currentCipher == null || !string.Equals(viewerPasswordChallengeKey, answer.EphemeralKey, StringComparison.Ordinal))
                        throw new CryptographicException("Host changed the password challenge ECDH key.");
                }
                else
                {
                    currentCipher?.Dispose();
                    currentCipher = new LiteSessionCipher(currentEphemeralKey, answer.EphemeralKey, answer.Id, false);
                }
                activeSession = true;
                viewerPasswordChallengeActive = false;
                viewerPasswordSubmitted = false;
                viewerPasswordChallengeKey = null;
            }
        }

        /// <summary>
        /// Ignores challenges without an id or key, and approved ones. It parks the challenge while
        /// the request is in flight. Only the first challenge for the current, inactive viewer
        /// session derives a cipher from the local ephemeral key and the host's challenge key;
        /// later challenges are ignored.
        /// </summary>
        private void ProcessPasswordChallenge(SessionAnswerInfo challenge)
        {
            if (challenge == null || challenge.Id == Guid.Empty || challenge.Approved || string.IsNullOrWhiteSpace(challenge.EphemeralKey)) return;
            lock (sessionGate)
            {
                if (waitingForRequest && currentSessionId == Guid.Empty) { earlyPasswordChallenge = challenge; return; }
                if (isHostMode || activeSession || challenge.Id != currentSessionId || currentEphemeralKey == null || viewerPasswordChallengeActive) return;
                var cipher = new LiteSessionCipher(currentEphemeralKey, challenge.EphemeralKey, challenge.Id, false);
                currentCipher?.Dispose();
                currentCipher = cipher;
                viewerPasswordChallengeKey = challenge.EphemeralKey;
                viewerPasswordChallengeActive = true;
                viewerPasswordSubmitted = false;
            }
            OnPasswordChallengeReceived?.Invoke(challenge);
        }

        /// <summary>
        /// Accepts at most 1024 UTF-8 bytes; for example, 400 three-byte characters make 1200 bytes
        /// and are rejected. Only one submission is allowed per challenge, and the plaintext bytes
        /// are cleared on every path.
        /// </summary>
        public async Task SendEncryptedPasswordAsync(string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.", nameof(password));
            var passwordBytes = Encoding.UTF8.GetBytes(password);
            if (passwordBytes.Length > 1024)
            {
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
                throw new ArgumentException("Password is too long.", nameof(password));
            }
            using (var sendTimeout = NewSendDeadline())
            {
                // sendGate is held across encryption and sending so packets leave in the same
                // order as their sequence numbers.
                await sendGate.WaitAsync(sendTimeout.Token);
                try
                {
                    long sequence; Guid session; byte[] nonce, tag, encrypted;
                    lock (sessionGate)
                    {
                        if (currentSessionId == Guid.Empty || isHostMode || activeSession || !viewerPasswordChallengeActive
                            || viewerPasswordSubmitted || currentCipher == null)
                            throw new InvalidOperationException("Password challenge is no longer active.");
                        session = currentSessionId;
                        encrypted = currentCipher.Encrypt(session, "password", passwordBytes, out sequence, out nonce, out tag);
                        // Marked before sending, so a failed send still uses up this challenge.
                        viewerPasswordSubmitted = true;
                    }
                    var packet = new Dictionary<string,object>{["sessionId"]=session.ToString(),["sequence"]=sequence,["kind"]="password",
                        ["nonce"]=Convert.ToBase64String(nonce),["ciphertext"]=Convert.ToBase64String(encrypted),["tag"]=Convert.ToBase64String(tag)};
                    var msg = new Dictionary<string,object>{["type"]=1,["target"]="Relay",["arguments"]=new object[]{packet}};
                    // Over a local link the bare packet is relayed without the SignalR invocation
                    // envelope.
                    if (IsLocal) { await localSession.Relay(Encoding.UTF8.GetBytes(Serialize(packet))); return; }
                    var socket = ws; if (socket == null || socket.State != WebSocketState.Open) throw new IOException("Signaling is disconnected.");
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Serialize(msg) + RecordSeparator)),
                        WebSocketMessageType.Text, true, sendTimeout.Token);
                }
                finally
                {
                    Array.Clear(passwordBytes, 0, passwordBytes.Length);
                    sendGate.Release();
                }
            }
        }

        /// <summary>
        /// Creates a new P-256 ECDH key for each session attempt, with plaintext export allowed in
        /// its creation parameters.
        /// </summary>
        private static ECDiffieHellmanCng NewEphemeralKey()
        {
            var parameters = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport };
            var key = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null, parameters);
            return new ECDiffieHellmanCng(key);
        }

        /// <summary>
        /// Host side: issues a challenge at most once for the matching pending request, and not
        /// after the request's expiry (a default ExpiresAt means no expiry). It derives the host
        /// cipher now so the viewer's encrypted password can be decrypted.
        /// </summary>
        public async Task BeginPasswordChallengeAsync(IncomingRequest req)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));
            string ephemeralPublic;
            lock (sessionGate)
            {
                if (pendingIncoming == null || pendingIncoming.SessionId != req.SessionId || currentSessionId != Guid.Empty
                    || waitingForRequest || passwordChallengeIssued
                    || (req.ExpiresAt != default(DateTimeOffset) && req.ExpiresAt <= DateTimeOffset.UtcNow))
                    throw new InvalidOperationException("Password challenge is no longer available.");
                currentEphemeralKey?.Dispose();
                currentCipher?.Dispose();
                currentEphemeralKey = NewEphemeralKey();
                currentCipher = new LiteSessionCipher(currentEphemeralKey, req.EphemeralKey, req.SessionId, true);
                currentSessionId = req.SessionId;
                isHostMode = true;
                passwordReceived = false;
                passwordChallengeIssued = true;
                ephemeralPublic = LiteIdentity.ExportEcdhPublicKey(currentEphemeralKey);
            }
            try
            {
                await InvokeAsync("PasswordChallenge", req.SessionId, ephemeralPublic);
            }
            catch
            {
                // If the invocation fails and the session has not become active, the keys and the
                // challenge state are rolled back so the request can still be answered or
                // challenged again.
                lock (sessionGate)
                    if (!activeSession && currentSessionId == req.SessionId)
                    {
                        DisposeSessionKeys();
                        currentSessionId = Guid.Empty;
                        passwordChallengeIssued = false;
                    }
                throw;
            }
        }

        /// <summary>
        /// Host decision. On approval it reuses the challenge cipher when one exists, otherwise it
        /// derives one, and it sends the host's ephemeral key and the granted bits. Failures never
        /// throw: they clear the state and return false.
        /// </summary>
        public async Task<bool> AnswerRequestAsync(IncomingRequest req, bool approved, string denialMessage = "denied")
        {
            if (req == null) throw new ArgumentNullException(nameof(req));
            string responseEphemeralPublic = "";
            int granted = 0;
            lock (sessionGate)
            {
                if (pendingIncoming == null || pendingIncoming.SessionId != req.SessionId ||
                    (currentSessionId != Guid.Empty && currentSessionId != req.SessionId) ||
                    activeSession || waitingForRequest || approvingHostSessionId != Guid.Empty)
                    throw new InvalidOperationException("Remote request is no longer pending.");
                if (approved)
                {
                    // Reusing the challenge cipher keeps the host key unchanged, which
                    // SetupViewerCipher on the viewer side requires after a challenge.
                    if (currentCipher == null)
                    {
                        currentEphemeralKey?.Dispose();
                        currentEphemeralKey = NewEphemeralKey();
                        currentCipher = new LiteSessionCipher(currentEphemeralKey, req.EphemeralKey, req.SessionId, true);
                        currentSessionId = req.SessionId;
                    }
                    isHostMode = true;
                    responseEphemeralPublic = LiteIdentity.ExportEcdhPublicKey(currentEphemeralKey);
                    // For example, requested 7 gives 7; requested 511 gives 343; and without a
                    // microphone sink 343 & ~16 = 327.
                    granted = req.RequestedAccess & 343;
                    if (!MicrophoneSinkAvailable) granted &= ~16;
                    viewerGranted = granted;
                    // From here until the Answer invocation returns, an early viewer "preferences"
                    // packet is accepted, and it is held until NotifyHostReady.
                    approvingHostSessionId = req.SessionId;
                    // These two fields are declared further down in the class.
                    deferHostPreferences = true; deferredHostPreferences = null;
                }
            }

            var msg = new Dictionary<string, object>
            {
                ["id"] = req.SessionId.ToString(),
                ["approved"] = approved,
                ["granted"] = granted,
                ["ephemeralKey"] = responseEphemeralPublic,
                ["message"] = approved ? "approved" : (denialMessage ?? "denied")
            };

            try
            {
                object invokeResult = await InvokeAsync("Answer", msg);
                // Accepts a boolean result or a string that parses as true; anything else counts
                // as not confirmed.
                bool confirmed = invokeResult is bool b ? b :
                    (invokeResult != null && bool.TryParse(invokeResult.ToString(), out var p) && p);
                lock (sessionGate)
                {
                    if (currentSessionId == req.SessionId || pendingIncoming?.SessionId == req.SessionId)
                    {
                        pendingIncoming = null;
                        // The session becomes active only when it was approved and the server
                        // confirmed it. A denial or a missing confirmation clears every session
                        // field.
                        if (approved && confirmed) activeSession = true; else ClearSessionState();
                    }
                    if (approvingHostSessionId == req.SessionId) approvingHostSessionId = Guid.Empty;
                }
                return approved && confirmed;
            }
            catch
            {
                lock (sessionGate)
                {
                    if (currentSessionId == req.SessionId || pendingIncoming?.SessionId == req.SessionId) ClearSessionState();
                    if (approvingHostSessionId == req.SessionId) approvingHostSessionId = Guid.Empty;
                }
                return false;
            }
        }

        private bool deferHostPreferences;
        private byte[] deferredHostPreferences;
        /// <summary>
        /// Delivers the held "preferences" packet at most once, and only for the current active
        /// host session. If none arrived, it just clears the flag so later preferences are
        /// delivered directly.
        /// </summary>
        public void NotifyHostReady(Guid sessionId)
        {
            byte[] preferences = null;
            lock (sessionGate)
            {
                if (sessionId != Guid.Empty && sessionId == currentSessionId && activeSession && isHostMode && deferHostPreferences)
                {
                    deferHostPreferences = false;
                    preferences = deferredHostPreferences;
                    deferredHostPreferences = null;
                }
            }
            if (preferences != null) OnRelayedPacket?.Invoke("preferences", preferences);
        }

        /// <summary>
        /// Maps a packet kind to the permission bit it needs; 0 means the kind is not gated by a
        /// grant bit and must pass one of the other checks.
        /// </summary>
        internal static int PacketPermission(string kind)
        { return kind == "microphone-input" || kind == "microphone-state" ? 16 :
                kind == "chat" ? 256 : kind == "file-request" || kind == "file-decision"
                || kind == "files" || kind == "filesack" || kind == "filecancel" || kind == "fileerror" ? 64 : 0; }
        public Task SendPacketAsync(string kind, byte[] dataBytes) => SendForSessionAsync(CurrentSessionId, kind, dataBytes);
        /// <summary>
        /// Returns silently when there is no data or no connection. The caller's expected session
        /// id is checked again just before encryption, so a packet meant for an ended session is
        /// never encrypted under a newer one.
        /// </summary>
        public async Task SendForSessionAsync(Guid expectedSession, string kind, byte[] dataBytes)
        {
            if (dataBytes == null || !IsConnected) return;
            lock (sessionGate)
            {
                // Control kinds pass without any permission bit, but they are limited to 2048
                // bytes.
                bool control = kind == "preferences" || kind == "peerinfo";
                bool browserInput = browserViewer && !isHostMode && ((kind == "mouse" && (viewerGranted & 2) != 0)
                    || ((kind == "key" || kind == "text") && (viewerGranted & 4) != 0));
                int permission = PacketPermission(kind);
                bool permitted = permission != 0 && (viewerGranted & permission) != 0;
                // Microphone packets may only go from viewer to host and may be at most 6410
                // bytes.
                if (permission == 16 && (isHostMode || dataBytes.Length > 6410)) throw new ArgumentException("Microphone redirection is viewer-to-host and bounded.");
                // Because && binds tighter than ||, a packet is rejected when it is neither
                // control, browser input nor permitted, or when it is too large. For example, a
                // 3000-byte permitted "chat" packet passes the 128 KiB limit, while a 3000-byte
                // browser "mouse" packet fails the 2048-byte limit.
                if (!control && !browserInput && !permitted || dataBytes.Length > (permitted ? 128 * 1024 : 2048))
                    throw new ArgumentException("Packet is not allowed for the current media route and permissions.");
            }
            using (var timeout = NewSendDeadline())
            {
                await sendGate.WaitAsync(timeout.Token);
                try
                {
                long sequence;
                byte[] nonce, tag, encrypted;
                Guid session;
                lock (sessionGate)
                {
                    // Re-checked after waiting for sendGate, because the session may have ended or
                    // changed while this call was waiting.
                    if (!activeSession || currentCipher == null || currentSessionId == Guid.Empty || currentSessionId != expectedSession)
                        throw new IOException("جلسه پایان یافته است.");
                    session = currentSessionId;
                    encrypted = currentCipher.Encrypt(session, kind, dataBytes, out sequence, out nonce, out tag);
                }
                var packet = new Dictionary<string, object>
                {
                    ["sessionId"] = session.ToString(),
                    ["sequence"] = sequence,
                    ["kind"] = kind,
                    ["nonce"] = Convert.ToBase64String(nonce),
                    ["ciphertext"] = Convert.ToBase64String(encrypted),
                    ["tag"] = Convert.ToBase64String(tag)
                };
                var msg = new Dictionary<string, object>
                {
                    ["type"] = 1,
                    ["target"] = "Relay",
                    ["arguments"] = new object[] { packet }
                };
                if (IsLocal) { await localSession.Relay(Encoding.UTF8.GetBytes(Serialize(packet))); return; }
                byte[] bytes = Encoding.UTF8.GetBytes(Serialize(msg) + RecordSeparator);
                var socket = ws;
                // If the socket disappeared meanwhile, the encrypted packet is dropped without an
                // error.
                if (socket == null || socket.State != WebSocketState.Open) return;
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, timeout.Token);
                // The size of the serialized frame is reported as sent traffic.
                OnTraffic?.Invoke(bytes.Length, 0);
                }
                finally { sendGate.Release(); }
            }
        }

        public Task SendJsonPacketAsync(string kind, object data)
        {
            return SendPacketAsync(kind, Encoding.UTF8.GetBytes(Serialize(data)));
        }

        /// <summary>
        /// Ends the established session, or the pending incoming one when nothing is established
        /// yet.
        /// </summary>
        public Task EndCurrentSessionAsync() { Guid session; lock (sessionGate) { session = currentSessionId != Guid.Empty ? currentSessionId : (pendingIncoming?.SessionId ?? Guid.Empty); } return EndSessionIfCurrentAsync(session); }

        /// <summary>
        /// Sends End as a best-effort notification, then clears the state only if that session is
        /// still current or pending. OnSessionEnded is raised with reason "local" only when
        /// something was actually cleared.
        /// </summary>
        private async Task EndSessionIfCurrentAsync(Guid session)
        {
            if (session != Guid.Empty)
            {
                try { await SendFastAsync("End", session); } catch { }
            }
            bool ended = false;
            lock (sessionGate)
            {
                if (session != Guid.Empty && (currentSessionId == session || pendingIncoming?.SessionId == session)) ended = ClearSessionState();
            }
            if (ended) { LastEndedSessionId = session; LastSessionEndReason = "local"; OnSessionEnded?.Invoke(); }
        }

        private void DisposeSessionKeys()
        {
            currentCipher?.Dispose(); currentCipher = null;
            currentEphemeralKey?.Dispose(); currentEphemeralKey = null;
        }

        /// <summary>
        /// Callers must hold sessionGate. It returns whether a session, a pending request or an
        /// outgoing request existed, so OnSessionEnded is raised only once per session.
        /// </summary>
        private bool ClearSessionState()
        {
            bool hadSession = currentSessionId != Guid.Empty || pendingIncoming != null || waitingForRequest;
            DisposeSessionKeys();
            currentSessionId = Guid.Empty;
            activeSession = false;
            browserViewer = false;
            viewerGranted = 0;
            waitingForRequest = false;
            earlyAnswer = null;
            earlyPasswordChallenge = null;
            pendingIncoming = null;
            passwordChallengeIssued = false;
            passwordReceived = false;
            viewerPasswordChallengeActive = false;
            viewerPasswordSubmitted = false;
            viewerPasswordChallengeKey = null;
            approvingHostSessionId = Guid.Empty;
            deferHostPreferences = false;
            deferredHostPreferences = null;
            return hadSession;
        }

        /// <summary>
        /// Records the session id and reason before raising the event, so handlers can read
        /// LastEndedSessionId and LastSessionEndReason.
        /// </summary>
        private void ClearSession(bool notify, string reason = "unknown")
        {
            bool ended;
            Guid closedSession;
            lock (sessionGate)
            {
                closedSession = currentSessionId != Guid.Empty ? currentSessionId : (pendingIncoming?.SessionId ?? Guid.Empty);
                ended = ClearSessionState();
            }
            if (notify && ended)
            {
                LastEndedSessionId = closedSession;
                LastSessionEndReason = reason;
                OnSessionEnded?.Invoke();
            }
        }

        public string LastSessionEndReason { get; private set; } = "unknown";
        public Guid LastEndedSessionId { get; private set; } = Guid.Empty;

        /// <summary>
        /// Frames are decoded with a stateful, strict UTF-8 decoder, so a multi-byte character
        /// split across two receives decodes correctly. Records can span several frames, and one
        /// frame can hold several: receiving "A␞B" processes "A" and keeps "B" until the next
        /// separator arrives.
        /// </summary>
        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            byte[] buffer = new byte[64 * 1024];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            var decoder = new UTF8Encoding(false, true).GetDecoder();
            var record = new StringBuilder();
            try
            {
                while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // Binary frames are not part of the JSON protocol here and end the loop.
                    if (result.MessageType != WebSocketMessageType.Text) throw new InvalidDataException("Unexpected binary SignalR transport frame.");
                    int charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, false);
                    int start = 0;
                    while (start < charCount)
                    {
                        int end = Array.IndexOf(chars, RecordSeparator, start, charCount - start);
                        if (end < 0) { record.Append(chars, start, charCount - start); break; }
                        record.Append(chars, start, end - start);
                        // The size is checked both for completed records and for the unfinished
                        // tail, so one record can never grow beyond 8,388,608 characters.
                        if (record.Length > MaxProtocolMessageLength) throw new InvalidDataException("SignalR record exceeds its size limit.");
                        // Empty records between two separators are skipped.
                        if (record.Length > 0) ProcessMessage(record.ToString());
                        record.Clear();
                        start = end + 1;
                    }
                    if (record.Length > MaxProtocolMessageLength) throw new InvalidDataException("SignalR record exceeds its size limit.");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception) { }
            finally
            {
                // However the loop ends, waiting invocations and the handshake fail immediately
                // instead of waiting for their timeouts.
                FailPending(new IOException("SignalR receive loop ended."));
                handshakeReady?.TrySetException(new IOException("SignalR handshake was interrupted."));
            }
        }

        /// <summary>
        /// Until the handshake completes, the first record decides it: an "error" field rejects it,
        /// and a record without "type" accepts it. Records that carry a "type" before that are
        /// dropped. Afterwards, completions (type 3) resolve invocations, and invocations (type 1)
        /// become server events. Pings (type 6) and other types are ignored, and any exception is
        /// swallowed so one bad record does not stop the loop.
        /// </summary>
        private void ProcessMessage(string json)
        {
            try
            {
                Dictionary<string, object> message = DeserializeDictionary(json);
                if (message == null) return;
                if (handshakeReady != null && !handshakeReady.Task.IsCompleted)
                {
                    if (message.ContainsKey("error")) handshakeReady.TrySetException(new IOException("SignalR handshake rejected: " + message["error"]));
                    else if (!message.ContainsKey("type")) handshakeReady.TrySetResult(null);
                    return;
                }
                if (!message.ContainsKey("type")) return;

                int type = Convert.ToInt32(message["type"]);
                if (type == 3 && message.ContainsKey("invocationId"))
                {
                    string invId = message["invocationId"].ToString();
                    TaskCompletionSource<object> tcs;
                    lock (pendingLock)
                    {
                        pendingInvocations.TryGetValue(invId, out tcs);
                        if (tcs != null) pendingInvocations.Remove(invId);
                    }
                    if (tcs != null)
                    {
                        if (message.ContainsKey("error") && message["error"] != null)
                            tcs.TrySetException(new Exception(message["error"].ToString()));
                        else
                            tcs.TrySetResult(message.ContainsKey("result") ? message["result"] : null);
                    }
                }
                else if (type == 1 && message.ContainsKey("target"))
                {
                    string target = message["target"].ToString();
                    object[] args = null;
                    if (message.ContainsKey("arguments"))
                    {
                        // The serializer may give the argument list either as an array or as an
                        // ArrayList, so both shapes are handled.
                        if (message["arguments"] is object[] array) args = array;
                        else if (message["arguments"] is System.Collections.ArrayList list) args = list.ToArray();
                    }
                    // Server events are ignored while a local link is in use, because that link's
                    // events drive the session instead.
                    if (!IsLocal) HandleServerEvent(target, args);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles events from the server and from the local link. An end event clears the session
        /// with reason "remote"; the other events need a dictionary as their first argument.
        /// </summary>
        private void HandleServerEvent(string target, object[] args)
        {
            if (target == "Ended" || target == "SessionEnded") { ClearSession(true, "remote"); return; }
            if (args == null || args.Length == 0) return;

            if (args[0] is Dictionary<string, object> dict)
            {
                if (target == "Requested" || target == "IncomingRequest")
                {
                    var req = new IncomingRequest();
                    if (dict.ContainsKey("id")) req.SessionId = Guid.Parse(dict["id"].ToString());
                    else if (dict.ContainsKey("Id")) req.SessionId = Guid.Parse(dict["Id"].ToString());

                    if (dict.ContainsKey("ephemeralKey")) req.EphemeralKey = dict["ephemeralKey"].ToString();
                    else if (dict.ContainsKey("EphemeralKey")) req.EphemeralKey = dict["EphemeralKey"].ToString();

                    if (dict.ContainsKey("requested")) req.RequestedAccess = Convert.ToInt32(dict["requested"]);
                    else if (dict.ContainsKey("Requested")) req.RequestedAccess = Convert.ToInt32(dict["Requested"]);
                    else req.RequestedAccess = 7;

                    string attempt = Field(dict, "passwordAttempt", "PasswordAttempt");
                    // A boolean true serializes to "True" and matches here because the comparison
                    // ignores case.
                    req.PasswordAttempt = string.Equals(attempt, "true", StringComparison.OrdinalIgnoreCase);

                    string expiresText = Field(dict, "expiresAt", "ExpiresAt");
                    if (!string.IsNullOrEmpty(expiresText) &&
                        DateTimeOffset.TryParse(expiresText, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset expiresAt))
                        req.ExpiresAt = expiresAt;

                    if (dict.ContainsKey("requester"))
                    {
                        if (dict["requester"] is Dictionary<string, object> rd)
                        {
                            if (rd.ContainsKey("code")) req.RequesterCode = rd["code"].ToString();
                            else if (rd.ContainsKey("Code")) req.RequesterCode = rd["Code"].ToString();

                            if (rd.ContainsKey("hostname")) req.RequesterName = rd["hostname"].ToString();
                            else if (rd.ContainsKey("Hostname")) req.RequesterName = rd["Hostname"].ToString();
                        }
                    }
                    else if (dict.ContainsKey("Requester"))
                    {
                        if (dict["Requester"] is Dictionary<string, object> rd)
                        {
                            if (rd.ContainsKey("code")) req.RequesterCode = rd["code"].ToString();
                            else if (rd.ContainsKey("Code")) req.RequesterCode = rd["Code"].ToString();

                            if (rd.ContainsKey("hostname")) req.RequesterName = rd["hostname"].ToString();
                            else if (rd.ContainsKey("Hostname")) req.RequesterName = rd["Hostname"].ToString();
                        }
                    }

                    // Requests without a session id or an ephemeral key are dropped.
                    if (req.SessionId == Guid.Empty || string.IsNullOrWhiteSpace(req.EphemeralKey)) return;
                    lock (sessionGate)
                    {
                        // Only one request is handled at a time; a request that arrives while
                        // anything is in progress is ignored without a reply.
                        if (currentSessionId != Guid.Empty || waitingForRequest || pendingIncoming != null) return;
                        pendingIncoming = req;
                    }
                    OnIncomingRequest?.Invoke(req);
                }
                else if (target == "Answered")
                {
                    var ans = new SessionAnswerInfo();
                    if (dict.ContainsKey("id")) ans.Id = Guid.Parse(dict["id"].ToString());
                    else if (dict.ContainsKey("Id")) ans.Id = Guid.Parse(dict["Id"].ToString());

                    if (dict.ContainsKey("approved")) ans.Approved = Convert.ToBoolean(dict["approved"]);
                    else if (dict.ContainsKey("Approved")) ans.Approved = Convert.ToBoolean(dict["Approved"]);

                    if (dict.ContainsKey("ephemeralKey")) ans.EphemeralKey = dict["ephemeralKey"].ToString();
                    else if (dict.ContainsKey("EphemeralKey")) ans.EphemeralKey = dict["EphemeralKey"].ToString();

                    if (dict.ContainsKey("granted")) ans.Granted = Convert.ToInt32(dict["granted"]);
                    else if (dict.ContainsKey("Granted")) ans.Granted = Convert.ToInt32(dict["Granted"]);

                    ProcessAnswer(ans);
                }
                else if (target == "PasswordChallenge")
                {
                    // A missing id makes Guid.Parse throw FormatException, and ProcessMessage's
                    // catch drops the event.
                    var ans = new SessionAnswerInfo
                    {
                        Id = Guid.Parse(Field(dict, "id", "Id") ?? string.Empty),
                        EphemeralKey = Field(dict, "ephemeralKey", "EphemeralKey"),
                        Message = Field(dict, "message", "Message")
                    };
                    ProcessPasswordChallenge(ans);
                }
                else if (target == "Relayed" || target == "Packet")
                {
                    Guid session = Guid.Empty;
                    try
                    {
                        session = Guid.Parse(Field(dict, "sessionId", "SessionId") ?? string.Empty);
                        string kind = Field(dict, "kind", "Kind");
                        // Control kinds and "password" always reach the checks below. "frame"
                        // passes only for a browser viewer with bit 1. Any other kind needs its
                        // permission bit in viewerGranted; everything else is dropped before
                        // decoding.
                        if (kind != "preferences" && kind != "peerinfo" && kind != "password"
                            && !(kind == "frame" && browserViewer && !isHostMode && (viewerGranted & 1) != 0)
                            && (PacketPermission(kind) == 0 || (viewerGranted & PacketPermission(kind)) == 0)) return;
                        long seq = Convert.ToInt64(Field(dict, "sequence", "Sequence"), System.Globalization.CultureInfo.InvariantCulture);
                        byte[] nonce = Convert.FromBase64String(Field(dict, "nonce", "Nonce") ?? "");
                        byte[] ciphertext = Convert.FromBase64String(Field(dict, "ciphertext", "Ciphertext") ?? "");
                        byte[] tagBytes = Convert.FromBase64String(Field(dict, "tag", "Tag") ?? "");
                        // Ciphertext above 1,500,000 bytes is treated as a cryptographic failure
                        // and ends the session.
                        if (ciphertext.Length > 1500000) throw new CryptographicException("Packet exceeds server limit.");
                        byte[] content;
                        IncomingRequest passwordRequest = null;
                        lock (sessionGate)
                        {
                            if (currentCipher == null || currentSessionId == Guid.Empty || session != currentSessionId) return;
                            // A password reply is accepted only before activation, only after this
                            // host issued a challenge, only once, and only for the pending
                            // request's session.
                            bool passwordChallengeResponse = kind == "password" && !activeSession && passwordChallengeIssued && !passwordReceived
                                && pendingIncoming?.SessionId == session;
                            // While the host's Answer is in flight, a "preferences" packet of at
                            // most 2048 bytes from that viewer is accepted even though the session
                            // is not active yet.
                            bool acknowledgedHostReply = !activeSession && isHostMode && approvingHostSessionId == session
                                && pendingIncoming?.SessionId == session && kind == "preferences" && ciphertext.Length <= 2048;
                            // An inactive session drops every other packet, and an active session
                            // drops password packets.
                            if ((!activeSession && !passwordChallengeResponse && !acknowledgedHostReply)
                                || (activeSession && kind == "password")) return;
                            // Mirrors the 1024-byte limit that the sending side places on the
                            // password.
                            if (passwordChallengeResponse && ciphertext.Length > 1024) throw new CryptographicException("Password packet too large.");
                            content = currentCipher.Decrypt(session, seq, kind, nonce, ciphertext, tagBytes);
                            if (passwordChallengeResponse) { passwordReceived = true; passwordRequest = pendingIncoming; }
                            else if (isHostMode && kind == "preferences" && deferHostPreferences && content.Length <= 2048)
                            { deferredHostPreferences = content; return; }
                        }
                        if (passwordRequest != null)
                        {
                            string password;
                            // Strict UTF-8 decoding. The decrypted bytes are cleared whether or
                            // not decoding succeeds.
                            try { password = new UTF8Encoding(false, true).GetString(content); }
                            finally { Array.Clear(content, 0, content.Length); }
                            OnPasswordAttempt?.Invoke(passwordRequest, password);
                        }
                        else
                        {
                            // Received traffic is measured by serializing the packet dictionary
                            // again, not from the raw frame length.
                            OnTraffic?.Invoke(0, Encoding.UTF8.GetByteCount(Serialize(dict)));
                            OnSessionPacket?.Invoke(session, kind, content);
                            OnRelayedPacket?.Invoke(kind, content);
                        }
                    }
                    catch (CryptographicException) { EndSessionIfCurrentAsync(session); }
                    catch (FormatException) { }
                }
            }
        }

        /// <summary>
        /// Parks the answer while a request is in flight. Answers for the host side or for another
        /// session are ignored. A cipher error turns an approval into a denial with message
        /// "invalid-crypto", and a denial clears the session without raising OnSessionEnded.
        /// </summary>
        private void ProcessAnswer(SessionAnswerInfo answer)
        {
            lock (sessionGate)
            {
                if (waitingForRequest && currentSessionId == Guid.Empty) { earlyAnswer = answer; return; }
                if (isHostMode || answer.Id == Guid.Empty || answer.Id != currentSessionId) return;
            }

            if (answer.Approved)
            {
                // The server's granted bits are masked to the same 343 set that the viewer
                // requested.
                lock (sessionGate) viewerGranted = answer.Granted & 343;
                try { SetupViewerCipher(answer); }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentException)
                {
                    answer.Approved = false;
                    answer.Message = "invalid-crypto";
                }
            }
            if (!answer.Approved) ClearSession(false);
            OnAnswerReceived?.Invoke(answer);
        }

        /// <summary>
        /// Every 10 seconds it sends a SignalR ping (type 6) and a Heartbeat invocation. Two
        /// consecutive failures abort the socket, which ends the receive loop and leads the
        /// connection loop to reconnect. The loop stops as soon as another socket becomes current.
        /// </summary>
        private async Task PingLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            byte[] pingBytes = Encoding.UTF8.GetBytes($"{{\"type\":6}}{RecordSeparator}");
            int failures = 0;

            while (!token.IsCancellationRequested && ReferenceEquals(ws, socket) && socket.State == WebSocketState.Open)
            {
                try
                {
                    await Task.Delay(10000, token);
                    if (ReferenceEquals(ws, socket) && socket.State == WebSocketState.Open)
                    {
                        await SafeSocketSendAsync(pingBytes);
                        await InvokeAsync("Heartbeat");
                        failures = 0;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception) { if (++failures >= 2) { try { socket.Abort(); break; } catch { break; } } }
            }
        }

        public void Dispose()
        {
            // Runs only once. Later calls return at once.
            lock (sessionGate) { if (disposed) return; disposed = true; }
            cts?.Cancel();
            if (localSession != null)
                try { Task.Run(() => localSession.End()).Wait(1500); } catch (Exception) { }
            localListener?.Dispose();
            localSession?.Dispose();
            try { ws?.Abort(); ws?.Dispose(); } catch { }
            FailPending(new ObjectDisposedException(nameof(SignalRClient)));
            // The session is cleared without raising OnSessionEnded.
            ClearSession(false);
        }

        private static string LocalDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRelLite"); }
        }
        /// <summary>
        /// True whenever a local link object exists, open or not, which routes session operations
        /// through InvokeLocal.
        /// </summary>
        public bool IsLocal { get { return localSession != null; } }
        internal string LocalFingerprint { get { return localListener?.Fingerprint; } }
        internal string LocalListenerError { get; private set; }

        internal void EnableLocalListener(LiteIdentity localIdentity) => EnableLocalListenerAt(localIdentity, RenviRel.Local.LocalEndpoint.Port);
        /// <summary>
        /// Host side for direct connections. The first call starts a task that tries again every 2
        /// seconds to create the listener while none exists, for example after the port could not
        /// be bound. An accepted peer is admitted only when no session, request or local link is in
        /// progress; its data is then fed in as a "Requested" event.
        /// </summary>
        internal void EnableLocalListenerAt(LiteIdentity localIdentity, int port)
        {
            identity = localIdentity;
            // Creates the token source when StartAsync was never called, so NewSendDeadline works
            // for local-only use.
            if (cts == null) cts = new CancellationTokenSource();
            if (Interlocked.Exchange(ref localRetryStarted, 1) == 0)
                Task.Run(async () => { while (!disposed) { await Task.Delay(2000); if (!disposed && localListener == null) EnableLocalListenerAt(localIdentity, port); } });
            if (localListener != null) return;
            try
            {
                localListener = new RenviRel.Local.LocalListener(LocalDirectory, port);
                LocalListenerError = null;
                localListener.Accepted += peer =>
                {
                    var link = new RenviRel.Local.LocalSession(peer, RenviRel.Local.LocalDevice.Create(identity.PublicKeyBase64, DeviceCode), true);
                    AttachLocal(link);
                    link.Admit = (candidate, data) =>
                    {
                        lock (sessionGate)
                        {
                            // The busy check and the claim of localSession happen under one lock,
                            // so two peers cannot both be admitted.
                            if (disposed || localSession != null || currentSessionId != Guid.Empty || waitingForRequest || pendingIncoming != null) return false;
                            localSession = candidate;
                        }
                        HandleLocalEvent("Requested", data);
                        return true;
                    };
                };
            }
            catch (Exception ex) { LocalListenerError = "پورت ۹۰۹۰ در دسترس نیست: " + ex.Message; }
        }

        internal Task StartLocalAsync(System.Net.IPAddress address, LiteIdentity localIdentity, Func<string, Task<bool>> confirm)
        { return StartLocalAt(address, localIdentity, confirm, RenviRel.Local.LocalEndpoint.Port); }
        /// <summary>
        /// Viewer side of a direct connection. The peer's fingerprint is checked through LocalTrust
        /// with the caller's confirm callback before the link starts. The device code is derived
        /// from the public key alone, and the client is then reported as registered.
        /// </summary>
        internal async Task StartLocalAt(System.Net.IPAddress address, LiteIdentity localIdentity, Func<string, Task<bool>> confirm, int port)
        {
            identity = localIdentity; viewerOnly = true;
            if (cts == null) cts = new CancellationTokenSource();
            var peer = await RenviRel.Local.LocalPeer.Connect(address, fingerprint =>
                RenviRel.Local.LocalTrust.Verify(LocalDirectory, address, fingerprint, confirm), cts.Token, port);
            var link = new RenviRel.Local.LocalSession(peer, RenviRel.Local.LocalDevice.Create(identity.PublicKeyBase64, null), false);
            localSession = link; AttachLocal(link); link.Start();
            DeviceCode = RenviRel.Local.LocalDevice.Create(identity.PublicKeyBase64, null).Code;
            registered = true; OnRegistered?.Invoke(DeviceCode);
        }

        private void AttachLocal(RenviRel.Local.LocalSession link)
        {
            // Events from a link that is no longer the current one are ignored.
            link.Received += (name, data) => { if (localSession == link) HandleLocalEvent(name, data); };
            // Only the current link's closing clears its session, with reason "network".
            link.Closed += () => { lock (sessionGate) { if (localSession != link) return; localSession = null; } ClearSession(true, "network"); };
        }
        private void HandleLocalEvent(string name, byte[] data)
        {
            // "Permissions" can only narrow the grant: for example, 343 & 7 = 7.
            if (name == "Permissions") { lock (sessionGate) viewerGranted &= RenviRel.Local.LocalJson.Read<int>(data); return; }
            // "Ended" carries no payload; it reaches HandleServerEvent with null arguments, whose
            // end branch needs none.
            var dict = name == "Ended" ? null : DeserializeDictionary(Encoding.UTF8.GetString(data));
            HandleServerEvent(name, dict == null ? null : new object[] { dict });
        }
        /// <summary>
        /// Only these five operations are routed locally; Challenge, Register, Heartbeat and
        /// GetNearbyDevices still go to the server.
        /// </summary>
        private static bool IsLocalOperation(string target) => target == "Request" || target == "Answer" || target == "PasswordChallenge" || target == "Relay" || target == "End";
        private async Task<object> InvokeLocal(string target, object[] args)
        {
            var link = localSession ?? throw new IOException("اتصال محلی قطع شده است.");
            switch (target)
            {
                // The arguments follow RequestConnectionAsync's order: args[1] holds the
                // permissions, args[2] the ephemeral key and args[3] the password flag. args[0],
                // the target code, is not passed to the link.
                case "Request": return (await link.Request((string)args[2], Convert.ToInt32(args[1]), Convert.ToBoolean(args[3]))).ToString();
                case "PasswordChallenge": await link.PasswordChallenge((Guid)args[0], (string)args[1]); return null;
                case "Answer":
                    // Unpacks the dictionary built by AnswerRequestAsync.
                    var answer = (Dictionary<string, object>)args[0];
                    return await link.Answer(Guid.Parse(answer["id"].ToString()), Convert.ToBoolean(answer["approved"]),
                        Convert.ToInt32(answer["granted"]), (string)answer["ephemeralKey"], (string)answer["message"]);
                case "Relay": await link.Relay(Encoding.UTF8.GetBytes(Serialize(args[0]))); return null;
                case "End": await link.End(); return null;
                default: throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Both native-proxy helpers throw IOException when no local link exists.
        /// </summary>
        internal void BindLocalNative(int port) => (localSession ?? throw new IOException("اتصال محلی قطع شد.")).AllowNative(port);
        internal int OpenLocalNativeProxy() => (localSession ?? throw new IOException("اتصال محلی قطع شد.")).OpenNativeProxy();

    }
}
