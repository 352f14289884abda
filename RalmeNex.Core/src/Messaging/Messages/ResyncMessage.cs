/*
 * Application message requesting a resync that carries a reason and a list of message types.
 * AddMessageType extends that list with checked, de-duplicated types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalmeNex.Messaging.Messages
{
  [Serializable]
	public class ResyncMessage : ApplicationMessage, ISerializable
	{
		public readonly static string ResyncMessageName = "resync";

    public ResyncMessage() : this(string.Empty, new List<Type>()) { }

		public ResyncMessage(SerializationInfo info, StreamingContext context) : base(info, context) { }

		/// <summary>
		/// Passes empty strings for queue, user, application and host rather than the values the
		/// parameterless ApplicationMessage constructor would use.
		/// </summary>
		public ResyncMessage(string reason, List<Type> types) : base(string.Empty, string.Empty, string.Empty, string.Empty)
		{
			AddProperty(_reason, reason);
			AddProperty(_types, types);
		}

		#region Message Properties...

		const string _reason = "reason";
		public string Reason { get { return GetProperty(_reason) as string; } }
		const string _types = "types";
		public List<Type> Types { get { return GetProperty(_types) as List<Type>; } }

		public void AddMessageType(Type t)
		{
			// Accepts ApplicationMessage or any subclass; any other type throws ArgumentException.
			if (!typeof(ApplicationMessage).IsAssignableFrom(t))
				throw new ArgumentException("Message type must be derived from ApplicationMessage.", "t");

			// Adding the same type twice leaves one entry; if the message was built with a null
			// list, Types is null and this line throws.
			if (!Types.Contains(t))
			{
				Types.Add(t);
			}
		}

		#endregion Message Properties...

		#region ISerializable Members...

		public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}

		#endregion ISerializable Members...
	}
}
