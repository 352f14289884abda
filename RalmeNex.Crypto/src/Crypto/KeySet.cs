/*
 * Holds one party's keys: a shared AES key, an RSA key pair with its cached public key hash, and a
 * concurrent map of peer states keyed by each peer's public key hash. Each symmetric encryption
 * creates a fresh IV that the caller must keep and pass to decryption. Asymmetric encryption and
 * signature verification look the peer up by hash and use that peer's public key. Decryption and
 * signing use this set's own private key. Static members supply a shared storage provider and
 * create new sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using log4net;

namespace RalmeNex.Crypto
{
    public class KeySet
    {
        private static ILog _log = LogManager.GetLogger(typeof(KeySet));
        /// <summary>
        /// One provider shared by all instances. Constructing it also sets ServiceStack's
        /// process-wide date settings.
        /// </summary>
        private static IKeySetProvider _provider = new FileSystemKeySetProvider();
        private byte[] _sharedSymKey = null;
        private RSA _asymKey = null;
        /// <summary>
        /// Cached when the RSA key is set. Any code that replaces _asymKey must recompute it, as
        /// Rekey does.
        /// </summary>
        private string _asymPublicKeyHash = null;
        private ConcurrentDictionary<string, PeerCommunicationState> _peerKeys = null;

        private KeySet() { }

        /// <summary>
        /// Leaves no RSA key, so PublicKeyHash stays null and only the symmetric members have a key
        /// to use.
        /// </summary>
        public KeySet(byte[] sharedSymKey) : this(sharedSymKey, null, null) { }

        public KeySet(byte[] sharedSymKey, RSA asymKey, IEnumerable<PeerCommunicationState> peerKeys)
        {
            _sharedSymKey = sharedSymKey;
            _asymKey = asymKey;
            if (_asymKey != null)
            {
                _asymPublicKeyHash = RsaUtils.GetPublicKeyHash(asymKey);
            }

            _peerKeys = new ConcurrentDictionary<string, PeerCommunicationState>();
            if (peerKeys != null)
            {
                foreach (PeerCommunicationState pcs in peerKeys)
                {
                    // TryAdd keeps the first state seen for a hash, so a later duplicate with the
                    // same PublicKeyHash is silently dropped.
                    _peerKeys.TryAdd(pcs.PublicKeyHash, pcs);
                }
            }
        }

        public byte[] SharedSymKey
        {
            get { return _sharedSymKey; }
            set { _sharedSymKey = value; }
        }

        public RSA AsymmetricKey
        {
            get { return _asymKey; }
        }

        public string PublicKeyHash
        {
            get { return _asymPublicKeyHash; }
        }

        public bool HasSharedSymKey
        {
            // Requires a non-null key. The zero-length array that LoadFromStore uses when there is
            // no sym file counts as having no key.
            get { return _sharedSymKey.Length > 0; }
        }

        public string PublicKeyXML
        {
            // false exports only the public modulus and exponent, which is safe to hand to peers.
            get { return _asymKey.ToXmlString(false); }
        }

        public ConcurrentDictionary<string, PeerCommunicationState> PeerKeys
        {
            get { return _peerKeys; }
        }

        /// <summary>
        /// Always creates a 2048-bit key, whatever length Initiate used. The shared key and peers
        /// are kept, and the stored copy changes only on the next SaveToStore.
        /// </summary>
        public void Rekey()
        {
            _asymKey = RsaUtils.CreateRsa(RsaKeyLengths.Bit2048);
            _asymPublicKeyHash = RsaUtils.GetPublicKeyHash(_asymKey);
        }

        /// <summary>
        /// A new IV comes back through iv on each call; the ciphertext cannot be decrypted without
        /// that same IV.
        /// </summary>
        public string SymEncrypt(string data, out byte[] iv)
        {
            iv = AesUtils.CreateIv();
            return AesUtils.Encrypt(data, _sharedSymKey, iv);
        }

        public byte[] SymEncrypt(byte[] data, out byte[] iv)
        {
            iv = AesUtils.CreateIv();
            return AesUtils.Encrypt(data, _sharedSymKey, iv);
        }

        public string SymDecrypt(string encDataBase64, byte[] iv)
        {
            return AesUtils.Decrypt(encDataBase64, _sharedSymKey, iv);
        }

        public byte[] SymDecrypt(byte[] data, byte[] iv)
        {
            return AesUtils.Decrypt(data, _sharedSymKey, iv);
        }

        public string AsymEncrypt(string data, string publicKeyHashOfPeer)
        {
            // Encrypts with the peer's public key, so only that peer's private key can decrypt. An
            // unknown hash throws instead of returning null. The result is the Base64 form of the
            // RSA ciphertext of the UTF-8 bytes.
            if (_peerKeys.ContainsKey(publicKeyHashOfPeer))
            {
                PeerCommunicationState peerPcs = _peerKeys[publicKeyHashOfPeer];
                byte[] dataToEncrypt = Encoding.UTF8.GetBytes(data);
                byte[] encryptedData = PlatformRsaUtils.Encrypt(peerPcs.PublicKey(), dataToEncrypt);
                string encData = Convert.ToBase64String(encryptedData);

                return encData;
            }
            else
            {
                throw new InvalidOperationException(String.Format("Peer [{0}] not found.", publicKeyHashOfPeer));
            }
        }

        public byte[] AsymEncrypt(byte[] data, string publicKeyHashOfPeer)
        {
            if (_peerKeys.ContainsKey(publicKeyHashOfPeer))
            {
                PeerCommunicationState peerPcs = _peerKeys[publicKeyHashOfPeer];
                return PlatformRsaUtils.Encrypt(peerPcs.PublicKey(), data);
            }
            else
            {
                throw new InvalidOperationException(String.Format("Peer [{0}] not found.", publicKeyHashOfPeer));
            }
        }

        public string AsymDecrypt(string encryptedBase64)
        {
            // This reverses the string AsymEncrypt as run by a peer holding this set's public key:
            // Base64 to bytes, RSA decrypt, then UTF-8.
            byte[] dataToDecrypt = Convert.FromBase64String(encryptedBase64);
            byte[] decryptedData = PlatformRsaUtils.Decrypt(_asymKey, dataToDecrypt);
            return Encoding.UTF8.GetString(decryptedData);
        }

        public byte[] AsymDecrypt(byte[] data)
        {
            return PlatformRsaUtils.Decrypt(_asymKey, data);
        }

        public string Authenticate(string data)
        {
            byte[] dataToSign = Encoding.UTF8.GetBytes(data);
            byte[] signature = Authenticate(dataToSign);
            return Convert.ToBase64String(signature);
        }

        public byte[] Authenticate(byte[] dataToSign)
        {
            // Exports the private parameters on every call and signs with SHA512. Verify must use
            // the same hash name and key length.
            return RsaUtils.Authenticate(dataToSign, _asymKey.ExportParameters(true), "SHA512", RsaKeyLengths.Bit2048);
        }

        public bool Verify(string data, string signature, string publicKeyHash)
        {
            // The data is plain text, as Authenticate(string) takes it; the signature must be
            // Base64 text. Otherwise FromBase64String throws a FormatException.
            byte[] dataToVerify = Encoding.UTF8.GetBytes(data);
            byte[] signatureToVerify = Convert.FromBase64String(signature);
            return Verify(dataToVerify, signatureToVerify, publicKeyHash);
        }

        /// <summary>
        /// Unlike AsymEncrypt, an unknown peer hash yields false instead of an exception, so false
        /// means either a bad signature or an unknown peer.
        /// </summary>
        public bool Verify(byte[] dataToVerify, byte[] signature, string publicKeyHash)
        {
            bool ret = false;
            if (_peerKeys.ContainsKey(publicKeyHash))
            {
                ret = RsaUtils.Verify(dataToVerify, signature, _peerKeys[publicKeyHash].PublicKey().ExportParameters(false), "SHA512", RsaKeyLengths.Bit2048);
            }

            return ret;
        }

        public static IKeySetProvider Provider
        {
            get { return _provider; }
        }

        public static KeySet Initiate()
        {
            return Initiate(RsaKeyLengths.Bit2048);
        }

        public static KeySet Initiate(RsaKeyLengths keyLength)
        {
            // For example, Initiate() passes Bit2048, so the set starts with a 2048-bit RSA key
            // and a new AES key from AesUtils.CreateKey.
            RSA asymKey = RsaUtils.CreateRsa(keyLength);

            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("New Keyset Created with key length [{0}] and public hash [{1}]", keyLength.ToString(), RsaUtils.GetPublicKeyHash(asymKey));
            }

            return new KeySet(AesUtils.CreateKey(), asymKey, null);
        }

        public void ReportPeers()
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Monitoring [{0}] peers.", _peerKeys.Count);

                foreach (var kvp in _peerKeys)
                {
                    // Null peer entries are skipped in the log, though they still count toward the
                    // peer total above.
                    if (kvp.Value != null)
                    {
                        _log.DebugFormat("Key: [{0}] {1}", kvp.Key, kvp.Value.ToString());
                    }
                }
            }
        }

    }
}
