using System;
using System.Runtime.Serialization;

namespace RalmeNex
{
	/// <summary>
	/// Raised when an embedded resource, such as an XML schema, is not found in an assembly.
	/// </summary>
	[Serializable]
	public class MissingEmbeddedResourceException : Exception
	{
		public MissingEmbeddedResourceException(string message) : base(message) { }
		public MissingEmbeddedResourceException(string message, Exception inner) : base(message, inner) { }
		protected MissingEmbeddedResourceException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
