using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RenviRel.Lite.Tests
{
    [Collection("signaling")]
    public class SignalRTests
    {
        static async Task<SignalRClient> Registered(bool viewerOnly)
        {
            Support.FreshData();
            var client = new SignalRClient(); var code = new TaskCompletionSource<string>();
            client.OnRegistered += value => code.TrySetResult(value);
            await client.StartAsync(SignalingFixture.Url, new LiteIdentity(), viewerOnly);
            Assert.Same(code.Task, await Task.WhenAny(code.Task, Task.Delay(20000)));
            return client;
        }

        /// <summary>Two users (two data folders) get two codes; a request for a code nobody holds fails and leaves the viewer free to request again.</summary>
        [Fact]
        public async Task TwoIdentitiesTwoCodesAndUnknownCodeRefused()
        {
            using (SignalRClient host = await Registered(false))
            using (SignalRClient viewer = await Registered(true))
            {
                Assert.NotEqual(host.DeviceCode, viewer.DeviceCode);
                var incoming = new TaskCompletionSource<IncomingRequest>();
                host.OnIncomingRequest += request => incoming.TrySetResult(request);
                Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => viewer.RequestConnectionAsync("999999999"));
                Assert.Contains("پیدا نشد", refused.Message);
                Guid session = await viewer.RequestConnectionAsync(host.DeviceCode);
                Assert.Same(incoming.Task, await Task.WhenAny(incoming.Task, Task.Delay(10000)));
                Assert.Equal(session, incoming.Task.Result.SessionId);
                Assert.Equal(viewer.DeviceCode, incoming.Task.Result.RequesterCode);
            }
        }

        /// <summary>A client whose server loop runs and that then opens a direct link stops that loop when it is disposed.</summary>
        [Fact]
        public async Task DisposeAfterADirectLinkStopsTheServerLoop()
        {
            int port = LocalTests.FreePort();
            Support.FreshData();
            using (var host = new SignalRClient())
            {
                host.EnableLocalListenerAt(new LiteIdentity(), port);
                SignalRClient viewer = await Registered(true);
                await viewer.StartLocalAt(IPAddress.Loopback, new LiteIdentity(), prompt => Task.FromResult(true), port);
                var loop = (Task)typeof(SignalRClient).GetField("connectionLoop", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(viewer);
                viewer.Dispose();
                Assert.True(loop.Wait(10000), "the server loop outlived Dispose");
            }
        }

        /// <summary>A listener whose port is taken at first opens on that same port once it is free.</summary>
        [Fact]
        public void ListenerRetriesOnTheRequestedPort()
        {
            int port = LocalTests.FreePort();
            Support.FreshData();
            var taken = new TcpListener(IPAddress.Any, port); taken.Start();
            using (var host = new SignalRClient())
            {
                host.EnableLocalListenerAt(new LiteIdentity(), port);
                Assert.NotNull(host.LocalListenerError);
                taken.Stop();
                Assert.True(SpinWait.SpinUntil(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 10000), "no listener on the requested port");
            }
        }
    }
}
