/*
 * Payload-free responses for locking and unlocking an ATM, each only forwarding a call context or
 * request id to Rpc.Response.
 */
using System;

using Rpc = RalmeNex.Rpc;

namespace RalmeNex.Administration.NcrAtm.Dto {
	public class LockAtmResponse : Rpc.Response {
		public static LockAtmResponse Create(Rpc.CallContext context) {
			return new LockAtmResponse(context);
		}

		public LockAtmResponse(Rpc.CallContext context) : base(context) { }

		/// <summary>
		/// Casting null selects the context overload, since a bare null also matches the String
		/// constructor.
		/// </summary>
		public LockAtmResponse() : this((Rpc.CallContext)null) { }

		public LockAtmResponse(String requestId) : base(requestId) { }
	}

	public class UnlockAtmResponse : Rpc.Response {
		public static UnlockAtmResponse Create(Rpc.CallContext context) {
			return new UnlockAtmResponse(context);
		}

		public UnlockAtmResponse(Rpc.CallContext context) : base(context) { }

		/// <summary>
		/// Same null-context form as LockAtmResponse.
		/// </summary>
		public UnlockAtmResponse() : this((Rpc.CallContext)null) { }

		public UnlockAtmResponse(String requestId) : base(requestId) { }
	}
}
