/*
 * Publishes a named, manually reset global event that marks the tray icon for a given id as
 * created, with full control granted to the current user and LocalSystem.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace RenviRel.Lite
{
	internal static class LiteTrayReady
	{
		/// <summary>
		/// Held in a static field so that the handle, and with it the named event, stays open after
		/// Signal returns.
		/// </summary>
		private static EventWaitHandle ready;

		internal static void Signal(string id, bool trayCreated)
		{
			Guid parsed;
			// Only a dock whose tray icon was created, with a 32-hex-digit id, signals, which keeps
			// the event name well-formed.
			if (!trayCreated || !Guid.TryParseExact(id, "N", out parsed)) return;
			try
			{
				var security = new EventWaitHandleSecurity();
				using (var identity = WindowsIdentity.GetCurrent())
					security.AddAccessRule(new EventWaitHandleAccessRule(identity.User,
						EventWaitHandleRights.FullControl, AccessControlType.Allow));
				security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
					EventWaitHandleRights.FullControl, AccessControlType.Allow));
				bool createdNew;
				ready = new EventWaitHandle(false, EventResetMode.ManualReset,
					"Global\\RenviRelLite.TrayReady." + id, out createdNew, security);
				// Manual reset keeps the event signaled for any later waiter. Any failure is only
				// logged, never thrown.
				ready.Set();
				LiteInstallation.Log("TrayReady signaled: readyId=" + id);
			}
			catch (Exception error) { LiteInstallation.Log("TrayReady initialized: readyId=" + id + "; event error=" + error.Message); }
		}
	}
}
