/*
 * Runs an end-to-end check between a host and a viewer native engine client across a SYSTEM-only
 * desktop, coordinating with a separate test driver through marker files in one folder. The viewer
 * classifies each frame by sampling one pixel. The pair authenticates with a random password over
 * either the native route or a local bridge. The code then waits for secure-colored frames, clicks
 * and types into the driver's fields, writes a stop marker, and waits for ordinary frames. The
 * PASS file is written only when every step finishes within its limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRel.Lite
{
	internal static class LiteSecureDesktopSmoke
	{
		internal static async Task Run(string folder, bool localRoute = false)
		{
			Directory.CreateDirectory(folder = Path.GetFullPath(folder));
			using (var host = new NativeEngineClient(Guid.NewGuid().ToString("N")))
			using (var viewer = new NativeEngineClient(Guid.NewGuid().ToString("N")))
			using (var local = localRoute ? await LiteLocalSmokeBridge.Create(folder).ConfigureAwait(false) : null)
			{
				int frames = 0, secureFrames = 0, normalFrames = 0, before = 0;
				// Runs for each received frame under the viewer's render lock. The pixel at
				// (20,20), clamped for smaller frames, counts as secure when its channels fall in
				// the fixed ranges below, and as normal otherwise.
				Action<System.Drawing.Bitmap> count = delegate(System.Drawing.Bitmap frame)
				{
					lock (viewer.RenderLock)
					{
					var pixel = frame.GetPixel(Math.Min(20, frame.Width - 1), Math.Min(20, frame.Height - 1));
					Interlocked.Increment(ref frames);
					if (pixel.R > 170 && pixel.G < 80 && pixel.B > 90 && pixel.B < 200)
						Interlocked.Increment(ref secureFrames);
					else Interlocked.Increment(ref normalFrames);
					}
				};
				// Polls every 25 ms and throws TimeoutException naming the step once the limit
				// passes, so every wait below has a hard bound.
				async Task Until(Func<bool> ready, int milliseconds, string step)
				{
					var clock = Stopwatch.StartNew();
					while (!ready())
					{
						if (clock.ElapsedMilliseconds >= milliseconds)
							throw new TimeoutException("Timed out waiting for " + step);
						await Task.Delay(25).ConfigureAwait(false);
					}
				}
				viewer.OnFrameReceived += count;
				await Task.WhenAll(host.StartAsync(), viewer.StartAsync()).ConfigureAwait(false);
				var ready = await Task.WhenAll(host.EnsureReadyAsync(35000, default(CancellationToken)),
					viewer.EnsureReadyAsync(35000, default(CancellationToken))).ConfigureAwait(false);
				// Results keep their order: index 0 is the host and index 1 the viewer, whose
				// value the host receives as its peer.
				if (ready[0] == null || ready[1] == null) throw new IOException("Native identities did not become ready.");
				string password = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
				string route = await host.HostAsync(ready[1], password, 7, localRoute).ConfigureAwait(false);
				if (route == null) throw new IOException("Native host did not become ready.");
				// On the local route, the viewer connects to a loopback proxy bound to the host's
				// local port instead of the returned route.
				if (localRoute) { local.Bind(host.LocalHostPort); route = "127.0.0.1:" + local.Proxy(); }
				if (!await viewer.ConnectAsync(route, password, localRoute).ConfigureAwait(false))
					throw new IOException("Native authentication failed.");
				await Until(delegate { return Volatile.Read(ref frames) > 0; }, 30000, "initial native video").ConfigureAwait(false);
				File.WriteAllText(Path.Combine(folder, "secure-test-ready"),
					"Native session authenticated with screen/mouse/keyboard grant.");
				await Until(delegate
				{
					return File.Exists(Path.Combine(folder, "secure-desktop-active")) && Volatile.Read(ref secureFrames) > 0;
				}, 30000, "SYSTEM-only desktop video").ConfigureAwait(false);
				Func<double, double, Task> click = async delegate(double x, double y)
				{
					// Each click checks the markers first and refuses input unless the driver
					// reports active and not yet restored.
					if (!File.Exists(Path.Combine(folder, "secure-desktop-active")) || File.Exists(Path.Combine(folder, "secure-desktop-restored")))
						throw new IOException("Secure test driver is no longer active; input refused.");
					await viewer.SendMouseAsync("move", x, y, 0, "left").ConfigureAwait(false);
					await viewer.SendMouseAsync("down", x, y, 0, "left").ConfigureAwait(false);
					await viewer.SendMouseAsync("up", x, y, 0, "left").ConfigureAwait(false);
					await Task.Delay(150).ConfigureAwait(false);
				};
				Func<string, Task> type = async delegate(string text)
				{
					foreach (char c in text)
					{
						if (File.Exists(Path.Combine(folder, "secure-desktop-restored")))
							throw new IOException("Secure test desktop ended; input refused.");
						await viewer.SendKeyAsync("keydown", char.ToUpperInvariant(c), 0, 0).ConfigureAwait(false);
						await viewer.SendKeyAsync("keyup", char.ToUpperInvariant(c), 0, 0).ConfigureAwait(false);
					}
				};
				await click(0.80, 0.80).ConfigureAwait(false);
				await click(0.40, 0.35).ConfigureAwait(false);
				// Keys are sent as uppercase characters with no modifiers, and the restored marker
				// is checked before each character.
				await type("weldetra123").ConfigureAwait(false);
				await click(0.40, 0.52).ConfigureAwait(false);
				await type("test456").ConfigureAwait(false);
				await Until(delegate
				{
					return File.Exists(Path.Combine(folder, "secure-credentials-received"))
						&& File.Exists(Path.Combine(folder, "secure-mouse-received"));
				}, 5000, "secure desktop username/password typing and click").ConfigureAwait(false);
				// The normal-frame count is captured before the stop marker, so only frames
				// counted afterwards satisfy the return wait.
				before = Volatile.Read(ref normalFrames);
				File.WriteAllText(Path.Combine(folder, "secure-test-stop"), "input verified");
				await Until(delegate
				{
					return File.Exists(Path.Combine(folder, "secure-desktop-restored"))
						&& Volatile.Read(ref normalFrames) > before;
				}, 15000, "return to ordinary desktop video").ConfigureAwait(false);
				// The viewer session must still be active after the round trip, so a transition
				// that dropped it fails the check.
				if (!viewer.IsSessionActive) throw new IOException("Secure desktop transition disconnected the session.");
				await viewer.CloseSessionAsync().ConfigureAwait(false);
				await host.CloseSessionAsync().ConfigureAwait(false);
				File.WriteAllText(Path.Combine(folder, "lite-secure-checks.txt"),
					"PASS installed Lite SYSTEM engine, authenticated native video, SYSTEM-only desktop capture, mouse click, username/password edit fields, normal-desktop recovery without reconnect." +
					"\r\nVersion=" + LiteInstallation.Version +
					"\r\nTransport=" + (localRoute ? "local TLS (ephemeral test listener)" : "native rendezvous"));
			}
		}
	}
}
