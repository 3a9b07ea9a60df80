/*
 * Installs, removes and restarts a Windows service whose executable is embedded in this assembly
 * as a resource. Install stops any running instance, runs the caller's engine step, stages the
 * payload beside the target path and swaps it in with retries. It then creates or reconfigures the
 * service through the service control manager as an auto-start LocalSystem process and starts it.
 * Remove stops and deletes the service before deleting its file. Recover only tries to get an
 * existing service running, and it logs failures instead of throwing them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace RenviRel.Lite
{
	internal static class LiteSecureAttentionService
	{
		internal const string Name = "RenviRelLiteSecureAttention";
		private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
		private const uint SERVICE_ALL_ACCESS = 0xF01FF;
		private const uint SERVICE_DELETE = 0x10000;
		private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
		private const uint SERVICE_AUTO_START = 2;
		/// <summary>
		/// The resource is read and checked on first use and then shared. Lazy's default
		/// thread-safe mode caches an exception, so a failed load rethrows on every later access.
		/// </summary>
		private static readonly Lazy<byte[]> EmbeddedPayload = new Lazy<byte[]>(LoadPayload);
		private static string PathName
		{
			get { return Path.Combine(LiteInstallation.InstallRoot, "RenviRel Lite Secure Attention.exe"); }
		}
		internal static byte[] Payload() { return EmbeddedPayload.Value; }
		private static byte[] LoadPayload()
		{
			using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(
				"RenviRel.Lite.SecureAttention.exe"))
			using (var memory = new MemoryStream())
			{
				if (input == null) throw new InvalidDataException("Secure attention service is missing.");
				input.CopyTo(memory); var bytes = memory.ToArray();
				// The payload must be between 4096 bytes and 1 MiB and start with the MZ header.
				// Its assembly version must also equal the installation's; ReflectionOnlyLoad
				// reads that version without running the code.
				if (bytes.Length < 4096 || bytes.Length > 1048576 || bytes[0] != (byte)'M' || bytes[1] != (byte)'Z'
					|| Assembly.ReflectionOnlyLoad(bytes).GetName().Version != LiteInstallation.Version)
					throw new InvalidDataException("Secure attention service version mismatch.");
				return bytes;
			}
		}
		private static void Stop()
		{
			using (var controller = new ServiceController(Name))
			{
				try
				{
					// The filter below swallows only the InvalidOperationException whose inner
					// Win32 error code is 1060. Any other failure still propagates.
					if (controller.Status == ServiceControllerStatus.Stopped) return;
					if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
					controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
				}
				catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception
					&& ((System.ComponentModel.Win32Exception)ex.InnerException).NativeErrorCode == 1060) { }
			}
		}
		internal static void Install(Action installEngine)
		{
			// The payload is validated before anything is stopped, so a bad resource leaves the
			// running service untouched.
			var payload = Payload(); Stop();
			LiteInstallation.WaitExclusive(PathName); installEngine();
			var staged = PathName + ".pending-" + Guid.NewGuid().ToString("N");
			try
			{
				File.WriteAllBytes(staged, payload);
				// File.Replace needs an existing destination, so a first install moves the staged
				// file instead. The whole swap is retried through the installation helper.
				LiteInstallation.Retry(delegate { if (File.Exists(PathName)) File.Replace(staged, PathName, null); else File.Move(staged, PathName); }, 45);
			}
			finally { if (File.Exists(staged)) File.Delete(staged); }
			var manager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS); if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
			try
			{
				var service = OpenService(manager, Name, SERVICE_ALL_ACCESS);
				// OpenService failing with error 1060 is the only case that leads to
				// CreateService. Every other error is thrown.
				if (service == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error(); if (error != 1060) throw new System.ComponentModel.Win32Exception(error);
					service = CreateService(manager, Name, "RenviRel Lite Secure Attention", SERVICE_ALL_ACCESS,
						SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, 1, "\"" + PathName + "\"", null, IntPtr.Zero, null, "LocalSystem", null);
				}
				if (service == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
				try
				{
					// This runs for new and existing services alike, so an existing registration
					// is rewritten with the same quoted path, start type, account and display
					// name.
					if (!ChangeServiceConfig(service, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, 1,
						"\"" + PathName + "\"", null, IntPtr.Zero, null, "LocalSystem", null, "RenviRel Lite Secure Attention"))
						throw new System.ComponentModel.Win32Exception();
				}
				finally { CloseServiceHandle(service); }
			}
			finally { CloseServiceHandle(manager); }
			// WaitForStatus throws after 15 seconds, so the log line below is reached only once
			// the service reports Running.
			using (var controller = new ServiceController(Name)) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); }
			LiteInstallation.Log("Secure attention service Running/LocalSystem VERIFIED");
		}
		internal static void Remove()
		{
			Stop(); var manager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS); if (manager == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
			try
			{
				// Only delete access is requested. Error 1060 is tolerated, so Remove can run
				// again after the service is gone.
				var service = OpenService(manager, Name, SERVICE_DELETE);
				if (service != IntPtr.Zero)
				{
					try { if (!DeleteService(service)) throw new System.ComponentModel.Win32Exception(); }
					finally { CloseServiceHandle(service); }
				}
				else if (Marshal.GetLastWin32Error() != 1060) throw new System.ComponentModel.Win32Exception();
			}
			finally { CloseServiceHandle(manager); }
			// The file is deleted only after the service is unregistered, after waiting for
			// exclusive access and with retries.
			LiteInstallation.WaitExclusive(PathName);
			LiteInstallation.Retry(delegate { if (File.Exists(PathName)) File.Delete(PathName); }, 45);
		}
		internal static void Recover()
		{
			try
			{
				using (var controller = new ServiceController(Name))
				{
					// A pending stop is allowed to finish before the status is checked again to
					// decide whether to start.
					if (controller.Status == ServiceControllerStatus.StopPending)
						controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
					if (controller.Status != ServiceControllerStatus.Running)
					{
						controller.Start();
						controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
					}
				}
				LiteInstallation.Log("Native/SAS helper recovery Running VERIFIED (best effort)");
			}
			catch (Exception error) { LiteInstallation.Log("Native/SAS helper recovery failed: " + error.Message); }
		}
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr OpenSCManager(string machine, string database, uint access);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access,
			uint type, uint start, uint error, string binary, string group, IntPtr tag,
			string dependencies, string account, string password);
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error,
			string binary, string group, IntPtr tag, string dependencies, string account, string password, string display);
		[DllImport("advapi32.dll", SetLastError = true)] private static extern bool DeleteService(IntPtr service);
		[DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
	}
}
