/*
 * Turns a loosely typed nearby-device response into a deduplicated, sorted list of devices other
 * than this one. Only string-keyed dictionaries are read. Entries with an invalid or repeated code
 * are dropped, and host names are cleaned and capped before the list is sorted by name and then by
 * code.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RenviRel.Lite {
    public sealed class NearbyDevice {
        public string Code { get; set; }
        public string Hostname { get; set; }

        internal static List<NearbyDevice> Parse(object result, string ownCode) {
            var items = result as IEnumerable;
            // A string is itself an IEnumerable of chars, so it is rejected explicitly.
            if (!(result is IEnumerable) || result is string) {
                throw new InvalidOperationException("Invalid nearby device response.");
            }
            var devices = new List<NearbyDevice>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in items) {
                if (!(item is Dictionary<string, object> fields)) continue;
                string Read(string key, string legacy) {
                    object value;
                    // The lowercase key wins when present. If it holds a non-string value the
                    // result is null, and the legacy key is not consulted.
                    return fields.TryGetValue(key, out value) || fields.TryGetValue(legacy, out value)
                        ? value as string : null;
                }
                string code = Read("code", "Code");
                // A code must be exactly nine ASCII digits and must differ from the caller's own
                // code. For example, "12345678A" passes the length check but fails the digit check
                // below.
                if (code == null || code.Length != 9 || code == ownCode) continue;
                bool numeric = true;
                foreach (char ch in code) if (ch < '0' || ch > '9') numeric = false;
                // seen.Add returns false for a repeat, so the first entry with a given code wins.
                if (!numeric || !seen.Add(code)) continue;
                // Line breaks become spaces so a name stays on one line. Names longer than 100
                // characters are cut, and an empty name gets a fixed fallback label.
                string name = (Read("hostname", "Hostname") ?? "").Replace('\r', ' ')
                    .Replace('\n', ' ').Trim();
                if (name.Length > 100) name = name.Substring(0, 100);
                devices.Add(new NearbyDevice {
                    Code = code,
                    Hostname = name.Length == 0 ? "دستگاه" : name
                });
            }
            // Names that tie when compared in the current culture ignoring case fall back to
            // ordinal code order, so the order is fully determined.
            devices.Sort((a, b) => {
                int byName = StringComparer.CurrentCultureIgnoreCase.Compare(a.Hostname, b.Hostname);
                return byName != 0 ? byName : StringComparer.Ordinal.Compare(a.Code, b.Code);
            });
            return devices;
        }
    }
}
