/*
 * Keeps one native engine client created and preparing in the background so a viewer can take it
 * without waiting for startup. Warm creates the standby entry when there is none and starts
 * preparation unless a run is still in flight; Take hands the current engine over and calls Warm
 * to begin a replacement. An optional timer calls Warm every 30 seconds, which reruns preparation
 * on the existing standby after a failure. The gate lock guards the standby entry, and Dispose
 * stops the timer and disposes only the engine still on standby.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRel.Lite {
    /// <summary>One prewarmed native engine kept ready for the next viewer.</summary>
    internal sealed class NativeEngineStandby : IDisposable {
        private readonly object gate = new object();
        private readonly Func<NativeEngineClient> create;
        private readonly Func<NativeEngineClient, Task> prepare;
        private readonly Timer retry;
        /// <summary>
        /// Null after Take or Dispose until the next Warm creates a fresh entry.
        /// </summary>
        private Entry standby;
        private bool disposed;

        /// <summary>
        /// Each engine gets a random 32-hex-character identifier and is prepared by starting it.
        /// </summary>
        internal NativeEngineStandby()
            : this(() => new NativeEngineClient(Guid.NewGuid().ToString("N")),
                client => client.StartAsync(), true) {
        }

        internal NativeEngineStandby(Func<NativeEngineClient> create,
            Func<NativeEngineClient, Task> prepare, bool retryEnabled) {
            this.create = create;
            this.prepare = prepare;
            if (retryEnabled) {
                retry = new Timer(_ => Warm(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
            Warm();
        }

        internal void Warm() {
            Entry entry;
            lock (gate) {
                if (disposed) return;
                // The preparation task is started inside the lock, so two concurrent Warm calls
                // cannot both start preparing the same entry.
                entry = standby ?? (standby = new Entry { Engine = create() });
                if (entry.Warming != null && !entry.Warming.IsCompleted) {
                    return;
                }
                entry.Warming = Task.Run(async () => {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Captured before preparing so the ready message is logged only when this run
                    // brought the engine up, not on later timer-driven reruns.
                    bool alreadyReady = entry.Engine.IsRunning;
                    try {
                        await prepare(entry.Engine).ConfigureAwait(false);
                        if (!alreadyReady && entry.Engine.IsRunning) {
                            LiteInstallation.Log("Viewer standby ready in " +
                                clock.ElapsedMilliseconds + "ms; hosting disabled.");
                        }
                    } catch (Exception ex) {
                        // Failures are only logged; the entry stays on standby and the next Warm
                        // call prepares it again.
                        LiteInstallation.Log("Viewer standby preparation failed: " +
                            ex.GetType().Name);
                    }
                });
            }
        }

        /// <summary>
        /// The caller owns the returned engine. It may still be preparing, or it may be a new
        /// engine that was never prepared if no standby existed.
        /// </summary>
        internal NativeEngineClient Take() {
            NativeEngineClient engine;
            lock (gate) {
                if (disposed) throw new ObjectDisposedException(nameof(NativeEngineStandby));
                engine = standby?.Engine ?? create();
                standby = null;
            }
            // Called outside the lock because Warm takes the lock itself.
            Warm();
            return engine;
        }

        public void Dispose() {
            NativeEngineClient engine;
            lock (gate) {
                if (disposed) return;
                disposed = true;
                engine = standby?.Engine;
                standby = null;
            }
            // A timer tick that is already running sees disposed and returns without creating an
            // engine.
            retry?.Dispose();
            engine?.Dispose();
        }

        /// <summary>
        /// Pairs an engine with its latest preparation task so Warm can tell whether preparation is
        /// still in flight.
        /// </summary>
        private sealed class Entry {
            internal NativeEngineClient Engine;
            internal Task Warming;
        }
    }
}
