using System;
using System.Security.Cryptography;
using System.Text;

namespace DradaNo.Services
{
    /// <summary>
    /// Seals credentials at rest with DPAPI (current-user scope). Profiles and logs are plain JSON files, so
    /// a plain-text secret exfiltrates destination credentials to anything that can read AppData. Sealing is
    /// transparent across a Windows user profile (including domain-roaming profiles, where the master keys
    /// travel with the account) but will not open on another user account or another machine.
    ///
    /// Deliberately lenient in both directions:
    ///   * Protect() falls back to plain text if the provider fails (headless/service sessions without a
    ///     profile), so a failed seal can never silently destroy a saved credential.
    ///   * Unprotect() passes plain text through untouched, so profiles written by older builds keep working
    ///     and get sealed on the next save.
    /// </summary>
    public static class SecretProtector
    {
        /// <summary>
        /// These bytes must never change. Values sealed with other entropy cannot be opened, and
        /// Unprotect returns "" for them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DradaNo/credentials/v1");
        /// <summary>
        /// Any value starting with this prefix counts as sealed. A plain secret that begins with
        /// "dpapi:" is left unsealed by Protect and comes back as "" from Unprotect.
        /// </summary>
        private const string Prefix = "dpapi:";

        public static bool IsProtected(string value) => value != null && value.StartsWith(Prefix, StringComparison.Ordinal);

        public static string Protect(string plainText)
        {
            // Null comes back as "", and an already sealed value is returned unchanged, so sealing
            // twice is harmless.
            if (string.IsNullOrEmpty(plainText) || IsProtected(plainText))
                return plainText ?? string.Empty;
            try
            {
                var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(sealedBytes);
            }
            catch
            {
                return plainText; // provider unavailable — keep working rather than lose the credential
            }
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return string.Empty;
            if (!IsProtected(stored))
                return stored;
            try
            {
                // Strips the 6-character prefix before base64-decoding. Bad base64 lands in the
                // catch like any other failure.
                var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(Prefix.Length)), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return string.Empty; // sealed on another account/machine — prompt for the credential again
            }
        }
    }
}
