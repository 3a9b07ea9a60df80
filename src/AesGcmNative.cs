/*
 * Wraps Windows CNG AES in GCM mode behind a managed class. The constructor opens an AES provider,
 * switches it to GCM chaining and builds one key handle. Encrypt and Decrypt reuse that handle on
 * every call until Dispose releases both handles. Each operation pins the nonce, tag and optional
 * associated data, passes their addresses through the authenticated-mode info struct and calls
 * into bcrypt.dll, turning any nonzero status into a CryptographicException. Nonces must be 12
 * bytes, tags 16 bytes, and output buffers must match the input length exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace RenviRel.Lite;

/// <summary>AES-GCM through the Windows CNG primitives in bcrypt.dll; no pure-managed fallback.</summary>
public sealed class AesGcmNative : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
    {
        public int cbSize;
        public int dwInfoVersion;
        public IntPtr pbNonce;
        public int cbNonce;
        public IntPtr pbAuthData;
        public int cbAuthData;
        public IntPtr pbTag;
        public int cbTag;
        public IntPtr pbMacContext;
        public int cbMacContext;
        public int cbAAD;
        public long cbData;
        public int dwFlags;
    }

    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlgorithm, string pszAlgId,
        string pszImplementation, int dwFlags);

    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int BCryptSetProperty(IntPtr hObject, string pszProperty, string pbInput, int cbInput,
        int dwFlags);

    [DllImport("bcrypt.dll")]
    private static extern int BCryptGenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, IntPtr pbKeyObject,
        int cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);

    [DllImport("bcrypt.dll")]
    private static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput,
        ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput,
        out int pcbResult, int dwFlags);

    [DllImport("bcrypt.dll")]
    private static extern int BCryptDecrypt(IntPtr hKey, byte[] pbInput, int cbInput,
        ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput,
        out int pcbResult, int dwFlags);

    [DllImport("bcrypt.dll")]
    private static extern int BCryptDestroyKey(IntPtr hKey);

    [DllImport("bcrypt.dll")]
    private static extern int BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, int dwFlags);

    private const string BCRYPT_AES_ALGORITHM = "AES";
    private const string BCRYPT_CHAINING_MODE = "ChainingMode";
    private const string BCRYPT_CHAIN_MODE_GCM = "ChainingModeGCM";

    /// <summary>
    /// Native handles owned by this instance. Zero means not yet opened or already released, which
    /// Dispose relies on.
    /// </summary>
    private IntPtr hAlg;
    private IntPtr hKey;

    public AesGcmNative(byte[] key)
    {
        // Only 16, 24 or 32 byte keys (AES-128, -192, -256) pass, and they are checked before any
        // native handle is opened.
        if (key == null || (key.Length != 16 && key.Length != 24 && key.Length != 32))
            throw new CryptographicException("Invalid AES key length.");
        try
        {
            int status = BCryptOpenAlgorithmProvider(out hAlg, BCRYPT_AES_ALGORITHM, null, 0);
            if (status != 0) throw new CryptographicException("BCryptOpenAlgorithmProvider failed: " + status);
            // The byte count covers the UTF-16 string plus its terminating null: "ChainingModeGCM"
            // has 15 characters, so (15 + 1) * 2 = 32 bytes.
            status = BCryptSetProperty(hAlg, BCRYPT_CHAINING_MODE, BCRYPT_CHAIN_MODE_GCM,
                (BCRYPT_CHAIN_MODE_GCM.Length + 1) * 2, 0);
            if (status != 0) throw new CryptographicException("BCryptSetProperty GCM failed: " + status);
            // Passing IntPtr.Zero and size 0 for the key object lets CNG allocate that memory
            // itself.
            status = BCryptGenerateSymmetricKey(hAlg, out hKey, IntPtr.Zero, 0, key, key.Length, 0);
            if (status != 0) throw new CryptographicException("BCryptGenerateSymmetricKey failed: " + status);
        }
        catch { Dispose(); throw; }
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[] associatedData)
    {
        if (nonce == null || nonce.Length != 12 || tag == null || tag.Length != 16 || plaintext == null ||
            ciphertext == null || ciphertext.Length != plaintext.Length)
            throw new CryptographicException("Invalid AES-GCM encryption parameters.");
        // Pinning keeps these arrays at fixed addresses while the native call reads the nonce and
        // writes the tag through the raw pointers stored in the info struct. The plaintext and
        // ciphertext arrays are passed directly and marshaled by the call itself.
        GCHandle nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
        GCHandle tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
        GCHandle aadHandle = default(GCHandle);
        // Null and empty associated data are treated alike: nothing is pinned, pbAuthData stays
        // IntPtr.Zero and cbAuthData is 0.
        if (associatedData != null && associatedData.Length > 0)
            aadHandle = GCHandle.Alloc(associatedData, GCHandleType.Pinned);
        try
        {
            var info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
            {
                cbSize = Marshal.SizeOf(typeof(BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO)),
                dwInfoVersion = 1,
                pbNonce = nonceHandle.AddrOfPinnedObject(),
                cbNonce = nonce.Length,
                pbTag = tagHandle.AddrOfPinnedObject(),
                cbTag = tag.Length,
                pbAuthData = associatedData != null && associatedData.Length > 0
                    ? aadHandle.AddrOfPinnedObject()
                    : IntPtr.Zero,
                cbAuthData = associatedData == null ? 0 : associatedData.Length
            };
            int status, result;
            // The IV argument is null because GCM takes its nonce from the info struct. On success
            // the 16-byte tag is written into the caller's tag array through pbTag.
            status = BCryptEncrypt(hKey, plaintext, plaintext.Length, ref info, null, 0, ciphertext, ciphertext.Length,
                out result, 0);
            if (status != 0) throw new CryptographicException("BCryptEncrypt failed: " + status);
        }
        finally
        {
            nonceHandle.Free();
            tagHandle.Free();
            // Only the associated-data handle can be unallocated, so it is the only one checked
            // before freeing.
            if (aadHandle.IsAllocated) aadHandle.Free();
        }
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[] associatedData)
    {
        if (nonce == null || nonce.Length != 12 || tag == null || tag.Length != 16 || ciphertext == null ||
            plaintext == null || plaintext.Length != ciphertext.Length)
            throw new CryptographicException("Invalid AES-GCM decryption parameters.");
        GCHandle nonceHandle = GCHandle.Alloc(nonce, GCHandleType.Pinned);
        GCHandle tagHandle = GCHandle.Alloc(tag, GCHandleType.Pinned);
        GCHandle aadHandle = default(GCHandle);
        if (associatedData != null && associatedData.Length > 0)
            aadHandle = GCHandle.Alloc(associatedData, GCHandleType.Pinned);
        try
        {
            var info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
            {
                cbSize = Marshal.SizeOf(typeof(BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO)),
                dwInfoVersion = 1,
                pbNonce = nonceHandle.AddrOfPinnedObject(),
                cbNonce = nonce.Length,
                pbTag = tagHandle.AddrOfPinnedObject(),
                cbTag = tag.Length,
                pbAuthData = associatedData != null && associatedData.Length > 0
                    ? aadHandle.AddrOfPinnedObject()
                    : IntPtr.Zero,
                cbAuthData = associatedData == null ? 0 : associatedData.Length
            };
            int status, result;
            // CNG recomputes the tag over the ciphertext and associated data and compares it with
            // the supplied tag. A wrong tag, nonce, key or associated data therefore comes back as
            // a nonzero status and ends in the exception below.
            status = BCryptDecrypt(hKey, ciphertext, ciphertext.Length, ref info, null, 0, plaintext, plaintext.Length,
                out result, 0);
            if (status != 0) throw new CryptographicException("BCryptDecrypt failed: " + status);
        }
        finally
        {
            nonceHandle.Free();
            tagHandle.Free();
            if (aadHandle.IsAllocated) aadHandle.Free();
        }
    }

    /// <summary>
    /// Can run more than once or after a failed constructor, because each handle is released only
    /// when nonzero and then zeroed; the key is destroyed before its provider is closed.
    /// </summary>
    public void Dispose()
    {
        if (hKey != IntPtr.Zero) { BCryptDestroyKey(hKey); hKey = IntPtr.Zero; }
        if (hAlg != IntPtr.Zero) { BCryptCloseAlgorithmProvider(hAlg, 0); hAlg = IntPtr.Zero; }
    }
}
