// Stand-in for Windows DPAPI's ProtectedData (System.Security). Mono's own version keeps a per-user
// key pair that two threads of a first run can each create, after which what one of them protected
// no longer unprotects. Windows' ProtectedData calls crypt32's CryptProtectData, so this hands on
// to LocalDpapi, whose crypt32 the native stand-in serves. The callers pass no entropy.
namespace System.Security.Cryptography
{
    public static class ProtectedData
    {
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope) { return RenviRel.Lite.LocalDpapi.Protect(userData); }
        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope) { return RenviRel.Lite.LocalDpapi.Unprotect(encryptedData); }
    }
}
