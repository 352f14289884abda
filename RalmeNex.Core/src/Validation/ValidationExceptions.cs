using System;
using System.Runtime.Serialization;

namespace RalmeNex.Validation
{
	/// <summary>
	/// Raised when a validation rule names a property that the validated type does not have.
	/// </summary>
	[Serializable]
	public class UnknownPropertyException : Exception
	{
		public UnknownPropertyException(Type type, string propertyName)
			: base(string.Format(Resources.ERR_UNKNOWN_PROPERTY, propertyName, type)) { }
		protected UnknownPropertyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Raised when a validation handler cannot be used as a rule (it is not static).
	/// </summary>
	[Serializable]
	public class InvalidValidationHandlerException : Exception
	{
		public InvalidValidationHandlerException(string message) : base(message) { }
		protected InvalidValidationHandlerException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Raised when a validation rule fails with an error rather than a result.
	/// </summary>
	[Serializable]
	public class ValidationException : Exception
	{
		public ValidationException(string message, Exception inner) : base(message, inner) { }
		protected ValidationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
