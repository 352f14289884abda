using System;
using System.Runtime.Serialization;

using ProtoBuf;

using ServiceStack.ServiceInterface.ServiceModel;

namespace RalmeNex.Rpc
{
	/// <summary>
	/// An <see cref="CallStatus"/> is an interpretation of error conditions 
	/// associated with a <see cref="Response"/>-based request. 
	/// As it leverages <see cref="ResponseStatus"/> internally, it remains portable
	/// to JavaScript clients.
	/// </summary>
	/// <remarks>
	/// Compatable with protobuf-net.
	/// </remarks>
	[Serializable]
	[ProtoContract]
	public class CallStatus : ResponseStatus, ISerializable
	{
		/// <summary>
		/// <see cref="DefaultCode"/> is 0
		/// </summary>
		public const int DefaultCode = 0;
		/// <summary>
		/// <see cref="DefaultErrorCode"/> is -1
		/// </summary>
		public const int DefaultErrorCode = -1;
		/// <summary>
		/// <see cref="DefaultMessage"/> is "OK"
		/// </summary>
		public const string DefaultMessage = "OK";

		public CallStatus() : this(DefaultCode, DefaultMessage) { }
		/// <summary>
		/// An error code value cannot be -2 and -2 is used to communicate an exception
		/// caused response.
		/// </summary>
		/// <param name="exp"></param>
		public CallStatus(Exception exp)
		{
			// Code -2 marks a status built from an exception, because -1 may be a real error code.
			Code = -2; // Ordinarily an error - However, -1 may actually be valid!
			Message = string.Format("[{0}] - {1}", exp.Source, exp.Message);
			StackTrace = exp.StackTrace;
		}
		public CallStatus(int code) : this(code, string.Empty) { }
		public CallStatus(int code, string message)
		{
			Code = code;
			Message = message;
		}
		public CallStatus(ResponseStatus status)
		{
			// A non-numeric ErrorCode becomes -1 unless it is exactly "0"; a numeric one is used
			// as it stands, so "42" gives 42.
			int code = (status.ErrorCode == "0") ? DefaultCode : DefaultErrorCode;
			int parsed;
			if (int.TryParse(status.ErrorCode, out parsed))
				code = parsed;
			Code = code;
			Message = status.Message;
		}

		[ProtoMember(1)]
		public int Code { get { return _code; } set { _code = value; base.ErrorCode = value.ToString(); } }
		private int _code;

		/// <summary>
		/// Success needs both a zero Code and no entries in Errors.
		/// </summary>
		public bool IsSuccessful { get { return Code == 0 && (Errors == null || Errors.Count == 0); } }

		[ProtoMember(2)]
		public string ErrorCode
		{
			// ErrorCode always mirrors Code as text, so the setter discards any value received,
			// including one from deserialisation.
			get { return Code.ToString(); }
			private set { return; }
		}

		protected CallStatus(SerializationInfo info, StreamingContext context)
		{
			// Only code and message take part in this serialisation, so StackTrace and Errors are
			// lost in a round trip.
			Code = info.GetInt32("code");
			Message = info.GetString("message");
		}
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("code", Code);
			info.AddValue("message", Message);
		}
	}
}
