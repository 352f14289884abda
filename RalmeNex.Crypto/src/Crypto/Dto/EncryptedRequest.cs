using System;
using RalmeNex.Web.Services.Common;
using ServiceStack.DataAnnotations;
using ServiceStack.ServiceHost;
using System.CodeDom;
using ServiceStack.Common.Web;

namespace RalmeNex.Crypto.Dto
{
    /// <summary>
    /// Request DTO that represents a request that has been encrypted.  
    /// </summary>
    [Route("/encryptedrequest", "POST,GET")]
    public class EncryptedRequest : ReturnableRequest<EncryptedResponse>
    {
        /// <summary>
        /// Type is a Request DTO type that's been encrypted
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The hash of the public key the client provided (send us)
        /// </summary>
        public string PublicKeyHash { get; set; }

        /// <summary>
        /// The bytes that make up the signature of the request from the client
        /// </summary>
        public byte[] Signature { get; set; }

        /// <summary>
        /// The bytes that make up the symmetric key the client encrypted the request with
        /// </summary>
        public byte[] SymKey { get; set; }

        /// <summary>
        /// The encrypted portion of the request
        /// </summary>
        public byte[] EncryptedBody { get; set; }
    }
}
