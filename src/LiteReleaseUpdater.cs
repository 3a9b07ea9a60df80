/*
 * Polls an HTTPS metadata endpoint for a newer release, downloads and verifies the package, and
 * hands its path to the injected launch action. Start runs a background loop that calls CheckOnce
 * every PollSeconds until Dispose cancels the shared token source. A one-slot semaphore makes an
 * overlapping check return at once instead of queueing. Downloads go through Get, which follows
 * redirects by hand so that every hop is checked again, and through Copy, which enforces a byte
 * cap.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RenviRel.Lite
{
	internal sealed class LiteReleaseUpdater : IDisposable
	{
		internal const int PollSeconds = 60;
		/// <summary>
		/// 134217728 bytes is 128 MiB. Both the declared Content-Length and the streamed total are
		/// checked against it.
		/// </summary>
		internal const long MaximumBytes = 134217728L;
		internal static readonly Uri Endpoint = new Uri("https://updates.example/api/lite-update");
		private readonly Func<bool> eligible;
		private readonly Func<Version> current;
		private readonly Func<string> directory;
		private readonly Action<string> log;
		private readonly Action<string> launch;
		private readonly HttpClient http;
		private readonly CancellationTokenSource stop = new CancellationTokenSource();
		private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
		private readonly Uri endpoint;
		/// <summary>
		/// Set five minutes ahead after a launch. Until then CheckOnce still fetches metadata but
		/// returns before downloading, so the same installer is not started again at once.
		/// </summary>
		private DateTime retryAfter;
		private Task loop;

		internal LiteReleaseUpdater(Func<bool> eligible, Func<Version> current, Func<string> directory,
			Action<string> log, Action<string> launch, HttpMessageHandler handler = null, Uri endpoint = null)
		{
			this.eligible = eligible; this.current = current; this.directory = directory; this.log = log;
			this.launch = launch; this.endpoint = endpoint ?? Endpoint;
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			// Automatic redirects are off so that Get sees each 3xx response and can reject a
			// non-HTTPS target.
			http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
			{
				Timeout = TimeSpan.FromMinutes(8)
			};
			http.DefaultRequestHeaders.CacheControl =
				new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
		}

		internal void Start()
		{
			// A second Start is a no-op while the loop is set. Failures other than shutdown are
			// logged by exception type only, and polling continues.
			if (loop == null) loop = Task.Run(async delegate
			{
				while (!stop.IsCancellationRequested)
				{
					try { await CheckOnce(stop.Token); }
					catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
					catch (Exception ex) { log("Update check failed: " + ex.GetType().Name); }
					try { await Task.Delay(TimeSpan.FromSeconds(PollSeconds), stop.Token); }
					catch (OperationCanceledException) { break; }
				}
			});
		}

		internal async Task CheckOnce(CancellationToken token)
		{
			// With a zero timeout, a call made while another check holds the gate returns
			// immediately.
			if (!await gate.WaitAsync(0, token)) return;
			try
			{
				if (!eligible()) return;
				Release release;
				using (var metadataTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
				{
					// The metadata read has its own 15-second limit, linked to the caller's token,
					// and accepts at most 32768 bytes.
					metadataTimeout.CancelAfter(15000);
					using (var metadata = await Get(endpoint, metadataTimeout.Token))
					using (var input = await metadata.Content.ReadAsStreamAsync())
					using (var output = new MemoryStream())
					{
						await Copy(input, output, 32768, metadataTimeout.Token);
						release = new JavaScriptSerializer().Deserialize<Release>(
							Encoding.UTF8.GetString(output.ToArray()));
					}
				}
				Version version;
				if (release == null || !release.Enabled || !TryVersion(release.Version, out version)
					|| version <= Normalize(current()) || DateTime.UtcNow < retryAfter) return;
				var packageUri = PackageUri(endpoint, release.Url);
				ValidateHash(release.Sha256);
				var dir = directory();
				Directory.CreateDirectory(dir);
				// CreateDirectory succeeds when the path already exists, so a reparse point at
				// that path is rejected explicitly before any file is written there.
				if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
					throw new IOException("Update cache is a reparse point.");
				var target = Path.Combine(dir, "RenviRel.lite." + version.ToString(3) + ".exe");
				// The download goes to a uniquely named file opened with CreateNew. Only a file
				// that passes ValidatePackage is moved to the versioned target name.
				var temporary = target + ".download-" + Guid.NewGuid().ToString("N");
				try
				{
					using (var response = await Get(packageUri, token))
					{
						if (response.Content.Headers.ContentLength > MaximumBytes)
							throw new InvalidDataException("Update exceeds size limit.");
						using (var input = await response.Content.ReadAsStreamAsync())
						using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
							FileShare.None, 65536, true))
							await Copy(input, output, MaximumBytes, token);
					}
					ValidatePackage(temporary, version, release.Sha256);
					// File.Move fails when the destination exists, so an earlier copy of the same
					// version is removed first.
					if (File.Exists(target)) File.Delete(target);
					File.Move(temporary, target);
					token.ThrowIfCancellationRequested();
					log("Verified Lite update " + version + "; launching silent installer.");
					launch(target);
					retryAfter = DateTime.UtcNow.AddMinutes(5);
				}
				finally
				{
					// Runs on every path, including a failed hash check. An IOException from the
					// delete is ignored so that it cannot replace the original exception.
					try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
				}
			}
			finally
			{
				gate.Release();
			}
		}

		private async Task<HttpResponseMessage> Get(Uri uri, CancellationToken token)
		{
			// Six requests at most: the original plus five followed redirects. A sixth redirect
			// response falls through to the exception below.
			for (int redirect = 0; redirect < 6; redirect++)
			{
				if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
					throw new InvalidDataException("HTTPS is required.");
				var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
				int code = (int)response.StatusCode;
				if (code >= 300 && code <= 399 && response.Headers.Location != null)
				{
					// A relative Location is resolved against the current URI, and the next pass
					// checks its scheme and user info.
					var next = new Uri(uri, response.Headers.Location);
					response.Dispose(); uri = next; continue;
				}
				// The caller owns and disposes the returned response. On a non-success status, the
				// response is disposed before rethrowing.
				try { response.EnsureSuccessStatusCode(); return response; }
				catch { response.Dispose(); throw; }
			}
			throw new InvalidDataException("Too many update redirects.");
		}

		private static async Task Copy(Stream input, Stream output, long maximum, CancellationToken token)
		{
			var buffer = new byte[65536];
			long total = 0;
			int read;
			while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
			{
				// The total is checked before writing, so no more than maximum bytes reach output.
				// A stream of exactly maximum bytes is accepted.
				total += read; if (total > maximum) throw new InvalidDataException("Update response exceeds size limit.");
				await output.WriteAsync(buffer, 0, read, token);
			}
		}

		internal static Uri PackageUri(Uri endpoint, string value)
		{
			Uri uri;
			// The URL may be relative to the metadata endpoint. The result must be HTTPS, carry no
			// user info, and have a path ending in .exe in any case.
			if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(endpoint, value.Trim(), out uri)
				|| uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)
				|| !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Invalid Lite HTTPS EXE URL.");
			return uri;
		}
		internal static bool TryVersion(string text, out Version version)
		{
			version = null; Version parsed;
			if (text == null || !Version.TryParse(text.Trim(), out parsed)) return false;
			version = Normalize(parsed); return true;
		}
		private static Version Normalize(Version value)
		{
			return new Version(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));
		}
		private static void ValidateHash(string hash)
		{
			if (string.IsNullOrEmpty(hash) || hash.Length != 64) throw new InvalidDataException("Invalid update SHA256.");
			foreach (char c in hash) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("Invalid update SHA256.");
		}
		internal static void ValidatePackage(string path, Version version, string expectedHash)
		{
			ValidateHash(expectedHash);
			using (var file = File.OpenRead(path))
			using (var sha = SHA256.Create())
			{
				// BitConverter yields dash-separated uppercase pairs. Removing the dashes leaves
				// 64 hex digits, which are compared case-insensitively.
				var actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
				if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Update SHA256 mismatch.");
			}
			var info = FileVersionInfo.GetVersionInfo(path); Version found;
			// Beyond the hash, the file's embedded product name must match, and its normalized
			// file version must equal the advertised one.
			if (info.ProductName != LiteInstallation.ProductName || !TryVersion(info.FileVersion, out found) || found != version)
				throw new InvalidDataException("Wrong Lite product or release version.");
		}
		internal static void Launch(string path)
		{
			var info = new ProcessStartInfo(path, "/VERYSILENT")
			{ UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
			using (var proc = Process.Start(info)) if (proc == null) throw new IOException("Silent installer did not start.");
		}
		/// <summary>
		/// Cancelling ends the loop after its current await. The loop task itself is not awaited.
		/// </summary>
		public void Dispose() { stop.Cancel(); http.Dispose(); }

		internal sealed class Release
		{
			public bool Enabled { get; set; }
			public string Version { get; set; }
			public string Url { get; set; }
			public string Sha256 { get; set; }
		}
	}
}
