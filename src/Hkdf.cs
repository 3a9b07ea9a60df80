/*
 * Derives key material with HKDF over HMAC-SHA256. One HMAC keyed by the salt extracts a
 * pseudorandom key from the input. A second HMAC keyed by that result expands it block by block,
 * chaining each 32-byte output into the next input along with info and a counter. Intermediate
 * buffers are cleared as soon as they are consumed.
 */
using System;
using System.Security.Cryptography;
namespace RenviRel.Lite;

public static class Hkdf
{
    public static byte[] DeriveKey(byte[] ikm, int outputLength, byte[] salt, byte[] info)
    {
        if (ikm == null) throw new ArgumentNullException("ikm");
        // 255 blocks of 32 bytes cap the output at 8160 bytes, which also keeps the one-byte
        // counter from wrapping past 255.
        if (outputLength <= 0 || outputLength > 255 * 32) throw new ArgumentOutOfRangeException("outputLength");
        if (salt == null || salt.Length == 0) salt = new byte[32];
        byte[] prk;
        using (var extractor = new HMACSHA256(salt)) prk = extractor.ComputeHash(ikm);
        byte[] okm = new byte[outputLength];
        byte[] t = new byte[0];
        int written = 0;
        byte counter = 1;
        try
        {
            using (var hmac = new HMACSHA256(prk))
            {
                // For example, a 44-byte request loops twice. Block 1 hashes info plus 0x01 and
                // supplies 32 bytes; block 2 hashes that output, info and 0x02 and supplies the
                // last 12.
                while (written < outputLength)
                {
                    byte[] block = new byte[t.Length + (info == null ? 0 : info.Length) + 1];
                    Buffer.BlockCopy(t, 0, block, 0, t.Length);
                    if (info != null && info.Length > 0) Buffer.BlockCopy(info, 0, block, t.Length, info.Length);
                    block[block.Length - 1] = counter++;
                    var next = hmac.ComputeHash(block);
                    Array.Clear(block, 0, block.Length);
                    Array.Clear(t, 0, t.Length);
                    t = next;
                    int copy = Math.Min(t.Length, outputLength - written);
                    Buffer.BlockCopy(t, 0, okm, written, copy);
                    written += copy;
                }
            }
        }
        finally { Array.Clear(prk, 0, prk.Length); Array.Clear(t, 0, t.Length); }
        return okm;
    }
}
