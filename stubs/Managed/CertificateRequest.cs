// Stand-in for System.Core's CertificateRequest (Mono's throws PlatformNotSupportedException):
// an RSA self-signed certificate built by BouncyCastle, with only what LocalEndpoint calls.
using System.Collections.ObjectModel;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates
{
    public sealed class CertificateRequest
    {
        readonly string subject; readonly RSA key; readonly HashAlgorithmName hash;
        public Collection<X509Extension> CertificateExtensions { get; } = new Collection<X509Extension>();
        public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (subjectName == null) throw new ArgumentNullException("subjectName");
            if (key == null) throw new ArgumentNullException("key");
            if (padding != RSASignaturePadding.Pkcs1) throw new NotSupportedException("Only PKCS#1 v1.5 signatures are supported.");
            subject = subjectName; this.key = key; hash = hashAlgorithm;
        }

        /// <summary>
        /// The certificate comes back through a PKCS#12 whose key is sealed with SHA1/3DES: Mono's
        /// btls reads no other, and the certificate it loads then carries the private key.
        /// </summary>
        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            var pair = DotNetUtilities.GetRsaKeyPair(key);
            var name = new X509Name(subject);
            var generator = new X509V3CertificateGenerator();
            var random = new SecureRandom();
            // A positive 64-bit serial, as .NET's own request uses 8 random bytes.
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(name); generator.SetSubjectDN(name);
            generator.SetNotBefore(notBefore.UtcDateTime); generator.SetNotAfter(notAfter.UtcDateTime);
            generator.SetPublicKey(pair.Public);
            foreach (X509Extension extension in CertificateExtensions) generator.AddExtension(extension.Oid.Value, extension.Critical, Asn1Object.FromByteArray(extension.RawData));
            var certificate = generator.Generate(new Asn1SignatureFactory(hash.Name + "WITHRSA", pair.Private, random));
            var store = new Pkcs12StoreBuilder().SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            var entry = new X509CertificateEntry(certificate);
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { entry });
            using (var output = new MemoryStream())
            {
                store.Save(output, new char[0], random);
                return new SelfSigned(output.ToArray());
            }
        }

        /// <summary>
        /// Windows exports a PKCS#12 without a password that reads back with none. Mono's own export
        /// can't stand in: it writes a key number a byte shorter than usual (d, dP, dQ or qInv) with a
        /// leading zero, which btls then refuses (one key in about a hundred). So the PKCS#12 built
        /// here, with an empty password that reads back with none, is what Export gives, and Dispose
        /// clears it.
        /// </summary>
        sealed class SelfSigned : X509Certificate2
        {
            readonly byte[] pfx;
            internal SelfSigned(byte[] pfx) : base(pfx, "", X509KeyStorageFlags.Exportable) { this.pfx = pfx; }
            public override byte[] Export(X509ContentType contentType)
            { return contentType == X509ContentType.Pkcs12 ? (byte[])pfx.Clone() : base.Export(contentType); }
            protected override void Dispose(bool disposing) { Array.Clear(pfx, 0, pfx.Length); base.Dispose(disposing); }
        }
    }
}
