using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RenviRel.Local;
using Xunit;

namespace RenviRel.Lite.Tests
{
    /// <summary>A direct connection by IP: the link between a host and a viewer SignalRClient, and the trust kept for it.</summary>
    public class LocalTests
    {
        static async Task<T> Within<T>(Task<T> task) { Assert.Same(task, await Task.WhenAny(task, Task.Delay(20000))); return await task; }
        /// <summary>Port 9090 may belong to another instance on a shared machine.</summary>
        internal static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }

        /// <summary>
        /// The viewer checks the host's certificate fingerprint, is admitted on approval, chat goes
        /// both ways over the link, and an end from the viewer ends the host's session too.
        /// </summary>
        [Fact]
        public async Task DirectSessionCarriesChatBothWaysAndEndsBoth()
        {
            int port = FreePort();
            string viewerData = Support.FreshData(); var viewerIdentity = new LiteIdentity();
            Support.FreshData(); var hostIdentity = new LiteIdentity();
            using (var host = new SignalRClient())
            using (var viewer = new SignalRClient())
            {
                host.EnableLocalListenerAt(hostIdentity, port);
                Assert.Null(host.LocalListenerError);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", viewerData);
                var prompts = new List<string>(); var incoming = new TaskCompletionSource<IncomingRequest>();
                var atHost = new TaskCompletionSource<string>(); var atViewer = new TaskCompletionSource<string>(); var ended = new TaskCompletionSource<bool>();
                host.OnIncomingRequest += request => incoming.TrySetResult(request);
                host.OnSessionPacket += (id, kind, data) => atHost.TrySetResult(kind + " " + Encoding.UTF8.GetString(data));
                viewer.OnSessionPacket += (id, kind, data) => atViewer.TrySetResult(kind + " " + Encoding.UTF8.GetString(data));
                host.OnSessionEnded += () => ended.TrySetResult(true);
                // The viewer's session opens when the host's answer arrives, which may follow the request's return.
                var answered = new TaskCompletionSource<bool>(); viewer.OnAnswerReceived += answer => answered.TrySetResult(answer.Approved);

                await viewer.StartLocalAt(IPAddress.Loopback, viewerIdentity, prompt => { prompts.Add(prompt); return Task.FromResult(true); }, port);
                Assert.Contains(host.LocalFingerprint, Assert.Single(prompts));
                Task<Guid> requested = viewer.RequestConnectionAsync(IPAddress.Loopback.ToString());
                IncomingRequest request = await Within(incoming.Task);
                Assert.True(await host.AnswerRequestAsync(request, true));
                Assert.Equal(request.SessionId, await Within(requested));
                Assert.True(await Within(answered.Task));
                Assert.True(viewer.IsLocal && host.IsLocal && viewer.SessionActive && host.SessionActive);

                await viewer.SendForSessionAsync(viewer.CurrentSessionId, "chat", Encoding.UTF8.GetBytes("سلام"));
                Assert.Equal("chat سلام", await Within(atHost.Task));
                await host.SendForSessionAsync(host.CurrentSessionId, "chat", Encoding.UTF8.GetBytes("درود"));
                Assert.Equal("chat درود", await Within(atViewer.Task));

                await viewer.EndCurrentSessionAsync();
                Assert.True(await Within(ended.Task));
                Assert.False(viewer.SessionActive || host.SessionActive);
            }
        }

        /// <summary>
        /// A first-seen fingerprint is asked about and kept only when accepted; the same one then
        /// passes silently, and a changed one is asked about as a changed certificate and, refused,
        /// leaves the known one in place.
        /// </summary>
        [Fact]
        public async Task TrustAsksOnFirstSightAndOnChange()
        {
            string folder = Support.TempDir(); IPAddress address = IPAddress.Parse("192.168.1.20");
            var prompts = new List<string>(); bool accept = false;
            Func<string, Task<bool>> confirm = prompt => { prompts.Add(prompt); return Task.FromResult(accept); };
            Assert.False(await LocalTrust.Verify(folder, address, "AA:01", confirm));
            Assert.Empty(Directory.GetFiles(folder));
            accept = true;
            Assert.True(await LocalTrust.Verify(folder, address, "AA:01", confirm));
            Assert.True(await LocalTrust.Verify(folder, address, "AA:01", confirm));
            Assert.Equal(2, prompts.Count);
            Assert.StartsWith("اولین اتصال مستقیم به 192.168.1.20", prompts[1]);
            accept = false;
            Assert.False(await LocalTrust.Verify(folder, address, "BB:02", confirm));
            Assert.StartsWith("گواهی دستگاه تغییر کرده است: 192.168.1.20", prompts[2]);
            Assert.Contains("BB:02", prompts[2]);
            Assert.True(await LocalTrust.Verify(folder, address, "AA:01", confirm));
            Assert.Equal(3, prompts.Count);
        }
    }
}
