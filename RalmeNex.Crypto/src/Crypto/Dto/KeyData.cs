/*
 * Serializable pair of symmetric key bytes and their initialization vector.
 */
using System;

namespace RalmeNex.Crypto.Dto
{
    [Serializable]
    public class KeyData
    {
        public byte[] SymKey { get; set; }
        public byte[] IV { get; set; }
    }
}
