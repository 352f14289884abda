/*
 * Wraps RPC messages for transport with hybrid encryption and unwraps them when they arrive. The
 * Secure methods serialize the message with protobuf and encrypt it under a symmetric key from a
 * KeySet. They sign the ciphertext with this host's key, encrypt the symmetric key and IV for the
 * peer named by publicKeyHash, and put the sender's own hash in the clear. The Interpret methods
 * reverse this. They accept only senders present in ServiceLocator.KeySet.PeerKeys, which
 * AsyncProtobufCryptoClient.Register fills, verify the signature before decrypting, and return
 * null for anything they reject. The Secure methods share the static configuration whose KeySize
 * decides how each KeySet is created.
 */
using System;
using System.IO;
using System.Linq;
using RalmeNex.Crypto;
using RalmeNex.CryptoV2.Dto;

namespace RalmeNex.CryptoV2
{
    using ServiceLocator = RalmeNex.Crypto.ServiceLocator;

    public static class RequestProtector
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(RequestProtector));
        /// <summary>
        /// Shared by every call in the process. With a KeySize of zero or less, SecureRequest
        /// returns null instead of encrypting.
        /// </summary>
        private static RalmeNex.Crypto.Configuration.CryptoConfigurationElement _cryptoConfig = new RalmeNex.Crypto.Configuration.CryptoConfigurationElement();

        public static EncryptedRequest SecureRequest(RalmeNex.Rpc.Request request, string publicKeyHash)
        {
            EncryptedRequest ret = null;
            if(request != null && _cryptoConfig.KeySize > 0)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Recived a request of type [{0}]", request.GetType().Name);
                }

                ret = new EncryptedRequest();
                // The assembly-qualified name lets the receiver resolve the concrete type to
                // deserialize into.
                ret.Type = request.GetType().AssemblyQualifiedName;
                byte[] iV = null;

                MemoryStream ms = new MemoryStream();
                ProtoBuf.Serializer.Serialize(ms, request);
                ms.Seek(0, SeekOrigin.Begin);

                KeySet ks = null;
                
                // A KeySize that matches a RsaKeyLengths member is passed on as that length; any
                // other positive value falls back to the parameterless Initiate.
                if(Enum.IsDefined(typeof(RsaKeyLengths), _cryptoConfig.KeySize))
                {
                    ks = KeySet.Initiate((RsaKeyLengths)_cryptoConfig.KeySize);
                }else
                {
                    ks = KeySet.Initiate();
                }

                // SymEncrypt hands back the IV, and the IV must travel in KeyData, because
                // SymDecrypt on the receiving side needs both the key and the IV.
                ret.EncryptedBody = ks.SymEncrypt(ms.ToArray(), out iV);
                // The signature covers the ciphertext, not the plaintext, so the receiver can
                // verify it before decrypting anything.
                ret.Signature = ServiceLocator.KeySet.Authenticate(ret.EncryptedBody);
                
                KeyData key = new KeyData();
                key.SymKey = ks.SharedSymKey;
                key.IV = iV;
                MemoryStream ms2 = new MemoryStream();
                ProtoBuf.Serializer.Serialize(ms2, key);

                // KeyData is encrypted for the peer looked up by publicKeyHash; the receiver
                // recovers it with AsymDecrypt.
                ret.SymKey = ServiceLocator.KeySet.AsymEncrypt(ms2.ToArray(), publicKeyHash);
                // The sender's own hash, which the receiver uses to find the sender in PeerKeys
                // and to verify the signature.
                ret.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash; 
            }

            return ret;
        }

        /// <summary>
        /// Returns the decoded request, or null when the input or its SymKey is null, the sender
        /// hash is unknown, the signature is missing or does not verify, or the type does not
        /// resolve to an Rpc.Request. The identity and signature checks all run before any
        /// decryption.
        /// </summary>
        public static object InterpretRequest(EncryptedRequest request)
        {
            RalmeNex.Rpc.Request ret = null;

            if (request != null && request.SymKey != null)
            {
                // verify it's a known party
                PeerCommunicationState pcs = null;
                if(ServiceLocator.KeySet.PeerKeys.TryGetValue(request.PublicKeyHash, out pcs) == false)
                {
                    // its a request from an unknown party, treat with suspicion
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted request from an unknown party with Public Key Hash: [{0}]", request.PublicKeyHash);
                    }
                    return ret;
                }

                if(request.Signature == null)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted request with null signature from Public Key Hash: [{0}]", request.PublicKeyHash);
                    }
                    return ret;
                }

                if (ServiceLocator.KeySet.Verify(request.EncryptedBody, request.Signature, request.PublicKeyHash) == false)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted request verification failed from Public Key Hash: [{0}]", request.PublicKeyHash);
                    }
                    return ret;
                }

                // record the receiving of an encrypted message
                pcs.IncrementMessageInCounter();

                byte[] key = ServiceLocator.KeySet.AsymDecrypt(request.SymKey);

                MemoryStream dataKeyMs = new MemoryStream(key);
                dataKeyMs.Seek(0, SeekOrigin.Begin);

                RalmeNex.CryptoV2.Dto.KeyData keyData = ProtoBuf.Serializer.Deserialize<KeyData>(dataKeyMs);
                // A KeySet built from the recovered symmetric key alone, used only to decrypt this
                // body.
                Crypto.KeySet cKey = new Crypto.KeySet(keyData.SymKey);
                byte[] body = cKey.SymDecrypt(request.EncryptedBody, keyData.IV);

                // With false as its second argument, GetType returns null for a name it cannot
                // resolve instead of throwing. Requiring an Rpc.Request subtype limits which types
                // the sender can make this method instantiate.
                Type requestType = request.Type == null ? null : Type.GetType(request.Type, false);
                if (requestType == null || !typeof(RalmeNex.Rpc.Request).IsAssignableFrom(requestType))
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted request with an unsupported type [{0}] from Public Key Hash: [{1}]", request.Type, request.PublicKeyHash);
                    }
                    return ret;
                }

                MemoryStream data = new MemoryStream(body);
                data.Seek(0, SeekOrigin.Begin);
                // The non-generic deserializer builds the resolved runtime type rather than the
                // base Request.
                return ProtoBuf.Serializer.NonGeneric.Deserialize(requestType, data);

            }

            return ret;
        }

        /// <summary>
        /// Packages the response the same way SecureRequest packages a request, but for any object,
        /// serialized through the non-generic protobuf API by its runtime type. Unlike
        /// SecureRequest, there is no KeySize guard: only a null response yields null.
        /// </summary>
        public static EncryptedResponse SecureResponse(object response, string publicKeyHash)
        {
            EncryptedResponse ret = null;

            if (response != null)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Recived a response of type [{0}]", response.GetType().Name);
                }
                ret = new EncryptedResponse();
                ret.Type = response.GetType().AssemblyQualifiedName;
                byte[] iV = null;
    
                MemoryStream ms = new MemoryStream();
                ProtoBuf.Serializer.NonGeneric.Serialize(ms, response);
                ms.Seek(0, SeekOrigin.Begin);

                KeySet ks = null;
                
                if(Enum.IsDefined(typeof(RsaKeyLengths), _cryptoConfig.KeySize))
                {
                    ks = KeySet.Initiate((RsaKeyLengths)_cryptoConfig.KeySize);
                }else
                {
                    ks = KeySet.Initiate();
                }

                ret.EncryptedBody = ks.SymEncrypt(ms.ToArray(), out iV);
                ret.Signature = ServiceLocator.KeySet.Authenticate(ret.EncryptedBody);

                KeyData key = new KeyData();
                key.SymKey = ks.SharedSymKey;
                key.IV = iV;
                MemoryStream ms2 = new MemoryStream();
                ProtoBuf.Serializer.Serialize(ms2, key);

                ret.SymKey = ServiceLocator.KeySet.AsymEncrypt(ms2.ToArray(), publicKeyHash);
                ret.PublicKeyHash = ServiceLocator.KeySet.PublicKeyHash; 
            }

            return ret;
        }

        /// <summary>
        /// Runs the same checks and decryption as InterpretRequest, then deserializes the body as
        /// Rpc.Response; response.Type is not consulted here.
        /// </summary>
        public static RalmeNex.Rpc.Response InterpretResponse(EncryptedResponse response)
        {
            RalmeNex.Rpc.Response ret = null;
            if (response != null && response.SymKey != null)
            {
                // verify it's a known party
                PeerCommunicationState pcs = null;
                if(ServiceLocator.KeySet.PeerKeys.TryGetValue(response.PublicKeyHash, out pcs) == false)
                {
                    // its a response from an unknown party, treat with suspicion
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted response from an unknown party with Public Key Hash: [{0}]", response.PublicKeyHash);
                    }
                    return ret;
                }
                
                if(response.Signature == null)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted response with null signature from Public Key Hash: [{0}]", response.PublicKeyHash);
                    }
                    return ret;
                }
                
                if (ServiceLocator.KeySet.Verify(response.EncryptedBody, response.Signature, response.PublicKeyHash) == false)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.ErrorFormat("Received an encrypted response verification failed from Public Key Hash: [{0}]", response.PublicKeyHash);
                    }
                    return ret;
                }

                // record the receiving of an encrypted message
                pcs.IncrementMessageInCounter();
            

                byte[] key = ServiceLocator.KeySet.AsymDecrypt(response.SymKey);

                MemoryStream dataKeyMs = new MemoryStream(key);
                dataKeyMs.Seek(0, SeekOrigin.Begin);

                RalmeNex.CryptoV2.Dto.KeyData keyData = ProtoBuf.Serializer.Deserialize<KeyData>(dataKeyMs);
                Crypto.KeySet cKey = new Crypto.KeySet(keyData.SymKey);
                byte[] body = cKey.SymDecrypt(response.EncryptedBody, keyData.IV);
                MemoryStream data = new MemoryStream(body);
                data.Seek(0, SeekOrigin.Begin);
                return ProtoBuf.Serializer.Deserialize<RalmeNex.Rpc.Response>(data);

            }

            return ret;
        }


        /// <summary>
        /// Private accessor for the shared configuration; replacing it changes every later call in
        /// the process.
        /// </summary>
        private static Crypto.Configuration.CryptoConfigurationElement CryptoConfiguration
        {
            get
            {
                return _cryptoConfig;
            }
            set
            {
                _cryptoConfig = value;
            }
        }
    }
}
