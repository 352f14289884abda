using System;
using System.Security.Cryptography;
using ProtoBuf;
using System.Runtime.Serialization.Json;
using RalmeNex.Crypto.Dto;

namespace RalmeNex.CryptoV2.Dto
{
    /// <summary>
    /// This is the symmetric key state for a given peer: the shared key and
    /// its initialization vector.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class KeyData
    {
        /// <summary>
        /// A <see cref="System.Byte[]"/> representing the symmetric key.
        /// </summary>
        [ProtoMember(1)]
        public Byte[] SymKey { get; set; }

        /// <summary>
        /// A <see cref="System.Byte[]"/> representing the IV.
        /// </summary>
        [ProtoMember(2)]
        public Byte[] IV { get; set; }
    }
}
