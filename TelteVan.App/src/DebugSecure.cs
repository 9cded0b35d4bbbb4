/*
 * Diagnostic helpers that exercise the secure settings store without changing it. One reads its
 * options, one checks the settings file's size, one decrypts the file with Windows DPAPI and
 * parses the JSON, and one runs the normal load path. The last two catch and drop every exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Telsavex.Core.Security;

namespace TelteVan.App
{
    public static class DebugSecure
    {
        public static void LogSecureOptions(string tag)
        {
            var opt = SecureSettings.Options;
        }

        public static void LogFileInfo(string tag)
        {
            var path = SecureSettings.SettingsPath;
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                var length = info.Length;
            }
        }

        public static void DebugReadRaw(string tag)
        {
            try
            {
                var path = SecureSettings.SettingsPath;
                if (!File.Exists(path)) return;

                var protectedBytes = File.ReadAllBytes(path);
                var opt = SecureSettings.Options;
                // Unprotect needs the same entropy and scope that protected the file; otherwise it
                // throws and the catch below absorbs it.
                var plainBytes = ProtectedData.Unprotect(protectedBytes, opt.Entropy, opt.Scope);

                var json = System.Text.Encoding.UTF8.GetString(plainBytes);
                var obj = JsonConvert.DeserializeObject<SecureStorage>(json);
            }
            catch (Exception ex)
            {
            }
        }

        public static void VerifyLoadRoundtrip(string tag)
        {
            try { var loaded = SecureSettings.Load(); }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Returns uppercase hex with the dashes stripped, so a 32-byte hash gives 64 characters;
        /// null input is hashed as an empty array.
        /// </summary>
        static string Sha256(byte[] data)
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(data ?? Array.Empty<byte>());
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}
