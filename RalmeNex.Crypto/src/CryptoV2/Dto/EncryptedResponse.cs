using System;
using ProtoBuf;
using System.Runtime.Serialization.Json;
using ServiceStack.ServiceInterface.ServiceModel;
using RalmeNex.Rpc;

namespace RalmeNex.CryptoV2.Dto
{
	#region EncryptedResponse

	/// <summary>
	/// This describes an encrypted response.
	/// </summary>
	[ProtoContract]
	public class EncryptedResponse : Response
	{
		#region attributes

		/// <summary>
		/// ProtoBuf specific key.
		/// </summary>
		public static int ProtoBufKey { get { return 301; } }

		#endregion

		#region properties

		/// <summary>
		/// String that indicates the endpoint.
		/// </summary>
		[ProtoMember(1)]
		public string Type { get; set; }

		/// <summary>
		/// Signature.
		/// </summary>
		[ProtoMember(2)]
		public byte[] Signature { get; set; }

		/// <summary>
		/// Hash that ties to the a key pair on the host.
		/// </summary>
		[ProtoMember(3)]
		public string PublicKeyHash { get; set; }

		/// <summary>
		/// Shared key.
		/// </summary>
		[ProtoMember(4)]
		public byte[] SymKey { get; set; }

		/// <summary>
		/// The encrypted body.
		/// </summary>
		[ProtoMember(5)]
		public byte[] EncryptedBody { get; set; }

		#endregion
	}

	#endregion
}
