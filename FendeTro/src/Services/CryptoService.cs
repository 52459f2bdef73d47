/*
 * Creates or loads one 32-byte AES key and uses it to encrypt and decrypt strings with AES-GCM.
 * CreateAsync must succeed before Encrypt or Decrypt can be used; the key file lives under the
 * app's local folder in wrapped form, and the plain key is kept only in memory. Encrypt packs a
 * fresh nonce, the tag and the ciphertext into one Base64 string, and Decrypt cuts that string
 * apart at the same fixed offsets.
 */
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace FendeTro.Services
{
    /// <summary>
    /// Scrambles saved passwords with AES-GCM. The key itself is wrapped with
    /// Windows DPAPI. The password list on disk is useless on its
    /// own — it can only be opened as the same person, on the same machine.
    /// </summary>
    public sealed class CryptoService
    {
        private const string KeyFolder = "vault";
        private const string KeyFile = "master.key";
        /// <summary>
        /// Decrypt splits stored strings at these sizes, so changing either one makes every string
        /// saved earlier unreadable.
        /// </summary>
        private const int NonceBytes = 12;
        private const int TagBytes = 16;

        private readonly byte[] _key;

        private CryptoService(byte[] key) => _key = key;

        public static async Task<CryptoService?> CreateAsync()
        {
            var path = Path.Combine(AppDataHelper.LocalFolderPath, KeyFolder, KeyFile);
            var dir = Path.Combine(AppDataHelper.LocalFolderPath, KeyFolder);
            try
            {
                byte[] key;
                if (!File.Exists(path))
                {
                    // A 32-byte key means AES-256. A new key is made only when the file is
                    // missing, so if the file is deleted, strings encrypted with the old key
                    // decrypt to null afterwards.
                    key = RandomNumberGenerator.GetBytes(32);
                    Directory.CreateDirectory(dir);
                    var wrapped = await WrapKeyAsync(key);
                    await File.WriteAllBytesAsync(path, wrapped);
                }
                else
                {
                    var raw = await File.ReadAllBytesAsync(path);
                    // The wrapped key may be stored as Base64 text or as raw bytes; accept either.
                    byte[] wrapped;
                    try { wrapped = Convert.FromBase64String(Encoding.UTF8.GetString(raw)); }
                    catch { wrapped = raw; }
                    key = await UnwrapKeyAsync(wrapped);
                }
                return new CryptoService(key);
            }
            catch
            {
                // Any failure here, whether file access or unwrapping, gives null, and callers
                // such as CardVaultService.CreateAsync pass that null on.
                return null;
            }
        }

        /// <summary>Returns <c>nonce + tag + ciphertext</c>, all inside one Base64 string.</summary>
        public string Encrypt(string plainText)
        {
            var plain = Encoding.UTF8.GetBytes(plainText ?? "");
            var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            // GCM output is exactly as long as its input, so no padding is needed.
            var cipher = new byte[plain.Length];
            var tag = new byte[TagBytes];
            using (var aes = new AesGcm(_key, TagBytes))
                aes.Encrypt(nonce, plain, cipher, tag);

            // Layout is nonce (bytes 0–11), tag (12–27), then ciphertext. An empty plaintext gives
            // 28 bytes, which is 40 Base64 characters.
            var combined = new byte[NonceBytes + TagBytes + cipher.Length];
            Buffer.BlockCopy(nonce, 0, combined, 0, NonceBytes);
            Buffer.BlockCopy(tag, 0, combined, NonceBytes, TagBytes);
            Buffer.BlockCopy(cipher, 0, combined, NonceBytes + TagBytes, cipher.Length);
            return Convert.ToBase64String(combined);
        }

        /// <summary>Returns null if the string isn't ours or has been tampered with.</summary>
        public string? Decrypt(string stored)
        {
            try
            {
                var combined = Convert.FromBase64String(stored ?? "");
                // Fewer than 28 bytes cannot hold a nonce and a tag; exactly 28 decodes to an
                // empty string.
                if (combined.Length < NonceBytes + TagBytes) return null;
                var nonce = combined[..NonceBytes];
                var tag = combined[NonceBytes..(NonceBytes + TagBytes)];
                var cipher = combined[(NonceBytes + TagBytes)..];
                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(_key, TagBytes);
                // A wrong key or changed bytes makes the tag check throw, which the catch turns
                // into null.
                aes.Decrypt(nonce, cipher, tag, plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                return null;
            }
        }

        private static async Task<byte[]> WrapKeyAsync(byte[] key)
        {
            // The "LOCAL=user" descriptor ties the wrapped key to the current Windows user on this
            // machine.
            var provider = new Windows.Security.Cryptography.DataProtection.DataProtectionProvider("LOCAL=user");
            var buffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(key);
            var protectedBuffer = await provider.ProtectAsync(buffer);
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(protectedBuffer, out var result);
            return result;
        }

        private static async Task<byte[]> UnwrapKeyAsync(byte[] wrapped)
        {
            var provider = new Windows.Security.Cryptography.DataProtection.DataProtectionProvider("LOCAL=user");
            var buffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(wrapped);
            var plain = await provider.UnprotectAsync(buffer);
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(plain, out var result);
            return result;
        }
    }
}
