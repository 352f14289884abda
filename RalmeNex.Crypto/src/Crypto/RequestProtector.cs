/*
 * Wraps requests and responses in a hybrid envelope and unwraps them again, using the process-wide
 * key set from ServiceLocator for signing, verifying and the asymmetric step. Securing serializes
 * the object with protobuf, encrypts it with a fresh symmetric key and IV, and signs the
 * ciphertext. It then serializes the key and IV with protobuf and encrypts them asymmetrically for
 * the peer's public key hash, and puts the sender's own hash in the envelope. Interpreting
 * reverses these steps only after the sender's hash is found among known peers and the signature
 * checks out, so both sides need the same wire format and must know each other's keys.
 */
namespace RalmeNex.Crypto {
    using System;
    using System.IO;
    using System.Reflection;
    using RalmeNex.Crypto.Configuration;
    using RalmeNex.Web.Services.Common;
    using log4net;
    using ProtoBuf;
    using ServiceStack.ServiceHost;
    
    
    public static class RequestProtector {
        
        private static ILog _log = null;

        private static CryptoConfigurationElement _cryptoConfig = null;

        static RequestProtector() {
            _log = LogManager.GetLogger(typeof(RequestProtector));
            // A default configuration element supplies KeySize; it is created once, when the class
            // is first used.
            _cryptoConfig = new CryptoConfigurationElement();
        }
        
        public static Dto.EncryptedRequest SecureRequest(Request request, string publicKeyHash) {
            Dto.EncryptedRequest encryptedRequest = null;
            // Returns null when there is no request or the configured key size is zero or less, so
            // callers must handle a null envelope.
            if (((request != null) 
                        && (_cryptoConfig.KeySize > 0))) {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("Recived a request of type [{0}]", request.GetType().Name);
                }
                encryptedRequest = new Dto.EncryptedRequest();
                // The assembly-qualified name lets the receiver resolve the exact type with
                // Type.GetType.
                encryptedRequest.Type = request.GetType().AssemblyQualifiedName;
                byte[] IV = null;
                MemoryStream ms = new MemoryStream();
                Serializer.Serialize(ms, request);
                ms.Seek(0, SeekOrigin.Begin);
                KeySet keySet = null;
                // Only a KeySize equal to a defined RsaKeyLengths value is passed on; any other
                // positive size falls back to the KeySet defaults.
                if (Enum.IsDefined(typeof(RsaKeyLengths), _cryptoConfig.KeySize)) {
                    keySet = KeySet.Initiate(((RsaKeyLengths)(_cryptoConfig.KeySize)));
                }
                else {
                    keySet = KeySet.Initiate();
                }
                // A new key set for each message gives every envelope its own symmetric key. The
                // IV produced here must travel with that key, because decryption needs both.
                encryptedRequest.EncryptedBody = keySet.SymEncrypt(ms.ToArray(), out IV);
                // The signature covers the ciphertext rather than the plaintext, so the receiver
                // can verify before it decrypts anything.
                encryptedRequest.Signature = ServiceLocator.KeySet.Authenticate(encryptedRequest.EncryptedBody);
                Dto.KeyData keyData = new Dto.KeyData();
                keyData.SymKey = keySet.SharedSymKey;
                keyData.IV = IV;
                MemoryStream keyDataStream = new MemoryStream();
                Serializer.Serialize(keyDataStream, keyData);
                // Key and IV are serialized together as KeyData, and only this small blob goes
                // through asymmetric encryption, tied to the peer's key hash.
                encryptedRequest.SymKey = ServiceLocator.KeySet.AsymEncrypt(keyDataStream.ToArray(), publicKeyHash);
                // The receiver looks this hash up among its peer keys to choose the key it
                // verifies the signature with.
                encryptedRequest.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash;
            }
            return encryptedRequest;
        }
        
