extern alias lite;
using System;
using System.Security.Cryptography;
using Xunit;
// The exe's CNG stand-ins share their full names with System.Core's.
using CngKey = lite::System.Security.Cryptography.CngKey;
using Ecdh = lite::System.Security.Cryptography.ECDiffieHellmanCng;

namespace RenviRel.Lite.Tests
{
    public class CipherTests
    {
        static readonly byte[] Data = { 1, 2, 3, 4, 5 };
        readonly Guid session = Guid.NewGuid();
        readonly LiteSessionCipher host, viewer;

        public CipherTests()
        {
            Ecdh hostKey = NewKey(), viewerKey = NewKey();
            host = new LiteSessionCipher(hostKey, LiteIdentity.ExportEcdhPublicKey(viewerKey), session, true);
            viewer = new LiteSessionCipher(viewerKey, LiteIdentity.ExportEcdhPublicKey(hostKey), session, false);
        }
        static Ecdh NewKey()
        {
            return new Ecdh(CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, null, new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport }));
        }

        [Fact]
        public void PacketCrossesEachWayOnceAndItsReplayIsRefused()
        {
            long seq; byte[] nonce, tag;
            byte[] sealedData = viewer.Encrypt(session, "input", Data, out seq, out nonce, out tag);
            Assert.Equal(Data, host.Decrypt(session, seq, "input", nonce, sealedData, tag));
            Assert.Throws<CryptographicException>(() => host.Decrypt(session, seq, "input", nonce, sealedData, tag));
            sealedData = host.Encrypt(session, "frame", Data, out seq, out nonce, out tag);
            Assert.Equal(Data, viewer.Decrypt(session, seq, "frame", nonce, sealedData, tag));
        }

        /// <summary>A packet read under another kind or session, or with a changed tag, is refused and does not move the replay window.</summary>
        [Theory]
        [InlineData("kind")]
        [InlineData("session")]
        [InlineData("tag")]
        public void AlteredPacketIsRefusedAndGenuineOneStillAccepted(string fault)
        {
            long seq; byte[] nonce, tag;
            byte[] sealedData = viewer.Encrypt(session, "input", Data, out seq, out nonce, out tag);
            byte[] badTag = (byte[])tag.Clone(); badTag[0] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => host.Decrypt(fault == "session" ? Guid.NewGuid() : session, seq,
                fault == "kind" ? "clipboard" : "input", nonce, sealedData, fault == "tag" ? badTag : tag));
            Assert.Equal(Data, host.Decrypt(session, seq, "input", nonce, sealedData, tag));
        }
    }
}
