using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace RenviRel.Lite {
    /// <summary>
    /// The SYSTEM installer's view of the signed-in users: which sessions have one, whose they
    /// are, and starting the dock inside them with their own token.
    /// </summary>
    internal static class LiteUserSession {
        const int WTSActive = 0, WTSDisconnected = 4, TokenPrimary = 1, SecurityIdentification = 1, WaitObject0 = 0;
        const uint MaximumAllowed = 0x02000000, CreateUnicodeEnvironment = 0x400;
        /// <summary>
        /// A disconnected remote session keeps its user signed in, and a remote-desktop host must
        /// go on serving it, so it counts. A session whose user token can't be had has no user.
        /// </summary>
        internal static List<int> ActiveSessions() {
            var sessions = new List<int>(); IntPtr info; int count;
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out info, out count)) throw new Win32Exception();
            try {
                int size = Marshal.SizeOf(typeof(SessionInfo));
                for (int i = 0; i < count; i++) {
                    var session = (SessionInfo)Marshal.PtrToStructure(new IntPtr(info.ToInt64() + (long)i * size), typeof(SessionInfo));
                    if (session.SessionId != 0 && (session.State == WTSActive || session.State == WTSDisconnected) && UserSid(session.SessionId) != null) sessions.Add(session.SessionId);
                }
            }
            finally { WTSFreeMemory(info); }
            return sessions;
        }
        /// <summary>
        /// Null when the session has no signed-in user (or this process is not SYSTEM).
        /// </summary>
        internal static string UserSid(int session) {
            IntPtr token;
            if (!WTSQueryUserToken(session, out token)) return null;
            try { using (var identity = new WindowsIdentity(token)) return identity.User.Value; }
            finally { CloseHandle(token); }
        }
        /// <summary>
        /// 0 once the new dock has signalled its tray ready (LiteTrayReady), 41 when it did not
        /// within a minute, 43 when it could not start or exited first.
        /// </summary>
        internal static int LaunchAsUser(int session, string exe, string args, string readyId, out int pid) {
            pid = 0; IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
            try {
                if (!WTSQueryUserToken(session, out token) || !DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityIdentification, TokenPrimary, out primary)) { LiteInstallation.Log("FAIL user token session=" + session + " error=" + Marshal.GetLastWin32Error()); return 43; }
                // The user's own environment, so the dock finds the user's profile folders rather than SYSTEM's.
                if (!CreateEnvironmentBlock(out environment, primary, false)) environment = IntPtr.Zero;
                var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" }; ProcessInformation process;
                // CreateProcessAsUserW may write into the command line, so it gets a buffer of its own.
                if (!CreateProcessAsUser(primary, null, new StringBuilder("\"" + exe + "\" " + args), IntPtr.Zero, IntPtr.Zero, false, CreateUnicodeEnvironment, environment, Path.GetDirectoryName(exe), ref startup, out process)) { LiteInstallation.Log("FAIL launch session=" + session + " error=" + Marshal.GetLastWin32Error()); return 43; }
                CloseHandle(process.hThread); pid = process.dwProcessId;
                try {
                    Stopwatch wait = Stopwatch.StartNew();
                    // The dock creates the event itself, so it is opened once it exists.
                    while (wait.ElapsedMilliseconds < 60000) {
                        try { using (var ready = EventWaitHandle.OpenExisting(@"Global\RenviRelLite.TrayReady." + readyId)) if (ready.WaitOne(Math.Max(0, 60000 - (int)wait.ElapsedMilliseconds))) { LiteInstallation.Log("User launch ready session=" + session + " pid=" + pid); return 0; } }
                        catch (WaitHandleCannotBeOpenedException) { }
                        if (WaitForSingleObject(process.hProcess, 200) == WaitObject0) { LiteInstallation.Log("FAIL user launch exited before tray ready, session=" + session); return 43; }
                    }
                    LiteInstallation.Log("FAIL user launch tray not ready, session=" + session); return 41;
                }
                finally { CloseHandle(process.hProcess); }
            }
            finally { if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment); if (primary != IntPtr.Zero) CloseHandle(primary); if (token != IntPtr.Zero) CloseHandle(token); }
        }
        [StructLayout(LayoutKind.Sequential)] struct SessionInfo { internal int SessionId; internal IntPtr WinStationName; internal int State; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct StartupInfo { internal int cb; internal string lpReserved, lpDesktop, lpTitle; internal int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; internal short wShowWindow, cbReserved2; internal IntPtr lpReserved2, hStdInput, hStdOutput, hStdError; }
        [StructLayout(LayoutKind.Sequential)] struct ProcessInformation { internal IntPtr hProcess, hThread; internal int dwProcessId, dwThreadId; }
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);
        [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")] static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation process);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr handle, int milliseconds);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    }
}
