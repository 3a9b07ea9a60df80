using System;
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
    }
}
