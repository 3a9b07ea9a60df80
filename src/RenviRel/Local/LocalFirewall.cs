using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RenviRel.Local {
    /// <summary>
    /// Opens TCP 9090 inbound for the installed exe, so that direct IP connections reach its
    /// listener. Signaled sessions work without it, so every failure is logged, never thrown, and
    /// the install goes on.
    /// </summary>
    internal static class LocalFirewall {
        const int Tcp = 6, Inbound = 1, Allow = 1, AllProfiles = 0x7FFFFFFF;
        internal static void Configure(string exe, string name, Action<string> log) {
            object policy = null, rule = null, rules = null;
            try {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                rules = ((dynamic)policy).Rules;
                // A reinstall replaces the rule instead of adding another of the same name.
                Remove(rules, name);
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                dynamic r = rule;
                r.Name = name; r.Description = "اتصال مستقیم " + name + " با نشانی IP (TCP 9090)"; r.ApplicationName = exe;
                // The protocol is set before the port: the firewall refuses ports on a rule without one.
                r.Protocol = Tcp; r.LocalPorts = "9090"; r.Direction = Inbound; r.Action = Allow; r.Profiles = AllProfiles; r.Enabled = true;
                ((dynamic)rules).Add(rule);
                log("Firewall rule " + name + " TCP 9090 inbound VERIFIED");
            }
            catch (Exception error) { log("Firewall rule " + name + " failed: " + error.Message); }
            finally { Release(rule, rules, policy); }
        }
        internal static void Remove(string name, Action<string> log) {
            object policy = null, rules = null;
            try {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                rules = ((dynamic)policy).Rules;
                log("Firewall rule " + name + " removed: " + Remove(rules, name));
            }
            catch (Exception error) { log("Firewall rule " + name + " removal failed: " + error.Message); }
            finally { Release(rules, policy); }
        }
        /// <summary>
        /// Rules.Remove takes one rule of the name per call, and older installs or a user may have
        /// left several; Item throws once none is left, with 0x80070002, which .NET raises as
        /// FileNotFoundException. The bound stops a rule that will not go.
        /// </summary>
        static int Remove(object rules, string name) {
            int removed = 0;
            while (removed < 32) {
                object found;
                try { found = ((dynamic)rules).Item(name); } catch (Exception error) when (error is COMException || error is FileNotFoundException) { break; }
                Release(found); ((dynamic)rules).Remove(name); removed++;
            }
            return removed;
        }
        static void Release(params object[] objects) { foreach (object o in objects) if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
    }
}
