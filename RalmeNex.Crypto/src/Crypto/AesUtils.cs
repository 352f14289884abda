using System;
using System.Security.Cryptography;
using System.Text;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// AES-256 in CBC mode with PKCS#7 padding; text goes in as UTF-8 and comes out as base64.
    /// </summary>
    public static class AesUtils
    {
        /// <summary>
        /// Only CreateKey uses this; Encrypt and Decrypt take whatever key length the array passed
        /// in has, so a 256-bit key is 32 bytes.
        /// </summary>
        private const int KeySize = 256;

        public static byte[] CreateKey()
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = KeySize;
                aes.GenerateKey();
                return aes.Key;
            }
        }

        public static byte[] CreateIv()
        {
            using (Aes aes = Aes.Create())
            {
                // The IV is one AES block, 16 bytes, and must be the same one on both sides for
                // Decrypt to recover the first block.
                aes.GenerateIV();
                return aes.IV;
            }
        }

        public static string Encrypt(string text, byte[] key, byte[] iv)
        {
            return Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(text), key, iv));
        }

        public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(key, iv))
            {
                // PKCS#7 always adds padding, so the output is the input rounded up to the next 16
                // bytes: 5 bytes give 16, and 16 bytes give 32.
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static string Decrypt(string encryptedBase64, byte[] key, byte[] iv)
        {
            return Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(encryptedBase64), key, iv));
        }

        public static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
            {
                // A wrong key or IV, or truncated data, usually fails the padding check and throws
                // CryptographicException.
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
