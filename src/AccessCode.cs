/*
 * Access codes have the form tester.expiry.secret, with the expiry in Unix seconds. The saved copy
 * is protected with DPAPI for the current user, so launcher.json is of no use on another account.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ProjectTD.QaLauncher
{
    internal static class AccessCode
    {
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ProjectTD.QaLauncher.Access");

        public static string Protect(string code)
        {
            if (code == null) return null;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(code), Entropy,
                                                                DataProtectionScope.CurrentUser));
        }

        /// <summary>Null when nothing is saved or the saved copy cannot be opened here.</summary>
        public static string Unprotect(string saved)
        {
            if (saved == null) return null;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), Entropy,
                                                                       DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException) { return null; }
        }

        /// <summary>The expiry the code carries, in UTC; DateTime.MaxValue when it carries none.</summary>
        public static DateTime Expiry(string code)
        {
            string[] parts = (code ?? "").Split('.');
            long unix;
            if (parts.Length == 3 && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out unix)
                && unix <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            return DateTime.MaxValue;
        }
    }
}