        public static object InterpretRequest(Dto.EncryptedRequest request) {
            ReturnableRequest<Response> unEncryptedResult = null;
            // Returns null for a missing envelope or key blob, an unknown sender hash, a missing
            // or failing signature, or a type that cannot be resolved or is not a Request; every
            // rejection after the first is logged at error level.
            if (((request != null) 
                        && (request.SymKey != null))) {
                PeerCommunicationState peerKeyState = null;
                if ((ServiceLocator.KeySet.PeerKeys.TryGetValue(request.PublicKeyHash, out peerKeyState) == false)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted request from an unknown party with Public Key Hash: [{0}]", request.PublicKeyHash);
                    }
                    return unEncryptedResult;
                }
                if ((request.Signature == null)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted request with null signature from Public Key Hash: [{0}]", request.PublicKeyHash);
                    }
                    return unEncryptedResult;
                }
                if ((ServiceLocator.KeySet.Verify(request.EncryptedBody, request.Signature, request.PublicKeyHash) == false)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted request verification failed from Public Key Hash: [{0}]", request.PublicKeyHash);
                    }
                    return unEncryptedResult;
                }
                // Reached only after verification, so the peer's incoming counter counts verified
                // messages; a type rejected further down still leaves the counter incremented.
                peerKeyState.IncrementMessageInCounter();
                // Unwraps the KeyData blob with this process's own key, then rebuilds a key set
                // from the symmetric key alone and supplies the IV separately.
                byte[] symKeyData = ServiceLocator.KeySet.AsymDecrypt(request.SymKey);
                MemoryStream symKeyDataStream = new MemoryStream(symKeyData);
                symKeyDataStream.Seek(0, SeekOrigin.Begin);
                Dto.KeyData deseralizedKeyModel = Serializer.Deserialize<Dto.KeyData>(symKeyDataStream);
                KeySet keySet = new KeySet(deseralizedKeyModel.SymKey);
                byte[] bodyData = keySet.SymDecrypt(request.EncryptedBody, deseralizedKeyModel.IV);
                // Type.GetType returns null when the named type or its assembly cannot be found in
                // this process; the type must also derive from Request before it is deserialized.
                Type requestType = Type.GetType(request.Type);
                if (((requestType == null) 
                            || (typeof(Request).IsAssignableFrom(requestType) == false))) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted request of unsupported type [{0}] from Public Key Hash: [{1}]", request.Type, request.PublicKeyHash);
                    }
                    return unEncryptedResult;
                }
                MemoryStream bodyDataStream = new MemoryStream(bodyData);
                bodyDataStream.Seek(0, SeekOrigin.Begin);
                // Deserializes by runtime type, so the caller receives the concrete request class
                // typed as object.
                return Serializer.NonGeneric.Deserialize(requestType, bodyDataStream);
            }
            else {
                return unEncryptedResult;
            }
        }

        private static CryptoConfigurationElement CryptoConfiguration {
            get {
                return _cryptoConfig;
            }
            set {
                _cryptoConfig = value;
            }
        }
        
        /// <summary>
        /// Mirrors SecureRequest but accepts any object and serializes it non-generically by its
        /// runtime type. It checks only for a null response, not for a positive key size, before
        /// building the envelope.
        /// </summary>
        public static Dto.EncryptedResponse SecureResponse(object response, string publicKeyHash) {
            Dto.EncryptedResponse encryptedResponse = null;
            if ((response != null)) {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("Recived a response of type [{0}]", response.GetType().Name);
                }
                encryptedResponse = new Dto.EncryptedResponse();
                encryptedResponse.Type = response.GetType().AssemblyQualifiedName;
                byte[] IV = null;
                MemoryStream ms = new MemoryStream();
                Serializer.NonGeneric.Serialize(ms, response);
                ms.Seek(0, SeekOrigin.Begin);
                KeySet keySet = null;
                if (Enum.IsDefined(typeof(RsaKeyLengths), _cryptoConfig.KeySize)) {
                    keySet = KeySet.Initiate(((RsaKeyLengths)(_cryptoConfig.KeySize)));
                }
                else {
                    keySet = KeySet.Initiate();
                }
                encryptedResponse.EncryptedBody = keySet.SymEncrypt(ms.ToArray(), out IV);
                encryptedResponse.Signature = ServiceLocator.KeySet.Authenticate(encryptedResponse.EncryptedBody);
                Dto.KeyData keyData = new Dto.KeyData();
                keyData.SymKey = keySet.SharedSymKey;
                keyData.IV = IV;
                MemoryStream keyDataStream = new MemoryStream();
                Serializer.Serialize(keyDataStream, keyData);
                encryptedResponse.SymKey = ServiceLocator.KeySet.AsymEncrypt(keyDataStream.ToArray(), publicKeyHash);
                encryptedResponse.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash;
            }
            return encryptedResponse;
        }
        
        /// <summary>
        /// Applies the same checks in the same order as InterpretRequest: an unknown hash, a
        /// missing signature or a failed verification returns null before any decryption, and the
        /// peer's counter rises only once verification passes.
        /// </summary>
        public static Response InterpretResponse(Dto.EncryptedResponse response) {
            Response unEncryptedResult = null;
            if (((response != null) 
                        && (response.SymKey != null))) {
                PeerCommunicationState peerKeyState = null;
                if ((ServiceLocator.KeySet.PeerKeys.TryGetValue(response.PublicKeyHash, out peerKeyState) == false)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted response from an unknown party with Public Key Hash: [{0}]", response.PublicKeyHash);
                    }
                    return unEncryptedResult;
                }
                if ((response.Signature == null)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted response with null signature from Public Key Hash: [{0}]", response.PublicKeyHash);
                    }
                    return unEncryptedResult;
                }
                if ((ServiceLocator.KeySet.Verify(response.EncryptedBody, response.Signature, response.PublicKeyHash) == false)) {
                    if (_log.IsErrorEnabled) {
                        _log.ErrorFormat("Received an encrypted response verification failed from Public Key Hash: [{0}]", response.PublicKeyHash);
                    }
                    return null;
                }
                peerKeyState.IncrementMessageInCounter();
                byte[] symKeyData = ServiceLocator.KeySet.AsymDecrypt(response.SymKey);
                MemoryStream symKeyDataStream = new MemoryStream(symKeyData);
                symKeyDataStream.Seek(0, SeekOrigin.Begin);
                Dto.KeyData deseralizedKeyModel = Serializer.Deserialize<Dto.KeyData>(symKeyDataStream);
                KeySet keySet = new KeySet(deseralizedKeyModel.SymKey);
                byte[] bodyData = keySet.SymDecrypt(response.EncryptedBody, deseralizedKeyModel.IV);
                MemoryStream bodyDataStream = new MemoryStream(bodyData);
                bodyDataStream.Seek(0, SeekOrigin.Begin);
                // Deserializes directly into Response rather than resolving the envelope's Type
                // name.
                unEncryptedResult = Serializer.Deserialize<Response>(bodyDataStream);
            }
            return unEncryptedResult;
        }
    }
}
