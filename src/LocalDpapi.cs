/*
 * Encrypts and decrypts byte arrays with Windows DPAPI for the current user. Both public methods
 * go through Convert, which copies the input into unmanaged memory and calls the native function.
 * It then copies the result into a managed array and zeroes and frees both native buffers. Empty
 * input is rejected, and results outside 1 to 8192 bytes throw.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace RenviRel.Lite;

/// <summary>Current-user Windows DPAPI bridge using CryptProtectData and CryptUnprotectData.</summary>
internal static class LocalDpapi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int Length;
        public IntPtr Data;
    }

    /// <summary>
    /// SetLastError lets the failure message carry the Win32 error code read by
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ProtectData(ref DataBlob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr pointer);

    public static byte[] Protect(byte[] data)
    {
        return Convert(data, true);
    }

    public static byte[] Unprotect(byte[] data)
    {
        return Convert(data, false);
    }

    private static byte[] Convert(byte[] data, bool encrypt)
    {
        if (data == null || data.Length == 0) throw new CryptographicException("Invalid identity key data.");
        // The input is copied into unmanaged memory so that copy can be wiped in the finally block
        // whatever the outcome.
        var input = new DataBlob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        DataBlob output = default(DataBlob);
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            // CRYPTPROTECT_UI_FORBIDDEN = 1; protection is bound to the current user.
            if (!(encrypt ? ProtectData(ref input, "RenviRel Lite identity", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output) : UnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)))
                throw new CryptographicException("Windows DPAPI failed: " + Marshal.GetLastWin32Error());
            if (output.Length <= 0 || output.Length > 8192) throw new CryptographicException("Invalid DPAPI key length.");
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Both buffers are overwritten with zeros before release. Output memory is allocated
            // by DPAPI, so it goes back through LocalFree rather than FreeHGlobal.
            for (int i = 0; i < input.Length; i++) Marshal.WriteByte(input.Data, i, 0);
            Marshal.FreeHGlobal(input.Data);
            // output.Data stays zero when the native call returns no buffer, so only a returned
            // buffer is wiped and freed.
            if (output.Data != IntPtr.Zero)
            {
                for (int i = 0; i < output.Length; i++) Marshal.WriteByte(output.Data, i, 0);
                LocalFree(output.Data);
            }
        }
    }
}
