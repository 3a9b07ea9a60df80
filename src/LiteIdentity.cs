/*
 * Keeps a per-user P-256 ECDSA signing key and a persistent random identifier in the local AppData
 * folder, and signs challenges with the key. The constructor first loads or creates the
 * identifier. It then loads the key from its DPAPI-protected file, migrates an older unprotected
 * blob, or creates and stores a new key, in that order. Finally it publishes the public key as
 * base64 SPKI. The same SPKI header is used to export and import ECDH P-256 public keys.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace RenviRel.Lite;

/// <summary>Client-generated P-256 signing identity, kept under current-user DPAPI protection.</summary>
public sealed class LiteIdentity : IDisposable
{
    private readonly ECDsaCng dsa;
    public string PublicKeyBase64 { get; private set; }
    public string HardwareId { get; private set; }

    public LiteIdentity()
    {
        // Lite uses one identity directory per Windows user in the local AppData folder.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenviRelLite");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "identity.bin");
        string protectedPath = Path.Combine(dir, "identity.dpapi");
        string hwidPath = Path.Combine(dir, "hwid.txt");

        if (File.Exists(hwidPath))
        {
            HardwareId = File.ReadAllText(hwidPath).Trim();
        }
        
        // A stored identifier is kept only if it is exactly 64 hex characters. Otherwise a new one
        // is the uppercase hex SHA-256 of machine name, user name and a random GUID, so it changes
        // on each regeneration and is not read from hardware.
        if (string.IsNullOrEmpty(HardwareId) || HardwareId.Length != 64 || !IsHex(HardwareId))
        {
            using (var sha = SHA256.Create())
            {
                string raw = Environment.MachineName + "_" + Environment.UserName + "_" + Guid.NewGuid().ToString("N");
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var hex = new StringBuilder(64);
                foreach(byte b in bytes) hex.Append(b.ToString("X2"));
                HardwareId = hex.ToString();
            }
            File.WriteAllText(hwidPath, HardwareId);
        }

        // Plaintext export lets SaveProtectedKey export the private blob for DPAPI. These
        // parameters are used only when a new key is created.
        var parameters = new CngKeyCreationParameters
        {
            ExportPolicy = CngExportPolicies.AllowPlaintextExport,
            KeyUsage = CngKeyUsages.Signing
        };
        CngKey key = null;
        // When both files exist, the protected copy wins and the plaintext file is deleted. A
        // protected file that fails to decrypt or import throws rather than falling back to a new
        // key.
        if (File.Exists(protectedPath))
        {
            byte[] blob = LocalDpapi.Unprotect(File.ReadAllBytes(protectedPath));
            try { key = CngKey.Import(blob, CngKeyBlobFormat.GenericPrivateBlob); }
            finally { Array.Clear(blob, 0, blob.Length); }
            if (File.Exists(path)) File.Delete(path);
        }
        else if (File.Exists(path))
        {
            // Move a legacy unprotected key blob into DPAPI storage.
            byte[] legacy = File.ReadAllBytes(path);
            try { key = CngKey.Import(legacy, CngKeyBlobFormat.GenericPrivateBlob); SaveProtectedBlob(protectedPath, legacy); }
            finally { Array.Clear(legacy, 0, legacy.Length); }
            File.Delete(path);
        }
        // The key is still null here only when neither file existed. A new key that cannot be
        // saved is disposed before the exception propagates.
        if (key == null)
        {
            key = CngKey.Create(CngAlgorithm.ECDsaP256, null, parameters);
            try { SaveProtectedKey(protectedPath, key); }
            catch
            {
                key.Dispose();
                throw;
            }
        }

        dsa = new ECDsaCng(key);
        dsa.HashAlgorithm = CngAlgorithm.Sha256;

        byte[] blobBytes = key.Export(CngKeyBlobFormat.EccPublicBlob);
        // The public blob is an 8-byte header followed by 64 bytes of coordinates, 72 in total.
        // Only those 64 bytes are appended after SpkiHeader.
        if (blobBytes.Length != 72) throw new CryptographicException("Invalid P-256 identity public key.");
        var spki = new byte[SpkiHeader.Length + 64];
        Buffer.BlockCopy(SpkiHeader, 0, spki, 0, SpkiHeader.Length);
        Buffer.BlockCopy(blobBytes, 8, spki, SpkiHeader.Length, 64);
        PublicKeyBase64 = Convert.ToBase64String(spki);
    }

    private static bool IsHex(string value)
    {
        foreach (char c in value)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
                return false;
        }
        return true;
    }

    private static void SaveProtectedKey(string path, CngKey key)
    {
        byte[] blob = key.Export(CngKeyBlobFormat.GenericPrivateBlob);
        try { SaveProtectedBlob(path, blob); }
        finally { Array.Clear(blob, 0, blob.Length); }
    }

    private static void SaveProtectedBlob(string path, byte[] blob)
    {
        byte[] protectedBlob = LocalDpapi.Protect(blob);
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedBlob);
            // Writing to a uniquely named temporary file first means the final path appears only
            // once the whole blob is written. File.Move does not overwrite, so this throws if the
            // target exists, and the finally block removes any leftover temporary file.
            File.Move(temporaryPath, path);
        }
        finally
        {
            Array.Clear(protectedBlob, 0, protectedBlob.Length);
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public string Sign(string challenge)
    {
        byte[] data = Encoding.UTF8.GetBytes(challenge);
        byte[] sig;
        // The lock serializes concurrent Sign calls on the shared ECDsaCng instance. The UTF-8
        // challenge is hashed with SHA-256, as set in the constructor.
        lock (dsa) { sig = dsa.SignData(data); }
        return Convert.ToBase64String(sig);
    }

    public void Dispose() { dsa.Dispose(); }

    private static readonly byte[] SpkiHeader = new byte[] {
        0x30, 0x59,
        0x30, 0x13,
        0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
        0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07,
        0x03, 0x42, 0x00, 0x04
    };

    /// <summary>Exports an ECDH P-256 public key as base64 SPKI, like the identity key.</summary>
    public static string ExportEcdhPublicKey(ECDiffieHellmanCng ecdh)
    {
        byte[] blob = ecdh.Key.Export(CngKeyBlobFormat.EccPublicBlob);
        if (blob.Length != 72) throw new CryptographicException("Invalid P-256 ECDH public key.");
        var spki = new byte[SpkiHeader.Length + 64];
        Buffer.BlockCopy(SpkiHeader, 0, spki, 0, SpkiHeader.Length);
        Buffer.BlockCopy(blob, 8, spki, SpkiHeader.Length, 64);
        return Convert.ToBase64String(spki);
    }

    /// <summary>Imports remote ECDH P-256 public key from SPKI.</summary>
    public static CngKey ImportEcdhPublicKey(string spkiBase64)
    {
        byte[] spki = Convert.FromBase64String(spkiBase64);
        // The input must be exactly the header plus 64 bytes and match the header byte for byte.
        // Any other length or prefix is rejected before import.
        if (spki.Length != SpkiHeader.Length + 64) throw new CryptographicException("Invalid P-256 SPKI length.");
        for (int i = 0; i < SpkiHeader.Length; i++)
            if (spki[i] != SpkiHeader[i]) throw new CryptographicException("Unexpected ECDH key curve or format.");
        // Rebuilds the 72-byte CNG public blob from the SPKI coordinates, the reverse of
        // ExportEcdhPublicKey.
        var blob = new byte[72];
        blob[0] = 0x45; blob[1] = 0x43; blob[2] = 0x4B; blob[3] = 0x31; // "ECK1"
        blob[4] = 0x20; blob[5] = 0; blob[6] = 0; blob[7] = 0;          // 32 bytes (P-256)
        Buffer.BlockCopy(spki, SpkiHeader.Length, blob, 8, 64);
        return CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
    }
}
