using System;
using System.Runtime.Serialization;

namespace RalmeNex
{
	/// <summary>
	/// Raised when a business object's attribute set is missing an attribute it needs.
	/// </summary>
	[Serializable]
	public class AttributesException : Exception
	{
		public AttributesException(string message) : base(message) { }
		public AttributesException(string message, Exception inner) : base(message, inner) { }
		protected AttributesException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
