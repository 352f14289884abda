using System.Security.Cryptography;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// RSA encryption with OAEP padding, the same on both sides: to a peer's public key, and back
    /// with the own private key.
    /// </summary>
    public static class PlatformRsaUtils
    {
        public static byte[] Encrypt(RSA publicKey, byte[] data)
        {
            return publicKey.Encrypt(data, RSAEncryptionPadding.OaepSHA1);
        }

        public static byte[] Decrypt(RSA privateKey, byte[] data)
        {
            return privateKey.Decrypt(data, RSAEncryptionPadding.OaepSHA1);
        }
    }
}
