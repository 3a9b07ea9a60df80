/*
 * Sends a message repeatedly while a pending condition holds, returning true once the condition
 * clears and false if it still holds after the last attempt. With the defaults that is up to 40
 * sends spaced 1.5 seconds apart, about a minute. Send failures are ignored, except cancellation
 * caused by the token, which propagates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRel.Lite {
    internal static class NativeHelloRetry {
        internal static async Task<bool> Run(Func<bool> pending, Func<Task> send,
                CancellationToken cancel, int intervalMs = 1500, int attempts = 40) {
            for (int attempt = 0; attempt < attempts; attempt++) {
                cancel.ThrowIfCancellationRequested();
                if (!pending()) return true;
                try {
                    await send().ConfigureAwait(false);
                } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                    throw;
                } catch (Exception) {
                }
                // The floor of 1 ms turns a zero or negative interval into a short wait instead of
                // a value Task.Delay would reject or treat as infinite.
                await Task.Delay(Math.Max(1, intervalMs), cancel).ConfigureAwait(false);
            }
            return !pending();
        }
    }
}
