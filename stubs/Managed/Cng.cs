// Stand-in for the CNG elliptic-curve types of System.Core (CngKey, ECDsaCng, ECDiffieHellmanCng):
// Mono's throw NotImplementedException or are missing. Only P-256 and the members RenviRel Lite
// calls, with BouncyCastle doing the arithmetic. CngAlgorithm, CngKeyBlobFormat and the creation
// parameters stay Mono's.
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        static readonly ECDomainParameters P256 = new ECDomainParameters(SecNamedCurves.GetByOid(SecObjectIdentifiers.SecP256r1));
        internal readonly CngAlgorithm Algorithm; internal readonly ECPublicKeyParameters Public;
        ECPrivateKeyParameters secret; readonly bool exportable;
        CngKey(CngAlgorithm algorithm, ECPublicKeyParameters publicKey, ECPrivateKeyParameters privateKey, bool exportable)
        { Algorithm = algorithm; Public = publicKey; secret = privateKey; this.exportable = exportable; }

        /// <summary>Only ephemeral keys (a null name): the callers keep the private blob themselves.</summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            IsEcdsa(algorithm);
            if (keyName != null) throw new PlatformNotSupportedException("Named CNG keys are not kept here.");
            var generator = new ECKeyPairGenerator(); generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            bool plain = creationParameters != null && (creationParameters.ExportPolicy.GetValueOrDefault() & CngExportPolicies.AllowPlaintextExport) != 0;
            return new CngKey(algorithm, (ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private, plain);
        }

        /// <summary>
        /// EccPublicBlob is CNG's: magic ("ECS1" ECDSA, "ECK1" ECDH), int32 32, X, Y. The private
        /// blob is the same with "ECS2"/"ECK2" and D appended, so it stays readable by this class only.
        /// </summary>
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (keyBlob == null) throw new ArgumentNullException("keyBlob");
            bool whole = format == CngKeyBlobFormat.GenericPrivateBlob;
            if (!whole && format != CngKeyBlobFormat.EccPublicBlob) throw new NotSupportedException("Unsupported key blob format: " + format);
            if (keyBlob.Length != (whole ? 104 : 72) || keyBlob[0] != 'E' || keyBlob[1] != 'C' || keyBlob[3] != (whole ? '2' : '1') || BitConverter.ToInt32(keyBlob, 4) != 32)
                throw new CryptographicException("Invalid P-256 key blob.");
            CngAlgorithm algorithm = keyBlob[2] == 'S' ? CngAlgorithm.ECDsaP256 : keyBlob[2] == 'K' ? CngAlgorithm.ECDiffieHellmanP256 : null;
            if (algorithm == null) throw new CryptographicException("Invalid P-256 key blob magic.");
            try
            {
                // The public key constructor checks that the point lies on the curve.
                var point = P256.Curve.CreatePoint(new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32));
                var publicKey = new ECPublicKeyParameters(point, P256);
                ECPrivateKeyParameters privateKey = null;
                if (whole)
                {
                    privateKey = new ECPrivateKeyParameters(new BigInteger(1, keyBlob, 72, 32), P256);
                    if (!P256.G.Multiply(privateKey.D).Normalize().Equals(point.Normalize())) throw new CryptographicException("P-256 private key does not match its public key.");
                }
                return new CngKey(algorithm, publicKey, privateKey, true);
            }
            catch (ArgumentException error) { throw new CryptographicException("Invalid P-256 key: " + error.Message); }
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            bool whole = format == CngKeyBlobFormat.GenericPrivateBlob;
            if (!whole && format != CngKeyBlobFormat.EccPublicBlob) throw new NotSupportedException("Unsupported key blob format: " + format);
            if (whole && !exportable) throw new CryptographicException("The private key is not exportable.");
            var blob = new byte[whole ? 104 : 72];
            blob[0] = (byte)'E'; blob[1] = (byte)'C'; blob[2] = (byte)(IsEcdsa(Algorithm) ? 'S' : 'K'); blob[3] = (byte)(whole ? '2' : '1'); blob[4] = 32;
            var q = Public.Q.Normalize();
            BigIntegers.AsUnsignedByteArray(q.AffineXCoord.ToBigInteger(), blob, 8, 32);
            BigIntegers.AsUnsignedByteArray(q.AffineYCoord.ToBigInteger(), blob, 40, 32);
            if (whole) BigIntegers.AsUnsignedByteArray(Secret.D, blob, 72, 32);
            return blob;
        }

        /// <summary>True for ECDSA, false for ECDH; any other algorithm is refused.</summary>
        internal static bool IsEcdsa(CngAlgorithm algorithm)
        {
            if (algorithm == CngAlgorithm.ECDsaP256) return true;
            if (algorithm == CngAlgorithm.ECDiffieHellmanP256) return false;
            throw new NotSupportedException("Only P-256 keys are supported: " + algorithm);
        }

        internal ECPrivateKeyParameters Secret { get { if (secret == null) throw new CryptographicException("The key has no private part or was disposed."); return secret; } }

        public void Dispose() { secret = null; }
    }

    public sealed class ECDsaCng : IDisposable
    {
        CngKey key;
        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;
        public ECDsaCng(CngKey key)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (!CngKey.IsEcdsa(key.Algorithm)) throw new ArgumentException("ECDsaCng needs an ECDSA key.", "key");
            this.key = key;
        }
        /// <summary>IEEE P1363 form (r || s, 64 bytes), which is what CNG gives, not DER.</summary>
        public byte[] SignData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (key == null) throw new ObjectDisposedException("ECDsaCng");
            var signer = SignerUtilities.GetSigner(HashAlgorithm.Algorithm + "withPLAIN-ECDSA");
            signer.Init(true, new ParametersWithRandom(key.Secret, new SecureRandom()));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }
        public void Dispose() { if (key != null) { key.Dispose(); key = null; } }
    }

    /// <summary>Only the hash derivation, the one the session cipher asks for.</summary>
    public enum ECDiffieHellmanKeyDerivationFunction { Hash }

    public sealed class ECDiffieHellmanCng : IDisposable
    {
        public CngKey Key { get; private set; }
        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction { get; set; } = ECDiffieHellmanKeyDerivationFunction.Hash;
        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;
        public ECDiffieHellmanCng(CngKey key)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (CngKey.IsEcdsa(key.Algorithm)) throw new ArgumentException("ECDiffieHellmanCng needs an ECDH key.", "key");
            Key = key;
        }
        /// <summary>CNG's hash derivation with no prepend or append: the digest of the X coordinate of the shared point.</summary>
        public byte[] DeriveKeyMaterial(CngKey otherPartyPublicKey)
        {
            if (otherPartyPublicKey == null) throw new ArgumentNullException("otherPartyPublicKey");
            if (Key == null) throw new ObjectDisposedException("ECDiffieHellmanCng");
            if (CngKey.IsEcdsa(otherPartyPublicKey.Algorithm)) throw new ArgumentException("The peer key is not an ECDH key.", "otherPartyPublicKey");
            var agreement = new ECDHBasicAgreement(); agreement.Init(Key.Secret);
            byte[] shared = BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(otherPartyPublicKey.Public));
            try
            {
                var digest = DigestUtilities.GetDigest(HashAlgorithm.Algorithm);
                var result = new byte[digest.GetDigestSize()];
                digest.BlockUpdate(shared, 0, shared.Length); digest.DoFinal(result, 0);
                return result;
            }
            finally { Array.Clear(shared, 0, shared.Length); }
        }
        public void Dispose() { if (Key != null) { Key.Dispose(); Key = null; } }
    }
}
