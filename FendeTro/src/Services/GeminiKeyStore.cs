/*
 * Keeps one API key in a file in the app's local folder, protected with Windows data protection
 * for the current user and stored as Base64 text. Saving and clearing both raise KeyChanged so
 * listeners can re-read the key. Reading reverses the same steps and returns null if the file is
 * missing or any step fails. HasKey only checks that the file exists, not that it can be
 * unprotected.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace FendeTro.Services
{
    public static class GeminiKeyStore
    {
        public static event EventHandler? KeyChanged;
        private static string FilePath
            => Path.Combine(AppDataHelper.LocalFolderPath, "gemini-key.dat");

        public static bool HasKey => File.Exists(FilePath);

        public static async Task SaveKeyAsync(string apiKey)
        {
            // Null becomes empty and surrounding whitespace is dropped, so a pasted key with a
            // trailing newline is stored as the bare key.
            var trimmed = (apiKey ?? "").Trim();
            var provider = new DataProtectionProvider("LOCAL=user");
            var source = CryptographicBuffer.ConvertStringToBinary(trimmed, BinaryStringEncoding.Utf8);
            var protectedBuf = await provider.ProtectAsync(source);
            var encoded = CryptographicBuffer.EncodeToBase64String(protectedBuf);
            await File.WriteAllTextAsync(FilePath, encoded);
            KeyChanged?.Invoke(null, EventArgs.Empty);
        }

        public static async Task<string?> GetKeyAsync()
        {
            if (!File.Exists(FilePath)) return null;
            try
            {
                var encoded = await File.ReadAllTextAsync(FilePath);
                var buffer = CryptographicBuffer.DecodeFromBase64String(encoded);
                var provider = new DataProtectionProvider("LOCAL=user");
                var unprotected = await provider.UnprotectAsync(buffer);
                return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotected);
            }
            catch
            {
                // Bad Base64, a damaged file or one protected for another user all come back as
                // null, the same as having no key.
                return null;
            }
        }

        public static void ClearKey()
        {
            if (File.Exists(FilePath))
            {
                try { File.Delete(FilePath); } catch { }
            }
            KeyChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
