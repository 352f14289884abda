using System;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Crypto.Dto
{
    /// <summary>
    /// Response DTO that indicates a body is encrypted.
    /// </summary>
    public class EncryptedResponse : RalmeNex.Web.Services.Common.Response
    {
        /// <summary>
        /// The name of the message type (e.g. EncryptedRequest) in resonse to a client.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Signature of the encrypted body.
        /// </summary>
        public byte[] Signature { get; set; }

        /// <summary>
        /// The public key of the server (i.e. ours) of the symmetric key we encrypted the response with.
        /// </summary>
        public string PublicKeyHash { get; set; }

        /// <summary>
        /// The sym key that the body was encrypted with
        /// </summary>
        public byte[] SymKey { get; set; }

        /// <summary>
        /// The encrypted body
        /// </summary>
        public byte[] EncryptedBody { get; set; }
    }
}
