/*
 * Validates numeric passwords and persists one per Windows user, encrypted with DPAPI in
 * current-user scope under the local application data folder. Save stores only the normalized form
 * and deletes the file when given null. Load returns null on any failure, so a missing, corrupt or
 * invalid file reads as no password.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace RenviRel.Lite {
    internal static class PasswordPreference {
        private static string PathName {
            get {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "RenviRelLite", "password.dat");
            }
        }

        /// <summary>
        /// Accepts ASCII, Persian and Arabic-Indic digits, mapping each one to its ASCII digit by
        /// its position in the table; for example, "۱۲۳4" becomes "1234". Any other character,
        /// including a space, makes the result null, as does a length outside 4 to 16 digits.
        /// </summary>
        internal static string Normalize(string value) {
            var digits = new StringBuilder();
            char[] persianDigits = { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            char[] arabicDigits = { '٠', '١', '٢', '٣', '٤', '٥', '٦', '٧', '٨', '٩' };
            foreach (char ch in (value ?? "")) {
                if (ch >= '0' && ch <= '9') digits.Append(ch);
                else if (Array.IndexOf(persianDigits, ch) >= 0) digits.Append((char)('0' + Array.IndexOf(persianDigits, ch)));
                else if (Array.IndexOf(arabicDigits, ch) >= 0) digits.Append((char)('0' + Array.IndexOf(arabicDigits, ch)));
                else return null;
            }
            return digits.Length < 4 || digits.Length > 16 ? null : digits.ToString();
        }

        internal static string Load() {
            try {
                // Normalizing again turns decrypted bytes that do not form a valid password into
                // null.
                return Normalize(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(PathName), null, DataProtectionScope.CurrentUser)));
            } catch { return null; }
        }

        internal static void Save(string password) {
            if (password == null) {
                if (File.Exists(PathName)) File.Delete(PathName);
                return;
            }
            string normalized = Normalize(password);
            // Invalid input throws rather than clearing the saved password.
            if (normalized == null) throw new ArgumentException("رمز باید بین ۴ تا ۱۶ رقم باشد.");
            // Creates the folder on the first save; this call does nothing if the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(PathName));
            File.WriteAllBytes(PathName, ProtectedData.Protect(
                Encoding.UTF8.GetBytes(normalized), null, DataProtectionScope.CurrentUser));
        }
    }
}
