using System;

namespace RalmeNex.CryptoV2.Dto
{
    /// <summary>
    /// This enumeration indicates the confidentiality options.  It is a flag
    /// and will result in either a symmetric key exchange, body encryption, or neither.
    /// </summary>
    [Flags]
    public enum CommunicationLevels
    {
        /// <summary>
        /// Indicates clear communication, irrespective to data authentication.  This means that
        /// the peer can support clear communication, and is the default.
        /// </summary>
        Clear = 1,
		/// <summary>
		/// Indicates symmetric communication; this means that the sender can, or desires, to
		/// establish a symmetric key exchange with the peer.  If this is a server, it's acting
		/// as a potential server host.  If this is a client, it's acting as  potential client.
		/// </summary>
		Symmetric = 2,
        /// <summary>
        /// Indicates that asymmetric communication is preferred.  It is similar to symmetric, but will
        /// establish a tunnel of asymmetric encryption in both directions, which are satured with
        /// shared key that use asymmetric key exchange.
        /// </summary>
        Asymmetric = 4,
        /// <summary>
        /// Indicates that a binary object, such as an image, is to be symmetrically encrypted
        /// (but not compressed before being encrypted).  
        /// </summary>
        EncryptBinary = 8
    }
}
