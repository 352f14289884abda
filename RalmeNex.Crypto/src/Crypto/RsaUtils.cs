using System;
using System.Security.Cryptography;
using System.Text;

namespace RalmeNex.Crypto
{
    /// <summary>
    /// RSA key pairs, the hash that names a public key, and signatures.
    /// </summary>
    public static class RsaUtils
    {
        public static RSA CreateRsa(RsaKeyLengths keyLength)
        {
            return new RSACryptoServiceProvider((int)keyLength);
        }

        /// <summary>
        /// The first 8 bytes of the SHA-256 of the public key's XML, in hex: the same for the same key on
        /// every side, fit for a file name and for the 16 characters the agent store keeps.
        /// </summary>
        public static string GetPublicKeyHash(RSA rsa)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)));
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
            }
        }

        /// <summary>Signs the data with the private key (PKCS#1 v1.5 over the named hash, e.g. "SHA512").</summary>
        public static byte[] Authenticate(byte[] dataToSign, RSAParameters privateKey, string hashAlgorithm, RsaKeyLengths keyLength)
        {
            using (RSA rsa = CreateRsa(keyLength))
            {
                rsa.ImportParameters(privateKey);
                return rsa.SignData(dataToSign, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
            }
        }

        public static bool Verify(byte[] dataToVerify, byte[] signature, RSAParameters publicKey, string hashAlgorithm, RsaKeyLengths keyLength)
        {
            using (RSA rsa = CreateRsa(keyLength))
            {
                rsa.ImportParameters(publicKey);
                return rsa.VerifyData(dataToVerify, signature, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
            }
        }
    }
}
