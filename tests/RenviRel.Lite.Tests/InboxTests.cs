using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace RenviRel.Lite.Tests
{
    public class InboxTests
    {
        readonly string folder = Support.TempDir();
        readonly SessionFileInbox inbox = new SessionFileInbox();
        static string Sha(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>In-order chunks of at most 64 KiB commit the file byte for byte once its hash checks; an empty file too.</summary>
        [Theory]
        [InlineData(100000)]
        [InlineData(0)]
        public void InOrderChunksCommitTheVerifiedFile(int size)
        {
            var data = new byte[size]; new Random(size).NextBytes(data);
            string target = Path.Combine(folder, "received.bin");
            inbox.Approve("t1", size, target, Sha(data));
            for (int offset = 0; ;)
            {
                byte[] chunk = new byte[Math.Min(65536, size - offset)]; Array.Copy(data, offset, chunk, 0, chunk.Length);
                bool last = offset + chunk.Length == size;
                Assert.Equal(last, inbox.Accept("t1", offset, size, chunk, last));
                offset += chunk.Length; if (last) break;
            }
            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.Single(Directory.GetFiles(folder));
        }

        /// <summary>Each refused chunk throws, discards the partial file and frees the inbox.</summary>
        [Theory]
        [InlineData("offset")]
        [InlineData("total")]
        [InlineData("last")]
        [InlineData("hash")]
        public void RefusedChunkLeavesNoFile(string fault)
        {
            var data = new byte[1000]; new Random(1).NextBytes(data);
            string target = Path.Combine(folder, "received.bin");
            var whole = new byte[2000]; data.CopyTo(whole, 0); data.CopyTo(whole, 1000);
            inbox.Approve("t1", 2000, target, Sha(fault == "hash" ? data : whole));
            Assert.False(inbox.Accept("t1", 0, 2000, data, false));
            // The second chunk would complete the file but for the fault; "last" sends half of it flagged last.
            Assert.Throws<IOException>(() => inbox.Accept("t1", fault == "offset" ? 999 : 1000, fault == "total" ? 2001 : 2000, fault == "last" ? new byte[500] : data, true));
            Assert.Empty(Directory.GetFiles(folder));
            Assert.False(inbox.Busy);
        }
    }
}
