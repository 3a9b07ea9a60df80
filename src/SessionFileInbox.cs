/*
 * Receives one file at a time, as an ordered sequence of chunks, into a hidden temporary file
 * beside the destination. `Approve` fixes the transfer key, the total length, the target path and
 * an optional SHA-256 hex string. `Accept` then takes chunks strictly in offset order, writing and
 * hashing each one. On the last chunk it verifies the hash and moves the temporary file into
 * place. Any rejected chunk or failure clears all state and deletes the temporary file. Every
 * member works under one lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RenviRel.Lite
{
    public sealed class SessionFileInbox : IDisposable
    {
        private readonly object gate = new object();
        private string key, destination, temporary, expectedHash;
        private long total, received;
        private FileStream stream;
        private SHA256 hash;
        public bool Busy { get { lock (gate) return key != null; } }
        public void Approve(string transferKey, long length, string path, string sha256 = "")
        {
            lock (gate)
            {
                // Only one transfer can be pending; a second `Approve` throws until the current
                // one finishes or fails.
                if (key != null || string.IsNullOrWhiteSpace(transferKey) || length < 0)
                    throw new IOException("انتقال دیگری فعال است یا مشخصات فایل معتبر نیست.");
                destination = Path.GetFullPath(path);
                // The temporary file sits in the destination's own directory with a random name.
                // `CreateNew` fails rather than overwrite an existing file.
                temporary = Path.Combine(Path.GetDirectoryName(destination), ".weldetra-" + Guid.NewGuid().ToString("N") + ".part");
                stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                hash = SHA256.Create(); key = transferKey; total = length; received = 0; expectedHash = sha256 ?? "";
            }
        }
        public bool Accept(string transferKey, long offset, long length, byte[] data, bool last)
        {
            lock (gate)
            {
                try
                {
                    // Each chunk must match the approved key and total and start exactly where the
                    // previous one ended. It may hold at most 65536 bytes and no more than what
                    // remains. For a 100000-byte file: a chunk at offset 0 with 65536 bytes, then
                    // a last chunk at offset 65536 with 34464 bytes.
                    if (key == null || key != transferKey || total != length || offset != received || data == null || data.Length > 65536 || data.Length > total - received)
                        throw new IOException("این بخش فایل تأیید نشده یا ترتیب انتقال معتبر نیست.");
                    // An empty chunk is accepted only as the single, last chunk of a zero-length
                    // file.
                    if (data.Length == 0 && (!last || total != 0)) throw new IOException("بخش خالی فایل معتبر نیست.");
                    stream.Write(data, 0, data.Length);
                    hash.TransformBlock(data, 0, data.Length, null, 0);
                    received += data.Length;
                    // The `last` flag must agree with whether all bytes have now arrived, in both
                    // directions.
                    if (last != (received == total)) throw new IOException("فایل ناقص است.");
                    if (!last) return false;
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    string actual = BitConverter.ToString(hash.Hash).Replace("-", "");
                    // An empty expected hash skips verification. Otherwise the uppercase hex
                    // digest is compared without regard to case.
                    if (expectedHash.Length > 0 && !actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("صحت فایل دریافتی تأیید نشد.");
                    stream.Flush(true); stream.Dispose(); stream = null;
                    // An existing destination is replaced without keeping a backup; otherwise the
                    // temporary file is simply moved to the destination.
                    if (File.Exists(destination)) File.Replace(temporary, destination, null);
                    else File.Move(temporary, destination); temporary = null;
                    Clear(); return true;
                }
                catch { Clear(); throw; }
            }
        }
        private void Clear()
        {
            if (stream != null) stream.Dispose(); stream = null;
            if (hash != null) hash.Dispose(); hash = null; key = null;
            // Errors while deleting the leftover temporary file are ignored so that clearing
            // itself does not throw.
            if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            temporary = null; received = total = 0;
        }
        public void Dispose() { lock (gate) Clear(); }
    }
}
