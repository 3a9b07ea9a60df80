/*
 * Describes a recently connected code, with an optional name, a favorite flag and the last
 * connection time.
 */
using System;

namespace RenviRel.Lite
{
    public class RecentItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DisplayName { get { return string.IsNullOrEmpty(Name) ? MainForm.FormatCode(Code) : Name; } }
        internal static string CleanName(string value)
        {
            string t = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Line breaks become spaces before trimming, and a 50-character result keeps only its
            // first 40.
            return t.Length > 40 ? t.Substring(0, 40) : t;
        }

        public bool Favorite { get; set; }

        public DateTime LastConnected { get; set; }
    }
}
