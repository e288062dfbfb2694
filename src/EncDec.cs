/*
 * Encrypt and Decrypt both build their Aes through CreateAes, so the same key text gives the same
 * key in both, and only the IV travels with the data.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RunWatch
{
    /// <summary>
    /// AES with a key made from the given text; the result is Base64 of a random IV followed by
    /// the cipher text. Decrypt gives "" for a missing or unreadable value.
    /// </summary>
    public class EncDec
    {
        public static string Encrypt(string plain, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                // With the default padding, 5 plain bytes fill one 16-byte block, so the result is
                // 32 bytes before Base64.
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        public static string Decrypt(string cipher, string key)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipher);
                using (Aes aes = CreateAes(key))
                {
                    // The first 16 bytes are the IV that Encrypt put in front; 16 bytes is the AES
                    // block size, and the rest is the cipher text.
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(data, 0, iv, 0, 16);
                    aes.IV = iv;
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
            catch (Exception)
            {
                // Any exception on the way, such as bad Base64 or data shorter than 16 bytes,
                // gives an empty string.
                return "";
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, so a key text of any length becomes an AES-256 key.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            return aes;
        }
    }
}
