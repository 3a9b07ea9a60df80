using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace RenviRel.Lite.Tests
{
    public class UpdaterTests
    {
        static readonly Uri Feed = new Uri("https://updates.test/api/lite-update");
        // The built exe is a real package: product "RenviRel Lite", file version 1.4.0.0.
        static readonly byte[] Package = File.ReadAllBytes(Path.Combine(Support.Repo, "bin/Debug/net48/RenviRel Lite.exe"));
        readonly string folder = Support.TempDir();
        readonly List<string> launched = new List<string>();

        sealed class Server : HttpMessageHandler
        {
            internal Func<HttpRequestMessage, HttpResponseMessage> Answer;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { return Task.FromResult(Answer(request)); }
        }

        /// <summary>Serves the feed and the package (the package URL redirecting to itself for "redirects"), runs one check, and gives what it threw.</summary>
        async Task<Exception> Check(string fault)
        {
            string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(fault == "hash" ? new byte[1] : Package)).Replace("-", "");
            string feed = new JavaScriptSerializer().Serialize(new
            {
                Enabled = fault != "disabled", Version = fault == "same" ? "1.3.0" : "1.4.0", Sha256 = hash,
                Url = fault == "http" ? "http://updates.test/RenviRel.lite.exe" : fault == "zip" ? "RenviRel.lite.zip" : "RenviRel.lite.exe"
            });
            var server = new Server { Answer = request => request.RequestUri == Feed ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(feed) }
                : fault == "redirects" ? new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = request.RequestUri } }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) } };
            using (var updater = new LiteReleaseUpdater(() => true, () => new Version(1, 3, 0), () => folder, _ => { }, launched.Add, server, Feed))
                return await Record.ExceptionAsync(() => updater.CheckOnce(CancellationToken.None));
        }

        [Fact]
        public async Task NewerVerifiedReleaseIsKeptAndLaunched()
        {
            Assert.Null(await Check(null));
            string kept = Path.Combine(folder, "RenviRel.lite.1.4.0.exe");
            Assert.Equal(new[] { kept }, launched);
            Assert.Equal(Package, File.ReadAllBytes(kept));
        }

        [Theory]
        [InlineData("disabled", false)]
        [InlineData("same", false)]
        [InlineData("hash", true)]
        [InlineData("http", true)]
        [InlineData("zip", true)]
        [InlineData("redirects", true)]
        public async Task RefusedReleaseIsNeverLaunched(string fault, bool invalid)
        {
            Exception error = await Check(fault);
            if (invalid) Assert.IsType<InvalidDataException>(error); else Assert.Null(error);
            Assert.Empty(launched);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
