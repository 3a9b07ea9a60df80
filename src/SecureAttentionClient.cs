/*
 * Asks a local named-pipe service to carry out a secure attention request, falling back to a
 * second pipe name if the first cannot be reached or rejects it. Each exchange sends a
 * length-prefixed UTF-8 JSON request and reads back a length-prefixed reply.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRel.Lite {
  internal static class SecureAttentionClient {
    internal static async Task Send() {
      // An IOException thrown for a refused reply also lands in the fallback catches, so a refusal
      // on the first pipe still triggers a try on the second.
      try { await Send("RenviRelLite.SecureAttention"); }
      catch (System.TimeoutException) { await Send("RenviRel.NativeEngine.Broker"); }
      catch (IOException) { await Send("RenviRel.NativeEngine.Broker"); }
    }

    private static async Task Send(string name) {
      // One five-second token bounds the whole exchange, and the connect step also has its own
      // 1.5-second limit.
      using (var timeout = new System.Threading.CancellationTokenSource(5000)) using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
      {
        await pipe.ConnectAsync(1500, timeout.Token);
        byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"operation\":\"sas\"}");
        // The prefix is four bytes in host byte order.
        await pipe.WriteAsync(BitConverter.GetBytes(body.Length), 0, 4, timeout.Token);
        await pipe.WriteAsync(body, 0, body.Length, timeout.Token);
        await pipe.FlushAsync(timeout.Token);
        byte[] header = new byte[4]; await Read(pipe, header, timeout.Token);
        int length = BitConverter.ToInt32(header, 0);
        // Rejects a reply length outside 1 to 4096 before allocating the buffer.
        if (length < 1 || length > 4096) throw new IOException("پاسخ سرویس معتبر نیست.");
        byte[] response = new byte[length]; await Read(pipe, response, timeout.Token);
        if (!System.Text.Encoding.UTF8.GetString(response).Contains("\"ok\":true")) throw new IOException("سرویس یا سیاست امنیتی ویندوز اجازهٔ Ctrl+Alt+Delete نمی\u200Cدهد.");
      }
    }
    /// <summary>
    /// Loops because a read may return fewer bytes than asked for; a zero-byte read means the pipe
    /// closed early.
    /// </summary>
    private static async Task Read(Stream stream, byte[] bytes, CancellationToken token) { int offset=0; while(offset<bytes.Length){int read=await stream.ReadAsync(bytes,offset,bytes.Length-offset,token);if(read==0)throw new EndOfStreamException();offset+=read;} }
  }
}
