using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using RenviRel.Local;

namespace RenviRel.Lite {
    /// <summary>
    /// Both ends of a direct link inside one process, for the local-route smoke: an ephemeral
    /// listener, a viewer that trusts exactly its certificate, and a request the host approves
    /// with screen, mouse and keyboard, so the native tunnel runs as it does between two devices.
    /// </summary>
    internal sealed class LiteLocalSmokeBridge : IDisposable {
        readonly LocalListener listener; LocalSession host, viewer;
        LiteLocalSmokeBridge(LocalListener listener) { this.listener = listener; }

        internal static async Task<LiteLocalSmokeBridge> Create(string folder) {
            LiteLocalSmokeBridge bridge = new LiteLocalSmokeBridge(new LocalListener(folder, 0));
            try {
                // The key only derives a device code here; no signature is ever asked of it.
                string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                LocalDevice device = LocalDevice.Create(key);
                TaskCompletionSource<LocalSession> admitted = new TaskCompletionSource<LocalSession>(TaskCreationOptions.RunContinuationsAsynchronously);
                TaskCompletionSource<bool> answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Connect's probe handshake is accepted too; its session never requests and ends with its peer.
                bridge.listener.Accepted += peer => new LocalSession(peer, device, true).Admit = (candidate, data) => admitted.TrySetResult(candidate);
                string fingerprint = bridge.listener.Fingerprint;
                LocalPeer link = await LocalPeer.Connect(IPAddress.Loopback, offered => Task.FromResult(offered == fingerprint), CancellationToken.None, bridge.listener.Port).ConfigureAwait(false);
                bridge.viewer = new LocalSession(link, device, false);
                bridge.viewer.Received += (name, data) => { if (name == "Answered") answered.TrySetResult(true); };
                bridge.viewer.Start();
                Guid id = await bridge.viewer.Request(key, 7, false).ConfigureAwait(false);
                bridge.host = await Within(admitted.Task, "local admission").ConfigureAwait(false);
                if (!await bridge.host.Answer(id, true, 7, key, null).ConfigureAwait(false)) throw new InvalidOperationException("Local smoke request could not be approved.");
                await Within(answered.Task, "local approval").ConfigureAwait(false);
                return bridge;
            } catch { bridge.Dispose(); throw; }
        }

        static async Task<T> Within<T>(Task<T> task, string step) {
            if (await Task.WhenAny(task, Task.Delay(20000)).ConfigureAwait(false) != task) throw new TimeoutException("Timed out waiting for " + step);
            return await task.ConfigureAwait(false);
        }

        internal void Bind(int port) { host.AllowNative(port); }
        internal int Proxy() { return viewer.OpenNativeProxy(); }

        public void Dispose() { viewer?.Dispose(); host?.Dispose(); listener.Dispose(); }
    }
}
