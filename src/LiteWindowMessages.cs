using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenviRel.Lite {
    /// <summary>
    /// Asks the docks of other copies of this program to come forward or to exit. The dock answers
    /// RestoreMessage with RestoreDock and CloseMessage by exiting; both are registered window
    /// messages, so no other program takes them for its own.
    /// </summary>
    internal static class LiteWindowMessages {
        internal sealed class Target { internal int Pid; internal int Session; internal long Started; }
        /// <summary>
        /// Without user32 (Mono) nothing can post these, so the fallbacks only have to stay clear of
        /// real messages: they sit in the registered range.
        /// </summary>
        internal static readonly int RestoreMessage = Register("RenviRelLite.Restore", 0xC7A1), CloseMessage = Register("RenviRelLite.Close", 0xC7A2);
        static int Register(string name, int fallback) { try { int message = (int)RegisterWindowMessage(name); return message != 0 ? message : fallback; } catch (DllNotFoundException) { return fallback; } catch (EntryPointNotFoundException) { return fallback; } }

        /// <summary>
        /// True when no older portable copy runs in this session, or all of them exited when asked.
        /// Same or newer versions are left running: the single-instance mutex restores them.
        /// </summary>
        internal static bool CloseOlderPortableInstances() {
            int session = Process.GetCurrentProcess().SessionId;
            List<Target> older = Find(0, path => !LiteInstallation.SamePath(path, LiteInstallation.InstalledExe) && LiteInstallation.FileVersion(path) < LiteInstallation.Version).FindAll(t => t.Session == session);
            if (older.Count == 0) return true;
            foreach (Target target in older) Post(target.Pid, CloseMessage);
            bool closed = WaitForExit(older, 15000);
            LiteInstallation.Log("Older portable instances " + older.Count + (closed ? " closed" : " did not exit; this copy quits"));
            return closed;
        }
        internal static void RestoreExisting() {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (Target target in FindUiProcesses(0)) if (target.Session == session) Post(target.Pid, RestoreMessage);
        }
        /// <summary>
        /// Runs in each user's session for the SYSTEM installer (--upgrade-close). 0 when every
        /// dock of this session exited, 40 as LiteInstallation reports a UI that stays.
        /// </summary>
        internal static int CloseInCurrentSession(int originPid) {
            int session = Process.GetCurrentProcess().SessionId;
            List<Target> targets = FindUiProcesses(originPid).FindAll(t => t.Session == session);
            foreach (Target target in targets) Post(target.Pid, CloseMessage);
            if (WaitForExit(targets, 30000)) return 0;
            LiteInstallation.Log("FAIL 40 upgrade close: UI still running in session " + session); return 40;
        }
        internal static List<Target> FindUiProcesses(int origin) { return Find(origin, path => true); }
        /// <summary>
        /// Copies are recognised by their file's version resource, so a renamed portable copy is
        /// found, while every other program is left alone; under Mono every managed program's
        /// module is the mono binary, which never passes. Session 0 holds services and the SYSTEM
        /// setup copies, never a dock.
        /// </summary>
        static List<Target> Find(int origin, Predicate<string> also) {
            var targets = new List<Target>(); int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses()) using (p) {
                try {
                    if (p.Id == self || p.Id == origin || p.SessionId == 0) continue;
                    string path = p.MainModule.FileName; FileVersionInfo fi = FileVersionInfo.GetVersionInfo(path);
                    bool lite = fi.FileDescription == LiteInstallation.ProductName && (fi.ProductName == LiteInstallation.ProductName
                        || fi.ProductName != null && fi.ProductName.StartsWith("RenviRel.lite.", StringComparison.OrdinalIgnoreCase));
                    if (lite && also(path)) targets.Add(new Target { Pid = p.Id, Session = p.SessionId, Started = p.StartTime.ToUniversalTime().Ticks });
                }
                // Processes of other users or that just exited cannot be read; none of them is ours to close.
                catch (Exception) { }
            }
            return targets;
        }
        /// <summary>
        /// The start time tells a process from a later one that reused its id.
        /// </summary>
        static bool WaitForExit(List<Target> targets, int milliseconds) {
            Stopwatch wait = Stopwatch.StartNew();
            while (true) {
                bool remaining = false;
                foreach (Target target in targets)
                    try { using (Process p = Process.GetProcessById(target.Pid)) if (!p.HasExited && p.StartTime.ToUniversalTime().Ticks == target.Started) remaining = true; } catch (ArgumentException) { } catch (InvalidOperationException) { }
                if (!remaining) return true;
                if (wait.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(200);
            }
        }
        /// <summary>
        /// Every top-level window of the process gets the message, hidden ones included: a dock
        /// started in the background has no visible window. Only the dock knows the message; the
        /// other WinForms windows pass it to DefWindowProc.
        /// </summary>
        static void Post(int pid, int message) {
            EnumWindowsProc each = (window, unused) => { int owner; GetWindowThreadProcessId(window, out owner); if (owner == pid) PostMessage(window, message, IntPtr.Zero, IntPtr.Zero); return true; };
            EnumWindows(each, IntPtr.Zero); GC.KeepAlive(each);
        }
        delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")] static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr window, out int pid);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")] static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    }
}
